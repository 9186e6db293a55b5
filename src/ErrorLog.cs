using System.IO;

namespace Ixsavik.Shared;

/// <summary>
/// Writes messages to a text file, the error log, in the user's local application data folder.
/// </summary>
public static class ErrorLog
{
    /// <summary>
    /// The full name of the error log file, e.g. <c>%LOCALAPPDATA%\Ixsavik\ErrorLog.txt</c>.
    /// </summary>
    private static string FilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixsavik", "ErrorLog.txt");

    /// <summary>
    /// Appends a message as one line, with the date, the time and the source, to the error log.
    /// The folder of the error log is created when it is missing.
    /// </summary>
    /// <param name="message">The message.</param>
    /// <param name="source">Where the message comes from, e.g. "UpdateCheck".</param>
    public static void LogMessage(string message, string source)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{source}] {message}{Environment.NewLine}");
    }
}
