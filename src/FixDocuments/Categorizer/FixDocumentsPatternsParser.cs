/*
 * Reads a CSV resource of document layouts into a list of document patterns with their fields. The
 * header line names the columns, and each later non-blank row is read by column name, so column
 * order in the file does not matter. Rows with the same doctype and version merge into one
 * pattern, and each row adds one field under its category.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Cyriren.AI.OCR.FixDocuments.Categorizer;

internal class FixDocumentsPatternsParser
{
    internal static IReadOnlyList<DocumentPattern> ParseCsv(string filePath)
    {
        var resource = typeof(FixDocumentsPatternsParser).GetResourceStream("Resources/" + filePath);
        var documentPatterns = new List<DocumentPattern>();
        var patternsLookup = new Dictionary<string, DocumentPattern>();

        using (var reader = new StreamReader(resource))
        {
            var header = reader.ReadLine();
            // An empty resource yields an empty list.
            if (header == null) return documentPatterns;
            var columns = header.Split(',');

            while (!reader.EndOfStream)
            {
                var line = reader.ReadLine();
                if (string.IsNullOrWhiteSpace(line)) continue;

                var values = line.Split(',');
                var lineData = new Dictionary<string, string>();
                // A row with fewer values than header columns throws here; extra trailing values
                // are ignored.
                for (var i = 0; i < columns.Length; i++) lineData[columns[i]] = values[i];

                var documentType = lineData["doctype"];
                var documentVersion = lineData["version"];
                var category = lineData["category"];
                var model = lineData["model"];
                var modelInfo = lineData["model_info"];
                var whitelist = lineData["whitelist"];
                // bool.Parse accepts only true or false, in any letter case, and throws
                // FormatException on anything else.
                var isFoldable = bool.Parse(lineData["is_foldable"]);
                var isGraphicField = bool.Parse(lineData["graphic_field"]);
                var isMultiRow = bool.Parse(lineData["multirow"]);
                var isRotate = bool.Parse(lineData["rotate"]);
                // Invariant culture makes a value such as 0.25 parse with a dot separator whatever
                // the machine locale.
                var x = float.Parse(lineData["x"], CultureInfo.InvariantCulture);
                var y = float.Parse(lineData["y"], CultureInfo.InvariantCulture);
                var w = float.Parse(lineData["w"], CultureInfo.InvariantCulture);
                var h = float.Parse(lineData["h"], CultureInfo.InvariantCulture);
                var vertical = bool.Parse(lineData["vertical"]);

                var key = documentType + "_" + documentVersion;
                // Only the first row for a key sets IsFoldable and Vertical; later rows with other
                // values there change nothing. For example, two rows with doctype A and version 1
                // give one pattern A_1 with two fields.
                if (!patternsLookup.ContainsKey(key))
                {
                    patternsLookup[key] = new DocumentPattern
                    {
                        Name = documentType,
                        Version = documentVersion,
                        IsFoldable = isFoldable,
                        Vertical = vertical
                    };
                    // The list keeps patterns in first-appearance order; the dictionary only finds
                    // an existing one by key.
                    documentPatterns.Add(patternsLookup[key]);
                }

                var documentPatternField = new DocumentPatternField
                {
                    Name = category,
                    Model = model,
                    ModelInfo = modelInfo,
                    Whitelist = whitelist,
                    GraphicField = isGraphicField,
                    Multirow = isMultiRow,
                    Rotate = isRotate,
                    X = x,
                    Y = y,
                    W = w,
                    H = h
                };

                // Fields that share a category are kept together in one list, in row order.
                patternsLookup[key].Fields.GetOrAdd(category, _ => new List<DocumentPatternField>())
                    .Add(documentPatternField);
            }
        }

        return documentPatterns;
    }
}
