using OpenCvSharp;

namespace Cyriren.AI.OCR.FixDocuments.Localizer;

/// <summary>
/// Straightening step that comes before text regions are found.
/// </summary>
internal interface IImageLocalizer
{
    /// <summary>
    ///     Rectifies image
    /// </summary>
    /// <param name="image">Image</param>
    /// <param name="debug">Show debug windows?</param>
    /// <returns>Image</returns>
    Mat Localize(Mat image, bool debug = false);
}
