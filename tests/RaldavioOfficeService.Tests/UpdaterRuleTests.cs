/*
 * Tests the updater's decision rules. These cover role resolution, installer exit-code
 * classification, and reading Win32 codes from exceptions. They also cover matching a recovery
 * candidate by size and SHA-256 digest, and rollback, which reinstalls a verified previous
 * installer and, on a primary, restarts services and waits for health. Rollback runs through
 * injected delegates for install, service control and health checks.
 */
using System.Security.Cryptography;
using Xunit;
using static Raldavio.Office.Service.Updater;

namespace Raldavio.Office.Service.Tests;

public class UpdaterRuleTests
{
    [Theory]
    [InlineData("primary", null, null, RecoveryRole.Primary)]
    [InlineData(null, false, false, RecoveryRole.Workstation)]
    [InlineData("workstation", false, true, RecoveryRole.Unknown)]
    [InlineData("workstation", null, false, RecoveryRole.Unknown)]
    [InlineData("server", false, false, RecoveryRole.Unknown)]
    public void AWorkstationIsOneWithNeitherServiceRegistered(string? role, bool? office, bool? database, object expected)
    {
        // An explicit "primary" wins whatever is registered. No role with both services
        // unregistered gives Workstation. A database registration, an unknown office registration
        // or an unrecognised role gives Unknown.
        Assert.Equal(expected, ResolveRecoveryRole(role, office, database));
    }

    [Theory]
    [InlineData(0, InstallOutcome.Succeeded)]
    [InlineData(7, InstallOutcome.Deferred)]
    [InlineData(3010, InstallOutcome.Failed)]
    public void ClassifiesTheInstallerExitCode(int code, object outcome)
    {
        // Only 0 succeeds and 7 defers; 3010 is treated as a failure.
        Assert.Equal(outcome, ClassifyInstallerExitCode(code));
    }

    [Theory]
    [InlineData(true, 0x80070020, 32, true, false)]
    [InlineData(true, 0x80070070, 112, true, true)]
    [InlineData(true, 0x80070005, 5, false, false)]
    [InlineData(true, 0x80131620, 0, false, false)]
    [InlineData(false, 0x80070020, 0, false, false)]
    public void ReadsTheWin32CodeOfALocalFileFailure(bool io, uint hresult, int code, bool local, bool diskFull)
    {
        // The Win32 code is the low word of the HResult, for example 0x80070070 gives 112, which
        // counts as disk full. Only an IOException is read, so the same HResult on another
        // exception gives 0. Code 5 is read but is not a local failure.
        Exception error = io ? new IOException("x", (int)hresult) : new InvalidOperationException("x") { HResult = (int)hresult };

        Assert.Equal((code, local, diskFull), (LocalFileFailureCode(error), IsLocalFileFailure(error), IsDiskFull(error)));
    }

    // An installer with its verified digest beside it, as Download leaves it.
    private static (string Path, long Size, string Sha256) Installer(TempFolder folder)
    {
        var path = folder["RaldavioOfficeStaging-Setup-1.2.2.exe"];
        File.WriteAllText(path, "installer 1.2.2");
        // The sidecar holds the uppercase hex digest and a newline.
        var sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
        File.WriteAllText(path + ".sha256", sha256 + "\n");
        return (path, new FileInfo(path).Length, sha256);
    }

    [Theory]
    [InlineData(null, 0, null, true)]
    [InlineData(null, 1, null, false)]
    [InlineData(null, 0, "not-hex", false)]
    [InlineData(null, 0, "0000000000000000000000000000000000000000000000000000000000000000", false)]
    [InlineData("installer 1.2.3", 0, null, false)]
    [InlineData("", 0, null, false)]
    public void ARecoveryCandidateIsTheVerifiedInstallerOfThatSizeAndHash(string? replaced, int sizeOff, string? sha256, bool matches)
    {
        using var folder = new TempFolder();
        var installer = Installer(folder);
        // An empty string deletes the sidecar and any other text overwrites the installer. In
        // either case the candidate must be rejected, as it must be for a size off by one or a
        // malformed digest.
        if (replaced == "") File.Delete(installer.Path + ".sha256");
        else if (replaced is not null) File.WriteAllText(installer.Path, replaced);

        Assert.Equal(matches, MatchesRecoveryCandidate(installer.Path, installer.Size + sizeOff, sha256 ?? installer.Sha256));
    }

    [Fact]
    public void RollbackNeedsAVerifiedPreviousInstaller()
    {
        using var folder = new TempFolder();
        var installer = Installer(folder);
        // One appended byte breaks the digest, so Rollback must refuse without calling any
        // delegate.
        File.AppendAllText(installer.Path, "!");
        var called = false;

        Assert.False(Rollback(installer.Path, true, _ => called = true, (_, _) => called = true, (_, _) => called = true));
        Assert.False(called);
    }

    [Theory]
    [InlineData(false, true, null, true, true)]
    [InlineData(true, true, null, true, true)]
    [InlineData(true, false, null, true, false)]
    [InlineData(true, true, "RaldavioOfficeDB-Staging", true, false)]
    [InlineData(true, true, "RaldavioOffice-Staging", true, false)]
    [InlineData(true, true, null, false, false)]
    public void APrimaryRollbackStartsTheServicesAndWaitsForHealth(bool primary, bool installs, string? failing, bool healthy, bool result)
    {
        using var folder = new TempFolder();
        var installer = Installer(folder);
        ServiceHold.Set(OfficeVersionLayout.InstalledRoot);
        var started = new List<string>();

        // On a primary, both starts are attempted with the database service first, even when the
        // install or a start fails, and the hold is lifted. On a non-primary, nothing is started
        // and the hold stays. The result is false on install failure, either start failure, or an
        // unhealthy check.
        var rolledBack = Rollback(installer.Path, primary, path => path == installer.Path && installs,
            (verb, name) => { started.Add(verb + " " + name); return name != failing; }, (_, _) => healthy);

        Assert.Equal(result, rolledBack);
        Assert.Equal(primary ? ["start RaldavioOfficeDB-Staging", "start RaldavioOffice-Staging"] : [], started);
        Assert.Equal(primary, !ServiceHold.Active(OfficeVersionLayout.InstalledRoot));
        ServiceHold.Clear(OfficeVersionLayout.InstalledRoot);
    }
}
