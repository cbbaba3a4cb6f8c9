/*
 * MRZ recognizer settings: a relative model path, and a parameters object that has only a getter,
 * so initializers can't replace it.
 */
using System.IO;

namespace Cyriren.AI.OCR.FixDocuments.Mrz;

internal record MrzRecognizerConfig
{
    public MrzRecognizerConfig()
    {
        ModelPath = Path.Combine("Mrz", "Weights", "mrz_rec_model.onnx");
    }

    public string ModelPath { get; init; }

    public RecognitionParametersConfig Parameters { get; } = new RecognitionParametersConfig();
}
