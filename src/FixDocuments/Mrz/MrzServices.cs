namespace Cyriren.AI.OCR.FixDocuments.Mrz;

/// <summary>
/// Decodes a two-line machine readable zone (ICAO 9303 TD3) and lays its values over the fields
/// read from the page. A zone that fails any check leaves the fields as they were.
/// </summary>
internal static class MrzServices
{
    /// <summary>
    /// The Russian MRZ table: the Latin letter or digit at an index stands for the Cyrillic letter
    /// at the same index.
    /// </summary>
    private const string RussianMrzLetters = "ABVGDE2JZIQKLMNOPRSTUFHC34WXY9678";
    private const string RussianLetters = "АБВГДЕЁЖЗИЙКЛМНОПРСТУФХЦЧШЩЪЫЬЭЮЯ";

    private const int LineLength = 44;

    private static readonly int[] CheckWeights = [7, 3, 1];

    public static Dictionary<string, string> DecodeUniversalMrz(Dictionary<string, string> fields, string documentType)
    {
        if (!fields.TryGetValue("mrz1", out var mrz1) || !fields.TryGetValue("mrz2", out var mrz2))
        {
            return fields;
        }

        var upper = mrz1.Replace(" ", "").ToUpperInvariant();
        var lower = mrz2.Replace(" ", "").ToUpperInvariant();

        // A visual reading is kept rather than a zone that is not TD3 or fails a check digit:
        // document number, birth date, optional data and the composite over the second line.
        if (upper.Length != LineLength || lower.Length != LineLength
            || (upper + lower).Any(c => CharValue(c) < 0)
            || !HasValidCheckDigit(lower[..9], lower[9])
            || !HasValidCheckDigit(lower[13..19], lower[19])
            || !HasValidCheckDigit(lower[28..42], lower[42])
            || !HasValidCheckDigit(lower[..10] + lower[13..20] + lower[21..43], lower[43]))
        {
            return fields;
        }

        var result = new Dictionary<string, string>(fields);
        var russian = documentType == "rus_passport" && upper.StartsWith("PNRUS");

        // Line 1 from position 6: the surname, "<<", then the given names split by "<".
        var names = upper[5..].Split("<<", 2);
        var givenNames = names.Length > 1 ? names[1].Split('<', StringSplitOptions.RemoveEmptyEntries) : [];
        result["last_name"] = ToName(names[0].Replace('<', ' ').Trim(), russian);

        if (givenNames.Length > 0)
        {
            result["first_name"] = ToName(givenNames[0], russian);
        }

        if (givenNames.Length > 1)
        {
            result["patronymic"] = ToName(string.Join(" ", givenNames[1..]), russian);
        }

        result["dob"] = ToDate(lower[13..19]);

        if (lower[20] == 'M' || lower[20] == 'F')
        {
            result["sex"] = russian ? (lower[20] == 'M' ? "МУЖ." : "ЖЕН.") : lower[20].ToString();
        }

        var number = lower[..9].Replace("<", "");
        var optional = lower[28..42];

        // The Russian passport keeps in the optional data the last digit of the series, the issue
        // date and the subdivision code; its number field holds the series' first three digits.
        if (russian && number.Length == 9 && optional[..13].All(char.IsDigit))
        {
            result["doc_number"] = number[..3] + optional[0] + number[3..];
            result["issue_date"] = ToDate(optional[1..7]);
            result["issuer_code"] = optional[7..10] + "-" + optional[10..13];
        }
        else
        {
            result["doc_number"] = number;
        }

        return result;
    }

    /// <summary>
    /// Digits count as themselves, A to Z as 10 to 35 and the filler '&lt;' as 0; any other
    /// character gives -1.
    /// </summary>
    private static int CharValue(char c)
    {
        return c switch
        {
            >= '0' and <= '9' => c - '0',
            >= 'A' and <= 'Z' => c - 'A' + 10,
            '<' => 0,
            _ => -1
        };
    }

    /// <summary>
    /// Weights 7, 3, 1 repeat over the characters; the sum modulo 10 is the check digit.
    /// </summary>
    private static bool HasValidCheckDigit(string value, char checkDigit)
    {
        var sum = value.Select((c, i) => CharValue(c) * CheckWeights[i % 3]).Sum();

        return char.IsDigit(checkDigit) && sum % 10 == checkDigit - '0';
    }

    private static string ToName(string value, bool russian)
    {
        if (!russian)
        {
            return value;
        }

        return new string(value.Select(c => RussianMrzLetters.IndexOf(c) is var i and >= 0 ? RussianLetters[i] : c).ToArray());
    }

    /// <summary>
    /// YYMMDD becomes dd.MM.yyyy; a year after the current two-digit year belongs to the 1900s.
    /// </summary>
    private static string ToDate(string yymmdd)
    {
        var year = int.Parse(yymmdd[..2]);
        var century = year > DateTime.Now.Year % 100 ? 1900 : 2000;

        return $"{yymmdd[4..6]}.{yymmdd[2..4]}.{century + year}";
    }
}
