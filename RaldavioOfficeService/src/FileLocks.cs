/*
 * Helps callers get past a file briefly held open by another process. IsLock recognises that
 * failure in an exception. The Action overload of Retry and WaitReadable hand their work to Retry,
 * passing log, limit and sleep through unchanged.
 */
namespace Raldavio.Office.Service;

/// <summary>
/// Waiting, where a file is briefly held open by another process, instead of failing.
/// </summary>
/// <remarks>
/// A file held open by another process with a share mode that rejects ours fails at once
/// with a sharing or lock violation. What a retry then finds is whether that process
/// holds the file still or has given it back.
/// </remarks>
internal static partial class FileLocks
{
    /// <summary>How long to keep waiting on a locked file.</summary>
    internal static readonly TimeSpan Limit = TimeSpan.FromMinutes(2);

    /// <summary>Whether a file access failed because another process has it open.</summary>
    internal static bool IsLock(Exception error)
    {
        // Only the low 16 bits of HResult are compared, so the two codes match whatever bits sit
        // above them. An exception that is not an IOException is never a lock.
        return error is IOException io && (io.HResult & 0xFFFF) is 0x20 or 0x21;
    }

    /// <summary>
    /// Runs <paramref name="action"/>, retrying it while a file it uses is locked.
    /// </summary>
    internal static void Retry(
        Action action,
        Action<string>? log = null,
        TimeSpan? limit = null,
        Action<TimeSpan>? sleep = null)
    {
        Retry(
            () =>
            {
                // Wrapping the action as a function that returns true lets it run through the same
                // retrying call as work that has a result.
                action();
                return true;
            },
            log,
            limit,
            sleep);
    }

    /// <summary>
    /// Whether a file could be opened for reading before <paramref name="limit"/> passed;
    /// a missing file counts as readable.
    /// </summary>
    internal static bool WaitReadable(
        string path,
        Action<string>? log = null,
        TimeSpan? limit = null,
        Action<TimeSpan>? sleep = null)
    {
        try
        {
            Retry(
                () =>
                {
                    // A missing file returns at once and so counts as readable. The open below
                    // shares read, write and delete, so only a holder that refuses sharing makes
                    // it fail. The using declaration closes the stream as the lambda ends.
                    if (!File.Exists(path)) { return; }
                    using FileStream gate = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                },
                log,
                limit,
                sleep);
            return true;
        }
        catch (Exception error) when (IsLock(error))
        {
            // A lock error that escapes Retry becomes false; any other error passes on to the
            // caller.
            log?.Invoke("file still in use after the wait: installer-file-locked");
            return false;
        }
    }
}
