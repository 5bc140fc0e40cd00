/*
 * Tests the static helpers of UpdateBackgroundSessions that keep recovery records for background
 * updates under <root>/updates/recovery. File names are built from the "staging" prefix plus
 * either a job id or a SID, session id and job id. Completion receipts and session manifests count
 * only when every field matches. Records left untouched for over a week are waived into .waived
 * files. Releasing an owner removes that user's waived records and their scheduled tasks. The
 * helpers that take no root write under OfficeVersionLayout.InstalledRoot, so Dispose clears that
 * updates folder after each test.
 */
using System.Text.Json.Nodes;
using Xunit;
using static Raldavio.Office.Service.UpdateBackgroundSessions;

namespace Raldavio.Office.Service.Tests;

public class UpdateBackgroundSessionsTests : IDisposable
{
    private const string User = "S-1-5-21-0-0-0-1001";
    private const string JobId = "0123456789abcdef0123456789abcdef";
    /// <summary>
    /// The fields are version, sha256 and size, the previous version's sha256 and size, the job id,
    /// and the uptime in milliseconds when the update was prepared.
    /// </summary>
    private static readonly BackgroundRecoveryManifest Manifest = new("1.2.3", new string('a', 64), 100, "1.2.2", new string('b', 64), 90, JobId, 5000);
    /// <summary>
    /// The guardian session is the system SID in session 0 for the same job.
    /// </summary>
    private static readonly BackgroundSession Guardian = new("S-1-5-18", 0, 0, "", JobId);

    private readonly TempFolder _root = new();

    // Records that have no install root parameter live under the running install's root.
    public void Dispose()
    {
        _root.Dispose();
        // RecoveryManifestPath and the guardian helpers write here, not under _root.
        var installed = Path.Combine(OfficeVersionLayout.InstalledRoot, "updates");
        if (Directory.Exists(installed)) Directory.Delete(installed, true);
    }

    /// <summary>
    /// Maps a record name into updates/recovery under this test's root.
    /// </summary>
    private string Recovery(string name) => Path.Combine(_root.Path, "updates", "recovery", name);

    /// <summary>
    /// The session's sid and sessionId are written next to the manifest fields, so verification can
    /// also compare the owner.
    /// </summary>
    private static void WriteManifest(BackgroundSession session, BackgroundRecoveryManifest manifest)
    {
        var path = RecoveryManifestPath("staging", session);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, new JsonObject
        {
            ["version"] = manifest.Version, ["sha256"] = manifest.Sha256, ["size"] = manifest.Size,
            ["previousVersion"] = manifest.PreviousVersion, ["previousSha256"] = manifest.PreviousSha256,
            ["previousSize"] = manifest.PreviousSize, ["jobId"] = manifest.JobId,
            ["uptimeAtPrepareMs"] = manifest.UptimeAtPrepareMs, ["sid"] = session.Sid, ["sessionId"] = session.SessionId,
        }.ToJsonString());
    }

    [Theory]
    [InlineData("installed", "1.2.3", JobId, "installed")]
    [InlineData("rolled-back", "1.2.4", JobId, null)]
    [InlineData("rolled-back", "1.2.3", "ffffffffffffffffffffffffffffffff", null)]
    [InlineData("failed", "1.2.3", JobId, null)]
    public void AReceiptCountsOnlyForItsVersionJobAndAKnownResult(string result, string version, string jobId, string? read)
    {
        // The receipt is written for a changed manifest and then moved to the real manifest's
        // path, so the read sees a receipt that differs only in the chosen field. A "failed"
        // result is written successfully but reads back as null.
        var written = Manifest with { Version = version, JobId = jobId };
        Assert.True(WriteCompletionReceipt(_root.Path, "staging", written, result));
        File.Move(CompletionReceiptPath(_root.Path, "staging", written), CompletionReceiptPath(_root.Path, "staging", Manifest), true);

        Assert.Equal(read, ReadCompletionReceipt(_root.Path, "staging", Manifest));
    }

    [Fact]
    public void ADeletedReceiptReadsAsNone()
    {
        WriteCompletionReceipt(_root.Path, "staging", Manifest, "unchanged");
        Assert.Equal("unchanged", ReadCompletionReceipt(_root.Path, "staging", Manifest));
        // A receipt is one file per job, named "staging-{JobId}.receipt".
        Assert.Equal([Recovery($"staging-{JobId}.receipt")], Directory.GetFiles(Recovery("")));

        DeleteCompletionReceipt(_root.Path, "staging", Manifest);

        Assert.Null(ReadCompletionReceipt(_root.Path, "staging", Manifest));
    }

    [Theory]
    [InlineData(User, 1, 90, true)]
    [InlineData(User, 2, 90, false)]
    [InlineData("S-1-5-21-0-0-0-1002", 1, 90, false)]
    [InlineData(User, 1, 91, false)]
    public void AManifestVerifiesOnlyWithItsOwnSessionAndFields(string sid, int sessionId, long previousSize, bool verified)
    {
        var session = new BackgroundSession(User, 0, 1, "", JobId);
        // The manifest is written under a session with a different SID or session id, then moved
        // to the real session's path. It verifies only when that owner and every manifest field,
        // previousSize 90 included, match.
        var written = session with { Sid = sid, SessionId = sessionId };
        WriteManifest(written, Manifest with { PreviousSize = previousSize });
        File.Move(RecoveryManifestPath("staging", written), RecoveryManifestPath("staging", session), true);

        Assert.Equal(verified, VerifyRecoveryManifest("staging", session, Manifest));
    }

    [Theory]
    [InlineData(null, true)]
    [InlineData(90L, true)]
    [InlineData(91L, false)]
    public void AcknowledgingTouchesOnlyAVerifiedGuardian(long? guardianPreviousSize, bool acknowledged)
    {
        var path = RecoveryManifestPath("staging", Guardian);
        // The guardian is backdated eight days, which would mark it as abandoned. Acknowledging
        // succeeds with no guardian, or with one that verifies. Only the verified one (size 90)
        // stays and stops counting as abandoned, while the size-91 guardian is refused and keeps
        // its old write time.
        if (guardianPreviousSize is long size)
        {
            WriteManifest(Guardian, Manifest with { PreviousSize = size });
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-8));
        }

        Assert.Equal(acknowledged, TryAcknowledgeRecoveryGuardian("staging", new BackgroundSession(User, 0, 1, "", JobId), Manifest));
        Assert.Equal(guardianPreviousSize == 90, File.Exists(path) && !IsAbandonedRecoveryFile(path, "staging"));
    }

    /// <summary>
    /// The system SID is valid only in session 0. A S-1-5-21 user SID is valid only outside session
    /// 0. A SID with too few parts, or a group SID, is rejected.
    /// </summary>
    [Theory]
    [InlineData("S-1-5-18", 0, true)]
    [InlineData("S-1-5-18", 1, false)]
    [InlineData(User, 1, true)]
    [InlineData(User, 0, false)]
    [InlineData("S-1-5-21-0-0-1001", 1, false)]
    [InlineData("S-1-5-32-544", 1, false)]
    public void ARecoveryBelongsToSystemInSessionZeroOrAUserInTheirs(string sid, int sessionId, bool valid)
    {
        Assert.Equal(valid, IsValidRecoveryIdentity(sid, sessionId));
    }

    /// <summary>
    /// An owner is returned only for a user SID under the "staging" prefix with a numeric session
    /// id. This holds for a .waived record as well as a .json one.
    /// </summary>
    [Theory]
    [InlineData($"staging-{User}-1-{JobId}.waived", User)]
    [InlineData($"staging-S-1-5-18-0-{JobId}.json", null)]
    [InlineData($"stable-{User}-1-{JobId}.json", null)]
    [InlineData($"staging-{User}-x-{JobId}.json", null)]
    public void ARecordNamesItsUserOwner(string fileName, string? owner)
    {
        Assert.Equal(owner, UserRecoveryOwner(fileName, "staging"));
    }

    [Theory]
    [InlineData(User, "installed", true, true)]
    [InlineData("S-1-5-18", "installed", true, false)]
    [InlineData(User, null, true, false)]
    [InlineData(User, "installed", false, false)]
    public void OnlyAReturnedUserWithAReceiptIsReleased(string sid, string? receipt, bool returned, bool released)
    {
        // Release needs a user SID, a receipt and a true answer from the returned-user callback.
        Assert.Equal(released, ShouldReleaseReturnedUser(sid, receipt, () => returned));
    }

    [Theory]
    [InlineData(5000, 4999, true)]
    [InlineData(5000, 5000, false)]
    public void OnlyALowerUptimeProvesAReboot(long atPrepare, long now, bool reboot)
    {
        Assert.Equal(reboot, IsProvenSystemReboot(atPrepare, now));
    }

    [Fact]
    public void WaivesOnlyManifestsUntouchedForAWeek()
    {
        // The three files are a user manifest eight days old, a system manifest six days old for
        // another job, and an eight-day-old file under another prefix. Only the first is waived:
        // it is removed, left with a waived record, and logged once. The recent manifest keeps a
        // recovery pending.
        var abandoned = Recovery($"staging-{User}-1-{JobId}.json");
        var recent = Recovery($"staging-S-1-5-18-0-{new string('f', 32)}.json");
        var foreign = Recovery($"stable-{User}-1-{JobId}.json");
        foreach (var path in new[] { abandoned, recent, foreign })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, "{}");
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(path == recent ? -6 : -8));
        }
        var logged = new List<string>();

        WaiveAbandonedRecoveries(_root.Path, "staging", logged.Add);

        Assert.Equal([false, true, true], new[] { abandoned, recent, foreign }.Select(File.Exists));
        Assert.True(HasWaivedRecord(abandoned, "staging"));
        Assert.False(IsAbandonedRecoveryFile(foreign, "staging"));
        Assert.Single(logged);
        Assert.False(HasRecoveryManifestForJob(_root.Path, "staging", JobId));
        Assert.True(HasPendingRecovery(_root.Path, "staging"));
    }

    [Fact]
    public void WaivesNoRecordOutsideTheRecoveryFolder()
    {
        // The file name is a valid record name, but the file sits directly under the root instead
        // of in updates/recovery, so it must not be waived.
        var outside = Path.Combine(_root.Path, $"staging-{User}-1-{JobId}.json");
        File.WriteAllText(outside, "{}");

        Assert.False(WaiveRecoveryRecord(_root.Path, "staging", outside, _ => { }));
        Assert.True(File.Exists(outside));
    }

    [Fact]
    public void ReleasingAnOwnerDeletesOnlyTheirWaivedRecordsAndTasks()
    {
        var mine = new BackgroundSession(User, 0, 1, "", JobId);
        var theirs = mine with { Sid = "S-1-5-21-0-0-0-1002", SessionId = 2 };
        var xml = _root["task.xml"];
        // A minimal task definition, used to register real scheduled tasks under the names that
        // RecoveryTaskName gives for each session.
        File.WriteAllText(xml, "<Task xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\"><Actions><Exec><Command>true</Command></Exec></Actions></Task>");
        foreach (var session in new[] { mine, theirs })
        {
            Directory.CreateDirectory(Recovery(""));
            File.WriteAllText(Recovery($"staging-{session.Sid}-{session.SessionId}-{JobId}.waived"), "{}");
            Assert.True(SystemTool.Run(SystemTool.InSystemFolder("schtasks.exe"), TimeSpan.FromSeconds(30), "/Create", "/F", "/TN", RecoveryTaskName("staging", session), "/XML", xml).Succeeded);
        }

        // The updates folder is passed here, not the root. Afterwards only the other user's waived
        // record remains, deleting User's task again fails because it is already gone, and the
        // other user's task still exists until this test deletes it.
        ReleaseOwnerTasks(Path.Combine(_root.Path, "updates"), "staging", User, null);

        Assert.Equal([$"staging-{theirs.Sid}-2-{JobId}.waived"], Directory.GetFiles(Recovery("")).Select(Path.GetFileName));
        Assert.False(SystemTool.Run(SystemTool.InSystemFolder("schtasks.exe"), TimeSpan.FromSeconds(30), "/Delete", "/F", "/TN", RecoveryTaskName("staging", mine)).Succeeded);
        Assert.True(SystemTool.Run(SystemTool.InSystemFolder("schtasks.exe"), TimeSpan.FromSeconds(30), "/Delete", "/F", "/TN", RecoveryTaskName("staging", theirs)).Succeeded);
    }
}
