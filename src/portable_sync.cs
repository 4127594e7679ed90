/*
 * Loads and saves user settings in a key=value text file and keeps the per-user Run registry entry
 * in step with the run-on-startup choice. It also fetches holiday and update data from a remote
 * service on thread-pool threads and falls back to a local cache when every address fails. Holiday
 * blocks found in the reply replace the calendar's dynamic holidays, and update metadata fills
 * shared static fields that the update check and the installer download read later. Most failures
 * are swallowed, so callers get defaults or previous values rather than exceptions.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using EvriNix.Desktop.Common;

namespace EvriNix.Desktop.Patro
{
    /// <summary>
    /// Holds every user option; a new instance carries the defaults, and Load overlays whatever the
    /// config file supplies on top of them.
    /// </summary>
    public class AppSettings
    {
        /// <summary>
        /// Settings live under the roaming application data folder, while the holiday cache further
        /// down uses the local one.
        /// </summary>
        private static readonly string ConfigDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EvriNix", "SajiloPatro");
        private static readonly string ConfigFile = Path.Combine(ConfigDir, "config.txt");

        public bool RunOnStartup { get; set; }
        public bool ShowTrayBanner { get; set; }
        public string TrayBannerMode { get; set; }
        public bool PinToWallpaper { get; set; }
        public bool AlwaysOnTop { get; set; }
        public double Opacity { get; set; }
        public bool IsInstalled { get; set; }

        /// <summary>
        /// -1 is the value both the constructor and the upgrade reset in Load use for these
        /// coordinates.
        /// </summary>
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
        public string OptionsLanguage { get; set; }
        public string LastSeenVersion { get; set; }

        public AppSettings()
        {
            RunOnStartup = true; // default: run on boot
            ShowTrayBanner = true;
            TrayBannerMode = "CompactPill";
            PinToWallpaper = false;
            AlwaysOnTop = false;
            Opacity = 0.96;
            IsInstalled = false;
            PillCustomX = -1;
            PillCustomY = -1;
            PillIsLocked = false;
            PillShowFlag = true;
            PillShowTithi = false;
            PillShowDayOfWeek = true;
            PillShowHoliday = true;
            WorkweekMode = "5day";
            AutoDodgeMaximized = true;
            Theme = "System";
            PreferredFont = "Mukta";
            OptionsLanguage = "en";
            // Starting at the running version means a freshly built settings object never counts
            // as older than the app.
            LastSeenVersion = HolidaySyncService.CurrentVersion;
        }

        /// <summary>
        /// Reads the file line by line and splits each line at its first '='; lines with no '=' or
        /// an empty key are ignored, and unknown keys are skipped silently.
        /// </summary>
        public static AppSettings Load()
        {
            AppSettings s = new AppSettings();
            try
            {
                if (File.Exists(ConfigFile))
                {
                    // Kept apart from s.LastSeenVersion so a file without that key still counts as
                    // older: "0.0.0" parses and is below the current version, which triggers the
                    // reset below.
                    string lastSeenVersion = "0.0.0";
                    string[] lines = File.ReadAllLines(ConfigFile, Encoding.UTF8);
                    foreach (string line in lines)
                    {
                        int idx = line.IndexOf('=');
                        if (idx > 0)
                        {
                            string key = line.Substring(0, idx).Trim();
                            string val = line.Substring(idx + 1).Trim();
                            // bool.Parse accepts "True"/"False" in any case, matching what Save
                            // writes. A malformed value throws into the outer catch, so keys read
                            // before it are kept, later lines are lost and the version check below
                            // is skipped.
                            if (key == "RunOnStartup") s.RunOnStartup = bool.Parse(val);
                            else if (key == "ShowTrayBanner") s.ShowTrayBanner = bool.Parse(val);
                            else if (key == "TrayBannerMode") s.TrayBannerMode = val;
                            else if (key == "PinToWallpaper") s.PinToWallpaper = bool.Parse(val);
                            else if (key == "AlwaysOnTop") s.AlwaysOnTop = bool.Parse(val);
                            else if (key == "Opacity") s.Opacity = double.Parse(val);
                            else if (key == "IsInstalled") s.IsInstalled = bool.Parse(val);
                            else if (key == "PillCustomX") s.PillCustomX = int.Parse(val);
                            else if (key == "PillCustomY") s.PillCustomY = int.Parse(val);
                            else if (key == "PillIsLocked") s.PillIsLocked = bool.Parse(val);
                            else if (key == "PillShowFlag") s.PillShowFlag = bool.Parse(val);
                            else if (key == "PillShowTithi") s.PillShowTithi = bool.Parse(val);
                            else if (key == "PillShowDayOfWeek") s.PillShowDayOfWeek = bool.Parse(val);
                            else if (key == "PillShowHoliday") s.PillShowHoliday = bool.Parse(val);
                            else if (key == "WorkweekMode") s.WorkweekMode = val;
                            else if (key == "AutoDodgeMaximized") s.AutoDodgeMaximized = bool.Parse(val);
                            else if (key == "Theme") s.Theme = val;
                            else if (key == "PreferredFont") s.PreferredFont = val;
                            else if (key == "OptionsLanguage") s.OptionsLanguage = val == "ne" ? "ne" : "en";
                            else if (key == "LastSeenVersion")
                            {
                                s.LastSeenVersion = val;
                                lastSeenVersion = val;
                            }
                        }
                    }

                    Version currentVersion = new Version(HolidaySyncService.CurrentVersion);
                    // Example: a saved "2.5.1" is below "2.6.0", so the custom pill position and
                    // lock are cleared and the file is rewritten with the new version; an
                    // unparsable value such as "abc" takes the same path.
                    if (!Version.TryParse(lastSeenVersion, out Version seenVersion) || seenVersion < currentVersion)
                    {
                        // Any coordinate saved by an older version is reset to default on update
                        s.PillCustomX = -1;
                        s.PillCustomY = -1;
                        s.PillIsLocked = false;
                        s.LastSeenVersion = HolidaySyncService.CurrentVersion;
                        s.Save();
                    }
                }
                else
                {
                    // First run! Provide default startup setting and register Windows Registry + Config file
                    s.RunOnStartup = true;
                    // Save below calls SyncStartupRegistry again because RunOnStartup is true;
                    // registering here first means the Run entry is written even if Save fails
                    // before reaching that call.
                    if (!IsStartupRegistered())
                    {
                        SyncStartupRegistry(true);
                    }
                    s.Save();
                }
            }
            catch { }
            // Always returns a usable object: on any exception the caller gets the defaults plus
            // whatever was applied before the failure.
            return s;
        }

        /// <summary>
        /// Rewrites the whole file, creating the folder when it is missing, then makes the Run
        /// registry entry follow RunOnStartup. The registry step only runs if the write succeeded.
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
                // Written with the same fallback Load applies, so only "ne" or "en" ever reaches
                // the file.
                sb.AppendLine("OptionsLanguage=" + (OptionsLanguage == "ne" ? "ne" : "en"));
                sb.AppendLine("LastSeenVersion=" + LastSeenVersion);
                File.WriteAllText(ConfigFile, sb.ToString(), Encoding.UTF8);

                SyncStartupRegistry(RunOnStartup);
            }
            catch { }
        }

        /// <summary>
        /// Startup-folder shortcut path, checked as a second way the app can be registered to
        /// start.
        /// </summary>
        private static string GetStartupShortcutPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "सजिलो पात्रो (SajiloPatro).lnk");
        }

        /// <summary>
        /// Reports true if either the Run registry value exists or the startup shortcut file
        /// exists; any registry or file error is treated as not registered.
        /// </summary>
        public static bool IsStartupRegistered()
        {
            try
            {
                using (Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run", false))
                {
                    if (rk != null)
                    {
                        object val = rk.GetValue("SajiloPatro");
                        if (val != null) return true;
                    }
                }
                if (File.Exists(GetStartupShortcutPath())) return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Enabling writes only the registry value; disabling removes both the registry value and
        /// the startup shortcut, so the two checks in IsStartupRegistered both come back false
        /// afterwards.
        /// </summary>
        public static void SyncStartupRegistry(bool enable)
        {
            try
            {
                using (Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run", true))
                {
                    if (rk != null)
                    {
                        if (enable)
                        {
                            string path = System.Windows.Forms.Application.ExecutablePath;
                            // The path is quoted so it survives spaces, and the extra argument is
                            // passed to the executable on each login start.
                            rk.SetValue("SajiloPatro", "\"" + path + "\" /delay_startup");
                        }
                        else
                        {
                            // The false argument makes a missing value a no-op instead of an
                            // exception.
                            rk.DeleteValue("SajiloPatro", false);
                        }
                    }
                }
                if (!enable)
                {
                    string shortcut = GetStartupShortcutPath();
                    if (File.Exists(shortcut)) File.Delete(shortcut);
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Static state shared by every caller: whichever thread last parsed a reply or the cache sets
    /// these properties, and later calls read them.
    /// </summary>
    public static class HolidaySyncService
    {
        public const string CurrentVersion = "2.6.0";
        private static readonly string CacheDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvriNix", "SajiloPatro");
        /// <summary>
        /// One cache file holds the raw text of the last successful reply; it is replaced whole on
        /// every successful fetch.
        /// </summary>
        private static readonly string CacheFile = Path.Combine(CacheDir, "sync_2083.json");

        public static bool HasBinaryUpdate { get; private set; }
        public static string LatestVersion { get; private set; }
        public static string DownloadUrl { get; private set; }
        public static string ReleaseNotes { get; private set; }
        /// <summary>
        /// Invoked from ParseUpdateMetadata on whatever thread is parsing, which here is a
        /// thread-pool thread.
        /// </summary>
        public static Action OnUpdateAvailable { get; set; }

        static HolidaySyncService()
        {
            HasBinaryUpdate = false;
            LatestVersion = CurrentVersion;
            // Default installer address for the current version; it is replaced only by a
            // server-supplied address with the same allowed prefix.
            DownloadUrl = "https://patro-updates.example/downloads/SajiloPatro-Setup-v" + CurrentVersion + ".exe";
            ReleaseNotes = "";
            try
            {
                // Enable TLS 1.2 explicitly for older Windows machines/WebClient
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            }
            catch { }
        }

        /// <summary>
        /// Runs the fetch on a thread-pool thread and falls back to the cache when every address
        /// fails. The callback also runs on that pool thread with (has update, latest version,
        /// notes, download address), so UI code must marshal back itself.
        /// </summary>
        public static void CheckForUpdateManual(Action<bool, string, string, string> callback)
        {
            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    bool success = FetchFromApi();
                    if (!success)
                    {
                        LoadFromCache();
                    }
                }
                catch { }

                if (callback != null)
                {
                    try
                    {
                        callback(HasBinaryUpdate, LatestVersion ?? CurrentVersion, ReleaseNotes, DownloadUrl);
                    }
                    catch { }
                }
            });
        }

        /// <summary>
        /// Downloads the installer to a fixed temp path, starts it with "/update" and exits the
        /// application. onComplete runs on the pool thread, and a failure at any step reports the
        /// exception message through it.
        /// </summary>
        public static void DownloadAndExecuteUpdate(Action<bool, string> onComplete)
        {
            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    string url = DownloadUrl;
                    // The stored address must still begin with the same prefix ParseUpdateMetadata
                    // enforces; anything else, or an empty address, stops here before any network
                    // access.
                    if (string.IsNullOrEmpty(url) || !url.StartsWith("https://patro-updates.example/downloads/", StringComparison.OrdinalIgnoreCase))
                    {
                        if (onComplete != null) onComplete(false, "अमान्य डाउनलोड लिंक।");
                        return;
                    }

                    string tempPath = Path.Combine(Path.GetTempPath(), "SajiloPatroSetup_Update.exe");
                    // A leftover file from an earlier attempt is removed first; if that removal
                    // fails the download still tries to overwrite it.
                    if (File.Exists(tempPath))
                    {
                        try { File.Delete(tempPath); } catch { }
                    }

                    using (WebClient client = new WebClient())
                    {
                        client.Headers["User-Agent"] = "SajiloPatro-Windows/" + CurrentVersion;
                        client.DownloadFile(url, tempPath);
                    }

                    if (File.Exists(tempPath))
                    {
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = tempPath,
                            Arguments = "/update",
                            UseShellExecute = true
                        });
                        // The callback runs before Exit so the caller can react while the
                        // application is still running.
                        if (onComplete != null) onComplete(true, "अपडेट सुरु भयो।");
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
        /// Loads the cache first so holidays and update data are available without network, then
        /// replaces them from the server. onSynced fires only when the network fetch succeeded, not
        /// for a cache-only load.
        /// </summary>
        public static void InitializeAndSyncAsync(Action onSynced)
        {
            ThreadPool.QueueUserWorkItem(state =>
            {
                LoadFromCache();
                if (FetchFromApi())
                {
                    if (onSynced != null)
                    {
                        try { onSynced(); } catch { }
                    }
                }
            });
        }

        /// <summary>
        /// Feeds the cached reply through the same two parsers as a live reply; a missing file or
        /// read error leaves the current state untouched.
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
        /// Tries the four addresses in order and stops at the first 200 reply whose body contains
        /// "status":"success". Each try allows 3500 ms to get a response and 3500 ms for each read,
        /// so total wait grows with every address that does not answer in time.
        /// </summary>
        private static bool FetchFromApi()
        {
            string[] urlsToTry = new string[]
            {
                "https://patro-updates.example/api/v1/desktop_sync.php?year=2083&version=" + CurrentVersion,
                "https://patro-updates.example/api/v1/desktop/sync?year=2083&version=" + CurrentVersion,
                "http://localhost:8000/api/v1/desktop_sync.php?year=2083&version=" + CurrentVersion,
                "http://localhost:8000/api/v1/desktop/sync?year=2083&version=" + CurrentVersion
            };

            foreach (string url in urlsToTry)
            {
                try
                {
                    HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                    httpWebRequest.Timeout = 3500;
                    httpWebRequest.ReadWriteTimeout = 3500;
                    httpWebRequest.UserAgent = "SajiloPatro-Windows/" + CurrentVersion;

                    using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                    {
                        if (httpWebResponse.StatusCode == HttpStatusCode.OK)
                        {
                            using (Stream stream = httpWebResponse.GetResponseStream())
                            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                            {
                                string responseString = reader.ReadToEnd();
                                // The success marker is matched with a regular expression that
                                // allows whitespace around the colon, and no JSON parser is
                                // involved.
                                if (!string.IsNullOrEmpty(responseString) && Regex.IsMatch(responseString, "\"status\"\\s*:\\s*\"success\""))
                                {
                                    ParseAndRegisterHolidays(responseString);
                                    ParseUpdateMetadata(responseString);

                                    try
                                    {
                                        if (!Directory.Exists(CacheDir)) Directory.CreateDirectory(CacheDir);
                                        // The cache is written only after both parsers have run on
                                        // the reply; a failed write is ignored and still counts as
                                        // a successful fetch.
                                        File.WriteAllText(CacheFile, responseString, Encoding.UTF8);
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
        /// Pulls version, notes and installer address out of the text with regular expressions. An
        /// update is flagged when the server sets the flag or when the latest version is greater:
        /// "2.7.0" &gt; "2.6.0" counts, while "2.6.0" with no flag does not.
        /// </summary>
        private static void ParseUpdateMetadata(string json)
        {
            try
            {
                Match mLatest = Regex.Match(json, "\"latest_binary_version\"\\s*:\\s*\"([^\"]+)\"");
                // If the key is missing, LatestVersion keeps its previous value, which is the
                // value compared below.
                if (mLatest.Success) LatestVersion = mLatest.Groups[1].Value;

                // Also treat server-side release versions > CurrentVersion as an update even if
                // has_binary_update is not true
                bool explicitUpdate = Regex.IsMatch(json, "\"has_binary_update\"\\s*:\\s*true");
                Version latestV, currentV;
                bool versionGreater = Version.TryParse(LatestVersion, out latestV) &&
                                      Version.TryParse(CurrentVersion, out currentV) &&
                                      latestV > currentV;

                if (explicitUpdate || versionGreater)
                {
                    HasBinaryUpdate = true;
                    Match mNotesNe = Regex.Match(json, "\"release_notes_ne\"\\s*:\\s*\"([^\"]+)\"");
                    // Only the notes under the release_notes_ne key are read; without that key,
                    // ReleaseNotes keeps its previous value.
                    if (mNotesNe.Success) ReleaseNotes = Regex.Unescape(mNotesNe.Groups[1].Value);

                    Match mSetup = Regex.Match(json, "\"setup_exe\"\\s*:\\s*\"([^\"]+)\"");
                    if (mSetup.Success)
                    {
                        string url = Regex.Unescape(mSetup.Groups[1].Value);
                        // An address outside the allowed prefix is ignored, so DownloadUrl keeps
                        // its previous value.
                        if (url.StartsWith("https://patro-updates.example/downloads/", StringComparison.OrdinalIgnoreCase))
                        {
                            DownloadUrl = url;
                        }
                    }

                    // Fires on each parse that finds an update, so a cache load followed by a
                    // successful fetch can raise it twice.
                    if (OnUpdateAvailable != null) OnUpdateAvailable();
                }
                else
                {
                    HasBinaryUpdate = false;
                }
            }
            catch { }
        }

        /// <summary>
        /// Replaces the calendar's dynamic holidays with the gazetted entries in the text. Because
        /// clearing comes first, a reply with no matching blocks leaves no dynamic holidays, and an
        /// exception partway leaves only the entries registered so far.
        /// </summary>
        private static void ParseAndRegisterHolidays(string json)
        {
            try
            {
                // Clear existing dynamic holidays before registering the new set
                NepaliCalendar.ClearDynamicHolidays();

                // Match individual holiday blocks
                Regex itemRegex = new Regex("\\{[^{}]+\"bs_month\"\\s*:\\s*(\\d+)[^{}]+\"bs_day\"\\s*:\\s*(\\d+)[^{}]+\"title_ne\"\\s*:\\s*\"([^\"]+)\"[^{}]*\\}", RegexOptions.Singleline);
                // A block matches only if it contains no nested braces and has bs_month, bs_day
                // and title_ne in that order, for example {"bs_month": 1, "bs_day": 1, "title_ne":
                // "...", "is_gazetted": true}.
                MatchCollection matches = itemRegex.Matches(json);

                foreach (Match m in matches)
                {
                    if (m.Groups.Count >= 4)
                    {
                        int month = int.Parse(m.Groups[1].Value);
                        int day = int.Parse(m.Groups[2].Value);
                        string titleNe = m.Groups[3].Value;

                        if (month == 8 && day == 3)
                            continue;

                        titleNe = Regex.Unescape(titleNe);

                        // Only the two spellings shown are recognised: no space or exactly one
                        // space after the colon.
                        bool isGazetted = m.Value.Contains("\"is_gazetted\": true") || m.Value.Contains("\"is_gazetted\":true");
                        if (!isGazetted) continue; // Omit religious/cultural festivals with no public holiday

                        // The suffix is added unless the title already contains the word it ends
                        // with, so titles are not marked twice.
                        string finalTitle = titleNe.Contains("बिदा") ? titleNe : titleNe + " (सार्वजनिक बिदा)";
                        NepaliCalendar.RegisterDynamicHoliday(month, day, finalTitle);
                    }
                }
            }
            catch { }
        }
    }
}
