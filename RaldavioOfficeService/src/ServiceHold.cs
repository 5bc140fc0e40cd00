namespace Raldavio.Office.Service;

using System.Globalization;

// A marker file in the install root that keeps the services from being started or restarted.
// It lapses on its own six hours after it was written.
internal static class ServiceHold
{
    internal const string FileName = "services-held";

    internal static bool Active(string? installRoot = null)
    {
        try
        {
            var path = Path.Combine(installRoot ?? OfficePaths.Resolve().InstallRoot, FileName);

            return File.Exists(path) && DateTime.UtcNow - File.GetLastWriteTimeUtc(path) < TimeSpan.FromHours(6);
        }
        catch
        {
            return false;
        }
    }

    internal static void Set(string installRoot)
    {
        try
        {
            File.WriteAllText(Path.Combine(installRoot, FileName), DateTime.UtcNow.ToString("o"));
        }
        catch
        {
        }
    }

    internal static void Clear(string installRoot)
    {
        try
        {
            File.Delete(Path.Combine(installRoot, FileName));
        }
        catch
        {
        }
    }

    // Puts the file's write time back to the moment recorded inside it, so touching the file
    // cannot extend the hold.
    internal static void RestoreSetTime(string installRoot)
    {
        try
        {
            var path = Path.Combine(installRoot, FileName);

            if (!File.Exists(path))
            {
                return;
            }

            if (DateTime.TryParse(File.ReadAllText(path).Trim(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var setAt))
            {
                var setAtUtc = setAt.ToUniversalTime();

                if (setAtUtc <= DateTime.UtcNow)
                {
                    File.SetLastWriteTimeUtc(path, setAtUtc);
                }
            }
        }
        catch
        {
        }
    }
}
