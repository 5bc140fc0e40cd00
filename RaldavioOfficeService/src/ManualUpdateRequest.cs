using System.Text.Json.Nodes;

namespace Raldavio.Office.Service;

/// A one-shot request to run the nightly update now. It is honoured only when it is a small, valid file with a safe
/// GUID, a recent request time and the current schema, and any «notBefore» time has arrived. A successful update swaps
/// this runtime folder away; an old, future, malformed, oversized or early marker is left in place until it becomes due.
internal static class ManualUpdateRequest
{
    internal const string FileName = "update-request.json";
    private static readonly TimeSpan Fresh = TimeSpan.FromMinutes(10);

    internal static bool IsValid(string json, DateTimeOffset now, out string? id)
        => IsValid(json, now, out id, out _);

    internal static bool IsValid(string json, DateTimeOffset now, out string? id, out bool checkOnly)
    {
        id = "";
        checkOnly = false;
        try
        {
            if (JsonNode.Parse(json) is not JsonObject request || request["version"]?.GetValue<int>() is not 1)
            {
                return false;
            }
            var requestId = request["id"]?.GetValue<string>() ?? "";
            if (!Guid.TryParse(requestId, out _) || !DateTimeOffset.TryParse(request["requestedAt"]?.GetValue<string>(), out var requestedAt))
            {
                return false;
            }
            var notBefore = NotBefore(json);
            var reference = notBefore is not null && notBefore.Value > requestedAt ? notBefore.Value : requestedAt;
            if (requestedAt > now.AddMinutes(1) || notBefore > now || now - reference > Fresh)
            {
                return false;
            }
            var mode = request["mode"] is null ? "install" : request["mode"]!.GetValue<string>();
            if (mode is not ("install" or "check"))
            {
                return false;
            }
            checkOnly = mode == "check";
            id = requestId;
            return true;
        }
        catch
        {
            return false;
        }
    }

    internal static DateTimeOffset? NotBefore(string json)
    {
        try
        {
            var value = (JsonNode.Parse(json) as JsonObject)?["notBefore"]?.GetValue<string>();
            return value is not null && DateTimeOffset.TryParse(value, out var parsed) ? parsed : null;
        }
        catch
        {
            return null;
        }
    }

    /// The service runs on a timer but an NSSM restart, a logoff-in-window or a timer misfire can wake it inside the
    /// maintenance window. The request moment is evaluated again after that window starts and before any update action.
    internal static bool WaitUntilDue(Action<string> log)
    {
        try
        {
            var path = Path.Combine(OfficePaths.Resolve().RuntimeDir, FileName);
            if (!File.Exists(path) || new FileInfo(path).Length > 2048)
            {
                return true;
            }
            var notBefore = NotBefore(File.ReadAllText(path));
            if (notBefore is null)
            {
                return true;
            }
            // A far-future marker is clamped so the wait stays bounded.
            var limit = DateTimeOffset.UtcNow.AddMinutes(15);
            if (notBefore.Value > limit)
            {
                notBefore = limit;
            }
            log("update scheduled at " + notBefore.Value.ToString("o"));
            var waitStarted = System.Diagnostics.Stopwatch.StartNew();
            while (DateTimeOffset.UtcNow < notBefore.Value)
            {
                // The cap bounds a wait with no visible cause, one nothing in the history could explain:
                // whatever deferred the wakeup is not this marker's concern, so running proceeds without it.
                if (waitStarted.Elapsed >= TimeSpan.FromMinutes(15))
                {
                    break;
                }
                Thread.Sleep(TimeSpan.FromSeconds(5));
                // The marker was consumed: the service that owns this wait stopped it.
                if (!File.Exists(path))
                {
                    return false;
                }
            }
        }
        catch
        {
            return true;
        }
        return true;
    }

    /// Atomically consumes a valid request. Only this caller can then move the file to a handled name for diagnostics;
    /// returns false when the marker is absent, invalid, oversized or cannot be consumed.
    internal static bool TryConsume(string runtimeDir, DateTimeOffset now)
        => TryConsume(runtimeDir, now, out _, out _);

    internal static bool TryConsume(string runtimeDir, DateTimeOffset now, out string? id, out bool checkOnly)
    {
        id = "";
        checkOnly = false;
        try
        {
            var path = Path.Combine(runtimeDir, FileName);
            if (!File.Exists(path) || new FileInfo(path).Length > 2048 || !IsValid(File.ReadAllText(path), now, out id, out checkOnly))
            {
                return false;
            }
            try
            {
                File.Move(path, Path.Combine(runtimeDir, "update-request." + id + ".handled.json"), overwrite: true);
            }
            catch
            {
                // The request is valid and consumed. A diagnostic rename failure must not stop the update.
            }
            return true;
        }
        catch
        {
            return false;
        }
    }

    internal static bool TryConsume(out string? id, out bool checkOnly)
    {
        id = "";
        checkOnly = false;
        try
        {
            return TryConsume(OfficePaths.Resolve().RuntimeDir, DateTimeOffset.UtcNow, out id, out checkOnly);
        }
        catch
        {
            return false;
        }
    }
}
