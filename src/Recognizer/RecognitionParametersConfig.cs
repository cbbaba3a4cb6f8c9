namespace Cyriren.AI.OCR.Recognizer;

/// <summary>
/// RecognitionParametersConfig is a record that stores the configuration for a recognition model
/// </summary>
public abstract record RecognitionParametersConfig
{
    public int[] InputShape { get; init; }

    public string[] Alphabets { get; init; }

    public int[] SystemTokensIndexes { get; init; }

    protected RecognitionParametersConfig(RecognitionParametersConfig original)
    {
        // Arrays are copied by reference, so changing an element in one copy changes it in the
        // other.
        InputShape = original.InputShape;
        Alphabets = original.Alphabets;
        SystemTokensIndexes = original.SystemTokensIndexes;
    }

    protected RecognitionParametersConfig()
    {
        InputShape = [32, 256];
        Alphabets = [];
        // Defaults to one reserved token at index 0, with an empty alphabet.
        SystemTokensIndexes = new int[1];
    }
}
