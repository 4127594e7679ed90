/*
 * The tests call NepaliCalendar directly, with no forms. They cover fixed conversions and Nepali
 * formatting, a day-by-day round trip over the whole supported range, the wording of its range
 * errors, tithi on known moon days, and the dynamic holiday list. The holiday test clears what it
 * registers, because that list is static and is shared with the other test classes.
 */
using System;
using EvriNix.Desktop.Common;
using Xunit;

public class CalendarTests
{
    [Fact]
    public void AnchorsConvertBothWaysAndFormatInNepali()
    {
        Assert.Equal(new DateTime(1943, 4, 14), NepaliCalendar.BsToAd(2000, 1, 1));
        Assert.Equal(new DateTime(2026, 4, 14), NepaliCalendar.BsToAd(2083, 1, 1));

        // The input carries an evening time of day. The expected BS date is still the same one the
        // converter test gets for that day at midnight.
        BsDate today = NepaliCalendar.AdToBs(new DateTime(2026, 12, 14, 18, 30, 0));
        Assert.Equal((2083, 8, 28, DayOfWeek.Monday), (today.Year, today.Month, today.Day, today.DayOfWeek));
        Assert.Equal("२८ मंसिर २०८३, सोमबार", NepaliCalendar.FormatBsNe(today));
        Assert.Equal("हेमन्त ऋतु", NepaliCalendar.GetRituNe(8));
        Assert.Equal("बसन्त ऋतु", NepaliCalendar.GetRituNe(12));
    }

    [Fact]
    public void EveryDayOfTheRangeRoundTrips()
    {
        // Walks one AD day at a time from the first day of BS 1975 to the last day of BS 2100.
        // Each day must convert back to itself and must follow the previous BS date in one of two
        // ways: as the next day of the same month, or as day 1 after the last day of the previous
        // month. Month 12 wraps to month 1 of the next year.
        DateTime ad = NepaliCalendar.BsToAd(1975, 1, 1);
        BsDate previous = NepaliCalendar.AdToBs(ad);
        Assert.Equal((1975, 1, 1), (previous.Year, previous.Month, previous.Day));
        for (ad = ad.AddDays(1); ad <= NepaliCalendar.BsToAd(2100, 12, 31); ad = ad.AddDays(1))
        {
            BsDate bs = NepaliCalendar.AdToBs(ad);
            Assert.Equal(ad, NepaliCalendar.BsToAd(bs.Year, bs.Month, bs.Day));
            bool nextDay = bs.Day == previous.Day + 1 && bs.Month == previous.Month;
            bool nextMonth = bs.Day == 1 && previous.Day == NepaliCalendar.GetMonthDays(previous.Year, previous.Month)
                && (bs.Month == previous.Month + 1 || (bs.Month == 1 && previous.Month == 12 && bs.Year == previous.Year + 1));
            Assert.True(nextDay || nextMonth, $"{previous.Year}-{previous.Month}-{previous.Day} then {bs.Year}-{bs.Month}-{bs.Day}");
            previous = bs;
        }
        // When the loop ends, ad is one day past the range, so it must throw. The second date lies
        // before the range starts.
        Assert.Throws<ArgumentOutOfRangeException>(() => NepaliCalendar.AdToBs(ad));
        Assert.Throws<ArgumentOutOfRangeException>(() => NepaliCalendar.AdToBs(new DateTime(1918, 4, 12)));
    }

    [Fact]
    public void ImpossibleDatesThrowSayingWhatIsWrong()
    {
        // The message names the month in English along with its real length. Month 13 and year
        // 2101 fail with messages that quote the bad value.
        var day = Assert.Throws<ArgumentOutOfRangeException>(() => NepaliCalendar.BsToAd(2083, 7, 32));
        Assert.Contains("Kartik 2083 has 30 days, not 32", day.Message);
        Assert.Contains("month 13", Assert.Throws<ArgumentOutOfRangeException>(() => NepaliCalendar.BsToAd(2083, 13, 1)).Message);
        Assert.Contains("2101", Assert.Throws<ArgumentOutOfRangeException>(() => NepaliCalendar.GetMonthDays(2101, 1)).Message);
    }

    [Fact]
    public void TithiIsFullMoonAndNewMoonOnKnownDays()
    {
        // Full moon 2024-01-25 17:54 UTC, new moon 2024-03-10 09:00 UTC: both after sunrise in Nepal.
        NepaliCalendar.GetTithiInfo(new DateTime(2024, 1, 25), out string tithi, out string paksha);
        Assert.Equal(("पूर्णिमा", "शुक्ल पक्ष"), (tithi, paksha));
        NepaliCalendar.GetTithiInfo(new DateTime(2024, 3, 10), out tithi, out paksha);
        Assert.Equal(("औंसी", "कृष्ण पक्ष"), (tithi, paksha));
        // The day after the new moon is the first tithi of the bright half, so the paksha changes
        // along with the tithi.
        NepaliCalendar.GetTithiInfo(new DateTime(2024, 3, 11), out tithi, out paksha);
        Assert.Equal(("प्रतिपदा", "शुक्ल पक्ष"), (tithi, paksha));
    }

    [Fact]
    public void HolidayIsRegisteredThenCleared()
    {
        // A dynamic holiday is keyed by BS month and day only, with no year, so it matches that
        // day in any year.
        NepaliCalendar.RegisterDynamicHoliday(2, 15, "गणतन्त्र दिवस");
        Assert.Equal("गणतन्त्र दिवस", NepaliCalendar.GetHoliday(2, 15));
        Assert.True(NepaliCalendar.IsPublicHoliday(2, 15));
        Assert.False(NepaliCalendar.IsPublicHoliday(2, 16));
        NepaliCalendar.ClearDynamicHolidays();
        Assert.Null(NepaliCalendar.GetHoliday(2, 15));
    }
}
