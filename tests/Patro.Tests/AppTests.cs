/*
 * The tests drive the tray application from outside: they start it or build its parts, read and
 * set its private fields through TestSupport by name, click its menu items, and then check the
 * forms, the registry values, the config file and the crash log it leaves behind. Expected tray
 * text is built with NepaliCalendar for the real current day, so the tests do not depend on a
 * fixed date. The install test runs the app assembly under mono as a separate setup process and
 * finds the copy that setup launches by searching /proc.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using EvriNix.Desktop.Common;
using EvriNix.Desktop.Patro;
using Xunit;

public class AppTests
{
    /// <summary>
    /// Rebuilds the tooltip the tray icon should show for a day: the AD day is converted to BS,
    /// then day and year are put in Nepali digits. The month name is picked with Month - 1 because
    /// MonthNamesNe is zero-based, so month 1 reads index 0.
    /// </summary>
    private static string TrayText(DateTime day)
    {
        BsDate bs = NepaliCalendar.AdToBs(day);
        return $"सजिलो पात्रो: {NepaliCalendar.ToNepaliDigits(bs.Day)} {NepaliCalendar.MonthNamesNe[bs.Month - 1]} {NepaliCalendar.ToNepaliDigits(bs.Year)} गते";
    }

    [Fact]
    public void StartShowsTodayInTheTrayAndThePillAndGadgetAsSet()
    {
        TestSupport.Reset();
        // Settings are saved before StartApp so that the new app reads them while starting. The
        // second start, with both flags false, shows that both forms follow the saved values and
        // are not visible by default.
        new AppSettings { PinToWallpaper = true, ShowTrayBanner = true }.Save();
        var app = TestSupport.StartApp();
        Assert.Equal(TrayText(DateTime.Now), TestSupport.Field<NotifyIcon>(app, "trayIcon").Text);
        Assert.True(TestSupport.Field<TrayBannerForm>(app, "trayBannerForm").Visible);
        Assert.True(TestSupport.Field<GadgetForm>(app, "gadgetForm").Visible);
        TestSupport.Close(app);

        new AppSettings { PinToWallpaper = false, ShowTrayBanner = false }.Save();
        app = TestSupport.StartApp();
        Assert.False(TestSupport.Field<TrayBannerForm>(app, "trayBannerForm").Visible);
        Assert.False(TestSupport.Field<GadgetForm>(app, "gadgetForm").Visible);
        TestSupport.Close(app);
    }

    [Fact]
    public void InstallCopiesRegistersAndRelaunchesThenUninstallRemovesIt()
    {
        TestSupport.Reset();
        // AppSettings lives in the app assembly, so its location is the app executable that mono
        // runs with /install.
        string exe = typeof(AppSettings).Assembly.Location;
        string installed = Path.Combine(InstallerHelper.GetInstallDir(), "IxviVel.exe");
        using (var setup = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" /install") { UseShellExecute = false }))
            Assert.True(setup.WaitForExit(60000));

        Process copy = null;
        // Polls until some process has the installed path in its command line. The assignment
        // inside the lambda keeps that process, so the relaunched copy can be killed and does not
        // outlive the test.
        TestSupport.WaitFor(() => (copy = FindProcess(installed)) != null);
        copy.Kill();
        copy.WaitForExit(5000);

        Assert.True(File.Exists(installed));
        // The Run value starts the installed copy with /startup, and the uninstall entry calls it
        // with /uninstall. Both paths are quoted, so a path with spaces still parses as one
        // argument.
        Assert.Equal("\"" + installed + "\" /startup", TestSupport.RegistryValues(TestSupport.RunKey)["IxviVel"]);
        Assert.Equal("\"" + installed + "\" /uninstall", TestSupport.RegistryValues(TestSupport.UninstallKey)["UninstallString"]);
        Assert.True(AppSettings.Load().IsInstalled);

        // RunUninstall(true) runs inside the test process. Afterwards the Run value and the
        // uninstall key's directory are gone, and the saved settings report neither installed nor
        // run on startup.
        InstallerHelper.RunUninstall(true);
        Assert.False(TestSupport.RegistryValues(TestSupport.RunKey).ContainsKey("IxviVel"));
        Assert.False(Directory.Exists(TestSupport.RegistryDir(TestSupport.UninstallKey)));
        AppSettings after = AppSettings.Load();
        Assert.False(after.IsInstalled);
        Assert.False(after.RunOnStartup);
    }

    // The installed copy is started by the setup process, so it is found by its command line.
    private static Process FindProcess(string commandLinePart)
    {
        // A process's cmdline file separates its arguments with NUL bytes, so they are replaced
        // with spaces before the substring search. Entries that are not process ids, or whose
        // process exits mid-read, throw, and the empty catch skips them. A null result makes
        // WaitFor keep polling.
        foreach (string dir in Directory.GetDirectories("/proc"))
        {
            try
            {
                string cmdline = File.ReadAllText(Path.Combine(dir, "cmdline")).Replace('\0', ' ');
                if (cmdline.Contains(commandLinePart)) return Process.GetProcessById(int.Parse(Path.GetFileName(dir)));
            }
            catch (Exception) { }
        }
        return null;
    }

    [Fact]
    public void UnhandledExceptionLandsInTheCrashLog()
    {
        // The handler is private and static on Program, so it is fetched by reflection. The crash
        // log must then hold the exception's type and message in the form ToString writes them.
        var handler = typeof(Program).GetMethod("LogAndHandleException", BindingFlags.NonPublic | BindingFlags.Static);
        handler.Invoke(null, new object[] { new InvalidOperationException("gadget broke") });
        Assert.Contains("System.InvalidOperationException: gadget broke", File.ReadAllText(TestSupport.CrashLog));
    }

    [Fact]
    public void TrayMenuTogglesThePillStartupAndLanguage()
    {
        TestSupport.Reset();
        var app = TestSupport.StartApp();
        var settings = TestSupport.Field<AppSettings>(app, "settings");
        var menu = TestSupport.Field<ContextMenuStrip>(app, "trayMenu");
        var pill = TestSupport.Field<TrayBannerForm>(app, "trayBannerForm");
        var mainWindow = TestSupport.Field<MainWindowForm>(app, "mainWindowForm");
        var tabs = TestSupport.Field<TabControl>(mainWindow, "tabs");

        var pillItem = TestSupport.Item(menu.Items, "Show Taskbar Date Pill");
        // Each click flips the pill item. The first click clears the setting, the visibility and
        // the check mark together, and the second click restores all three.
        pillItem.PerformClick();
        Assert.False(settings.ShowTrayBanner || pill.Visible || pillItem.Checked);
        pillItem.PerformClick();
        Assert.True(settings.ShowTrayBanner && pill.Visible && pillItem.Checked);

        var startupItem = TestSupport.Item(menu.Items, "Start with Windows");
        // The startup item toggles its own Run value, which has a different name from the
        // installer's. When turned back on, that value ends in /delay_startup and the flag is
        // saved to disk.
        startupItem.PerformClick();
        Assert.False(TestSupport.RegistryValues(TestSupport.RunKey).ContainsKey("SajiloPatro"));
        startupItem.PerformClick();
        Assert.EndsWith("/delay_startup", TestSupport.RegistryValues(TestSupport.RunKey)["SajiloPatro"]);
        Assert.True(AppSettings.Load().RunOnStartup);

        // Choosing Nepali relabels the tray menu, the pill's menu and tab 3 at once. The language
        // submenu then carries a Nepali caption, so switching back has to find it by that text.
        TestSupport.Item(TestSupport.Item(menu.Items, "Options Language").DropDownItems, "नेपाली").PerformClick();
        Assert.Equal("ne", AppSettings.Load().OptionsLanguage);
        Assert.Contains(menu.Items.Cast<ToolStripItem>(), i => i.Text == "⚙️ एप सेटिङ्स तथा सिङ्क");
        Assert.Contains(pill.ContextMenuStrip.Items.Cast<ToolStripItem>(), i => i.Text == "⚙️ एप सेटिङ्स तथा अनइन्स्टल");
        Assert.Equal("⚙️ एप सेटिङ्स तथा सिङ्क", tabs.TabPages[3].Text);

        TestSupport.Item(TestSupport.Item(menu.Items, "सेटिङ्स भाषा").DropDownItems, "English").PerformClick();
        Assert.Equal("⚙️ App Settings & Sync", tabs.TabPages[3].Text);

        // Exit hides the tray icon and disposes the pill, so this test needs no TestSupport.Close.
        TestSupport.Item(menu.Items, "Exit").PerformClick();
        Assert.False(TestSupport.Field<NotifyIcon>(app, "trayIcon").Visible);
        Assert.True(pill.IsDisposed);
    }

    [Fact]
    public void RefreshShowsTheCurrentDateInTrayPillAndGadget()
    {
        TestSupport.Reset();
        var app = TestSupport.StartApp();
        DateTime yesterday = DateTime.Now.AddDays(-1);
        var trayIcon = TestSupport.Field<NotifyIcon>(app, "trayIcon");
        var pill = TestSupport.Field<TrayBannerForm>(app, "trayBannerForm");
        var gadget = TestSupport.Field<GadgetForm>(app, "gadgetForm");
        // The tray text, the pill and the gadget's two cached dates are all set back one day by
        // hand. After that, only RefreshAllDates can bring the three displays back to today.
        trayIcon.Text = TrayText(yesterday);
        pill.RefreshDate(yesterday);
        TestSupport.SetField(gadget, "currentAdDate", yesterday);
        TestSupport.SetField(gadget, "currentBsDate", NepaliCalendar.AdToBs(yesterday));

        TestSupport.Call(app, "RefreshAllDates");

        BsDate today = NepaliCalendar.AdToBs(DateTime.Now);
        string dayNe = NepaliCalendar.ToNepaliDigits(today.Day);
        Assert.Equal(TrayText(DateTime.Now), trayIcon.Text);
        Assert.StartsWith(dayNe + " " + NepaliCalendar.MonthNamesNe[today.Month - 1], TestSupport.Field<Label>(pill, "lblDateText").Text);
        // DayNamesNe is indexed by (int)DayOfWeek, so Sunday is index 0. The AD line uses the
        // current culture's long day and month names.
        Assert.Equal($"{dayNe} गते, {NepaliCalendar.DayNamesNe[(int)today.DayOfWeek]}", TestSupport.Field<Label>(gadget, "lblBsFullDate").Text);
        Assert.Equal(DateTime.Now.ToString("dddd, dd MMMM yyyy"), TestSupport.Field<Label>(gadget, "lblAdDate").Text);
        TestSupport.Close(app);
    }

    [Fact]
    public void StartupSyncRefreshesThePillWhileItOrTheGadgetIsHidden()
    {
        TestSupport.Reset();
        using (StubServer.Start())
        {
            // The loop runs once with the pill shown and once with it hidden. In both runs the
            // gadget never creates its handle, which shows that the sync's refresh reaches the
            // pill without the gadget or a visible pill.
            foreach (bool showPill in new[] { true, false })
            {
                new AppSettings { ShowTrayBanner = showPill }.Save();
                // No message is pumped before the pill is put on yesterday, so only the sync's callback can put it back.
                var app = new Program.PatroAppContext(false);
                var pill = TestSupport.Field<TrayBannerForm>(app, "trayBannerForm");
                var label = TestSupport.Field<Label>(pill, "lblDateText");
                pill.RefreshDate(DateTime.Now.AddDays(-1));
                BsDate today = NepaliCalendar.AdToBs(DateTime.Now);
                TestSupport.WaitFor(() => label.Text.StartsWith(NepaliCalendar.ToNepaliDigits(today.Day) + " " + NepaliCalendar.MonthNamesNe[today.Month - 1]));
                Assert.False(TestSupport.Field<GadgetForm>(app, "gadgetForm").IsHandleCreated);
                Assert.Equal(showPill, pill.Visible);
                TestSupport.Close(app);
            }
        }
    }

    [Fact]
    public void SettingsRoundTripAndAnOldConfigDropsThePillSpot()
    {
        TestSupport.Reset();
        // A first Load with nothing saved already writes the Run value ending in /delay_startup.
        AppSettings.Load(); // first run
        Assert.EndsWith("/delay_startup", TestSupport.RegistryValues(TestSupport.RunKey)["SajiloPatro"]);

        new AppSettings { TrayBannerMode = "FullStrip", WorkweekMode = "6day", PillCustomX = 40, PillCustomY = 50, OptionsLanguage = "ne", Opacity = 0.8 }.Save();
        AppSettings loaded = AppSettings.Load();
        Assert.Equal(("FullStrip", "6day", 40, 50, "ne", 0.8), (loaded.TrayBannerMode, loaded.WorkweekMode, loaded.PillCustomX, loaded.PillCustomY, loaded.OptionsLanguage, loaded.Opacity));

        // An older config holds only these four lines. Loading it drops the saved spot to -1, -1,
        // unlocks the pill, moves LastSeenVersion up to 2.6.0 and writes the -1 back to the file.
        File.WriteAllLines(TestSupport.ConfigFile, new[] { "PillCustomX=40", "PillCustomY=50", "PillIsLocked=True", "LastSeenVersion=2.5.0" });
        loaded = AppSettings.Load();
        Assert.Equal((-1, -1, false, "2.6.0"), (loaded.PillCustomX, loaded.PillCustomY, loaded.PillIsLocked, loaded.LastSeenVersion));
        Assert.Contains("PillCustomX=-1", File.ReadAllText(TestSupport.ConfigFile));
    }
}
