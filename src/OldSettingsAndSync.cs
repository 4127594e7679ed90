/*
 * Stores the desktop calendar's preferences as key=value lines in a per-user text file and copies
 * the run-at-startup choice into the current user's Windows Run registry key. It also syncs
 * holiday and update data from a web API. AppSettings.Load starts from the constructor defaults
 * and overlays values from the file; on a first run with no file, it reads the startup flag from
 * the registry. Save writes every property back and then updates the registry. HolidaySyncService
 * does its network work on thread-pool threads: it tries each sync endpoint in turn, registers
 * parsed holidays with NepaliCalendar, stores update metadata in static properties and caches the
 * raw JSON so LoadFromCache can replay it offline. Those static properties are shared state, so
 * CheckForUpdateManual and DownloadAndExecuteUpdate act on whatever the most recent parse left
 * behind.
 */
#nullable disable
using System;
using System.IO;
using System.Text;
using System.Threading;
using EvriNix.Desktop.Common;

namespace EvriNix.Desktop.Patro
{
    /// <summary>
    /// Plain settings bag with file persistence; an instance is only filled from disk by Load, and
    /// nothing is written until Save is called.
    /// </summary>
    public class AppSettings
    {
        /// <summary>
        /// Lives under the roaming application data folder, while the sync cache below uses the
        /// local one.
        /// </summary>
        private static readonly string ConfigDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "EvriNix", "SajiloPatro");
        private static readonly string ConfigFile = Path.Combine(ConfigDir, "config.txt");

        public bool RunOnStartup { get; set; }
        public bool ShowTrayBanner { get; set; }
        public string TrayBannerMode { get; set; }
        public bool PinToWallpaper { get; set; }
        public bool AlwaysOnTop { get; set; }
        public double Opacity { get; set; }
        public bool IsInstalled { get; set; }
        public int PillCustomX { get; set; }
        public int PillCustomY { get; set; }
        public bool PillIsLocked { get; set; }
        public bool PillShowFlag { get; set; }
        public bool PillShowTithi { get; set; }
        public bool PillShowDayOfWeek { get; set; }
        public bool PillShowHoliday { get; set; }
        public string WorkweekMode { get; set; }
        public bool AutoDodgeMaximized { get; set; }
        public string Theme { get; set; }
        public string PreferredFont { get; set; }
        public string LastSeenVersion { get; set; }

        /// <summary>
        /// These values are what Load returns for any key missing from the file. They also apply to
        /// every key when the file is absent or unreadable, except RunOnStartup in the no-file
        /// case.
        /// </summary>
        public AppSettings()
        {
            RunOnStartup = true;
            ShowTrayBanner = true;
            TrayBannerMode = "CompactPill";
            PinToWallpaper = false;
            AlwaysOnTop = false;
            Opacity = 0.96;
            IsInstalled = false;
            PillCustomX = -1;
            PillCustomY = -1;
            PillIsLocked = true;
            PillShowFlag = true;
            PillShowTithi = false;
            PillShowDayOfWeek = true;
            PillShowHoliday = true;
            WorkweekMode = "5day";
            AutoDodgeMaximized = true;
            Theme = "System";
            PreferredFont = "Mukta";
            LastSeenVersion = "2.5.0";
        }

        /// <summary>
        /// Never throws. Keys must match exactly, case included, after trimming. Lines without '='
        /// and unknown keys are ignored, and a repeated key lets the later line win. Splitting with
        /// a limit of 2 keeps '=' inside values, so "Theme=a=b" yields Theme "a=b". A value that
        /// fails to parse, such as "Opacity=abc", throws into the outer catch. That ends the loop,
        /// so lines before it stay applied and lines after it keep their defaults.
        /// </summary>
        public static AppSettings Load()
        {
            AppSettings cfg = new AppSettings();
            try
            {
                if (File.Exists(ConfigFile))
                {
                    string[] lines = File.ReadAllLines(ConfigFile, Encoding.UTF8);
                    foreach (string line in lines)
                    {
                        string[] parts = line.Split(new char[] { '=' }, 2);
                        if (parts.Length == 2)
                        {
                            string key = parts[0].Trim();
                            string val = parts[1].Trim();
                            if (key == "RunOnStartup") cfg.RunOnStartup = bool.Parse(val);
                            else if (key == "ShowTrayBanner") cfg.ShowTrayBanner = bool.Parse(val);
                            else if (key == "TrayBannerMode") cfg.TrayBannerMode = val;
                            else if (key == "PinToWallpaper") cfg.PinToWallpaper = bool.Parse(val);
                            else if (key == "AlwaysOnTop") cfg.AlwaysOnTop = bool.Parse(val);
                            else if (key == "Opacity") cfg.Opacity = double.Parse(val);
                            else if (key == "IsInstalled") cfg.IsInstalled = bool.Parse(val);
                            else if (key == "PillCustomX") cfg.PillCustomX = int.Parse(val);
                            else if (key == "PillCustomY") cfg.PillCustomY = int.Parse(val);
                            else if (key == "PillIsLocked") cfg.PillIsLocked = bool.Parse(val);
                            else if (key == "PillShowFlag") cfg.PillShowFlag = bool.Parse(val);
                            else if (key == "PillShowTithi") cfg.PillShowTithi = bool.Parse(val);
                            else if (key == "PillShowDayOfWeek") cfg.PillShowDayOfWeek = bool.Parse(val);
                            else if (key == "PillShowHoliday") cfg.PillShowHoliday = bool.Parse(val);
                            else if (key == "WorkweekMode") cfg.WorkweekMode = val;
                            else if (key == "AutoDodgeMaximized") cfg.AutoDodgeMaximized = bool.Parse(val);
                            else if (key == "Theme") cfg.Theme = val;
                            else if (key == "PreferredFont") cfg.PreferredFont = val;
                            else if (key == "LastSeenVersion") cfg.LastSeenVersion = val;
                        }
                    }
                }
                else
                {
                    // With no config file yet, the startup flag reflects whether a Run entry
                    // already exists, rather than the constructor's true.
                    cfg.RunOnStartup = IsStartupRegistered();
                }
            }
            catch { }
            return cfg;
        }

        /// <summary>
        /// Overwrites the whole file with all nineteen properties, one per line. Booleans are
        /// written as "True" or "False", which bool.Parse in Load accepts. Any failure in creating
        /// the folder or writing the file is swallowed, and the registry sync is then skipped.
        /// </summary>
        public void Save()
        {
            try
            {
                if (!Directory.Exists(ConfigDir)) Directory.CreateDirectory(ConfigDir);
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("RunOnStartup=" + RunOnStartup);
                sb.AppendLine("ShowTrayBanner=" + ShowTrayBanner);
                sb.AppendLine("TrayBannerMode=" + TrayBannerMode);
                sb.AppendLine("PinToWallpaper=" + PinToWallpaper);
                sb.AppendLine("AlwaysOnTop=" + AlwaysOnTop);
                sb.AppendLine("Opacity=" + Opacity);
                sb.AppendLine("IsInstalled=" + IsInstalled);
                sb.AppendLine("PillCustomX=" + PillCustomX);
                sb.AppendLine("PillCustomY=" + PillCustomY);
                sb.AppendLine("PillIsLocked=" + PillIsLocked);
                sb.AppendLine("PillShowFlag=" + PillShowFlag);
                sb.AppendLine("PillShowTithi=" + PillShowTithi);
                sb.AppendLine("PillShowDayOfWeek=" + PillShowDayOfWeek);
                sb.AppendLine("PillShowHoliday=" + PillShowHoliday);
                sb.AppendLine("WorkweekMode=" + WorkweekMode);
                sb.AppendLine("AutoDodgeMaximized=" + AutoDodgeMaximized);
                sb.AppendLine("Theme=" + Theme);
                sb.AppendLine("PreferredFont=" + PreferredFont);
                sb.AppendLine("LastSeenVersion=" + LastSeenVersion);
                File.WriteAllText(ConfigFile, sb.ToString(), Encoding.UTF8);
                // Runs only after the file write succeeded, so the registry follows the saved
                // state.
                SyncStartupRegistry(RunOnStartup);
            }
            catch { }
        }

        /// <summary>
        /// Returns true only when the Run key opens read-only and holds the app's named value,
        /// whatever its contents. A missing key or any registry error yields false.
        /// </summary>
        public static bool IsStartupRegistered()
        {
            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    "Software\\Microsoft\\Windows\\CurrentVersion\\Run", false))
                {
                    if (key != null)
                    {
                        object val = key.GetValue("SajiloPatro");
                        return val != null;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Opens the Run key for writing but never creates it; if the key is missing, nothing
        /// happens. Errors are swallowed, so callers cannot tell whether the change took effect.
        /// </summary>
        public static void SyncStartupRegistry(bool enable)
        {
            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    "Software\\Microsoft\\Windows\\CurrentVersion\\Run", true))
                {
                    if (key != null)
                    {
                        if (enable)
                        {
                            string exePath = System.Windows.Forms.Application.ExecutablePath;
                            // The executable path is quoted so paths containing spaces still split
                            // correctly from the /delay_startup argument.
                            key.SetValue("SajiloPatro", "\"" + exePath + "\" /delay_startup");
                        }
                        else
                        {
                            // Passing false means a missing value is not treated as an error.
                            key.DeleteValue("SajiloPatro", false);
                        }
                    }
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// All state is static and is set from thread-pool threads by the parse methods below.
    /// Callbacks therefore run off the caller's thread.
    /// </summary>
    public static class HolidaySyncService
    {
        /// <summary>
        /// Sent both in the sync query string and in the User-Agent header of every request.
        /// </summary>
        public const string CurrentVersion = "2.5.0";

        private static readonly string CacheDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "EvriNix", "SajiloPatro");
        /// <summary>
        /// Holds the raw body of the last successful sync response, replayed by LoadFromCache.
        /// </summary>
        private static readonly string CacheFile = Path.Combine(CacheDir, "sync_2083.json");

        public static bool HasBinaryUpdate { get; private set; }
        public static string LatestVersion { get; private set; }
        public static string DownloadUrl { get; private set; }
        public static string ReleaseNotes { get; private set; }
        /// <summary>
        /// Invoked on the worker thread each time a parsed document reports an update, and that
        /// includes cache replays.
        /// </summary>
        public static Action OnUpdateAvailable { get; set; }

        /// <summary>
        /// Starts in a no-update state. DownloadUrl begins as a fixed installer link, so a download
        /// works before any sync has run.
        /// </summary>
        static HolidaySyncService()
        {
            HasBinaryUpdate = false;
            LatestVersion = CurrentVersion;
            DownloadUrl = "https://calendar-app.example/downloads/SajiloPatro-Setup-v2.5.0.exe";
            ReleaseNotes = "";
            try
            {
                // Adds TLS 1.2 to the enabled protocols so HttpWebRequest and WebClient can
                // negotiate it with HTTPS endpoints. A failure here is ignored.
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
            }
            catch { }
        }

        /// <summary>
        /// Falls back to the cache only when every endpoint failed. The callback fires regardless
        /// and reports the current static state, which may come from an earlier sync or from the
        /// constructor defaults.
        /// </summary>
        public static void CheckForUpdateManual(Action<bool, string, string, string> callback)
        {
            ThreadPool.QueueUserWorkItem(delegate(object state)
            {
                try
                {
                    bool fetched = FetchFromApi();
                    if (!fetched)
                    {
                        LoadFromCache();
                    }
                }
                catch { }

                if (callback != null)
                {
                    try
                    {
                        // The null guard keeps the version argument non-null even if LatestVersion
                        // was never set.
                        callback(HasBinaryUpdate, LatestVersion ?? CurrentVersion, ReleaseNotes, DownloadUrl);
                    }
                    catch { }
                }
            });
        }

        /// <summary>
        /// Downloads whatever DownloadUrl currently holds, launches it and exits the app. Every
        /// outcome is reported through onComplete, which may be null.
        /// </summary>
        public static void DownloadAndExecuteUpdate(Action<bool, string> onComplete)
        {
            ThreadPool.QueueUserWorkItem(delegate(object state)
            {
                try
                {
                    string url = DownloadUrl;
                    // Checks the URL prefix again, ignoring case, before any network access. A
                    // rejected URL is reported as a failure and nothing is downloaded.
                    if (string.IsNullOrEmpty(url) || !url.StartsWith("https://calendar-app.example/downloads/", StringComparison.OrdinalIgnoreCase))
                    {
                        if (onComplete != null) onComplete(false, "अमान्य डाउनलोड लिंक।");
                        return;
                    }

                    // Uses a fixed temp file name. Any earlier copy is deleted first, so the
                    // existence check after the download reflects only this attempt.
                    string tempPath = Path.Combine(Path.GetTempPath(), "SajiloPatroSetup_Update.exe");
                    if (File.Exists(tempPath))
                    {
                        try { File.Delete(tempPath); } catch { }
                    }

                    using (System.Net.WebClient wc = new System.Net.WebClient())
                    {
                        wc.Headers["User-Agent"] = "SajiloPatro-Windows/" + CurrentVersion;
                        // Blocks the worker thread until the download finishes. Network errors go
                        // to the catch below, which reports ex.Message.
                        wc.DownloadFile(url, tempPath);
                    }

                    if (File.Exists(tempPath))
                    {
                        System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = tempPath,
                            Arguments = "/update",
                            UseShellExecute = true
                        };
                        // Shell execution starts the installer as a separate process with the
                        // /update argument.
                        System.Diagnostics.Process.Start(psi);

                        if (onComplete != null) onComplete(true, "अपडेट सुरु भयो।");
                        // Called from the pool thread after onComplete has run, so the caller's
                        // callback always sees the success message before exit begins.
                        System.Windows.Forms.Application.Exit();
                    }
                    else
                    {
                        if (onComplete != null) onComplete(false, "अपडेट फाइल डाउनलोड हुन सकेन।");
                    }
                }
                catch (Exception ex)
                {
                    if (onComplete != null) onComplete(false, ex.Message);
                }
            });
        }

        /// <summary>
        /// Loads the cache first so holidays are available immediately, then tries the network.
        /// onSynced fires only when a network fetch succeeded, never for a cache-only load.
        /// </summary>
        public static void InitializeAndSyncAsync(Action onSynced)
        {
            ThreadPool.QueueUserWorkItem(delegate(object state)
            {
                LoadFromCache();
                bool fetched = FetchFromApi();
                if (fetched && onSynced != null)
                {
                    try { onSynced(); } catch { }
                }
            });
        }

        /// <summary>
        /// Parses the cached JSON exactly like a live response. A missing or unreadable file leaves
        /// the current state unchanged.
        /// </summary>
        private static void LoadFromCache()
        {
            try
            {
                if (File.Exists(CacheFile))
                {
                    string json = File.ReadAllText(CacheFile, Encoding.UTF8);
                    ParseAndRegisterHolidays(json);
                    ParseUpdateMetadata(json);
                }
            }
            catch { }
        }

        /// <summary>
        /// Tries the endpoints in order and stops at the first one that returns 200 with the
        /// success marker. Any exception, any other status or a body without the marker moves on to
        /// the next endpoint. Each GetResponse is capped at 3500 ms, so four unreachable endpoints
        /// can take about 14 seconds before this returns false.
        /// </summary>
        private static bool FetchFromApi()
        {
            string[] endpoints = new string[]
            {
                "https://calendar-app.example/api/v1/desktop_sync.php?year=2083&version=" + CurrentVersion,
                "https://calendar-app.example/api/v1/desktop/sync?year=2083&version=" + CurrentVersion,
                "http://localhost:8000/api/v1/desktop_sync.php?year=2083&version=" + CurrentVersion,
                "http://localhost:8000/api/v1/desktop/sync?year=2083&version=" + CurrentVersion
            };

            foreach (string url in endpoints)
            {
                try
                {
                    System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
                    req.Timeout = 3500;
                    req.ReadWriteTimeout = 3500;
                    req.UserAgent = "SajiloPatro-Windows/" + CurrentVersion;

                    using (System.Net.HttpWebResponse res = (System.Net.HttpWebResponse)req.GetResponse())
                    {
                        if (res.StatusCode == System.Net.HttpStatusCode.OK)
                        {
                            using (Stream stream = res.GetResponseStream())
                            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                            {
                                string json = reader.ReadToEnd();
                                // The marker must match exactly, with one space after the colon,
                                // so a compact body such as "status":"success" counts as a
                                // failure.
                                if (!string.IsNullOrEmpty(json) && json.Contains("\"status\": \"success\""))
                                {
                                    ParseAndRegisterHolidays(json);
                                    ParseUpdateMetadata(json);
                                    // The cache is written only after parsing. A failed cache
                                    // write does not turn the fetch into a failure.
                                    try
                                    {
                                        if (!Directory.Exists(CacheDir)) Directory.CreateDirectory(CacheDir);
                                        File.WriteAllText(CacheFile, json, Encoding.UTF8);
                                    }
                                    catch { }
                                    return true;
                                }
                            }
                        }
                    }
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// Accepts the update flag with or without one space after the colon. Each other field is
        /// taken from the first occurrence of its key holding a non-empty string. Fields that are
        /// not found keep their previous values.
        /// </summary>
        private static void ParseUpdateMetadata(string json)
        {
            try
            {
                if (json.Contains("\"has_binary_update\": true") || json.Contains("\"has_binary_update\":true"))
                {
                    HasBinaryUpdate = true;
                    
                    System.Text.RegularExpressions.Match matchVer = System.Text.RegularExpressions.Regex.Match(json, "\"latest_binary_version\"\\s*:\\s*\"([^\"]+)\"");
                    if (matchVer.Success) LatestVersion = matchVer.Groups[1].Value;

                    System.Text.RegularExpressions.Match matchNotes = System.Text.RegularExpressions.Regex.Match(json, "\"release_notes_ne\"\\s*:\\s*\"([^\"]+)\"");
                    if (matchNotes.Success) ReleaseNotes = System.Text.RegularExpressions.Regex.Unescape(matchNotes.Groups[1].Value);

                    System.Text.RegularExpressions.Match matchUrl = System.Text.RegularExpressions.Regex.Match(json, "\"setup_exe\"\\s*:\\s*\"([^\"]+)\"");
                    if (matchUrl.Success) 
                    {
                        string raw = System.Text.RegularExpressions.Regex.Unescape(matchUrl.Groups[1].Value);
                        // A setup_exe outside the fixed download prefix is ignored, leaving
                        // DownloadUrl at its previous value.
                        if (raw.StartsWith("https://calendar-app.example/downloads/", StringComparison.OrdinalIgnoreCase))
                        {
                            DownloadUrl = raw;
                        }
                    }

                    if (OnUpdateAvailable != null) OnUpdateAvailable();
                }
                else
                {
                    // Only the flag is cleared; LatestVersion, ReleaseNotes and DownloadUrl keep
                    // whatever earlier parses set.
                    HasBinaryUpdate = false;
                }
            }
            catch { }
        }

        /// <summary>
        /// Clears all dynamic holidays first, so each call replaces the whole set. A body with no
        /// matching entries leaves none registered. If an exception occurs partway through, only
        /// the holidays registered before it remain.
        /// </summary>
        private static void ParseAndRegisterHolidays(string json)
        {
            try
            {
                NepaliCalendar.ClearDynamicHolidays();
                // Matches one brace-delimited object with no nested braces, in which bs_month,
                // bs_day and title_ne appear in that order. Objects with another key order or with
                // nested objects are skipped.
                string pattern = "\\{[^{}]+\"bs_month\"\\s*:\\s*(\\d+)[^{}]+\"bs_day\"\\s*:\\s*(\\d+)[^{}]+\"title_ne\"\\s*:\\s*\"([^\"]+)\"[^{}]*\\}";
                System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex(pattern, System.Text.RegularExpressions.RegexOptions.Singleline);
                System.Text.RegularExpressions.MatchCollection matches = regex.Matches(json);

                foreach (System.Text.RegularExpressions.Match match in matches)
                {
                    if (match.Groups.Count >= 4)
                    {
                        int m = int.Parse(match.Groups[1].Value);
                        int d = int.Parse(match.Groups[2].Value);
                        string title = match.Groups[3].Value;

                        // Entries for month 8, day 3 are dropped before any other check.
                        if (m == 8 && d == 3)
                        {
                            continue;
                        }

                        title = System.Text.RegularExpressions.Regex.Unescape(title);

                        // The flag is searched only within this object's matched text. Entries
                        // without a true is_gazetted are not registered.
                        bool isGazetted = match.Value.Contains("\"is_gazetted\": true") || match.Value.Contains("\"is_gazetted\":true");
                        if (!isGazetted)
                        {
                            continue;
                        }

                        // A title that already contains the marker word is kept as it is; any
                        // other title gets the fixed suffix in parentheses appended.
                        string desc = (!title.Contains("बिदा")) ? title + " (सार्वजनिक बिदा)" : title;
                        NepaliCalendar.RegisterDynamicHoliday(m, d, desc);
                    }
                }
            }
            catch { }
        }
    }
}
