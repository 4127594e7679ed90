/*
 * The tests open MainWindowForm through the tray menu, a hotkey message, the pill and direct
 * SwitchTab calls, then check which of tabs 0 to 3 is selected. The window hosts the gadget and
 * converter forms on its pages. Closing the window only hides it, and switching to a page shows
 * its hosted form again. The update test runs against the sync stub server and polls the result
 * label, which fills in later.
 */
using System;
using System.Windows.Forms;
using EvriNix.Desktop.Common;
using EvriNix.Desktop.Patro;
using Xunit;

public class MainWindowTests
{
    [Fact]
    public void TrayMenuHotkeyAndPillOpenTheMainWindowOnTheirTabs()
    {
        TestSupport.Reset();
        var app = TestSupport.StartApp();
        var menu = TestSupport.Field<ContextMenuStrip>(app, "trayMenu");
        var mainWindow = TestSupport.Field<MainWindowForm>(app, "mainWindowForm");
        var tabs = TestSupport.Field<TabControl>(mainWindow, "tabs");
        // Fails with the actually selected index in its message.
        void AssertOpenOn(int tab) => Assert.True(mainWindow.Visible && tabs.SelectedIndex == tab, "tab " + tabs.SelectedIndex);

        string[] items = { "Open SajiloPatro", "Daily Panchanga", "Date Converter", "App Settings & Sync" };
        for (int tab = 0; tab < items.Length; tab++)
        {
            // Hiding before each click shows that the item opens the window, not merely that the
            // window stayed open.
            mainWindow.Hide();
            TestSupport.Item(menu.Items, items[tab]).PerformClick();
            AssertOpenOn(tab);
            if (tab == 1)
                Assert.Equal(NepaliCalendar.FormatBsNe(NepaliCalendar.AdToBs(DateTime.Now)), TestSupport.Field<Label>(mainWindow, "lblPanchangaBs").Text);
        }

        mainWindow.Hide();
        object hotkeyWindow = TestSupport.Field<object>(app, "hotkeyWindow");
        var handle = ((NativeWindow)hotkeyWindow).Handle;
        // 0x0312 is the Windows WM_HOTKEY message. WndProc is protected, so it is invoked by
        // reflection with a message built for the hotkey window's own handle, and it must open the
        // converter tab.
        var message = Message.Create(handle, 0x0312, (IntPtr)9002, IntPtr.Zero);
        hotkeyWindow.GetType().GetMethod("WndProc", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
            .Invoke(hotkeyWindow, new object[] { message });
        AssertOpenOn(2);

        var pill = TestSupport.Field<TrayBannerForm>(app, "trayBannerForm");
        var pillLabel = TestSupport.Field<Label>(pill, "lblDateText");
        // A single click on the pill label toggles the window. It hides the window left open by
        // the hotkey, and a second click shows it again.
        TestSupport.Raise(pillLabel, "OnClick");
        Assert.False(mainWindow.Visible);
        TestSupport.Raise(pillLabel, "OnClick");
        Assert.True(mainWindow.Visible);
        mainWindow.SwitchTab(0);
        // A double-click opens the converter tab whatever tab was showing, and the pill's settings
        // item opens tab 3.
        TestSupport.Raise(pillLabel, "OnDoubleClick");
        AssertOpenOn(2);
        TestSupport.Item(pill.ContextMenuStrip.Items, "App Settings & Uninstall").PerformClick();
        AssertOpenOn(3);
        TestSupport.Close(app);
    }

    [Fact]
    public void ClosingHidesAndShowingAPageShowsItsHostedFormAgain()
    {
        var mainWindow = new MainWindowForm(new AppSettings(), () => { });
        mainWindow.Show();
        // Close is turned into a hide, and the form is not disposed, so ToggleShow can show the
        // same instance again.
        mainWindow.Close();
        Assert.False(mainWindow.Visible || mainWindow.IsDisposed);
        mainWindow.ToggleShow();
        Assert.True(mainWindow.Visible);

        var gadget = TestSupport.Field<GadgetForm>(mainWindow, "calendarGadget");
        mainWindow.SwitchTab(0);
        // The gadget's close button hides only the hosted gadget. Each hidden form reappears when
        // its tab is switched to again.
        TestSupport.Field<Button>(gadget, "btnClose").PerformClick();
        Assert.False(gadget.Visible);
        var converter = TestSupport.Field<ConverterModal>(mainWindow, "converter");
        converter.Hide();
        mainWindow.SwitchTab(2);
        Assert.True(converter.Visible);
        mainWindow.SwitchTab(0);
        Assert.True(gadget.Visible);
        mainWindow.Dispose();
    }

    [Fact]
    public void CalendarTabShowsAHolidayRegisteredAfterTheWindowWasBuilt()
    {
        TestSupport.Reset();
        var mainWindow = new MainWindowForm(new AppSettings(), () => { });
        mainWindow.Show();
        BsDate today = NepaliCalendar.AdToBs(DateTime.Now);
        // The holiday is registered after the calendar page was built. Leaving that tab and coming
        // back makes the page reread the holiday list.
        NepaliCalendar.RegisterDynamicHoliday(today.Month, today.Day, "परीक्षण बिदा");
        mainWindow.SwitchTab(1);
        mainWindow.SwitchTab(0);
        var gadget = TestSupport.Field<GadgetForm>(mainWindow, "calendarGadget");
        Assert.Equal("परीक्षण बिदा", TestSupport.Field<Label>(gadget, "lblHolidayBanner").Text);
        mainWindow.Dispose();
        NepaliCalendar.ClearDynamicHolidays();
    }

    [Fact]
    public void SettingsAndSyncTabChecksForAnUpdateAndReportsADownloadFailure()
    {
        TestSupport.Reset();
        var mainWindow = new MainWindowForm(new AppSettings(), () => { });
        // SwitchTab is called before Show, so tab 3 is the first page the window shows.
        mainWindow.SwitchTab(3);
        mainWindow.Show();
        var result = TestSupport.Field<Label>(mainWindow, "lblUpdateResult");
        var download = TestSupport.Field<Button>(mainWindow, "btnDownloadUpdate");
        // The stub reports 2.7.0 as the latest version, with notes that the result label must
        // repeat. The check must finish while the stub is running, and the download click
        // afterwards must end in the failure text.
        using (StubServer.Start("--latest", "2.7.0", "--notes", "नयाँ-सुविधा"))
        {
            TestSupport.Field<Button>(mainWindow, "btnCheckUpdate").PerformClick();
            TestSupport.WaitFor(() => result.Text.Length > 0);
        }
        Assert.StartsWith("A new version of SajiloPatro (2.7.0) is available!", result.Text);
        Assert.Contains("नयाँ-सुविधा", result.Text);
        Assert.True(download.Visible);

        download.PerformClick();
        TestSupport.WaitFor(() => result.Text.StartsWith("Failed to download update: "));
        mainWindow.Dispose();
    }
}
