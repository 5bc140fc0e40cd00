/*
 * A background thread restarts the database service through ServiceStartRights whenever a
 * minute-long wait on the shared stop event passes with the service stopped and no ServiceHold
 * active, and it records the outcome in SystemEventLog. Dispose sets that event, which cuts short
 * both the minute wait and any slow-start polling, then joins the thread for at most five seconds.
 */
namespace Raldavio.Office.Service;

// Checks once a minute that the database service has not stopped and starts it again, giving a
// slow start time to finish before reporting the outcome.
internal sealed class DatabaseKeeper : IDisposable
{
    private const int SlowStartWaitSeconds = 240;
    private const int SlowStartPollSeconds = 5;

    private readonly ManualResetEventSlim _stop = new(false);
    private Thread? _thread;

    public void Start()
    {
        _thread = new Thread(Run) { IsBackground = true, Name = "database-keeper" };
        _thread.Start();
    }

    private void Run()
    {
        // Wait returns true only when the stop event is set. A timeout means a check runs, the
        // first one a minute after Start.
        while (!_stop.Wait(TimeSpan.FromMinutes(1)))
        {
            try
            {
                if (ServiceStartRights.State(ServiceStartRights.DatabaseService) != ServiceStartRights.ServiceStopped || ServiceHold.Active() || _stop.IsSet)
                {
                    continue;
                }

                var code = ServiceStartRights.StartDatabase();

                if (code == ServiceStartRights.ErrorServiceRequestTimeout)
                {
                    // 240 / 5 allows 48 polls of five seconds each, stopping early on shutdown.
                    for (var attempt = 0; attempt < SlowStartWaitSeconds / SlowStartPollSeconds && !_stop.IsSet; attempt++)
                    {
                        var state = ServiceStartRights.State(ServiceStartRights.DatabaseService);

                        if (state == ServiceStartRights.ServiceRunning)
                        {
                            code = 0;
                            break;
                        }

                        // A return to stopped ends polling and keeps the timeout code.
                        if (state == ServiceStartRights.ServiceStopped)
                        {
                            break;
                        }

                        _stop.Wait(TimeSpan.FromSeconds(SlowStartPollSeconds));
                    }

                    if (code != 0 && ServiceStartRights.State(ServiceStartRights.DatabaseService) == ServiceStartRights.ServiceRunning)
                    {
                        code = 0;
                    }

                    // A start that has not finished when shutdown interrupts it is not reported.
                    if (code != 0 && _stop.IsSet)
                    {
                        continue;
                    }
                }

                // The error code is attached only on failure; a success passes null.
                SystemEventLog.Report(
                    "service",
                    code == 0 ? "service-db-restarted" : "service-db-restart-failed",
                    null,
                    "database",
                    code != 0 ? code : null
                );
            }
            catch
            {
            }
        }
    }

    public void Dispose()
    {
        _stop.Set();
        _thread?.Join(TimeSpan.FromSeconds(5));
    }
}
