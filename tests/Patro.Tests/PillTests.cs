/*
 * The tests build TrayBannerForm on its own with default settings and empty callbacks. They click
 * its context menu by caption, then check the label's text and colour, the pill's width and its
 * position. NewPill calls TestSupport.Reset first. Monday fixes a known BS date to compare text
 * against.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using EvriNix.Desktop.Common;
using EvriNix.Desktop.Patro;
using Xunit;

public class PillTests
{
    private static readonly DateTime Monday = new DateTime(2026, 12, 14); // २८ मंसिर २०८३, पञ्चमी शुक्ल पक्ष
    private static readonly Color Red = Color.FromArgb(200, 16, 46);

    private static TrayBannerForm NewPill(AppSettings settings)
    {
        TestSupport.Reset();
        return new TrayBannerForm(settings, () => { }, () => { }, () => { }, () => { });
    }

    /// <summary>
    /// Walks one submenu level: finds the top item by its caption, then the item in its dropdown.
    /// </summary>
    private static void Click(TrayBannerForm pill, string menu, string item) =>
        TestSupport.Item(TestSupport.Item(pill.ContextMenuStrip.Items, menu).DropDownItems, item).PerformClick();

    [Fact]
    public void TextFollowsTheModeAndTheDisplayElementsAndWidthFitsIt()
    {
        var settings = new AppSettings();
        var pill = NewPill(settings);
        pill.Show();
        var label = TestSupport.Field<Label>(pill, "lblDateText");
        pill.RefreshDate(Monday);
        Assert.Equal("२८ मंसिर, सोमबार", label.Text);

        // Each Display Elements item toggles on every click. Tithi adds the paksha in brackets to
        // the default day, month and weekday text.
        Click(pill, "Display Elements", "Tithi");
        Assert.Equal("२८ मंसिर, सोमबार (शुक्ल पक्ष)", label.Text);
        Click(pill, "Widget Display Mode", "Full Strip");
        // Full Strip joins the date with year, the weekday, the tithi and the holiday state with "
        // | ". A mode change is saved to disk straight away.
        Assert.Equal("२८ मंसिर २०८३ | सोमबार | पञ्चमी शुक्ल पक्ष | बिदा छैन", label.Text);
        Click(pill, "Widget Display Mode", "Minimal Date");
        Click(pill, "Display Elements", "Day of Week");
        Assert.Equal("२८ मंसिर", label.Text);
        Assert.Equal("MinimalBadge", AppSettings.Load().TrayBannerMode);

        Assert.True(TestSupport.Field<PictureBox>(pill, "picNepalFlag").Visible);
        Click(pill, "Display Elements", "Nepal Flag");
        Assert.False(TestSupport.Field<PictureBox>(pill, "picNepalFlag").Visible);
        // With the flag hidden, the label moves to x = 10. The width becomes 10 + text width + 14,
        // but never less than 110: for example, a text 60 pixels wide gives 84, so the width is
        // 110.
        Assert.Equal(10, label.Left);
        Assert.Equal(Math.Max(110, 10 + TextRenderer.MeasureText(label.Text, label.Font).Width + 14), pill.Width);
        pill.Dispose();
    }

    [Fact]
    public void SaturdayHolidaysAndSundayInTheFiveDayWeekAreRed()
    {
        var pill = NewPill(new AppSettings());
        var label = TestSupport.Field<Label>(pill, "lblDateText");
        pill.RefreshDate(Monday);
        Assert.NotEqual(Red, label.ForeColor);
        // Five days after Monday is Saturday, which turns red and gets the holiday mark. Six days
        // after is Sunday, which is red only in the default five-day week and turns back once the
        // 6-Day Week is chosen.
        pill.RefreshDate(Monday.AddDays(5));
        Assert.Equal((Red, "४ पुष, शनिबार (बिदा)"), (label.ForeColor, label.Text));
        pill.RefreshDate(Monday.AddDays(6));
        Assert.Equal(Red, label.ForeColor);
        Click(pill, "Workweek", "6-Day Week");
        Assert.NotEqual(Red, label.ForeColor);

        // A dynamic holiday on Monday's own BS month and day turns that weekday red.
        NepaliCalendar.RegisterDynamicHoliday(8, 28, "बिदा");
        pill.RefreshDate(Monday);
        Assert.Equal(Red, label.ForeColor);
        NepaliCalendar.ClearDynamicHolidays();
    }

    [Fact]
    public void MenuLocksAndResetsTheSpotAndASpotOffEveryScreenIsDropped()
    {
        var settings = new AppSettings();
        var pill = NewPill(settings);
        TestSupport.Item(pill.ContextMenuStrip.Items, "Lock Pill Position").PerformClick();
        Assert.True(AppSettings.Load().PillIsLocked);

        // Even with the pill locked, PositionAboveTaskbar puts it exactly on the saved spot.
        settings.PillCustomX = 100;
        settings.PillCustomY = 120;
        pill.PositionAboveTaskbar();
        Assert.Equal(new Point(100, 120), pill.Location);

        TestSupport.Item(pill.ContextMenuStrip.Items, "Reset to Taskbar").PerformClick();
        Rectangle area = Screen.PrimaryScreen.WorkingArea;
        // Reset places the pill 10 pixels from the right edge and 6 pixels above the bottom of the
        // working area, and clears the saved spot to -1.
        Assert.Equal(new Point(area.Right - pill.Width - 10, area.Bottom - pill.Height - 6), pill.Location);
        Assert.Equal((-1, -1), (settings.PillCustomX, settings.PillCustomY));

        // A spot 500 pixels past the working area's right edge is on no screen. The pill falls
        // back to the right edge, and the dropped spot is saved as -1.
        settings.PillCustomX = area.Right + 500;
        settings.PillCustomY = 100;
        pill.PositionAboveTaskbar();
        Assert.Equal(area.Right - pill.Width - 10, pill.Left);
        Assert.Equal(-1, AppSettings.Load().PillCustomX);
    }
}
