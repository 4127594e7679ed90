/*
 * Runs a tray-resident calendar application. Main sets DPI awareness, hooks crash logging, and may
 * hand off to install or uninstall based on the arguments or the executable name. Otherwise it
 * enforces a single instance with a named mutex and runs PatroAppContext. The context loads one
 * AppSettings object and shares it with every form and menu handler, which change it and then call
 * Save. The forms are wired together through callbacks, and the context keeps the tray icon, the
 * global hotkey window and a one-minute refresh timer, all of which ExitApplication tears down
 * before the message loop ends.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using EvriNix.Desktop.Common;

namespace EvriNix.Desktop.Patro
{
    /// <summary>
    /// Holds the entry point, the user32 imports, and the hotkey constants and nested classes that
    /// share them.
    /// </summary>
    internal static class Program
    {
        // Win32 DPI awareness contexts used to avoid blurry bitmap scaling on high DPI screens
        private static readonly IntPtr DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2 = new IntPtr(-4);
        /// <summary>
        /// Tried only when the per-monitor V2 call returns false, before falling back to
        /// system-wide awareness.
        /// </summary>
        private static readonly IntPtr DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE = new IntPtr(-3);

        /// <summary>
        /// Kept in a static field so the mutex, created with initial ownership, stays referenced
        /// while Application.Run executes; while this process holds it, a second launch sees
        /// createdNew as false.
        /// </summary>
        private static Mutex appMutex = null;

        /// <summary>
        /// Public so the nested HotkeyWindow can call it; returns false when the key combination
        /// cannot be registered, for example when it is already taken.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll")]
        public static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        /// <summary>
        /// Not present in every user32, so calling it may throw EntryPointNotFoundException, which
        /// the catch in Main handles.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetProcessDpiAwarenessContext(IntPtr dpiContext);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetProcessDPIAware();

        /// <summary>
        /// WinForms needs a single-threaded apartment for dialogs, the clipboard and other
        /// COM-based features.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            // 0. Initialize DPI Awareness immediately (PerMonitorV2) to ensure crisp non-blurry rendering on high DPI screens
            try
            {
                // Three-step cascade: per-monitor V2 first, then per-monitor V1, then legacy
                // system DPI awareness, each tried only if the previous call returned false.
                if (!SetProcessDpiAwarenessContext(DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2))
                {
                    if (!SetProcessDpiAwarenessContext(DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE))
                    {
                        SetProcessDPIAware();
                    }
                }
            }
            catch
            {
                // Reached when the newer API is missing from user32; any failure here is swallowed
                // so startup continues unscaled.
                try { SetProcessDPIAware(); } catch { }
            }

            // 0b. Capture hidden unhandled exceptions (silent crashes)
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            // Because the mode is CatchException, an exception on the UI thread is logged and the
            // message loop keeps running instead of showing the default error dialog.
            Application.ThreadException += (s, e) => LogAndHandleException(e.Exception);
            // Covers exceptions on other threads; ExceptionObject may not be an Exception, in
            // which case the cast yields null and the handler returns at once.
            AppDomain.CurrentDomain.UnhandledException += (s, e) => LogAndHandleException(e.ExceptionObject as Exception);

            // 1. Handle setup CLI arguments (skip mutex if install)
            if (args != null && args.Length > 0)
            {
                // Lowercased with the invariant culture so "/INSTALL" and "-Install" match too;
                // only the first argument is checked for these two switches.
                string firstArg = args[0].ToLowerInvariant();
                if (firstArg == "/install" || firstArg == "-install")
                {
                    // Returns before the mutex check, so installing works even while another
                    // instance is running.
                    InstallerHelper.Run1ClickInstall();
                    return;
                }
                if (firstArg == "/uninstall" || firstArg == "-uninstall")
                {
                    // Like install, this path exits without creating any form or the application
                    // context.
                    InstallerHelper.RunUninstall(false);
                    return;
                }
            }

            // 2. If exe name contains "setup", run 1-click install automatically
            string currentExeName = Path.GetFileName(Application.ExecutablePath).ToLowerInvariant();
            // Any file name containing the substring matches, e.g. "patrosetup.exe" lowercased,
            // and it does so even with no arguments; the argument checks above run first, so
            // "/uninstall" still wins.
            if (currentExeName.Contains("setup"))
            {
                InstallerHelper.Run1ClickInstall();
                return;
            }

            // 3. Single Instance Mutex Check
            bool createdNew;
            // A mutex name without a namespace prefix lives in the session's local namespace, so
            // the single-instance check applies per logged-on session.
            appMutex = new Mutex(true, "SajiloPatro_SingleInstance_Unified_2083", out createdNew);
            if (!createdNew)
            {
                // Only informs the user and exits; the running instance is not activated from
                // here.
                MessageBox.Show("सजिलो पात्रो (SajiloPatro) पहिल्यै चलिरहेको छ।\nटास्कबार वा सिस्टम ट्रे (System Tray) मा हेर्नुहोस्, वा 'Win + Shift + D' दबाउनुहोस्।", 
                                "सजिलो पात्रो", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Visual styles and the text rendering default must be set before the first control is
            // created, which is why they come before the context is built.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Check if launched by installer redirect or run-on-startup
            bool welcomeToast = false;
            bool isDelayedStartup = false;
            if (args != null && args.Length > 0)
            {
                // Scans every argument: an exact "/installed_welcome" sets the toast, and any
                // argument containing "startup" (e.g. "/startup" or "--run-startup") sets the
                // delay; both can be set together.
                foreach (string arg in args)
                {
                    string lower = arg.ToLowerInvariant();
                    if (lower == "/installed_welcome") welcomeToast = true;
                    if (lower.Contains("startup")) isDelayedStartup = true;
                }
            }

            // The context is not tied to a main form, so closing windows does not end the process;
            // the loop runs until ExitApplication calls Application.Exit.
            Application.Run(new PatroAppContext(welcomeToast, isDelayedStartup));
        }

        /// <summary>
        /// Appends one entry per exception to crash.log under the roaming application data folder,
        /// as a bracketed local timestamp, the full type name and message, then the stack trace and
        /// a blank line.
        /// </summary>
        private static void LogAndHandleException(Exception ex)
        {
            // Null arrives when the unhandled object was not an Exception.
            if (ex == null) return;
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EvriNix", "SajiloPatro", "logs");
                // CreateDirectory also creates any missing parent folders in the path.
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                string logPath = Path.Combine(dir, "crash.log");
                string message = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {ex.GetType().FullName}: {ex.Message}\r\n{ex.StackTrace}\r\n\r\n";
                // Creates the file on first use; any IO failure falls into the empty catch so the
                // handler never throws from within an exception event.
                File.AppendAllText(logPath, message, Encoding.UTF8);
            }
            catch { }
        }

        // --- 1. Application Context & Tray Controller ---
        public class PatroAppContext : ApplicationContext
        {
            /// <summary>
            /// The single settings instance passed to the main window, gadget and banner, so
            /// changes made through any of them are seen by the others and by the tray menu.
            /// </summary>
            private AppSettings settings;
            private NotifyIcon trayIcon;
            private ContextMenuStrip trayMenu;
            private HotkeyWindow hotkeyWindow;
            private MainWindowForm mainWindowForm;
            private GadgetForm gadgetForm;
            private ConverterModal converterModal;
            private TrayBannerForm trayBannerForm;
            /// <summary>
            /// WinForms timer, so Tick runs on the UI thread and can touch the forms directly.
            /// </summary>
            private System.Windows.Forms.Timer midnightTimer;

            /// <summary>
            /// Builds forms before the tray and the hotkey, because the menu and hotkey handlers
            /// call into the forms; the tray must exist before the welcome balloon at the end.
            /// </summary>
            public PatroAppContext(bool showWelcomeToast, bool isDelayedStartup = false)
            {
                // Loaded once; later changes are written back with settings.Save by the handlers.
                settings = AppSettings.Load();

                // Load icon from multi-size ICO file or fallback to system icon
                Icon appIcon = LoadAppIcon();

                // 1. Initialize Main Window
                mainWindowForm = new MainWindowForm(settings, () => OnSettingsChanged());
                if (appIcon != null) mainWindowForm.Icon = appIcon;

                // 2. Initialize Converter Modal
                converterModal = new ConverterModal();
                if (appIcon != null) converterModal.Icon = appIcon;

                // 3. Initialize Gadget Form
                gadgetForm = new GadgetForm(
                    settings,
                    openConverter: () => {
                        // Tab 2 is the one the tray menu labels as the date converter; SwitchTab
                        // is called before Show so the window opens on that tab.
                        mainWindowForm.SwitchTab(2);
                        mainWindowForm.Show();
                        mainWindowForm.Activate();
                    },
                    settingsChanged: () => OnSettingsChanged()
                );
                if (appIcon != null) gadgetForm.Icon = appIcon;

                // 4. Initialize Tray Banner Form
                trayBannerForm = new TrayBannerForm(
                    settings,
                    openGadget: () => mainWindowForm.ToggleShow(),
                    openConverter: () => {
                        mainWindowForm.SwitchTab(2);
                        mainWindowForm.Show();
                        mainWindowForm.Activate();
                    },
                    openSettings: () => {
                        // Tab 3 is the one the tray menu labels as app settings and sync.
                        mainWindowForm.SwitchTab(3);
                        mainWindowForm.Show();
                        mainWindowForm.Activate();
                    },
                    exitApp: () => ExitApplication(),
                    languageChanged: () => OnOptionsLanguageChanged()
                );
                // LoadAppIcon falls back to the system icon, so these checks pass whenever the
                // icon was loaded.
                if (appIcon != null) trayBannerForm.Icon = appIcon;

                // 5. Setup Tray Icon & Menu
                InitializeTray(appIcon);

                // 6. Initialize Hotkey Listener (Win + Shift + D)
                this.hotkeyWindow = new HotkeyWindow(() =>
                {
                    // The hotkey window is created on the UI thread, so WM_HOTKEY arrives through
                    // this message loop and the callback may touch the form directly; BringToFront
                    // plus Activate raise it above other windows.
                    mainWindowForm.SwitchTab(2);
                    mainWindowForm.Show();
                    mainWindowForm.BringToFront();
                    mainWindowForm.Activate();
                });

                // 7. Setup Midnight Auto-Update Timer (Checks every 60sec)
                midnightTimer = new System.Windows.Forms.Timer { Interval = 60000 };
                // RefreshAllDates recomputes from DateTime.Now on each tick, so a date change
                // after midnight shows up within about a minute without tracking midnight itself.
                midnightTimer.Tick += (s, e) => RefreshAllDates();
                midnightTimer.Start();

                // 8. Display Gadget & Banner if enabled
                if (settings.PinToWallpaper)
                {
                    // A gadget that is not pinned is never shown here, so it may have no window
                    // handle; DoSync checks IsHandleCreated for that reason.
                    gadgetForm.Show();
                }

                if (settings.ShowTrayBanner)
                {
                    trayBannerForm.Show();
                }

                // 9. Holiday Sync & Update checking (delayed 6 seconds when launched at startup)
                if (isDelayedStartup)
                {
                    // A one-shot delay of 6000 ms; the timer is local and only the Tick handler
                    // keeps it alive.
                    System.Windows.Forms.Timer delaySyncTimer = new System.Windows.Forms.Timer { Interval = 6000 };
                    delaySyncTimer.Tick += (s, e) =>
                    {
                        // Stopping and disposing inside the first Tick makes DoSync run exactly
                        // once from this timer.
                        delaySyncTimer.Stop();
                        delaySyncTimer.Dispose();
                        DoSync();
                    };
                    delaySyncTimer.Start();
                }
                else
                {
                    // Without the startup flag the sync starts immediately while the constructor
                    // runs.
                    DoSync();
                }

                // 10. Welcome Toast if launched after setup install
                if (showWelcomeToast)
                {
                    // trayIcon is guaranteed to exist here because InitializeTray ran in step 5.
                    trayIcon.ShowBalloonTip(
                        3000,
                        "सजिलो पात्रो इन्स्टल भयो!",
                        "डेस्कटपमा पात्रो र 'Win + Shift + D' दबाएर जुनसुकै बेला मिति रूपान्तरक प्रयोग गर्न सक्नुहुन्छ।",
                        ToolTipIcon.Info
                    );
                }
            }

            /// <summary>
            /// Read and set only inside the delegate marshalled to the UI thread, so repeated sync
            /// completions within one session prompt at most once.
            /// </summary>
            private bool hasPromptedStartupUpdate = false;

            private void DoSync()
            {
                // The completion callback may run off the UI thread, so every form update is
                // marshalled with BeginInvoke. The IsDisposed checks avoid invoking on a form that
                // has already closed, and a gadget that was never shown has no handle to invoke on,
                // so its refresh is skipped. The pill's handle is created here, on the UI thread,
                // so its refresh and the update prompt still run when the pill is turned off.
                _ = trayBannerForm.Handle;
                // The callback runs when the sync finishes; any exception inside it is swallowed
                // by the surrounding try so a failed refresh cannot surface as an unhandled
                // exception.
                HolidaySyncService.InitializeAndSyncAsync(() =>
                {
                    try
                    {
                        if (gadgetForm != null && !gadgetForm.IsDisposed && gadgetForm.IsHandleCreated)
                        {
                            // Reads the refreshed holiday data on the gadget's own thread.
                            gadgetForm.BeginInvoke((Action)(() => gadgetForm.RefreshHolidayDisplay()));
                        }
                        if (trayBannerForm != null && !trayBannerForm.IsDisposed)
                        {
                            // Passes the current time rather than a cached value, so the pill
                            // shows today's date even if the sync took long.
                            trayBannerForm.BeginInvoke((Action)(() => {
                                // Refresh to current live explicit time
                                trayBannerForm.RefreshDate(DateTime.Now);
                                
                                // Prompt a MessageBox for a new release only once per session
                                if (!hasPromptedStartupUpdate && HolidaySyncService.HasBinaryUpdate)
                                {
                                    hasPromptedStartupUpdate = true;
                                    // Any value other than "ne", including null or empty, selects
                                    // English text.
                                    bool isEn = settings.OptionsLanguage != "ne";
                                    string question = isEn
                                        ? "A new version of SajiloPatro (" + HolidaySyncService.LatestVersion + ") is available!\n\n" + HolidaySyncService.ReleaseNotes + "\n\nDo you want to download and update now?"
                                        : "सजिलो पात्रोको नयाँ संस्करण " + HolidaySyncService.LatestVersion + " उपलब्ध छ!\n\n" + HolidaySyncService.ReleaseNotes + "\n\nके तपाईं अहिले डाउनलोड गरी अपडेट गर्न चाहनुहुन्छ?";
                                    string title = isEn ? "SajiloPatro Update Available" : "सजिलो पात्रो अपडेट उपलब्ध छ";
                                    
                                    // The modal box blocks inside the marshalled delegate, but its
                                    // own message loop keeps the other forms responsive.
                                    DialogResult res = MessageBox.Show(question, title, MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                                    if (res == DialogResult.Yes)
                                    {
                                        // The callback receives a success flag and an error text;
                                        // only the failure case is handled here.
                                        HolidaySyncService.DownloadAndExecuteUpdate((success, errMsg) => {
                                            // Success produces no message from this code.
                                            if (!success && !trayBannerForm.IsDisposed)
                                            {
                                                try
                                                {
                                                    // Marshalled again because the thread that runs the
                                                    // download callback is not known; the try covers a
                                                    // pill whose handle was destroyed between the check
                                                    // and the call.
                                                    trayBannerForm.BeginInvoke((Action)(() => {
                                                        // A null error text becomes a generic "Unknown
                                                        // error" in the chosen language.
                                                        MessageBox.Show((isEn ? "Failed to download update: " : "अपडेट डाउनलोड गर्न असफल भयो: ") + (errMsg ?? (isEn ? "Unknown error" : "अज्ञात त्रुटि")), isEn ? "Update Error" : "अपडेट त्रुटि", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                                    }));
                                                }
                                                catch { }
                                            }
                                        });
                                    }
                                }
                            }));
                        }
                    }
                    catch { }
                });
            }

            /// <summary>
            /// Looks for the icon next to the executable, then in an Assets folder one level up,
            /// and otherwise returns the stock application icon, so it never returns null.
            /// </summary>
            private Icon LoadAppIcon()
            {
                try
                {
                    // Load crisp multi-size ICO from local execution directory or Assets folder
                    string baseDir = Path.GetDirectoryName(Application.ExecutablePath);
                    // A multi-size ICO lets Windows pick a sharp image for the tray, taskbar and
                    // title bar at each DPI.
                    string icoPath = Path.Combine(baseDir, "SajiloPatro.ico");
                    if (File.Exists(icoPath))
                    {
                        return new Icon(icoPath);
                    }
                    
                    // Development build fallback
                    string assetsPath = Path.Combine(baseDir, "..", "Assets", "SajiloPatro.ico");
                    // The ".." segment resolves against the executable's folder, e.g. bin\Assets
                    // when running from bin\Release.
                    if (File.Exists(assetsPath))
                    {
                        return new Icon(assetsPath);
                    }
                }
                catch { }

                // Ultimate fallback
                return SystemIcons.Application;
            }

            /// <summary>
            /// Creates the menu before the notify icon, because the icon takes the menu when it is
            /// set up.
            /// </summary>
            private void InitializeTray(Icon appIcon)
            {
                // Compute current Bikram Sambat date for tooltip
                DateTime adToday = DateTime.Now;
                // Converts today's Gregorian date to the Bikram Sambat date shown in the tooltip.
                BsDate bsToday = NepaliCalendar.AdToBs(adToday);

                // 1. Context Menu
                this.trayMenu = new ContextMenuStrip();
                // Safe to build before the icon exists because BuildTrayMenu only reads trayMenu
                // and settings.
                BuildTrayMenu();

                // 2. Notify Icon
                this.trayIcon = new NotifyIcon();
                // Month is 1-based and MonthNamesNe is indexed from zero, so month 1 reads entry
                // 0; day and year are rendered in Nepali digits.
                this.trayIcon.Text = $"सजिलो पात्रो: {NepaliCalendar.ToNepaliDigits(bsToday.Day)} {NepaliCalendar.MonthNamesNe[bsToday.Month - 1]} {NepaliCalendar.ToNepaliDigits(bsToday.Year)} गते";
                this.trayIcon.Icon = appIcon ?? SystemIcons.Application;
                this.trayIcon.ContextMenuStrip = trayMenu;
                // The icon appears in the notification area only once Visible is set.
                this.trayIcon.Visible = true;

                // Toggle Main Window on Double Click
                this.trayIcon.DoubleClick += (s, e) => mainWindowForm.ToggleShow();
            }

            /// <summary>
            /// Rebuilds the whole menu from scratch so every label follows the current options
            /// language; called at startup and again after language or settings changes.
            /// </summary>
            private void BuildTrayMenu()
            {
                // Guards against calls that arrive before InitializeTray has created the menu.
                if (trayMenu == null) return;
                // Clearing first avoids duplicate entries on every rebuild.
                trayMenu.Items.Clear();
                bool isEn = settings.OptionsLanguage != "ne";

                trayMenu.Items.Add(isEn ? "📅 Open SajiloPatro" : "📅 सजिलो पात्रो खोल्नुहोस्", null, (s, e) =>
                {
                    mainWindowForm.SwitchTab(0); // Go to main calendar tab
                    mainWindowForm.Show();
                    mainWindowForm.Activate();
                });

                trayMenu.Items.Add(isEn ? "🪐 Daily Panchanga & Muhurat" : "🪐 दैनिक पञ्चाङ्ग तथा साइत", null, (s, e) =>
                {
                    mainWindowForm.SwitchTab(1); // Go to Panchanga tab
                    mainWindowForm.Show();
                    mainWindowForm.Activate();
                });

                trayMenu.Items.Add(isEn ? "⚡ Date Converter (Win + Shift + D)" : "⚡ मिति रूपान्तरक (Win + Shift + D)", null, (s, e) =>
                {
                    mainWindowForm.SwitchTab(2);
                    mainWindowForm.Show();
                    mainWindowForm.Activate();
                });

                trayMenu.Items.Add(new ToolStripSeparator());

                ToolStripMenuItem mBanner = new ToolStripMenuItem(isEn ? "📌 Show Taskbar Date Pill" : "📌 टास्कबार स्थायी मिति ब्यानर (Persistent Banner)");
                // The check mark mirrors the saved setting at build time and is updated by the
                // click handler.
                mBanner.Checked = settings.ShowTrayBanner;
                mBanner.Click += (s, e) =>
                {
                    // Flips the flag, shows or hides the pill to match, then persists the change.
                    settings.ShowTrayBanner = !settings.ShowTrayBanner;
                    mBanner.Checked = settings.ShowTrayBanner;
                    if (settings.ShowTrayBanner) trayBannerForm.Show();
                    else trayBannerForm.Hide();
                    settings.Save();
                };
                trayMenu.Items.Add(mBanner);

                ToolStripMenuItem mStartup = new ToolStripMenuItem(isEn ? "🚀 Start with Windows" : "🚀 विन्डोज सुरु हुँदा आफै खुल्ने (Startup)");
                mStartup.Checked = settings.RunOnStartup;
                mStartup.Click += (s, e) =>
                {
                    // Only flips the flag and persists it with Save; this handler does nothing
                    // else.
                    settings.RunOnStartup = !settings.RunOnStartup;
                    mStartup.Checked = settings.RunOnStartup;
                    settings.Save();
                };
                trayMenu.Items.Add(mStartup);

                // Options Language Selector
                ToolStripMenuItem mLang = new ToolStripMenuItem(isEn ? "🌐 Options Language" : "🌐 सेटिङ्स भाषा (Language)");
                // The language handlers save first and then rebuild, which replaces these items
                // with new ones whose check marks reflect the new language.
                ToolStripMenuItem mLangEn = new ToolStripMenuItem("English", null, (s, e) =>
                {
                    settings.OptionsLanguage = "en";
                    settings.Save();
                    OnOptionsLanguageChanged();
                }) { Checked = isEn };
                ToolStripMenuItem mLangNe = new ToolStripMenuItem("नेपाली (Nepali)", null, (s, e) =>
                {
                    settings.OptionsLanguage = "ne";
                    settings.Save();
                    OnOptionsLanguageChanged();
                }) { Checked = !isEn };
                mLang.DropDownItems.AddRange(new ToolStripItem[] { mLangEn, mLangNe });
                trayMenu.Items.Add(mLang);

                trayMenu.Items.Add(isEn ? "⚙️ App Settings & Sync" : "⚙️ एप सेटिङ्स तथा सिङ्क", null, (s, e) =>
                {
                    mainWindowForm.SwitchTab(3);
                    mainWindowForm.Show();
                    mainWindowForm.Activate();
                });

                trayMenu.Items.Add(new ToolStripSeparator());

                trayMenu.Items.Add(isEn ? "🌐 Open EvriNix.com" : "🌐 EvriNix.com खोल्नुहोस्", null, (s, e) =>
                {
                    System.Diagnostics.Process.Start("https://evrinix.com/downloads");
                });

                trayMenu.Items.Add(new ToolStripSeparator());

                // Routes through ExitApplication so the timer, hotkey and tray icon are released
                // before the loop ends.
                trayMenu.Items.Add(isEn ? "❌ Exit" : "❌ बन्द गर्नुहोस् (Exit)", null, (s, e) => ExitApplication());
            }

            /// <summary>
            /// Triggered from the tray menu and from the pill; refreshes the text of the tray menu,
            /// the pill's menu and the main window.
            /// </summary>
            private void OnOptionsLanguageChanged()
            {
                BuildTrayMenu();
                if (trayBannerForm != null && !trayBannerForm.IsDisposed)
                {
                    trayBannerForm.RebuildContextMenu();
                }
                if (mainWindowForm != null && !mainWindowForm.IsDisposed)
                {
                    mainWindowForm.ApplyOptionsLanguage();
                }
            }

            /// <summary>
            /// Called by the main window and gadget after they change settings; re-applies pill
            /// visibility and mode and rebuilds both menus.
            /// </summary>
            private void OnSettingsChanged()
            {
                if (settings.ShowTrayBanner)
                {
                    trayBannerForm.Show();
                    // The mode is applied after Show so the pill is visible when it changes
                    // layout.
                    trayBannerForm.ChangeMode(settings.TrayBannerMode);
                }
                else
                {
                    trayBannerForm.Hide();
                }

                BuildTrayMenu();
                
                if (trayBannerForm != null && !trayBannerForm.IsDisposed)
                {
                    trayBannerForm.RebuildContextMenu();
                }
            }

            /// <summary>
            /// Runs every minute from midnightTimer on the UI thread.
            /// </summary>
            private void RefreshAllDates()
            {
                // Refresh displays with the current date
                DateTime today = DateTime.Now;
                // The gadget is updated even when hidden, so it is current when shown again.
                gadgetForm.UpdateDateDisplay();
                trayBannerForm.RefreshDate(today);

                // Update tray tooltip
                BsDate bsToday = NepaliCalendar.AdToBs(today);
                // Uses the same tooltip format as InitializeTray, so the text changes once the
                // Bikram Sambat day rolls over.
                trayIcon.Text = $"सजिलो पात्रो: {NepaliCalendar.ToNepaliDigits(bsToday.Day)} {NepaliCalendar.MonthNamesNe[bsToday.Month - 1]} {NepaliCalendar.ToNepaliDigits(bsToday.Year)} गते";
            }

            /// <summary>
            /// Stops the timer first so no tick fires during teardown, then releases the hotkey,
            /// then the tray icon, and only then ends the message loop.
            /// </summary>
            private void ExitApplication()
            {
                if (midnightTimer != null)
                {
                    midnightTimer.Stop();
                    midnightTimer.Dispose();
                }
                if (hotkeyWindow != null)
                {
                    hotkeyWindow.Dispose();
                }
                if (trayIcon != null)
                {
                    // Hiding before disposing removes the icon from the notification area
                    // immediately.
                    trayIcon.Visible = false;
                    trayIcon.Dispose();
                }
                // Closes all open forms and makes Application.Run in Main return.
                Application.Exit();
            }
        }

        // --- 2. Global Hotkey Message Window (Win + Shift + D) ---
        // Dedicated background message window to capture the hotkey
        private const int WM_HOTKEY = 0x0312;
        /// <summary>
        /// Modifier flags are combined with a bitwise OR for RegisterHotKey, here Win plus Shift.
        /// </summary>
        private const uint MOD_SHIFT = 0x0004;
        private const uint MOD_WIN = 0x0008;
        /// <summary>
        /// Virtual-key codes for letters equal their uppercase ASCII codes.
        /// </summary>
        private const uint VK_D = 0x44; // 'D' key
        /// <summary>
        /// Passed back in wParam of WM_HOTKEY, and must be the same value for RegisterHotKey and
        /// UnregisterHotKey.
        /// </summary>
        private const int HOTKEY_ID = 9002;

        /// <summary>
        /// A hidden native window that exists only to own the global hotkey registration and
        /// receive its messages.
        /// </summary>
        private class HotkeyWindow : NativeWindow, IDisposable
        {
            private Action onHotkeyPressed;

            public HotkeyWindow(Action hotkeyCallback)
            {
                this.onHotkeyPressed = hotkeyCallback;
                // Default CreateParams with no visible style create a window that is never shown;
                // its handle is what the hotkey is bound to.
                this.CreateHandle(new CreateParams { Caption = "" });
                try
                {
                    // The result is not checked, so when registration fails the application runs
                    // on without the hotkey.
                    RegisterHotKey(this.Handle, HOTKEY_ID, MOD_WIN | MOD_SHIFT, VK_D);
                }
                catch { }
            }

            protected override void WndProc(ref Message m)
            {
                if (m.Msg == WM_HOTKEY)
                {
                    // Compares the id so only this registration triggers the callback.
                    if (m.WParam.ToInt32() == HOTKEY_ID)
                    {
                        onHotkeyPressed?.Invoke();
                    }
                }
                // Every message, including the hotkey, is still passed on to the default
                // processing.
                base.WndProc(ref m);
            }

            public void Dispose()
            {
                try
                {
                    // Must use the same handle and id as the registration, so it runs before the
                    // handle is destroyed.
                    UnregisterHotKey(this.Handle, HOTKEY_ID);
                }
                catch { }
                // Mono's X11 driver throws when it destroys a handle that belongs to no Control;
                // Exit must still go on.
                try { this.DestroyHandle(); } catch { }
            }
        }
    }
}
