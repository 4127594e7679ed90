/*
 * The tests build GadgetForm with default settings and empty callbacks, or start the full app to
 * reach it, and read its labels and buttons by name. Holidays go into NepaliCalendar's static list
 * and are cleared again before the test ends. Expected texts follow the real current day, except
 * in the month grid test, which steps back to one fixed month.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using EvriNix.Desktop.Common;
using EvriNix.Desktop.Patro;
using Xunit;

public class GadgetTests
{
    /// <summary>
    /// This is the grid's red for holidays and Saturdays. The pill tests use a different red.
    /// </summary>
    private static readonly Color Red = Color.FromArgb(239, 68, 68);

    [Fact]
    public void TodayCardShowsTodaysDateTithiRituAndHoliday()
    {
        TestSupport.Reset();
        DateTime now = DateTime.Now;
        BsDate today = NepaliCalendar.AdToBs(now);
        // The holiday is registered before the gadget is built, and the banner already shows it
        // with no refresh call. After the list is cleared, RefreshHolidayDisplay has to be called
        // to reread it.
        NepaliCalendar.RegisterDynamicHoliday(today.Month, today.Day, "परीक्षण बिदा");
        var gadget = new GadgetForm(new AppSettings(), () => { }, () => { });
        string Text(string label) => TestSupport.Field<Label>(gadget, label).Text;

        NepaliCalendar.GetTithiInfo(now, out string tithi, out string paksha);
        Assert.Equal($"{NepaliCalendar.ToNepaliDigits(today.Day)} गते, {NepaliCalendar.DayNamesNe[(int)today.DayOfWeek]}", Text("lblBsFullDate"));
        Assert.Equal(now.ToString("dddd, dd MMMM yyyy"), Text("lblAdDate"));
        Assert.Equal(NepaliCalendar.ToNepaliDigits(today.Day), Text("lblDayBig"));
        Assert.Equal($"{NepaliCalendar.MonthNamesNe[today.Month - 1]} {NepaliCalendar.ToNepaliDigits(today.Year)}", Text("lblMonthYear"));
        Assert.Equal($"तिथी: {tithi} {paksha}", Text("lblTithi"));
        Assert.StartsWith(NepaliCalendar.GetRituNe(today.Month) + " | ", Text("lblRituAndSun"));
        Assert.Equal("परीक्षण बिदा", Text("lblHolidayBanner"));

        NepaliCalendar.ClearDynamicHolidays();
        gadget.RefreshHolidayDisplay();
        Assert.Equal("आज कुनै सार्वजनिक बिदा छैन", Text("lblHolidayBanner"));
        gadget.Dispose();
    }

    [Fact]
    public void MonthGridLaysOutAKnownMonthAndStepsAcrossTheYear()
    {
        TestSupport.Reset();
        NepaliCalendar.RegisterDynamicHoliday(1, 1, "नयाँ वर्ष");
        var gadget = new GadgetForm(new AppSettings(), () => { }, () => { });
        var grid = TestSupport.Field<TableLayoutPanel>(gadget, "gridCalendar");
        var nav = TestSupport.Field<Label>(gadget, "lblMonthNav");
        void Press(string button, int times)
        {
            for (int i = 0; i < times; i++) TestSupport.Raise(TestSupport.Field<Button>(gadget, button), "OnClick");
        }
        // Finds a day label by its Nepali digits, skipping row 0, which holds the weekday headers.
        // Single fails if a day number appears twice.
        Label Cell(int day) => grid.Controls.OfType<Label>().Single(l => l.Text == NepaliCalendar.ToNepaliDigits(day) && grid.GetRow(l) > 0);

        // Opening the month grid grows the form to 640 pixels in height. Toggling again shrinks it
        // back to 410.
        Press("btnToggleCalendar", 1);
        Assert.Equal(640, gadget.Height);

        // Back to Baisakh 2083: 31 days from Tuesday 2026-04-14.
        BsDate today = NepaliCalendar.AdToBs(DateTime.Now);
        // Counts the presses needed to reach Baisakh 2083. For example, if today is month 8 of
        // 2083, the count is 0 * 12 + 8 - 1 = 7 presses.
        int monthsBack = (today.Year - 2083) * 12 + today.Month - 1;
        Press("btnPrevMonth", monthsBack);
        Assert.Equal("बैशाख २०८३", nav.Text);
        // Seven weekday headers plus 31 day labels, with no filler cells.
        Assert.Equal(7 + 31, grid.Controls.Count);
        // The month starts on a Tuesday, so with Sunday in column 0, day 1 sits in column 2 of row
        // 1. Day 5 is a Saturday and shows red. Day 6 is a Sunday and stays white, so the gadget
        // does not colour Sundays.
        Assert.Equal((2, 1), (grid.GetColumn(Cell(1)), grid.GetRow(Cell(1))));
        Assert.Equal(Red, Cell(1).ForeColor);  // holiday
        Assert.Equal(Red, Cell(5).ForeColor);  // Saturday
        Assert.Equal(Color.White, Cell(6).ForeColor);

        // Moving to another month disposes the old day labels instead of reusing them.
        Label oldCell = Cell(1);
        Press("btnPrevMonth", 1);
        Assert.Equal("चैत २०८२", nav.Text);
        Assert.True(oldCell.IsDisposed);
        // Pressing 1 + monthsBack times returns to the current month, where today's cell has the
        // amber background.
        Press("btnNextMonth", 1 + monthsBack);
        Assert.Equal(Color.FromArgb(245, 158, 11), Cell(today.Day).BackColor);

        Press("btnToggleCalendar", 1);
        Assert.Equal(410, gadget.Height);
        NepaliCalendar.ClearDynamicHolidays();
        gadget.Dispose();
    }

    [Fact]
    public void SettingsDialogSaveAppliesPillModeAndPinAtOnce()
    {
        TestSupport.Reset();
        new AppSettings { TrayBannerMode = "FullStrip" }.Save();
        var app = TestSupport.StartApp();
        var gadget = TestSupport.Field<GadgetForm>(app, "gadgetForm");
        var pillLabel = TestSupport.Field<Label>(TestSupport.Field<TrayBannerForm>(app, "trayBannerForm"), "lblDateText");
        Assert.Contains(" | ", pillLabel.Text);

        // The test asserts the saved result right after OpenSettingsDialog returns, so the dialog
        // has to be filled while it is open. A WinForms timer on the same message loop does this:
        // it finds the dialog by title, picks index 2, ticks the pin box and presses Save. It
        // stops itself first, so it acts only once.
        var timer = new Timer { Interval = 100 };
        timer.Tick += (s, e) =>
        {
            Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "सजिलो पात्रो सेटिङ्स (Settings)");
            if (dialog == null) return;
            timer.Stop();
            dialog.Controls.OfType<ComboBox>().Single().SelectedIndex = 2;
            dialog.Controls.OfType<CheckBox>().Single(c => c.Text.Contains("Pin to Wallpaper")).Checked = true;
            dialog.Controls.OfType<Button>().Single(b => b.Text.Contains("Save")).PerformClick();
        };
        timer.Start();
        gadget.OpenSettingsDialog();

        AppSettings saved = AppSettings.Load();
        // Index 2 saves MinimalBadge. The pill drops its " | " separators, and the pin button
        // turns amber without a restart.
        Assert.Equal(("MinimalBadge", true), (saved.TrayBannerMode, saved.PinToWallpaper));
        Assert.DoesNotContain(" | ", pillLabel.Text);
        Assert.Equal(Color.FromArgb(245, 158, 11), TestSupport.Field<Button>(gadget, "btnPin").ForeColor);
        TestSupport.Close(app);
    }
}
