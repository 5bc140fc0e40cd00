namespace Raldavio.Office.Service;

using System.Text;
using System.Text.Json.Nodes;

// The office's own event log: <DataRoot>\logs\system-events.log, one JSON object a line.
internal static class SystemEventLog
{
    internal static void Report(string source, string code, string? detail, string component, int? exitCode)
    {
        Append(DataRootOrNull(), source, code, detail, component, exitCode);
    }

    // One line of the updater's log, recorded as the detail of an updater-log event.
    internal static void FromLine(string? dataRoot, string source, string component, string line)
    {
        Append(dataRoot, source, "updater-log", line, component, null);
    }

    internal static string? DataRootOrNull()
    {
        try
        {
            return OfficePaths.Resolve().DataRoot;
        }
        catch
        {
            return null;
        }
    }

    private static void Append(string? dataRoot, string source, string code, string? detail, string component, int? exitCode)
    {
        if (dataRoot == null)
        {
            return;
        }

        try
        {
            var entry = new JsonObject
            {
                ["at"] = DateTimeOffset.UtcNow.ToString("O"),
                ["source"] = source,
                ["code"] = code,
                ["component"] = component,
            };

            if (detail != null)
            {
                entry["detail"] = detail;
            }

            if (exitCode != null)
            {
                entry["exitCode"] = exitCode;
            }

            var logs = Path.Combine(dataRoot, "logs");

            Directory.CreateDirectory(logs);
            CappedLog.Append(Path.Combine(logs, "system-events.log"), entry.ToJsonString() + "\n", new UTF8Encoding(false));
        }
        catch
        {
        }
    }
}
