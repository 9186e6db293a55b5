/*
 * Tests UpdateCheck by handing its methods stub callbacks in place of the settings store, the
 * error log, the download, the question to the user, the browser and the message box. Each stub
 * records its calls in a list or throws, so a test can see which steps ran and in what order of
 * outcome. One test instead serves a page from a real local HTTP listener and points
 * AppWebsite.BaseAddress at it. A fixed Today keeps every date rule independent of the clock.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;

namespace Ixsavik.Shared.Tests;

/// <summary>
/// Tests of <see cref="UpdateCheck"/>: the check at start-up, the check from the menu, the silent
/// check and the rules they rest on. One class, so that the test that changes
/// <see cref="AppWebsite.BaseAddress"/> never runs beside the others.
/// </summary>
public class UpdateCheckTests
{
    private const string Title = "Ixsavik";

    private static readonly DateTime Today = new(2026, 5, 21);

    /// <summary>
    /// Wraps the version in the smallest page that FindLatestVersion must read: one element whose
    /// id is latest-version.
    /// </summary>
    private static string Page(string version) => $"<html><body><p id=\"latest-version\">{version}</p></body></html>";

    /// <summary>
    /// A null page makes the download fail with an HttpRequestException, whose type and message the
    /// log assertions look for.
    /// </summary>
    private static Func<string, Task<string>> Serve(string? html) =>
        _ => html is null ? Task.FromException<string>(new HttpRequestException("No connection")) : Task.FromResult(html);

    [Theory]
    [InlineData(UpdateCheckFrequency.Weekly, true)]
    [InlineData(UpdateCheckFrequency.Never, false)]
    public async Task CheckAtStartup_FirstRun_SavesTodayOnlyAndDownloadsNothing(UpdateCheckFrequency frequency, bool savesToday)
    {
        List<DateTime> saved = [];
        // A null last check date means a first run; the throwing download and ask stubs prove that
        // no page is fetched and no question is asked.
        string? newer = await UpdateCheck.CheckAsync(
            Title, "2026-01-01", null, Today, frequency, saved.Add, _ => { },
            _ => throw new InvalidOperationException("downloaded"), _ => throw new InvalidOperationException("asked"), _ => { });

        Assert.Null(newer);
        // Weekly stores Today as the first check date, while Never stores nothing.
        Assert.Equal(savesToday ? [Today] : [], saved);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task CheckAtStartup_DueWithNewerVersion_AsksAndOpensThePageOnYes(bool answer)
    {
        List<DateTime> saved = [];
        List<string> asked = [], opened = [];
        // A last check seven days before Today makes a weekly check due.
        string? newer = await UpdateCheck.CheckAsync(
            Title, "2026-01-01", Today.AddDays(-7), Today, UpdateCheckFrequency.Weekly, saved.Add, _ => { },
            Serve(Page("2026-05-21")), version => { asked.Add(version); return answer; }, opened.Add);

        Assert.Equal("2026-05-21", newer);
        Assert.Equal([Today], saved);
        Assert.Equal(["2026-05-21"], asked);
        Assert.Equal(answer ? [AppWebsite.SoftwarePageUrl(Title)] : [], opened);
    }

    [Fact]
    public async Task CheckAtStartup_PageNotLoaded_LeavesTheDateUnsavedAndLogs()
    {
        List<DateTime> saved = [];
        List<string> logged = [];
        string? newer = await UpdateCheck.CheckAsync(
            Title, "2026-01-01", Today.AddDays(-7), Today, UpdateCheckFrequency.Weekly, saved.Add, logged.Add,
            Serve(null), _ => true, _ => { });

        Assert.Null(newer);
        Assert.Empty(saved);
        // A failed download must leave the saved date list empty and write one log line that holds
        // the exception type and message.
        Assert.Contains("could not be loaded (HttpRequestException: No connection)", Assert.Single(logged));
    }

    [Fact]
    public async Task CheckAtStartup_SaveFails_IsLoggedAndStillAsks()
    {
        List<string> logged = [];
        bool asked = false;
        // The save callback throws; the test expects the question to be asked anyway and the
        // failure to be logged once.
        await UpdateCheck.CheckAsync(
            Title, "2026-01-01", Today.AddDays(-7), Today, UpdateCheckFrequency.Weekly,
            _ => throw new IOException("Settings locked"), logged.Add, Serve(Page("2026-05-21")),
            _ => asked = true, _ => { });

        Assert.True(asked);
        Assert.Contains("could not be saved (IOException: Settings locked)", Assert.Single(logged));
    }

    [Theory]
    [InlineData("2026-01-01", UpdateCheckLanguage.English, "You have the latest version of Ixsavik (2026-01-01).", true)]
    [InlineData("2026-01-01", UpdateCheckLanguage.Dutch, "Je hebt de nieuwste versie van Ixsavik (2026-01-01).", true)]
    [InlineData(null, UpdateCheckLanguage.English, "cannot be loaded. Is there a connection to the internet?", false)]
    [InlineData(null, UpdateCheckLanguage.Dutch, "kan niet worden geladen. Is er verbinding met internet?", false)]
    [InlineData("May 2026", UpdateCheckLanguage.English, "the latest version cannot be found on the web page", true)]
    [InlineData("May 2026", UpdateCheckLanguage.Dutch, "de nieuwste versie staat niet op de webpagina", true)]
    public async Task CheckNow_ShowsTheOutcome(string? pageVersion, UpdateCheckLanguage language, string message, bool savesToday)
    {
        List<DateTime> saved = [];
        List<string> shown = [];
        // No case here has a newer version, so the throwing ask stub must never be reached. A page
        // that loads but holds a version in the wrong format still saves Today; only a failed load
        // leaves it unsaved.
        await UpdateCheck.CheckNowAsync(
            Title, "2026-01-01", Today, saved.Add, _ => { }, Serve(pageVersion is null ? null : Page(pageVersion)),
            _ => throw new InvalidOperationException("asked"), _ => { }, shown.Add, language);

        Assert.Contains(message, Assert.Single(shown));
        Assert.Equal(savesToday ? [Today] : [], saved);
    }

    [Fact]
    public async Task FindNewerVersion_ReadsTheProgramsPageOnTheWebsite()
    {
        int port = FreePort();
        using HttpListener listener = new();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Serves exactly one request. A wrong path gets status 404 with the same page, so the
        // assertions catch a bad address.
        Task serve = Task.Run(async () =>
        {
            HttpListenerContext context = await listener.GetContextAsync();
            bool found = context.Request.Url!.AbsolutePath == "/software/Ixsavik.html";
            context.Response.StatusCode = found ? 200 : 404;
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(Page("2026-05-21")));
            context.Response.Close();
        });

        string baseAddress = AppWebsite.BaseAddress;
        AppWebsite.BaseAddress = $"http://127.0.0.1:{port}";
        List<string> logged = [];
        try
        {
            Assert.Equal("2026-05-21", await UpdateCheck.FindNewerVersionAsync(Title, "2026-01-01", logged.Add));
        }
        finally
        {
            // Restored in finally, so a failed assertion does not leave the address pointing at
            // the listener.
            AppWebsite.BaseAddress = baseAddress;
        }

        // Awaited so that an exception in the server task fails the test.
        await serve;
        Assert.Empty(logged);
    }

    /// <summary>
    /// Daily compares calendar days: two minutes across midnight is due. Weekly needs seven days,
    /// and Monthly is due on the same day of the next month or on its last day when that month is
    /// shorter. A last check after Today counts as due.
    /// </summary>
    [Theory]
    [InlineData("2026-05-21", "2026-05-21", UpdateCheckFrequency.Daily, false)]
    [InlineData("2026-05-20 23:59", "2026-05-21 00:01", UpdateCheckFrequency.Daily, true)]
    [InlineData("2026-05-15", "2026-05-21", UpdateCheckFrequency.Weekly, false)]
    [InlineData("2026-05-14", "2026-05-21", UpdateCheckFrequency.Weekly, true)]
    [InlineData("2026-01-31", "2026-02-27", UpdateCheckFrequency.Monthly, false)]
    [InlineData("2026-01-31", "2026-02-28", UpdateCheckFrequency.Monthly, true)]
    [InlineData("2025-01-01", "2026-05-21", UpdateCheckFrequency.Never, false)]
    [InlineData("2026-05-22", "2026-05-21", UpdateCheckFrequency.Monthly, true)]
    public void IsCheckDue_FollowsTheFrequency(string lastCheck, string today, UpdateCheckFrequency frequency, bool due)
    {
        Assert.Equal(due, UpdateCheck.IsCheckDue(
            DateTime.Parse(lastCheck, CultureInfo.InvariantCulture), DateTime.Parse(today, CultureInfo.InvariantCulture), frequency));
    }

    /// <summary>
    /// Cases cover double, single and no quotes, upper-case tags, markup and whitespace inside the
    /// element, and decoded entities whose text is not stripped again. An attribute that only ends
    /// in id, an element with no text and an empty page all give null.
    /// </summary>
    [Theory]
    [InlineData("<p id=\"latest-version\">2026-05-21</p>", "2026-05-21")]
    [InlineData("<div class='x' id='latest-version'>\n 2026-05-21\n</div>", "2026-05-21")]
    [InlineData("<span id=latest-version>2026-05-21</span>", "2026-05-21")]
    [InlineData("<P ID=\"latest-version\"><b>2026</b>-05-21</P>", "2026-05-21")]
    [InlineData("<p id=\"latest-version\">2026&#45;05&#45;21&nbsp;&lt;b&gt;</p>", "2026-05-21 <b>")]
    [InlineData("<p data-id=\"latest-version\">2026-05-21</p>", null)]
    [InlineData("<p id=\"latest-version\"> <i></i> </p>", null)]
    [InlineData("", null)]
    public void FindLatestVersion_ReadsTheElementText(string html, string? version)
    {
        Assert.Equal(version, UpdateCheck.FindLatestVersion(html));
    }

    [Theory]
    [InlineData("2026-05-21", "2026-01-01", 1)]
    [InlineData(" 2026-05-21 ", "2026-05-21", 0)]
    [InlineData("2026-01-01", "2026-05-21", -1)]
    [InlineData("2026-5-21", "2026-01-01", null)]
    [InlineData("2026-05-21", "2026-05-21 10:00", null)]
    public void CompareVersions_ComparesDatesOrGivesNull(string latest, string current, int? sign)
    {
        // Only the sign is compared, as the size of the result is not fixed. Null marks a version
        // that is not in the exact format, such as a month without a leading zero or an added
        // time.
        Assert.Equal(sign, UpdateCheck.CompareVersions(latest, current) is int result ? Math.Sign(result) : null);
    }

    private static int FreePort()
    {
        // Port 0 lets the system choose an unused port, which is read back and released for the
        // HttpListener to bind.
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
