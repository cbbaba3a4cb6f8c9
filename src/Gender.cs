namespace Cyriren.AI.OCR;

/// <summary>
/// Only two values; there is no member for unknown or unspecified.
/// </summary>
public enum Gender
{
    /// <summary>
    ///     Male
    /// </summary>
    Male,

    /// <summary>
    ///     Female
    /// </summary>
    Female
}
