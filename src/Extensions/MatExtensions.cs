using Microsoft.ML.OnnxRuntime.Tensors;
using OpenCvSharp;

namespace Cyriren.AI.OCR;

internal static class MatExtensions
{
    /// <summary>
    /// Writes the image as &lt;name&gt;.png into the Debug folder under the application base
    /// directory, creating the folder when needed.
    /// </summary>
    public static void SaveToDebugFolder(this Mat image, string name)
    {
        var folder = PathServices.GetAbsolutePath("Debug");
        Directory.CreateDirectory(folder);
        Cv2.ImWrite(Path.Combine(folder, name + ".png"), image);
    }

    /// <summary>
    /// Turns an 8-bit BGR image into a float tensor in R, G, B order with values from 0 to 1.
    /// The shape is [1, 3, H, W] when channelsFirst is set and [1, H, W, 3] otherwise.
    /// </summary>
    public static unsafe DenseTensor<float> ImageToTensorRGB(this Mat image, bool channelsFirst = false)
    {
        int height = image.Height;
        int width = image.Width;
        var tensor = channelsFirst
            ? new DenseTensor<float>([1, 3, height, width])
            : new DenseTensor<float>([1, height, width, 3]);
        var buffer = tensor.Buffer.Span;
        int planeSize = height * width;

        for (int y = 0; y < height; y++)
        {
            // Rows are read through the step, so a crop that shares memory with a page works too.
            byte* row = image.DataPointer + y * image.Step();

            for (int x = 0; x < width; x++)
            {
                for (int c = 0; c < 3; c++)
                {
                    // Channel c of the tensor is R, G, B; the Mat holds B, G, R.
                    float value = row[x * 3 + 2 - c] / 255f;

                    if (channelsFirst)
                        buffer[c * planeSize + y * width + x] = value;
                    else
                        buffer[(y * width + x) * 3 + c] = value;
                }
            }
        }

        return tensor;
    }

    /// <summary>
    /// Brings a loaded page to the 8-bit, three-channel BGR form the rest of the pipeline reads:
    /// 16-bit pages are scaled to 8 bits, gray and BGRA pages become BGR.
    /// </summary>
    public static Mat PrepareToOcr(this Mat image)
    {
        var result = image;

        if (result.Depth() == MatType.CV_16U)
        {
            var eightBit = new Mat();
            result.ConvertTo(eightBit, MatType.CV_8U, 1 / 257.0);
            result = eightBit;
        }

        if (result.Channels() == 1 || result.Channels() == 4)
        {
            var bgr = new Mat();
            Cv2.CvtColor(result, bgr, result.Channels() == 1 ? ColorConversionCodes.GRAY2BGR : ColorConversionCodes.BGRA2BGR);
            if (!ReferenceEquals(result, image))
                result.Dispose();
            result = bgr;
        }

        return result;
    }
}
