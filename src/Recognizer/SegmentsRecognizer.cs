/*
 * Reads the text of each detected box on a page image. RecognizeSegments crops every box and fits
 * it to the classification input with PrepareImageForRecognition. It then runs a script classifier
 * over batches of up to 64 crops. Each crop is read on its own by the model its class selects,
 * through CtcRecognizeBatch or TransformerRecognizeBatch, both fed by ImagesToTensorGrayscale. The
 * texts are collected in box order and paired with their boxes by ConvertToSegments. All four ONNX
 * sessions are lazy and open their model file on first use.
 */
using Microsoft.Extensions.Logging;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using OpenCvSharp;
using System.IO;

namespace Cyriren.AI.OCR.Recognizer
{
    internal class SegmentsRecognizer
        : ISegmentsRecognizer
    {
        /// <summary>
        /// ImagesToTensorGrayscale multiplies the red, green and blue bytes by these weights to
        /// form the single input channel.
        /// </summary>
        private static readonly float kR = 0.001172549f, kG = 0.0023019607f, kB = 0.00044705882f;

        private readonly Lazy<InferenceSession> _handWrittenRecognitionModel;
        private readonly Lazy<InferenceSession> _typeWrittenRuRecognitionModel;
        private readonly Lazy<InferenceSession> _typeWrittenEnRecognitionModel;
        private readonly Lazy<InferenceSession> _scriptClassificationModel;

        private readonly SegmentRecognizerConfig _config;

        public SegmentsRecognizer(SegmentRecognizerConfig config, ILogger logger)
        {
            _config = config;

            string modelsPath = PathServices.GetAbsolutePath(_config.ModelsFolderPath);
            _handWrittenRecognitionModel = new(() => new InferenceSession(Path.Combine(modelsPath, _config.HandWrittenModel.Path)));
            _typeWrittenRuRecognitionModel = new(() => new InferenceSession(Path.Combine(modelsPath, _config.TypeWrittenRuModel.Path)));
            _typeWrittenEnRecognitionModel = new(() => new InferenceSession(Path.Combine(modelsPath, _config.TypeWrittenEnModel.Path)));
            _scriptClassificationModel = new(() => new InferenceSession(Path.Combine(modelsPath, _config.ClassificationModel.Path)));
        }

        /// <summary>
        /// boxes are detector rows: left, top, width and height, then block, line and word numbers
        /// in columns 4 to 6. The segments come back in the same order as boxes.
        /// </summary>
        public IReadOnlyList<Segment> RecognizeSegments(int[][] boxes, Mat image, string whiteList = null)
        {
            // Returning early keeps the flush below from building a tensor from an empty batch,
            // where ImagesToTensorGrayscale would read images[0].
            if (boxes.Length == 0)
                return Array.Empty<Segment>();

            List<string> results = new();
            List<Mat> images = new();

            List<Mat> oneClassBatch = new();

            const int imagesBatchSize = 64;
            // The loop runs one step past the last box, so the final partial batch is flushed at i
            // == boxes.Length before the break. With 130 boxes, batches of 64, 64 and 2 crops are
            // classified.
            for (int i = 0; i <= boxes.Length; i++)
            {
                if (oneClassBatch.Count == imagesBatchSize || i == boxes.Length)
                {
                    DenseTensor<float> classificationInput = ImagesToTensorGrayscale(oneClassBatch.ToArray());

                    using OrtValue classificationTensor = OrtValue.CreateTensorValueFromMemory(OrtMemoryInfo.DefaultInstance, classificationInput.Buffer, new long[] { oneClassBatch.Count, 1, _config.ClassificationModel.InputShape[0], _config.ClassificationModel.InputShape[1] });
                    Dictionary<string, OrtValue> classificationInputs = new() { { "images", classificationTensor } };

                    using RunOptions classificationRunOptions = new();
                    using IDisposableReadOnlyCollection<OrtValue> classificationOutput = _scriptClassificationModel.Value.Run(classificationRunOptions, classificationInputs, _scriptClassificationModel.Value.OutputNames);

                    // The classifier output holds one long class id per crop in the batch, read by
                    // position j.
                    DenseTensor<long> outputTensor = new(classificationOutput[0].GetTensorDataAsSpan<long>().ToArray(), classificationOutput[0].GetTensorTypeAndShape().Shape.Select(x => (int)x).ToArray());

                    for (int j = 0; j < outputTensor.Dimensions[0]; j++)
                    {
                        int classificationResult = (int)outputTensor[new[] { j }];

                        // Class 1, or any class when UseOnlyTypeWrittenRuModel is set, goes to the
                        // Russian CTC model, class 0 to the handwriting transformer and class 2 to
                        // the English CTC model. Each crop is read in a batch of one, using the
                        // image already fitted to the classification input shape.
                        if (classificationResult == 1 || _config.UseOnlyTypeWrittenRuModel)
                        {
                            results.AddRange(CtcRecognizeBatch(_typeWrittenRuRecognitionModel.Value, _config.TypeWrittenRuModel.Parameters, new() { oneClassBatch[j] }, whiteList));
                        }
                        else if (classificationResult == 0)
                        {
                            results.AddRange(TransformerRecognizeBatch(_handWrittenRecognitionModel.Value, _config.HandWrittenModel.Parameters, new() { oneClassBatch[j] }));
                        }
                        else if (classificationResult == 2)
                        {
                            results.AddRange(CtcRecognizeBatch(_typeWrittenEnRecognitionModel.Value, _config.TypeWrittenEnModel.Parameters, new() { oneClassBatch[j] }, whiteList));
                        }
                    }

                    // The prepared images belong to the batch and are released once every crop in
                    // it has been read.
                    oneClassBatch.ForEach(crop => crop.Dispose());
                    oneClassBatch.Clear();

                    if (i == boxes.Length)
                        break;
                }

                using Mat region = new Mat(image, new Rect(boxes[i][0], boxes[i][1], boxes[i][2], boxes[i][3]));
                Mat resultImage = region.Clone();
                images.Add(resultImage);

                oneClassBatch.Add(PrepareImageForRecognition(resultImage, _config.ClassificationModel.InputShape));
            }

            images.ForEach(crop => crop.Dispose());
            return ConvertToSegments(boxes, results.ToArray());
        }

        /// <summary>
        /// Scales the crop to fit size[0] by size[1], keeping its aspect and enlarging as well as
        /// shrinking, then pads the right with black and the bottom with white. For size 32 by 256
        /// and a crop 40 high and 200 wide, ratio is 0.8, giving 32 by 160 plus 96 black columns.
        /// </summary>
        private static Mat PrepareImageForRecognition(Mat image, int[] size)
        {
            float ratio = Math.Min(size[0] / (float)image.Height, size[1] / (float)image.Width);

            Mat scaledImage = new Mat();
            Cv2.Resize(image, scaledImage, new Size(0, 0), ratio, ratio, InterpolationFlags.Cubic);

            Mat paddedImage = scaledImage;
            // Each padding step runs only for a positive gap and disposes the Mat it replaces, so
            // one Mat is returned and the caller owns it.
            if (size[1] - scaledImage.Width > 0)
            {
                paddedImage = new Mat();
                Cv2.CopyMakeBorder(scaledImage, paddedImage, 0, 0, 0, size[1] - scaledImage.Width, BorderTypes.Constant, new Scalar(0, 0, 0));
                scaledImage.Dispose();
            }

            Mat paddedImage2 = paddedImage;
            if (size[0] - paddedImage.Height > 0)
            {
                paddedImage2 = new Mat();
                Cv2.CopyMakeBorder(paddedImage, paddedImage2, 0, size[0] - paddedImage.Height, 0, 0, BorderTypes.Constant, new Scalar(255, 255, 255));
                paddedImage.Dispose();
            }

            return paddedImage2;
        }

        /// <summary>
        /// Packs images into an [N, 1, height, width] tensor sized from the first image, so every
        /// image must share that size. Pixels are read as packed 3-byte BGR, which puts red at
        /// offset 2 and blue at 0.
        /// </summary>
        private unsafe static DenseTensor<float> ImagesToTensorGrayscale(Mat[] images)
        {
            DenseTensor<float> tensor = new([images.Length, 1, images[0].Height, images[0].Width]);
            int[] coords = new int[4];
            coords[1] = 0;

            for (int bi = 0; bi < images.Length; bi++)
            {
                coords[0] = bi;
                Mat img = images[bi];
                int width = img.Width;
                int height = img.Height;
                byte* dataPtr = img.DataPointer;

                for (int i = 0; i < height; i++)
                {
                    coords[2] = i;
                    for (int j = 0; j < width; j++)
                    {
                        int pos = (i * width + j) * 3;
                        coords[3] = j;

                        byte r = dataPtr[pos + 2];
                        byte g = dataPtr[pos + 1];
                        byte b = dataPtr[pos + 0];

                        tensor[coords] = r * kR + g * kG + b * kB;
                    }
                }
            }

            return tensor;
        }

        /// <summary>
        /// An iterator: the model runs only when the sequence is enumerated, and it yields one
        /// string per image in the batch.
        /// </summary>
        private static IEnumerable<string> CtcRecognizeBatch(InferenceSession recognitionModel, RecognitionParametersConfig config, List<Mat> imagesBatch, string whiteList = null)
        {
            DenseTensor<float> recognitionInput = ImagesToTensorGrayscale(imagesBatch.ToArray());

            using OrtValue recognitionTensor = OrtValue.CreateTensorValueFromMemory(OrtMemoryInfo.DefaultInstance, recognitionInput.Buffer, new long[] { imagesBatch.Count, 1, config.InputShape[0], config.InputShape[1] });
            Dictionary<string, OrtValue> inputs = new() { { "images", recognitionTensor } };

            using RunOptions runOptions = new();
            using IDisposableReadOnlyCollection<OrtValue> output = recognitionModel.Run(runOptions, inputs, recognitionModel.OutputNames);

            DenseTensor<float> textLogits = new(output[0].GetTensorDataAsSpan<float>().ToArray(), output[0].GetTensorTypeAndShape().Shape.Select(x => (int)x).ToArray());

            int[] textLogitsIndexes = new int[3];

            List<int> charIndexes = new();

            // Each whitelisted character maps to its alphabet position plus one, because class 0
            // is the CTC blank, which is always kept. The logits of every other class are set to 0
            // at every time step before decoding.
            if (whiteList != null && whiteList.Length > 0)
            {
                var whiteListIndexes = whiteList.Select(x => config.Alphabets[0].IndexOf(x) + 1).ToList();
                whiteListIndexes.Add(0);

                for (int bi = 0; bi < textLogits.Dimensions[0]; bi++)
                {
                    textLogitsIndexes[0] = bi;
                    for (int i = 0; i < textLogits.Dimensions[1]; i++)
                    {
                        textLogitsIndexes[1] = i;

                        for (int k = 0; k < textLogits.Dimensions[2]; k++)
                        {
                            if (whiteListIndexes.Contains(k))
                                continue;

                            textLogitsIndexes[2] = k;

                            textLogits[textLogitsIndexes] = 0;
                        }
                    }
                }
            }

            for (int bi = 0; bi < textLogits.Dimensions[0]; bi++)
            {
                textLogitsIndexes[0] = bi;
                charIndexes.Clear();

                for (int i = 0; i < textLogits.Dimensions[1]; i++)
                {
                    textLogitsIndexes[1] = i;

                    // Greedy CTC decoding takes the best class per step and collapses runs of the
                    // same class. Steps 3, 3, 0, 3, 5 collapse to 3, 0, 3, 5; dropping the blank
                    // leaves 3, 3, 5, so a blank between equal classes keeps a doubled letter.
                    int charIndex = textLogits.Argmax(2, textLogitsIndexes);
                    if (charIndexes.Count == 0 || charIndexes[^1] != charIndex)
                    {
                        charIndexes.Add(charIndex);
                    }
                }

                charIndexes = charIndexes.Where(x => x != 0 && x <= config.Alphabets[0].Length).ToList(); // Remove blank tokens and unknown chars

                // Class x maps to alphabet character x - 1, since class 0 is the blank.
                yield return string.Join("", charIndexes.Select(x => config.Alphabets[0][x - 1]));
            }
        }

        /// <summary>
        /// Takes the best class per step and drops any step whose class is in SystemTokensIndexes,
        /// wherever it appears. Repeats are not collapsed, and class x maps straight to alphabet
        /// character x with no blank offset.
        /// </summary>
        private static IEnumerable<string> TransformerRecognizeBatch(InferenceSession recognitionModel, RecognitionParametersConfig config, List<Mat> imagesBatch)
        {
            DenseTensor<float> recognitionInput = ImagesToTensorGrayscale(imagesBatch.ToArray());

            using OrtValue recognitionTensor = OrtValue.CreateTensorValueFromMemory(OrtMemoryInfo.DefaultInstance, recognitionInput.Buffer, new long[] { imagesBatch.Count, 1, config.InputShape[0], config.InputShape[1] });
            Dictionary<string, OrtValue> inputs = new() { { "images", recognitionTensor } };

            using RunOptions runOptions = new();
            using IDisposableReadOnlyCollection<OrtValue> output = recognitionModel.Run(runOptions, inputs, recognitionModel.OutputNames);

            DenseTensor<float> textLogits = new(output[0].GetTensorDataAsSpan<float>().ToArray(), output[0].GetTensorTypeAndShape().Shape.Select(x => (int)x).ToArray());

            int[] textLogitsIndexes = new int[3];

            List<int> charIndexes = new();
            
            for (int bi = 0; bi < textLogits.Dimensions[0]; bi++)
            {
                textLogitsIndexes[0] = bi;
                charIndexes.Clear();

                for (int i = 0; i < textLogits.Dimensions[1]; i++)
                {
                    textLogitsIndexes[1] = i;

                    int charIndex = textLogits.Argmax(2, textLogitsIndexes);
                    if (!config.SystemTokensIndexes.Contains(charIndex))
                    {
                        charIndexes.Add(charIndex);
                    }
                }

                yield return string.Join("", charIndexes.Select(x => config.Alphabets[0][x]));
            }
        }

        /// <summary>
        /// Pairs boxes[i] with results[i] by position and turns width and height back into edges,
        /// so a box at left 10 with width 40 gets Right 50.
        /// </summary>
        private static List<Segment> ConvertToSegments(int[][] boxes, string[] results)
        {
            List<Segment> segments = new();
            for (int i = 0; i < boxes.Length; i++)
            {
                int[] item = boxes[i];
                string text = results[i];

                Segment segment = new()
                {
                    Left = item[0],
                    Top = item[1],
                    Right = item[2] + item[0],
                    Bottom = item[3] + item[1],
                    BlockNumber = item[4],
                    LineNumber = item[5],
                    WordNumber = item[6],
                    Text = text
                };

                segments.Add(segment);
            }

            return segments;
        }
    }
}
