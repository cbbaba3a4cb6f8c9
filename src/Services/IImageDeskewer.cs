/*
 * Contract that deskews an OpenCV image and returns the outcome as a result.
 */
using OpenCvSharp;

namespace Cyriren.AI.OCR.Services;

internal interface IImageDeskewer
{
    DeskewResult Deskew(Mat image);
}
