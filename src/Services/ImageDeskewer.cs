namespace Cyriren.AI.OCR.Services;

using OpenCvSharp;
using System;
using System.Linq;
using System.Collections.Generic;


/// <summary>
/// This class deskews the image
/// </summary>
internal class ImageDeskewer : IImageDeskewer
{
    /// <summary>
    /// Deskew the image by rotating it based off detection of the image orientation
    /// </summary>
    /// <param name="image">The image.</param>
    /// <returns>A deskewed image</returns>
    public DeskewResult Deskew(Mat image)
    {
        // Clone the original image to avoid modifying the input data directly.
        using var imageCloned = image.Clone();

        // Determine the smallest dimension of the image (height or width).
        var minDimension = Math.Min(imageCloned.Rows, imageCloned.Cols);

        // Calculate a kernel size proportional to the smallest dimension, ensuring a minimum size of 1.
        var kernelSize = Math.Max(minDimension / 200, 1);

        // Ensure the kernel size is odd.
        if (kernelSize % 2 == 0)
        {
            // An odd size gives the kernel a center pixel. Example: a 2000 pixel short side gives
            // 10, raised to 11.
            kernelSize++;
        }

        // Create a circular kernel
        using var kernel = CreateCircularKernel(kernelSize);

        // Convert the image to grayscale if it has 3 channels; otherwise, clone the image directly.
        using var imageBlur = SafeConvertToGrayscale(imageCloned);

        // Apply a blur filter using the kernel to smooth the image.
        var blurk = Math.Max((int)(minDimension * 0.005) | 1, 1);
        
        // OR with 1 makes the blur size odd and at least 1. Example: a 2000 pixel short side gives
        // 10 | 1 = 11.
        Cv2.Blur(imageBlur, imageBlur, new Size(blurk, blurk), borderType: BorderTypes.Reflect101);

        // Apply binary thresholding to detect contours
        Cv2.Threshold(imageBlur, imageBlur, 0, 255, ThresholdTypes.Otsu | ThresholdTypes.BinaryInv);

        // Perform morphological operations to enhance text and remove noise.
        Cv2.Erode(imageBlur, imageBlur, kernel); // Erode: Shrinks objects
        // One erosion removes specks thinner than the kernel. Two dilations then grow the rest
        // past its first size, so neighbouring glyphs merge into line-shaped blobs whose tilt can
        // be measured.
        Cv2.Dilate(imageBlur, imageBlur, kernel, null, 2); // Dilate: Expands objects, enhancing text connectivity

        // Find contours within the processed binary image.
        Cv2.FindContours(imageBlur, out Point[][] contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);



        // Calculate a restrictive threshold for the maximum size of the region.
        double imageArea = image.Rows * image.Cols;

        // Blobs covering half the page or more, such as a border or dark background, would
        // dominate the angle and are dropped. This test uses raw contour area, while the later
        // statistics use hull area.
        var filteredContours = contours.Where(x => Cv2.ContourArea(x) < imageArea * 0.5).ToList();
        // Hulls fill concave gaps, so areas and rectangles describe each blob's whole outline.
        var convexHulls = filteredContours
            .Select(x => Cv2.ConvexHull(x))
            .ToList();

        // Check if any contours were found after filtering.
        if (convexHulls.Count == 0)
        {
            // Return the original image if no valid contours are found.
            return new()
            {
                Image = image.Clone(),
                Angle = 0
            };
        }

        // Calculate the areas of the detected contours and sort them in ascending order.
        var areas = convexHulls.Select(points => Cv2.ContourArea(points))
                               .OrderBy(a => a)
                               .ToList();

        // Calculate the mean area of the contours.
        double mean = areas.Average();

        // Calculate the standard deviation of the contour areas from the mean.
        double std = CalculateStd(areas, mean);

        // Filter contours that fall within the range [mean, mean + std] to get a representative set.
        var middleAreaLines = convexHulls.Where(c =>
        {
            // Keeps blobs from the mean up to one population standard deviation above it, which
            // skips specks and oversized shapes. Example: areas 10, 20, 30 give mean 20 and std
            // about 8.2, so only 20 is kept.
            double contourArea = Cv2.ContourArea(c);
            return contourArea >= mean && contourArea <= (mean + std);
        }).ToList();

        // Fallback to median if no contours fall within the range [mean, mean + std]
        if (middleAreaLines.Count == 0)
        {
            // GetMedian needs a sorted list, and areas is already sorted ascending. The same std
            // width is reused around the median.
            double median = GetMedian(areas);
            middleAreaLines = convexHulls.Where(c =>
            {
                double contourArea = Cv2.ContourArea(c);
                return contourArea >= median && contourArea <= (median + std);
            }).ToList();
        }

        // Calculate the orientation angles of the chosen contours.
        var angles = middleAreaLines.Select(c =>
        {
            // Compute the minimum area rectangle for the contour.
            var rect = Cv2.MinAreaRect(c);
            // Adjust the angle depending on the width and height of the rectangle.
            return rect.Size.Width < rect.Size.Height ? rect.Angle - 90 : rect.Angle;
        }).OrderBy(a => a).ToList();


        // Return the original image if no valid angles are calculated.
        if (angles.Count == 0)
        {
            // Reached only when the median band also selected nothing. The image is then returned
            // unrotated and uncropped.
            return new()
            {
                Image = image.Clone(),
                Angle = 0
            };
        }

        // Select the median angle to represent the overall orientation angle.
        var medianAngle = angles[angles.Count / 2];

        // Rotate the image by the calculated median angle.
        var imageRotated = RotateImage(image, medianAngle);

        // Crop the rotated image to remove any blank spaces that may have resulted from rotation.
        var croppedImage = CropBlankSpace(imageRotated);

        // Return the deskewed (rotated and cropped) image.
        return new()
        {
            Image = croppedImage,
            Angle = medianAngle
        };
    }

    /// <summary>
    /// Builds an n by n byte mask with 1 inside a circle of radius (n - 1) / 2 around the center
    /// and 0 outside. Example: n = 5 leaves the four corners out, and n = 1 gives a single 1.
    /// </summary>
    private static Mat CreateCircularKernel(int n)
    {
        var kernel = new Mat(new Size(n, n), MatType.CV_8UC1, Scalar.Black);
        // Center of the kernel for distance calculations
        var st = (n - 1) / 2.0; 

        for (int i = 0; i < n; i++)
        {
            for (int j = 0; j < n; j++)
            {
                // Euclidean distance
                var distance = Math.Sqrt(Math.Pow(j - st, 2) + Math.Pow(i - st, 2));  
                // Include points within the circle in the kernel
                if (distance <= st)
                    kernel.Set(i, j, (byte)1);
            }
        }
        return kernel;
    }

    /// <summary>
    /// Convert the image to grayscale if it has 3 channels, otherwise return a clone of the grayscale image.
    /// </summary>
    /// <param name="image">The image to convert.</param>
    /// <returns>The grayscale image or a clone of the image if it's already grayscale.</returns>
    private static Mat SafeConvertToGrayscale(Mat image)
    {
        // Both branches return a copy, so Deskew can blur and threshold the result in place
        // without touching the caller's image.
        if (image.Channels() == 1)
        {
            // Clone and return the image directly if it's already grayscale
            return image.Clone();
        }
        else
        {
            // Convert BGR image to grayscale if necessary
            var grayImage = new Mat();
            // Any image with more than one channel is read in BGR order.
            Cv2.CvtColor(image, grayImage, ColorConversionCodes.BGR2GRAY);
            return grayImage;
        }
    }

    /// <summary>
    /// Calculate the standard deviation of the contour area.
    /// </summary>
    /// <param name="values">The list of contour areas.</param>
    /// <param name="mean">The mean area of the contour.</param>
    /// <returns>The standard deviation of the contour area.</returns>
    private static double CalculateStd(List<double> values, double mean)
    {
        // Calculates the standard deviation of a list of values.
        return Math.Sqrt(values.Average(v => Math.Pow(v - mean, 2)));
    }

    /// <summary>
    /// Calculate the median of the contour area.
    /// </summary>
    /// <param name="sortedValues">The sorted list of contour areas.</param>
    /// <returns>The median of the contour area.</returns>
    private static double GetMedian(List<double> sortedValues)
    {
        // Calculates the median of a sorted list of values.
        int mid = sortedValues.Count / 2;
        // Input must be sorted and non-empty, because an empty list would index -1. Example: 1, 3,
        // 5, 7 gives (3 + 5) / 2 = 4.
        return sortedValues.Count % 2 == 1 ? sortedValues[mid] : (sortedValues[mid - 1] + sortedValues[mid]) / 2;
    }

    /// <summary>
    /// Rotate the image by the specified angle.
    /// </summary>
    /// <param name="image">The image to rotate.</param>
    /// <param name="angle">The angle to rotate the image.</param>
    /// <returns>The rotated image.</returns>
    private static Mat RotateImage(Mat image, float angle)
    {
        // Within 0.1 degrees, no rotation is performed.
        if (Math.Abs(angle) < 0.1)
        {
            // Cloned so the caller always owns a separate Mat, whichever branch runs.
            return image.Clone();
        }

        // Calculate the image center.
        var imageCenter = new Point2f(image.Width / 2f, image.Height / 2f);
        // Every pixel in the image is rotated around the point imageCenter by the specified angle.
        var rotationMatrix = Cv2.GetRotationMatrix2D(imageCenter, angle, 1);

        // Convert the angle to radians
        double angleRadians = angle * Math.PI / 180.0;

        // Calculate the sine and cosine of the angle
        var sine = Math.Abs(Math.Sin(angleRadians));
        // Absolute values keep the canvas size positive for negative angles. Example: 1000 by 500
        // at 30 degrees gives 1116 by 933.
        var cosine = Math.Abs(Math.Cos(angleRadians));

        // Calculate new width and height to cover rotated image
        // The new width and height are calculated using the sine and cosine of the angle.
        // The new width and height are the sum of the original width and height multiplied by
        // the cosine and sine of the angle.
        var newSize = new Size(
            (int)(image.Width * cosine + image.Height * sine),
            (int)(image.Width * sine + image.Height * cosine)

        );

        // Adjust rotation matrix to ensure image stays centered
        // The rotation matrix is adjusted to account for the new size of the rotated image.
        // The rotation matrix is adjusted by the difference between the new size and the original size.
        rotationMatrix.Set(0, 2, rotationMatrix.At<double>(0, 2) + (newSize.Width / 2 - imageCenter.X));
        // Shifts the translation so the old center lands on the new canvas center. Integer halves
        // drop half a pixel on odd sizes.
        rotationMatrix.Set(1, 2, rotationMatrix.At<double>(1, 2) + (newSize.Height / 2 - imageCenter.Y));

        // White fill matches the page background, so corners opened by rotation are not read as
        // dark shapes later.
        var imageRotated = new Mat();
        // Draws the image with the rotation matrix applied.
        // Apply rotation and set borderValue to white for the areas that remain empty.
        Cv2.WarpAffine(
            image,
            imageRotated,
            rotationMatrix,
            newSize,
            InterpolationFlags.Linear,
            BorderTypes.Constant,
            Scalar.White
        );

        return imageRotated;
    }

    /// <summary>
    /// Crop the image to remove any empty dark space that has resulted from rotation or skew detection.
    /// </summary>
    /// <param name="image">The image to crop.</param>
    /// <returns>The cropped image.</returns>
    private static Mat CropBlankSpace(Mat image)
    {
        using var grayImageCrop = SafeConvertToGrayscale(image);
        using var threshold = new Mat();
        // Thresholds the image and sets all pixels that aren't black to white.
        Cv2.Threshold(grayImageCrop, threshold, 1, 255, ThresholdTypes.Binary);
        // Calculate the bounding box of the non-black pixels.
        var roi = Cv2.BoundingRect(threshold);
        // Keeps the bounding box of pixels brighter than 1. The result shares memory with the
        // rotated image rather than copying it.
        return new Mat(image, roi);
    }
}
