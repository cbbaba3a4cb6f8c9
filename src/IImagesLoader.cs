using OpenCvSharp;

namespace Cyriren.AI.OCR;

/// <summary>
/// Reads every page of a document image, given as bytes, stream or file path.
/// </summary>
internal interface IImagesLoader
{
    IReadOnlyList<Mat> GetImages(byte[] documentData);

    IReadOnlyList<Mat> GetImages(Stream documentStream);

    IReadOnlyList<Mat> GetImages(string documentFilePath);
}
