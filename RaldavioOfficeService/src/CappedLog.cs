/*
 * Appends text to a log file and keeps at most one older copy beside it. Append first sizes the
 * file and, past the rotate size, asks ShippedUpTo whether a .sent record covers that length,
 * unless the hard limit is already passed. It then moves the file to .old and appends. Every
 * failure is swallowed, so logging never throws to the caller.
 */
namespace Raldavio.Office.Service;

using System.Globalization;
using System.Text;

/// <summary>
/// An append-only log that is set aside as <c>.old</c> once it grows too large.
/// </summary>
/// <remarks>
/// <para>
/// Once a file is larger than <c>RotateBytes</c> and its contents have already been
/// shipped (<c>.sent</c> is at least that large, or there is no <c>.sent</c> at all),
/// it is set aside as <c>.old</c>, which overwrites the previous one set aside – two
/// files, bounded together.
/// </para>
/// <para>
/// Past <c>HardLimitBytes</c> the file is set aside even though it has not been
/// shipped, because a file that only ever grows fills the disk.
/// </para>
/// </remarks>
internal static class CappedLog
{
    private static bool ShippedUpTo(string file, long length)
    {
        try
        {
            // No record counts as shipped; an unparsable one as nothing shipped.
            string sentRecord = file + ".sent";
            // The .sent file holds a byte count in invariant digits. A 3,000,000-byte log whose
            // .sent reads 3000000 counts as shipped, while one reading 1000000 does not.
            return !File.Exists(sentRecord)
                || long.Parse(File.ReadAllText(sentRecord).Trim(), CultureInfo.InvariantCulture) >= length;
        }
        catch (Exception) { return false; }
    }

    /// <summary>The size past which a shipped log is set aside.</summary>
    internal const long RotateBytes = 2 * 1024 * 1024;

    /// <summary>The size past which a log is set aside even when nothing has shipped it.</summary>
    internal const long HardLimitBytes = 8 * 1024 * 1024;

    public static void Append(string file, string text, Encoding? encoding = null,
        long rotateBytes = RotateBytes, long hardLimitBytes = HardLimitBytes)
    {
        try
        {
            try
            {
                FileInfo info = new(file);
                // With the defaults, a 3 MB file moves only once shipped and a 9 MB file always
                // moves. A file of exactly 2 MB never moves, because the test is strictly greater.
                if (info.Exists && info.Length > rotateBytes
                    && (info.Length > hardLimitBytes || ShippedUpTo(file, info.Length)))
                {
                    // Overwriting replaces the earlier .old. If the move fails, the inner catch
                    // still lets the append below run.
                    File.Move(file, file + ".old", true);
                }
            }
            catch { /* nothing to size: append and try again next time */ }
            if (encoding is null)
            {
                File.AppendAllText(file, text);
            }
            else
            {
                File.AppendAllText(file, text, encoding);
            }
        }
        catch
        {
            // A log that cannot be written to is no reason to stop working.
        }
    }
}
