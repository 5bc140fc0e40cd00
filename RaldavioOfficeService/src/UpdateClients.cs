namespace Raldavio.Office.Service;

using System.Text.Json.Nodes;

internal sealed record ClosedClient(string Sid, int SessionId, int AgentProcessId);

internal static class UpdateClients
{
    internal static void WarnBeforeClosing(string clientPath, TimeSpan wait, Action<string> log)
    {
        var deadline = DateTime.UtcNow + wait;
        var warned = false;
        try
        {
            while (true)
            {
                var remaining = (int)Math.Max(0, Math.Ceiling((deadline - DateTime.UtcNow).TotalSeconds));
                var proceed = false;
                var confirmed = false;
                foreach (var candidate in UpdateBackgroundSessions.FindCandidates(clientPath) ?? [])
                {
                    if (!UpdateBackgroundSessions.Exchange(
                            candidate, "countdown|" + remaining, clientPath, out var reply, out _, 3000))
                        continue;
                    if (reply == "now") confirmed = true;
                    else if (reply == "wait") proceed = true;
                }

                if (proceed && !warned)
                {
                    warned = true;
                    log($"update warning shown; closing in {remaining}s unless «עדכן עכשיו»");
                }
                if (confirmed)
                {
                    log("«עדכן עכשיו» pressed");
                    return;
                }
                if (!proceed || remaining == 0)
                    return;
                Thread.Sleep(TimeSpan.FromSeconds(Math.Min(15, remaining)));
            }
        }
        catch (Exception ex)
        {
            log("update warning failed: " + ex.GetType().Name);
        }
        finally
        {
            if (warned)
                foreach (var candidate in UpdateBackgroundSessions.FindCandidates(clientPath) ?? [])
                    UpdateBackgroundSessions.Exchange(candidate, "countdown|end", clientPath, out _, out _, 3000);
        }
    }

    internal static bool AllowCloseAfterProbes(IEnumerable<string> replies)
        => replies.All(reply => reply != "busy");

    internal static bool CanCloseWindows(string clientPath, Action<string> log)
    {
        try
        {
            var candidates = UpdateBackgroundSessions.FindCandidates(clientPath);
            if (candidates == null)
            {
                log("update readiness: the Raldavio processes are not known yet; no window was closed");
                return false;
            }
            var replies = new List<string>();
            foreach (var candidate in candidates)
            {
                if (UpdateBackgroundSessions.Exchange(
                        candidate, "probe-work", clientPath, out var reply, out var reachable, 2500))
                {
                    replies.Add(reply);
                    continue;
                }
                if (reachable)
                    replies.Add("busy");
            }

            if (AllowCloseAfterProbes(replies))
                return true;
            log("update readiness: a Raldavio background process is busy; no window was closed");
            return false;
        }
        catch (Exception ex)
        {
            log("update readiness check skipped: " + ex.GetType().Name);
            return false;
        }
    }

    /// Asks every Raldavio background process in every console session to close its single visible window, and
    /// waits for the confirmation. Where a process does not answer the update channel (an agent predating it),
    /// falls back to closing the window by process. Returns the identity of the closed or fallback-closed
    /// processes; failures are logged and never abort the update itself.
    internal static IReadOnlyList<ClosedClient> CloseVisibleClients(string clientPath, Action<string> log)
    {
        var closed = new List<ClosedClient>();
        List<BackgroundSession>? candidates;
        try
        {
            candidates = UpdateBackgroundSessions.FindCandidates(clientPath);
            if (candidates is null || candidates.Count == 0) return closed;
            var confirmedProcesses = new HashSet<int>();
            foreach (var candidate in candidates)
            {
                if (UpdateBackgroundSessions.Exchange(
                        candidate, "close-windows", clientPath, out var reply, out _, 15000))
                {
                    confirmedProcesses.Add(candidate.ProcessId);
                    if (reply.StartsWith("closed|", StringComparison.Ordinal)
                        && int.TryParse(reply.AsSpan(7), out var pid) && pid > 0)
                    {
                        closed.Add(new(candidate.Sid, candidate.SessionId, candidate.ProcessId));
                    }
                }
            }

            // A fresh census covers sessions whose logon arrived after the initial discovery. The confirmation
            // from the initial request already identified the exact process that served that session; reading
            // the directory again here would turn a deliberate close into a kill of the agent's replacement.
            foreach (var candidate in UpdateBackgroundSessions.FindCandidates(clientPath) ?? [])
            {
                if (confirmedProcesses.Contains(candidate.ProcessId))
                    continue;
                if (UpdateBackgroundSessions.Exchange(
                        candidate, "probe", clientPath, out _, out _, 2500))
                    continue;
                try
                {
                    using var process = System.Diagnostics.Process.GetProcessById(candidate.ProcessId);
                    process.Kill();
                    process.WaitForExit(10000);
                    log("closed a Raldavio window that did not answer the update channel");
                    // Process-closed only: the agent may live on without having acted on the close request, so
                    // it is excluded from any reopen request (see ReopenLiveAgents).
                    closed.Add(new(candidate.Sid, candidate.SessionId, 0));
                }
                catch (ArgumentException) { /* already gone */ }
                catch (Exception ex) { log("could not close a Raldavio window: " + ex.GetType().Name); }
            }
        }
        catch (Exception ex)
        {
            log("closing Raldavio windows failed: " + ex.GetType().Name);
        }
        return closed;
    }

    /// The reopen-window marker: one entry per confirmed SID, making the history order-independent because
    /// the payload has no per-process list — duplicate confirmations from several processes of the same
    /// person collapse to one recreation.
    internal static JsonObject BuildReopenMarker(IReadOnlyList<ClosedClient> closed, DateTimeOffset now, string token)
    {
        var sids = new JsonArray();
        foreach (var sid in closed.Select(client => client.Sid).Distinct(StringComparer.Ordinal).OrderBy(sid => sid, StringComparer.Ordinal))
        {
            sids.Add(sid);
        }
        return new JsonObject
        {
            ["version"] = 1,
            ["token"] = token,
            ["at"] = now.ToString("O"),
            ["sids"] = sids
        };
    }

    internal static void WriteReopenMarker(string installRoot, IReadOnlyList<ClosedClient> closed, Action<string> log)
    {
        if (closed.Count == 0)
        {
            return;
        }
        try
        {
            var path = Path.Combine(installRoot, "updates", "reopen-window.json");
            var temp = path + ".partial";
            File.WriteAllText(
                temp,
                BuildReopenMarker(closed, DateTimeOffset.UtcNow, Guid.NewGuid().ToString("N")).ToJsonString(),
                new System.Text.UTF8Encoding(false));
            File.Move(temp, path, overwrite: true);
        }
        catch (Exception ex)
        {
            log("could not record windows to reopen: " + ex.GetType().Name);
        }
    }

    /// The reopen fallback once the client is updated: agents that were left running (their client was not in
    /// the update session) still own the broken window, so they are asked directly — reopening one already
    /// converted at startup is a no-op over there.
    internal static void ReopenLiveAgents(
        string clientPath, IReadOnlyList<ClosedClient> closed, Action<string> log)
    {
        foreach (var item in closed.Where(item => item.AgentProcessId > 0))
        {
            try
            {
                UpdateBackgroundSessions.Exchange(
                    new BackgroundSession(item.Sid, item.AgentProcessId, item.SessionId, "", "", ""),
                    "open-window",
                    clientPath,
                    out _,
                    out _,
                    2500);
            }
            catch (Exception ex)
            {
                log("could not reopen a Raldavio window: " + ex.GetType().Name);
            }
        }
    }
}
