using System.Collections.Generic;
using OpenCvSharp;

namespace Cyriren.AI.OCR.Recognizer;

internal interface ISegmentsRecognizer
{
    /// <summary>
    ///     Recognizes segments
    /// </summary>
    /// <param name="boxes">Bounding boxes or masks</param>
    /// <param name="image">Orignal image</param>
    /// <param name="whiteList">Whitelist of characters</param>
    /// <returns>Recognized text</returns>
    IReadOnlyList<Segment> RecognizeSegments(int[][] boxes, Mat image, string whiteList = null);
}
