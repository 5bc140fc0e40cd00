/*
 * Verification is an ECDSA check over the raw manifest bytes with SHA-256 and a DER-encoded
 * signature, followed by identity checks on the parsed JSON. The key id is sha256: plus the
 * uppercase hex hash of the decoded public key, and it is compared in fixed time.
 */
namespace Raldavio.Office.Service;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

// Checks a release feed's manifest against the release public key and the expected product,
// profile and channel.
internal static class SignedReleaseManifest
{
    internal static bool IsSigned(byte[] manifestBytes, byte[] signature, string releasePublicKey)
    {
        using var key = ECDsa.Create();

        // A malformed base64 string or key throws instead of returning false.
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(releasePublicKey), out _);

        return key.VerifyData(manifestBytes, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
    }

    internal static string KeyId(string releasePublicKey)
    {
        return "sha256:" + Convert.ToHexString(SHA256.HashData(Convert.FromBase64String(releasePublicKey)));
    }

    internal static bool KeyIdMatches(string? claimedKeyId, string releasePublicKey)
    {
        return claimedKeyId != null
            && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(KeyId(releasePublicKey)), Encoding.UTF8.GetBytes(claimedKeyId));
    }

    internal static string ChannelFor(string profile)
    {
        // Only the staging profile maps to the staging channel; every other profile expects
        // stable.
        return profile == "staging" ? "staging" : "stable";
    }

    internal static bool IdentityMatches(JsonElement manifest, string expectedProduct, string expectedProfile)
    {
        // A missing property or a wrong JSON kind throws rather than returning false.
        return manifest.GetProperty("schemaVersion").GetInt32() == 1
            && manifest.GetProperty("product").GetString() == expectedProduct
            && manifest.GetProperty("profile").GetString() == expectedProfile
            && manifest.GetProperty("channel").GetString() == ChannelFor(expectedProfile);
    }

    internal static Uri SignatureUri(Uri feed)
    {
        return new UriBuilder(feed) { Path = feed.AbsolutePath + ".sig" }.Uri;
    }

    // Installers come over HTTPS; a file installer is accepted only from a file feed.
    internal static bool IsAllowedInstallerScheme(Uri feed, Uri installer)
    {
        return installer.Scheme == Uri.UriSchemeHttps
            || installer.Scheme == Uri.UriSchemeFile && feed.Scheme == Uri.UriSchemeFile;
    }
}
