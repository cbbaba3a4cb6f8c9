using Cyriren.AI.OCR.Services;

namespace Cyriren.AI.OCR.Tests;

public class BoxesSorterTests
{
    private static int[] Box(int x, int y, int width, int height) => [x, y, width, height, 0, 0, 0];

    public static TheoryData<int[][], int[]> Pages => new()
    {
        // Two three-line paragraphs whose boxes overlap, and a one-word paragraph inside both:
        // the word is read once.
        {
            [
                Box(0, 0, 600, 20), Box(500, 30, 100, 20), Box(500, 60, 100, 20),
                Box(0, 40, 100, 20), Box(0, 70, 100, 20), Box(0, 100, 600, 20),
                Box(250, 50, 100, 20)
            ],
            [0, 1, 6, 2, 3, 4, 5]
        },
        // A left and a right column; a word just above the right column's top joins it, and the
        // left column is still read first.
        {
            [
                Box(0, 12, 100, 20), Box(0, 42, 100, 20), Box(0, 72, 100, 20),
                Box(300, 14, 50, 20), Box(300, 44, 50, 20), Box(300, 74, 400, 20),
                Box(500, 11, 100, 20)
            ],
            [0, 1, 2, 3, 6, 4, 5]
        }
    };

    [Theory]
    [MemberData(nameof(Pages))]
    public void Contained_paragraphs_merge_once_and_paragraphs_keep_reading_order(int[][] boxes, int[] expectedOrder)
    {
        var (order, _) = new BoxesSorter().OrderBoxes(boxes);

        Assert.Equal(expectedOrder, order);
    }
}
