using System;
using System.ComponentModel;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Ixsavik.Shared
{
    /// <summary>
    /// Checks whether there is a newer version of the program.
    /// The program does not know itself which version is the newest, so it reads
    /// its own web page. There, the element with the id
    /// <see cref="UpdateCheck.LatestVersionElementId"/> contains the newest
    /// version (a date, as <see cref="UpdateCheck.VersionFormat"/>) of the program.
    /// </summary>
    public static partial class UpdateCheck
    {
        /// <summary>
        /// The id (<c>id="latest-version"</c>) of the element on the web page that
        /// contains the newest version of the program, e.g. <c>&lt;p id="latest-version"&gt;2026-05-21&lt;/p&gt;</c>.
        /// </summary>
        public const string LatestVersionElementId = "latest-version";

        /// <summary>
        /// The format of a version string, e.g. <c>2026-05-21</c>.
        /// </summary>
        public const string VersionFormat = "yyyy-MM-dd";

        /// <summary>
        /// The maximum time that is waited for the answer of the web page.
        /// </summary>
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        /// <summary>
        /// The source under which the update check writes its messages to the error log.
        /// </summary>
        private const string LogSource = "UpdateCheck";

        /// <summary>
        /// The outcome of the check of the web page.
        /// </summary>
        internal enum Outcome
        {
            /// <summary>
            /// There is a newer version of the program.
            /// </summary>
            NewerVersion,

            /// <summary>
            /// The current version of the program is the newest.
            /// </summary>
            UpToDate,

            /// <summary>
            /// The web page could not be loaded (no internet, website down).
            /// </summary>
            PageNotLoaded,

            /// <summary>
            /// The web page does not contain a readable version.
            /// </summary>
            NoVersion,
        }

        /// <summary>
        /// Checks at start-up if there is a newer version of the program.
        /// <para>
        /// When the own computer is used (<see cref="AppUtilities.UserIsLanveTroLaptopOld"/>
        /// or <see cref="AppUtilities.UserIsLanveTroLaptopNew"/>) nothing is done.
        /// Otherwise the version is only checked when, according to
        /// <paramref name="frequency"/>, a check is due since the last check. When
        /// there has never been a check, today is saved as the last check and
        /// nothing else is done. When the web page can't be loaded, or when it does
        /// not contain a version, nothing is shown. When there is a newer version,
        /// it is asked if its web page is to be opened, which is opened when is
        /// chosen to do so.
        /// </para>
        /// </summary>
        /// <param name="owner">The owner of the message box.</param>
        /// <param name="applicationTitle">The name of the program, e.g. "Ixsavik".</param>
        /// <param name="currentVersion">The version of the current program.</param>
        /// <param name="lastCheck">When the version was last checked, null when never.</param>
        /// <param name="saveLastCheck">Saves when the version was checked.</param>
        /// <param name="frequency">How often the version is to be checked.</param>
        /// <param name="language">The language of the message box.</param>
        /// <param name="log">Writes a message to the error log, null for <see cref="ErrorLog.LogMessage"/>.</param>
        public static Task CheckAtStartupAsync(
            Window owner,
            string applicationTitle,
            string currentVersion,
            DateTime? lastCheck,
            Action<DateTime> saveLastCheck,
            UpdateCheckFrequency frequency = UpdateCheckFrequency.Weekly,
            UpdateCheckLanguage language = UpdateCheckLanguage.English,
            Action<string>? log = null)
        {
            // On the own computer the software needs no check for updates.
            if (AppUtilities.UserIsLanveTroLaptopOld || AppUtilities.UserIsLanveTroLaptopNew)
            {
                return Task.CompletedTask;
            }

            // The default log is chosen here so that the same delegate reaches both CheckAsync and
            // the OpenWebPage lambda.
            log ??= DefaultLog;
            // The result of CheckAsync, the newer version, is not returned to the caller; only
            // completion is.
            return CheckAsync(
                applicationTitle,
                currentVersion,
                lastCheck,
                DateTime.Today,
                frequency,
                saveLastCheck,
                log,
                DownloadAsync,
                latestVersion => AskToOpenWebPage(owner, applicationTitle, currentVersion, latestVersion, language),
                url => OpenWebPage(owner, applicationTitle, url, language, log));
        }

        /// <summary>
        /// Checks whenever is asked, from the menu, if there is a newer version of
        /// the program.
        /// <para>
        /// The result (a newer version found, the current version is the newest,
        /// the web page can't be loaded, or the web page contains no version) is
        /// shown in a message box. When the web page is loaded, the date of the
        /// check is saved as well.
        /// </para>
        /// </summary>
        /// <param name="owner">The owner of the message boxes.</param>
        /// <param name="applicationTitle">The name of the program, e.g. "Ixsavik".</param>
        /// <param name="currentVersion">The version of the current program.</param>
        /// <param name="saveLastCheck">Saves when the version was checked, null to not save.</param>
        /// <param name="language">The language of the message boxes.</param>
        /// <param name="log">Writes a message to the error log, null for <see cref="ErrorLog.LogMessage"/>.</param>
        public static async Task CheckNowAsync(
            Window owner,
            string applicationTitle,
            string currentVersion,
            Action<DateTime>? saveLastCheck = null,
            UpdateCheckLanguage language = UpdateCheckLanguage.English,
            Action<string>? log = null)
        {
            // The same log delegate is shared by the check and by OpenWebPage.
            log ??= DefaultLog;
            await CheckNowAsync(
                applicationTitle,
                currentVersion,
                DateTime.Today,
                saveLastCheck ?? (_ => { }),
                log,
                DownloadAsync,
                latestVersion => AskToOpenWebPage(owner, applicationTitle, currentVersion, latestVersion, language),
                url => OpenWebPage(owner, applicationTitle, url, language, log),
                message => ShowMessage(owner, applicationTitle, message),
                language);
        }

        /// <summary>
        /// Checks silently if there is a newer version of the program. Nothing is
        /// shown and nothing is saved.
        /// </summary>
        /// <param name="applicationTitle">The name of the program, e.g. "Ixsavik".</param>
        /// <param name="currentVersion">The version of the current program.</param>
        /// <param name="log">Writes a message to the error log, null for <see cref="ErrorLog.LogMessage"/>.</param>
        /// <returns>The newer version of the program, or null.</returns>
        public static async Task<string?> FindNewerVersionAsync(
            string applicationTitle,
            string currentVersion,
            Action<string>? log = null)
        {
            (Outcome outcome, string? latestVersion) = await ReadLatestVersionAsync(
                applicationTitle, currentVersion, log ?? DefaultLog, DownloadAsync);
            // UpToDate also carries the page version, but only a newer version is returned here.
            return outcome == Outcome.NewerVersion ? latestVersion : null;
        }

        /// <summary>
        /// Writes a message to the error log.
        /// </summary>
        /// <param name="message">The message.</param>
        private static void DefaultLog(string message)
        {
            ErrorLog.LogMessage(message, LogSource);
        }

        /// <summary>
        /// The part of <see cref="CheckAtStartupAsync"/> that can be tested, with
        /// the web page (<paramref name="download"/>), the message box
        /// (<paramref name="askToOpenWebPage"/>, true to open the web page),
        /// the browser (<paramref name="openWebPage"/>) and the clock
        /// (<paramref name="today"/>) as parameters.
        /// </summary>
        /// <param name="applicationTitle">The name of the program, e.g. "Ixsavik".</param>
        /// <param name="currentVersion">The version of the current program.</param>
        /// <param name="lastCheck">When the version was last checked, null when never.</param>
        /// <param name="today">Today.</param>
        /// <param name="frequency">How often the version is to be checked.</param>
        /// <param name="saveLastCheck">Saves when the version was checked.</param>
        /// <param name="log">Writes a message to the error log.</param>
        /// <param name="download">Downloads the text of the web page with the url.</param>
        /// <param name="askToOpenWebPage">Asks if the web page with a newer version is to be opened.</param>
        /// <param name="openWebPage">Opens the web page with the url.</param>
        /// <returns>The newer version of the program, or null.</returns>
        internal static async Task<string?> CheckAsync(
            string applicationTitle,
            string currentVersion,
            DateTime? lastCheck,
            DateTime today,
            UpdateCheckFrequency frequency,
            Action<DateTime> saveLastCheck,
            Action<string> log,
            Func<string, Task<string>> download,
            Func<string, bool> askToOpenWebPage,
            Action<string> openWebPage)
        {
            // Setting "Never" doesn't check at all.
            if (frequency == UpdateCheckFrequency.Never)
            {
                // Never returns before the first-run branch, so with this setting no date is ever
                // saved either.
                return null;
            }

            // A first run never contacts the web page; it only records today. With Weekly, the
            // first real check therefore comes seven days after the first start.
            if (lastCheck is null)
            {
                // There has never been a check, so today counts as the last check.
                SaveLastCheck(saveLastCheck, today, log);
                return null;
            }

            if (!IsCheckDue(lastCheck.Value, today, frequency))
            {
                return null;
            }

            (Outcome outcome, string? latestVersion) = await ReadLatestVersionAsync(
                applicationTitle, currentVersion, log, download);
            // NoVersion also saves the date, so a page that loads but carries no readable version
            // is not fetched again until the next check is due. Only a failed load leaves the old
            // date, so the check is retried at the next start-up.
            if (outcome != Outcome.PageNotLoaded)
            {
                // The web page could be read (which means that there is a connection
                // to the internet), so it doesn't have to be retried every time.
                SaveLastCheck(saveLastCheck, today, log);
            }

            if (outcome != Outcome.NewerVersion)
            {
                return null;
            }

            // latestVersion is never null when the outcome is NewerVersion, which makes the ! safe
            // to use here.
            if (askToOpenWebPage(latestVersion!))
            {
                openWebPage(AppWebsite.SoftwarePageUrl(applicationTitle));
            }

            return latestVersion;
        }

        /// <summary>
        /// The part of <see cref="CheckNowAsync(Window, string, string, Action{DateTime}?, UpdateCheckLanguage, Action{string}?)"/>
        /// that can be tested, with the web page (<paramref name="download"/>), the
        /// message box (<paramref name="askToOpenWebPage"/>, true to open the web
        /// page), the browser (<paramref name="openWebPage"/>), the message box for
        /// the results (<paramref name="showMessage"/>) and the clock (<paramref name="today"/>)
        /// as parameters.
        /// </summary>
        internal static async Task CheckNowAsync(
            string applicationTitle,
            string currentVersion,
            DateTime today,
            Action<DateTime> saveLastCheck,
            Action<string> log,
            Func<string, Task<string>> download,
            Func<string, bool> askToOpenWebPage,
            Action<string> openWebPage,
            Action<string> showMessage,
            UpdateCheckLanguage language)
        {
            (Outcome outcome, string? latestVersion) = await ReadLatestVersionAsync(
                applicationTitle, currentVersion, log, download);
            // The manual check saves the date just as the scheduled check does. A successful
            // manual check therefore postpones the next check at start-up.
            if (outcome != Outcome.PageNotLoaded)
            {
                SaveLastCheck(saveLastCheck, today, log);
            }

            string webPageUrl = AppWebsite.SoftwarePageUrl(applicationTitle);
            // Every language other than Dutch shows the English text.
            bool dutch = language == UpdateCheckLanguage.Dutch;
            switch (outcome)
            {
                case Outcome.NewerVersion:
                    // This relies on the same guarantee: ReadLatestVersionAsync always returns a
                    // version together with NewerVersion.
                    if (askToOpenWebPage(latestVersion!))
                    {
                        openWebPage(webPageUrl);
                    }
                    break;
                case Outcome.UpToDate:
                    showMessage(dutch
                        ? $"Je hebt de nieuwste versie van {applicationTitle} ({currentVersion})."
                        : $"You have the latest version of {applicationTitle} ({currentVersion}).");
                    break;
                case Outcome.PageNotLoaded:
                    showMessage(dutch
                        ? $"Er kon niet worden gecontroleerd op updates: de webpagina {webPageUrl} kan niet worden geladen. Is er verbinding met internet?"
                        : $"Could not check for updates: the web page {webPageUrl} cannot be loaded. Is there a connection to the internet?");
                    break;
                // This branch covers NoVersion, which includes versions that cannot be compared.
                default:
                    showMessage(dutch
                        ? $"Er kon niet worden gecontroleerd op updates: de nieuwste versie staat niet op de webpagina {webPageUrl}."
                        : $"Could not check for updates: the latest version cannot be found on the web page {webPageUrl}.");
                    break;
            }
        }

        /// <summary>
        /// Reads the newest version of the program from the web page and compares
        /// it with the current version.
        /// <para>
        /// When the web page can't be loaded, when it does not contain a version,
        /// or when the versions can't be compared, it is logged.
        /// </para>
        /// </summary>
        /// <param name="applicationTitle">The name of the program, e.g. "Ixsavik".</param>
        /// <param name="currentVersion">The version of the current program.</param>
        /// <param name="log">Writes a message to the error log.</param>
        /// <param name="download">Downloads the text of the web page with the url.</param>
        internal static async Task<(Outcome outcome, string? latestVersion)> ReadLatestVersionAsync(
            string applicationTitle,
            string currentVersion,
            Action<string> log,
            Func<string, Task<string>> download)
        {
            string url = AppWebsite.SoftwarePageUrl(applicationTitle);
            string html;
            try
            {
                html = await download(url);
            }
            catch (Exception ex)
            {
                // The message includes the exception type, so a timeout can be told apart from an
                // HTTP error in the log.
                log($"Update check: the web page {url} could not be loaded ({ex.GetType().Name}: {ex.Message}).");
                return (Outcome.PageNotLoaded, null);
            }

            string? latestVersion = FindLatestVersion(html);
            if (latestVersion is null)
            {
                log($"Update check: no element with id=\"{LatestVersionElementId}\" (with text) found on {url}.");
                return (Outcome.NoVersion, null);
            }

            // Both strings must match yyyy-MM-dd exactly after trimming. "2026-5-21" or an added
            // time of day gives null, and the result is reported as NoVersion rather than as a
            // failed load.
            int? comparison = CompareVersions(latestVersion, currentVersion);
            // The page was loaded, so this is not PageNotLoaded. Callers therefore still save the
            // date of the check.
            if (comparison is null)
            {
                log($"Update check: the versions cannot be compared (latest \"{latestVersion}\", current \"{currentVersion}\"; expected {VersionFormat}).");
                return (Outcome.NoVersion, null);
            }

            // Equal dates and an older page version both count as UpToDate. Only a strictly later
            // date on the page gives NewerVersion, so a version that is ahead of the page never
            // prompts.
            return comparison > 0
                ? (Outcome.NewerVersion, latestVersion)
                : (Outcome.UpToDate, latestVersion);
        }

        /// <summary>
        /// Saves when the versions were checked.
        /// <para>
        /// When this fails (an unreadable settings file for example) it is only
        /// logged, the rest of <see cref="CheckAsync"/> shouldn't be missed because
        /// of it.
        /// </para>
        /// </summary>
        private static void SaveLastCheck(Action<DateTime> saveLastCheck, DateTime today, Action<string> log)
        {
            // A failing save must not stop the prompt for a newer version that follows in the
            // callers, so the error is only logged.
            try
            {
                saveLastCheck(today);
            }
            catch (Exception ex)
            {
                log($"Update check: the date of the check could not be saved ({ex.GetType().Name}: {ex.Message}).");
            }
        }

        /// <summary>
        /// Whether the version is to be checked, when the last check was on
        /// <paramref name="lastCheck"/> and it is <paramref name="today"/>.
        /// </summary>
        /// <param name="lastCheck">When the version was last checked.</param>
        /// <param name="today">Today.</param>
        /// <param name="frequency">How often the version is to be checked.</param>
        public static bool IsCheckDue(DateTime lastCheck, DateTime today, UpdateCheckFrequency frequency)
        {
            // Times of day are dropped so that a check saved late in the evening counts as the
            // whole day. Without this, a weekly check could slip a day when the program is started
            // earlier in the day.
            DateTime lastChecked = lastCheck.Date;
            DateTime now = today.Date;
            if (frequency == UpdateCheckFrequency.Never)
            {
                return false;
            }

            // A faulty date (in the future) is checked again.
            if (lastChecked > now)
            {
                return true;
            }

            // Day granularity: with Daily, a check on 2026-05-21 is due again from 2026-05-22.
            // With Weekly it is due from 2026-05-28, exactly seven days later. Any other value,
            // including Monthly, falls to the calendar month: 2026-01-31 plus one month is
            // 2026-02-28, so the next check is due then.
            return frequency switch
            {
                UpdateCheckFrequency.Daily => now > lastChecked,
                UpdateCheckFrequency.Weekly => now >= lastChecked.AddDays(7),
                _ => now >= lastChecked.AddMonths(1),
            };
        }

        /// <summary>
        /// Finds the newest version (<see cref="VersionFormat"/>) in
        /// <paramref name="html"/>, in the element with the
        /// id <see cref="LatestVersionElementId"/>, like
        /// <c>&lt;p id="latest-version"&gt;2026-05-21&lt;/p&gt;</c>. The inside
        /// text (tags removed, entities decoded, white space collapsed) is trimmed
        /// and contains the newest version.
        /// </summary>
        /// <param name="html">The text of the web page (may be null).</param>
        public static string? FindLatestVersion(string html)
        {
            if (string.IsNullOrEmpty(html))
            {
                return null;
            }

            // Only the first matching element is used. If the id appears twice, the later one is
            // ignored.
            Match match = LatestVersionElementRegex().Match(html);
            if (!match.Success)
            {
                return null;
            }

            // Nested markup inside the element is stripped first and the text is decoded
            // afterwards. In this order an encoded "&lt;" in the text becomes a literal character
            // after the tag pass and is not removed as a tag.
            string text = Regex.Replace(match.Groups["text"].Value, "<[^>]*>", string.Empty);
            // The whitespace is collapsed after decoding, so a decoded &nbsp; is folded in as
            // well. A version split over several lines becomes a single line before parsing.
            text = Regex.Replace(WebUtility.HtmlDecode(text), @"\s+", " ").Trim();
            // An element that is present but holds only tags or whitespace is treated the same as
            // a missing element.
            return text.Length > 0 ? text : null;
        }

        /// <summary>
        /// Compares two versions (<paramref name="latestVersion"/> and
        /// <paramref name="currentVersion"/>, <see cref="VersionFormat"/>).
        /// </summary>
        /// <param name="latestVersion">The newest version.</param>
        /// <param name="currentVersion">The version of the current program.</param>
        /// <returns>
        /// Positive when the newest version is newer, negative if not, and
        /// 0 when they are equal. Null when a version could not be read.
        /// </returns>
        public static int? CompareVersions(string latestVersion, string currentVersion)
        {
            if (!TryParseVersion(latestVersion, out DateTime latest)
                || !TryParseVersion(currentVersion, out DateTime current))
            {
                return null;
            }

            return latest.CompareTo(current);
        }

        /// <summary>
        /// Reads a version (<see cref="VersionFormat"/>).
        /// </summary>
        /// <param name="version">The version, like 2026-05-21.</param>
        /// <param name="date">The version as a date.</param>
        /// <returns>True when the version could be read.</returns>
        private static bool TryParseVersion(string version, out DateTime date)
        {
            // The invariant culture and the exact format make parsing independent of the user's
            // regional settings.
            return DateTime.TryParseExact(
                version.Trim(),
                VersionFormat,
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out date);
        }

        /// <summary>
        /// The element that contains the newest version, like
        /// <c>&lt;p id="latest-version"&gt;2026-05-21&lt;/p&gt;</c>. The id may be
        /// written with double quotes, single quotes or without quotes, and other
        /// attributes of the tag are ignored. The text of the element may have its
        /// own markup (nested elements), but the element ends at the first closing
        /// tag of the same kind.
        /// </summary>
        [GeneratedRegex(@"<(?<tag>[a-z][a-z0-9]*)\b[^>]*?\sid\s*=\s*(?:""latest-version""|'latest-version'|latest-version(?=[\s/>]))[^>]*>(?<text>.*?)</\k<tag>\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
        private static partial Regex LatestVersionElementRegex();

        /// <summary>
        /// Downloads the text of a web page.
        /// </summary>
        /// <param name="url">The web page.</param>
        /// <returns>The text of the web page.</returns>
        private static async Task<string> DownloadAsync(string url)
        {
            using CancellationTokenSource cancellation = new(Timeout);
            return await HttpUtilities.Client.GetStringAsync(url, cancellation.Token);
        }

        /// <summary>
        /// Asks with a message box if the web page with a newer version is to be
        /// opened.
        /// </summary>
        /// <param name="owner">The owner of the message box.</param>
        /// <param name="applicationTitle">The name of the program, e.g. "Ixsavik".</param>
        /// <param name="currentVersion">The version of the current program.</param>
        /// <param name="latestVersion">The newest version.</param>
        /// <param name="language">The language of the message box.</param>
        /// <returns>True to open the web page.</returns>
        private static bool AskToOpenWebPage(
            Window owner,
            string applicationTitle,
            string currentVersion,
            string latestVersion,
            UpdateCheckLanguage language)
        {
            string message = language == UpdateCheckLanguage.Dutch
                ? $"Er is een nieuwe versie van {applicationTitle} beschikbaar.{Environment.NewLine}"
                + $"Huidige versie: {currentVersion}{Environment.NewLine}"
                + $"Nieuwe versie: {latestVersion}{Environment.NewLine}{Environment.NewLine}"
                + "Wil je de webpagina openen om de nieuwe versie te downloaden?"
                : $"A new version of {applicationTitle} is available.{Environment.NewLine}"
                + $"Current version: {currentVersion}{Environment.NewLine}"
                + $"New version: {latestVersion}{Environment.NewLine}{Environment.NewLine}"
                + "Do you want to open the web page to download the new version?";
            // The owner overload is used only while the window is visible. At start-up the main
            // window may not be shown yet, and then the box appears without an owner.
            return (owner.IsVisible
                ? MessageBox.Show(owner, message, applicationTitle, MessageBoxButton.YesNo, MessageBoxImage.Information)
                : MessageBox.Show(message, applicationTitle, MessageBoxButton.YesNo, MessageBoxImage.Information))
                == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Shows a message with a message box.
        /// </summary>
        /// <param name="owner">The owner of the message box.</param>
        /// <param name="applicationTitle">The name of the program, e.g. "Ixsavik".</param>
        /// <param name="message">The message.</param>
        private static void ShowMessage(Window owner, string applicationTitle, string message)
        {
            if (owner.IsVisible)
            {
                MessageBox.Show(owner, message, applicationTitle, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show(message, applicationTitle, MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Opens a web page in the browser, with a message box when this is not
        /// possible.
        /// </summary>
        /// <param name="owner">The owner of the message box.</param>
        /// <param name="applicationTitle">The name of the program, e.g. "Ixsavik".</param>
        /// <param name="url">The web page.</param>
        /// <param name="language">The language of the message box.</param>
        /// <param name="log">Writes a message to the error log.</param>
        private static void OpenWebPage(Window owner, string applicationTitle, string url, UpdateCheckLanguage language, Action<string> log)
        {
            try
            {
                AppWebsite.OpenInBrowser(url);
            }
            catch (Win32Exception ex)
            {
                log($"Update check: the web page {url} could not be opened ({ex.Message}).");
                string message = language == UpdateCheckLanguage.Dutch
                    ? $"De webpagina kan niet worden geopend: {ex.Message}\n\n{url}"
                    : $"The web page cannot be opened: {ex.Message}\n\n{url}";
                // This path always passes the owner, even when it is not visible. Unlike
                // AskToOpenWebPage and ShowMessage, it does not choose an overload by IsVisible.
                MessageBox.Show(owner, message, applicationTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
