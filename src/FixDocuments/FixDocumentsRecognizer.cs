/*
 * Turns a document, given as bytes, a stream or a file path, into recognized fixed-format
 * documents, trying each page image in turn. Each image is prepared, localized and scanned for
 * text boxes, and then the categorizer matches the boxes to a pattern's named fields. Each field
 * is read either by the MRZ recognizer or by the segments recognizer, which gets long lines cut at
 * blank vertical gaps first. The texts are passed through MRZ decoding, and a Russian passport is
 * then given typed properties. Failures are swallowed: a failing page is skipped, and a failure
 * outside the page loop gives an empty list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Google.OrTools.Sat;
using Microsoft.Extensions.Logging;
using OpenCvSharp;
using Cyriren.AI.OCR.Detector;
using Cyriren.AI.OCR.FixDocuments.Categorizer;
using Cyriren.AI.OCR.FixDocuments.Localizer;
using Cyriren.AI.OCR.FixDocuments.Mrz;
using Cyriren.AI.OCR.Recognizer;

namespace Cyriren.AI.OCR.FixDocuments;

internal class FixDocumentsRecognizer : IFixDocumentsRecognizer
{
    public FixDocumentsRecognizer(
        ISegmentsDetector segmentsDetector,
        IMrzRecognizer mrzRecognizer,
        ISegmentsRecognizer segmentsRecognizer,
        IImagesLoader imagesLoader,
        IImageLocalizer imageLocalizer,
        IFixDocumentCategorizer fixDocumentCategorizer,
        FixDocumentsRecognizerConfig config,
        ILogger logger)
    {
        _segmentsDetector = segmentsDetector;
        _mrzRecognizer = mrzRecognizer;
        _segmentsRecognizer = segmentsRecognizer;
        _imagesLoader = imagesLoader;
        _imageLocalizer = imageLocalizer;
        _fixDocumentCategorizer = fixDocumentCategorizer;
        // A null config falls back to the defaults: Debug off and a recognition input of [32,
        // 256].
        _config = config ?? new FixDocumentsRecognizerConfig();
    }

    /// <summary>
    /// An exception from loading or parsing never leaves this method; the caller gets an empty
    /// list, and only with Debug on is it printed.
    /// </summary>
    public IReadOnlyList<FixDocument> Recognize(byte[] documentData)
    {
        try
        {
            var images = _imagesLoader.GetImages(documentData);

            return InternalParseDocuments(images);
        }
        catch (Exception ex)
        {
            if (_config.Debug)
            {
                Console.WriteLine(ex.ToString());
            }

            return [];
        }
    }

    public IReadOnlyList<FixDocument> Recognize(Stream documentStream)
    {
        try
        {
            var images = _imagesLoader.GetImages(documentStream);

            return InternalParseDocuments(images);
        }
        catch (Exception ex)
        {
            if (_config.Debug)
            {
                Console.WriteLine(ex.ToString());
            }

            return [];
        }
    }

    public IReadOnlyList<FixDocument> Recognize(string filePath)
    {
        try
        {
            var images = _imagesLoader.GetImages(filePath);

            return InternalParseDocuments(images);
        }
        catch (Exception ex)
        {
            if (_config.Debug)
            {
                Console.WriteLine(ex.ToString());
            }

            return [];
        }
    }

    private IReadOnlyList<FixDocument> InternalParseDocuments(IReadOnlyList<Mat> images)
    {
        if (images.Count == 0)
            return [];

        var result = new List<FixDocument>();

        foreach (Mat image in images)
        {
            // Each page has its own try, so one bad page loses only itself and the pages already
            // parsed are kept.
            try
            {
                var parsedDocument = InternalParseDocument(image);

                if (parsedDocument is not null)
                {
                    result.Add(parsedDocument);
                }
            }
            catch (Exception ex)
            {
                if (_config.Debug)
                {
                    Console.WriteLine(ex.ToString());
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Returns null when the categorizer finds no known document. Otherwise returns one document
    /// built from every field whose model name is not empty.
    /// </summary>
    private FixDocument? InternalParseDocument(Mat image)
    {
        // Подготовим изображение для обработки.
        image = image.PrepareToOcr();
        // Локализуем основную страницу документа и развернем ее в вертикальное положение.
        var localizedImage = _imageLocalizer.Localize(image, _config.Debug);
        // Находим рамки на изображении.
        var boxes = _segmentsDetector.DetectBoxes(localizedImage, _config.Debug);
        // Анализируем отклонение и типы документов.
        var document = _fixDocumentCategorizer.CategorizeDocument(boxes, localizedImage, _config.Debug);

        if (document is null)
        {
            return null;
        }
        
        if (document.Flip)
        {
            Cv2.Rotate(localizedImage, localizedImage, RotateFlags.Rotate180);
        }

        // The rotated copy is made only if some field needs it, is then shared by all such fields,
        // and is disposed after the loop.
        var localizedImageRotated = new Lazy<Mat>(() =>
        {
            var result = new Mat();
            Cv2.Rotate(localizedImage, result, RotateFlags.Rotate90Counterclockwise);

            return result;
        });

        var recognizedSegments = new Dictionary<string, string>();

        foreach ((var boxName, var box) in document.Boxes)
        {
            // Only the first entry in the pattern's list for this field is consulted.
            var entityType = document.Pattern.Fields[boxName][0];

            // A field with an empty model name is not recognized and is left out of the output.
            if (entityType.Model == "")
            {
                continue;
            }

            var imageToRecognize = localizedImage;

            if (entityType.Rotate)
            {
                imageToRecognize = localizedImageRotated.Value;
            }

            // Each box becomes seven ints: x, y, width, height and three zero slots.
            var recognizedBoxes = new int[box.Count][];

            for (var index = 0; index < box.Count; index++)
            {
                var segmentBox = box[index];

                if (entityType.Rotate)
                {
                    // Maps the box into the image turned 90° counterclockwise, where x' = y, y' =
                    // W − x − w, and width and height swap. With W = 1000, [100, 50, 200, 30]
                    // becomes [50, 700, 30, 200].
                    recognizedBoxes[index] =
                    [
                        segmentBox[1],
                        localizedImage.Width - segmentBox[0] - segmentBox[2],
                        segmentBox[3],
                        segmentBox[2],
                        0, 0, 0
                    ];
                }
                else
                {
                    recognizedBoxes[index] =
                    [
                       segmentBox[0],
                       segmentBox[1],
                       segmentBox[2],
                       segmentBox[3],
                       0, 0, 0
                    ];
                }
            }

            // Orders the boxes top to bottom by y in the image that will be read.
            Array.Sort(recognizedBoxes, (x, y) => x[1].CompareTo(y[1]));

            if (entityType.Name.StartsWith("mrz"))
            {
                // A name ending in '1' is the upper MRZ line. Any other "mrz" name is read as the
                // lower one.
                var mrzType = entityType.Name.Last() == '1' ? MrzType.Upper : MrzType.Lower;
                // Only the topmost box is passed to the MRZ recognizer.
                var result = _mrzRecognizer.Recognize(recognizedBoxes[0], mrzType, imageToRecognize, _config.Debug);
                recognizedSegments[boxName] = result;

                if (_config.Debug)
                {
                    Console.WriteLine(boxName + ": " + result);
                }
            }
            else
            {
                // Each box may be replaced by several pieces, in their original order, so a single
                // field can yield several texts.
                recognizedBoxes = recognizedBoxes.SelectMany(x => SplitLongSegment(imageToRecognize, x)).ToArray();

                if (_config.Debug)
                {
                    using var debugImage = imageToRecognize.Clone();

                    for (var index = 0; index < recognizedBoxes.Length; index++)
                    {
                        var recognizedBox = recognizedBoxes[index];
                        Cv2.Rectangle(
                            debugImage,
                            new Rect(recognizedBox[0], recognizedBox[1], recognizedBox[2], recognizedBox[3]),
                            Scalar.Red, 2);
                    }

                    debugImage.SaveToDebugFolder("with_issuer");
                }

                // The pieces' texts are joined with single spaces into the field's value.
                var result = _segmentsRecognizer.RecognizeSegments(recognizedBoxes, imageToRecognize, whiteList: entityType.Whitelist);
                recognizedSegments[boxName] = string.Join(" ", result.Select(x => x.Text));

                if (_config.Debug)
                {
                    Console.WriteLine(boxName + ": " + string.Join(" ", result.Select(x => x.Text)));
                }
            }
        }

        // Checking IsValueCreated first avoids creating the rotated image only to dispose it.
        if (localizedImageRotated.IsValueCreated)
        {
            localizedImageRotated.Value.Dispose();
        }

        // The dictionary is replaced by what MrzServices returns for this pattern name, and that
        // result is the one printed and built.
        recognizedSegments = MrzServices.DecodeUniversalMrz(recognizedSegments, document.Pattern.Name);

        if (_config.Debug)
        {
            Console.WriteLine("После обработки MRZ");

            foreach ((string name, string value) in recognizedSegments)
            {
                Console.WriteLine(name + ": " + value);
            }
        }

        return BuildDocument(document.Pattern.Name, recognizedSegments);
    }
    
    /// <summary>
    /// Cuts a wide box at blank vertical gaps into narrower pieces, so each piece fits the
    /// recognition model better. With the default [32, 256] shape, the model's ratio is 0.125 and
    /// the cut-off is 0.09375. A 200×30 box (0.15) is returned whole, while a 400×30 box (0.075) is
    /// examined.
    /// </summary>
    public List<int[]> SplitLongSegment(Mat image, int[] box)
    {
        var recognitionModelInputSize = _config.RecognitionModelInputShape;

        var aspectRatioModel = (double)recognitionModelInputSize[0] / recognitionModelInputSize[1];

        var aspectRatioBoundingBox = (double)box[3] / box[2];

        if (aspectRatioBoundingBox > aspectRatioModel * 0.75) // Для коротких строк не будем разбивать на части
        {
            return [box];
        }

        using var region = new Mat(image, new Rect(box[0], box[1], box[2], box[3]));
        using var boxImage = region.Clone();
        using var boxImageGray = new Mat();
        // Grayscale, blur and Otsu thresholding give a two-level image in which background columns
        // add up to almost all 255.
        Cv2.CvtColor(boxImage, boxImageGray, ColorConversionCodes.RGB2GRAY, 0);
        using var boxImageBlured = new Mat();
        Cv2.GaussianBlur(boxImageGray, boxImageBlured, new Size(5, 5), 0, 0, BorderTypes.Default);
        using var boxImageBinarized = new Mat();
        Cv2.Threshold(boxImageBlured, boxImageBinarized, 0, 255, ThresholdTypes.Otsu);

        List<int> verticalLinePixels = [];

        for (var i = 0; i < boxImageBinarized.Cols; i++)
        {
            using var column = boxImageBinarized.Col(i);
            var colVal = Cv2.Sum(column)[0];

            // A column counts as a gap when its mean value is above 229.5, which is 90% of 255.
            if (colVal / boxImage.Rows > 229.5)
            {
                verticalLinePixels.Add(i);
            }
        }

        if (verticalLinePixels.Count == 0)
        {
            return [box];
        }

        List<(int, int)> verticalLines = [];
        var lineMin = verticalLinePixels[0];
        var lineMax = verticalLinePixels[0];


        // Groups consecutive gap columns into runs, each stored as its first and last column.
        for (var i = 1; i < verticalLinePixels.Count; i++)
        {
            var position = verticalLinePixels[i];

            if ((position - lineMax) == 1)
            {
                lineMax = position;
            }
            else
            {
                verticalLines.Add((lineMin, lineMax));
                lineMax = position;
                lineMin = position;
            }
        }

        // A run of one column has a width of zero and could never pass the width filter below, so
        // not appending it loses nothing.
        if (lineMax != lineMin)
        {
            verticalLines.Add((lineMin, lineMax));
        }

        List<(int, int)> verticalLinesToSep = [];

        foreach ((int, int) line in verticalLines)
        {
            // Only runs wider than half the box height become cut lines. For a box 30 high, a run
            // must span more than 15, that is at least 17 columns.
            if (line.Item2 - line.Item1 > (boxImage.Rows / 2))
            {
                verticalLinesToSep.Add(line);
            }
        }

        // Если не нашли линий разделения, то нечего резать
        if (verticalLinesToSep.Count == 0)
        {
            return [box];
        }

        // Each piece runs from the end of the previous gap to the start of the next one, and keeps
        // the box's y, height and extra slots. For box [100, 50, 400, 30] with gaps (150,170) and
        // (300,320), the pieces start at x 100, 270 and 420, with widths 150, 130 and 80.
        var seps = new List<int[]>();
        var lastPosX = 0;

        for (var index = 0; index < verticalLinesToSep.Count; index++)
        {
            var newBoxImageX = (int[])box.Clone();
            newBoxImageX[0] = lastPosX + box[0];
            newBoxImageX[2] = verticalLinesToSep[index].Item1 - lastPosX;

            seps.Add(newBoxImageX);

            lastPosX = verticalLinesToSep[index].Item2;
        }

        var lastBoxImageX = (int[])box.Clone();
        lastBoxImageX[0] = lastPosX + box[0];
        lastBoxImageX[2] = box[2] - lastPosX;

        seps.Add(lastBoxImageX);

        return seps;
    }

    /// <summary>
    /// Only "rus_passport" gets a typed result; any other pattern name gives a generic document
    /// holding the raw field texts.
    /// </summary>
    private FixDocument BuildDocument(string documentType, Dictionary<string, string> properties)
    {
        return documentType switch
        {
            "rus_passport" => BuildPassportRu(properties),
            _ => new FixDocument
            {
                FixDocumentType = documentType,
                Properties = properties
            }
        };
    }

    /// <summary>
    /// Builds the passport from the field texts, using an empty string or null for any field that
    /// is missing.
    /// </summary>
    private FixDocument BuildPassportRu(Dictionary<string, string> properties)
    {
        var rawNumber = properties.GetValueOrDefault("doc_number") ?? string.Empty;
        var rawNumberSp = properties.GetValueOrDefault("doc_number_sp") ?? string.Empty;
        rawNumber = rawNumber.Replace(" ", "");
        rawNumberSp = rawNumberSp.Replace(" ", "");

        // The alternative number field is used only when the main one, with spaces removed, is not
        // 10 characters long and the alternative one is.
        if (rawNumber.Length != rawNumberSp.Length && rawNumber.Length != 10 && rawNumberSp.Length == 10)
        {
            rawNumber = rawNumberSp;
        }

        string? series = null;
        string? number;

        // Ten characters are split into a 4-character series and a 6-character number, so
        // "4506123456" gives 4506 and 123456. Any other length goes whole into Number, and Series
        // stays null.
        if (rawNumber.Length == 10)
        {
            series = rawNumber.Substring(0, 4);
            number = rawNumber.Substring(4, 6);
        }
        else
        {
            number = rawNumber;
        }

        // Spaces become dots, so "01 02 1990" is parsed as "01.02.1990" under the Russian culture,
        // day first, as the passport prints it. A failed parse leaves DateOnly.MinValue.
        DateOnly.TryParse(properties.GetValueOrDefault("dob")?.Replace(" ", "."), CultureInfo.GetCultureInfo("ru-RU"), DateTimeStyles.None, out var birthDate);
        DateOnly.TryParse(properties.GetValueOrDefault("issue_date")?.Replace(" ", "."), CultureInfo.GetCultureInfo("ru-RU"), DateTimeStyles.None, out var issueDate);
        var sex = (properties.GetValueOrDefault("sex") ?? string.Empty).ToUpper();

        // The sex is read from the first Cyrillic letter of the upper-cased text. Any other value
        // leaves the gender null.
        var gender = sex.StartsWith("М") ? Gender.Male : (sex.StartsWith("Ж") ? Gender.Female : default(Gender?));
        
        return new PassportRu
        {
            FixDocumentType = "rus_passport",
            Properties = properties,
            FirstName = properties.GetValueOrDefault("first_name"),
            MiddleName = properties.GetValueOrDefault("patronymic"),
            LastName = properties.GetValueOrDefault("last_name"),
            Series = series,
            Number = number,
            IssueDate = issueDate,
            BirthDate = birthDate,
            Issuer = properties.GetValueOrDefault("issuer"),
            IssuerCode = properties.GetValueOrDefault("issuer_code"),
            Gender = gender
        };
    }


    private readonly ISegmentsDetector _segmentsDetector;
    private readonly IMrzRecognizer _mrzRecognizer;
    private readonly ISegmentsRecognizer _segmentsRecognizer;
    private readonly IImagesLoader _imagesLoader;
    private readonly IImageLocalizer _imageLocalizer;
    private readonly IFixDocumentCategorizer _fixDocumentCategorizer;
    private readonly FixDocumentsRecognizerConfig _config;
}
