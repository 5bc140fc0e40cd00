using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;

namespace Raldavio.Office.Service;

// Resolves the real OS paths for a signed, versioned Office payload.
//
// Call ResolveInstallRoot first, then ResolvePayloadRoot with the trusted
// signing key. In the two-stage layout the stable root provides bin/ and
// versions/ActiveVersion, while the active versions/<version> directory owns
// bin, node, runtime, pgsql, app and the exact file inventory.
internal static class OfficeVersionLayout
{
    private const string ActiveVersionFile = "ActiveVersion";
    private const string ManifestFile = "RaldavioOffice.verified-manifest.json";
    private const string SignatureFile = "RaldavioOffice.verified-manifest.sig";
    private const long MaxManifestBytes = 16L * 1024 * 1024;

    // Two-stage layout: the stable install root. It holds bin/ and the
    // versions/ directory; versions/<version> holds the signed payload.
    // Memoised because the process executable's own directory is an invariant.
    private static readonly Lazy<string> InstalledRootCache = new(
        () => ResolveInstallRoot(AppContext.BaseDirectory),
        LazyThreadSafetyMode.PublicationOnly);

    // The real OS root directory of the running install, resolved from this
    // process's own directory. Memoised -- every reader uses the same root.
    public static string InstalledRoot => InstalledRootCache.Value;

    // Locates the install root given the process's own directory: the parent
    // of an updater or recovery-support working copy, the root above
    // versions/<version>/bin, or bin's parent otherwise:
    //   <install root>\updater\RaldavioOfficeStagingService.exe
    //   <install root>\bin\RaldavioOfficeStagingLauncher.exe
    // Any other directory is taken as the root itself.
    public static string ResolveInstallRoot(string baseDirectory)
    {
        var dir = new DirectoryInfo(Path.GetFullPath(baseDirectory));

        // A recovery or root-maintenance helper's real OS root is one level up.
        if (IsUpdaterWorkingCopy(dir))
        {
            return dir.Parent!.FullName;
        }

        // Root-core support is elevated in place, from <root>\recovery-support.
        if (IsRecoverySupportWorkingCopy(dir))
        {
            return dir.Parent!.FullName;
        }

        if (!dir.Name.Equals("bin", StringComparison.OrdinalIgnoreCase))
        {
            return dir.FullName;
        }

        var parent = dir.Parent ?? throw new InvalidDataException(
            "install bin has no parent");
        if (IsVersion(parent.Name))
        {
            if (parent.Parent?.Name.Equals(
                    "versions", StringComparison.OrdinalIgnoreCase) == true)
            {
                return parent.Parent.Parent?.FullName
                    ?? throw new InvalidDataException(
                        "versioned install has no root");
            }
        }

        return parent.FullName;
    }

    private static bool IsUpdaterWorkingCopy(DirectoryInfo directory)
    {
        return directory.Name.Equals(
                   "updater", StringComparison.OrdinalIgnoreCase)
               && directory.Parent is { } parent
               && Directory.Exists(Path.Combine(parent.FullName, "bin"));
    }

    private static bool IsRecoverySupportWorkingCopy(DirectoryInfo directory)
    {
        if (!directory.Name.Equals(
                "recovery-support", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (directory.Parent is not { } parent
            || !Directory.Exists(directory.FullName)
            || !Directory.Exists(Path.Combine(parent.FullName, "bin")))
        {
            return false;
        }

        // A root-core updater may elevate from its private in-place payload.
        // Reject reparse points so the directory cannot merely look like a
        // production install root.
        EnsureNotReparsePoint(directory.FullName);
        EnsureNotReparsePoint(parent.FullName);
        EnsureNotReparsePoint(Path.Combine(parent.FullName, "bin"));
        return true;
    }

    // Resolves the signed payload root.
    //
    // When the versioned two-stage layout is active -- an ActiveVersion file
    // at <installRoot>\versions\ -- the payload root is
    // <installRoot>\versions\<version>, after its signed manifest, identity,
    // key id and required runtime files have been verified.
    //
    // When the layout is not active, <installRoot> itself is the payload root.
    // A broken ActiveVersion or a malformed version value fails closed rather
    // than silently running an unsigned prior payload.
    //
    // The active directory, the manifest, the signature and every required
    // runtime file are rejected at any reparse point.
    public static string ResolvePayloadRoot(
        string installRoot,
        string product,
        string profile,
        string releasePublicKey)
    {
        var installPath = Path.GetFullPath(installRoot);
        var versionsRoot = Path.Combine(installPath, "versions");
        var activePointer = Path.Combine(versionsRoot, ActiveVersionFile);
        if (!File.Exists(activePointer))
        {
            if (Directory.Exists(activePointer))
            {
                throw new InvalidDataException(
                    "ActiveVersion must be a file");
            }
            return installPath;
        }
        // No FileShare.None lock: the launcher may read while a concurrent root
        // staging writes a new version. The signed manifest is authoritative.
        EnsureNotReparsePoint(versionsRoot);
        EnsureNotReparsePoint(activePointer);
        var version = File.ReadAllText(activePointer).Trim();
        if (!IsVersion(version))
        {
            throw new InvalidDataException("ActiveVersion value is invalid");
        }

        var activeRoot = Path.GetFullPath(
            Path.Combine(versionsRoot, version));
        if (!activeRoot.StartsWith(
                Path.GetFullPath(versionsRoot) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("ActiveVersion path escaped versions root");
        }
        EnsureNotReparsePoint(activeRoot);
        if (!Directory.Exists(activeRoot))
        {
            throw new DirectoryNotFoundException("ActiveVersion target does not exist");
        }

        var manifestPath = Path.Combine(activeRoot, ManifestFile);
        var signaturePath = Path.Combine(activeRoot, SignatureFile);
        EnsureNotReparsePoint(manifestPath);
        EnsureNotReparsePoint(signaturePath);
        var manifestInfo = new FileInfo(manifestPath);
        if (!manifestInfo.Exists || manifestInfo.Length <= 0
            || manifestInfo.Length > MaxManifestBytes)
        {
            throw new InvalidDataException(
                "active payload's signed manifest is missing or too large");
        }

        var manifestBytes = File.ReadAllBytes(manifestPath);
        var signatureBase64 = File.ReadAllText(signaturePath).Trim();
        if (signatureBase64.Length > 4096
            || signatureBase64.Length == 0)
        {
            throw new InvalidDataException(
                "active payload signature is invalid");
        }
        var signature = Convert.FromBase64String(signatureBase64);
        if (!SignedReleaseManifest.IsSigned(
                manifestBytes, signature, releasePublicKey))
        {
            throw new CryptographicException(
                "active payload manifest signature is invalid");
        }

        using var document = JsonDocument.Parse(manifestBytes);
        var manifest = document.RootElement;
        if (!SignedReleaseManifest.IdentityMatches(
                manifest, product, profile)
            || manifest.GetProperty("version").GetString() != version)
        {
            throw new InvalidDataException(
                "ActiveVersion does not match its signed release manifest");
        }

        if (!SignedReleaseManifest.KeyIdMatches(
                manifest.GetProperty("keyId").GetString(), releasePublicKey))
        {
            throw new InvalidDataException(
                "active payload manifest key id mismatch");
        }

        var inventory = manifest.GetProperty("files");
        var requiredRuntimeFiles = new[]
        {
            "node/node.exe",
            "runtime/supervisor.mjs",
            "pgsql/bin/postgres.exe",
            "app/server.js",
            $"bin/{ClientExecutable(profile)}",
            $"bin/{ClientAssembly(profile)}",
            $"bin/{ServiceExecutable(profile)}",
            $"bin/{ServiceAssembly(profile)}",
        };
        foreach (var requiredRuntimeFile in requiredRuntimeFiles)
        {
            VerifyInventoryFile(
                activeRoot, inventory, requiredRuntimeFile);
        }
        return activeRoot;
    }

    // The Windows service executable's path: the stable bin copy when the
    // versioned layout is active or present, else the same-directory copy.
    public static string ResolveServiceExecutable(
        string baseDirectory, string profile)
    {
        var installRoot = ResolveInstallRoot(baseDirectory);
        var stableExecutable = Path.Combine(
            installRoot, "bin", ServiceExecutable(profile));
        var versionsRoot = Path.Combine(installRoot, "versions");
        var activePointer = Path.Combine(versionsRoot, ActiveVersionFile);

        if (Directory.Exists(activePointer))
        {
            throw new InvalidDataException("ActiveVersion must be a file");
        }

        if (File.Exists(activePointer))
        {
            if (!File.Exists(stableExecutable))
            {
                throw new FileNotFoundException(
                    "stable Office service executable is missing",
                    stableExecutable);
            }
            EnsureNotReparsePoint(stableExecutable);
            return stableExecutable;
        }

        if (File.Exists(stableExecutable))
        {
            return stableExecutable;
        }

        // Keep the legacy layout loadable by its same-directory service
        // executable.
        return Path.Combine(Path.GetFullPath(baseDirectory),
            ServiceExecutable(profile));
    }

    // Executable and assembly names for the staging and stable profiles.
    public static string ClientExecutable(string profile) =>
        profile == "staging" ? "RaldavioOfficeStaging.exe" : "RaldavioOffice.exe";

    public static string ServiceExecutable(string profile) =>
        profile == "staging" ? "RaldavioOfficeStagingService.exe" : "RaldavioOfficeService.exe";

    public static string ClientAssembly(string profile) =>
        profile == "staging" ? "RaldavioOfficeStaging.dll" : "RaldavioOffice.dll";

    public static string ServiceAssembly(string profile) =>
        profile == "staging" ? "RaldavioOfficeStagingService.dll" : "RaldavioOfficeService.dll";

    public static string LauncherExecutable(string profile) =>
        profile == "staging" ? "RaldavioOfficeStagingLauncher.exe" : "RaldavioOfficeLauncher.exe";

    // Tamper-verifies one runtime file entry: the relative path must resolve
    // inside the version directory, carry a well-formed SHA-256, and match the
    // signed inventory's size and hash. The file is held open with share-read
    // while it is measured and hashed.
    private static void VerifyInventoryFile(
        string payloadRoot, JsonElement inventory, string relativePath)
    {
        var item = inventory.EnumerateArray().FirstOrDefault(
            candidate => candidate.TryGetProperty("path", out var value)
                && value.ValueKind == JsonValueKind.String
                && value.GetString() == relativePath);
        if (item.ValueKind == JsonValueKind.Undefined)
        {
            throw new InvalidDataException(
                "active payload inventory is missing required runtime: " + relativePath);
        }

        var expectedSize = item.GetProperty("size").GetInt64();
        var expectedHash = item.GetProperty("sha256").GetString();
        if (expectedSize < 0 || expectedHash is null
            || !Regex.IsMatch(expectedHash, "^[0-9A-Fa-f]{64}$",
                RegexOptions.CultureInvariant))
        {
            throw new InvalidDataException(
                "active payload inventory entry is malformed: " + relativePath);
        }

        var rootPath = Path.GetFullPath(payloadRoot);
        var fullPath = Path.GetFullPath(Path.Combine(
            rootPath, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        if (!fullPath.StartsWith(
                rootPath + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "active payload path escaped its version directory");
        }

        var parent = rootPath;
        var components = relativePath.Split('/');
        for (var index = 0; index < components.Length - 1; index++)
        {
            parent = Path.Combine(parent, components[index]);
            EnsureNotReparsePoint(parent);
            if ((File.GetAttributes(parent) & FileAttributes.Directory) == 0)
            {
                throw new InvalidDataException(
                    "active payload directory is missing: " + relativePath);
            }
        }

        EnsureNotReparsePoint(fullPath);
        if ((File.GetAttributes(fullPath) & FileAttributes.Directory) != 0)
        {
            throw new InvalidDataException("active payload file is a directory");
        }

        using var stream = new FileStream(
            fullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        var actualSize = stream.Length;
        if (actualSize != expectedSize)
        {
            throw new InvalidDataException(
                "active payload file size does not match its signed inventory: "
                + relativePath);
        }

        var actualHash = Convert.ToHexString(SHA256.HashData(stream));
        if (!actualHash.Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
        {
            throw new CryptographicException(
                "active payload file hash does not match its signed inventory: "
                + relativePath);
        }
    }

    private static bool IsVersion(string? value) =>
        value is not null && Regex.IsMatch(value,
            "^(0|[1-9][0-9]*)\\.(0|[1-9][0-9]*)\\.(0|[1-9][0-9]*)$",
            RegexOptions.CultureInvariant);

    // Rejects reparse points (junctions, symbolic links, cloud placeholders)
    // at each install-root traversal step.
    private static void EnsureNotReparsePoint(string path)
    {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
        {
            throw new InvalidDataException(
                "versioned install path contains a reparse point");
        }
    }
}

// Pure signed-manifest helpers: signature and key id checks, manifest
// identity, and feed URI rules.
internal static class SignedReleaseManifest
{
    internal static bool IsSigned(
        byte[] manifestBytes, byte[] signature, string releasePublicKey)
    {
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(
            Convert.FromBase64String(releasePublicKey), out _);
        return ecdsa.VerifyData(
            manifestBytes,
            signature,
            HashAlgorithmName.SHA256,
            DSASignatureFormat.Rfc3279DerSequence);
    }

    internal static string KeyId(string releasePublicKey)
    {
        var publicKeyBytes = Convert.FromBase64String(releasePublicKey);
        return "sha256:" + Convert.ToHexString(
            SHA256.HashData(publicKeyBytes));
    }

    internal static bool KeyIdMatches(
        string? claimedKeyId, string releasePublicKey)
    {
        return claimedKeyId is not null
            && CryptographicOperations.FixedTimeEquals(
                System.Text.Encoding.UTF8.GetBytes(KeyId(releasePublicKey)),
                System.Text.Encoding.UTF8.GetBytes(claimedKeyId));
    }

    internal static string ChannelFor(string profile) =>
        profile == "staging" ? "staging" : "stable";

    internal static bool IdentityMatches(
        JsonElement manifest, string expectedProduct,
        string expectedProfile)
    {
        return manifest.GetProperty("schemaVersion").GetInt32() == 1
            && manifest.GetProperty("product").GetString()==expectedProduct
            && manifest.GetProperty("profile").GetString()==expectedProfile
            && manifest.GetProperty("channel").GetString()==ChannelFor(
                expectedProfile);
    }

    internal static Uri SignatureUri(Uri feed)
    {
        return new UriBuilder(feed) { Path = feed.AbsolutePath + ".sig" }.Uri;
    }

    internal static bool IsAllowedInstallerScheme(Uri feed, Uri installer)
    {
        return installer.Scheme == Uri.UriSchemeHttps
               || (installer.Scheme == Uri.UriSchemeFile
                   && feed.Scheme == Uri.UriSchemeFile);
    }
}
