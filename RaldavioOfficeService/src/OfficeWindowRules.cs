/*
 * Judges from visible window titles whether an Office process holds real work: for WINWORD, only
 * non-blank titles other than the bare app names count, while any other process counts any window,
 * even untitled.
 */
namespace Raldavio.Office.Service;

static class OfficeWindowRules
{
    internal static bool HasRealWork(
        string processName,
        IEnumerable<string> visibleWindowTitles)
    {
        // Null titles become empty and padding is trimmed, so " Word " is still treated as a start
        // title.
        var titles = visibleWindowTitles.Select(title => (title ?? "").Trim()).ToArray();
        if (processName.Equals("WINWORD", StringComparison.OrdinalIgnoreCase))
        {
            // A bare Word start surface does not count as real work.
            return titles.Any(title => title.Length > 0 && !IsWordStartTitle(title));
        }
        return titles.Length > 0;
    }

    internal static bool IsWordStartTitle(string title)
    {
        // The match is exact and case-sensitive.
        return title == "Word" || title == "Microsoft Word";
    }
}
