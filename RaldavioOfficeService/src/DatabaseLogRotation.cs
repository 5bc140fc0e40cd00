/*
 * Makes sure the database's postgresql.conf carries the hourly log-rotation settings, appending
 * them as one block when any is missing or differs. Ensure probes the folder, requires PG_VERSION
 * and postgresql.conf, and appends only when IsSet finds the current text lacking. IsSet runs both
 * the file's lines and Settings through Parse, so the check reads the written lines the same way
 * the database text is read.
 */
namespace Raldavio.Office.Service;

using System.Text;

/// <summary>
/// Writes the office database's configuration so that its logs are rotated, once.
/// </summary>
/// <remarks>
/// <para>
/// <c>log_filename = 'postgresql-%a-%H.log'</c> names one file for each hour of the
/// week, written to <c>log/</c> inside the data folder
/// ([PostgreSQL's documentation](https://www.postgresql.org/docs/current/runtime-config-logging.html)).
/// Each file is truncated when it is reused, so names stay within 168 distinct values.
/// </para>
/// <para>
/// The lines are appended, so they win over earlier values of the same settings; the
/// database reads them when it starts.
/// </para>
/// <para>
/// Written as UTF-8 with no byte-order mark.
/// </para>
/// </remarks>
internal static class DatabaseLogRotation
{
    /// <summary>
    /// Written as a comment line, which Parse skips, so it plays no part in IsSet.
    /// </summary>
    private const string Heading = "# Raldavio Office: the database's log, one file for each hour of the week";

    /// <summary>The lines that decide rotation. Appended, so each later one overrides.</summary>
    internal static readonly string[] Settings =
    {
        "logging_collector = on",
        "log_directory = 'log'",
        "log_filename = 'postgresql-%a-%H.log'",
        "log_truncate_on_rotation = on",
        "log_rotation_age = 1h",
        "log_rotation_size = 0",
    };

    internal enum Outcome
    {
        /// <summary>Every line is already in force.</summary>
        AlreadySet,

        /// <summary>The lines were written; they take effect on the next start.</summary>
        Applied,

        /// <summary>The folder could not be read at all – access is gone.</summary>
        Closed,

        /// <summary>No configuration to change – not a database folder.</summary>
        NotADatabase,

        /// <summary>The file could not be written.</summary>
        Failed,
    }

    /// <remarks>
    /// Nothing is appended when every line is already in force, so calling this again
    /// changes nothing.
    /// </remarks>
    internal static Outcome Ensure(string databaseFolder)
    {
        try
        {
            // One listing of the folder tells a folder that cannot be read apart from
            // one that is not a database.
            using (IEnumerator<string> listing = Directory.EnumerateFileSystemEntries(databaseFolder).GetEnumerator())
            {
                // Starting the enumeration throws UnauthorizedAccessException for an unreadable
                // folder, giving Closed, or DirectoryNotFoundException for a missing one, giving
                // NotADatabase.
                listing.MoveNext();
            }

            string config = Path.Combine(databaseFolder, "postgresql.conf");
            if (!File.Exists(Path.Combine(databaseFolder, "PG_VERSION")) || !File.Exists(config))
            {
                return Outcome.NotADatabase;
            }
            if (IsSet(File.ReadAllText(config)))
            {
                return Outcome.AlreadySet;
            }
            // The block begins with a newline so it never joins a last line that lacks one. All
            // six lines are written even when only one setting differs.
            try
            {
                File.AppendAllText(
                    config,
                    Environment.NewLine + Heading + Environment.NewLine
                        + string.Join(Environment.NewLine, Settings) + Environment.NewLine,
                    new UTF8Encoding(false));
            }
            catch (UnauthorizedAccessException) { return Outcome.Failed; }
            return Outcome.Applied;
        }
        catch (UnauthorizedAccessException) { return Outcome.Closed; }
        catch (DirectoryNotFoundException) { return Outcome.NotADatabase; }
        catch (Exception) { return Outcome.Failed; }
    }

    /// <summary>
    /// Whether every rotation line appears with its value – a single one left out or set
    /// otherwise is what we add to.
    /// </summary>
    internal static bool IsSet(string configuration)
    {
        Dictionary<string, string> settings = new(StringComparer.OrdinalIgnoreCase);
        foreach (string line in configuration.Split('\n'))
        {
            if (Parse(line) is (string key, string value))
            {
                // Assigning rather than adding lets a later line replace an earlier one and keeps
                // duplicate keys from throwing.
                settings[key] = value;
            }
        }
        // Every entry in Settings parses to a pair, so the null-forgiving Value cannot fail.
        // Parsing also strips the quotes, so log_directory = log and log_directory = 'log' both
        // compare as log.
        foreach (string line in Settings)
        {
            (string key, string value) = Parse(line)!.Value;
            // Keys and values compare ignoring case, so ON matches on. A file with
            // log_rotation_age = 1d fails here and makes Ensure append.
            if (!settings.TryGetValue(key, out string? set) || !string.Equals(set, value, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }
        return true;
    }

    private static (string Key, string Value)? Parse(string line)
    {
        string text = line.Trim();
        // The text is split on '\n' only, and Trim also removes a trailing '\r'.
        if (text.Length == 0 || text[0] == '#')
        {
            return null;
        }
        int equals = text.IndexOf('=');
        // No '=' (−1) or one at the start (0) gives no key, so the line is ignored.
        if (equals <= 0)
        {
            return null;
        }
        string key = text[..equals].Trim();
        string value = text[(equals + 1)..].Trim();
        // Quoted values keep any '#' inside the quotes; a bare one ends the value.
        if (value.StartsWith('\''))
        {
            int close = value.IndexOf('\'', 1);
            // For example, 'postgresql-%a-%H.log' # hourly yields postgresql-%a-%H.log. An
            // unclosed quote keeps everything after it.
            value = close > 0 ? value.Substring(1, close - 1) : value[1..];
        }
        else
        {
            int comment = value.IndexOf('#');
            // For example, 0 # no size limit yields 0.
            if (comment >= 0) { value = value[..comment].Trim(); }
        }
        return key.Length == 0 ? null : (key, value);
    }
}
