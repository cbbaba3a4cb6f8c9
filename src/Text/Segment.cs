namespace Cyriren.AI.OCR.Text;

/// <summary>
/// A recognised box of a page: its edges in pixels, its block, line and word numbers, and its text.
/// </summary>
public class Segment : ITextBlock
{
    public int Left { get; init; }

    public int Top { get; init; }

    public int Right { get; init; }

    public int Bottom { get; init; }

    public int BlockNumber { get; init; }

    public int LineNumber { get; init; }

    public int WordNumber { get; init; }

    public string Text { get; init; } = string.Empty;
}
