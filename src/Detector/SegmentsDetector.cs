/*
 * Finds text boxes on a page image with an ONNX detection model and returns them as integer rows
 * ready for recognition. DetectBoxes prepares the page through PrepareImageForDetection and runs
 * the lazily created session. It reads the raw predictions into one row per candidate, drops
 * low-confidence rows, maps the rest back to page pixels and applies greedy non-maximum
 * suppression by confidence. Each surviving row gets a class from Argmax and reading-order columns
 * from BoxesSorter, and the rows are sorted by those columns. With debug set, the padded input and
 * a copy of the page with red rectangles are saved.
 */
using Microsoft.Extensions.Logging;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using OpenCvSharp;
using Cyriren.AI.OCR.Services;

namespace Cyriren.AI.OCR.Detector
{
    internal class SegmentsDetector 
        : ISegmentsDetector
    {
        private readonly ILogger _logger;
        private readonly SegmentsDetectorConfig _modelConfig;
        /// <summary>
        /// Built on the first access of Value, so the model file is opened when DetectBoxes first
        /// runs, not in the constructor.
        /// </summary>
        private readonly Lazy<InferenceSession> _session;

        public SegmentsDetector(SegmentsDetectorConfig modelConfig, ILogger logger)
        {
            _logger = logger;
            _modelConfig = modelConfig;

            string modelPath = PathServices.GetAbsolutePath(_modelConfig.Path);
            _session = new(() => new InferenceSession(modelPath));
        }

        /// <summary>
        /// Returns one int[8] per kept box: left, top, width and height in page pixels, then
        /// columns 4 to 6 as set by BoxesSorter, then the class index in column 7. The rows come
        /// back sorted by columns 4, 5 and 6.
        /// </summary>
        public int[][] DetectBoxes(Mat image, bool debug = false)
        {
            // ratio is the downscale factor applied to the page, and every box coordinate is later
            // divided by it.
            var (tensor, ratio) = PrepareImageForDetection(image, _modelConfig.InputShape, debug);

            using OrtValue detectorTensor = OrtValue.CreateTensorValueFromMemory(OrtMemoryInfo.DefaultInstance, tensor.Buffer, new long[] { 1, 3, _modelConfig.InputShape[0], _modelConfig.InputShape[1] });
            Dictionary<string, OrtValue> inputs = new() { { "images", detectorTensor } };

            using RunOptions runOptions = new();
            using IDisposableReadOnlyCollection<OrtValue> result = _session.Value.Run(runOptions, inputs, _session.Value.OutputNames);

            var outputTensor = result[0];
            var outputArr = outputTensor.GetTensorDataAsSpan<float>().ToArray();
            var outputShape = outputTensor.GetTensorTypeAndShape().Shape;

            long objectsCount = outputShape[0];
            int elementsCount = (int)outputShape[2];
            int boxPropsCount = (int)outputShape[1];

            // The output may be laid out as [batch, props, candidates] or [batch, candidates,
            // props]; the smaller of the last two dimensions is taken to be the property count.
            bool isTransposed = elementsCount < boxPropsCount;
            if (isTransposed)
            {
                elementsCount = (int)outputShape[1];
                boxPropsCount = (int)outputShape[2];
            }

            // Each row of boxes holds centre x, centre y, width and height, then scores from
            // column 4 on. In the non-transposed layout, property j of candidate i sits at j *
            // elementsCount + i, so the copy transposes it; the transposed layout is already
            // row-major.
            float[,] boxes = new float[elementsCount, boxPropsCount];
            for (int i = 0; i < elementsCount; i++)
            {
                for (int j = 0; j < boxPropsCount; j++)
                {
                    if (isTransposed)
                    {
                        boxes[i, j] = outputArr[i * boxPropsCount + j];
                    }
                    else
                    {
                        boxes[i, j] = outputArr[j * elementsCount + i];
                    }
                }
            }

            HashSet<int> toRemove = new();
            List<Element> elements = new(elementsCount);

            for (int i = 0; i < elementsCount; i++)
            {
                // Column 4 serves as the confidence for both filtering and ordering, and rows
                // below 0.25 are dropped before any coordinate work.
                float conf = boxes[i, 4];
                if (conf < 0.25)
                {
                    toRemove.Add(i);
                    continue;
                }

                // Converts a centre to the top-left corner, and the next steps map it from model
                // space back to page pixels.
                boxes[i, 0] = boxes[i, 0] - boxes[i, 2] / 2;
                boxes[i, 1] = boxes[i, 1] - boxes[i, 3] / 2;

                // Only the scale is undone because padding sits at the right and bottom, so the
                // model input's top-left is the page origin. With ratio 0.5, x 100 in model space
                // becomes 200 on the page.
                boxes[i, 0] = boxes[i, 0] / ratio;
                boxes[i, 1] = boxes[i, 1] / ratio;
                boxes[i, 2] = boxes[i, 2] / ratio;
                boxes[i, 3] = boxes[i, 3] / ratio;

                // From here columns 2 and 3 hold right and bottom edges clipped to the image, not
                // width and height. The left and top edges are clamped to 0 only after that, so
                // clipping them does not move the right and bottom edges.
                boxes[i, 2] = Math.Min(image.Width, boxes[i, 0] + boxes[i, 2]);
                boxes[i, 3] = Math.Min(image.Height, boxes[i, 1] + boxes[i, 3]);
                boxes[i, 0] = Math.Max(0, boxes[i, 0]);
                boxes[i, 1] = Math.Max(0, boxes[i, 1]);

                elements.Add(new() { Index = i, Conf = conf });
            }

            // Descending confidence means each outer pass of the suppression loop keeps the
            // strongest box still present.
            elements.Sort((x, y) => y.Conf.CompareTo(x.Conf));

            float thresholdIoU = 0.25f;

            // Every later box whose IoU with the current box exceeds 0.25 is taken out of elements
            // and marked in toRemove. For edges (0,0,10,10) and (5,0,15,10) the intersection is 50
            // and the union 150, an IoU of 0.33, so the weaker box goes.
            for (int i = 0; i < elements.Count - 1; i++)
            {
                int first = elements[i].Index;

                float l, r, t, b;
                l = boxes[first, 0];
                r = boxes[first, 2];
                t = boxes[first, 1];
                b = boxes[first, 3];

                float firstArea = (r - l) * (b - t);

                for (int j = i + 1; j < elements.Count;)
                {
                    int second = elements[j].Index;

                    float l2, r2, t2, b2;
                    l2 = boxes[second, 0];
                    r2 = boxes[second, 2];
                    t2 = boxes[second, 1];
                    b2 = boxes[second, 3];

                    float intersectionLeft = Math.Max(l, l2);
                    float intersectionTop = Math.Max(t, t2);
                    float intersectionRight = Math.Min(r, r2);
                    float intersectionBottom = Math.Min(b, b2);

                    // no intersection
                    if (intersectionRight <= intersectionLeft || intersectionBottom <= intersectionTop)
                    {
                        j++;
                        continue;
                    }

                    float secondArea = (r2 - l2) * (b2 - t2);
                    float intersectionArea = (intersectionRight - intersectionLeft) * (intersectionBottom - intersectionTop);

                    if (intersectionArea / (firstArea + secondArea - intersectionArea) > thresholdIoU)
                    {
                        // RemoveAt shifts the next element into slot j, so j is stepped back to
                        // cancel the j++ below and that element is still checked.
                        elements.RemoveAt(j);
                        toRemove.Add(second);
                        j--;
                    }

                    j++;
                }
            }

            // toRemove holds each dropped row index once, whether it was cut by confidence or by
            // suppression, so this is the survivor count.
            int[][] nmsOutput = new int[elementsCount - toRemove.Count][];

            int counter = 0;
            for (int i = 0; i < elementsCount; i++)
            {
                if (toRemove.Contains(i))
                    continue;

                nmsOutput[counter] = new int[8];
                nmsOutput[counter][0] = (int)boxes[i, 0];
                nmsOutput[counter][1] = (int)boxes[i, 1];
                // Width and height are rebuilt from the truncated edges: a box from 10.7 to 50.2
                // gives left 10 and width 40.
                nmsOutput[counter][2] = (int)boxes[i, 2] - (int)boxes[i, 0];
                nmsOutput[counter][3] = (int)boxes[i, 3] - (int)boxes[i, 1];
                // The offset from column 4 is the class; scores 0.3, 0.8, 0.1 in columns 4 to 6
                // give class 1.
                nmsOutput[counter][7] = Argmax(boxes, i, 4, boxPropsCount - 1);

                counter++;
            }

            // Columns 4 to 6 are zero until OrderBoxes works on these same arrays; the sort then
            // uses them as a three-level key.
            BoxesSorter sorter = new();
            sorter.OrderBoxes(nmsOutput);
            Array.Sort(nmsOutput, (r1, r2) =>
            {
                int ret = r1[4].CompareTo(r2[4]);

                if (ret != 0)
                    return ret;

                ret = r1[5].CompareTo(r2[5]);
                if (ret != 0)
                    return ret;

                return r1[6].CompareTo(r2[6]);
            });

            if (debug)
            {
                using Mat copyImage = image.Clone();

                for (int i = 0; i < nmsOutput.Length; i++)
                {
                    Cv2.Rectangle(copyImage, new Rect(nmsOutput[i][0], nmsOutput[i][1], nmsOutput[i][2], nmsOutput[i][3]), Scalar.Red, 2, LineTypes.Link8);
                }

                copyImage.SaveToDebugFolder($"with_boxes");
            }

            return nmsOutput;
        }

        /// <summary>
        /// Ties keep the earliest column, since only a strictly greater value replaces the maximum.
        /// </summary>
        private static int Argmax(float[,] matrix, int rowIndex, int startColumn, int finishColumn)
        {
            float maxVal = matrix[rowIndex, startColumn];
            int maxI = startColumn;
            for (int col = startColumn + 1; col <= finishColumn; col++)
            {
                if (matrix[rowIndex, col] > maxVal)
                {
                    maxVal = matrix[rowIndex, col];
                    maxI = col;
                }
            }

            return maxI - startColumn;
        }

        private static (DenseTensor<float> tensor, float ratio) PrepareImageForDetection(Mat image, int[] size, bool debug)
        {
            // Capped at 1, so small pages are only padded, never enlarged. For a 640 by 640 input
            // and a page 960 high and 1280 wide, ratio is min(640/960, 640/1280) = 0.5.
            float ratio = Math.Min(1f, Math.Min(size[0] / (float)image.Height, size[1] / (float)image.Width));

            Mat scaledImage = image;
            if (ratio < 1)
            {
                scaledImage = new Mat();
                Cv2.Resize(image, scaledImage, new Size(0, 0), ratio, ratio, InterpolationFlags.Area);
            }

            using Mat paddedImage = new Mat();
            // Constant gray padding on the bottom and right brings the picture to exactly size[0]
            // by size[1]; the 480-high scaled page above gets 160 rows.
            Cv2.CopyMakeBorder(scaledImage, paddedImage, 0, size[0] - scaledImage.Height, 0, size[1] - scaledImage.Width, BorderTypes.Constant, new Scalar(114, 114, 114));
            // Only a Mat created by the resize is released here; the caller's image is left alone.
            if (!ReferenceEquals(scaledImage, image))
                scaledImage.Dispose();
            if (debug)
                paddedImage.SaveToDebugFolder($"padded_for_detector");

            DenseTensor<float> tensor = paddedImage.ImageToTensorRGB(true);

            return new(tensor, ratio);
        }

        /// <summary>
        /// Pairs a row of boxes with its confidence, so rows can be sorted and suppressed without
        /// moving the matrix.
        /// </summary>
        private struct Element
        {
            public int Index;
            public float Conf;
        }
    }
}
