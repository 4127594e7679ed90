/*
 * The tests drive ConverterModal through its private controls, found by name. They press no
 * convert button, so setting the BS fields or the AD picker must be enough to recompute the result
 * labels. The six cached strings behind the copy buttons are read back by reflection. EnterBs sets
 * the month through SelectedIndex, so month 7 becomes index 6.
 */
using System;
using System.Windows.Forms;
using EvriNix.Desktop.Patro;
using Xunit;

public class ConverterTests
{
    private static void EnterBs(ConverterModal converter, int year, int month, int day)
    {
        TestSupport.Field<NumericUpDown>(converter, "numBsYear").Value = year;
        TestSupport.Field<ComboBox>(converter, "cbBsMonth").SelectedIndex = month - 1;
        TestSupport.Field<NumericUpDown>(converter, "numBsDay").Value = day;
    }

    [Fact]
    public void ConvertsBothWaysWithSixCopyFormatsAndAge()
    {
        var converter = new ConverterModal();
        string Text(string label) => TestSupport.Field<Label>(converter, label).Text;
        EnterBs(converter, 2083, 7, 18);
        Assert.Equal("Wednesday, 04 November 2026", Text("lblResultPrimary"));
        Assert.Equal("नेपाली: १८ कार्तिक २०८३, बुधबार", Text("lblResultSecondary"));

        // In order, the six fields hold: the BS date in Devanagari words, BS in Devanagari digits,
        // BS in Latin digits, the ISO AD date, the AD date as day/month/year, and the long English
        // AD date.
        string[] formats = { "lastDevanagariFull", "lastDevanagariNum", "lastRomanBs", "lastIso", "lastEnglishShort", "lastEnglishFull" };
        Assert.Equal(
            new[] { "१८ कार्तिक २०८३, बुधबार", "२०८३-०७-१८", "2083-07-18", "2026-11-04", "04/11/2026", "Wednesday, November 4, 2026" },
            Array.ConvertAll(formats, f => TestSupport.Field<string>(converter, f)));
        var copyIso = TestSupport.Field<Button>(converter, "btnCopyIso");
        Assert.Equal("📋 2026-11-04", copyIso.Text);
        // Raising OnClick by reflection clicks the button without showing the form. The ISO text
        // lands on the system clipboard, and the toast repeats it.
        TestSupport.Raise(copyIso, "OnClick");
        Assert.Equal("✓ प्रतिलिपि गरियो: 2026-11-04", Text("lblToast"));
        Assert.Equal("2026-11-04", Clipboard.GetText());

        TestSupport.Field<RadioButton>(converter, "rbAdToBs").Checked = true;
        var picker = TestSupport.Field<DateTimePicker>(converter, "dtpAdInput");
        picker.Value = new DateTime(2026, 12, 14);
        Assert.Equal("२८ मंसिर २०८३, सोमबार", Text("lblResultPrimary"));
        Assert.Equal("अंग्रेजी: Monday, 14 December 2026", Text("lblResultSecondary"));

        // A date exactly 30 years back gives 30 years, 0 months and 0 days. A date two days ahead
        // gives the future-date message instead of an age.
        picker.Value = DateTime.Now.Date.AddYears(-30);
        Assert.Equal("३० वर्ष, ० महिना, ० दिन (30 Years, 0 Months, 0 Days)", Text("lblAgeResult"));
        picker.Value = DateTime.Now.AddDays(2);
        Assert.Equal("यो मिति भविष्यको हो (Future Date)", Text("lblAgeResult"));
        converter.Dispose();
    }

    [Fact]
    public void ImpossibleBsDayShowsTheErrorText()
    {
        var converter = new ConverterModal();
        // Day 32 of a 30-day month does not throw out of the form. The primary label shows a fixed
        // error text, and the secondary label carries the calendar's own exception message.
        EnterBs(converter, 2083, 7, 32);
        Assert.Equal("त्रुटि: अवैध मिति!", TestSupport.Field<Label>(converter, "lblResultPrimary").Text);
        Assert.Contains("Kartik 2083 has 30 days, not 32", TestSupport.Field<Label>(converter, "lblResultSecondary").Text);
        converter.Dispose();
    }
}
