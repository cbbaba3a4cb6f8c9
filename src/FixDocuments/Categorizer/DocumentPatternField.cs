using System.Diagnostics.CodeAnalysis;

namespace Cyriren.AI.OCR.FixDocuments.Categorizer;

/// <summary>
/// The document pattern field.
/// </summary>
internal class DocumentPatternField
{
    /// <summary>
    /// Gets the field name.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Gets the field model.
    /// </summary>
    public required string Model { get; init; }

    /// <summary>
    /// Gets the model information.
    /// </summary>
    public required string ModelInfo { get; init; }

    /// <summary>
    /// Gets the field whitelist.
    /// </summary>
    public required string Whitelist { get; init; }

    /// <summary>
    /// Gets a value indicating whether the field is a graphic one.
    /// </summary>
    public bool GraphicField { get; init; }

    /// <summary>
    /// Gets a value indicating whether the field is multi row one.
    /// </summary>
    public bool Multirow { get; init; }

    /// <summary>
    /// Gets a value indicating whether a rotation adjustment is needed.
    /// </summary>
    public bool Rotate { get; init; }

    /// <summary>
    /// Gets the relative x-coordinate of the field.
    /// </summary>
    public float X { get; init; }

    /// <summary>
    /// Gets the relative y-coordinate of the field.
    /// </summary>
    public float Y { get; init; }

    /// <summary>
    /// Gets the relative width of the field.
    /// </summary>
    public float W { get; init; }

    /// <summary>
    /// Gets the relative height of the field.
    /// </summary>
    public float H { get; init; }
}
