/*
 * Recognizer options: Debug turns on diagnostic output, and the input shape, given as height then
 * width, defaults to [32, 256].
 */
namespace Cyriren.AI.OCR.FixDocuments;

public record FixDocumentsRecognizerConfig
{
    public FixDocumentsRecognizerConfig()
    {
        RecognitionModelInputShape = [32, 256];
    }

    public bool Debug { get; init; }

    public int[] RecognitionModelInputShape { get; init; }
}
