/*
 * MRZ recognition parameters: an input shape of [32, 800] and a single alphabet of digits, '<' and
 * uppercase Latin letters.
 */
namespace Cyriren.AI.OCR.FixDocuments.Mrz;

internal record RecognitionParametersConfig
{
    public RecognitionParametersConfig()
    {
        InputShape = [32, 800];
        Alphabets = ["0123456789<ABCDEFGHIJKLMNOPQRSTUVWXYZ"];
    }

    public int[] InputShape { get; init; }

    public string[] Alphabets { get; init; }
}
