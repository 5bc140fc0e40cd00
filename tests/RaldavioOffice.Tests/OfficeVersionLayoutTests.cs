/*
 * Checks how OfficeVersionLayout finds the install root from a process folder and which folder it
 * hands out as the payload: the root itself while no versions/ActiveVersion exists, otherwise
 * versions/<version> only once its signed manifest checks out. Each test instance gets its own
 * temporary root and its own P-256 key. SignedPayload lays out a complete payload signed by that
 * key, and Resolve passes the key's public half in as the trusted release key. The tests then
 * spoil one thing (the pointer, the signature, an identity field, a file or the inventory) and
 * check which exception type comes out.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace Raldavio.Office.Service.Tests;

// Compiled in both test projects: here against the launcher's own OfficeVersionLayout and
// SignedReleaseManifest, in the service tests against the service's copies.
public class OfficeVersionLayoutTests : IDisposable
{
    /// <summary>
    /// Identity the resolver is asked for; SignedPayload writes these same values into the
    /// manifest, so any changed manifest field disagrees with them.
    /// </summary>
    private const string Product = "raldavio-office-staging";
    private const string Profile = "staging";

    /// <summary>
    /// A fresh folder per instance, since xUnit builds one instance for each test case; Dispose
    /// deletes it recursively.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("raldavio-layout-").FullName;
    /// <summary>
    /// Generated per instance, so no signature made in one test can verify in another.
    /// </summary>
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public void Dispose()
    {
        _key.Dispose();
        Directory.Delete(_root, true);
    }

    /// <summary>
    /// Base64 SubjectPublicKeyInfo of the test key: the form ResolvePayloadRoot takes as the
    /// trusted key and SignedReleaseManifest.KeyId turns into the manifest's keyId.
    /// </summary>
    private string PublicKey => Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo());

    /// <summary>
    /// Must match the "1.2.3" that SignedPayload writes into both the manifest and the
    /// ActiveVersion pointer.
    /// </summary>
    private string Active => Path.Combine(_root, "versions", "1.2.3");

    /// <summary>
    /// A null key falls back to the test's own key; passing another key checks that only the given
    /// key is trusted.
    /// </summary>
    private string Resolve(string? key = null) => OfficeVersionLayout.ResolvePayloadRoot(_root, Product, Profile, key ?? PublicKey);

    // Lays out versions/1.2.3 with every required file, its inventory, and the manifest signed by
    // the test's key after `change` has had its way with it.
    private void SignedPayload(Action<JsonObject>? change = null)
    {
        // Each inventory entry holds the relative path, the byte count and the SHA-256 as
        // uppercase hex (Convert.ToHexString) of a file whose content is "content of " plus its
        // path.
        var files = new JsonArray();
        foreach (var file in new[] { "node/node.exe", "runtime/supervisor.mjs", "pgsql/bin/postgres.exe", "app/server.js",
            "bin/" + OfficeVersionLayout.ClientExecutable(Profile), "bin/" + OfficeVersionLayout.ClientAssembly(Profile),
            "bin/" + OfficeVersionLayout.ServiceExecutable(Profile), "bin/" + OfficeVersionLayout.ServiceAssembly(Profile) })
        {
            var path = Path.Combine(Active, file);
            var bytes = Encoding.UTF8.GetBytes("content of " + file);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, bytes);
            files.Add(new JsonObject { ["path"] = file, ["size"] = bytes.Length, ["sha256"] = Convert.ToHexString(SHA256.HashData(bytes)) });
        }
        var manifest = new JsonObject
        {
            ["schemaVersion"] = 1, ["product"] = Product, ["profile"] = Profile, ["channel"] = "staging",
            ["version"] = "1.2.3", ["keyId"] = SignedReleaseManifest.KeyId(PublicKey), ["files"] = files,
        };
        // The change lands before serialising and signing, so an altered manifest still carries a
        // valid signature and only the altered field can cause a rejection.
        change?.Invoke(manifest);
        // The signature covers these exact bytes, and the same bytes are what is written to disk.
        var bytesSigned = Encoding.UTF8.GetBytes(manifest.ToJsonString());
        File.WriteAllBytes(Path.Combine(Active, "RaldavioOffice.verified-manifest.json"), bytesSigned);
        // ECDSA over SHA-256 in DER (RFC 3279) form, stored as base64 text beside the manifest.
        File.WriteAllText(Path.Combine(Active, "RaldavioOffice.verified-manifest.sig"),
            Convert.ToBase64String(_key.SignData(bytesSigned, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)));
        // Written last and ending in CRLF, so the resolver has to accept a pointer with a trailing
        // line break.
        File.WriteAllText(Path.Combine(_root, "versions", "ActiveVersion"), "1.2.3\r\n");
    }

    /// <summary>
    /// Each case is (start folder, a folder that also exists, expected root relative to _root). For
    /// example, updater with bin beside it resolves to _root, while updater alone is its own root;
    /// versions/1.2.3/bin climbs back to _root but versions/next/bin stops at versions/next.
    /// </summary>
    [Theory]
    [InlineData("bin", "bin", "")]
    [InlineData("versions/1.2.3/bin", "versions/1.2.3/bin", "")]
    [InlineData("versions/next/bin", "versions/next/bin", "versions/next")]
    [InlineData("updater", "bin", "")]
    [InlineData("updater", "updater", "updater")]
    [InlineData("recovery-support", "bin", "")]
    [InlineData("tools", "tools", "tools")]
    public void FindsTheInstallRootFromTheProcessFolder(string start, string existing, string root)
    {
        Directory.CreateDirectory(Path.Combine(_root, start));
        Directory.CreateDirectory(Path.Combine(_root, existing));

        // TrimEnd('/') makes Path.Combine(_root, ""), which is _root itself, compare equal to a
        // result that may end in a slash.
        Assert.Equal(Path.Combine(_root, root).TrimEnd('/'), OfficeVersionLayout.ResolveInstallRoot(Path.Combine(_root, start)).TrimEnd('/'));
    }

    [Fact]
    public void WithoutActiveVersionTheRootIsThePayload()
    {
        // No payload files and no pointer have been written, so no signature is checked.
        Assert.Equal(_root, Resolve());
    }

    [Fact]
    public void AcceptsAPayloadSignedByTheReleaseKey()
    {
        SignedPayload();

        Assert.Equal(Active, Resolve());
    }

    /// <summary>
    /// The pointer is a directory, a two-part version, or a well-formed version with no folder
    /// behind it; IsAssignableFrom also accepts subclasses, such as a not-found exception deriving
    /// from IOException.
    /// </summary>
    [Theory]
    [InlineData("directory", typeof(InvalidDataException))]
    [InlineData("1.2", typeof(InvalidDataException))]
    [InlineData("1.2.4", typeof(IOException))]
    public void RejectsAFaultyActiveVersion(string pointer, Type error)
    {
        SignedPayload();
        var file = Path.Combine(_root, "versions", "ActiveVersion");
        File.Delete(file);
        if (pointer == "directory") Directory.CreateDirectory(file);
        else File.WriteAllText(file, pointer);

        Assert.IsAssignableFrom(error, Record.Exception(() => Resolve()));
    }

    [Fact]
    public void RejectsAManifestChangedAfterSigningOrSignedByAnotherKey()
    {
        SignedPayload();
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The same signed payload is checked against a key that never signed it.
        Assert.Throws<CryptographicException>(() => Resolve(Convert.ToBase64String(other.ExportSubjectPublicKeyInfo())));

        var manifest = Path.Combine(Active, "RaldavioOffice.verified-manifest.json");
        // Adding a space after the version value leaves the JSON's meaning the same but changes
        // its bytes, so the signature is checked over the raw bytes and not over the parsed
        // content.
        File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("\"version\":\"1.2.3\"", "\"version\":\"1.2.3\" "));
        Assert.Throws<CryptographicException>(() => Resolve());
    }

    /// <summary>
    /// The manifest is signed after each field is replaced, so these fail on identity alone;
    /// "sha256:00" shows that keyId must equal the trusted key's id.
    /// </summary>
    [Theory]
    [InlineData("product", "raldavio-office")]
    [InlineData("profile", "stable")]
    [InlineData("channel", "stable")]
    [InlineData("version", "1.2.4")]
    [InlineData("keyId", "sha256:00")]
    public void RejectsASignedManifestOfAnotherIdentityOrKey(string field, string value)
    {
        SignedPayload(manifest => manifest[field] = value);

        Assert.Throws<InvalidDataException>(() => Resolve());
    }

    /// <summary>
    /// The first content differs in length (one extra byte) and must fail as InvalidDataException;
    /// the second has the same length but a different hash and must fail as CryptographicException.
    /// IsType demands the exact type.
    /// </summary>
    [Theory]
    [InlineData("content of app/server.js!", typeof(InvalidDataException))]
    [InlineData("CONTENT OF APP/SERVER.JS", typeof(CryptographicException))]
    public void RejectsARuntimeFileUnlikeItsInventory(string content, Type error)
    {
        SignedPayload();
        File.WriteAllText(Path.Combine(Active, "app", "server.js"), content);

        Assert.IsType(error, Record.Exception(() => Resolve()));
    }

    [Fact]
    public void RejectsAnInventoryWithoutARequiredFile()
    {
        // Drops the first entry, node/node.exe, before signing, so a validly signed inventory must
        // still list every required file.
        SignedPayload(manifest => manifest["files"]!.AsArray().RemoveAt(0));

        Assert.Throws<InvalidDataException>(() => Resolve());
    }

    /// <summary>
    /// An HTTPS feed may name only an HTTPS installer and a file feed a file installer; a plain
    /// HTTP installer is refused too.
    /// </summary>
    [Theory]
    [InlineData("https://feed.example/staging.json", "https://cdn.example/setup.exe", true)]
    [InlineData("file:///srv/staging.json", "file:///srv/setup.exe", true)]
    [InlineData("https://feed.example/staging.json", "file:///srv/setup.exe", false)]
    [InlineData("https://feed.example/staging.json", "http://cdn.example/setup.exe", false)]
    public void AllowsHttpsInstallersAndFilesOnlyFromAFileFeed(string feed, string installer, bool allowed)
    {
        Assert.Equal(allowed, SignedReleaseManifest.IsAllowedInstallerScheme(new Uri(feed), new Uri(installer)));
    }
}
