namespace Cyriren.AI.OCR.FixDocuments.Mrz;

/// <summary>
///     MRZ type
/// </summary>
public enum MrzType
{
    /// <summary>
    ///     Lower MRZ
    /// </summary>
    Lower,

    /// <summary>
    ///     Upper MRZ
    /// </summary>
    Upper
}
