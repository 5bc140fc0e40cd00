/*
 * Edits the security descriptors of the database and staging services through sc sdshow and sdset,
 * and starts or restarts both services with sc, reading their states through WindowsService.
 * Starting runs database first, then staging. A restart stops staging before the database and then
 * reuses StartServices. Results are integers: 0 for success, 3 while a ServiceHold is active, 1053
 * when a service does not reach running in time, or sc's own exit code, with -1 when sc could not
 * be launched.
 */
namespace Raldavio.Office.Service;

using System.Diagnostics;
using System.Text.RegularExpressions;

// Lets interactive users (and the staging service itself, for the database) start the staging
// services, and starts or restarts them in dependency order.
internal static class ServiceStartRights
{
    internal const string StagingService = "RaldavioOffice-Staging";
    internal const string DatabaseService = "RaldavioOfficeDB-Staging";

    internal const int ServiceStopped = 1;
    internal const int ServiceStartPending = 2;
    internal const int ServiceStopPending = 3;
    internal const int ServiceRunning = 4;

    /// <summary>
    /// StartOne also returns this code when a service accepted the start but did not reach running
    /// within its wait.
    /// </summary>
    internal const int ErrorServiceRequestTimeout = 1053;
    private const int ErrorServiceAlreadyRunning = 1056;

    private const int ServicesHeld = 3;

    // Adds RP (start) to an existing allow entry for each trustee, or appends a new LCRP entry
    // ahead of any SACL.
    internal static string AddStart(string sddl, IEnumerable<string> trustees)
    {
        var result = sddl.Trim();

        foreach (var trustee in trustees)
        {
            var pattern = new Regex(@"\(A;;([A-Z]*);;;" + Regex.Escape(trustee) + @"\)");
            var match = pattern.Match(result);

            if (match.Success)
            {
                // Only the first allow ACE with empty flags for the trustee is examined. Rights
                // are read in two-letter pairs, so CR followed by PW is not mistaken for RP:
                // rights LOCRPW become LOCRPWRP. A trustee without such an ACE gets LCRP before
                // any S: section, so D:(A;;CC;;;SY) with IU becomes D:(A;;CC;;;SY)(A;;LCRP;;;IU).
                var rights = match.Groups[1].Value;

                if (!Enumerable.Range(0, rights.Length / 2).Select(index => rights.Substring(index * 2, 2)).Contains("RP"))
                {
                    result = result.Remove(match.Index, match.Length).Insert(match.Index, $"(A;;{rights}RP;;;{trustee})");
                }
            }
            else
            {
                var entry = "(A;;LCRP;;;" + trustee + ")";
                var sacl = result.IndexOf("S:", StringComparison.Ordinal);

                result = sacl >= 0 ? result.Insert(sacl, entry) : result + entry;
            }
        }

        return result;
    }

    internal static void Ensure(Action<string> log)
    {
        try
        {
            var trustees = new List<string> { "IU" };
            var serviceSid = SecretVault.ServiceSid(StagingService);
            // Interactive users (IU) get start rights on both services. The staging service's own
            // SID is added only for the database, and only if it resolves.
            var databaseTrustees = serviceSid != null ? new List<string>(trustees) { serviceSid } : trustees;

            Grant(DatabaseService, databaseTrustees, log);
            Grant(StagingService, trustees, log);
        }
        catch (Exception ex)
        {
            // Only the exception type is logged, and no failure reaches the caller.
            log("service start rights: " + ex.GetType().Name);
        }
    }

    private static void Grant(string service, IEnumerable<string> trustees, Action<string> log)
    {
        var (code, output) = Sc(TimeSpan.FromSeconds(15), "sdshow", service);
        var current = output.Trim();

        // A failed query, or output that does not begin with a DACL, is logged and leaves the
        // descriptor untouched.
        if (code != 0 || !current.StartsWith("D:", StringComparison.Ordinal))
        {
            log($"sc sdshow {service} -> {code}");
            return;
        }

        var updated = AddStart(current, trustees);

        // No sdset runs when every trustee already has start rights.
        if (updated == current)
        {
            return;
        }

        var (setCode, _) = Sc(TimeSpan.FromSeconds(30), "sdset", service, updated);

        log($"sc sdset {service} -> {setCode}");
    }

    internal static int StartServices()
    {
        if (ServiceHold.Active())
        {
            return ServicesHeld;
        }

        foreach (var service in new[] { DatabaseService, StagingService })
        {
            var code = StartOne(service);

            if (code != 0)
            {
                return code;
            }
        }

        return 0;
    }

    private static int StartOne(string service)
    {
        if (State(service) == ServiceRunning)
        {
            return 0;
        }

        var (code, _) = Sc(TimeSpan.FromSeconds(30), "start", service);

        // After a start request, or a reply that the service is already running, the state is
        // polled up to 120 times at 500 ms, about 60 seconds.
        if (code is 0 or ErrorServiceAlreadyRunning)
        {
            for (var attempt = 0; attempt < 120 && State(service) != ServiceRunning; attempt++)
            {
                Thread.Sleep(500);
            }

            return State(service) != ServiceRunning ? ErrorServiceRequestTimeout : 0;
        }

        // Any other sc code, including -1 when sc did not launch, is returned unchanged.
        return code;
    }

    // Stops the staging service before its database; a service stuck in a pending state (or the
    // staging service refusing to stop) is killed unless a hold has been placed meanwhile.
    internal static int RestartServices()
    {
        if (ServiceHold.Active())
        {
            return ServicesHeld;
        }

        foreach (var service in new[] { StagingService, DatabaseService })
        {
            var state = State(service);

            if (state is 0 or ServiceStopped)
            {
                continue;
            }

            if (state == ServiceRunning)
            {
                Sc(TimeSpan.FromSeconds(30), "stop", service);

                for (var attempt = 0; attempt < 100 && State(service) != ServiceStopped; attempt++)
                {
                    Thread.Sleep(500);
                }
            }

            var after = State(service);

            // A service still pending, or a staging service still running, has its process tree
            // killed. The hold is checked again so that a hold placed during the restart prevents
            // the kill.
            if ((after is ServiceStartPending or ServiceStopPending || after == ServiceRunning && service == StagingService) && !ServiceHold.Active())
            {
                if (ProcessId(service) is int pid && pid > 0)
                {
                    try
                    {
                        using var process = Process.GetProcessById(pid);

                        process.Kill(true);
                        process.WaitForExit(30000);
                    }
                    catch
                    {
                    }

                    for (var attempt = 0; attempt < 60 && State(service) != ServiceStopped; attempt++)
                    {
                        Thread.Sleep(500);
                    }
                }
            }
        }

        return StartServices();
    }

    private static int? ProcessId(string service)
    {
        var (code, output) = Sc(TimeSpan.FromSeconds(15), "queryex", service);

        if (code != 0)
        {
            return null;
        }

        // Reads the PID line of the sc queryex output. No match or a failed query gives null.
        var match = Regex.Match(output, @"PID\s*:\s*(\d+)");

        if (!match.Success)
        {
            return null;
        }

        return int.Parse(match.Groups[1].Value);
    }

    internal static int StartDatabase()
    {
        return StartOne(DatabaseService);
    }

    internal static int State(string service)
    {
        return WindowsService.State(service);
    }

    private static (int Code, string Output) Sc(TimeSpan timeout, params string[] args)
    {
        var result = WindowsService.Sc(timeout, args);

        if (!result.Started)
        {
            return (-1, "");
        }

        return (result.Code, result.Output);
    }
}
