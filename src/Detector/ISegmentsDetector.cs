/*
 * Declares one operation that maps an OpenCV image to integer arrays, one per box.
 */
using OpenCvSharp;

namespace Cyriren.AI.OCR.Detector;

internal interface ISegmentsDetector
{
    int[][] DetectBoxes(Mat image, bool debug = false);
}
