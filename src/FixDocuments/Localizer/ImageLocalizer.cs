using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using OpenCvSharp;

namespace Cyriren.AI.OCR.FixDocuments.Localizer;

internal class ImageLocalizer : IImageLocalizer
{
    private readonly Lazy<InferenceSession> _localizerModel;

    private readonly ImageLocalizerConfig _config;

    public ImageLocalizer(ImageLocalizerConfig config, ILogger logger)
    {
        _config = config;
        // The session is built on the first Localize call, so a bad model path fails there rather
        // than in the constructor.
        _localizerModel = new Lazy<InferenceSession>(() =>
        {
            return new InferenceSession(PathServices.GetAbsolutePath(_config.ModelPath));
        });
    }

    /// <inheritdoc />
    public Mat Localize(Mat image, bool debug = false)
    {
        var res = LocateDocumentWithUNet(image, _localizerModel.Value, new Size(_config.InputShape[0], _config.InputShape[1]));
        if (res.mask == null || res.extreme == null) return image;
        var rotated = FixPerspective(image, res.mask, res.extreme, true);
        if (debug) 
        {
            var localizedColor = new Mat();
            // The mask holds only 0 and 1, so it is scaled to 255 to be visible.
            Cv2.CvtColor(res.mask * 255, localizedColor, ColorConversionCodes.GRAY2RGB);
            localizedColor.SaveToDebugFolder("localized");
        }
        return rotated;
    }

    #region Model Usage Implementation

    /// <summary>
    /// Localizes the document in the image using the U-Net model.
    /// </summary>
    /// <param name="img">Image to process.</param>
    /// <param name="model">Model used for predictions.</param>
    /// <param name="inputShape">Model input tensor shape.</param>
    /// <returns>A tuple containing the contour points and the mask of the document.</returns>
    private static (Point[]? extreme, Mat? mask) LocateDocumentWithUNet(Mat img, InferenceSession model, Size inputShape)
    {
        var resized = new Mat();
        Cv2.Resize(img, resized, inputShape, 0, 0, InterpolationFlags.Area);
        var inputOrt = resized.ImageToTensorRGB();
        var inputs = new List<NamedOnnxValue> { NamedOnnxValue.CreateFromTensor("image_data", inputOrt) };
        using var result = model.Run(inputs);
        var res = result.First().AsTensor<float>();
        var @out = new Mat(inputShape, MatType.CV_8UC1);
        var outCoordinate = new int[4];
        for (int h = 0; h < inputShape.Height; h++)
        {
            outCoordinate[1] = h;
            for (int w = 0; w < inputShape.Width; w++)
            {
                outCoordinate[2] = w;
                @out.Set(h, w, res.Argmax(3, outCoordinate));
            }
        }
        Cv2.FindContours(@out, out var contours, out var hierarchy, RetrievalModes.List, ContourApproximationModes.ApproxSimple);
        // if no contours or the contour area is less than 5% of the whole area, then we don't capture a document
        if (contours.Length == 0 || Cv2.CountNonZero(@out) / (double)@out.Total() < 0.05) return (null, null);
        // Only the largest contour is used. At 224×224 the 5% check needs at least 2509 set
        // pixels.
        var contour = contours.OrderByDescending(c => Cv2.ContourArea(c)).First();
        // Model-to-image scale per axis. Example: 224 over a 1120-wide image gives 0.2, so x = 50
        // maps back to 250.
        var koef = new float[] { (float)inputShape.Height / img.Height, (float)inputShape.Width / img.Width };
        var approx = contour.Select(p => new Point((int)(p.X / koef[1]), (int)(p.Y / koef[0]))).ToArray();
        // Fewer than four points cannot form a quadrilateral, so the image is left as is.
        if (approx.Length < 4) return (null, null);
        // Multiplying by 255 saturates every nonzero value, and the threshold then maps it to 1,
        // leaving a 0/1 mask.
        Cv2.Resize(@out, @out, new Size(0, 0), 1f / koef[1], 1f / koef[0], InterpolationFlags.Cubic);
        @out = (Mat)(@out * 255);
        Cv2.Threshold(@out, @out, 1, 1, ThresholdTypes.Binary);
        return (approx, @out);
    }
    #endregion

    #region Image Processing

    /// <summary>
    /// Fixes the perspective of the image based on the contour.
    /// </summary>
    /// <param name="img">Image to fix.</param>
    /// <param name="mask">Document mask.</param>
    /// <param name="contour">Contour of the mask.</param>
    /// <param name="isFoldable">Whether the document is foldable. Should the 2-split be considered.</param>

    /// <returns>A fixed image.</returns>
    private static Mat FixPerspective(Mat img, Mat mask, Point[] contour, bool isFoldable)
    {
        var bbox = OrderPoints(Cv2.MinAreaRect(contour).Points().Select(p => new Point((int)p.X, (int)p.Y)).ToArray());
        var croppedMask = CropSegment(mask, bbox, true);
        // Mask pixels inside the box minus those outside, over the box area. Example: a 100×200
        // box holding 19500 of 19700 mask pixels gives 0.965, so no split is tried.
        var fillingProp = (2 * Cv2.CountNonZero(croppedMask) - Cv2.CountNonZero(mask)) / (double)(croppedMask.Width * croppedMask.Height);
        if (fillingProp > 0.95 || !isFoldable) return CropSegment(img, bbox, true);
        var extremeBbox = bbox.Select(p => contour.OrderBy(c => Math.Pow(c.X - p.X, 2) + Math.Pow(c.Y - p.Y, 2)).First()).ToArray();
        var edges = new[] { (0, 1), (1, 2), (2, 3), (3, 0) };
        var edgesDict = edges.ToDictionary(e => e, _ => new List<(Point, double)>());
        foreach (var p in contour)
        {
            // Each point goes to the side it lies most nearly on; the ratio is exactly 1 on the
            // segment.
            var (i, j) = (from e in edges select new {
                Edge = e,
                Dist = (Distance(p, extremeBbox[e.Item1]) + Distance(p, extremeBbox[e.Item2])) 
                     / Distance(extremeBbox[e.Item1], extremeBbox[e.Item2])
            }).OrderBy(x => x.Dist).First().Edge;
            double a = Distance(p, extremeBbox[i]);
            double b = Distance(p, extremeBbox[j]);
            double c = Distance(extremeBbox[i], extremeBbox[j]);
            // Distance from the nearer end of the side, peaking at 0.5 midway. Example: a = 30, b
            // = 75, c = 100 gives 0.3.
            edgesDict[(i, j)].Add((p, Math.Min(a, b) / c));
        }
        // Per side, the point nearest its middle becomes a fold end; a side with no points gets
        // (-1, -1).
        var extremePoints = edgesDict.Values.Select(v => v.Count > 0 ? v.OrderByDescending(x => x.Item2).First().Item1 : new Point(-1, -1)).ToArray();
        // if for some side we don't have a point - the whole image is valid
        if (extremePoints.Any(p => p.X == -1 && p.Y == -1)) return CropSegment(img, bbox, true);
        // if we have a 2-split document, then we need to determine whether the points should be (0, 2) or (1, 3)
        var splitParts = new[] {
            new[] { extremeBbox[0], extremePoints[0], extremePoints[2], extremeBbox[3] },
            new[] { extremePoints[0], extremeBbox[1], extremeBbox[2], extremePoints[2] }
        };
        // Split 1 cuts between sides 0–1 and 2–3 into upper and lower halves; split 2 cuts between
        // sides 1–2 and 3–0 into side-by-side halves.
        var croppedSplits = splitParts.Select(c => CropSegment(mask, c, false)).ToArray();
        var fillingPropVersion1 = croppedSplits.Average(m => Cv2.CountNonZero(m) / (double)(m.Width * m.Height));
        var splitParts2 = new[] {
            new[] { extremePoints[3], extremePoints[1], extremeBbox[2], extremeBbox[3] },
            new[] { extremeBbox[0], extremeBbox[1], extremePoints[1], extremePoints[3] }
        };
        var croppedSplits2 = splitParts2.Select(c => CropSegment(mask, c, false)).ToArray();
        var fillingPropVersion2 = croppedSplits2.Average(m => Cv2.CountNonZero(m) / (double)(m.Width * m.Height));
        var version1 = fillingPropVersion1 > fillingPropVersion2;
        var maxFillingProp = version1 ? fillingPropVersion1 : fillingPropVersion2;
        var croppedSplitsBest = version1 ? splitParts : splitParts2;
        // Splits only when the best halves are over 98% filled and the two splits differ by more
        // than 0.01.
        if (maxFillingProp > 0.98 && Math.Abs(fillingPropVersion1 - fillingPropVersion2) > 0.01)
        {
            var newSplits = croppedSplitsBest.Select(c => CropSegment(img, c, false)).ToArray();
            // Side-by-side halves are turned a quarter counter-clockwise so they stack vertically.
            if (!version1) newSplits = newSplits.Select(p => { var mat = new Mat(); Cv2.Rotate(p, mat, RotateFlags.Rotate90Counterclockwise); return mat; }).ToArray();
            // VConcat needs equal widths, so both halves get one size. Example: 400×300 over a
            // 380-wide half gives 400×315.
            var newSize = newSplits[0].Width > newSplits[1].Width ? 
                new Size(newSplits[0].Width, (int)(newSplits[0].Height * (newSplits[0].Width / (double)newSplits[1].Width))) :
                new Size((int)(newSplits[1].Width * (newSplits[1].Height / (double)newSplits[0].Height)), newSplits[1].Height);
            Cv2.Resize(newSplits[0], newSplits[0], newSize, 0, 0, InterpolationFlags.Linear);
            Cv2.Resize(newSplits[1], newSplits[1], newSize, 0, 0, InterpolationFlags.Linear);
            var newImage = new Mat();
            Cv2.VConcat(newSplits[0], newSplits[1], newImage);
            return newImage;
        }
        else
        {
            return CropSegment(img, extremeBbox, true);
        }
    }

    /// <summary>
    /// Crops a segment from the image based on the contour.
    /// </summary>
    /// <param name="image">Image to crop.</param>
    /// <param name="contour">Contour to crop.</param>
    /// <param name="orderPointsFlag">Whether the contour points should be ordered first.</param>
    /// <returns>A cropped image.</returns>
    private static Mat CropSegment(Mat image, Point[] contour, bool orderPointsFlag)
    {
        var (w, h) = GetContourWH(contour);
        if (orderPointsFlag)
        {
            contour = OrderPoints(contour);
        }
        // Target corners follow the OrderPoints order; when ordering is off, callers must pass
        // points in that order.
        var pts1 = new Point2f[] {
            new(0, 0),
            new(0, h - 1),
            new(w - 1, h - 1),
            new(w - 1, 0)
        };
        var pts2 = Array.ConvertAll(contour, p => new Point2f(p.X, p.Y));
        var transformMatrix = Cv2.GetPerspectiveTransform(pts2, pts1);
        var cropedImage = new Mat();
        Cv2.WarpPerspective(image, cropedImage, transformMatrix, new Size(w, h), InterpolationFlags.Linear);
        return cropedImage;
    }

    /// <summary>
    /// Gets the width and height of a quadrilateral contour.
    /// </summary>
    /// <param name="contour">Contour of a document.</param>
    /// <returns>A width and height of the contour.</returns>
    private static (int Width, int Height) GetContourWH(Point[] contour)
    {
        if (contour == null || contour.Length == 0) return (0, 0);
        // Height is the segment between the two leftmost points, width between the two topmost.
        // Example: (0,0), (0,200), (100,0), (100,200) give (100, 200).
        var cHori = contour.OrderBy(p => p.X).ToArray();
        var cVert = contour.OrderBy(p => p.Y).ToArray();
        var maxHori = new Point(cHori[1].X - cHori[0].X, cHori[1].Y - cHori[0].Y);
        var maxVert = new Point(cVert[1].X - cVert[0].X, cVert[1].Y - cVert[0].Y);
        var vertLen = (int)Math.Sqrt(maxHori.X * maxHori.X + maxHori.Y * maxHori.Y);
        var horiLen = (int)Math.Sqrt(maxVert.X * maxVert.X + maxVert.Y * maxVert.Y);
        return (horiLen, vertLen);
    }

    /// <summary>
    /// Orders the points in the contour: 0 - top left, 1 - bottom left, 2 - bottom right, 3 - top right.
    /// </summary>
    /// <param name="pts">Inititial order of the points.</param>
    /// <returns>A new ordering of the points.</returns>
    /// <exception cref="ArgumentException">Raised if the contour has the number of points different from 4.</exception>
    private static Point[] OrderPoints(Point[] pts)
    {
        if (pts.Length != 4) throw new ArgumentException("Exactly 4 points expected");

        var cHori = pts.OrderBy(p => p.X).ToArray();
        var cVert = cHori.Take(2).OrderBy(p => p.Y).ToArray();
        var tl = cVert[0];
        var bl = cVert[1];

        var cExtremes = cHori.Skip(2).OrderByDescending(p => Distance(p, tl)).ToArray();
        var br = cExtremes[0];
        var tr = cExtremes[1];

        return [tl, bl, br, tr];
    }

    private static float Distance(Point p1, Point p2)
    {
        return (float)Math.Sqrt(Math.Pow(p1.X - p2.X, 2) + Math.Pow(p1.Y - p2.Y, 2));
    }

    #endregion
}
