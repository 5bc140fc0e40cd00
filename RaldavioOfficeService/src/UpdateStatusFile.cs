using System.Text.Json.Nodes;

namespace Raldavio.Office.Service;

/// The publishable staging status. It is the honest progress of one plan: the state the publication layer reads to tell
/// «במתן» from «ממתין לנץ» and «נכשל», the counter and night dates of the notice, and the check identifier of a manual
/// check.
///
/// The file changes only on a transition: `staged` → `waiting` → `install` → `swapped`/`rolled-back`/`failed`, and `blocked` to
/// `waiting` once the window has been blocked before. A later `blocked` with no replacement version names the current
/// deferment. The blocked series is extended by a staging night, it survives unrelated transitions so the three-night
/// notice threshold counts the current deferment series, and it is reset only when a new display time is
/// published — not merely when the same time remains blocked.
internal static class UpdateStatusFile
{
    internal const string FileName = "update-status.json";

    /// The notification appears at the start of the fourth blocked night and remains until the matching update is installed:
    /// «operation was deferred three nights in a row».
    internal const int NoticeAfterNights = 3;

    /// Registers a staging night, keeping the most recent fourteen — the public history of one wait is shorter, and the file
    /// must not grow with the years.
    internal static IReadOnlyList<string> AddNight(IEnumerable<string> dates, DateTime night)
    {
        var recorded = dates.Where(date => date.Length == 10).Distinct(StringComparer.Ordinal).ToList();
        var key = night.ToString("yyyy-MM-dd");
        if (!recorded.Contains(key)) recorded.Add(key);
        return recorded.OrderBy(date => date, StringComparer.Ordinal).TakeLast(14).ToList();
    }

    /// The public notice belongs to the second half of the scheduled waiting week, not to the third deferral. Thus the
    /// first three blocked nights are waiting normally; the fourth notice remains until the update is actually installed.
    /// The default week is ten nights and duration overrides may be longer, so the threshold is count-based.
    internal static string? NoticeFor(int nights)
        => nights > NoticeAfterNights ? "close-office-apps" : null;

    /// Builds the whole status. The check identifier is present exactly when a manual check produced the entry; everything
    /// else carries JSON null.
    internal static JsonObject Build(
        string state, string version, string? detail, IEnumerable<string> nightDates, DateTimeOffset now, string? checkId = null)
    {
        var dates = new JsonArray();
        var recorded = nightDates.ToList();
        foreach (var date in recorded)
        {
            dates.Add(date);
        }
        return new JsonObject
        {
            ["schema"] = 1,
            ["state"] = state,
            ["version"] = version,
            ["detail"] = detail,
            ["deferredNights"] = recorded.Count,
            ["notice"] = NoticeFor(recorded.Count),
            ["nightDates"] = dates,
            ["updatedAt"] = now.ToString("O"),
            ["checkId"] = string.IsNullOrEmpty(checkId) ? null : checkId
        };
    }

    private static string? StatusPath()
    {
        try
        {
            return Path.Combine(OfficePaths.Resolve().RuntimeDir, FileName);
        }
        catch
        {
            return null;
        }
    }

    private static List<string> ReadDates()
    {
        try
        {
            var path = StatusPath();
            if (path is null || !File.Exists(path)) return new List<string>();
            var document = JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
            return (document?["nightDates"] as JsonArray)?.Select(item => item?.GetValue<string>() ?? "").Where(date => date.Length == 10).ToList()
                   ?? new List<string>();
        }
        catch
        {
            return new List<string>();
        }
    }

    /// Stages a state atomically with the date history, best effort: a status file that cannot be written never stops the updater.
    /// A terminal manual check keeps its id; an unrelated automatic blocked or waiting entry removes the old id.
    internal static void Set(string state, string version, string? detail = null, bool keepNights = true, string? checkId = null)
        => Save(Build(state, version, detail, keepNights ? ReadDates() : new List<string>(), DateTimeOffset.UtcNow, checkId));

    internal static int DeferredNights()
        => ReadDates().Count;

    /// Records one genuine deferral, including all ten nights of a maximal waiting week.
    internal static void RecordDeferredNight(string version, string reason = "office-apps-open")
        => Save(Build("blocked", version, reason, AddNight(ReadDates(), DateTime.Now), DateTimeOffset.UtcNow));

    private static void Save(JsonObject status)
    {
        try
        {
            var path = StatusPath();
            if (path is null) return;
            var temp = path + ".partial";
            File.WriteAllText(temp, status.ToJsonString(), new System.Text.UTF8Encoding(false));
            File.Move(temp, path, overwrite: true);
        }
        catch
        {
        }
    }
}

/// The persisted result of the last completed service update attempt. The console reads it on the user's next logon, which lets it
/// distinguish «just reopened after an update» from an ordinary start even though the client keeps no update marker.
/// The result vocabulary deliberately matches the UI's i18n keys; the service never writes secret or protected data into it.
internal static class LastUpdateFile
{
    internal const string FileName = "last-update.json";

    internal static readonly string[] Results = ["installed", "failed", "rolled-back", "waiting"];

    /// Reasons render through the console's reasonLabel; the codes were stable when this file was introduced, so a later
    /// status change must extend this list in every consumer rather than retire a code.
    internal static readonly string[] Reasons =
    [
        "night-window", "recovery-pending", "role-unknown", "manifest", "download",
        "office-apps-open", "office-client-busy", "office-client-not-idle"
    ];

    internal static JsonObject Build(string result, string version, DateTimeOffset now, string? reason = null)
    {
        var document = new JsonObject
        {
            ["schema"] = 1,
            ["result"] = result,
            ["version"] = version,
            ["at"] = now.ToString("O")
        };
        // The reason is the operator-facing «why» of the attempt; it is emitted only within the vocabulary the
        // console renders through reasonLabel, so a code is never shown as raw code text.
        if (reason is not null && Array.IndexOf(Reasons, reason) >= 0)
        {
            document["reason"] = reason;
        }
        return document;
    }

    internal static void Record(string installRoot, string result, string version, string? reason = null)
    {
        if (Array.IndexOf(Results, result) < 0)
        {
            return;
        }
        try
        {
            var updates = Path.Combine(installRoot, "updates");
            Directory.CreateDirectory(updates);
            var path = Path.Combine(updates, FileName);
            var temp = path + ".partial";
            File.WriteAllText(temp, Build(result, version, DateTimeOffset.UtcNow, reason).ToJsonString(), new System.Text.UTF8Encoding(false));
            File.Move(temp, path, overwrite: true);
        }
        catch
        {
            // A missing/unwritable result file merely leaves a later process unable to show a known update result.
        }
    }
}
