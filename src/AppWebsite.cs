using System.Diagnostics;

namespace Ixsavik.Shared;

/// <summary>
/// The website of the programs, which has a page for each program.
/// </summary>
public static class AppWebsite
{
    /// <summary>
    /// The base address of the website. Settable, so that a run or a
    /// test can point it at another server, e.g. <c>http://127.0.0.1:8080</c>.
    /// </summary>
    public static string BaseAddress { get; set; } = "https://www.ixsavik.nl";

    /// <summary>
    /// The address of the page of a program, the page that carries the element with the id
    /// <see cref="UpdateCheck.LatestVersionElementId"/>.
    /// </summary>
    /// <param name="applicationTitle">The name of the program, e.g. "Ixsavik".</param>
    /// <returns>The address, e.g. <c>https://www.ixsavik.nl/software/Ixsavik.html</c>.</returns>
    public static string SoftwarePageUrl(string applicationTitle) =>
        $"{BaseAddress.TrimEnd('/')}/software/{Uri.EscapeDataString(applicationTitle)}.html";

    /// <summary>
    /// Opens an address in the default browser.
    /// </summary>
    /// <param name="url">The address.</param>
    /// <exception cref="System.ComponentModel.Win32Exception">There is no browser to open it.</exception>
    public static void OpenInBrowser(string url)
    {
        using Process? process = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }
}
