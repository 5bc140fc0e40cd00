namespace Raldavio.Office.Service;

using Microsoft.Win32;

// The office's folders on this machine: the install root this executable runs from, and the data
// root the registry names (when fully qualified), else the machine's program data folder.
internal sealed record OfficePaths(string InstallRoot, string DataRoot)
{
    internal string RuntimeDir => Path.Combine(DataRoot, "runtime");

    internal string BackupsDir => Path.Combine(DataRoot, "backups");

    internal string DatabaseDir => Path.Combine(DataRoot, "pgdata");

    // Worked out only when read: resolving the payload root verifies and hashes the signed payload.
    internal string PgBin => Path.Combine(
        OfficeVersionLayout.ResolvePayloadRoot(InstallRoot, OfficeBuildProfile.ProductId, OfficeBuildProfile.Profile, OfficeBuildProfile.ReleasePublicKey),
        "pgsql",
        "bin");

    internal static OfficePaths Resolve()
    {
        string? configured;

        using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(OfficeBuildProfile.RegistryKey))
        {
            configured = key?.GetValue("DataRoot") as string;
        }

        var dataRoot = !string.IsNullOrWhiteSpace(configured) && Path.IsPathFullyQualified(configured)
            ? Path.GetFullPath(configured)
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Raldavio Office Staging");

        return new OfficePaths(OfficeVersionLayout.InstalledRoot, dataRoot);
    }
}
