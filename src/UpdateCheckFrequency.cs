namespace Ixsavik.Shared;

/// <summary>
/// Specifies how often the app should check for updates.
/// </summary>
public enum UpdateCheckFrequency
{
    /// <summary>
    /// Every day.
    /// </summary>
    Daily,

    /// <summary>
    /// Every week.
    /// </summary>
    Weekly,

    /// <summary>
    /// Every month.
    /// </summary>
    Monthly,

    /// <summary>
    /// Never.
    /// </summary>
    Never,
}
