using System.Security.Principal;
using System.Text.RegularExpressions;

namespace Raldavio.Office.Service;

// The update flow stops/starts the service to replace its binary while the
// in-app updater, running in the desktop user's Office process, starts the
// scheduled task that performs the restart. A task's registered security
// descriptor (the access baked into the task file) overrides the caller's
// permissions entirely, so starting it as an ordinary interactive user fails
// with "Access is denied" (0x80070005) unless that principal is granted Run
// access. The interactive user depends on deployment: the allowlisted account
// for one-user deployments, the signed-in user (S-1-5-4) for shared ones.
internal static class UpdateTaskAccess
{
    // Adds a Run (GRGX) allow ACE for the given SID to an SDDL descriptor's
    // DACL, keeping the existing entries. The new entry is inserted ahead of
    // the first ACE that follows "D:". Idempotent; a descriptor without a
    // DACL is returned unchanged.
    internal static string AddRunAce(string sddl, string sid)
    {
        if (sddl.Contains($";;;{sid})", StringComparison.Ordinal)
            || (sid == "S-1-5-4" && sddl.Contains(";;;IU)", StringComparison.Ordinal)))
            return sddl;
        var daclStart = sddl.IndexOf("D:", StringComparison.Ordinal);
        if (daclStart < 0) return sddl;
        var firstAce = sddl.IndexOf('(', daclStart);
        return firstAce < 0
            ? sddl
            : sddl.Insert(firstAce, $"(A;;GRGX;;;{sid})");
    }

    // Best effort: a failure to adjust the task ACL must not fail the install.
    internal static void GrantInteractiveRun(string taskPath, Action<string> log)
        => GrantRun(taskPath, new SecurityIdentifier(WellKnownSidType.InteractiveSid, null).Value, log);

    // The task grants Run to at most one of the interactive user (written on a
    // one-user upgrade) or S-1-5-4 (shared); drop whichever is present.
    internal static string RemoveInteractiveAce(string sddl)
        => Regex.Replace(sddl, @"\(A;[^()]*;;;(?:IU|S-1-5-4)\)", "");

    // Best effort: a leftover interactive-user entry could only widen the task
    // acl, never break the restart path.
    internal static void RevokeInteractiveRun(string taskPath, Action<string> log)
    {
        try
        {
            var schedulerType = Type.GetTypeFromProgID("Schedule.Service");
            if (schedulerType is null)
            {
                return;
            }

            dynamic scheduler = Activator.CreateInstance(schedulerType)!;
            scheduler.Connect();
            var slash = taskPath.LastIndexOf('\\');
            dynamic task = scheduler.GetFolder("\\" + taskPath[..slash]).GetTask(taskPath[(slash + 1)..]);
            string sddl = task.GetSecurityDescriptor(15);
            var updated = RemoveInteractiveAce(sddl);
            if (!string.Equals(updated, sddl, StringComparison.Ordinal))
            {
                task.SetSecurityDescriptor(updated, 0);
            }
        }
        catch (Exception ex)
        {
            log($"update task access not revoked: {ex.GetType().Name}");
        }
    }

    internal static void GrantServiceRun(string taskPath, string serviceName, Action<string> log)
    {
        try
        {
            var sid = new NTAccount($@"NT SERVICE\{serviceName}")
                .Translate(typeof(SecurityIdentifier))!.Value;
            GrantRun(taskPath, sid, log);
        }
        catch (Exception ex)
        {
            log($"update task access not granted: {ex.GetType().Name}");
        }
    }

    private static void GrantRun(string taskPath, string sid, Action<string> log)
    {
        try
        {
            var schedulerType = Type.GetTypeFromProgID("Schedule.Service");
            if (schedulerType is null)
            {
                return;
            }

            dynamic scheduler = Activator.CreateInstance(schedulerType)!;
            scheduler.Connect();
            var slash = taskPath.LastIndexOf('\\');
            dynamic task = scheduler.GetFolder("\\" + taskPath[..slash]).GetTask(taskPath[(slash + 1)..]);
            string sddl = task.GetSecurityDescriptor(15);
            var updated = AddRunAce(sddl, sid);
            if (!string.Equals(updated, sddl, StringComparison.Ordinal))
            {
                task.SetSecurityDescriptor(updated, 0);
            }
        }
        catch (Exception ex)
        {
            log($"update task access not granted: {ex.GetType().Name}");
        }
    }
}
