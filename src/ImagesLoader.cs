using Microsoft.Extensions.Logging;
using OpenCvSharp;

namespace Cyriren.AI.OCR;

/// <summary>
/// Loads pages with OpenCV as they are stored, so a multi-page TIFF gives one Mat per page and a
/// PNG or JPEG gives one. A document OpenCV cannot read gives an empty list.
/// </summary>
internal class ImagesLoader : IImagesLoader
{
    private readonly ILogger _logger;

    public ImagesLoader(ILogger logger)
    {
        _logger = logger;
    }

    public IReadOnlyList<Mat> GetImages(byte[] documentData)
    {
        // OpenCV reads multi-page files only from disk, so the bytes go through a temporary file.
        var tempPath = Path.GetTempFileName();

        try
        {
            File.WriteAllBytes(tempPath, documentData);

            return GetImages(tempPath);
        }
        finally
        {
            File.Delete(tempPath);
        }
    }

    public IReadOnlyList<Mat> GetImages(Stream documentStream)
    {
        using var memory = new MemoryStream();
        documentStream.CopyTo(memory);

        return GetImages(memory.ToArray());
    }

    public IReadOnlyList<Mat> GetImages(string documentFilePath)
    {
        if (!Cv2.ImReadMulti(documentFilePath, out var pages, ImreadModes.Unchanged) || pages.Length == 0)
        {
            _logger.LogWarning("Could not read any image from {Path}", documentFilePath);

            return [];
        }

        return pages;
    }
}
