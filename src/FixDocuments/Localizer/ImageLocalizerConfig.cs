using OpenCvSharp;

namespace Cyriren.AI.OCR.FixDocuments.Localizer;

/// <summary>
/// The image localizer configuration.
/// </summary>
internal record ImageLocalizerConfig
{
    /// <summary>
    /// Initializes a new instance with the default model path.
    /// </summary>
    public ImageLocalizerConfig()
    {
        // Relative path, resolved through PathServices.GetAbsolutePath only when the session is
        // first created.
        ModelPath = Path.Combine("Localizer", "Weights", "localization_model.onnx");
    }

    /// <summary>
    /// Gets the path to the ONNX localization model (U-Net architeture).
    /// </summary>
    public string ModelPath { get; init; }

    /// <summary>
    /// Gets the exact input shape accepted by the localization model.
    /// </summary>
    internal int[] InputShape { get; init; } = [224, 224];
}
