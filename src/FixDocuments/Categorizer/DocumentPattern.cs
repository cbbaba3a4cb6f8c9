namespace Cyriren.AI.OCR.FixDocuments.Categorizer;

/// <summary>
/// The document pattern.
/// </summary>
internal class DocumentPattern
{
    /// <summary>
    /// Gets the pattern name.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Gets the pattern version.
    /// </summary>
    public required string Version { get; init; }

    /// <summary>
    /// Gets a value indicating whether the document is foldable.
    /// </summary>
    public bool IsFoldable { get; init; }

    /// <summary>
    /// Gets a value indicating whether the document is vertically aligned.
    /// </summary>
    public bool Vertical { get; init; }

    /// <summary>
    /// Gets the fields dictionary.
    /// </summary>
    public Dictionary<string, List<DocumentPatternField>> Fields { get; } = new();
}
