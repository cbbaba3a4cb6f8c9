namespace Cyriren.AI.OCR.FixDocuments.Categorizer;

/// <summary>
/// The categorized document.
/// </summary>
internal class CategorizedDocument
{
    /// <summary>
    /// Gets the document flip property.
    /// </summary>
    public bool Flip { get; init; }

    /// <summary>
    /// Gets the document pattern.
    /// </summary>
    public required DocumentPattern Pattern { get; init; }

    /// <summary>
    /// Gets the boxes of the categorized document.
    /// </summary>
    public required IReadOnlyDictionary<string, List<int[]>> Boxes { get; init; }
}
