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
    Upper,

    /// <summary>
    ///     The recognizer's name for the first MRZ line (mrz1), the upper one
    /// </summary>
    Td1 = Upper,

    /// <summary>
    ///     The recognizer's name for the second MRZ line (mrz2), the lower one
    /// </summary>
    Td3 = Lower
}
