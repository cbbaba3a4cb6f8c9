using System.Diagnostics.CodeAnalysis;

namespace Cyriren.AI.OCR.Recognizer;

/// <summary>
/// RecognitionModelConfig is a record that stores the configuration for a recognition model
/// </summary>
public record RecognitionModelConfig
{
    public required string Path { get; init; }
    internal RecognitionParametersConfig? Parameters { get; init; }

    /// <summary>
    /// Tells the compiler this copy constructor sets Path, so it and with-copies need no Path
    /// initializer.
    /// </summary>
    [SetsRequiredMembers]
    protected RecognitionModelConfig(RecognitionModelConfig original)
    {
        Path = original.Path;
        // Both references are copied, so a copy shares the same Parameters instance.
        Parameters = original.Parameters;
    }

    /// <summary>
    /// Parameters starts null, and Path must still be set in an object initializer.
    /// </summary>
    public RecognitionModelConfig()
    {
        Parameters = null;
    }
}
