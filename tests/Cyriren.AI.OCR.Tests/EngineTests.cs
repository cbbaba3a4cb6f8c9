/*
 * End-to-end tests that build the recognizer through Engine and run it on two sample images beside
 * the test binaries. The passport is fed by path, as bytes, as a stream, turned, cut and in gray,
 * and AssertSamplePassport holds the values it must give each time; the other document, a two-page
 * TIFF, non-image bytes and debug output are checked too.
 */
using Cyriren.AI.OCR.FixDocuments;
using OpenCvSharp;

namespace Cyriren.AI.OCR.Tests;

/// <summary>
/// The whole recognizer as a caller builds it, on the documents that stubs/make_stubs.py draws.
/// </summary>
public class EngineTests
{
    private static readonly string PassportPath = Path.Combine(AppContext.BaseDirectory, "samples", "passport.png");
    private static readonly string SnilsPath = Path.Combine(AppContext.BaseDirectory, "samples", "snils.png");

    /// <summary>
    /// xUnit makes a new instance of the class for each test, so each test gets its own recognizer
    /// built with the default config.
    /// </summary>
    private readonly IFixDocumentsRecognizer _recognizer = Engine.BuildFixDocumentsRecognizer();

    private static void AssertSamplePassport(IReadOnlyList<FixDocument> documents)
    {
        // The page must give exactly one document, and it must be the PassportRu subtype rather
        // than the plain document type.
        var passport = Assert.IsType<PassportRu>(Assert.Single(documents));
        Assert.Equal("rus_passport", passport.FixDocumentType);
        Assert.Equal("ИВАНОВ", passport.LastName);
        Assert.Equal("ИВАН", passport.FirstName);
        Assert.Equal("ИВАНОВИЧ", passport.MiddleName);
        Assert.Equal("4510", passport.Series);
        Assert.Equal("123456", passport.Number);
        Assert.Equal(new DateOnly(1990, 2, 1), passport.BirthDate);
        Assert.Equal(new DateOnly(2010, 7, 15), passport.IssueDate);
        Assert.Equal("ОТДЕЛОМ УФМС РОССИИ ПО Г. МОСКВЕ", passport.Issuer);
        Assert.Equal("770-012", passport.IssuerCode);
        Assert.Equal(Gender.Male, passport.Gender);
    }

    [Fact]
    public void Passport_by_path_gives_every_field()
    {
        AssertSamplePassport(_recognizer.Recognize(PassportPath));
    }

    [Fact]
    public void Passport_as_bytes_and_as_stream_gives_the_same_fields()
    {
        // The same bytes go in once as an array and once wrapped in a stream, so both overloads
        // must give the fields the path overload gives.
        var bytes = File.ReadAllBytes(PassportPath);

        AssertSamplePassport(_recognizer.Recognize(bytes));
        AssertSamplePassport(_recognizer.Recognize(new MemoryStream(bytes)));
    }

    [Fact]
    public void Passport_turned_upside_down_gives_the_same_fields()
    {
        using var page = Cv2.ImRead(PassportPath);
        using var turned = new Mat();
        Cv2.Rotate(page, turned, RotateFlags.Rotate180);

        // The turned page goes in as PNG bytes, so the recognizer must handle the 180-degree turn
        // itself for the fields to match.
        AssertSamplePassport(_recognizer.Recognize(turned.ImEncode(".png")));
    }

    [Fact]
    public void Passport_with_a_dark_cut_into_one_side_gives_the_same_fields()
    {
        // The cut leaves the page filling under 95% of its box, so the localizer looks for a fold
        // and finds a side of the box with no contour point on it.
        using var page = Cv2.ImRead(PassportPath);
        page[new Rect(1100, 770, 330, 660)].SetTo(Scalar.Black);

        AssertSamplePassport(_recognizer.Recognize(page.ImEncode(".png")));
    }

    [Fact]
    public void Grayscale_passport_gives_the_same_fields()
    {
        // ImreadModes.Grayscale gives a one-channel page, and the PNG made from it stays
        // one-channel, so the recognizer receives a gray image rather than BGR.
        using var gray = Cv2.ImRead(PassportPath, ImreadModes.Grayscale);

        AssertSamplePassport(_recognizer.Recognize(gray.ImEncode(".png")));
    }

    [Fact]
    public void Snils_gives_a_plain_document_with_its_properties()
    {
        var document = Assert.Single(_recognizer.Recognize(SnilsPath));

        // This document type has no subtype, so its values are checked only through Properties,
        // which must hold exactly these six keys and values, no more.
        Assert.IsNotType<PassportRu>(document);
        Assert.Equal("rus_snils", document.FixDocumentType);
        Assert.Equal(new Dictionary<string, string>
        {
            ["snils_number"] = "123-456-789 01",
            ["last_name"] = "ПЕТРОВА",
            ["first_name"] = "АННА",
            ["patronymic"] = "СЕРГЕЕВНА",
            ["dob"] = "03.04.1985",
            ["sex"] = "ЖЕН."
        }, document.Properties);
    }

    [Fact]
    public void Two_page_tiff_gives_both_documents_in_page_order()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".tiff");
        using var passport = Cv2.ImRead(PassportPath);
        using var snils = Cv2.ImRead(SnilsPath);
        // Writing an array of Mats to a .tiff path makes one multi-page file; the passport is page
        // one, so it must come first in the result.
        Cv2.ImWrite(path, new[] { passport, snils });

        try
        {
            var documents = _recognizer.Recognize(path);

            Assert.Equal(["rus_passport", "rus_snils"], documents.Select(d => d.FixDocumentType));
            Assert.IsType<PassportRu>(documents[0]);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void File_that_is_no_image_gives_an_empty_list()
    {
        // Plain text bytes are no image, so the call must return an empty list rather than throw.
        Assert.Empty(_recognizer.Recognize("not an image"u8.ToArray()));
    }

    [Fact]
    public void Debug_mode_writes_the_debug_images()
    {
        var folder = Path.Combine(AppContext.BaseDirectory, "Debug");
        // The folder is removed first so that the files checked below can only have been written
        // by this run.
        if (Directory.Exists(folder))
            Directory.Delete(folder, true);

        var recognizer = Engine.BuildFixDocumentsRecognizer(new FixDocumentsRecognizerConfig { Debug = true });
        Assert.Single(recognizer.Recognize(PassportPath));

        foreach (var name in new[] { "localized", "padded_for_detector", "with_boxes", "with_fields", "with_issuer" })
        {
            Assert.True(File.Exists(Path.Combine(folder, name + ".png")), name);
        }
    }
}
