namespace Cyriren.AI.OCR.Text;

/// <summary>
/// One cell of a <see cref="Table"/>. Row and column indices are zero-based and inclusive, so a
/// cell spanning two columns has LastColumn = FirstColumn + 1.
/// </summary>
public class Cell
{
    public string Text { get; init; } = string.Empty;

    public int FirstRow { get; init; }

    public int LastRow { get; init; }

    public int FirstColumn { get; init; }

    public int LastColumn { get; init; }
}
