// Stand-in for the Windows registry, compiled into the service off Windows. A key is a folder
// under $RALDAVIO_STAND_IN/registry/HKLM (one folder for each part between backslashes) and a
// string value is a file of its name holding its text. Only the members the service calls.
namespace Microsoft.Win32;

internal enum RegistryHive
{
    LocalMachine,
}

internal enum RegistryView
{
    Registry64,
}

internal static class Registry
{
    internal static readonly RegistryKey LocalMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
}

internal sealed class RegistryKey : IDisposable
{
    private readonly string _folder;

    private RegistryKey(string folder)
    {
        _folder = folder;
    }

    internal static RegistryKey OpenBaseKey(RegistryHive hive, RegistryView view)
    {
        var machine = Environment.GetEnvironmentVariable("RALDAVIO_STAND_IN");

        return new RegistryKey(Path.Combine(string.IsNullOrEmpty(machine) ? "/tmp/raldavio-stand-in" : machine, "registry", "HKLM"));
    }

    internal RegistryKey? OpenSubKey(string name, bool writable = false)
    {
        var folder = SubFolder(name);

        return Directory.Exists(folder) ? new RegistryKey(folder) : null;
    }

    internal object? GetValue(string name)
    {
        var file = Path.Combine(_folder, name);

        return File.Exists(file) ? File.ReadAllText(file) : null;
    }

    internal void DeleteValue(string name, bool throwOnMissingValue)
    {
        var file = Path.Combine(_folder, name);

        if (!File.Exists(file))
        {
            if (throwOnMissingValue)
            {
                throw new ArgumentException("no such value: " + name);
            }

            return;
        }

        File.Delete(file);
    }

    internal void DeleteSubKeyTree(string name, bool throwOnMissingSubKey)
    {
        var folder = SubFolder(name);

        if (!Directory.Exists(folder))
        {
            if (throwOnMissingSubKey)
            {
                throw new ArgumentException("no such key: " + name);
            }

            return;
        }

        Directory.Delete(folder, true);
    }

    public void Dispose()
    {
    }

    private string SubFolder(string name)
    {
        return Path.Combine([_folder, .. name.Split('\\', StringSplitOptions.RemoveEmptyEntries)]);
    }
}
