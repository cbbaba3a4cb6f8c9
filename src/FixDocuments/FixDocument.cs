/*
 * One recognized page: the matched pattern's name and the text read for each of its fields.
 */
using System.Collections.Generic;

namespace Cyriren.AI.OCR.FixDocuments;

public record FixDocument
{
    public required string FixDocumentType { get; init; }
    public required IReadOnlyDictionary<string, string> Properties { get; init; }
}
