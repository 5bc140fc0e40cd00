/*
 * Tests the size rule by which CappedLog.Append sets a log aside as .old, and how FileLocks.Retry
 * backs off on a locked file. Pauses are collected into a list through the sleep parameter, so no
 * test really waits.
 */
using Xunit;

namespace Raldavio.Office.Service.Tests;

public class CappedLogTests
{
    /// <summary>
    /// rotateBytes is 10 and hardLimitBytes 100. A 50-byte log is set aside with no .sent file or
    /// when .sent says all 50 bytes went out, but not when only 10 did; 150 bytes pass the hard
    /// limit and are set aside anyway; 10 bytes is not over the rotation size. A log set aside
    /// starts over with just the new text.
    /// </summary>
    [Theory]
    [InlineData(50, null, true)]
    [InlineData(50, "50", true)]
    [InlineData(50, "10", false)]
    [InlineData(150, "10", true)]
    [InlineData(10, null, false)]
    public void SetsALogAsideOnceShippedOrPastTheHardLimit(int size, string? sent, bool setAside)
    {
        using var folder = new TempFolder();
        var log = folder["updater.log"];
        File.WriteAllText(log, new string('x', size));
        if (sent is not null) File.WriteAllText(log + ".sent", sent);

        CappedLog.Append(log, "next\n", rotateBytes: 10, hardLimitBytes: 100);

        Assert.Equal(setAside, File.Exists(log + ".old"));
        Assert.Equal(setAside ? "next\n" : new string('x', size) + "next\n", File.ReadAllText(log));
    }
}

public class FileLocksTests
{
    /// <summary>
    /// The HResult's low 16 bits, 0x20, are the lock code that Retry waits out, and the test at 468
    /// reads them back.
    /// </summary>
    private static IOException Locked() => new("in use") { HResult = unchecked((int)0x80070020) };

    [Fact]
    public void RetriesALockWithGrowingPauses()
    {
        var attempts = 0;
        var pauses = new List<TimeSpan>();
        var logged = new List<string>();

        // Three failures then success: the pauses double from 250 ms, and only one line is logged
        // however many attempts fail.
        var result = FileLocks.Retry(() => ++attempts < 4 ? throw Locked() : "done", logged.Add, sleep: pauses.Add);

        Assert.Equal("done", result);
        Assert.Equal(new[] { 250, 500, 1000 }, pauses.Select(pause => (int)pause.TotalMilliseconds));
        Assert.Single(logged);
    }

    [Fact]
    public void GivesUpOnceThePausesReachTheLimit()
    {
        var pauses = new List<TimeSpan>();

        // Doubling from 250 ms gives 250 and 500 (750 ms in all); since the pauses sum to exactly
        // the one-second limit, the last is cut to the 250 ms left, and then the lock error is
        // rethrown.
        var error = Assert.Throws<IOException>(() => FileLocks.Retry<int>(() => throw Locked(), limit: TimeSpan.FromSeconds(1), sleep: pauses.Add));

        Assert.Equal(0x20, error.HResult & 0xFFFF);
        Assert.Equal(TimeSpan.FromSeconds(1), pauses.Aggregate(TimeSpan.Zero, (sum, pause) => sum + pause));
    }

    /// <summary>
    /// An IOException with another code, and a non-IO exception that carries the lock code, are
    /// both rethrown as the same object with no pause.
    /// </summary>
    [Theory]
    [InlineData(true, 0x80070005)]
    [InlineData(false, 0x80070020)]
    public void PassesOtherErrorsAtOnce(bool io, uint hresult)
    {
        var pauses = new List<TimeSpan>();
        Exception thrown = io ? new IOException("denied", (int)hresult) : new InvalidOperationException("x") { HResult = (int)hresult };

        Assert.Same(thrown, Assert.ThrowsAny<Exception>(() => FileLocks.Retry<int>(() => throw thrown, sleep: pauses.Add)));
        Assert.Empty(pauses);
    }
}
