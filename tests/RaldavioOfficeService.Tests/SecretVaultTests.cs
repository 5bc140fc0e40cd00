/*
 * Tests that SecretVault.Open folds a plaintext secrets.json from a runtime folder into a sealed
 * vault at vault/secrets.bin. Open returns the secrets together with notes that name what
 * happened. A plaintext file needs all six values, and it replaces an existing vault only when its
 * dbOwnerPassword matches. A mismatched file is moved aside as a secrets.rejected-*.json file.
 * Read must refuse a vault whose sealed bytes were changed.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace Raldavio.Office.Service.Tests;

// Seals through the crypt32 stand-in (stubs/native.c), reached through LD_LIBRARY_PATH from stubs/env.
public class SecretVaultTests
{
    /// <summary>
    /// All six fields are non-empty by default. An empty jwt makes the plaintext incomplete.
    /// </summary>
    private static JsonObject Secrets(string password, string jwt = "jwt-1") => new()
    {
        ["dbOwnerPassword"] = password, ["authenticatorPassword"] = "auth", ["jwtSecret"] = jwt,
        ["authSecret"] = "a", ["officeSecretKey"] = "o", ["workerSecret"] = "w",
    };

    private static void Plaintext(TempFolder runtime, JsonObject secrets) => File.WriteAllText(runtime["secrets.json"], secrets.ToJsonString());

    [Fact]
    public void ImportsACompletePlaintextIntoANewVault()
    {
        using var runtime = new TempFolder();
        Plaintext(runtime, Secrets("owner"));

        var (secrets, notes) = SecretVault.Open(runtime.Path);

        // A new vault from a complete plaintext yields the single note
        // "vault-created-from-plaintext". The plaintext file is removed afterwards.
        Assert.Equal(["vault-created-from-plaintext"], notes);
        Assert.False(File.Exists(runtime["secrets.json"]));
        Assert.Equal("jwt-1", (string?)SecretVault.Read(runtime.Path)["jwtSecret"]);
        Assert.Equal("owner", (string?)secrets["dbOwnerPassword"]);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void WithoutACompleteSourceTheVaultIsMissing(bool incompletePlaintext)
    {
        using var runtime = new TempFolder();
        // With no vault at all, an incomplete plaintext still fails as "vault-missing", and its
        // file is left in place.
        if (incompletePlaintext) Plaintext(runtime, Secrets("owner", jwt: ""));

        Assert.Equal("vault-missing", Assert.Throws<InvalidOperationException>(() => SecretVault.Open(runtime.Path)).Message);
        Assert.Equal(incompletePlaintext, File.Exists(runtime["secrets.json"]));
    }

    [Theory]
    [InlineData("owner", "vault-imported", "jwt-2")]
    [InlineData("stranger", "vault-plaintext-rejected", "jwt-1")]
    public void APlaintextReplacesTheVaultOnlyWithTheSameOwnerPassword(string password, string note, string jwt)
    {
        // The vault is sealed with password "owner" and jwt-1, and then a plaintext offers jwt-2.
        // A matching password imports jwt-2. A stranger's password keeps jwt-1 and sets the
        // plaintext aside, and in both cases secrets.json is gone.
        using var runtime = new TempFolder();
        SecretVault.Write(runtime.Path, Secrets("owner"));
        Plaintext(runtime, Secrets(password, "jwt-2"));

        var (secrets, notes) = SecretVault.Open(runtime.Path);

        Assert.Equal([note], notes);
        Assert.Equal(jwt, (string?)secrets["jwtSecret"]);
        Assert.Equal(jwt, (string?)SecretVault.Read(runtime.Path)["jwtSecret"]);
        Assert.False(File.Exists(runtime["secrets.json"]));
        Assert.Equal(note == "vault-plaintext-rejected", Directory.GetFiles(runtime.Path, "secrets.rejected-*.json").Length == 1);
    }

    [Fact]
    public void AChangedVaultIsUnavailable()
    {
        using var runtime = new TempFolder();
        SecretVault.Write(runtime.Path, Secrets("owner"));
        var sealedFile = Path.Combine(runtime.Path, "vault", "secrets.bin");
        var bytes = File.ReadAllBytes(sealedFile);
        // Flipping one bit of the sealed file must make Read throw "vault-unavailable" rather than
        // return altered secrets.
        bytes[^1] ^= 1;
        File.WriteAllBytes(sealedFile, bytes);

        Assert.Equal("vault-unavailable", Assert.Throws<InvalidOperationException>(() => SecretVault.Read(runtime.Path)).Message);
    }
}
