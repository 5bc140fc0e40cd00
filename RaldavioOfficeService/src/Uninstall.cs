/*
 * Removes the service's system footprint and its stored data when the product is uninstalled.
 * RemoveSystem undoes a hidden share, a firewall rule and a local account. PurgeData works out
 * which data and documents folders may be deleted, refuses with 2 when a root looks unsafe, and
 * deletes every root it accepts while keeping documents folders nested inside it. Before a root is
 * deleted, folder-owner markers listed inside it are cleared, because those lists go away with the
 * root. Deletion takes ownership and grants administrators access through system tools, then
 * confirms the folder is gone.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32;

namespace Raldavio.Office.Service;

internal static class Uninstall {
    /// <summary>
    /// A null server argument targets the local machine; the returned status codes are not checked
    /// by the callers here.
    /// </summary>
    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetShareDel(string? server, string name, int reserved);
    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetUserDel(string? server, string user);

    /// <summary>
    /// Each step runs whether or not the one before it succeeded, so this returns 0 even when the
    /// share, rule or account was already absent.
    /// </summary>
    public static int RemoveSystem() {
        NetShareDel(null, "RaldavioOffice$", 0);
        Run(Path.Combine(Environment.SystemDirectory, "netsh.exe"), "advfirewall", "firewall", "delete", "rule", "name=Raldavio Office - files");
        NetUserDel(null, "RaldavioOfficeFiles");
        try {
            using RegistryKey? users = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon\SpecialAccounts\UserList", true);
            // Clears the entry under Winlogon's SpecialAccounts\UserList for the deleted account;
            // passing false means a missing value does not throw.
            users?.DeleteValue("RaldavioOfficeFiles", false);
        } catch { }
        return 0;
    }

    /// <summary>
    /// Returns 0 after purging, or 2 without deleting anything when a data root is unsupported,
    /// sits on a reparse point, or lies inside a documents root.
    /// </summary>
    public static int PurgeData() {
        string? configured = null;
        string? configuredDocuments = null;
        try {
            using RegistryKey? key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Raldavio Office Staging");
            configured = key?.GetValue("DataRoot") as string;
            configuredDocuments = key?.GetValue("DocumentsRoot") as string;
        } catch { }
        var roots = new List<string>();
        var documentsRoots = new List<string>();
        // A configured DataRoot is used only when it is fully qualified. Its documents subfolder
        // is always listed, and it becomes the documents default when DocumentsRoot is missing or
        // relative.
        if (!string.IsNullOrWhiteSpace(configured) && Path.IsPathFullyQualified(configured)) {
            configured = Path.GetFullPath(configured);
            roots.Add(configured);
            documentsRoots.Add(Path.Combine(configured, "documents"));
            if (string.IsNullOrWhiteSpace(configuredDocuments) || !Path.IsPathFullyQualified(configuredDocuments)) {
                configuredDocuments = Path.Combine(configured, "documents");
            }
        }
        string programData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Raldavio Office Staging");
        // The legacy folder is never added to roots itself. It is purged only when DataRoot points
        // at it, because it is accepted as a supported root below.
        string legacyData = Path.GetFullPath(Path.Combine(OfficeVersionLayout.InstalledRoot, "data"));
        roots.Add(programData);
        if (!string.IsNullOrWhiteSpace(configuredDocuments) && Path.IsPathFullyQualified(configuredDocuments)) {
            documentsRoots.Add(Path.GetFullPath(configuredDocuments));
        }
        documentsRoots.Add(Path.Combine(programData, "documents"));
        // Roots that do not exist are dropped; documents roots are kept whether or not they exist,
        // since they only mark what to preserve.
        List<string> distinctRoots = roots.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(Directory.Exists).ToList();
        List<string> distinctDocumentsRoots = documentsRoots.Select(Path.GetFullPath)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var supportedDataRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            NormalizePath(legacyData),
            NormalizePath(programData)
        };
        // Example: DataRoot D:\Office is neither the legacy folder nor ProgramData\Raldavio Office
        // Staging, so the whole purge returns 2.
        if (distinctRoots.Any(root => IsUnsafePurgeRoot(root, supportedDataRoots))) { return 2; }
        // A data root equal to or inside a documents root would delete the documents, so this also
        // refuses.
        if (distinctRoots.Any(root =>
                distinctDocumentsRoots.Any(documents => IsSamePathOrInside(documents, root)))) {
            return 2;
        }
        foreach (string root in distinctRoots) {
            // Runs first because the document-roots.json files it reads live under the root about
            // to be deleted.
            ReleaseDocumentFolders(root);
            string[] preservedDocuments = distinctDocumentsRoots.Where(documents => IsSamePathOrInside(root, documents)).ToArray();
            if (preservedDocuments.Length > 0) {
                DeleteTreeExceptDocuments(root, preservedDocuments);
            } else {
                DeleteTree(root);
            }
        }
        // Reached only when no root was refused and no deletion threw, so a refused purge leaves
        // the key in place.
        try { RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).DeleteSubKeyTree(@"SOFTWARE\Raldavio Office Staging", false); } catch { }
        return 0;
    }

    /// <summary>
    /// Trailing separators are trimmed except on a drive root: "C:\Data\" becomes "C:\Data", while
    /// "C:\" stays "C:\".
    /// </summary>
    private static string NormalizePath(string path) {
        string full = Path.GetFullPath(path);
        string root = Path.GetPathRoot(full)!;
        return string.Equals(full, root, StringComparison.OrdinalIgnoreCase) ? root : full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    private static bool IsUnsafePurgeRoot(string root, IReadOnlySet<string> supportedDataRoots) {
        string normalized = NormalizePath(root);
        // Network paths and bare drive roots are refused, and every ancestor is checked so that no
        // link redirects the delete.
        if (normalized.StartsWith(@"\\", StringComparison.Ordinal)) { return true; }
        if (string.Equals(normalized, Path.GetPathRoot(normalized), StringComparison.OrdinalIgnoreCase)) { return true; }
        if (!supportedDataRoots.Contains(normalized)) { return true; }
        for (DirectoryInfo? current = new(normalized); current is not null; current = current.Parent) {
            if ((current.Attributes & FileAttributes.ReparsePoint) != 0) { return true; }
        }
        return false;
    }

    private static bool IsSamePathOrInside(string parent, string candidate) {
        string normalizedParent = NormalizePath(parent);
        string normalizedCandidate = NormalizePath(candidate);
        if (string.Equals(normalizedParent, normalizedCandidate, StringComparison.OrdinalIgnoreCase)) { return true; }
        // Adding the separator prevents prefix matches: parent C:\Data does not contain C:\Data2,
        // but it does contain C:\Data\x.
        string separatedParent = Path.EndsInDirectorySeparator(normalizedParent)
            ? normalizedParent : normalizedParent + Path.DirectorySeparatorChar;
        return normalizedCandidate.StartsWith(separatedParent, StringComparison.OrdinalIgnoreCase);
    }

    private static void DeleteTreeExceptDocuments(string root, IReadOnlyCollection<string> documentsRoots) {
        foreach (string entry in Directory.EnumerateFileSystemEntries(root).ToArray()) {
            DeleteEntryExceptDocuments(entry, documentsRoots);
        }
    }

    /// <summary>
    /// An entry that is a documents root is skipped. An entry that holds one is walked child by
    /// child, and anything else is deleted whole.
    /// </summary>
    private static void DeleteEntryExceptDocuments(string entry, IReadOnlyCollection<string> documentsRoots) {
        string full = Path.GetFullPath(entry);
        if (documentsRoots.Any(documents => string.Equals(
                NormalizePath(full), NormalizePath(documents), StringComparison.OrdinalIgnoreCase))) {
            return;
        }
        string[] protectedParents = documentsRoots.Where(documents => IsSamePathOrInside(full, documents)).ToArray();
        if (protectedParents.Length > 0) {
            FileAttributes attributes = File.GetAttributes(full);
            // The exception is not caught in PurgeData, so remaining entries, later roots and the
            // registry key are left untouched.
            if ((attributes & FileAttributes.Directory) == 0 || (attributes & FileAttributes.ReparsePoint) != 0) {
                throw new IOException("The documents path crosses a non-directory or reparse point.");
            }
            foreach (string child in Directory.EnumerateFileSystemEntries(full).ToArray()) {
                // Only the documents roots under this entry are passed down, narrowing the set at
                // each level.
                DeleteEntryExceptDocuments(child, protectedParents);
            }
            return;
        }
        DeleteEntry(full);
    }

    private static void DeleteEntry(string path) {
        FileAttributes attributes = File.GetAttributes(path);
        // Ordinary directories go through the recursive DeleteTree; a reparse point is removed as
        // the link itself through a non-recursive delete.
        if ((attributes & FileAttributes.Directory) != 0 && (attributes & FileAttributes.ReparsePoint) == 0) {
            DeleteTree(path);
            return;
        }
        if ((attributes & FileAttributes.ReparsePoint) == 0) {
            string system = Environment.SystemDirectory;
            Run(Path.Combine(system, "takeown.exe"), "/F", path);
            // Ownership and access changes apply only to plain entries, not to reparse points.
            Run(Path.Combine(system, "icacls.exe"), path, "/grant", "*S-1-5-32-544:F", "/C", "/Q");
        }
        if ((attributes & FileAttributes.Directory) != 0) {
            Directory.Delete(path, false);
        } else {
            File.Delete(path);
        }
    }

    /// <summary>
    /// Remove folder ownership markers whose organisation matches the document root registry that lists them.
    /// </summary>
    private static void ReleaseDocumentFolders(string dataRoot) {
        // Only files named document-roots.json with ".raldavio-file-node" in their path are read.
        // Reparse points are not followed and unreadable folders are skipped.
        IEnumerable<string> files;
        var options = new EnumerationOptions {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint
        };
        try {
            files = Directory.EnumerateFiles(dataRoot, "document-roots.json", options)
                .Where(file => file.Contains(".raldavio-file-node", StringComparison.OrdinalIgnoreCase))
                .ToList();
        } catch {
            return;
        }
        const string ownerFileName = ".raldavio-folder-owner.json";
        foreach (string file in files) {
            try {
                using JsonDocument document = JsonDocument.Parse(File.ReadAllText(file));
                // A missing orgId property throws and is caught below, skipping that file; an
                // empty orgId or a missing roots object skips it too.
                string orgId = document.RootElement.GetProperty("orgId").GetString() ?? "";
                if (orgId.Length == 0 || !document.RootElement.TryGetProperty("roots", out JsonElement roots)) { continue; }
                foreach (JsonProperty property in roots.EnumerateObject()) {
                    string physical = property.Value.GetString() ?? "";
                    if (physical.Length == 0 || !Path.IsPathFullyQualified(physical)) { continue; }
                    string owner = Path.Combine(physical, ownerFileName);
                    try {
                        // A marker is deleted only when it exists, is at most 1024 bytes, and
                        // names the same orgId. A failure on one marker does not stop the others.
                        if (!File.Exists(owner) || new FileInfo(owner).Length > 1024) { continue; }
                        using JsonDocument ownerDocument = JsonDocument.Parse(File.ReadAllText(owner));
                        if (ownerDocument.RootElement.TryGetProperty("orgId", out JsonElement markerOrgId)
                            && markerOrgId.GetString() == orgId) {
                            File.Delete(owner);
                        }
                    } catch { }
                }
            } catch { }
        }
    }

    private static void DeleteTree(string folder) {
        string sys = Environment.SystemDirectory;
        // Ownership and the administrators' full-control grant are applied recursively before the
        // delete; the \\?\ prefix allows extended-length paths.
        Run(Path.Combine(sys, "takeown.exe"), "/F", folder, "/R", "/D", "Y");
        Run(Path.Combine(sys, "icacls.exe"), "\\\\?\\" + folder, "/grant", "*S-1-5-32-544:(OI)(CI)F", "/T", "/C", "/Q");
        Run(Path.Combine(sys, "cmd.exe"), "/c", "rd", "/s", "/q", "\\\\?\\" + folder);
        try {
            // Failures of the tools are swallowed by Run, so success is judged here: if the folder
            // can still be reached, an IOException is thrown.
            File.GetAttributes(folder);
            throw new IOException("The office data directory could not be removed.");
        } catch (FileNotFoundException) {
        } catch (DirectoryNotFoundException) {
        }
    }

    private static void Run(string file, params string[] args) {
        // Each tool gets up to 60 minutes, and any exception from launching or waiting is ignored.
        try { SystemTool.Run(file, TimeSpan.FromMinutes(60), args); } catch { }
    }
}
