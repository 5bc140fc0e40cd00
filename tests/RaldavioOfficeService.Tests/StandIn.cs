using System.Runtime.CompilerServices;

namespace Raldavio.Office.Service.Tests;

// A stand-in machine of the test run's own: its registry names a temporary DataRoot, so nothing the
// service resolves through OfficePaths reaches the machine's real program data folder.
internal static class StandIn
{
    internal static readonly string Machine = Directory.CreateTempSubdirectory("raldavio-tests-").FullName;

    internal static string DataRoot => Path.Combine(Machine, "data");

#pragma warning disable CA2255
    [ModuleInitializer]
#pragma warning restore CA2255
    internal static void Start()
    {
        var key = Path.Combine(Machine, "registry", "HKLM", "SOFTWARE", "Raldavio Office Staging");
        Directory.CreateDirectory(key);
        Directory.CreateDirectory(Path.Combine(DataRoot, "runtime"));
        File.WriteAllText(Path.Combine(key, "DataRoot"), DataRoot);
        Environment.SetEnvironmentVariable("RALDAVIO_STAND_IN", Machine);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(Machine, true);
    }
}

// A temporary folder removed after the test.
public sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("raldavio-test-").FullName;

    public string this[string relative] => System.IO.Path.Combine(Path, relative);

    public void Dispose() => Directory.Delete(Path, true);
}
