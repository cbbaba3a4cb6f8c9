using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Cyriren.AI.OCR.Detector;
using Cyriren.AI.OCR.FixDocuments;
using Cyriren.AI.OCR.FixDocuments.Categorizer;
using Cyriren.AI.OCR.FixDocuments.Localizer;
using Cyriren.AI.OCR.FixDocuments.Mrz;
using Cyriren.AI.OCR.Recognizer;

namespace Cyriren.AI.OCR;

/// <summary>
/// Static factory that builds one fully wired fix-documents recognizer; every component shares the
/// same logger instance.
/// </summary>
public static class Engine
{
    /// <summary>
    /// Creates a new <see cref="IFixDocumentsRecognizer"/> instance.
    /// </summary>
    /// <param name="config"><see cref="FixDocumentsRecognizerConfig"/> instance. If not provided, the default configuration will be used.</param>
    /// <param name="logger"><see cref="ILogger"/> instance. Optional</param>
    public static IFixDocumentsRecognizer BuildFixDocumentsRecognizer(
        FixDocumentsRecognizerConfig? config = null,
        ILogger? logger = null)
    {
        // Components always receive a non-null logger, so a missing one falls back to a no-op
        // logger.
        logger ??= NullLogger.Instance;

        // The weights path is relative, so it resolves against the application's base directory.
        var detector = new SegmentsDetector(
            new SegmentsDetectorConfig
            {
                Path = Path.Combine("Detector", "Weights", "detection_model_fix_docs.onnx"),
                InputShape = [640, 640]
            },
            logger);

        var mrzRecognizer = new MrzRecognizer(new MrzRecognizerConfig(), logger);

        // Restricted to the typed Russian text model only.
        var commonRecognizer = new SegmentsRecognizer(
            new SegmentRecognizerConfig
            {
                UseOnlyTypeWrittenRuModel = true
            },
            logger);

        var imagesLoader = new ImagesLoader(logger);

        var imgLocalizer = new ImageLocalizer(new ImageLocalizerConfig(), logger);
        
        var categorizer = new FixDocumentCategorizer(logger);

        // A null config is passed through unchanged; the recognizer applies its defaults.
        return new FixDocumentsRecognizer(
            detector,
            mrzRecognizer,
            commonRecognizer,
            imagesLoader,
            imgLocalizer,
            categorizer,
            config,
            logger);
    }
}
