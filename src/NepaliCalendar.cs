using System;
using System.Collections.Generic;

namespace EvriNix.Desktop.Common
{
    /// <summary>A Bikram Sambat date: month 1 is Baisakh, with the weekday of the same AD day.</summary>
    public struct BsDate
    {
        /// <summary>
        /// No checks are made. The default value has Year, Month and Day 0, and FormatBsNe throws
        /// on Month 0.
        /// </summary>
        public int Year { get; }
        public int Month { get; }
        public int Day { get; }
        public DayOfWeek DayOfWeek { get; }

        public BsDate(int year, int month, int day, DayOfWeek dayOfWeek)
        {
            Year = year;
            Month = month;
            Day = day;
            DayOfWeek = dayOfWeek;
        }
    }

    /// <summary>
    /// Bikram Sambat calendar over BS 1975-2100 from a table of month lengths, the lunar day
    /// (tithi), the seasons and the holidays that the sync registers.
    /// </summary>
    public static class NepaliCalendar
    {
        /// <summary>
        /// MonthDays must hold LastYear - FirstYear + 1 = 126 rows; moving either bound without the
        /// table makes GetMonthDays and AdToBs index outside it.
        /// </summary>
        public const int FirstYear = 1975;
        public const int LastYear = 2100;
        // BS 1975-01-01 (1 Baisakh 1975).
        private static readonly DateTime FirstDayAd = new DateTime(1918, 4, 13);

        // Days of Baisakh .. Chaitra for each BS year from FirstYear on.
        private static readonly int[,] MonthDays =
        {
            { 31, 31, 32, 32, 30, 31, 30, 29, 30, 29, 30, 30 }, // 1975
            { 31, 32, 31, 32, 31, 30, 30, 30, 29, 29, 30, 31 }, // 1976
            { 30, 32, 31, 32, 31, 31, 29, 30, 29, 30, 29, 31 }, // 1977
            { 31, 31, 32, 31, 31, 31, 30, 29, 30, 29, 30, 30 }, // 1978
            { 31, 31, 32, 32, 31, 30, 30, 29, 30, 29, 30, 30 }, // 1979
            { 31, 32, 31, 32, 31, 30, 30, 30, 29, 29, 30, 31 }, // 1980
            { 31, 31, 31, 32, 31, 31, 29, 30, 30, 29, 30, 30 }, // 1981
            { 31, 31, 32, 31, 31, 31, 30, 29, 30, 29, 30, 30 }, // 1982
            { 31, 31, 32, 32, 31, 30, 30, 29, 30, 29, 30, 30 }, // 1983
            { 31, 32, 31, 32, 31, 30, 30, 30, 29, 29, 30, 31 }, // 1984
            { 31, 31, 31, 32, 31, 31, 29, 30, 30, 29, 30, 30 }, // 1985
            { 31, 31, 32, 31, 31, 31, 30, 29, 30, 29, 30, 30 }, // 1986
            { 31, 32, 31, 32, 31, 30, 30, 29, 30, 29, 30, 30 }, // 1987
            { 31, 32, 31, 32, 31, 30, 30, 30, 29, 29, 30, 31 }, // 1988
            { 31, 31, 31, 32, 31, 31, 30, 29, 30, 29, 30, 30 }, // 1989
            { 31, 31, 32, 31, 31, 31, 30, 29, 30, 29, 30, 30 }, // 1990
            { 31, 32, 31, 32, 31, 30, 30, 30, 29, 29, 30, 30 }, // 1991
            { 31, 32, 31, 32, 31, 30, 30, 30, 29, 30, 29, 31 }, // 1992
            { 31, 31, 31, 32, 31, 31, 30, 29, 30, 29, 30, 30 }, // 1993
            { 31, 31, 32, 31, 31, 31, 30, 29, 30, 29, 30, 30 }, // 1994
            { 31, 32, 31, 32, 31, 30, 30, 30, 29, 29, 30, 30 }, // 1995
            { 31, 32, 31, 32, 31, 30, 30, 30, 29, 30, 29, 31 }, // 1996
            { 31, 31, 32, 31, 31, 31, 30, 29, 30, 29, 30, 30 }, // 1997
            { 31, 31, 32, 31, 31, 31, 30, 29, 30, 29, 30, 30 }, // 1998
            { 31, 32, 31, 32, 31, 30, 30, 30, 29, 29, 30, 31 }, // 1999
            { 30, 32, 31, 32, 31, 30, 30, 30, 29, 30, 29, 31 }, // 2000
            { 31, 31, 32, 31, 31, 31, 30, 29, 30, 29, 30, 30 }, // 2001
            { 31, 31, 32, 32, 31, 30, 30, 29, 30, 29, 30, 30 }, // 2002
            { 31, 32, 31, 32, 31, 30, 30, 30, 29, 29, 30, 31 }, // 2003
            { 30, 32, 31, 32, 31, 30, 30, 30, 29, 30, 29, 31 }, // 2004
            { 31, 31, 32, 31, 31, 31, 30, 29, 30, 29, 30, 30 }, // 2005
            { 31, 31, 32, 32, 31, 30, 30, 29, 30, 29, 30, 30 }, // 2006
            { 31, 32, 31, 32, 31, 30, 30, 30, 29, 29, 30, 31 }, // 2007
            { 31, 31, 31, 32, 31, 31, 29, 30, 30, 29, 29, 31 }, // 2008
            { 31, 31, 32, 31, 31, 31, 30, 29, 30, 29, 30, 30 }, // 2009
            { 31, 31, 32, 32, 31, 30, 30, 29, 30, 29, 30, 30 }, // 2010
            { 31, 32, 31, 32, 31, 30, 30, 30, 29, 29, 30, 31 }, // 2011
            { 31, 31, 31, 32, 31, 31, 29, 30, 30, 29, 30, 30 }, // 2012
            { 31, 31, 32, 31, 31, 31, 30, 29, 30, 29, 30, 30 }, // 2013
            { 31, 31, 32, 32, 31, 30, 30, 29, 30, 29, 30, 30 }, // 2014
            { 31, 32, 31, 32, 31, 30, 30, 30, 29, 29, 30, 31 }, // 2015
            { 31, 31, 31, 32, 31, 31, 29, 30, 30, 29, 30, 30 }, // 2016
            { 31, 31, 32, 31, 31, 31, 30, 29, 30, 29, 30, 30 }, // 2017
            { 31, 32, 31, 32, 31, 30, 30, 29, 30, 29, 30, 30 }, // 2018
            { 31, 32, 31, 32, 31, 30, 30, 30, 29, 30, 29, 31 }, // 2019
            { 31, 31, 31, 32, 31, 31, 30, 29, 30, 29, 30, 30 }, // 2020
            { 31, 31, 32, 31, 31, 31, 30, 29, 30, 29, 30, 30 }, // 2021
            { 31, 32, 31, 32, 31, 30, 30, 30, 29, 29, 30, 30 }, // 2022
            { 31, 32, 31, 32, 31, 30, 30, 30, 29, 30, 29, 31 }, // 2023
            { 31, 31, 31, 32, 31, 31, 30, 29, 30, 29, 30, 30 }, // 2024
            { 31, 31, 32, 31, 31, 31, 30, 29, 30, 29, 30, 30 }, // 2025
            { 31, 32, 31, 32, 31, 30, 30, 30, 29, 29, 30, 31 }, // 2026
            { 30, 32, 31, 32, 31, 30, 30, 30, 29, 30, 29, 31 }, // 2027
            { 31, 31, 32, 31, 31, 31, 30, 29, 30, 29, 30, 30 }, // 2028
            { 31, 31, 32, 31, 32, 30, 30, 29, 30, 29, 30, 30 }, // 2029
            { 31, 32, 31, 32, 31, 30, 30, 30, 29, 29, 30, 31 }, // 2030
            { 30, 32, 31, 32, 31, 30, 30, 30, 29, 30, 29, 31 }, // 2031
            { 31, 31, 32, 31, 31, 31, 30, 29, 30, 29, 30, 30 }, // 2032
            { 31, 31, 32, 32, 31, 30, 30, 29, 30, 29, 30, 30 }, // 2033
            { 31, 32, 31, 32, 31, 30, 30, 30, 29, 29, 30, 31 }, // 2034
            { 30, 32, 31, 32, 31, 31, 29, 30, 30, 29, 29, 31 }, // 2035
            { 31, 31, 32, 31, 31, 31, 30, 29, 30, 29, 30, 30 }, // 2036
            { 31, 31, 32, 32, 31, 30, 30, 29, 30, 29, 30, 30 }, // 2037
            { 31, 32, 31, 32, 31, 30, 30, 30, 29, 29, 30, 31 }, // 2038
            { 31, 31, 31, 32, 31, 31, 29, 30, 30, 29, 30, 30 }, // 2039
            { 31, 31, 32, 31, 31, 31, 30, 29, 30, 29, 30, 30 }, // 2040
            { 31, 31, 32, 32, 31, 30, 30, 29, 30, 29, 30, 30 }, // 2041
            { 31, 32, 31, 32, 31, 30, 30, 30, 29, 29, 30, 31 }, // 2042
            { 31, 31, 31, 32, 31, 31, 29, 30, 30, 29, 30, 30 }, // 2043
            { 31, 31, 32, 31, 31, 31, 30, 29, 30, 29, 30, 30 }, // 2044
            { 31, 32, 31, 32, 31, 30, 30, 29, 30, 29, 30, 30 }, // 2045
            { 31, 32, 31, 32, 31, 30, 30, 30, 29, 29, 30, 31 }, // 2046
            { 31, 31, 31, 32, 31, 31, 30, 29, 30, 29, 30, 30 }, // 2047
            { 31, 31, 32, 31, 31, 31, 30, 29, 30, 29, 30, 30 }, // 2048
            { 31, 32, 31, 32, 31, 30, 30, 30, 29, 29, 30, 30 }, // 2049
            { 31, 32, 31, 32, 31, 30, 30, 30, 29, 30, 29, 31 }, // 2050
            { 31, 31, 31, 32, 31, 31, 30, 29, 30, 29, 30, 30 }, // 2051
            { 31, 31, 32, 31, 31, 31, 30, 29, 30, 29, 30, 30 }, // 2052
            { 31, 32, 31, 32, 31, 30, 30, 30, 29, 29, 30, 30 }, // 2053
            { 31, 32, 31, 32, 31, 30, 30, 30, 29, 30, 29, 31 }, // 2054
            { 31, 31, 32, 31, 31, 31, 30, 29, 30, 29, 30, 30 }, // 2055
            { 31, 31, 32, 31, 32, 30, 30, 29, 30, 29, 30, 30 }, // 2056
            { 31, 32, 31, 32, 31, 30, 30, 30, 29, 29, 30, 31 }, // 2057
            { 30, 32, 31, 32, 31, 30, 30, 30, 29, 30, 29, 31 }, // 2058
            { 31, 31, 32, 31, 31, 31, 30, 29, 30, 29, 30, 30 }, // 2059
            { 31, 31, 32, 32, 31, 30, 30, 29, 30, 29, 30, 30 }, // 2060
            { 31, 32, 31, 32, 31, 30, 30, 30, 29, 29, 30, 31 }, // 2061
            { 30, 32, 31, 32, 31, 31, 29, 30, 29, 30, 29, 31 }, // 2062
            { 31, 31, 32, 31, 31, 31, 30, 29, 30, 29, 30, 30 }, // 2063
            { 31, 31, 32, 32, 31, 30, 30, 29, 30, 29, 30, 30 }, // 2064
            { 31, 32, 31, 32, 31, 30, 30, 30, 29, 29, 30, 31 }, // 2065
            { 31, 31, 31, 32, 31, 31, 29, 30, 30, 29, 29, 31 }, // 2066
            { 31, 31, 32, 31, 31, 31, 30, 29, 30, 29, 30, 30 }, // 2067
            { 31, 31, 32, 32, 31, 30, 30, 29, 30, 29, 30, 30 }, // 2068
            { 31, 32, 31, 32, 31, 30, 30, 30, 29, 29, 30, 31 }, // 2069
            { 31, 31, 31, 32, 31, 31, 29, 30, 30, 29, 30, 30 }, // 2070
            { 31, 31, 32, 31, 31, 31, 30, 29, 30, 29, 30, 30 }, // 2071
            { 31, 32, 31, 32, 31, 30, 30, 29, 30, 29, 30, 30 }, // 2072
            { 31, 32, 31, 32, 31, 30, 30, 30, 29, 29, 30, 31 }, // 2073
            { 31, 31, 31, 32, 31, 31, 30, 29, 30, 29, 30, 30 }, // 2074
            { 31, 31, 32, 31, 31, 31, 30, 29, 30, 29, 30, 30 }, // 2075
            { 31, 32, 31, 32, 31, 30, 30, 30, 29, 29, 30, 30 }, // 2076
            { 31, 32, 31, 32, 31, 30, 30, 30, 29, 30, 29, 31 }, // 2077
            { 31, 31, 31, 32, 31, 31, 30, 29, 30, 29, 30, 30 }, // 2078
            { 31, 31, 32, 31, 31, 31, 30, 29, 30, 29, 30, 30 }, // 2079
            { 31, 32, 31, 32, 31, 30, 30, 30, 29, 29, 30, 30 }, // 2080
            { 31, 32, 31, 32, 31, 30, 30, 30, 29, 30, 29, 31 }, // 2081
            { 31, 31, 32, 31, 31, 31, 30, 29, 30, 29, 30, 30 }, // 2082
            { 31, 31, 32, 31, 31, 31, 30, 29, 30, 29, 30, 30 }, // 2083
            { 31, 31, 32, 31, 31, 30, 30, 30, 29, 30, 30, 30 }, // 2084
            { 30, 32, 31, 32, 31, 30, 30, 30, 29, 30, 29, 31 }, // 2085
            { 31, 31, 32, 31, 31, 31, 30, 29, 30, 29, 30, 30 }, // 2086
            { 31, 31, 32, 32, 31, 30, 30, 29, 30, 29, 30, 30 }, // 2087
            { 31, 32, 31, 32, 31, 30, 30, 30, 29, 29, 30, 31 }, // 2088
            { 30, 32, 31, 32, 31, 30, 30, 30, 29, 30, 29, 31 }, // 2089
            { 31, 31, 32, 31, 31, 31, 30, 29, 30, 29, 30, 30 }, // 2090
            { 31, 31, 32, 32, 31, 30, 30, 29, 30, 29, 30, 30 }, // 2091
            { 31, 32, 31, 32, 31, 30, 30, 30, 29, 29, 30, 31 }, // 2092
            { 31, 31, 31, 32, 31, 31, 29, 30, 30, 29, 29, 31 }, // 2093
            { 31, 31, 32, 31, 31, 31, 30, 29, 30, 29, 30, 30 }, // 2094
            { 31, 31, 32, 32, 31, 30, 30, 29, 30, 29, 30, 30 }, // 2095
            { 31, 32, 31, 32, 31, 30, 30, 30, 29, 29, 30, 31 }, // 2096
            { 31, 31, 31, 32, 31, 31, 29, 30, 30, 29, 30, 30 }, // 2097
            { 31, 31, 32, 31, 31, 31, 30, 29, 30, 29, 30, 30 }, // 2098
            { 31, 31, 32, 32, 31, 30, 30, 29, 30, 29, 30, 30 }, // 2099
            { 31, 32, 31, 32, 31, 30, 30, 30, 29, 29, 30, 31 } // 2100
        };

        /// <summary>
        /// Indexed by month - 1, so month 1 (Baisakh) is element 0.
        /// </summary>
        public static readonly string[] MonthNamesNe = { "बैशाख", "जेठ", "असार", "साउन", "भदौ", "असोज", "कार्तिक", "मंसिर", "पुष", "माघ", "फागुन", "चैत" };
        public static readonly string[] MonthNamesEn = { "Baisakh", "Jestha", "Asar", "Shrawan", "Bhadra", "Asoj", "Kartik", "Mangsir", "Poush", "Magh", "Falgun", "Chaitra" };
        // Sunday first, so (int)DayOfWeek indexes it.
        public static readonly string[] DayNamesNe = { "आइतबार", "सोमबार", "मंगलबार", "बुधबार", "बिहिबार", "शुक्रबार", "शनिबार" };

        /// <summary>
        /// Only 14 names: index 15 (full moon) and 30 (new moon) are named in GetTithiInfo, and
        /// (index - 1) % 15 maps 16..29 onto the same 14, e.g. 16 → 0, the first tithi of the dark
        /// half.
        /// </summary>
        private static readonly string[] TithiNamesNe = { "प्रतिपदा", "द्वितीया", "तृतीया", "चतुर्थी", "पञ्चमी", "षष्ठी", "सप्तमी", "अष्टमी", "नवमी", "दशमी", "एकादशी", "द्वादशी", "त्रयोदशी", "चतुर्दशी" };
        private static readonly string[] RituNamesNe = { "बसन्त ऋतु", "ग्रीष्म ऋतु", "वर्षा ऋतु", "शरद ऋतु", "हेमन्त ऋतु", "शिशिर ऋतु" };

        /// <summary>
        /// Month is 1-based. Out-of-range year or month throws rather than reading another row.
        /// </summary>
        public static int GetMonthDays(int year, int month)
        {
            if (year < FirstYear || year > LastYear)
                throw new ArgumentOutOfRangeException(nameof(year), $"BS year {year} is outside {FirstYear}-{LastYear}.");
            if (month < 1 || month > 12)
                throw new ArgumentOutOfRangeException(nameof(month), $"BS month {month} is outside 1-12.");
            return MonthDays[year - FirstYear, month - 1];
        }

        /// <summary>
        /// Counts days from FirstDayAd. Example: 1 Jestha 1975 gives offset 0 + 31 (Baisakh 1975) =
        /// 31, and 13 April 1918 + 31 days = 14 May 1918. A wrong table entry shifts every later
        /// date.
        /// </summary>
        public static DateTime BsToAd(int year, int month, int day)
        {
            int monthDays = GetMonthDays(year, month);
            if (day < 1 || day > monthDays)
                throw new ArgumentOutOfRangeException(nameof(day), $"{MonthNamesEn[month - 1]} {year} has {monthDays} days, not {day}.");

            int offset = day - 1;
            for (int y = FirstYear; y < year; y++)
                for (int m = 0; m < 12; m++)
                    offset += MonthDays[y - FirstYear, m];
            for (int m = 0; m < month - 1; m++)
                offset += MonthDays[year - FirstYear, m];
            return FirstDayAd.AddDays(offset);
        }

        public static BsDate AdToBs(DateTime adDate)
        {
            // Date drops the time, so any moment of a day maps to the same BS day and the offset
            // is a whole number. A negative offset, or one past Chaitra 2100, falls through to the
            // throw.
            int offset = (int)(adDate.Date - FirstDayAd).TotalDays;
            if (offset >= 0)
            {
                for (int y = 0; y <= LastYear - FirstYear; y++)
                {
                    for (int m = 0; m < 12; m++)
                    {
                        // Example: 14 May 1918 gives offset 31; it is not below Baisakh's 31, so
                        // 31 is taken off, and 0 < 31 in Jestha gives 1 Jestha 1975.
                        if (offset < MonthDays[y, m])
                            return new BsDate(FirstYear + y, m + 1, offset + 1, adDate.DayOfWeek);
                        offset -= MonthDays[y, m];
                    }
                }
            }
            throw new ArgumentOutOfRangeException(nameof(adDate), $"AD {adDate:yyyy-MM-dd} is outside BS {FirstYear}-{LastYear}.");
        }

        public static string ToNepaliDigits(int number)
        {
            // Invariant culture keeps the digits ASCII. Only 0-9 are mapped to the consecutive
            // Devanagari digits, so a minus sign stays as it is; 2081 becomes २०८१.
            char[] digits = number.ToString(System.Globalization.CultureInfo.InvariantCulture).ToCharArray();
            for (int i = 0; i < digits.Length; i++)
            {
                if (digits[i] >= '0' && digits[i] <= '9')
                    digits[i] = (char)('०' + (digits[i] - '0'));
            }
            return new string(digits);
        }

        public static string FormatBsNe(BsDate date)
        {
            // DayNamesNe starts at Sunday, matching (int)DayOfWeek 0.
            return $"{ToNepaliDigits(date.Day)} {MonthNamesNe[date.Month - 1]} {ToNepaliDigits(date.Year)}, {DayNamesNe[(int)date.DayOfWeek]}";
        }

        // Chaitra and Baisakh are spring (बसन्त), then two months a season.
        public static string GetRituNe(int month)
        {
            // Meant for months 1-12: 12 → 0 and 1 → 0 (spring), 2 → 1, 11 → 5. Month 12 wraps to 0
            // through % 12.
            return RituNamesNe[(month % 12) / 2];
        }

        /// <summary>
        /// The lunar day in force at about sunrise in Nepal (06:00 at UTC+5:45): each 12 degrees of
        /// the Moon's lead over the Sun is one tithi, 1-15 in the bright half, 16-30 in the dark.
        /// </summary>
        public static void GetTithiInfo(DateTime adDate, out string tithi, out string paksha)
        {
            // 06:00 at UTC+5:45 is 00:15 UTC on the same date. The Kind of adDate is not used; the
            // result is read as UTC.
            DateTime sunriseUtc = adDate.Date.AddHours(6).AddMinutes(-345);
            double elongation = Normalize(MoonLongitude(sunriseUtc) - SunLongitude(sunriseUtc));
            // elongation is in [0, 360), so index is 1..30. Example: 170° → 14.2 → 15 (full moon);
            // 185° → 15.4 → 16 (first of the dark half).
            int index = (int)(elongation / 12.0) + 1; // 1..30

            if (index == 15) tithi = "पूर्णिमा";
            else if (index == 30) tithi = "औंसी";
            else tithi = TithiNamesNe[(index - 1) % 15];
            paksha = index <= 15 ? "शुक्ल पक्ष" : "कृष्ण पक्ष";
        }

        // Julian centuries since J2000.0.
        private static double Centuries(DateTime utc)
        {
            // 36525 days make one Julian century; the epoch is taken as noon UTC.
            return (utc - new DateTime(2000, 1, 1, 12, 0, 0)).TotalDays / 36525.0;
        }

        // True geocentric longitude of the Sun in degrees (low-precision series, about 0.01°).
        private static double SunLongitude(DateTime utc)
        {
            double t = Centuries(utc);
            // l0 is the mean longitude, m the mean anomaly and c the equation of centre; adding c
            // gives the true longitude.
            double l0 = 280.46646 + 36000.76983 * t;
            double m = Rad(357.52911 + 35999.05029 * t);
            double c = (1.914602 - 0.004817 * t) * Math.Sin(m) + 0.019993 * Math.Sin(2 * m) + 0.000289 * Math.Sin(3 * m);
            return Normalize(l0 + c);
        }

        // Geocentric longitude of the Moon in degrees from its main periodic terms (about 0.1°).
        private static double MoonLongitude(DateTime utc)
        {
            double t = Centuries(utc);
            // l is the mean longitude; d, m, mm and f are the mean elongation, the Sun's and the
            // Moon's mean anomalies and the argument of latitude. The Moon gains about 12.2° a day
            // on the Sun, so an error of 0.1° moves a tithi boundary by about 12 minutes. A tithi
            // that ends near 00:15 UTC can come out one off.
            double l = 218.3164477 + 481267.88123421 * t;
            double d = Rad(297.8501921 + 445267.1114034 * t);
            double m = Rad(357.5291092 + 35999.0502909 * t);
            double mm = Rad(134.9633964 + 477198.8675055 * t);
            double f = Rad(93.2720950 + 483202.0175233 * t);
            l += 6.288774 * Math.Sin(mm)
               + 1.274027 * Math.Sin(2 * d - mm)
               + 0.658314 * Math.Sin(2 * d)
               + 0.213618 * Math.Sin(2 * mm)
               - 0.185116 * Math.Sin(m)
               - 0.114332 * Math.Sin(2 * f)
               + 0.058793 * Math.Sin(2 * d - 2 * mm)
               + 0.057066 * Math.Sin(2 * d - m - mm)
               + 0.053322 * Math.Sin(2 * d + mm)
               + 0.045758 * Math.Sin(2 * d - m)
               - 0.040923 * Math.Sin(m - mm)
               - 0.034720 * Math.Sin(d)
               - 0.030383 * Math.Sin(m + mm);
            return Normalize(l);
        }

        private static double Rad(double degrees) => degrees * Math.PI / 180.0;

        private static double Normalize(double degrees)
        {
            // C# % keeps the sign of the dividend, so negatives are lifted: -30 → 330.
            degrees %= 360.0;
            return degrees < 0 ? degrees + 360.0 : degrees;
        }

        // Holidays registered by the sync (server answer or its cache), keyed by BS month and day.
        // The sync writes from a worker thread while the forms read.
        private static readonly Dictionary<int, string> DynamicHolidays = new Dictionary<int, string>();
        /// <summary>
        /// Guards every read as well as every write, since a Dictionary read during a write from
        /// another thread is not allowed.
        /// </summary>
        private static readonly object HolidayLock = new object();

        public static void RegisterDynamicHoliday(int month, int day, string title)
        {
            // Key is month * 100 + day, e.g. 6/15 → 615, unique while day is below 100. A second
            // title for the same day replaces the first. Month and day are not checked.
            lock (HolidayLock) DynamicHolidays[month * 100 + day] = title;
        }

        public static void ClearDynamicHolidays()
        {
            // Between this and the next registrations, readers see no holidays at all.
            lock (HolidayLock) DynamicHolidays.Clear();
        }

        public static string GetHoliday(int month, int day)
        {
            // Null when nothing is registered for that day.
            lock (HolidayLock) return DynamicHolidays.TryGetValue(month * 100 + day, out string title) ? title : null;
        }

        public static bool IsPublicHoliday(int month, int day)
        {
            return GetHoliday(month, day) != null;
        }
    }
}
