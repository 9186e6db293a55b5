namespace Ixsavik.Shared;

/// <summary>
/// Specifies a language for checking app updates.
/// </summary>
public enum UpdateCheckLanguage
{
    /// <summary>
    /// English.
    /// </summary>
    English,

    /// <summary>
    /// Dutch.
    /// </summary>
    Dutch,
}
