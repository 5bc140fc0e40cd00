/*
 * Tests two maintenance steps for the database folder: DatabaseLogRotation appends its settings to
 * postgresql.conf once, and DatabaseLogCleanup prunes the log folder by age and by total size.
 * Rotation needs both PG_VERSION and postgresql.conf, and cleanup acts only where PG_VERSION
 * exists. File times are set relative to a fixed Now that is also passed to Run, so ages never
 * depend on the clock.
 */
using Xunit;

namespace Raldavio.Office.Service.Tests;

public class DatabaseLogRotationTests
{
    /// <summary>
    /// The very lines Ensure appends; each case adds more text after them.
    /// </summary>
    private static readonly string Settings = string.Join("\n", DatabaseLogRotation.Settings);

    /// <summary>
    /// A later line that sets log_rotation_age to 1d overrides the appended value, so only the last
    /// value counts. Keys and values in other case, trailing # comments and CRLF endings still read
    /// as set.
    /// </summary>
    [Theory]
    [InlineData("", true)]
    [InlineData("\nlog_rotation_age = 1d", false)]
    [InlineData("\nLOGGING_COLLECTOR = ON # loud\r\nlog_directory = log", true)]
    [InlineData("\nlog_filename = 'postgresql-%a-%H.log' # hourly", true)]
    public void IsSetReadsTheLastValueOfEachLine(string after, bool set)
    {
        Assert.Equal(set, DatabaseLogRotation.IsSet(Settings + after));
    }

    [Fact]
    public void EnsureAppendsOnceToADatabase()
    {
        using var database = new TempFolder();
        File.WriteAllText(database["PG_VERSION"], "15");
        File.WriteAllText(database["postgresql.conf"], "port = 54320\nlog_rotation_age = 1d");

        // The file ends in log_rotation_age = 1d, so the settings are missing and are appended;
        // the second call finds them in place.
        Assert.Equal(DatabaseLogRotation.Outcome.Applied, DatabaseLogRotation.Ensure(database.Path));
        Assert.Equal(DatabaseLogRotation.Outcome.AlreadySet, DatabaseLogRotation.Ensure(database.Path));
        // The original text is kept, and a line break is added before the appended settings
        // because the file had none at its end.
        Assert.StartsWith("port = 54320\nlog_rotation_age = 1d\n", File.ReadAllText(database["postgresql.conf"]));
    }

    [Theory]
    [InlineData("postgresql.conf")]
    [InlineData("PG_VERSION")]
    [InlineData(null)]
    public void EnsureLeavesAFolderThatIsNoDatabase(string? only)
    {
        using var folder = new TempFolder();
        if (only is not null) File.WriteAllText(folder[only], "");

        // With only one of the two files, or with no folder at all, the result is NotADatabase.
        Assert.Equal(DatabaseLogRotation.Outcome.NotADatabase, DatabaseLogRotation.Ensure(only is null ? folder["missing"] : folder.Path));
        // Every file left is still empty, so nothing was written to a folder that is not a
        // database.
        Assert.All(Directory.GetFiles(folder.Path), file => Assert.Equal(0, new FileInfo(file).Length));
    }
}

public class DatabaseLogCleanupTests
{
    private static readonly DateTime Now = new(2025, 3, 4, 12, 0, 0, DateTimeKind.Utc);

    // Writes log files named by hour, given (days old, bytes) newest first.
    private static string[] Logs(TempFolder database, bool pgVersion, params (int DaysOld, int Bytes)[] files)
    {
        if (pgVersion) File.WriteAllText(database["PG_VERSION"], "15");
        Directory.CreateDirectory(database["log"]);
        return files.Select((file, index) =>
        {
            // Names carry the index, and each file is a further minute older, so files of the same
            // day still sort newest first.
            var path = Path.Combine(database["log"], $"postgresql-Mon-{index:00}.log");
            File.WriteAllBytes(path, new byte[file.Bytes]);
            File.SetLastWriteTimeUtc(path, Now.AddDays(-file.DaysOld).AddMinutes(-index));
            return path;
        }).ToArray();
    }

    /// <summary>
    /// With the default age limit, the 20-day log survives as the newest while the 25- and 30-day
    /// ones go; 2 and 5 days are both kept. notes.txt is no log and stays, even at 30 days.
    /// </summary>
    [Theory]
    [InlineData(new[] { 20, 25, 30 }, new[] { true, false, false })]
    [InlineData(new[] { 2, 5, 30 }, new[] { true, true, false })]
    public void DeletesOldLogsButKeepsTheNewest(int[] daysOld, bool[] kept)
    {
        using var database = new TempFolder();
        var logs = Logs(database, true, daysOld.Select(days => (days, 1)).ToArray());
        var other = Path.Combine(database["log"], "notes.txt");
        File.WriteAllText(other, "");
        File.SetLastWriteTimeUtc(other, Now.AddDays(-30));

        DatabaseLogCleanup.Run(database.Path, Now);

        Assert.Equal(kept, logs.Select(File.Exists));
        Assert.True(File.Exists(other));
    }

    [Fact]
    public void DeletesOldestFirstUntilWithinTheSize()
    {
        using var database = new TempFolder();
        var logs = Logs(database, true, (0, 10), (1, 200), (2, 100));

        var result = DatabaseLogCleanup.Run(database.Path, Now, maxTotalBytes: 256);

        Assert.Equal(new DatabaseLogCleanup.Result(1, 0, 100), result);
        Assert.Equal(new[] { true, true, false }, logs.Select(File.Exists));
    }

    [Fact]
    public void LeavesAFolderWithoutPgVersion()
    {
        using var database = new TempFolder();
        var logs = Logs(database, false, (30, 1), (40, 1));

        // Logs 30 and 40 days old stay when PG_VERSION is absent.
        Assert.Equal(0, DatabaseLogCleanup.Run(database.Path, Now).Deleted);
        Assert.All(logs, log => Assert.True(File.Exists(log)));
    }
}
