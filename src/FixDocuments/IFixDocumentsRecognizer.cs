using System.Collections.Generic;
using System.IO;

namespace Cyriren.AI.OCR.FixDocuments;

/// <summary>
/// The three overloads take the same document as bytes, stream or file path, and each returns a
/// list of recognized documents rather than a single one.
/// </summary>
public interface IFixDocumentsRecognizer
{
    /// <summary>
    /// Recognizes document from image byte array
    /// </summary>
    /// <param name="documentData">Image byte array</param>
    /// <returns>Recognizes data</returns>
    IReadOnlyList<FixDocument> Recognize(byte[] documentData);

    /// <summary>
    /// Recognizes document from image stream
    /// </summary>
    /// <param name="documentStream">Image stream</param>
    /// <returns>Recognizes data</returns>
    IReadOnlyList<FixDocument> Recognize(Stream documentStream);

    /// <summary>
    /// Recognizes document from image file
    /// </summary>
    /// <param name="documentFilePath">Image file path</param>
    /// <returns>Recognizes data</returns>
    IReadOnlyList<FixDocument> Recognize(string documentFilePath);
}
