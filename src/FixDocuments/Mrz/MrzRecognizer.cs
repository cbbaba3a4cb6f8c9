/*
 * Reads the text of one MRZ field from a box in an image using an ONNX model. The box is cropped,
 * scaled and padded to the model's input shape, then turned into a one-channel float tensor. A
 * one-hot sequence picks the upper or lower field, and the model runs on both inputs. Its output
 * is decoded greedily into characters from the first configured alphabet. The model loads on the
 * first call to Recognize, not in the constructor.
 */
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using Microsoft.Extensions.Logging;
using OpenCvSharp;

namespace Cyriren.AI.OCR.FixDocuments.Mrz;

internal class MrzRecognizer : IMrzRecognizer
{
    private readonly Lazy<InferenceSession> _recognitionModel;

    private readonly MrzRecognizerConfig _config;

    public MrzRecognizer(MrzRecognizerConfig config, ILogger logger)
    {
        _config = config;
        string modelPath = PathServices.GetAbsolutePath(_config.ModelPath);
        // The path is resolved now, but the model file is only read when the Lazy value is first
        // used.
        _recognitionModel = new(() => new InferenceSession(modelPath));
    }

    /// <summary>
    /// box holds x, y, width and height of the area to crop from image.
    /// </summary>
    public string Recognize(int[] box, MrzType mrzType, Mat image, bool debug = false)
    {
        using Mat region = new Mat(image, new Rect(box[0], box[1], box[2], box[3]));
        using Mat cropped = region.Clone();
        using Mat imageForRecognition = PrepareImageForRecognition(cropped, _config.Parameters.InputShape);
        DenseTensor<float> imageTensor = ImagesToTensorGrayscale(new[] { imageForRecognition });
        
        // Shape 1x100x2: for each of the 100 steps, exactly one of two channels is set to 1.
        // Channel 0 is used by default and channel 1 for MrzType.Upper, so Upper gives seq[0,i,1]
        // = 1 for every i.
        var seq = new DenseTensor<float>(new[] { 1, 100, 2 });
        int[] indices = new int[3];
        if (mrzType == MrzType.Upper)
            indices[2] = 1;
            
        for (int i = 0; i < 100; ++i)
        {
            indices[1] = i;
            seq[indices] = 1.0f;
        }

        // The shape given here must match the tensor built from the prepared image, so the image
        // must come out exactly InputShape[0] high and InputShape[1] wide.
        using var imageOrtValue = OrtValue.CreateTensorValueFromMemory(
            OrtMemoryInfo.DefaultInstance, 
            imageTensor.Buffer, 
            new long[] { 1, _config.Parameters.InputShape[0], _config.Parameters.InputShape[1], 1 }
        );

        using var seqOrtValue = OrtValue.CreateTensorValueFromMemory(
            OrtMemoryInfo.DefaultInstance, 
            seq.Buffer, 
            new long[] { 1, 100, 2 }
        );

        var inputs = new Dictionary<string, OrtValue>
        {
            { "image_data", imageOrtValue },
            { "field_data", seqOrtValue }
        };

        using var runOptions = new RunOptions();
        using var results = _recognitionModel.Value.Run(runOptions, inputs, _recognitionModel.Value.OutputNames);
        
        // Copying to an array keeps the data valid after results is disposed.
        var outputTensor = results[0].GetTensorDataAsSpan<float>().ToArray();
        var resultsTensor = new DenseTensor<float>(outputTensor.AsMemory(), 
            results[0].GetTensorTypeAndShape().Shape.Select(x => (int)x).ToArray());

        int[] indicesForResults = new int[3];
        // The method returns inside the first pass, so only batch row 0 is decoded.
        for (int i = 0; i < resultsTensor.Dimensions[0]; i++)
        {
            indicesForResults[0] = i;
            List<int> resultIds = new List<int>();
            
            for (int j = 0; j < resultsTensor.Dimensions[1]; j++)
            {
                indicesForResults[1] = j;
                int textId = resultsTensor.Argmax(2, indicesForResults);
                
                // Equal ids in a row collapse into one, so the sequence 5,5,7,7,5 becomes 5,7,5.
                if (resultIds.Count == 0 || resultIds[^1] != textId)
                    resultIds.Add(textId);
            }
            
            // Ids at or past the alphabet length are dropped before they are mapped to characters.
            resultIds = resultIds.Where(x => x < _config.Parameters.Alphabets[0].Length).ToList();
            string text = string.Join("", resultIds.Select(x => _config.Parameters.Alphabets[0][x]));

            return text;
        }

        return "";
    }

    private static Mat PrepareImageForRecognition(Mat image, int[] size)
    {
        // The ratio keeps the aspect ratio. For size {48, 400} and a 60x300 image, ratio =
        // min(0.8, 1.333) = 0.8, which gives 48x240. Padding then adds 160 columns on the right
        // and no rows at the bottom.
        var ratio = Math.Min((float)size[0] / image.Height, (float)size[1] / image.Width);
        Mat resizedImg = new Mat();
        Cv2.Resize(image, resizedImg, new Size(), ratio, ratio, InterpolationFlags.Cubic);
        
        // 宽度填充（黑色）
        Mat widthPadImg = resizedImg;
        if (size[1] - resizedImg.Width > 0)
        {
            widthPadImg = new Mat();
            int padding = size[1] - resizedImg.Width;
            Cv2.CopyMakeBorder(resizedImg, widthPadImg, 0, 0, 0, padding, BorderTypes.Constant, new Scalar(0, 0, 0));
            // The intermediate Mat is disposed once it has been replaced. The caller owns the Mat
            // that is returned.
            resizedImg.Dispose();
        }
        
        // 高度填充（白色）
        Mat paddedImg = widthPadImg;
        if (size[0] - widthPadImg.Height > 0)
        {
            paddedImg = new Mat();
            int padding = size[0] - widthPadImg.Height;
            Cv2.CopyMakeBorder(widthPadImg, paddedImg, 0, padding, 0, 0, BorderTypes.Constant, new Scalar(255, 255, 255));
            widthPadImg.Dispose();
        }
        
        return paddedImg;
    }

    private static readonly float kR = 0.001172549f;
    private static readonly float kG = 0.0023019607f;
    private static readonly float kB = 0.00044705882f;

    private static DenseTensor<float> ImagesToTensorGrayscale(Mat[] images)
    {
        // The tensor shape comes from the first image, so all images must be the same size.
        var tensor = new DenseTensor<float>(new[] { images.Length, images[0].Height, images[0].Width, 1 });
        int[] indices = new int[4];
        
        for (int i = 0; i < images.Length; ++i)
        {
            indices[0] = i;
            unsafe
            {
                var image = images[i];
                var width = image.Width;
                var height = image.Height;
                var pixels = image.DataPointer;
                
                for (int y = 0; y < height; ++y)
                {
                    indices[1] = y;
                    for (int x = 0; x < width; ++x)
                    {
                        // Pixels are read as packed 3-byte BGR with no row padding, so index+2 is
                        // red.
                        var base_idx = (y * width + x) * 3;
                        indices[2] = x;
                        float r = pixels[base_idx + 2];
                        float g = pixels[base_idx + 1];
                        float b = pixels[base_idx + 0];
                        tensor[indices] = r * kR + g * kG + b * kB;
                    }
                }
            }
        }

        return tensor;
    }
}
