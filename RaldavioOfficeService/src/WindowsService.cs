namespace Raldavio.Office.Service;

using System.Text.RegularExpressions;

// Controls Windows services through sc.exe.
internal static class WindowsService
{
    internal static SystemTool.Result Sc(TimeSpan timeout, params string[] args)
    {
        return SystemTool.Run(SystemTool.InSystemFolder("sc.exe"), timeout, args);
    }

    // The service's state (1 stopped, 2 start pending, 3 stop pending, 4 running); 0 when the
    // service is unknown or sc fails.
    internal static int State(string name)
    {
        var result = Sc(TimeSpan.FromSeconds(15), "query", name);

        if (!result.Succeeded)
        {
            return 0;
        }

        var match = Regex.Match(result.Output, @"STATE\s*:\s*(\d+)");

        return match.Success ? int.Parse(match.Groups[1].Value) : 0;
    }
}
