/*
 * Runs DecodeUniversalMrz on a Russian passport zone: a valid zone replaces the visual fields,
 * while a broken check digit, a short line or a missing second line leaves the fields as they
 * were.
 */
using Cyriren.AI.OCR.FixDocuments.Mrz;

namespace Cyriren.AI.OCR.Tests;

public class MrzServicesTests
{
    private const string Mrz1 = "PNRUSIVANOV<<IVAN<IVANOVI3<<<<<<<<<<<<<<<<<<";
    /// <summary>
    /// The optional data from position 28 holds the series' last digit 0, the issue date digits and
    /// subdivision code 770012, so doc_number becomes 451 + 0 + 123456.
    /// </summary>
    private const string Mrz2 = "4511234569RUS9002018M<<<<<<<0100715770012<32";

    [Fact]
    public void Valid_russian_passport_mrz_overrides_the_visual_reading()
    {
        var fields = new Dictionary<string, string>
        {
            ["mrz1"] = Mrz1,
            ["mrz2"] = Mrz2,
            ["last_name"] = "ИВАНОБ",
            ["issuer"] = "ОТДЕЛОМ УФМС"
        };

        var result = MrzServices.DecodeUniversalMrz(fields, "rus_passport");

        Assert.Equal("ИВАНОВ", result["last_name"]);
        Assert.Equal("ИВАН", result["first_name"]);
        // The 3 in the zone's patronymic maps to Ч through the Russian letter table.
        Assert.Equal("ИВАНОВИЧ", result["patronymic"]);
        Assert.Equal("01.02.1990", result["dob"]);
        Assert.Equal("МУЖ.", result["sex"]);
        Assert.Equal("4510123456", result["doc_number"]);
        Assert.Equal("15.07.2010", result["issue_date"]);
        Assert.Equal("770-012", result["issuer_code"]);
        Assert.Equal("ОТДЕЛОМ УФМС", result["issuer"]);
    }

    [Theory]
    [InlineData("4511234568RUS9002018M<<<<<<<0100715770012<32")] // document number check digit
    [InlineData("4511234569RUS9002018M<<<<<<<0100715770012<33")] // composite check digit
    [InlineData("4511234569RUS9002018M<<<<<<<0100715770012<3")] // not 44 characters
    public void Invalid_mrz_leaves_every_field_as_it_was(string mrz2)
    {
        var fields = new Dictionary<string, string>
        {
            ["mrz1"] = Mrz1,
            ["mrz2"] = mrz2,
            ["last_name"] = "ИВАНОБ"
        };

        var result = MrzServices.DecodeUniversalMrz(fields, "rus_passport");

        Assert.Equal(fields, result);
    }

    [Fact]
    public void Fields_without_both_mrz_lines_come_back_unchanged()
    {
        var fields = new Dictionary<string, string> { ["mrz1"] = Mrz1, ["last_name"] = "ПЕТРОВА" };

        Assert.Equal(fields, MrzServices.DecodeUniversalMrz(fields, "rus_passport"));
    }
}
