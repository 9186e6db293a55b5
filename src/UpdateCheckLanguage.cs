namespace Ixsavik.Shared;

/// <summary>
/// Specifies a language for checking app updates.
/// </summary>
public enum UpdateCheckLanguage
{
    /// <summary>
    /// Members have no explicit values, so reordering changes their numeric values.
    /// </summary>
    English,
    Dutch,
}
