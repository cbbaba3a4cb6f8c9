/*
 * Parses the pattern CSV embedded in the assembly and checks the two templates it describes, in
 * file order, with their field counts and a few per-field settings.
 */
using Cyriren.AI.OCR.FixDocuments.Categorizer;

namespace Cyriren.AI.OCR.Tests;

public class FixDocumentsPatternsParserTests
{
    [Fact]
    public void Embedded_patterns_give_the_passport_and_snils_templates()
    {
        var patterns = FixDocumentsPatternsParser.ParseCsv("patterns_rel.csv");

        Assert.Equal(["rus_passport", "rus_snils"], patterns.Select(p => p.Name));

        var passport = patterns[0];
        Assert.True(passport.IsFoldable);
        Assert.Equal(12, passport.Fields.Count);
        Assert.True(passport.Fields["issuer"].Single().Multirow);
        Assert.True(passport.Fields["doc_number_sp"].Single().Rotate);
        Assert.Equal("", passport.Fields["photo"].Single().Model);
        // The coordinate is compared as the float 0.92f, so the parsed value must equal that float
        // exactly.
        Assert.Equal(0.92f, passport.Fields["doc_number_sp"].Single().X);

        Assert.Equal(6, patterns[1].Fields.Count);
        Assert.False(patterns[1].IsFoldable);
    }
}
