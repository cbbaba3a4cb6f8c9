namespace Cyriren.AI.OCR.Text;

/// <summary>
/// A recognised piece of a page that can be read as plain text.
/// </summary>
public interface ITextBlock
{
    string Text { get; }
}
