/*
 * Deletes PostgreSQL log files in a data folder's log directory, oldest first, until what remains
 * is both recent enough and within a total size, always keeping the newest. Run probes the folder
 * so that an unreadable folder and a missing one give different results. It requires PG_VERSION
 * and a log directory that is not a reparse point, then lists the matching files newest first. One
 * loop deletes them while tracking the remaining total, and the counts come back in a Result.
 */
namespace Raldavio.Office.Service;

using System.Linq;
using System.Text.RegularExpressions;

/// <summary>
/// Removes the database's own logs once they are old or their space is wanted.
/// </summary>
/// <remarks>
/// Only files in the data folder's <c>log</c> directory whose names match the database's
/// log names are considered, and only in a folder that holds a database (a
/// <c>PG_VERSION</c>). The newest file is never removed; the others go oldest first while
/// they are older than <c>MaxAgeDays</c> or the files together exceed <c>MaxTotalBytes</c>.
/// </remarks>
internal static class DatabaseLogCleanup
{
    internal const int MaxAgeDays = 14;

    internal const long MaxTotalBytes = 256L * 1024 * 1024;

    /// <summary>
    /// Accepts names such as postgresql-Mon-13.log, the kind DatabaseLogRotation configures, with 1
    /// to 40 letters, digits, dots, underscores or dashes between the prefix and .log.
    /// </summary>
    private static readonly Regex LogFileName = new(
        @"^postgresql-[A-Za-z0-9._-]{1,40}\.log$", RegexOptions.Compiled);

    /// <param name="Closed">The database folder could not be read.</param>
    internal sealed record Result(int Deleted, int Failed, long FreedBytes, bool Closed = false);

    internal static Result Run(string databaseFolder, DateTime? nowUtc = null,
        int maxAgeDays = MaxAgeDays, long maxTotalBytes = MaxTotalBytes)
    {
        int deleted = 0, failed = 0;
        long freed = 0;
        try
        {
            // Asks for the listing rather than checking the folder, so that a folder
            // that cannot be read is told apart from one that is missing.
            using (IEnumerator<string> listing = Directory.EnumerateFileSystemEntries(databaseFolder).GetEnumerator())
            {
                // Starting the enumeration is what throws UnauthorizedAccessException or
                // DirectoryNotFoundException, which are handled at the end of the method.
                listing.MoveNext();
            }

            DirectoryInfo logDirectory = new(Path.Combine(databaseFolder, "log"));
            if (!File.Exists(Path.Combine(databaseFolder, "PG_VERSION")))
            {
                return new Result(0, 0, 0L);
            }
            if (!logDirectory.Exists || (logDirectory.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                return new Result(0, 0, 0L);
            }

            // Only a folder that holds a database – a PG_VERSION – has files here
            // whose names this rule may read as its own.
            List<FileInfo> logs = logDirectory.EnumerateFiles()
                .Where(file => LogFileName.IsMatch(file.Name)
                    && (file.Attributes & FileAttributes.ReparsePoint) == 0)
                .OrderByDescending(file => file.LastWriteTimeUtc)
                .ToList();
            // With fewer than two files there is only the newest, which is never removed.
            if (logs.Count < 2)
            {
                return new Result(0, 0, 0L);
            }

            DateTime cutoff = (nowUtc ?? DateTime.UtcNow).AddDays(-maxAgeDays);
            // The total includes the newest file, so it counts toward the size limit even though
            // it always stays.
            long remaining = logs.Sum(file => file.Length);

            foreach (FileInfo file in logs.Skip(1).Reverse().ToList())
            {
                // Oldest first; the newest file is left alone entirely.
                if (file.LastWriteTimeUtc >= cutoff && remaining <= maxTotalBytes)
                {
                    // Files come oldest first, so the first one that is both recent and within
                    // budget ends the pass. Example: newest 10 MB, then 200 MB, then the oldest
                    // 100 MB, all recent. The 310 MB total exceeds 256 MB, so the 100 MB file
                    // goes; 210 MB then fits, and the loop stops at the 200 MB file.
                    break;
                }
                try
                {
                    // The size is read before deleting. A file that is already gone is neither
                    // counted nor subtracted from the total.
                    long size = file.Length;
                    file.Delete();
                    deleted++;
                    freed += size;
                    remaining -= size;
                }
                catch (FileNotFoundException) { /* gone already */ }
                catch (Exception) { failed++; }
            }
        }
        catch (UnauthorizedAccessException)
        {
            // The folder cannot be read: the pass says so.
            return new Result(deleted, failed, freed, Closed: true);
        }
        catch (DirectoryNotFoundException) { /* nothing installed there */ }
        catch (Exception)
        {
            // A pass at logs is no reason to stop working.
            failed++;
        }
        return new Result(deleted, failed, freed);
    }
}
