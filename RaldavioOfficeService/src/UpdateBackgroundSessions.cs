namespace Raldavio.Office.Service;

using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

internal sealed record BackgroundSession(string Sid, int ProcessId, int SessionId, string RecoveryTaskName,
    string RecoveryJobId = "", string RecoveryVersion = "");

internal sealed record BackgroundRecoveryManifest(string Version, string Sha256, long Size, string PreviousVersion,
    string PreviousSha256, long PreviousSize, string JobId, long UptimeAtPrepareMs);

internal sealed record BackgroundPreparation(bool Ready, IReadOnlyList<BackgroundSession> Sessions);

// The Raldavio clients in the users' sessions during an update: finds them by image and token, talks to
// them over their update channel, and keeps their protected background recovery: the recovery manifests,
// waived records and completion receipts under <install root>\updates\recovery, and the scheduled tasks
// that bring a session's client back (SYSTEM recovery and watchdog tasks, the user's client task).
internal static class UpdateBackgroundSessions
{
    private const string SystemSid = "S-1-5-18";

    private const int ProcessQueryLimitedInformation = 0x1000;
    private const int TokenQuery = 0x0008;
    private const int TokenUser = 1;
    private const int TokenSessionId = 12;

    private static readonly TimeSpan ToolTimeout = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan ClientReturnWait = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan AbandonedAfter = TimeSpan.FromDays(7);

    private static readonly string[] ReceiptResults = ["installed", "unchanged", "rolled-back"];

    private static readonly Regex UserSid = new(@"^S-1-5-21(-\d{1,10}){4}$", RegexOptions.CultureInvariant);

    private static readonly UTF8Encoding Utf8 = new(false);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(int desiredAccess, bool inheritHandle, int processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);

    [DllImport("kernel32.dll", EntryPoint = "LocalFree")]
    private static extern nint LocalFree(nint memory);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint process, int desiredAccess, out nint token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(nint token, int informationClass, nint information, int length, out int returnLength);

    [DllImport("advapi32.dll", EntryPoint = "ConvertSidToStringSidW", SetLastError = true)]
    private static extern bool ConvertSidToStringSid(nint sid, out nint stringSid);

    internal static bool IsSystemGuardian(BackgroundSession session)
    {
        return session.Sid == SystemSid;
    }

    // ---- the clients and their channel ----------------------------------

    // The processes whose image is clientPath, each with the owner and session of its token; null when the
    // processes or a token cannot be read.
    internal static List<BackgroundSession>? FindCandidates(string clientPath)
    {
        Process[] processes;

        try
        {
            processes = Process.GetProcessesByName(OperatingSystem.IsWindows()
                ? Path.GetFileNameWithoutExtension(clientPath)
                : Path.GetFileName(clientPath));
        }
        catch
        {
            return null;
        }

        var candidates = new List<BackgroundSession>();

        try
        {
            foreach (var process in processes)
            {
                if (!RunsImage(process, clientPath))
                {
                    continue;
                }

                var owner = ReadToken(process.Id);

                if (owner == null)
                {
                    return null;
                }

                candidates.Add(new BackgroundSession(owner.Value.Sid, process.Id, owner.Value.SessionId, ""));
            }
        }
        catch
        {
            return null;
        }
        finally
        {
            foreach (var process in processes)
            {
                process.Dispose();
            }
        }

        return candidates;
    }

    // Sends one line to a candidate still running clientPath and reads its one-line reply.
    internal static bool Exchange(BackgroundSession candidate, string message, string clientPath, out string reply, out bool reachable, int timeoutMs)
    {
        reply = "";
        reachable = false;

        if (!IsRunning(candidate.ProcessId, clientPath))
        {
            return false;
        }

        var name = Path.GetFileNameWithoutExtension(clientPath) + "-update-" + candidate.ProcessId;

        try
        {
            using var timeout = new CancellationTokenSource(timeoutMs);
            using var pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut);

            pipe.ConnectAsync(timeout.Token).GetAwaiter().GetResult();
            reachable = true;

            using var writer = new StreamWriter(pipe, Utf8, 1024, leaveOpen: true) { AutoFlush = true };
            using var reader = new StreamReader(pipe, Utf8, false, 1024, leaveOpen: true);

            writer.WriteLine(message);

            var line = reader.ReadLineAsync(timeout.Token).AsTask().GetAwaiter().GetResult();

            if (line == null)
            {
                return false;
            }

            reply = line;
            return true;
        }
        catch
        {
            return false;
        }
    }

    // Readies every session for the installer: each client must be idle with no real Word work in its
    // session. Then the SYSTEM guardian is armed and its recovery task run, and each client is armed and
    // ended. A failing step returns the sessions armed so far.
    internal static BackgroundPreparation PrepareAll(string installRoot, string profile, string clientExe, BackgroundRecoveryManifest manifest)
    {
        var clientPath = Path.GetFullPath(Path.Combine(installRoot, "bin", clientExe));
        var candidates = FindCandidates(clientPath);

        if (candidates == null)
        {
            return new BackgroundPreparation(false, []);
        }

        foreach (var candidate in candidates)
        {
            if (!Exchange(candidate, "probe-work", clientPath, out var reply, out _, 2500) || reply == "busy" || HasWordWork(candidate.SessionId))
            {
                return new BackgroundPreparation(false, []);
            }
        }

        var armed = new List<BackgroundSession>();

        try
        {
            var guardian = Armed(profile, new BackgroundSession(SystemSid, 0, 0, ""), manifest);

            if (!WriteRecoveryManifest(installRoot, profile, guardian, manifest))
            {
                return new BackgroundPreparation(false, armed);
            }

            armed.Add(guardian);

            if (!CreateRecoveryTasks(installRoot, profile, guardian, manifest)
                || !SystemTool.Run(SystemTool.InSystemFolder("schtasks.exe"), ToolTimeout, "/Run", "/TN", guardian.RecoveryTaskName).Succeeded)
            {
                return new BackgroundPreparation(false, armed);
            }

            foreach (var candidate in candidates)
            {
                var session = Armed(profile, candidate, manifest);

                if (!WriteRecoveryManifest(installRoot, profile, session, manifest))
                {
                    return new BackgroundPreparation(false, armed);
                }

                armed.Add(session);

                if (!CreateRecoveryTasks(installRoot, profile, session, manifest) || !End(candidate.ProcessId, clientPath))
                {
                    return new BackgroundPreparation(false, armed);
                }
            }
        }
        catch
        {
            return new BackgroundPreparation(false, armed);
        }

        return new BackgroundPreparation(true, armed);
    }

    // Brings each session's client back and then retires its recovery; true when all came back.
    internal static bool ScheduleRestarts(string installRoot, string profile, string clientExe, IReadOnlyList<BackgroundSession> sessions)
    {
        var all = true;

        foreach (var session in sessions)
        {
            if (!RestartAndProbe(installRoot, profile, clientExe, session))
            {
                all = false;
                continue;
            }

            DeleteTask(RecoveryTaskName(profile, session));
            DeleteTask(RecoveryWatchdogTaskName(profile, session));
            TryDelete(ManifestPath(installRoot, profile, session));
        }

        return all;
    }

    internal static bool CompleteSystemGuardian(string profile, BackgroundSession guardian)
    {
        DeleteTask(RecoveryTaskName(profile, guardian));
        DeleteTask(RecoveryWatchdogTaskName(profile, guardian));
        DeleteRecoveryManifest(profile, guardian);
        return !File.Exists(RecoveryManifestPath(profile, guardian));
    }

    // Starts a client again in each closed session that has none running.
    internal static void RestartClosed(string installRoot, string profile, IReadOnlyList<ClosedClient> closed, Action<string> log)
    {
        var clientExe = OfficeVersionLayout.ClientExecutable(profile);
        var clientPath = Path.GetFullPath(Path.Combine(installRoot, "bin", clientExe));

        foreach (var (sid, sessionId) in closed.Select(client => (client.Sid, client.SessionId)).Distinct())
        {
            try
            {
                var running = FindCandidates(clientPath);

                if (running == null)
                {
                    log("could not tell whether a closed Raldavio client is running again; it was not restarted");
                    continue;
                }

                if (running.Any(candidate => candidate.Sid == sid && candidate.SessionId == sessionId))
                {
                    continue;
                }

                if (!StartClient(installRoot, profile, clientExe, sid, sessionId))
                {
                    log("could not start a closed Raldavio client again");
                }
            }
            catch (Exception ex)
            {
                log("could not start a closed Raldavio client again: " + ex.GetType().Name);
            }
        }
    }

    internal static bool RestartAndProbe(string installRoot, string profile, BackgroundSession session)
    {
        return RestartAndProbe(installRoot, profile, OfficeVersionLayout.ClientExecutable(profile), session);
    }

    internal static bool UserHasReturned(string installRoot, string profile, BackgroundSession session)
    {
        var clientPath = Path.GetFullPath(Path.Combine(installRoot, "bin", OfficeVersionLayout.ClientExecutable(profile)));

        return FindCandidates(clientPath)?.Any(candidate => candidate.Sid == session.Sid && candidate.SessionId == session.SessionId) == true;
    }

    internal static bool ShouldReleaseReturnedUser(string sid, string? receipt, Func<bool> userHasReturned)
    {
        return sid != SystemSid && receipt != null && userHasReturned();
    }

    // ---- completion receipts ----------------------------------------------

    internal static string CompletionReceiptPath(string installRoot, string profile, BackgroundRecoveryManifest manifest)
    {
        return Path.Combine(RecoveryDir(installRoot), $"{profile}-{manifest.JobId}.receipt");
    }

    internal static bool WriteCompletionReceipt(string installRoot, string profile, BackgroundRecoveryManifest manifest, string result)
    {
        try
        {
            var path = CompletionReceiptPath(installRoot, profile, manifest);
            var partial = path + ".partial";
            var receipt = new JsonObject
            {
                ["version"] = manifest.Version,
                ["jobId"] = manifest.JobId,
                ["result"] = result,
            };

            Directory.CreateDirectory(RecoveryDir(installRoot));
            File.WriteAllText(partial, receipt.ToJsonString(), Utf8);
            File.Move(partial, path, true);
            return true;
        }
        catch
        {
            return false;
        }
    }

    // The receipt's result; null when it is missing, unreadable, of another version or job, or unknown.
    internal static string? ReadCompletionReceipt(string installRoot, string profile, BackgroundRecoveryManifest manifest)
    {
        try
        {
            var receipt = JsonNode.Parse(File.ReadAllText(CompletionReceiptPath(installRoot, profile, manifest)));
            var result = receipt?["result"]?.GetValue<string>();

            if (receipt?["version"]?.GetValue<string>() != manifest.Version
                || receipt?["jobId"]?.GetValue<string>() != manifest.JobId
                || result == null
                || !ReceiptResults.Contains(result))
            {
                return null;
            }

            return result;
        }
        catch
        {
            return null;
        }
    }

    internal static void DeleteCompletionReceipt(string installRoot, string profile, BackgroundRecoveryManifest manifest)
    {
        TryDelete(CompletionReceiptPath(installRoot, profile, manifest));
    }

    // ---- recovery manifests and waived records -----------------------------

    internal static string RecoveryManifestPath(string profile, BackgroundSession session)
    {
        return ManifestPath(OfficeVersionLayout.InstalledRoot, profile, session);
    }

    internal static bool VerifyRecoveryManifest(string profile, BackgroundSession session, BackgroundRecoveryManifest manifest)
    {
        try
        {
            var file = JsonNode.Parse(File.ReadAllText(RecoveryManifestPath(profile, session)));

            return JsonNode.DeepEquals(file, ManifestJson(manifest, session.Sid, session.SessionId));
        }
        catch
        {
            return false;
        }
    }

    internal static void DeleteRecoveryManifest(string profile, BackgroundSession session)
    {
        TryDelete(RecoveryManifestPath(profile, session));
    }

    internal static bool HasPendingRecovery(string installRoot, string profile)
    {
        var dir = RecoveryDir(installRoot);

        return Directory.Exists(dir) && Directory.EnumerateFiles(dir, profile + "-*.json").Any();
    }

    internal static bool HasRecoveryManifestForJob(string installRoot, string profile, string jobId)
    {
        var dir = RecoveryDir(installRoot);

        return Directory.Exists(dir) && Directory.EnumerateFiles(dir, $"{profile}-*-{jobId}.json").Any();
    }

    internal static bool IsValidRecoveryIdentity(string sid, int sessionId)
    {
        return sid == SystemSid ? sessionId == 0 : UserSid.IsMatch(sid) && sessionId > 0;
    }

    // The uptime is lower now than when the update was prepared only after the machine restarted.
    internal static bool IsProvenSystemReboot(long atPrepareMs, long nowMs)
    {
        return nowMs < atPrepareMs;
    }

    internal static bool IsAbandonedRecoveryFile(string manifestPath, string profile)
    {
        return Path.GetFileName(manifestPath).StartsWith(profile + "-", StringComparison.Ordinal)
            && File.Exists(manifestPath)
            && File.GetLastWriteTimeUtc(manifestPath) < DateTime.UtcNow - AbandonedAfter;
    }

    // Touches the same job's guardian manifest when it verifies, so a running guardian is never taken for
    // abandoned; true then or when there is none.
    internal static bool TryAcknowledgeRecoveryGuardian(string profile, BackgroundSession session, BackgroundRecoveryManifest manifest)
    {
        var guardian = new BackgroundSession(SystemSid, 0, 0, "", session.RecoveryJobId);
        var path = RecoveryManifestPath(profile, guardian);

        try
        {
            if (!File.Exists(path))
            {
                return true;
            }

            if (!VerifyRecoveryManifest(profile, guardian, manifest))
            {
                return false;
            }

            File.SetLastWriteTimeUtc(path, DateTime.UtcNow);
            return true;
        }
        catch
        {
            return false;
        }
    }

    internal static bool WaiveRecoveryRecord(string installRoot, string profile, string manifestPath, Action<string> log)
    {
        var name = Path.GetFileName(manifestPath);

        if (!string.Equals(Path.GetDirectoryName(Path.GetFullPath(manifestPath)), Path.GetFullPath(RecoveryDir(installRoot)), StringComparison.OrdinalIgnoreCase)
            || !name.StartsWith(profile + "-", StringComparison.Ordinal))
        {
            return false;
        }

        try
        {
            File.Move(manifestPath, WaivedPath(manifestPath), true);
            log("background recovery waived after a week without progress: " + name);
            return true;
        }
        catch (Exception ex)
        {
            log("could not waive background recovery " + name + ": " + ex.GetType().Name);
            return false;
        }
    }

    internal static void WaiveAbandonedRecoveries(string installRoot, string profile, Action<string> log)
    {
        var dir = RecoveryDir(installRoot);

        if (!Directory.Exists(dir))
        {
            return;
        }

        foreach (var manifestPath in Directory.GetFiles(dir, profile + "-*.json"))
        {
            if (IsAbandonedRecoveryFile(manifestPath, profile))
            {
                WaiveRecoveryRecord(installRoot, profile, manifestPath, log);
            }
        }
    }

    internal static bool HasWaivedRecord(string manifestPath, string profile)
    {
        return Path.GetFileName(manifestPath).StartsWith(profile + "-", StringComparison.Ordinal) && File.Exists(WaivedPath(manifestPath));
    }

    // The SID in a record's name when the record is a user's, else null.
    internal static string? UserRecoveryOwner(string fileName, string profile)
    {
        return TryParseRecordName(fileName, profile, out var sid, out _, out _) && sid != SystemSid ? sid : null;
    }

    // Deletes the tasks of the owner's waived records, and the records.
    internal static void ReleaseOwnerTasks(string updatesDir, string profile, string owner, Action<string>? log)
    {
        var dir = Path.Combine(updatesDir, "recovery");

        if (!Directory.Exists(dir))
        {
            return;
        }

        foreach (var record in Directory.GetFiles(dir, profile + "-*.waived"))
        {
            var name = Path.GetFileName(record);

            if (!TryParseRecordName(name, profile, out var sid, out var sessionId, out var jobId) || sid != owner || sid == SystemSid)
            {
                continue;
            }

            var session = new BackgroundSession(sid, 0, sessionId, "", jobId);

            DeleteTask(RecoveryTaskName(profile, session));
            DeleteTask(RecoveryWatchdogTaskName(profile, session));

            try
            {
                File.Delete(record);
                log?.Invoke("released the tasks of waived background recovery " + name);
            }
            catch (Exception ex)
            {
                log?.Invoke("could not remove waived background recovery " + name + ": " + ex.GetType().Name);
            }
        }
    }

    // ---- tasks --------------------------------------------------------------

    internal static string RecoveryTaskName(string profile, BackgroundSession session)
    {
        return $@"{TaskFolder(profile)}\Recovery-{session.Sid}-{session.SessionId}-{session.RecoveryJobId}";
    }

    internal static string RecoveryWatchdogTaskName(string profile, BackgroundSession session)
    {
        return $@"{TaskFolder(profile)}\RecoveryWatchdog-{session.Sid}-{session.SessionId}-{session.RecoveryJobId}";
    }

    internal static void DeleteTask(string name)
    {
        try
        {
            SystemTool.Run(SystemTool.InSystemFolder("schtasks.exe"), ToolTimeout, "/Delete", "/F", "/TN", name);
        }
        catch
        {
        }
    }

    private static string TaskFolder(string profile)
    {
        return profile == "staging" ? "Raldavio Office Staging" : "Raldavio Office";
    }

    private static string ClientTaskName(string profile, string sid, int sessionId)
    {
        return $@"{TaskFolder(profile)}\Client-{sid}-{sessionId}";
    }

    // The recovery task (at boot) and its watchdog (every 15 minutes), both as SYSTEM, running the updater
    // copy's recover with the session and the manifest.
    private static bool CreateRecoveryTasks(string installRoot, string profile, BackgroundSession session, BackgroundRecoveryManifest manifest)
    {
        var command = Path.Combine(installRoot, "updater", OfficeVersionLayout.ServiceExecutable(profile));
        var arguments = string.Join(' ', "recover", session.Sid, session.SessionId, manifest.Version, manifest.Sha256, manifest.Size,
            manifest.PreviousVersion, manifest.PreviousSha256, manifest.PreviousSize, manifest.JobId, manifest.UptimeAtPrepareMs);
        var watchdog = "<TimeTrigger><Repetition><Interval>PT15M</Interval></Repetition>"
            + $"<StartBoundary>{DateTime.Now:yyyy-MM-ddTHH:mm:ss}</StartBoundary></TimeTrigger>";

        return CreateTask(RecoveryTaskName(profile, session), SystemSid, "<BootTrigger><Enabled>true</Enabled></BootTrigger>", command, arguments)
            && CreateTask(RecoveryWatchdogTaskName(profile, session), SystemSid, watchdog, command, arguments);
    }

    // Starts the client in the user's session: its client task is created, run and deleted.
    private static bool StartClient(string installRoot, string profile, string clientExe, string sid, int sessionId)
    {
        var name = ClientTaskName(profile, sid, sessionId);

        try
        {
            return CreateTask(name, sid, "", Path.GetFullPath(Path.Combine(installRoot, "bin", clientExe)), "")
                && SystemTool.Run(SystemTool.InSystemFolder("schtasks.exe"), ToolTimeout, "/Run", "/TN", name).Succeeded;
        }
        finally
        {
            DeleteTask(name);
        }
    }

    // A task in Task Scheduler XML, as RegisterTask writes it: SYSTEM's runs with the highest rights, a
    // user's in that user's interactive session.
    private static bool CreateTask(string name, string userId, string triggers, string command, string arguments)
    {
        var system = userId == SystemSid;
        var principal = system
            ? $"<Principal id=\"System\"><UserId>{userId}</UserId><RunLevel>HighestAvailable</RunLevel></Principal>"
            : $"<Principal id=\"User\"><UserId>{SecurityElement.Escape(userId)}</UserId><LogonType>InteractiveToken</LogonType></Principal>";
        var exec = $"<Command>{SecurityElement.Escape(command)}</Command>"
            + (arguments.Length > 0 ? $"<Arguments>{SecurityElement.Escape(arguments)}</Arguments>" : "");
        var xml = $$"""
<?xml version="1.0" encoding="UTF-16"?>
<Task version="1.2" xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
  <RegistrationInfo><Author>Raldavio</Author><Description>Raldavio Office</Description><URI>\{{SecurityElement.Escape(name)}}</URI></RegistrationInfo>
  <Triggers>{{triggers}}</Triggers>
  <Principals>{{principal}}</Principals>
  <Settings>
    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>
    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
    <StartWhenAvailable>true</StartWhenAvailable>
    <ExecutionTimeLimit>PT0S</ExecutionTimeLimit>
  </Settings>
  <Actions Context="{{(system ? "System" : "User")}}"><Exec>{{exec}}</Exec></Actions>
</Task>
""";
        var path = Path.Combine(Path.GetTempPath(), "raldavio-office-task-" + Guid.NewGuid().ToString("N") + ".xml");

        try
        {
            File.WriteAllText(path, xml, Encoding.Unicode);
            return SystemTool.Run(SystemTool.InSystemFolder("schtasks.exe"), ToolTimeout, "/Create", "/F", "/TN", name, "/XML", path).Succeeded;
        }
        catch
        {
            return false;
        }
        finally
        {
            TryDelete(path);
        }
    }

    // ---- helpers ------------------------------------------------------------

    private static bool RestartAndProbe(string installRoot, string profile, string clientExe, BackgroundSession session)
    {
        if (!StartClient(installRoot, profile, clientExe, session.Sid, session.SessionId))
        {
            return false;
        }

        var clientPath = Path.GetFullPath(Path.Combine(installRoot, "bin", clientExe));
        var deadline = DateTime.UtcNow + ClientReturnWait;

        while (true)
        {
            foreach (var candidate in FindCandidates(clientPath) ?? [])
            {
                if (candidate.Sid == session.Sid && candidate.SessionId == session.SessionId
                    && Exchange(candidate, "probe", clientPath, out _, out _, 2500))
                {
                    return true;
                }
            }

            if (DateTime.UtcNow >= deadline)
            {
                return false;
            }

            Thread.Sleep(1000);
        }
    }

    private static BackgroundSession Armed(string profile, BackgroundSession session, BackgroundRecoveryManifest manifest)
    {
        var withJob = session with { RecoveryJobId = manifest.JobId, RecoveryVersion = manifest.Version };

        return withJob with { RecoveryTaskName = RecoveryTaskName(profile, withJob) };
    }

    private static string RecoveryDir(string installRoot)
    {
        return Path.Combine(installRoot, "updates", "recovery");
    }

    private static string ManifestPath(string installRoot, string profile, BackgroundSession session)
    {
        return Path.Combine(RecoveryDir(installRoot), $"{profile}-{session.Sid}-{session.SessionId}-{session.RecoveryJobId}.json");
    }

    private static string WaivedPath(string manifestPath)
    {
        return Path.ChangeExtension(manifestPath, ".waived");
    }

    private static JsonObject ManifestJson(BackgroundRecoveryManifest manifest, string sid, int sessionId)
    {
        return new JsonObject
        {
            ["version"] = manifest.Version,
            ["sha256"] = manifest.Sha256,
            ["size"] = manifest.Size,
            ["previousVersion"] = manifest.PreviousVersion,
            ["previousSha256"] = manifest.PreviousSha256,
            ["previousSize"] = manifest.PreviousSize,
            ["jobId"] = manifest.JobId,
            ["uptimeAtPrepareMs"] = manifest.UptimeAtPrepareMs,
            ["sid"] = sid,
            ["sessionId"] = sessionId,
        };
    }

    private static bool WriteRecoveryManifest(string installRoot, string profile, BackgroundSession session, BackgroundRecoveryManifest manifest)
    {
        try
        {
            Directory.CreateDirectory(RecoveryDir(installRoot));
            File.WriteAllText(ManifestPath(installRoot, profile, session), ManifestJson(manifest, session.Sid, session.SessionId).ToJsonString(), Utf8);
            return true;
        }
        catch
        {
            return false;
        }
    }

    // {profile}-{sid}-{sessionId}-{jobId} with any extension.
    private static bool TryParseRecordName(string fileName, string profile, out string sid, out int sessionId, out string jobId)
    {
        sid = "";
        sessionId = 0;
        jobId = "";

        var name = Path.GetFileNameWithoutExtension(fileName);

        if (!name.StartsWith(profile + "-", StringComparison.Ordinal))
        {
            return false;
        }

        name = name[(profile.Length + 1)..];

        var jobAt = name.LastIndexOf('-');
        var sessionAt = jobAt > 0 ? name.LastIndexOf('-', jobAt - 1) : -1;

        if (sessionAt <= 0 || !int.TryParse(name.AsSpan(sessionAt + 1, jobAt - sessionAt - 1), out sessionId))
        {
            return false;
        }

        sid = name[..sessionAt];
        jobId = name[(jobAt + 1)..];
        return IsValidRecoveryIdentity(sid, sessionId);
    }

    // Whether a Word in the session shows a document; a Word whose session cannot be read counts as in it.
    private static bool HasWordWork(int sessionId)
    {
        var words = Process.GetProcessesByName("WINWORD");

        try
        {
            foreach (var word in words)
            {
                if (ReadToken(word.Id) is { } owner && owner.SessionId != sessionId)
                {
                    continue;
                }

                if (OfficeWindowRules.HasRealWork("WINWORD", [word.MainWindowTitle]))
                {
                    return true;
                }
            }

            return false;
        }
        finally
        {
            foreach (var word in words)
            {
                word.Dispose();
            }
        }
    }

    // Ends a client process and waits for it; true when it is gone.
    private static bool End(int processId, string clientPath)
    {
        try
        {
            using var process = Process.GetProcessById(processId);

            if (!RunsImage(process, clientPath))
            {
                return true;
            }

            process.Kill();
            return process.WaitForExit(10000);
        }
        catch (ArgumentException)
        {
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static bool IsRunning(int processId, string clientPath)
    {
        try
        {
            using var process = Process.GetProcessById(processId);

            return RunsImage(process, clientPath);
        }
        catch
        {
            return false;
        }
    }

    private static bool RunsImage(Process process, string clientPath)
    {
        try
        {
            return string.Equals(process.MainModule?.FileName, clientPath, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    // The owner SID and the session of a process, from its token; null when they cannot be read.
    private static (string Sid, int SessionId)? ReadToken(int processId)
    {
        var process = OpenProcess(ProcessQueryLimitedInformation, false, processId);

        if (process == 0)
        {
            return null;
        }

        try
        {
            if (!OpenProcessToken(process, TokenQuery, out var token))
            {
                return null;
            }

            try
            {
                var sid = TokenSid(token);
                var session = TokenSession(token);

                return sid == null || session == null ? null : (sid, session.Value);
            }
            finally
            {
                CloseHandle(token);
            }
        }
        finally
        {
            CloseHandle(process);
        }
    }

    private static string? TokenSid(nint token)
    {
        GetTokenInformation(token, TokenUser, 0, 0, out var length);

        if (length <= 0)
        {
            return null;
        }

        var buffer = Marshal.AllocHGlobal(length);

        try
        {
            if (!GetTokenInformation(token, TokenUser, buffer, length, out _) || !ConvertSidToStringSid(Marshal.ReadIntPtr(buffer), out var text))
            {
                return null;
            }

            try
            {
                return Marshal.PtrToStringUni(text);
            }
            finally
            {
                LocalFree(text);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    private static int? TokenSession(nint token)
    {
        var buffer = Marshal.AllocHGlobal(sizeof(int));

        try
        {
            return GetTokenInformation(token, TokenSessionId, buffer, sizeof(int), out _) ? Marshal.ReadInt32(buffer) : null;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch
        {
        }
    }
}
