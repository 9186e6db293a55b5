namespace Ixsavik.Shared;

/// <summary>
/// Specifies a Windows event log to read.
/// </summary>
public enum WindowsEventLogKind
{
    /// <summary>
    /// The Application event log.
    /// </summary>
    Application,

    /// <summary>
    /// The Security event log.
    /// </summary>
    Security,

    /// <summary>
    /// The System event log.
    /// </summary>
    System,
}
