/*
 * Finds the install root from the process's own directory and, when a versions/ActiveVersion
 * pointer exists, checks the chosen version directory before handing it back as the payload root.
 * ResolvePayloadRoot reads the pointer, checks the manifest's ECDSA signature over its raw bytes,
 * then its identity, version and key id, and finally the size and SHA-256 of eight required
 * runtime files. Every check throws instead of returning a fallback. ResolveServiceExecutable and
 * the name helpers share the same install-root rules and per-profile file names.
 */
namespace Raldavio.Office.Service;

using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

static class OfficeVersionLayout
{
    /// <summary>
    /// PublicationOnly lets racing threads each run ResolveInstallRoot, but only the first result
    /// is published, so every reader sees one root.
    /// </summary>
    static readonly Lazy<string> InstalledRootCache = new(() => ResolveInstallRoot(AppContext.BaseDirectory), LazyThreadSafetyMode.PublicationOnly);
    const string ActiveVersionFile = "ActiveVersion";
    const string ManifestFile = "RaldavioOffice.verified-manifest.json";
    const string SignatureFile = "RaldavioOffice.verified-manifest.sig";
    const long MaxManifestBytes = 16L * 1024 * 1024;

    public static string InstalledRoot => InstalledRootCache.Value;

    public static string ResolveInstallRoot(string baseDirectory)
    {
        var directory = new DirectoryInfo(Path.GetFullPath(baseDirectory));
        if (IsUpdaterWorkingCopy(directory))
        {
            return directory.Parent!.FullName;
        }
        if (IsRecoverySupportWorkingCopy(directory))
        {
            return directory.Parent!.FullName;
        }
        if (!directory.Name.Equals("bin", StringComparison.OrdinalIgnoreCase))
        {
            return directory.FullName;
        }
        var versionDirectory = directory.Parent ?? throw new InvalidDataException("install bin has no parent");
        // The bin's parent counts as a version only if it is a strict x.y.z name under a directory
        // called versions; otherwise, as in C:\R\bin, the bin's parent is the root.
        if (IsVersion(versionDirectory.Name) && versionDirectory.Parent?.Name.Equals("versions", StringComparison.OrdinalIgnoreCase) == true)
        {
            return versionDirectory.Parent.Parent?.FullName ?? throw new InvalidDataException("versioned install has no root");
        }
        return versionDirectory.FullName;
    }

    static bool IsUpdaterWorkingCopy(DirectoryInfo directory)
    {
        return directory.Name.Equals("updater", StringComparison.OrdinalIgnoreCase) &&
            directory.Parent is { } parent &&
            Directory.Exists(Path.Combine(parent.FullName, "bin"));
    }

    /// <summary>
    /// Returns false when the name or layout does not fit, but throws when the layout fits and any
    /// of the three directories is a reparse point.
    /// </summary>
    static bool IsRecoverySupportWorkingCopy(DirectoryInfo directory)
    {
        if (!directory.Name.Equals("recovery-support", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        var parent = directory.Parent;
        if (parent == null ||
            !Directory.Exists(directory.FullName) ||
            !Directory.Exists(Path.Combine(parent.FullName, "bin")))
        {
            return false;
        }
        EnsureNotReparsePoint(directory.FullName);
        EnsureNotReparsePoint(parent.FullName);
        EnsureNotReparsePoint(Path.Combine(parent.FullName, "bin"));
        return true;
    }

    public static string ResolvePayloadRoot(string installRoot, string product, string profile, string releasePublicKey)
    {
        var root = Path.GetFullPath(installRoot);
        var versionsRoot = Path.Combine(root, "versions");
        var pointer = Path.Combine(versionsRoot, ActiveVersionFile);
        // No pointer file means the flat layout, where the install root is itself the payload; a
        // directory with the pointer's name is rejected rather than read as that case.
        if (!File.Exists(pointer))
        {
            if (Directory.Exists(pointer))
            {
                throw new InvalidDataException("ActiveVersion must be a file");
            }
            return root;
        }
        EnsureNotReparsePoint(versionsRoot);
        EnsureNotReparsePoint(pointer);
        var version = File.ReadAllText(pointer).Trim();
        if (!IsVersion(version))
        {
            throw new InvalidDataException("ActiveVersion value is invalid");
        }
        // IsVersion already allows only digits and dots; the prefix test is a second guard.
        // TrimEnd keeps the prefix from ending in two separators.
        var active = Path.GetFullPath(Path.Combine(versionsRoot, version));
        if (!active.StartsWith(Path.GetFullPath(versionsRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("ActiveVersion path escaped versions root");
        }
        // EnsureNotReparsePoint reads the path's attributes, so the path must already exist here
        // for this check to pass.
        EnsureNotReparsePoint(active);
        if (!Directory.Exists(active))
        {
            throw new DirectoryNotFoundException("ActiveVersion target does not exist");
        }
        var manifestPath = Path.Combine(active, ManifestFile);
        var signaturePath = Path.Combine(active, SignatureFile);
        EnsureNotReparsePoint(manifestPath);
        EnsureNotReparsePoint(signaturePath);
        var manifestInfo = new FileInfo(manifestPath);
        // The manifest is read whole into memory, so its size is held between 1 byte and 16 MiB
        // first.
        if (!manifestInfo.Exists || manifestInfo.Length <= 0 || manifestInfo.Length > MaxManifestBytes)
        {
            throw new InvalidDataException("active payload's signed manifest is missing or too large");
        }
        var manifestBytes = File.ReadAllBytes(manifestPath);
        var signatureText = File.ReadAllText(signaturePath).Trim();
        if (signatureText.Length > 4096 || signatureText.Length == 0)
        {
            throw new InvalidDataException("active payload signature is invalid");
        }
        // Text that is not valid base64 throws FormatException here.
        var signature = Convert.FromBase64String(signatureText);
        // The signature is checked over the exact file bytes before any JSON is parsed, so the
        // fields below are only read from signed content.
        if (!SignedReleaseManifest.IsSigned(manifestBytes, signature, releasePublicKey))
        {
            throw new CryptographicException("active payload manifest signature is invalid");
        }
        using var document = JsonDocument.Parse(manifestBytes);
        var manifest = document.RootElement;
        // GetProperty throws KeyNotFoundException when a field is missing, so an incomplete
        // manifest fails instead of matching.
        if (!SignedReleaseManifest.IdentityMatches(manifest, product, profile) ||
            manifest.GetProperty("version").GetString() != version)
        {
            throw new InvalidDataException("ActiveVersion does not match its signed release manifest");
        }
        if (!SignedReleaseManifest.KeyIdMatches(manifest.GetProperty("keyId").GetString(), releasePublicKey))
        {
            throw new InvalidDataException("active payload manifest key id mismatch");
        }
        var inventory = manifest.GetProperty("files");
        // The bin/ names follow the profile, so a staging payload must list the staging client and
        // service files.
        foreach (var required in new[] {
            "node/node.exe",
            "runtime/supervisor.mjs",
            "pgsql/bin/postgres.exe",
            "app/server.js",
            "bin/" + ClientExecutable(profile),
            "bin/" + ClientAssembly(profile),
            "bin/" + ServiceExecutable(profile),
            "bin/" + ServiceAssembly(profile)
        })
        {
            VerifyInventoryFile(active, inventory, required);
        }
        return active;
    }

    public static string ResolveServiceExecutable(string baseDirectory, string profile)
    {
        var root = ResolveInstallRoot(baseDirectory);
        var stable = Path.Combine(root, "bin", ServiceExecutable(profile));
        var versionsRoot = Path.Combine(root, "versions");
        var pointer = Path.Combine(versionsRoot, ActiveVersionFile);
        // A pointer means the versioned layout, which needs the stable bin copy; without a pointer
        // the stable copy is still used if present, else the copy beside baseDirectory.
        if (Directory.Exists(pointer))
        {
            throw new InvalidDataException("ActiveVersion must be a file");
        }
        if (File.Exists(pointer))
        {
            if (!File.Exists(stable)) throw new FileNotFoundException("stable Office service executable is missing", stable);
            EnsureNotReparsePoint(stable);
            return stable;
        }
        return File.Exists(stable)
            ? stable
            : Path.Combine(Path.GetFullPath(baseDirectory), ServiceExecutable(profile));
    }

    /// <summary>
    /// Only the exact, case-sensitive value "staging" selects the staging names; any other profile
    /// gets the stable ones.
    /// </summary>
    public static string ClientExecutable(string profile) => profile == "staging" ? "RaldavioOfficeStaging.exe" : "RaldavioOffice.exe";
    public static string ServiceExecutable(string profile) => profile == "staging" ? "RaldavioOfficeStagingService.exe" : "RaldavioOfficeService.exe";
    public static string ClientAssembly(string profile) => profile == "staging" ? "RaldavioOfficeStaging.dll" : "RaldavioOffice.dll";
    public static string ServiceAssembly(string profile) => profile == "staging" ? "RaldavioOfficeStagingService.dll" : "RaldavioOfficeService.dll";
    public static string LauncherExecutable(string profile) => profile == "staging" ? "RaldavioOfficeStagingLauncher.exe" : "RaldavioOfficeLauncher.exe";

    static void VerifyInventoryFile(string payloadRoot, JsonElement inventory, string relativePath)
    {
        // The first entry whose path equals relativePath exactly, case and forward slashes
        // included, is used. When none matches, the default element has ValueKind Undefined.
        var item = inventory.EnumerateArray().FirstOrDefault(value =>
            value.TryGetProperty("path", out var path) && path.ValueKind == JsonValueKind.String && path.GetString() == relativePath);
        if (item.ValueKind == JsonValueKind.Undefined)
        {
            throw new InvalidDataException("active payload inventory is missing required runtime: " + relativePath);
        }
        var expectedSize = item.GetProperty("size").GetInt64();
        var expectedHash = item.GetProperty("sha256").GetString();
        // The hash must be exactly 64 hex characters, the length of a SHA-256 digest written in
        // hex.
        if (expectedSize < 0 || expectedHash == null || !Regex.IsMatch(expectedHash, "^[0-9A-Fa-f]{64}$", RegexOptions.CultureInvariant))
        {
            throw new InvalidDataException("active payload inventory entry is malformed: " + relativePath);
        }
        var root = Path.GetFullPath(payloadRoot);
        var path = Path.GetFullPath(Path.Combine(root, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        if (!path.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("active payload path escaped its version directory");
        }
        // Each parent directory is checked in turn; for pgsql/bin/postgres.exe that is
        // <root>\pgsql, then <root>\pgsql\bin, then the file itself below.
        var current = root;
        var parts = relativePath.Split('/');
        for (var index = 0; index < parts.Length - 1; index++)
        {
            current = Path.Combine(current, parts[index]);
            EnsureNotReparsePoint(current);
            if ((File.GetAttributes(current) & FileAttributes.Directory) == 0)
            {
                throw new InvalidDataException("active payload directory is missing: " + relativePath);
            }
        }
        EnsureNotReparsePoint(path);
        if ((File.GetAttributes(path) & FileAttributes.Directory) != 0)
        {
            throw new InvalidDataException("active payload file is a directory");
        }
        // FileShare.Read keeps writers out while the length and hash are taken, so both describe
        // the same content.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // A cheap length check first means a file of the wrong size is rejected without being
        // hashed.
        if (stream.Length != expectedSize)
        {
            throw new InvalidDataException("active payload file size does not match its signed inventory: " + relativePath);
        }
        // ToHexString gives uppercase hex and the manifest may use either case, so the two are
        // compared ignoring case.
        var actual = Convert.ToHexString(SHA256.HashData(stream));
        if (!actual.Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
        {
            throw new CryptographicException("active payload file hash does not match its signed inventory: " + relativePath);
        }
    }

    static bool IsVersion(string? value)
    {
        return value != null && Regex.IsMatch(value, @"^(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)$", RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// File.GetAttributes throws when the path does not exist, so passing this check also means the
    /// path exists.
    /// </summary>
    static void EnsureNotReparsePoint(string path)
    {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
        {
            throw new InvalidDataException("versioned install path contains a reparse point");
        }
    }
}
