using OpenCvSharp;

namespace Cyriren.AI.OCR.FixDocuments.Mrz;

internal interface IMrzRecognizer
{
    /// <summary>
    ///     Recognizes MRZ image
    /// </summary>
    /// <param name="box">Bounding box</param>
    /// <param name="image">Image</param>
    /// <param name="debug">Show debug windows?</param>
    /// <param name="mrzType">MRZ type; Lower or Upper</param>
    /// <returns>Text</returns>
    string Recognize(int[] box, MrzType mrzType, Mat image, bool debug = false);
}
