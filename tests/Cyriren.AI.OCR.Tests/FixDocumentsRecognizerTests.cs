/*
 * Checks how SplitLongSegment cuts a wide box at a light vertical band and returns a narrow box
 * whole.
 */
using Cyriren.AI.OCR.FixDocuments;
using Microsoft.Extensions.Logging.Abstractions;
using OpenCvSharp;

namespace Cyriren.AI.OCR.Tests;

public class FixDocumentsRecognizerTests
{
    /// <summary>
    /// Every collaborator is null and the config is the default; the tests call only
    /// SplitLongSegment.
    /// </summary>
    private static readonly FixDocumentsRecognizer Recognizer = new(null!, null!, null!, null!, null!, null!, new FixDocumentsRecognizerConfig(), NullLogger.Instance);

    [Fact]
    public void Long_box_splits_at_a_light_band_and_a_short_one_stays_whole()
    {
        using var image = new Mat(30, 600, MatType.CV_8UC3, new Scalar(40, 40, 40));
        // A 40-pixel white band from x 280 to 320 on dark gray: the first piece must end near 280,
        // the second start near 320 and reach 600, with y, height and the trailing three values
        // copied.
        image[new Rect(280, 0, 40, 30)].SetTo(Scalar.White);

        var pieces = Recognizer.SplitLongSegment(image, [0, 0, 600, 30, 1, 2, 3]);

        Assert.Equal(2, pieces.Count);
        Assert.InRange(pieces[0][2], 278, 284);
        Assert.InRange(pieces[1][0], 316, 322);
        Assert.Equal(600, pieces[1][0] + pieces[1][2]);
        Assert.All(pieces, piece => Assert.Equal([0, 30, 1, 2, 3], new[] { piece[1], piece[3], piece[4], piece[5], piece[6] }));

        var shortBox = new[] { 0, 0, 200, 30, 0, 0, 0 };
        // A box 200 wide comes back as the very same array, unsplit.
        Assert.Same(shortBox, Assert.Single(Recognizer.SplitLongSegment(image, shortBox)));
    }
}
