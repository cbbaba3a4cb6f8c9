/*
 * Checks that ImagesLoader returns every page of a multi-page TIFF through all three overloads,
 * and an empty list for bytes that are no image.
 */
using Microsoft.Extensions.Logging.Abstractions;
using OpenCvSharp;

namespace Cyriren.AI.OCR.Tests;

public class ImagesLoaderTests
{
    [Fact]
    public void Two_page_tiff_gives_two_pages_by_path_bytes_and_stream()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".tiff");
        using var first = new Mat(40, 60, MatType.CV_8UC3, Scalar.White);
        using var second = new Mat(30, 50, MatType.CV_8UC3, Scalar.Black);
        // The two pages differ in size, so the checks below also prove they come back in page
        // order.
        Assert.True(Cv2.ImWrite(path, new[] { first, second }));

        try
        {
            var loader = new ImagesLoader(NullLogger.Instance);
            var bytes = File.ReadAllBytes(path);

            foreach (var pages in new[] { loader.GetImages(path), loader.GetImages(bytes), loader.GetImages(new MemoryStream(bytes)) })
            {
                Assert.Equal(2, pages.Count);
                Assert.Equal(new Size(60, 40), pages[0].Size());
                Assert.Equal(new Size(50, 30), pages[1].Size());
            }
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void Bytes_that_are_no_image_give_an_empty_list()
    {
        var loader = new ImagesLoader(NullLogger.Instance);

        // These bytes go through a temporary file that ImReadMulti cannot read, so the loader logs
        // a warning and returns an empty list.
        Assert.Empty(loader.GetImages("no image here"u8.ToArray()));
    }
}
