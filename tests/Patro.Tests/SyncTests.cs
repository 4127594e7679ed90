using System;
using System.IO;
using System.Threading;
using EvriNix.Desktop.Common;
using EvriNix.Desktop.Patro;
using Xunit;

public class SyncTests
{
    /// <summary>
    /// The callback stores its values before calling Set, and result is read only after Wait
    /// returns true, so the caller sees the callback's values; a callback that never arrives fails
    /// the assertion.
    /// </summary>
    private static (bool hasUpdate, string latest, string notes, string url) CheckForUpdate()
    {
        var done = new ManualResetEventSlim();
        (bool, string, string, string) result = default;
        HolidaySyncService.CheckForUpdateManual((hasUpdate, latest, notes, url) => { result = (hasUpdate, latest, notes, url); done.Set(); });
        Assert.True(done.Wait(30000));
        return result;
    }

    [Fact]
    public void SyncRegistersGazettedHolidaysCachesTheAnswerAndCallsBack()
    {
        TestSupport.Reset();
        // A holiday registered before syncing lets the last assertion show that sync replaces the
        // whole set instead of merging into it.
        NepaliCalendar.RegisterDynamicHoliday(12, 1, "पुरानो");
        var synced = new ManualResetEventSlim();
        using (StubServer.Start())
        {
            HolidaySyncService.InitializeAndSyncAsync(synced.Set);
            Assert.True(synced.Wait(30000));
        }

        Assert.Equal("नयाँ वर्ष (सार्वजनिक बिदा)", NepaliCalendar.GetHoliday(1, 1));
        Assert.Equal("माघे संक्रान्ति बिदा", NepaliCalendar.GetHoliday(10, 1));
        Assert.Null(NepaliCalendar.GetHoliday(10, 16)); // not gazetted
        Assert.Null(NepaliCalendar.GetHoliday(8, 3));   // skipped by the client
        Assert.Null(NepaliCalendar.GetHoliday(12, 1));  // replaced, not merged
        Assert.Contains("\"status\": \"success\"", File.ReadAllText(TestSupport.CacheFile));
    }

    [Fact]
    public void CachedAnswerIsUsedWhenTheServerIsDown()
    {
        TestSupport.Reset();
        using (StubServer.Start("--latest", "2.7.0"))
            CheckForUpdate();
        NepaliCalendar.ClearDynamicHolidays();

        var (hasUpdate, latest, _, _) = CheckForUpdate();
        Assert.Equal("गणतन्त्र दिवस (सार्वजनिक बिदा)", NepaliCalendar.GetHoliday(2, 15));
        Assert.True(hasUpdate);
        Assert.Equal("2.7.0", latest);
    }

    [Fact]
    public void UpdateIsReportedOnlyWhenTheServersVersionIsNewer()
    {
        TestSupport.Reset();
        using (StubServer.Start("--latest", "2.7.0", "--notes", "नयाँ-सुविधा"))
        {
            var (hasUpdate, latest, notes, url) = CheckForUpdate();
            Assert.True(hasUpdate);
            Assert.Equal(("2.7.0", "नयाँ-सुविधा"), (latest, notes));
            Assert.Equal("https://patro-updates.example/downloads/Setup-v2.7.0.exe", url);
        }
        using (StubServer.Start())
        {
            var (hasUpdate, latest, _, _) = CheckForUpdate();
            Assert.False(hasUpdate);
            Assert.Equal("2.6.0", latest);
        }
    }

    [Fact]
    public void DownloadRefusesALinkOutsideTheDownloadPrefixAndReportsAnUnreachableHost()
    {
        // DownloadUrl is changed through reflection and restored in finally, so later tests see
        // the original link.
        var property = typeof(HolidaySyncService).GetProperty("DownloadUrl");
        string original = HolidaySyncService.DownloadUrl;
        try
        {
            property.SetValue(null, "https://elsewhere.example/downloads/SajiloPatro-Setup.exe");
            Assert.Equal((false, "अमान्य डाउनलोड लिंक।"), Download());

            property.SetValue(null, "https://patro-updates.example/downloads/SajiloPatro-Setup-v2.7.0.exe");
            var (success, message) = Download();
            Assert.False(success);
            Assert.NotEqual("अमान्य डाउनलोड लिंक।", message);
        }
        finally
        {
            property.SetValue(null, original);
        }
    }

    /// <summary>
    /// Same blocking pattern as CheckForUpdate, for the download callback.
    /// </summary>
    private static (bool, string) Download()
    {
        var done = new ManualResetEventSlim();
        (bool, string) result = default;
        HolidaySyncService.DownloadAndExecuteUpdate((success, message) => { result = (success, message); done.Set(); });
        Assert.True(done.Wait(30000));
        return result;
    }
}
