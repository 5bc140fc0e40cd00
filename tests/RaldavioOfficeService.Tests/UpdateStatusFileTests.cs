/*
 * Tests how update status and last-update files are built and kept. The night list is trimmed and
 * deduplicated, a notice appears once deferrals reach a threshold, recorded nights persist across
 * status changes until they are cleared, and only recognised reasons and results are written.
 */
using Xunit;

namespace Raldavio.Office.Service.Tests;

public class UpdateStatusFileTests
{
    [Fact]
    public void KeepsTheFourteenLatestDistinctNights()
    {
        // Fifteen dates, a repeat of the 15th and an unparseable entry are given. With the 16th
        // added, the expected list is the 3rd through the 16th, so the repeat and "bad" are
        // dropped and the oldest two fall off.
        var recorded = Enumerable.Range(1, 15).Select(day => $"2025-01-{day:00}").Append("2025-01-15").Append("bad");

        var nights = UpdateStatusFile.AddNight(recorded, new DateTime(2025, 1, 16));

        Assert.Equal(Enumerable.Range(3, 14).Select(day => $"2025-01-{day:00}"), nights);
    }

    [Theory]
    [InlineData(3, null)]
    [InlineData(4, "close-office-apps")]
    public void TheNoticeStartsAtTheThresholdNight(int nights, string? notice)
    {
        // Three nights give no notice and four give "close-office-apps", so the notice begins at
        // four nights.
        var status = UpdateStatusFile.Build("blocked", "1.2.3", null, Enumerable.Range(1, nights).Select(day => $"2025-01-{day:00}"), DateTimeOffset.UtcNow);

        Assert.Equal(nights, (int)status["deferredNights"]!);
        Assert.Equal(notice, (string?)status["notice"]);
    }

    [Fact]
    public void NightsSurviveATransitionUntilReset()
    {
        UpdateStatusFile.RecordDeferredNight("1.2.3");
        UpdateStatusFile.Set("waiting", "1.2.3");
        Assert.Equal(1, UpdateStatusFile.DeferredNights());

        // The count is cleared only when keepNights is false; the plain Set above kept the night
        // recorded before it.
        UpdateStatusFile.Set("staged", "1.2.4", keepNights: false);
        Assert.Equal(0, UpdateStatusFile.DeferredNights());
    }

    [Theory]
    [InlineData("office-apps-open", "office-apps-open")]
    [InlineData("installer-exit-7", null)]
    public void LastUpdateKeepsOnlyAKnownReason(string reason, string? kept)
    {
        Assert.Equal(kept, (string?)LastUpdateFile.Build("waiting", "1.2.3", DateTimeOffset.UtcNow, reason)["reason"]);
    }

    [Theory]
    [InlineData("installed", true)]
    [InlineData("swapped", false)]
    public void LastUpdateRecordsOnlyAKnownResult(string result, bool written)
    {
        // An unrecognised result such as "swapped" must leave no file under "updates".
        using var root = new TempFolder();

        LastUpdateFile.Record(root.Path, result, "1.2.3");

        Assert.Equal(written, File.Exists(Path.Combine(root.Path, "updates", LastUpdateFile.FileName)));
    }
}
