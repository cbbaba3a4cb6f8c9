using Cyriren.AI.OCR.Services;

namespace Cyriren.AI.OCR.Tests;

public class BoxesSorterTests
{
    private static int[] Box(int x, int y, int width, int height) => [x, y, width, height, 0, 0, 0];

    [Fact]
    public void Paragraphs_are_read_left_to_right_after_a_merge_raises_the_right_one()
    {
        // A left column and a right column; a word just above the right column's top joins it.
        int[][] boxes =
        [
            Box(0, 12, 100, 20), Box(0, 42, 100, 20), Box(0, 72, 100, 20),
            Box(300, 14, 50, 20), Box(300, 44, 50, 20), Box(300, 74, 400, 20),
            Box(500, 11, 100, 20)
        ];

        var (order, _) = new BoxesSorter().OrderBoxes(boxes);

        Assert.Equal([0, 1, 2, 3, 6, 4, 5], order);
        Assert.Equal([0, 0, 0, 1, 1, 1, 1], boxes.Select(b => b[4]));
    }
}
