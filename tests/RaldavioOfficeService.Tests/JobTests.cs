using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Xunit;

namespace Raldavio.Office.Service.Tests;

// Each job of the service, run as a process through its start from an install root on the stand-ins.
public class JobTests
{
    /// <summary>
    /// Short alias for the key under which the tests seed Version, Role and DataRoot.
    /// </summary>
    private const string Office = InstallRoot.OfficeKey;

    // NT SERVICE\RaldavioOffice-Staging, as Windows derives a service's SID from its name.
    private const string OfficeServiceSid = "S-1-5-80-3197975655-504709747-1186150217-3846909739-2808902297";

    /// <summary>
    /// Database service first: GrantStartRightsAddsStartOnce expects granted[0], and only it, to
    /// grant the office service's SID.
    /// </summary>
    private static readonly string[] Services = ["RaldavioOfficeDB-Staging", "RaldavioOffice-Staging"];

    private static JsonNode Json(string path) => JsonNode.Parse(File.ReadAllText(path))!;

    [Fact]
    public void TheHostSealsAPlaintextVaultAndRunsUntilItsInputCloses()
    {
        using var root = new InstallRoot();
        var runtime = root["data/runtime"];
        var secrets = new JsonObject();
        foreach (var key in new[] { "dbOwnerPassword", "authenticatorPassword", "jwtSecret", "authSecret", "officeSecretKey", "workerSecret" })
        {
            secrets[key] = key + "-secret";
        }
        File.WriteAllText(Path.Combine(runtime, "secrets.json"), secrets.ToJsonString());

        // No command: the service runs as the host and reports on standard error.
        var host = root.Start("bin");
        string? line;
        // Reads standard error line by line until the marker; if the stream ends first, line is
        // null and the next assert fails.
        while ((line = host.StandardError.ReadLine()) is not null and not "vault-created-from-plaintext")
        {
        }

        Assert.Equal("vault-created-from-plaintext", line);
        // Still running after half a second: closing standard input is what ends the host.
        Assert.False(host.WaitForExit(500));
        host.StandardInput.Close();
        Assert.True(host.WaitForExit(30000));
        Assert.Equal(0, host.ExitCode);
        Assert.Equal("", host.StandardError.ReadToEnd());
        Assert.Contains($"/inheritance:r /grant:r '*S-1-5-18:(OI)(CI)F' '*{OfficeServiceSid}:(OI)(CI)M'", File.ReadAllText(Path.Combine(root.Machine, "calls.log")));
        // The sealed vault must not hold the plaintext password, and the plaintext file is
        // removed.
        Assert.DoesNotContain("dbOwnerPassword-secret", File.ReadAllText(Path.Combine(runtime, "vault", "secrets.bin")));
        Assert.False(File.Exists(Path.Combine(runtime, "secrets.json")));
        Assert.True(File.Exists(Path.Combine(runtime, SecretVault.NoticeFileName)));
    }

    [Fact]
    public void TheHostWithNoVaultTellsItsSupervisorInOneLine()
    {
        using var root = new InstallRoot();

        var (code, output, _) = root.Run("bin");

        // With no secrets at all, the host exits 1 with one JSON line on standard output, the form
        // SupervisorHostLine.VaultFailed gives.
        Assert.Equal((1, "{\"v\":1,\"vaultFailed\":\"vault-missing\"}\n"), (code, output));
    }

    // A manual check request is consumed either way; the feed, signed with a key of the test's, is
    // read only when no background recovery is pending.
    [Theory]
    [InlineData(false, 3, "manifest")]
    [InlineData(true, 8, "recovery-pending")]
    public void UpdateAgainstALoopbackFeed(bool recoveryPending, int exitCode, string reason)
    {
        using var root = new InstallRoot();
        root.SetValue(Office, "Version", "1.0.0");
        var id = Guid.NewGuid().ToString();
        // A unique id, so the renamed handled file can be found afterwards.
        var request = new JsonObject { ["version"] = 1, ["id"] = id, ["requestedAt"] = DateTimeOffset.UtcNow.ToString("o"), ["mode"] = "check" };
        File.WriteAllText(root["data/runtime/update-request.json"], request.ToJsonString());
        if (recoveryPending)
        {
            Directory.CreateDirectory(root["updates/recovery"]);
            // One SYSTEM recovery record (content "{}") in updates/recovery is enough to make a
            // recovery pending.
            File.WriteAllText(root["updates/recovery/staging-S-1-5-18-0-" + new string('a', 32) + ".json"], "{}");
        }
        // Signed by a fresh key the service does not trust, so once the feed is read the update
        // stops at the signature check; the other fields are never used.
        var manifest = Encoding.UTF8.GetBytes("""{"product":"raldavio-office-staging","version":"9.0.0","installerUrl":"https://updates.example/setup.exe","sha256":"00","size":1,"publishedAt":""}""");
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var signature = Convert.ToBase64String(key.SignData(manifest, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
        using var feed = new LoopbackFeed(new() { ["/staging.json"] = manifest, ["/staging.json.sig"] = Encoding.ASCII.GetBytes(signature) });

        var (code, _, _) = root.Run("bin", "update", "--feed", feed.Url + "staging.json");

        Assert.Equal(exitCode, code);
        // The signature message shows whether the feed was read at all.
        Assert.Equal(!recoveryPending, File.ReadAllText(root["updates/updater.log"]).Contains("manifest signature invalid"));
        var last = Json(root["updates/last-update.json"]);
        Assert.Equal(("waiting", reason), ((string?)last["result"], (string?)last["reason"]));
        // The request is renamed with its id as handled, and the status file carries that id as
        // checkId.
        Assert.False(File.Exists(root["data/runtime/update-request.json"]));
        Assert.True(File.Exists(root[$"data/runtime/update-request.{id}.handled.json"]));
        Assert.Equal(id, (string?)Json(root["data/runtime/update-status.json"])["checkId"]);
    }

    // A workstation (no Role, neither service registered) on 1.0.0 is handed 1.1.0: the stand-in
    // installer installs it, or defers while office apps are open; an installer that fails midway is
    // rolled back by the 1.0.0 installer.
    [Theory]
    [InlineData("installs", 0, "1.1.0", "installed")]
    [InlineData("apps-open", 0, "1.0.0", "waiting")]
    [InlineData("fails", 5, "1.0.0", "rolled-back")]
    public void ApplyOnAWorkstation(string installer, int exitCode, string version, string result)
    {
        using var root = new InstallRoot();
        root.SetValue(Office, "Version", "1.0.0");
        // apply runs from updater/, so the installed files must be mirrored there first.
        Updater(root);
        if (installer == "apps-open")
        {
            File.WriteAllText(Path.Combine(root.Machine, "apps-open"), "");
        }
        // The 1.0.0 installer stays in updates/ so that a failed 1.1.0 install can be rolled back
        // with it.
        Installer(root, "1.0.0", File.ReadAllText(InstallRoot.StandIn("RaldavioOfficeStaging-Setup.exe")));
        // The failing installer writes 1.1.0 into the registry before exiting 1, so only a real
        // rollback can bring Version back to 1.0.0.
        var (sha256, size) = Installer(root, "1.1.0", installer == "fails"
            ? $"#!/bin/sh\nprintf 1.1.0 > '{root.Key(Office)}/Version'\nexit 1\n"
            : File.ReadAllText(InstallRoot.StandIn("RaldavioOfficeStaging-Setup.exe")));

        var (code, _, _) = root.Run("updater", "apply", "--parent", int.MaxValue.ToString(), "--version", "1.1.0", "--sha256", sha256, "--size", size.ToString());

        Assert.Equal(exitCode, code);
        Assert.Equal(version, root.Value(Office, "Version"));
        var last = Json(root["updates/last-update.json"]);
        Assert.Equal((result, "1.1.0"), ((string?)last["result"], (string?)last["version"]));
        // A reason is recorded only when the install was deferred.
        Assert.Equal(installer == "apps-open" ? "office-apps-open" : null, (string?)last["reason"]);
    }

    // A workstation whose apply dies while its installer runs: the SYSTEM guardian that apply started
    // waits for the installer, rolls back and completes; the user's recovery, run as its watchdog runs
    // it, brings back the client that apply ended, as that user.
    [Fact]
    public void RecoverRollsBackADeadApplyAndBringsTheClientBack()
    {
        using var root = new InstallRoot();
        root.SetValue(Office, "Version", "1.0.0");
        Updater(root);
        // Opens the temporary folder above the root to rwxr-xr-x so that the client run as uid
        // 1201 can reach bin.
        File.SetUnixFileMode(Path.GetDirectoryName(root.Root)!, (UnixFileMode)0b111_101_101);
        // The client runs as uid and gid 1201 with no supplementary groups, standing in for a
        // signed-in user.
        var client = root.Exec("setpriv", "--reuid", "1201", "--regid", "1201", "--clear-groups", root["bin/RaldavioOfficeStaging.exe"]);
        // Waits until the client's update pipe exists, as a socket file in the temporary folder
        // named after its pid.
        Until(() => File.Exists(Path.Combine(Path.GetTempPath(), "CoreFxPipe_RaldavioOfficeStaging-update-" + client.Id)));
        Installer(root, "1.0.0", File.ReadAllText(InstallRoot.StandIn("RaldavioOfficeStaging-Setup.exe")));
        // This installer leaves a marker, sleeps three seconds, then writes 1.1.0, so apply can be
        // killed while it runs.
        var (sha256, size) = Installer(root, "1.1.0", $"#!/bin/sh\ntouch '{root["updates/started"]}'\nsleep 3\nprintf 1.1.0 > '{root.Key(Office)}/Version'\n");

        var apply = root.Start("updater", "apply", "--parent", int.MaxValue.ToString(), "--version", "1.1.0", "--sha256", sha256, "--size", size.ToString(), "--manual");
        Until(() => File.Exists(root["updates/started"]));
        // Killed mid-install; the guardian that apply started carries on alone.
        apply.Kill();
        // The guardian has finished once no SYSTEM recovery record is left.
        Until(() => Directory.GetFiles(root["updates/recovery"], "staging-S-1-5-18-*").Length == 0);

        Assert.Equal("1.0.0", root.Value(Office, "Version"));
        Assert.Contains("background recovery completed", File.ReadAllText(root["updates/updater.log"]));
        // The watchdog task registered for user 1201; its arguments must start with recover, the
        // SID, 1201 and the target version.
        var arguments = Arguments(root, "RecoveryWatchdog-S-1-5-21-0-0-0-1201-");
        Assert.Equal(["recover", "S-1-5-21-0-0-0-1201", "1201", "1.1.0"], arguments[..4]);
        // Runs the user's recovery from updater with the task's exact arguments.
        Assert.Equal(0, root.Run("updater", arguments).Code);
        // Exactly one client is found again, for the same SID but with a new pid, so it was
        // started afresh and not left running.
        var back = Assert.Single(UpdateBackgroundSessions.FindCandidates(root["bin/RaldavioOfficeStaging.exe"])!);
        Assert.Equal("S-1-5-21-0-0-0-1201", back.Sid);
        Assert.NotEqual(client.Id, back.ProcessId);
        // After both recoveries no record and no task file remain.
        Assert.Empty(Directory.GetFiles(root["updates/recovery"]));
        Assert.Empty(Directory.GetFiles(Path.Combine(root.Machine, "tasks"), "*.xml"));
    }

    // An apply whose rollback failed too leaves the guardian waiting; once the cause is gone, the
    // operator's retry-rollback, with the guardian's arguments, rolls back and retires the recovery.
    [Fact]
    public void RetryRollbackFinishesARollbackThatFailed()
    {
        using var root = new InstallRoot();
        root.SetValue(Office, "Version", "1.0.0");
        Updater(root);
        var standIn = File.ReadAllText(InstallRoot.StandIn("RaldavioOfficeStaging-Setup.exe"));
        Installer(root, "1.0.0", standIn);
        var (sha256, size) = Installer(root, "1.1.0", standIn);
        File.WriteAllText(Path.Combine(root.Machine, "install-fails"), "");
        Assert.Equal(5, root.Run("updater", "apply", "--parent", int.MaxValue.ToString(), "--version", "1.1.0", "--sha256", sha256, "--size", size.ToString()).Code);
        Assert.Contains("application rollback incomplete", File.ReadAllText(root["updates/updater.log"]));
        File.Delete(Path.Combine(root.Machine, "install-fails"));

        // Reuses the guardian task's arguments, replacing only the first (the command) with
        // retry-rollback.
        var (code, _, _) = root.Run("updater", ["retry-rollback", .. Arguments(root, "Recovery-S-1-5-18-0-")[1..]]);

        Assert.Equal(0, code);
        Assert.Equal("1.0.0", root.Value(Office, "Version"));
        Assert.Empty(Directory.GetFiles(root["updates/recovery"]));
        Assert.Empty(Directory.GetFiles(Path.Combine(root.Machine, "tasks"), "*.xml"));
    }

    // Recovery runs only as SYSTEM, from the updater copy, for an identity that it can recover: anything
    // else is refused before any record is read (with no record, recover exits 0 and retry-rollback 8).
    [Theory]
    [InlineData("bin", "recover", "S-1-5-18", 0, false)]
    [InlineData("updater", "recover", "S-1-5-18", 0, true)]
    [InlineData("updater", "recover", "S-1-5-18", 1, false)]
    [InlineData("updater", "retry-rollback", "S-1-5-21-0-0-0-1201", 1201, false)]
    public void RecoveryRefusesWhatItCannotProve(string folder, string command, string sid, int session, bool asUser)
    {
        using var root = new InstallRoot();
        Updater(root);
        File.SetUnixFileMode(Path.GetDirectoryName(root.Root)!, (UnixFileMode)0b111_101_101);
        // Eleven positional arguments in the form the recovery tasks use; only the folder,
        // command, SID, session and user vary between cases, and each case must exit 2.
        string[] args = [command, sid, session.ToString(), "1.1.0", new string('a', 64), "1", "1.0.0", new string('b', 64), "1", new string('c', 32), "1"];

        // A user-run case goes through setpriv as uid 1201; the others run as the test's own user.
        var run = asUser
            ? root.Exec("setpriv", ["--reuid", "1201", "--regid", "1201", "--clear-groups", root[folder + "/RaldavioOfficeStagingService.exe"], .. args])
            : root.Start(folder, args);

        Assert.True(run.WaitForExit(60000));
        Assert.Equal(2, run.ExitCode);
    }

    // The installed bin mirrored to updater/, as update hands over to apply.
    private static void Updater(InstallRoot root)
    {
        Directory.CreateDirectory(root["updater"]);
        foreach (var file in Directory.GetFiles(root["bin"]))
        {
            File.Copy(file, root["updater/" + Path.GetFileName(file)]);
        }
    }

    // The arguments of the one task whose name starts with NAME.
    private static string[] Arguments(InstallRoot root, string name)
    {
        var task = XDocument.Load(Assert.Single(Directory.GetFiles(Path.Combine(root.Machine, "tasks"), $"Raldavio Office Staging%5C{name}*.xml")));
        // Arguments are split on single spaces, so no argument used here may contain a space.
        return task.Descendants(XNamespace.Get("http://schemas.microsoft.com/windows/2004/02/mit/task") + "Arguments").Single().Value.Split(' ');
    }

    private static void Until(Func<bool> done)
    {
        // Polls every 200 ms and fails the test after two minutes.
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(clock.Elapsed < TimeSpan.FromMinutes(2), "timed out");
            Thread.Sleep(200);
        }
    }

    private static (string Sha256, long Size) Installer(InstallRoot root, string version, string text)
    {
        var path = root[$"updates/RaldavioOfficeStaging-Setup-{version}.exe"];
        File.WriteAllText(path, text);
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Returns the hash as uppercase hex for the command line, while the .sha256 file beside
        // the installer holds it in lowercase.
        var sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
        File.WriteAllText(path + ".sha256", sha256.ToLowerInvariant());
        return (sha256, new FileInfo(path).Length);
    }

    /// <summary>
    /// Role "primary" makes the task wake the machine; no Role, with the preference "workstation",
    /// does not.
    /// </summary>
    [Theory]
    [InlineData("primary", null, "true")]
    [InlineData(null, "workstation", "false")]
    public void RegisterTaskRegistersTheNightlyUpdate(string? role, string? preference, string wakeToRun)
    {
        using var root = new InstallRoot();
        if (role != null)
        {
            root.SetValue(Office, "Role", role);
        }
        if (preference != null)
        {
            root.SetValue(Office, "RolePreference", preference);
        }

        Assert.Equal(0, root.Run("bin", "register-task").Code);

        var task = XDocument.Load(Path.Combine(root.Machine, "tasks", "Raldavio Office Staging%5CUpdate.xml"));
        XNamespace ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";
        Assert.Equal(root["bin/RaldavioOfficeStagingService.exe"], task.Descendants(ns + "Command").Single().Value);
        Assert.Equal("update", task.Descendants(ns + "Arguments").Single().Value);
        Assert.Equal(wakeToRun, task.Descendants(ns + "WakeToRun").Single().Value);
    }

    // Users may start both services, the office service its database; a second run changes neither.
    [Fact]
    public void GrantStartRightsAddsStartOnce()
    {
        using var root = new InstallRoot();
        foreach (var service in Services)
        {
            Directory.CreateDirectory(root.Key(InstallRoot.ServicesKey + "\\" + service));
        }

        Assert.Equal(0, root.Run("bin", "grant-start-rights").Code);
        var granted = Services.Select(service => root.Tool("sc.exe", "sdshow", service).Output.Trim()).ToArray();
        var again = root.Run("bin", "grant-start-rights");
        Assert.Equal((0, ""), (again.Code, again.Error));

        // Both services grant IU a start entry that includes RP.
        Assert.All(granted, sddl => Assert.Contains("(A;;CCLCSWLOCRRCRP;;;IU)", sddl));
        // Only the database service gives the office service's SID list and start rights, so the
        // office service can start its database.
        Assert.EndsWith($"(A;;LCRP;;;{OfficeServiceSid})", granted[0]);
        Assert.DoesNotContain("S-1-5-80-", granted[1]);
        // The second run must leave both descriptors byte for byte as the first did.
        Assert.Equal(granted, Services.Select(service => root.Tool("sc.exe", "sdshow", service).Output.Trim()));
    }

    [Theory]
    [InlineData(false, 0)]
    [InlineData(true, 3)]
    public void StartServicesStartsBothUnlessHeld(bool held, int exitCode)
    {
        using var root = new InstallRoot();
        foreach (var service in new[] { "RaldavioOfficeDB-Staging", "RaldavioOffice-Staging" })
        {
            root.SetValue(InstallRoot.ServicesKey + "\\" + service, "ImagePath", "sleep 600");
        }
        if (held)
        {
            // A hold file whose recorded time is now is active, so nothing starts and the command
            // exits 3.
            File.WriteAllText(root["services-held"], DateTime.UtcNow.ToString("o"));
        }

        Assert.Equal(exitCode, root.Run("bin", "start-services").Code);

        foreach (var service in new[] { "RaldavioOfficeDB-Staging", "RaldavioOffice-Staging" })
        {
            // Either both services report running or neither does.
            Assert.Equal(!held, root.Tool("sc.exe", "query", service).Output.Contains("4  RUNNING"));
        }
    }

    [Fact]
    public void RemoveSystemRemovesTheShareTheUserAndTheFirewallRule()
    {
        using var root = new InstallRoot();
        var made = new[] { "shares/RaldavioOffice$", "users/RaldavioOfficeFiles", "firewall/Raldavio Office - files" };
        foreach (var path in made)
        {
            Directory.CreateDirectory(Path.Combine(root.Machine, path));
        }
        const string userList = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon\SpecialAccounts\UserList";
        // The UserList value that hides the account must go as well.
        root.SetValue(userList, "RaldavioOfficeFiles", "0");

        Assert.Equal(0, root.Run("bin", "remove-system").Code);

        Assert.All(made, path => Assert.False(Directory.Exists(Path.Combine(root.Machine, path))));
        Assert.Null(root.Value(userList, "RaldavioOfficeFiles"));
    }

    // Only a supported data root (the install root's data/ here) is purged, its documents kept.
    [Theory]
    [InlineData(true, 0)]
    [InlineData(false, 2)]
    public void PurgeDataKeepsTheDocuments(bool supported, int exitCode)
    {
        using var root = new InstallRoot();
        // Outside lies beyond the install root, so it is not a supported data root and purge-data
        // exits 2 without touching it.
        var data = supported ? root["data"] : root.Outside;
        root.SetValue(Office, "DataRoot", data);
        Directory.CreateDirectory(Path.Combine(data, "documents", "client"));
        Directory.CreateDirectory(Path.Combine(data, "pgdata"));
        File.WriteAllText(Path.Combine(data, "documents", "client", "letter.txt"), "kept");
        File.WriteAllText(Path.Combine(data, "pgdata", "PG_VERSION"), "15");
        // The test requires that no folder of this name exists under the common application data
        // folder before it runs.
        Assert.False(Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Raldavio Office Staging")));

        Assert.Equal(exitCode, root.Run("bin", "purge-data").Code);

        Assert.True(File.Exists(Path.Combine(data, "documents", "client", "letter.txt")));
        Assert.Equal(!supported, File.Exists(Path.Combine(data, "pgdata", "PG_VERSION")));
        // In the supported case, documents is the only entry left.
        Assert.Equal(supported ? new[] { "documents" } : new[] { "documents", "pgdata" },
            Directory.GetFileSystemEntries(data).Select(Path.GetFileName).Order());
    }

    // Serves fixed files over HTTP on 127.0.0.1, one request a connection.
    private sealed class LoopbackFeed : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose a free loopback port, read back into Url.
        /// </summary>
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);

        public LoopbackFeed(Dictionary<string, byte[]> files)
        {
            _listener.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/";
            // The accept loop runs until Dispose stops the listener; the accept then throws and
            // the task ends unobserved.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    using var client = await _listener.AcceptTcpClientAsync();
                    using var stream = client.GetStream();
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    // The path is the second word of the request line; a missing line gives "",
                    // which gets a 404.
                    var path = (await reader.ReadLineAsync())?.Split(' ')[1] ?? "";
                    // Skips the headers up to the blank line before replying.
                    while (!string.IsNullOrEmpty(await reader.ReadLineAsync()))
                    {
                    }
                    var body = files.GetValueOrDefault(path);
                    var head = body is null ? "404 Not Found" : "200 OK";
                    // Connection: close with an exact Content-Length lets the client read to the
                    // end; an unknown path gets 404 with an empty body.
                    await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {head}\r\nContent-Length: {body?.Length ?? 0}\r\nConnection: close\r\n\r\n"));
                    await stream.WriteAsync(body ?? []);
                }
            });
        }

        public string Url { get; }

        public void Dispose() => _listener.Stop();
    }
}
