namespace Raldavio.Office.Service;

internal static partial class FileLocks
{
    /// <summary>
    /// Runs <paramref name="work"/>, retrying it with a growing pause while a file it uses is
    /// locked; once the pauses add up to <paramref name="limit"/> the last lock error is thrown.
    /// Any other error passes at once.
    /// </summary>
    internal static T Retry<T>(
        Func<T> work,
        Action<string>? log = null,
        TimeSpan? limit = null,
        Action<TimeSpan>? sleep = null)
    {
        var allowed = limit ?? Limit;
        var waited = TimeSpan.Zero;
        var pause = TimeSpan.FromMilliseconds(250);
        var logged = false;

        while (true)
        {
            try
            {
                return work();
            }
            catch (Exception error) when (IsLock(error) && waited < allowed)
            {
                if (!logged)
                {
                    log?.Invoke("a file is in use by another process; waiting for it");
                    logged = true;
                }

                var wait = pause < allowed - waited ? pause : allowed - waited;

                (sleep ?? Thread.Sleep)(wait);
                waited += wait;
                if (pause < TimeSpan.FromSeconds(8))
                {
                    pause += pause;
                }
            }
        }
    }
}
