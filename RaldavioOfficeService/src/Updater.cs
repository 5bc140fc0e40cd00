/*
 * Checks for and installs signed updates, and finishes or rolls back an update that was
 * interrupted. Run fetches a signed manifest, verifies or downloads the installer, copies the
 * running binaries into updater/ and starts that copy with "apply". Apply waits for its parent,
 * backs up the database on the primary, stops the service, runs the installer inside a tracked
 * job, checks readiness and rolls back on failure. ResumeBackgroundRecovery and
 * RetryBackgroundRollback run as the SYSTEM account from the updater copy. They work from a
 * recovery manifest and a completion receipt. All of these code paths serialize on the exclusive
 * .update-lock handle from Gate, and each sets _log before it logs anything.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace Raldavio.Office.Service;

internal static class Updater {
    /// <summary>
    /// Base64 release public key handed to SignedReleaseManifest.IsSigned. A manifest signed with
    /// any other key fails Verify, FetchVerifiedManifest returns null, and Run exits with 3.
    /// </summary>
    private const string ReleasePublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEFzjDUorm75W+Wu/4glzT6hElDE0aoiC1pqK9ECb5d864xr+PF9tW5olEgXUxjbDc+DsJTtOyr/dk9GocuHVvZw==";
    /// <summary>
    /// Used only when there is no feed override and no UpdateFeed registry value.
    /// </summary>
    private const string DefaultFeed = "https://updates.example/api/hub/v1/releases/staging.json";
    /// <summary>
    /// The backslash puts the task inside a Task Scheduler folder. The same string serves as the
    /// XML URI, the schtasks /TN argument and the name passed to UpdateTaskAccess.
    /// </summary>
    private const string TaskName = "Raldavio Office Staging\\Update";
    /// <summary>
    /// Upper bound on how long WaitForRaldavio polls for a fresh, ready startup after a service
    /// start or an install.
    /// </summary>
    private static readonly TimeSpan StartupWait = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Half-open local-hour window for unforced installs on the primary: hours 1 through 5 pass. At
    /// 0:45 the hour is 0, and at 6:00 the hour is 6, so both are deferred.
    /// </summary>
    private const int NightFrom = 1, NightUntil = 6;
    /// <summary>
    /// Extra free space required on top of the installer size. For example, a 100 MiB installer
    /// needs at least 356 MiB free on the updates drive.
    /// </summary>
    private const long InstallerFreeSpaceMargin = 256L * 1024 * 1024;
    /// <summary>
    /// Path of the capped updater log. It is assigned at the start of Run, Apply,
    /// ResumeBackgroundRecovery and RetryBackgroundRollback, before their first Log call.
    /// </summary>
    private static string _log = null!;

    private static string InstallRoot {
        get {
            var directory = Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!string.Equals(Path.GetFileName(directory), "updater", StringComparison.OrdinalIgnoreCase))
                return OfficeVersionLayout.InstalledRoot;
            return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, ".."));
        }
    }
    /// <summary>
    /// Holds the lock file, the log, the versioned installers with their .sha256 sidecars, and the
    /// rollback markers.
    /// </summary>
    private static string UpdatesDir => Path.Combine(InstallRoot, "updates");
    private static string UpdaterDir => Path.Combine(InstallRoot, "updater");

    internal enum RecoveryRole { Primary, Workstation, Unknown }

    /// <summary>
    /// Decision table. "primary" gives Primary whatever the services report. Null or "workstation"
    /// gives Workstation only when both lookups report false for certain. A null (unreadable) or
    /// true result gives Unknown. Any other role string gives Unknown. For example, role null with
    /// the office service false and the DB service null gives Unknown.
    /// </summary>
    internal static RecoveryRole ResolveRecoveryRole(
        string? role,
        bool? officeServiceInstalled,
        bool? dbServiceInstalled) {
        if (role == "primary") return RecoveryRole.Primary;
        if (role is null or "workstation") {
            return officeServiceInstalled == false && dbServiceInstalled == false
                ? RecoveryRole.Workstation : RecoveryRole.Unknown;
        }
        return RecoveryRole.Unknown;
    }

    /// <summary>
    /// Feeds the real registry lookups for the office and database service names into the table
    /// above.
    /// </summary>
    private static RecoveryRole ResolveRecoveryRole(Installed installed)
        => ResolveRecoveryRole(
            installed.Role,
            IsServiceRegistered("RaldavioOffice-Staging"),
            IsServiceRegistered("RaldavioOfficeDB-Staging"));

    /// <summary>
    /// Tri-state answer. It returns null when the Services key is missing or the registry throws,
    /// so an unreadable machine resolves to Unknown rather than to "not installed".
    /// </summary>
    private static bool? IsServiceRegistered(string name) {
        try {
            using var services = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Services", false);
            if (services is null) return null;
            using var service = services.OpenSubKey(name, false);
            return service is not null;
        } catch {
            return null;
        }
    }

    /// <summary>
    /// Exit codes: 0 for nothing to do, deferred or handed over; 1 for an exception; 3 for a bad
    /// manifest; 4 for a failed download; 8 when blocked by pending recovery or an unknown role.
    /// dryRun skips database log tending, recovery waiving, the night window and the handover. now
    /// forces the install past the night window.
    /// </summary>
    public static int Run(string? feedOverride, bool dryRun, bool now) {
        // The updates directory must exist before _log points into it and before Gate opens the
        // lock file there.
        Directory.CreateDirectory(UpdatesDir);
        _log = Path.Combine(UpdatesDir, "updater.log");
        FileStream? gate = null;
        var manual = false;
        // These three values let the catch block choose which status to publish; they are filled
        // in as the run progresses.
        string? consentCheckId = null;
        string? consentTargetVersion = null;
        string? installedApplyVersion = null;
        try {
            // Gate returns null when another process holds the lock, so a second concurrent run
            // exits quietly with 0.
            gate = Gate();
            if (gate is null) { Log("another update is running"); return 0; }
            if (!dryRun) TendDatabaseLog();
            if (!ManualUpdateRequest.WaitUntilDue(Log)) {
                Log("scheduled update called off before its time");
                return 0;
            }
            // A consumed manual request can be a check only, which reports availability but never
            // installs, or an install request, which also bypasses the night window.
            manual = ManualUpdateRequest.TryConsume(out var manualCheckId, out var checkOnly);
            if (manual && checkOnly) {
                consentCheckId = manualCheckId;
                Log("manual update check requested");
            } else if (manual) {
                Log("manual update requested");
            }
            // Forcing only skips the night window. A check-only manual request never forces.
            var forceInstall = now || (manual && !checkOnly);
            // Abandoned recoveries are waived first, so only still-protected ones block replacing
            // updater files below.
            if (!dryRun) UpdateBackgroundSessions.WaiveAbandonedRecoveries(InstallRoot, "staging", Log);
            if (UpdateBackgroundSessions.HasPendingRecovery(InstallRoot, "staging")) {
                Log("update blocked; a protected background recovery must finish before updater files can be replaced");
                NoteWaiting(StatusVersion(), "recovery-pending");
                // Only manual requests get a failed status; scheduled runs record the wait in the
                // last-update file alone.
                if (manual) UpdateStatusFile.Set("failed", StatusVersion(), checkOnly ? "check" : "install", true, consentCheckId);
                return 8;
            }

            // A Version registry value that is not a valid version throws here and ends in the
            // catch with exit 1.
            var installed = ReadInstalled(feedOverride);
            var updateRole = ResolveRecoveryRole(installed);
            if (updateRole == RecoveryRole.Unknown) {
                Log("update blocked; Office role and local services do not establish a safe update path");
                NoteWaiting(StatusVersion(), "role-unknown");
                if (manual) UpdateStatusFile.Set("failed", StatusVersion(), checkOnly ? "check" : "install", true, consentCheckId);
                return 8;
            }
            // Network and signature failures throw into the catch. A bad signature or failed field
            // checks return null instead.
            var manifest = FetchVerifiedManifest(installed.Feed, installed.Version);
            if (manifest is null) {
                NoteWaiting(null, "manifest");
                if (manual) UpdateStatusFile.Set("failed", null, "manifest", true, consentCheckId);
                return 3;
            }
            // Version.Parse cannot fail here, because FetchVerifiedManifest already required
            // TryParse to succeed.
            var latest = Version.Parse(manifest.version);
            // An equal or older release counts as up to date and clears the status to idle.
            if (latest <= installed.Version) {
                Log($"up to date ({installed.Version})");
                UpdateStatusFile.Set("idle", null, null, false, consentCheckId);
                return 0;
            }
            consentTargetVersion = manifest.version;
            // The status is set to available before the check-only return, so a check still
            // publishes the target version.
            UpdateStatusFile.Set("available", manifest.version, null, true, consentCheckId);
            if (checkOnly) {
                Log($"update {manifest.version} available (check only)");
                return 0;
            }
            // The main computer installs only in the night window.
            if (!dryRun && !forceInstall && updateRole == RecoveryRole.Primary) {
                // DateTime.Now gives the local hour, so the window follows the machine's time
                // zone.
                var nightHour = DateTime.Now.Hour;
                if (nightHour is < NightFrom or >= NightUntil) {
                    Log("main computer: deferred to the night window");
                    NoteWaiting(manifest.version, "night-window");
                    return 0;
                }
            }
            if (manual) UpdateStatusFile.Set("downloading", manifest.version, null, true, null);
            // Download throws an IOException for a short disk, and the catch turns that into a
            // failed "download" status carrying the target version.
            var installer = Download(installed, manifest);
            if (installer is null) {
                NoteWaiting(manifest.version, "download");
                if (manual) UpdateStatusFile.Set("failed", manifest.version, "download", true, null);
                return 4;
            }
            Log($"verified {manifest.version} (installed {installed.Version})");
            // A dry run stops after verification and never touches updater/ or starts apply.
            if (dryRun) return 0;
            // Mirror the installed bin (service, console, tray, manifest) to
            // updater/ and hand over: the apply step patches and restarts the
            // service, so it must not be the code it is replacing.
            UpdateStatusFile.Set("installing", manifest.version, null, true, null);
            // From here on, any exception is reported by the catch as a failed install of this
            // version.
            installedApplyVersion = manifest.version;
            // Replaces updater/ with a fresh copy of the running binaries; the child process is
            // started from there.
            MirrorBin();
            var psi = new ProcessStartInfo(Path.Combine(UpdaterDir, OfficeVersionLayout.ServiceExecutable("staging")))
                { UseShellExecute = false, CreateNoWindow = true };
            // ArgumentList quotes each element separately, so the version and digest reach apply
            // as discrete arguments.
            foreach (var a in new[] { "apply", "--parent",
                Environment.ProcessId.ToString(), "--version", manifest.version,
                "--sha256", manifest.sha256, "--size", manifest.size.ToString() })
                psi.ArgumentList.Add(a);
            if (manual) psi.ArgumentList.Add("--manual");
            // The lock is released before the child starts, because apply must take the same gate;
            // apply retries for up to 60 seconds and first waits for this process id to exit.
            gate.Dispose(); gate = null;
            // A null process throws, and because installedApplyVersion is already set, the status
            // becomes a failed install.
            using var proc = Process.Start(psi)
                ?? throw new InvalidOperationException("apply did not start");
            Log($"handed over to apply (pid {proc.Id})");
            return 0;
        } catch (Exception x) {
            // Local file failures are Win32 sharing, lock or disk-full errors carried in an
            // IOException. Disk full is the subset reported with its own message.
            var localFile = IsLocalFileFailure(x);
            var diskFull = IsDiskFull(x);
            if (diskFull)
                Log($"update check: this computer is out of disk space (0x{LocalFileFailureCode(x):x}); asking again at the next check");
            else if (localFile)
                Log($"update check: a file is in use on this computer (0x{LocalFileFailureCode(x):x}); asking again at the next check");
            else if (x is HttpRequestException or TaskCanceledException or
                     System.Net.Sockets.SocketException or IOException)
                Log("update check: the update server did not answer; asking again at the next check");
            else Log("update check failed: " + x.Message);
            // Status precedence: a started handover is reported as a failed install, then a short
            // disk as a failed download of the target, then any manual request as a failed check.
            if (installedApplyVersion is not null) UpdateStatusFile.Set("failed", installedApplyVersion, "install", true, null);
            else if (diskFull) UpdateStatusFile.Set("failed", consentTargetVersion, "download", true, consentCheckId);
            else if (manual) UpdateStatusFile.Set("failed", null, "check", true, consentCheckId);
            return 1;
        } finally {
            gate?.Dispose();
        }
    }

    /// The database can only tend its own log while it is the primary, so the
    /// local service (the side that knows the role) tends it here.
    private static void TendDatabaseLog() {
        try {
            // Opens the 64-bit registry view, so a 32-bit process reads the same key as a 64-bit
            // one. Failures are logged by exception type only.
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var office = key.OpenSubKey(@"SOFTWARE\Raldavio Office Staging");
            if (office?.GetValue("Role") as string != "primary") return;
            PrimarySetup.TendDatabaseLog(OfficePaths.Resolve());
        } catch (Exception x) {
            Log("db log tending: " + x.GetType().Name);
        }
    }

    /// Apply: verify the installer file against the handed digest, back up the
    /// primary database, install inside a tracked job, check readiness and
    /// roll back to the previous installer on failure.
    public static int Apply(int parent, string version, string sha256, long size, bool manual = false) {
        // Exit codes: 0 for done or cleanly deferred; 1 for an exception; 2 for the wrong location
        // or a busy gate; 4 when the installer no longer matches; 5 for a failed install; 6 for
        // failed readiness; 7 when the current version's installer is unavailable; 8 when blocked
        // or when recovery stays pending.
        _log = Path.Combine(UpdatesDir, "updater.log");
        FileStream? gate = null;
        OfficeInstallerJob? installerJob = null;
        // recoverySessions, installerJob, finished and satisfiedCheckId are read by the finally
        // block to decide what to log, which status to publish and what to dispose.
        IReadOnlyList<BackgroundSession> recoverySessions = [];
        IReadOnlyList<ClosedClient> closedClients = Array.Empty<ClosedClient>();
        var finished = false;
        var satisfiedCheckId = false;
        try {
            // Refuse anything that is not the updater/ copy this service
            // itself started.
            if (!string.Equals(Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                    UpdaterDir, StringComparison.OrdinalIgnoreCase)) {
                Log("apply must run from the updater copy");
                return 2;
            }
            try {
                // Waits up to two minutes for the Run process to exit. GetProcessById throws
                // ArgumentException when that process id is no longer running, and that case is
                // treated as already exited.
                using var parentProcess = Process.GetProcessById(parent);
                parentProcess.WaitForExit((int)TimeSpan.FromMinutes(2).TotalMilliseconds);
            } catch (ArgumentException) { }
            // Up to 60 attempts one second apart, which gives Run time to dispose its gate.
            for (var i = 0; gate is null && i < 60; i++) {
                gate = Gate();
                if (gate is null) Thread.Sleep(1000);
            }
            if (gate is null) { Log("apply: update gate busy"); return 2; }
            var installed = ReadInstalled(null);
            var updateRole = ResolveRecoveryRole(installed);
            if (updateRole == RecoveryRole.Unknown) {
                Log("apply blocked; Office role and local services do not establish a safe update path");
                NoteWaiting(version, "role-unknown");
                // Marks this outcome as a deferral, so the finally block resets an "installing"
                // status to available rather than failed.
                satisfiedCheckId = true;
                return 8;
            }
            // Apply is only meaningful for the exact version this service is
            // handed.
            var manifest = new Manifest("raldavio-office", version, "", sha256, size, "");
            var installer = InstallerPath(version);
            // The installer is re-hashed here, so a file replaced after Run verified it is refused
            // before anything changes.
            if (!Matches(installer, manifest)) { Log("apply: installer no longer matches"); return 4; }
            var previousInstaller = InstallerPath(installed.Version.ToString());
            // The installer for the currently installed version is the rollback source; without a
            // verified copy and sidecar, nothing is changed and the method returns 7.
            if (!IsCompleteInstaller(previousInstaller)) {
                Log("apply refused: verified installer for the current version is unavailable; current installation was not changed");
                return 7;
            }
            // The sidecar digest and the file size go into the recovery manifest, so later
            // recovery can prove it holds exactly this rollback file.
            var previousDigest = File.ReadAllText(previousInstaller + ".sha256").Trim();
            var previousInstallerSize = new FileInfo(previousInstaller).Length;
            if (!MatchesRecoveryCandidate(previousInstaller, previousInstallerSize, previousDigest))
                throw new InvalidOperationException("previous installer verification failed");
            // The "N" format gives 32 hex characters, the only job id shape the recovery entry
            // points accept.
            var recoveryJobId = Guid.NewGuid().ToString("N");
            UpdateBackgroundSessions.WaiveAbandonedRecoveries(InstallRoot, "staging", Log);
            if (UpdateBackgroundSessions.HasPendingRecovery(InstallRoot, "staging")) {
                Log("apply deferred; a previous protected background recovery is still pending");
                NoteWaiting(version, "recovery-pending");
                satisfiedCheckId = true;
                return 8;
            }
            installerJob = OfficeInstallerJob.CreateFresh("staging", recoveryJobId);
            // Environment.TickCount64 records uptime at prepare time; later recovery compares it
            // against the current uptime to prove a reboot.
            var recoveryManifest = new BackgroundRecoveryManifest(
                version, sha256, size, installed.Version.ToString(),
                previousDigest, previousInstallerSize, recoveryJobId,
                Environment.TickCount64);
            var installedClient = Path.GetFullPath(Path.Combine(
                InstallRoot, "bin", OfficeVersionLayout.ClientExecutable("staging")));
            // Scheduled runs that have been deferred for NoticeAfterNights or more nights close
            // busy windows anyway. Manual runs never take this path.
            var deferPastWorkingDay = !manual && UpdateStatusFile.DeferredNights() >= UpdateStatusFile.NoticeAfterNights;
            // When windows are busy and the update is not overdue, the method returns 0 with
            // nothing closed or changed.
            if (!UpdateClients.CanCloseWindows(installedClient, Log) && !deferPastWorkingDay)
                return DeferWithoutClosingWindows(manual, version);
            if (!manual) {
                // Scheduled runs give a ten-minute warning before windows are closed; manual runs
                // close them at once.
                UpdateClients.WarnBeforeClosing(installedClient, TimeSpan.FromMinutes(10), Log);
                // The shown editor may close or navigate during the notice.
                // Re-check after it instead of acting on the stale readiness.
                if (!UpdateClients.CanCloseWindows(installedClient, Log)) {
                    if (!deferPastWorkingDay)
                        return DeferWithoutClosingWindows(manual, version);
                    Log($"update waited {UpdateStatusFile.DeferredNights()} nights for busy windows; closing them after the warning");
                }
            }
            // The reopen marker records the closed clients, so they can be restored later.
            closedClients = UpdateClients.CloseVisibleClients(installedClient, Log);
            UpdateClients.WriteReopenMarker(InstallRoot, closedClients, Log);

            var preparedSessions = UpdateBackgroundSessions.PrepareAll(
                InstallRoot, "staging", OfficeVersionLayout.ClientExecutable("staging"),
                recoveryManifest);
            // When a client is not an idle background process, everything is undone before any
            // installer runs: agents are reopened, closed clients restarted, an "unchanged"
            // receipt written and sessions finalized. The method returns 8 if either the receipt
            // or the finalizing fails, and 0 otherwise.
            if (!preparedSessions.Ready) {
                Log("apply deferred; an Office client is not an idle, authenticated background process");
                NoteWaiting(version, "office-client-not-idle");
                UpdateStatusFile.Set("available", version, null, true, null);
                UpdateClients.ReopenLiveAgents(installedClient, closedClients, Log);
                UpdateBackgroundSessions.RestartClosed(InstallRoot, "staging", closedClients, Log);
                // A receipt is written only when sessions were actually prepared. Otherwise there
                // is nothing for recovery to read.
                if (preparedSessions.Sessions.Count > 0
                    && !UpdateBackgroundSessions.WriteCompletionReceipt(
                        InstallRoot, "staging", recoveryManifest, "unchanged")) {
                    Log("could not persist unchanged-application recovery receipt; protected recovery remains pending");
                    return 8;
                }
                if (!FinalizeReadyBackgroundSessions(preparedSessions.Sessions)) {
                    Log("update deferred before installer mutation; background recovery remains protected and pending");
                    return 8;
                }
                if (preparedSessions.Sessions.Count > 0)
                    UpdateBackgroundSessions.DeleteCompletionReceipt(
                        InstallRoot, "staging", recoveryManifest);
                return 0;
            }
            recoverySessions = preparedSessions.Sessions;

            var primary = updateRole == RecoveryRole.Primary;
            var serviceStopped = false;
            var installerStarted = false;
            bool success;
            try {
                if (primary) {
                    // The backup runs while the office service is still up; the log records its
                    // duration in seconds.
                    var backupStarted = DateTime.UtcNow;
                    BackupBeforeUpdate(installed.Version.ToString());
                    Log($"pre-update backup took {(int)(DateTime.UtcNow - backupStarted).TotalSeconds}s while the office was working");
                    // The hold is set before the stop and cleared again if the stop fails, so a
                    // failed stop never leaves the service held.
                    ServiceHold.Set(InstallRoot);
                    if (!Service("stop", "RaldavioOffice-Staging")) {
                        ServiceHold.Clear(InstallRoot);
                        throw new InvalidOperationException(
                            "office service did not stop before update");
                    }
                    serviceStopped = true;
                }

                // Set before the installer call. Once the installer may have run, the outer catch
                // no longer restarts the service or writes an "unchanged" receipt.
                installerStarted = true;
                var attemptStarted = DateTime.UtcNow;
                bool ok;
                var outcome = InstallOutcome.Failed;
                try {
                    // A process tree still running after the timeout returns 8 without rollback;
                    // the finally block logs that recovery stays armed.
                    outcome = InstallTracked(installer, installerJob!, out var activeAfterTimeout);
                    if (activeAfterTimeout) {
                        Log("installer process tree is still active; background restart is deferred");
                        return 8;
                    }
                } catch (Exception x) {
                    Log("installer launch failed: " + x.Message);
                }
                // A deferral means the installer never started, because of exit code 7, a locked
                // installer file or a failed marker. The application and database are therefore
                // unchanged, and the stopped service is started again.
                if (outcome == InstallOutcome.Deferred) {
                    Log("update deferred before installer start; current application and database remain unchanged");
                    NoteBlocked(manual, version, "office-apps-open");
                    if (!UpdateBackgroundSessions.WriteCompletionReceipt(
                            InstallRoot, "staging", recoveryManifest, "unchanged")) {
                        Log("could not persist unchanged-application recovery receipt; protected recovery remains pending");
                        return 8;
                    }
                    var deferredServiceStartAt = DateTime.UtcNow;
                    ServiceHold.Clear(InstallRoot);
                    // Returns true without starting anything when the service was never stopped,
                    // which is always the case on a workstation.
                    var stillReady = RestoreOfficeServiceAfterDeferredInstall(
                        serviceStopped,
                        () => Service("start", "RaldavioOffice-Staging"))
                        && (!primary || WaitForRaldavio(StartupWait, deferredServiceStartAt));
                    if (!stillReady)
                        Log("office service or application readiness failed after deferred update");
                    if (!stillReady || !FinalizeReadyBackgroundSessions(recoverySessions)) {
                        Log("update deferred before installer mutation; service or application recovery remains pending");
                        return 8;
                    }
                    UpdateBackgroundSessions.DeleteCompletionReceipt(
                        InstallRoot, "staging", recoveryManifest);
                    recoverySessions = Array.Empty<BackgroundSession>();
                    return 0;
                }
                ok = outcome == InstallOutcome.Succeeded;
                // The checks short-circuit in order. The "installed" receipt is written before the
                // readiness wait, so recovery knows the new version went in even if readiness then
                // fails.
                success = ok
                    && UpdateBackgroundSessions.WriteCompletionReceipt(
                        InstallRoot, "staging", recoveryManifest, "installed")
                    && (!primary || WaitForRaldavio(StartupWait, attemptStarted));
                if (success) {
                    // Set before finalizing, so the finally block turns a lingering "installing"
                    // status into idle even when finalizing returns 8.
                    finished = true;
                    if (!FinalizeReadyBackgroundSessions(recoverySessions)) {
                        Log("application updated to " + version + ", but background recovery remains pending");
                        return 8;
                    }
                    UpdateBackgroundSessions.DeleteCompletionReceipt(
                        InstallRoot, "staging", recoveryManifest);
                    recoverySessions = Array.Empty<BackgroundSession>();
                    Log("updated to " + version);
                    UpdateBackgroundSessions.RestartClosed(
                        InstallRoot, "staging", closedClients, Log);
                    LastUpdateFile.Record(InstallRoot, "installed", version);
                    UpdateStatusFile.Set("idle", null, null, false, null);
                    // Keep the current installer and the two newest before it;
                    // an older one is the manual rollback source.
                    if (UpdateBackgroundSessions.HasPendingRecovery(InstallRoot, "staging"))
                        Log("installer retention deferred while protected recovery still needs its exact rollback candidate");
                    else PruneInstallers(installer);
                    return 0;
                }

                Log(ok
                    ? version + " did not pass readiness"
                    : "install of " + version + " failed or timed out");
                // This marker path is shared with background recovery. A marker left behind makes
                // a later background rollback for the same job and version fail its CreateNew, so
                // that rollback defers instead of installing again.
                var rollbackMarker = RecoveryRollbackMarkerPath("staging", recoveryJobId, version);
                // The marker is created just before the previous installer starts. If creating it
                // fails, the rollback defers without running anything.
                var rolledBack = Rollback(
                    previousInstaller, primary, null, null, null,
                    installerJob,
                    () => TryCreateRollbackAttemptMarker(rollbackMarker, version, recoveryJobId));
                // A rollback counts only if its "rolled-back" receipt is also persisted.
                if (rolledBack && !UpdateBackgroundSessions.WriteCompletionReceipt(
                        InstallRoot, "staging", recoveryManifest, "rolled-back"))
                    rolledBack = false;
                Log(rolledBack
                    ? $"rolled back application to {installed.Version}; database was left untouched by rollback"
                    : "application rollback incomplete; database was left untouched by rollback");
                // The marker is deleted only after a complete rollback. After an incomplete one it
                // stays, which blocks a second automatic attempt for this job.
                if (rolledBack) TryDeleteRollbackMarker(rollbackMarker);
                UpdateStatusFile.Set("failed", version, ok ? "readiness" : "install", true, null);
                LastUpdateFile.Record(InstallRoot, rolledBack ? "rolled-back" : "failed", version);
                // Returns 6 when the install succeeded but readiness failed, and 5 when the
                // install itself failed or timed out.
                return ok ? 6 : 5;
            } catch {
                // For failures before the installer ran, such as a failed backup or stop, this
                // records "unchanged" for prepared sessions, clears the hold and restarts a
                // stopped service. The exception is then rethrown and becomes exit 1.
                if (!installerStarted) {
                    if (recoverySessions.Count > 0
                        && !UpdateBackgroundSessions.WriteCompletionReceipt(
                            InstallRoot, "staging", recoveryManifest, "unchanged")) {
                        Log("could not persist unchanged-application recovery receipt after pre-install failure");
                    }
                    ServiceHold.Clear(InstallRoot);
                    if (serviceStopped) Service("start", "RaldavioOffice-Staging");
                }
                throw;
            }
        } catch (Exception x) {
            Log("apply failed: " + x.Message);
            LastUpdateFile.Record(InstallRoot, "failed", version);
            return 1;
        } finally {
            // A non-empty job at exit means installer processes are still running, so background
            // restarts stay withheld.
            if (recoverySessions.Count > 0 && installerJob is not null && !installerJob.IsEmpty())
                Log("installer tree remains active; protected SYSTEM recovery stays armed and background restart is withheld");
            // The status is reconciled only when this process held the gate and the file still
            // says "installing" for this version. Any newer state written by others is left alone.
            if (gate is not null && StatusIsInstalling(version)) {
                if (finished) UpdateStatusFile.Set("idle", null, null, false, null);
                else if (satisfiedCheckId) UpdateStatusFile.Set("available", version, null, true, null);
                else UpdateStatusFile.Set("failed", version, "install", true, null);
            }
            installerJob?.Dispose();
            gate?.Dispose();
        }
    }

    /// <summary>
    /// Returns 0 because a busy client is an expected deferral, not an error.
    /// </summary>
    private static int DeferWithoutClosingWindows(bool manual, string version) {
        Log("apply deferred; an Office client is busy, so no window was closed and nothing was changed");
        NoteBlocked(manual, version, "office-client-busy");
        return 0;
    }

    /// <summary>
    /// Reads the version field of update-status.json. Any read, parse or missing-field failure
    /// yields null.
    /// </summary>
    private static string? StatusVersion() {
        try {
            using var status = JsonDocument.Parse(File.ReadAllText(
                Path.Combine(OfficePaths.Resolve().RuntimeDir, "update-status.json")));
            return status.RootElement.TryGetProperty("version", out var version) ? version.GetString() : null;
        } catch { return null; }
    }

    /// <summary>
    /// True only when both the state and the version match. Any failure yields false, which makes
    /// the caller skip its status reset.
    /// </summary>
    private static bool StatusIsInstalling(string version) {
        try {
            using var status = JsonDocument.Parse(File.ReadAllText(
                Path.Combine(OfficePaths.Resolve().RuntimeDir, "update-status.json")));
            return status.RootElement.TryGetProperty("state", out var state)
                && state.GetString() == "installing"
                && status.RootElement.TryGetProperty("version", out var value)
                && value.GetString() == version;
        } catch { return false; }
    }

    private static void NoteWaiting(string? version, string reason)
        => LastUpdateFile.Record(InstallRoot, "waiting", version, reason);

    /// <summary>
    /// A manual run shows a blocked status. A scheduled run adds a deferred night, which raises the
    /// DeferredNights count read by Apply.
    /// </summary>
    private static void NoteBlocked(
        bool manual, string version, string reason = "office-apps-open") {
        LastUpdateFile.Record(InstallRoot, "waiting", version, reason);
        if (manual) UpdateStatusFile.Set("blocked", version, reason, true, null);
        else UpdateStatusFile.RecordDeferredNight(version, reason);
    }

    /// <summary>
    /// Restarts for ordinary sessions are scheduled first. If that fails, the guardian is not
    /// completed and the method returns false. Only the first guardian session in the list is
    /// completed.
    /// </summary>
    private static bool FinalizeReadyBackgroundSessions(
        IReadOnlyList<BackgroundSession> sessions) {
        var ordinary = sessions.Where(session => !UpdateBackgroundSessions.IsSystemGuardian(session)).ToArray();
        if (ordinary.Length > 0
            && !UpdateBackgroundSessions.ScheduleRestarts(
                InstallRoot, "staging", OfficeVersionLayout.ClientExecutable("staging"), ordinary))
            return false;
        var guardian = sessions.FirstOrDefault(UpdateBackgroundSessions.IsSystemGuardian);
        return guardian is null
            || UpdateBackgroundSessions.CompleteSystemGuardian("staging", guardian);
    }

    /// <summary>
    /// Applies only to an IOException whose HResult has the 0x8007 Win32 prefix, and returns its
    /// low 16 bits; anything else gives 0. For example, 0x80070070 gives 0x70, which is 112.
    /// </summary>
    internal static int LocalFileFailureCode(Exception error) => error is IOException
        && (error.HResult & unchecked((int)0xFFFF0000)) == unchecked((int)0x80070000)
            ? error.HResult & 0xFFFF
            : 0;

    /// <summary>
    /// Win32 codes 32 and 33 are sharing and lock violations; 39 and 112 are disk-full errors.
    /// </summary>
    internal static bool IsLocalFileFailure(Exception error) => LocalFileFailureCode(error)
        is 32 or 33 or 39 or 112;

    internal static bool IsDiskFull(Exception error) => LocalFileFailureCode(error)
        is 39 or 112;

    /// <summary>
    /// Three things must agree: the expected digest, which must be 64 hex characters; the sidecar,
    /// which CompleteInstallerHash checks against the file's real hash; and the file itself, which
    /// must exist at the exact size. A zero or negative size is rejected outright.
    /// </summary>
    internal static bool MatchesRecoveryCandidate(string path, long size, string sha256) {
        if (size <= 0 || sha256.Length != 64 || !sha256.All(Uri.IsHexDigit)) return false;
        var info = new FileInfo(path);
        if (!info.Exists || info.Length != size) return false;
        var actual = CompleteInstallerHash(path);
        return actual is not null && string.Equals(actual, sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Process-lifetime cache keyed case-insensitively by path. Each entry records the size, digest
    /// and both write times seen when a full verification last passed.
    /// </summary>
    private static readonly Dictionary<string, (long Size, long ArtifactWriteUtcTicks, long DigestWriteUtcTicks, string Sha256)>
        RecoveryCandidatesKnown = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Falls back to a full verification when either file is missing or its metadata cannot be
    /// read. An entry is added only after a full pass, and a failed pass removes the entry.
    /// </summary>
    private static bool MatchesRecoveryCandidateUnchanged(string path, long size, string sha256) {
        // The recovery loop must stay cheap: an installer and digest whose
        // write times are unchanged since a full hash passed are not hashed again.
        long artifactWriteUtcTicks;
        long digestWriteUtcTicks;
        try {
            var artifact = new FileInfo(path);
            var digest = new FileInfo(path + ".sha256");
            if (!artifact.Exists || !digest.Exists) return MatchesRecoveryCandidate(path, size, sha256);
            artifactWriteUtcTicks = artifact.LastWriteTimeUtc.Ticks;
            digestWriteUtcTicks = digest.LastWriteTimeUtc.Ticks;
        } catch {
            return MatchesRecoveryCandidate(path, size, sha256);
        }
        if (RecoveryCandidatesKnown.TryGetValue(path, out var known)
            && known.Size == size
            && known.ArtifactWriteUtcTicks == artifactWriteUtcTicks
            && known.DigestWriteUtcTicks == digestWriteUtcTicks
            && string.Equals(known.Sha256, sha256, StringComparison.OrdinalIgnoreCase))
            return true;

        if (!MatchesRecoveryCandidate(path, size, sha256)) {
            RecoveryCandidatesKnown.Remove(path);
            return false;
        }
        RecoveryCandidatesKnown[path] = (size, artifactWriteUtcTicks, digestWriteUtcTicks, sha256);
        return true;
    }

    /// <summary>
    /// Runs as a scheduled recovery task. Returns 2 for an unproven caller or malformed arguments
    /// and 8 when recovery is refused. It returns 0 when the manifest is gone, retired, released or
    /// completed; it loops for as long as the recovery manifest exists.
    /// </summary>
    internal static int ResumeBackgroundRecovery(
        string sidText, int sessionId, string version, string sha256, long size,
        string previousVersion, string previousSha256, long previousSize,
        string jobId, long uptimeAtPrepareMs) {
        _log = Path.Combine(UpdatesDir, "updater.log");
        // Never infer authority from the task arguments alone. The caller must
        // prove it is this machine-context recovery copy and the SYSTEM account.
        if (!string.Equals(Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), UpdaterDir,
                StringComparison.OrdinalIgnoreCase) ||
            WindowsIdentity.GetCurrent().User?.Value != "S-1-5-18" ||
            jobId.Length != 32 || !jobId.All(Uri.IsHexDigit) ||
            uptimeAtPrepareMs <= 0 || version.Length > 40 || previousVersion.Length > 40 ||
            !Version.TryParse(version, out _) || !Version.TryParse(previousVersion, out _))
            return 2;
        SecurityIdentifier sid;
        try { sid = new SecurityIdentifier(sidText); }
        catch { return 2; }
        if (!UpdateBackgroundSessions.IsValidRecoveryIdentity(sid.Value, sessionId)) return 2;
        // For the SYSTEM identity the session is the guardian, so it also carries its recovery
        // task name and target version.
        var session = new BackgroundSession(sid.Value, 0, sessionId, "",
            RecoveryJobId: jobId);
        if (sid.Value == "S-1-5-18")
            session = session with {
                RecoveryTaskName = UpdateBackgroundSessions.RecoveryTaskName("staging", session),
                RecoveryVersion = version };
        var manifest = new BackgroundRecoveryManifest(
            version, sha256, size, previousVersion, previousSha256, previousSize,
            jobId, uptimeAtPrepareMs);
        var manifestPath = UpdateBackgroundSessions.RecoveryManifestPath("staging", session);
        // With no manifest there is nothing to recover. A waived record only releases its owner's
        // tasks, and only while holding the gate; this returns 0 either way.
        if (!File.Exists(manifestPath)) {
            if (UpdateBackgroundSessions.HasWaivedRecord(manifestPath, "staging")) {
                // A waived record only releases its owner's tasks.
                var owner = UpdateBackgroundSessions.UserRecoveryOwner(
                    Path.GetFileName(manifestPath), "staging");
                if (owner is not null) {
                    using var cleanupGate = Gate();
                    if (cleanupGate is not null)
                        UpdateBackgroundSessions.ReleaseOwnerTasks(
                            UpdatesDir, "staging", owner, null);
                }
            }
            return 0;
        }
        // The manifest on disk must match every argument handed to this task.
        if (!UpdateBackgroundSessions.VerifyRecoveryManifest("staging", session, manifest)) return 8;
        // A missing job is tolerated only after a proven reboot, which is judged by comparing the
        // prepare-time uptime with the current one; a fresh job is then created. On the same boot
        // it means manual recovery is required.
        var job = OfficeInstallerJob.OpenVerified("staging", jobId);
        if (job is null) {
            if (!UpdateBackgroundSessions.IsProvenSystemReboot(
                    manifest.UptimeAtPrepareMs, Environment.TickCount64)) {
                Log("background recovery refused: installer job is absent on the same or an unknown boot; manual recovery is required");
                return 8;
            }
            try {
                job = OfficeInstallerJob.CreateFresh("staging", jobId);
            } catch {
                Log("background recovery refused: could not create a new installer job after the verified reboot");
                return 8;
            }
        }
        using var _job = job;
        var guardianAcknowledged = false;
        var manualRepairLogged = false;
        // Each pass takes the gate and then checks, in order: manifest gone, abandoned and waived,
        // a newer version installed, the manifest still verifying, the job free of active
        // children, no untracked installer, both candidates verifying, the user having returned,
        // and finally completion. Any deferral sleeps 15 seconds outside the lock.
        while (File.Exists(manifestPath)) {
            // The recovery guardian is acknowledged once per run.
            if (!guardianAcknowledged)
                guardianAcknowledged = UpdateBackgroundSessions.TryAcknowledgeRecoveryGuardian(
                    "staging", session, manifest);
            var gate = Gate();
            // A held gate is retried every second without counting as a deferral.
            if (gate is null) { Thread.Sleep(TimeSpan.FromSeconds(1)); continue; }
            var deferred = false;
            using (gate) {
                if (!File.Exists(manifestPath)) break;
                if (UpdateBackgroundSessions.IsAbandonedRecoveryFile(manifestPath, "staging")
                    && UpdateBackgroundSessions.WaiveRecoveryRecord(
                        InstallRoot, "staging", manifestPath, Log))
                    break;
                // A strictly newer installed version makes this recovery obsolete, so its manifest
                // is deleted and the status cleared.
                if (ReadInstalled(null).Version > Version.Parse(version)) {
                    UpdateBackgroundSessions.DeleteRecoveryManifest("staging", session);
                    UpdateStatusFile.Set("idle", null, null, false, null);
                    Log("background recovery retired: a newer version is installed");
                    break;
                }
                if (!UpdateBackgroundSessions.VerifyRecoveryManifest("staging", session, manifest)) {
                    if (!manualRepairLogged) Log("background recovery manifest changed; waiting for safe manual repair");
                    manualRepairLogged = true;
                    deferred = true;
                } else if (!job.CanResumeBackground()) {
                    Log("background recovery deferred while the protected installer job has active children");
                    deferred = true;
                } else if (OfficeInstallerJob.HasUntrackedInstallerProcess(InstallRoot, "staging", job)) {
                    Log("background recovery deferred while a matching installer process is active or cannot be verified");
                    deferred = true;
                } else if (!MatchesRecoveryCandidateUnchanged(InstallerPath(version), size, sha256)
                         || !MatchesRecoveryCandidateUnchanged(
                             InstallerPath(previousVersion), previousSize, previousSha256)) {
                    Log("background recovery deferred: a protected update candidate no longer verifies");
                    deferred = true;
                } else if (UpdateBackgroundSessions.ShouldReleaseReturnedUser(
                               sid.Value,
                               UpdateBackgroundSessions.ReadCompletionReceipt(InstallRoot, "staging", manifest),
                               () => UpdateBackgroundSessions.UserHasReturned(InstallRoot, "staging", session))) {
                    UpdateBackgroundSessions.DeleteTask(
                        UpdateBackgroundSessions.RecoveryTaskName("staging", session));
                    UpdateBackgroundSessions.DeleteTask(
                        UpdateBackgroundSessions.RecoveryWatchdogTaskName("staging", session));
                    UpdateBackgroundSessions.DeleteRecoveryManifest("staging", session);
                    if (!UpdateBackgroundSessions.HasRecoveryManifestForJob(
                            InstallRoot, "staging", jobId)) {
                        TryDeleteRollbackMarker(RecoveryRollbackMarkerPath(
                            "staging", jobId, version));
                        UpdateBackgroundSessions.DeleteCompletionReceipt(
                            InstallRoot, "staging", manifest);
                    }
                    Log("background recovery released: the user's client is running again");
                    break;
                } else if (TryCompleteBackgroundRecovery("staging", session, manifest, job)) {
                    break;
                } else deferred = true;
            }
            // The sleep happens after the gate is disposed, so other updater work can proceed
            // meanwhile.
            if (deferred) Thread.Sleep(TimeSpan.FromSeconds(15));
        }
        return 0;
    }

    /// <summary>
    /// Manual retry of a rollback. It accepts the updater copy or a recovery-support copy that
    /// resolves to this install root, and only the SYSTEM guardian in session 0. Returns 0 when
    /// recovery completes, 2 for a bad caller or bad arguments, and 8 otherwise.
    /// </summary>
    internal static int RetryBackgroundRollback(
        string sidText, int sessionId, string version, string sha256, long size,
        string previousVersion, string previousSha256, long previousSize,
        string jobId, long uptimeAtPrepareMs) {
        _log = Path.Combine(UpdatesDir, "updater.log");
        // Accept only the updater copy and the protected recovery-support
        // copy of this installation.
        var callerDirectory = Path.GetFullPath(AppContext.BaseDirectory)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var updaterDirectory = UpdaterDir.TrimEnd(
            Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var supportDirectory = Path.GetFullPath(Path.Combine(InstallRoot, "recovery-support"))
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var fromUpdaterCopy = string.Equals(
            callerDirectory, updaterDirectory, StringComparison.OrdinalIgnoreCase);
        var fromRecoverySupportCopy = false;
        // The support copy counts only if OfficeVersionLayout maps its base directory back to this
        // same install root; any failure there rejects it.
        if (string.Equals(callerDirectory, supportDirectory, StringComparison.OrdinalIgnoreCase)) {
            try {
                fromRecoverySupportCopy = string.Equals(
                    OfficeVersionLayout.ResolveInstallRoot(AppContext.BaseDirectory),
                    InstallRoot, StringComparison.OrdinalIgnoreCase);
            } catch {
                fromRecoverySupportCopy = false;
            }
        }
        if ((!fromUpdaterCopy && !fromRecoverySupportCopy)
            || WindowsIdentity.GetCurrent().User?.Value != "S-1-5-18" ||
            jobId.Length != 32 || !jobId.All(Uri.IsHexDigit) ||
            uptimeAtPrepareMs <= 0 || version.Length > 40 || previousVersion.Length > 40 ||
            !Version.TryParse(version, out _) || !Version.TryParse(previousVersion, out _))
            return 2;
        SecurityIdentifier sid;
        try { sid = new SecurityIdentifier(sidText); }
        catch { return 2; }
        if (sid.Value != "S-1-5-18" || sessionId != 0
            || !UpdateBackgroundSessions.IsValidRecoveryIdentity(sid.Value, sessionId))
            return 2;
        var session = new BackgroundSession(sid.Value, 0, sessionId, "",
            RecoveryJobId: jobId);
        if (sid.Value == "S-1-5-18")
            session = session with {
                RecoveryTaskName = UpdateBackgroundSessions.RecoveryTaskName("staging", session),
                RecoveryVersion = version };
        var manifest = new BackgroundRecoveryManifest(
            version, sha256, size, previousVersion, previousSha256, previousSize,
            jobId, uptimeAtPrepareMs);
        var manifestPath = UpdateBackgroundSessions.RecoveryManifestPath("staging", session);
        // The manifest is checked once before taking the job and the gate, and again after. The
        // gate is not waited for, so a busy gate returns 8 at once.
        if (!File.Exists(manifestPath)
            || !UpdateBackgroundSessions.VerifyRecoveryManifest("staging", session, manifest))
            return 8;
        using var job = OfficeInstallerJob.OpenVerified("staging", jobId);
        if (job is null) return 8;
        using var gate = Gate();
        if (gate is null) return 8;
        if (!File.Exists(manifestPath)
            || !UpdateBackgroundSessions.VerifyRecoveryManifest("staging", session, manifest)
            || !job.CanResumeBackground()
            || OfficeInstallerJob.HasUntrackedInstallerProcess(InstallRoot, "staging", job))
            return 8;
        var installed = ReadInstalled(null);
        var recoveryRole = ResolveRecoveryRole(installed);
        // The installed version must equal either the update version or the previous version. Both
        // installer candidates must also pass a full hash, with no cache.
        if (recoveryRole == RecoveryRole.Unknown
            || (installed.Version != Version.Parse(version)
                && installed.Version != Version.Parse(previousVersion))
            || !MatchesRecoveryCandidate(InstallerPath(version), size, sha256)
            || !MatchesRecoveryCandidate(InstallerPath(previousVersion), previousSize, previousSha256))
            return 8;
        // An existing receipt means some outcome was already recorded. A valid one goes straight
        // to completion and keeps the background marker; an unreadable one is refused.
        if (File.Exists(UpdateBackgroundSessions.CompletionReceiptPath(
                InstallRoot, "staging", manifest))) {
            if (UpdateBackgroundSessions.ReadCompletionReceipt(InstallRoot, "staging", manifest) is null) {
                Log("manual recovery refused: an invalid completion receipt already exists");
                return 8;
            }
            // A rollback attempted during background recovery may already have
            // written this receipt; the blocked rollback marker must not make
            // manual retry a false permanent dead end.
            return TryCompleteBackgroundRecovery(
                "staging", session, manifest, job, preserveOriginalRollbackMarker: true) ? 0 : 8;
        }
        // A separate one-shot marker for manual attempts, so an earlier background rollback marker
        // does not block this retry; a second manual retry is refused.
        var manualMarker = ManualRecoveryRollbackMarkerPath(
            "staging", jobId, version);
        if (File.Exists(manualMarker)) {
            Log("manual recovery refused: its one-shot rollback attempt is already recorded");
            return 8;
        }
        // The role decides whether services are restarted and readiness checked. The manual marker
        // is created just before the previous installer starts.
        if (!Rollback(
                InstallerPath(previousVersion), recoveryRole == RecoveryRole.Primary,
                installerJob: job,
                beforeInstallerStart: () => TryCreateRollbackAttemptMarker(
                    manualMarker, version, jobId)))
        {
            Log("manual rollback did not complete and pass its application readiness check");
            return 8;
        }
        // The receipt lets a later completion or retry see that this rollback already happened.
        if (!UpdateBackgroundSessions.WriteCompletionReceipt(
                InstallRoot, "staging", manifest, "rolled-back")) {
            Log("manual rollback passed readiness but its protected completion receipt could not be written");
            return 8;
        }
        return TryCompleteBackgroundRecovery(
            "staging", session, manifest, job, preserveOriginalRollbackMarker: true) ? 0 : 8;
    }

    /// Complete only after a completion receipt, previous installer artifact
    /// proof, role-aware application readiness and healthy local services.
    private static bool TryCompleteBackgroundRecovery(
        string profile, BackgroundSession session, BackgroundRecoveryManifest manifest,
        OfficeInstallerJob job, bool preserveOriginalRollbackMarker = false) {
        var previousInstaller = InstallerPath(manifest.PreviousVersion);
        var role = ResolveRecoveryRole(ReadInstalled(null));
        var primary = role == RecoveryRole.Primary;
        var guardian = UpdateBackgroundSessions.IsSystemGuardian(session);
        // An unknown role defers; no services or installers are touched.
        if (role == RecoveryRole.Unknown) {
            Log("background recovery is waiting because the installed Office role is unknown");
            return false;
        }
        var result = UpdateBackgroundSessions.ReadCompletionReceipt(
            InstallRoot, profile, manifest);
        // No receipt means the outcome of the interrupted update is unknown, so the previous
        // version is installed first.
        if (result is null) {
            if (!RollbackToPreviousForRecovery(profile, manifest, previousInstaller, primary, job))
                return false;
            result = "rolled-back";
        }
        // On the primary, the guardian demands a fresh startup. If that fails after an "installed"
        // or "unchanged" outcome, it rolls back once and tries again. A failed fresh start after a
        // rollback returns false.
        if (primary && guardian) {
            var freshStartup = StartFreshOfficeRecovery(DateTime.UtcNow);
            if (!freshStartup && result is "installed" or "unchanged") {
                if (!RollbackToPreviousForRecovery(
                        profile, manifest, previousInstaller, primary, job))
                    return false;
                result = "rolled-back";
                freshStartup = StartFreshOfficeRecovery(DateTime.UtcNow);
            }
            if (!freshStartup) return false;
        }
        var mainTask = UpdateBackgroundSessions.RecoveryTaskName(profile, session);
        var watchdog = UpdateBackgroundSessions.RecoveryWatchdogTaskName(profile, session);
        session = session with { RecoveryTaskName = mainTask };
        // A SYSTEM task certifies its own successful run.
        if (!guardian && !UpdateBackgroundSessions.RestartAndProbe(InstallRoot, profile, session)) {
            Log("background recovery is still pending for a signed-in Windows account");
            return false;
        }
        // The guardian completes its own task through CompleteSystemGuardian. A user session's
        // main task, watchdog task and manifest are deleted here instead.
        if (guardian) {
            if (!UpdateBackgroundSessions.CompleteSystemGuardian(profile, session))
                return false;
        } else {
            UpdateBackgroundSessions.DeleteTask(mainTask);
            UpdateBackgroundSessions.DeleteTask(watchdog);
            UpdateBackgroundSessions.DeleteRecoveryManifest(profile, session);
        }
        // The completion receipt and its one-shot rollback write capability share
        // the update job lifetime, independent of either recovery-task filename.
        var rollbackMarker = RecoveryRollbackMarkerPath(
            profile, manifest.JobId, manifest.Version);
        // The marker, the receipt and installer pruning are handled only once no recovery manifest
        // for this job remains, so sessions still in progress keep them.
        if (!UpdateBackgroundSessions.HasRecoveryManifestForJob(
                InstallRoot, profile, manifest.JobId)) {
            // A manual retry must not erase the background attempt's one-shot
            // capability if readiness still fails and the operator asks again.
            if (!preserveOriginalRollbackMarker) TryDeleteRollbackMarker(rollbackMarker);
            UpdateBackgroundSessions.DeleteCompletionReceipt(
                InstallRoot, profile, manifest);
            // The installed version is re-read, so pruning keeps whichever installer is current
            // after a possible rollback.
            if (!UpdateBackgroundSessions.HasPendingRecovery(InstallRoot, profile))
                PruneInstallers(InstallerPath(ReadInstalled(null).Version.ToString()));
        }
        Log("background recovery completed after the installer tree and application readiness were verified");
        return true;
    }

    /// <summary>
    /// Readiness counts only a startup after startedAt, which is taken before the stop. An office
    /// service already running therefore cannot pass, and the database is started before the office
    /// service.
    /// </summary>
    private static bool StartFreshOfficeRecovery(DateTime startedAt) {
        if (!Service("stop", "RaldavioOffice-Staging")) {
            Log("background recovery could not stop the Office service for a fresh readiness check");
            return false;
        }
        if (!Service("start", "RaldavioOfficeDB-Staging")) return false;
        if (!Service("start", "RaldavioOffice-Staging")) return false;
        return WaitForRaldavio(StartupWait, startedAt);
    }

    /// <summary>
    /// Succeeds only when the rollback passes and its "rolled-back" receipt is persisted. The
    /// marker keyed by job and version makes this one attempt per job.
    /// </summary>
    private static bool RollbackToPreviousForRecovery(
        string profile, BackgroundRecoveryManifest manifest, string previousInstaller,
        bool primary, OfficeInstallerJob job)
    {
        var rollbackMarker = RecoveryRollbackMarkerPath(
            profile, manifest.JobId, manifest.Version);
        return Rollback(previousInstaller, primary, installerJob: job,
                beforeInstallerStart: () => TryCreateRollbackAttemptMarker(
                    rollbackMarker, manifest.Version, manifest.JobId))
            && UpdateBackgroundSessions.WriteCompletionReceipt(
                InstallRoot, profile, manifest, "rolled-back");
    }

    /// <summary>
    /// Writes the task definition to a uniquely named temporary file and registers it with
    /// schtasks; /F replaces an existing task. Returns the schtasks exit code, and the temporary
    /// file is always deleted.
    /// </summary>
    public static int RegisterTask() {
        var tool = Path.Combine(AppContext.BaseDirectory, OfficeVersionLayout.ServiceExecutable("staging"));
        // A workstation, or a machine whose role cannot be read, does not wake the computer for
        // this task.
        var wakeToRun = SafeInstalledAsWorkstation() ? "false" : "true";
        // A daily task with a random delay of up to 30 minutes, run as SYSTEM with network
        // required and a one-hour limit. IgnoreNew keeps a second instance from starting while one
        // runs. The command path is XML-escaped.
        var xml = $$"""
<?xml version="1.0" encoding="UTF-16"?>
<Task version="1.2" xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
  <RegistrationInfo><Author>Raldavio</Author><Description>Raldavio Office</Description><URI>\{{TaskName}}</URI></RegistrationInfo>
  <Triggers>
    <CalendarTrigger>
      <StartBoundary>2026-01-01T03:30:00</StartBoundary>
      <RandomDelay>PT30M</RandomDelay>
      <ScheduleByDay><DaysInterval>1</DaysInterval></ScheduleByDay>
    </CalendarTrigger>
  </Triggers>
  <Principals><Principal id="System"><UserId>S-1-5-18</UserId><RunLevel>HighestAvailable</RunLevel></Principal></Principals>
  <Settings>
    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>
    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
    <StartWhenAvailable>true</StartWhenAvailable>
    <WakeToRun>{{wakeToRun}}</WakeToRun>
    <RunOnlyIfNetworkAvailable>true</RunOnlyIfNetworkAvailable>
    <ExecutionTimeLimit>PT1H</ExecutionTimeLimit>
    <Priority>7</Priority>
  </Settings>
  <Actions Context="System"><Exec><Command>{{System.Security.SecurityElement.Escape(tool)}}</Command><Arguments>update</Arguments></Exec></Actions>
</Task>
""";
        var path = Path.Combine(Path.GetTempPath(), "raldavio-office-update-task-" + Guid.NewGuid().ToString("N") + ".xml");
        try {
            // Encoding.Unicode writes UTF-16, matching the encoding the XML declares.
            File.WriteAllText(path, xml, Encoding.Unicode);
            var result = SystemTool.Run(SystemTool.InSystemFolder("schtasks.exe"), TimeSpan.FromSeconds(60),
                "/Create", "/F", "/TN", TaskName, "/XML", path);
            if (result.Succeeded) {
                // The office service may run this task.
                UpdateTaskAccess.GrantServiceRun(TaskName, "RaldavioOffice-Staging",
                    _ => { });
                // Workstation installs also let the interactive user run it;
                // any other role has that right revoked.
                try {
                    // Grant and revoke errors are ignored; the schtasks result is still returned.
                    if (InstalledAsWorkstation()) UpdateTaskAccess.GrantInteractiveRun(TaskName, _ => { });
                    else UpdateTaskAccess.RevokeInteractiveRun(TaskName, _ => { });
                } catch { }
            }
            return result.Code;
        } finally {
            try { File.Delete(path); } catch { }
        }
    }

    /// A workstation does not wake the computer for updates; when the role
    /// cannot be read, the machine is treated as one.
    private static bool SafeInstalledAsWorkstation() { try { return InstalledAsWorkstation(); } catch { return true; } }

    /// <summary>
    /// With no key, Role is null, which is not "primary", and RolePreference is null, which is not
    /// "workstation", so the result is false. Both conditions must hold.
    /// </summary>
    private static bool InstalledAsWorkstation() {
        using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var office = key.OpenSubKey(@"SOFTWARE\Raldavio Office Staging");
        return office?.GetValue("Role") as string != "primary"
            && office?.GetValue("RolePreference") as string == "workstation";
    }

    private sealed record Installed(Version Version, string? Role, string Feed);

    /// <summary>
    /// A missing key or Version value reads as 0.0.0, so any valid release is newer. The feed
    /// precedence is the override, then the registry value, then DefaultFeed.
    /// </summary>
    private static Installed ReadInstalled(string? feedOverride) {
        using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
            .OpenSubKey(@"SOFTWARE\Raldavio Office Staging");
        var version = Version.Parse(key?.GetValue("Version") as string ?? "0.0.0");
        return new Installed(version, key?.GetValue("Role") as string,
            feedOverride ?? key?.GetValue("UpdateFeed") as string ?? DefaultFeed);
    }

    /// <summary>
    /// The lowercase property names must match the JSON fields, because deserialization uses the
    /// default case-sensitive options.
    /// </summary>
    public sealed record Manifest(
        string product, string version, string installerUrl, string sha256, long size, string publishedAt);

    /// The manifest bytes must carry a valid release signature before they
    /// are parsed and checked.
    private static Manifest? FetchVerifiedManifest(string feed, Version installed) {
        // The manifest bytes and the signature text come from two requests, with the signature URI
        // derived from the feed. A signature that is not valid base64 throws FormatException into
        // Run's catch.
        using var http = Http(installed);
        var uri = new Uri(feed);
        var data = http.GetByteArrayAsync(uri).GetAwaiter().GetResult();
        var sig = http.GetStringAsync(SignedReleaseManifest.SignatureUri(uri)).GetAwaiter().GetResult();
        if (!Verify(data, Convert.FromBase64String(sig.Trim()))) {
            Log("manifest signature invalid");
            return null;
        }
        // Parsing starts only after the signature has passed over the raw bytes.
        var manifest = JsonSerializer.Deserialize<Manifest>(data);
        if (manifest is null || manifest.product != "raldavio-office-staging"
            || !Version.TryParse(manifest.version, out _) || manifest.size <= 0
            || manifest.sha256 is not { Length: 64 } || !manifest.sha256.All(Uri.IsHexDigit)) {
            Log("manifest invalid");
            return null;
        }
        return manifest;
    }

    // ---- download & verify --------------------------------------------

    private static string? Download(Installed installed, Manifest manifest) {
        // A relative installerUrl resolves against the feed URI. SignedReleaseManifest then checks
        // the resulting scheme against the feed's.
        var feed = new Uri(installed.Feed);
        if (!Uri.TryCreate(feed, manifest.installerUrl, out var url)
            || !SignedReleaseManifest.IsAllowedInstallerScheme(feed, url)) {
            Log("installer url invalid");
            return null;
        }
        var installer = InstallerPath(manifest.version);
        // An installer already downloaded and verified is reused; a locked
        // file is waited out.
        if (FileLocks.Retry(() => Matches(installer, manifest), Log) is true) {
            WriteVerifiedMarker(installer, manifest.sha256);
            return installer;
        }
        var partial = installer + ".partial";
        // If the drive cannot be queried, free space counts as unlimited and the download is not
        // blocked.
        var freeSpace = long.MaxValue;
        try {
            freeSpace = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(UpdatesDir))!).AvailableFreeSpace;
        } catch (Exception x) when (x is ArgumentException or IOException or
            UnauthorizedAccessException) { }
        // A short disk is reported as a local disk-full failure.
        if (freeSpace < manifest.size + InstallerFreeSpaceMargin)
            throw new IOException("not enough free space", unchecked((int)0x80070070));
        try {
            // The download streams into .partial and then moves into place, so the installer path
            // never holds a half-written file.
            using (var http = Http(installed.Version))
            using (var src = http.GetStreamAsync(url).GetAwaiter().GetResult())
            using (var dst = File.Create(partial)) src.CopyTo(dst);
            FileLocks.Retry(() => File.Move(partial, installer, overwrite: true), Log);
        } catch (Exception x) when (IsLocalFileFailure(x)) {
            TryDelete(partial);
            throw;
        }
        // After the move, the file is verified again. If it matches, the sidecar is written. If
        // the match is definitely false, the installer and sidecar are deleted. If it could not be
        // read, the files are kept, and either way it returns null.
        var rereadable = FileLocks.Retry(() => Matches(installer, manifest), Log);
        if (rereadable is true) {
            WriteVerifiedMarker(installer, manifest.sha256);
            return installer;
        }
        if (rereadable is false) {
            FileLocks.Retry(() => File.Delete(installer), Log);
            TryDelete(installer + ".sha256");
        }
        Log("installer checksum mismatch");
        return null;
    }

    /// Writes the verified digest beside the installer, replacing any
    /// previous marker in one move.
    private static void WriteVerifiedMarker(string installer, string sha256) {
        // The digest goes to a partial file first and then replaces the marker in one move, so
        // readers see either the old marker or the new one.
        var marker = installer + ".sha256";
        var partial = marker + ".partial";
        File.WriteAllText(partial, sha256 + Environment.NewLine, new UTF8Encoding(false));
        File.Move(partial, marker, overwrite: true);
    }

    /// <summary>
    /// Complete means the sidecar holds 64 hex characters equal to the file's actual SHA-256.
    /// </summary>
    internal static bool IsCompleteInstaller(string installer) => CompleteInstallerHash(installer) is not null;

    private static string? CompleteInstallerHash(string installer) {
        try {
            var digest = File.ReadAllText(installer + ".sha256").Trim();
            if (digest.Length != 64 || !digest.All(Uri.IsHexDigit)) return null;
            using var file = File.OpenRead(installer);
            // Convert.ToHexString gives uppercase hex, which is why the comparisons elsewhere
            // ignore case.
            var actual = Convert.ToHexString(SHA256.HashData(file));
            return string.Equals(actual, digest, StringComparison.OrdinalIgnoreCase) ? actual : null;
        } catch { return null; }
    }

    private static HttpClient Http(Version installed) {
        // The caller owns and disposes the client. The timeout covers a whole request, including
        // large installer downloads.
        var http = new HttpClient { Timeout = TimeSpan.FromMinutes(20) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"RaldavioOffice/{installed}");
        return http;
    }

    private static string InstallerPath(string version) => Path.Combine(UpdatesDir, "RaldavioOfficeStaging-Setup-" + version + ".exe");

    /// Keep the current installer and the two newest older complete versioned
    /// installers. Numeric version sorting keeps dotted releases intact;
    /// non-version files and any other product's installer are never candidates.
    private static void PruneInstallers(string currentInstaller) {
        const string prefix = "RaldavioOfficeStaging-Setup-";
        var full = Path.GetFullPath(currentInstaller);
        var name = Path.GetFileNameWithoutExtension(full);
        // An unparseable name or an incomplete current installer stops pruning entirely, so
        // nothing is deleted.
        if (!name.StartsWith(prefix, StringComparison.Ordinal)
            || !Version.TryParse(name[prefix.Length..], out var current)
            || current is null || !IsCompleteInstaller(full)) {
            Log("installer retention skipped: current installer is incomplete or has an invalid version");
            return;
        }
        var previous = new List<(string Path, Version Version)>();
        // Skipped here, and so never deleted: the current file, names that do not parse, versions
        // equal to or newer than the current one, and incomplete installers.
        foreach (var candidate in Directory.GetFiles(UpdatesDir, prefix + "*.exe")) {
            var path = Path.GetFullPath(candidate);
            if (string.Equals(path, full, StringComparison.OrdinalIgnoreCase)) continue;
            var item = Path.GetFileNameWithoutExtension(path);
            if (!item.StartsWith(prefix, StringComparison.Ordinal)
                || !Version.TryParse(item[prefix.Length..], out var version)
                || version is null || version >= current || !IsCompleteInstaller(path)) continue;
            previous.Add((path, version));
        }
        // Keeps the two highest older versions. For example, with current 3.0 and older 2.2, 2.1,
        // 2.0 and 1.9, versions 2.2 and 2.1 stay while 2.0 and 1.9 are deleted.
        var keep = previous.OrderByDescending(item => item.Version).Take(2)
            .Select(item => item.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        keep.Add(full);
        foreach (var item in previous) {
            if (keep.Contains(item.Path)) continue;
            try {
                // A sidecar is meaningless without its artifact. Remove the
                // installer first so an interrupted cleanup leaves at worst an
                // orphan marker.
                File.Delete(item.Path);
                TryDelete(item.Path + ".sha256");
            } catch (Exception x) {
                Log("installer retention could not remove " + Path.GetFileName(item.Path) + ": " + x.Message);
            }
        }
    }

    private static void TryDelete(string path) {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    private static FileStream? Gate() {
        try {
            // FileShare.None makes the open handle itself the lock. A sharing failure surfaces as
            // IOException and yields null; other exceptions propagate. The lock ends on dispose or
            // process exit, and the file is never deleted.
            return new FileStream(Path.Combine(UpdatesDir, ".update-lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        } catch (IOException) { return null; }
    }

    private static void MirrorBin() {
        var binDir = Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // The updater directory is wiped first, so no stale files from an earlier version remain
        // next to the copied binaries.
        if (Directory.Exists(UpdaterDir)) Directory.Delete(UpdaterDir, true);
        Directory.CreateDirectory(UpdaterDir);
        foreach (var dir in Directory.GetDirectories(binDir, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(UpdaterDir, Path.GetRelativePath(binDir, dir)));
        foreach (var file in Directory.GetFiles(binDir, "*", SearchOption.AllDirectories))
            File.Copy(file, Path.Combine(UpdaterDir, Path.GetRelativePath(binDir, file)));
    }

    public static bool Verify(byte[] data, byte[] signature)
        => SignedReleaseManifest.IsSigned(data, signature, ReleasePublicKey);

    /// <summary>
    /// The size is checked first to avoid hashing a file of the wrong length. Open and read errors
    /// propagate to the caller.
    /// </summary>
    private static bool Matches(string file, Manifest manifest) {
        var info = new FileInfo(file);
        if (!info.Exists || info.Length != manifest.size) return false;
        using var stream = File.OpenRead(file);
        return string.Equals(Convert.ToHexString(SHA256.HashData(stream)),
            manifest.sha256, StringComparison.OrdinalIgnoreCase);
    }

    internal enum InstallOutcome { Succeeded, Failed, Deferred }
    private static void TryDeleteRollbackMarker(string path) {
        try { File.Delete(path); } catch { }
    }
    /// <summary>
    /// The name combines profile, job id and version, so each job and target pair gets exactly one
    /// automatic rollback attempt.
    /// </summary>
    private static string RecoveryRollbackMarkerPath(
        string profile, string jobId, string version)
        => Path.Combine(UpdatesDir, $".recovery-rollback-{profile}-{jobId}-{version}.attempted");
    /// <summary>
    /// Same key as the background marker but in a separate namespace, so manual and background
    /// attempts are counted independently.
    /// </summary>
    private static string ManualRecoveryRollbackMarkerPath(
        string profile, string jobId, string version)
        => Path.Combine(UpdatesDir, $".recovery-rollback-manual-{profile}-{jobId}-{version}.attempted");
    /// <summary>
    /// CreateNew fails if the marker already exists, which makes it one-shot. The flush to disk
    /// makes the marker survive a crash that happens before the installer runs.
    /// </summary>
    private static bool TryCreateRollbackAttemptMarker(
        string path, string version, string jobId) {
        try {
            using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            var bytes = Encoding.UTF8.GetBytes(version + "|" + jobId);
            stream.Write(bytes);
            stream.Flush(flushToDisk: true);
            return true;
        } catch { return false; }
    }

    /// <summary>
    /// 0 is success and 7 is deferred. Everything else, including the restart-required code 3010,
    /// counts as failure.
    /// </summary>
    internal static InstallOutcome ClassifyInstallerExitCode(int exitCode) => exitCode switch {
        0 => InstallOutcome.Succeeded,
        7 => InstallOutcome.Deferred,
        _ => InstallOutcome.Failed
    };

    /// Runs the Inno Setup installer silently and without a restart inside the
    /// tracked job (process tree), with a 30-minute limit. Applications are not
    /// closed: if a file is in use the install is deferred instead.
    private static InstallOutcome InstallTracked(
        string installer, OfficeInstallerJob job, out bool treeStillActive,
        Func<bool>? beforeInstallerStart = null) {
        // The out parameter must be assigned before any early return.
        treeStillActive = false;
        if (beforeInstallerStart != null && !beforeInstallerStart())
        {
            Log("rollback marker could not be persisted; installer not started");
            return InstallOutcome.Deferred;
        }
        // A transient lock on the installer file is waited out.
        if (!FileLocks.WaitReadable(installer, Log)) return InstallOutcome.Deferred;
        // 3010 is the exit code requested when a restart is needed. The installer writes its own
        // log to install.log in the updates directory.
        string[] args = [
            "/VERYSILENT", "/SUPPRESSMSGBOXES", "/NORESTART",
            "/RESTARTEXITCODE=3010", "/NOCLOSEAPPLICATIONS",
            "/SP-", "/UPDATER=1",
            "/LOG=" + Path.Combine(UpdatesDir, "install.log")];
        // A false return means the tree did not finish within 30 minutes. treeStillActive tells
        // whether processes were left running.
        if (!job.StartInstaller(installer, args, UpdatesDir,
                TimeSpan.FromMinutes(30), out var code, out treeStillActive)) {
            if (treeStillActive) Log("installer job remains active after timeout; system recovery will wait");
            else Log("installer process tree did not complete");
            return InstallOutcome.Failed;
        }
        if (code == 3010)
            Log("installer requires a Windows restart; update is not reported as successful");
        return ClassifyInstallerExitCode(code);
    }

    internal static bool RestoreOfficeServiceAfterDeferredInstall(
        bool stoppedForBackup, Func<bool> startOfficeService)
        => !stoppedForBackup || startOfficeService();

    /// <summary>
    /// The overrides replace installing, service control and readiness. Without an install override
    /// an installer job is required; a missing one throws, which is caught and treated as not
    /// installed. A workstation returns the install result alone. A primary also restarts both
    /// services and must pass readiness after notBefore.
    /// </summary>
    internal static bool Rollback(
        string previous, bool primary, Func<string, bool>? installPreviousOverride = null,
        Func<string, string, bool>? serviceOverride = null,
        Func<TimeSpan, DateTime, bool>? readinessOverride = null,
        OfficeInstallerJob? installerJob = null,
        Func<bool>? beforeInstallerStart = null) {
        if (!IsCompleteInstaller(previous)) {
            Log("rollback stopped: verified previous installer is unavailable; database and schema were left untouched");
            return false;
        }
        var notBefore = DateTime.UtcNow;
        var installed = false;
        try {
            var treeStillActive = false;
            var previousOutcome = installPreviousOverride is null
                ? InstallTracked(
                    previous,
                    installerJob ?? throw new ArgumentNullException(nameof(installerJob)),
                    out treeStillActive, beforeInstallerStart)
                : installPreviousOverride(previous)
                    ? InstallOutcome.Succeeded
                    : InstallOutcome.Failed;
            // A tree still running means services are left exactly as they are.
            if (treeStillActive) {
                Log("rollback installer tree remains active; services were not changed");
                return false;
            }
            if (previousOutcome == InstallOutcome.Deferred) {
                // A deferred rollback restores the hold's set time instead of clearing it;
                // services stay as they are.
                ServiceHold.RestoreSetTime(InstallRoot);
                Log("rollback installer deferred; services remain in their current state");
                return false;
            }
            installed = previousOutcome == InstallOutcome.Succeeded;
        } catch (Exception x) {
            Log("previous installer failed: " + x.Message);
        }
        if (!primary) return installed;
        if (!installed) Log("previous installer could not be restored");
        var service = serviceOverride ?? Service;
        // On the primary the hold is cleared and services are started even after a failed install,
        // so the database and service come back up. The result is still false.
        ServiceHold.Clear(InstallRoot);
        var databaseOk = service("start", "RaldavioOfficeDB-Staging");
        var serviceOk = service("start", "RaldavioOffice-Staging");
        var healthOk = databaseOk && serviceOk &&
            (readinessOverride?.Invoke(StartupWait, notBefore) ?? WaitForRaldavio(StartupWait, notBefore));
        return installed && healthOk;
    }

    private static string BackupBeforeUpdate(string version) {
        var paths = OfficePaths.Resolve();
        // The file name carries the version being replaced and the local time to the minute.
        var file = Path.Combine(paths.BackupsDir,
            $"before-update-{version}-{DateTime.Now:yyyyMMdd-HHmm}.dump");
        var partial = file + ".partial";
        Directory.CreateDirectory(paths.BackupsDir);
        // Partial dumps from earlier interrupted attempts are removed first.
        foreach (var leftover in Directory.GetFiles(paths.BackupsDir, "before-update-*.dump.partial"))
            TryDelete(leftover);
        // -Fc writes pg_dump's custom format, which pg_restore --list can read back as a check of
        // the dump.
        string[] dump = ["-h", "127.0.0.1", "-p", "54320", "-U", "postgres", "-d", "raldavio",
            "-Fc", "-f", partial];
        try {
            var result = Postgres(paths, "pg_dump.exe", dump);
            // A failed dump is retried once after 60 seconds; a second failure throws, which
            // aborts the update before the service is stopped.
            if (result.Code != 0) {
                Log($"backup before update failed: exit {result.Code}: {result.Stderr}");
                Log("backup before update: retrying");
                TryDelete(partial);
                Thread.Sleep(TimeSpan.FromSeconds(60));
                result = Postgres(paths, "pg_dump.exe", dump);
                if (result.Code != 0) {
                    Log($"backup before update failed: exit {result.Code}: {result.Stderr}");
                    throw new InvalidOperationException("backup before update failed");
                }
            }
            if (Postgres(paths, "pg_restore.exe", "--list", partial).Code != 0)
                throw new InvalidOperationException("backup before update failed verification");
            // Only a dump that pg_restore can list is moved to its final name. The finally block
            // removes any partial file left behind.
            File.Move(partial, file);
        } finally {
            TryDelete(partial);
        }
        Log("backup before update: " + Path.GetFileName(file));
        // Keeps the three newest pre-update dumps by creation time and deletes the rest.
        foreach (var old in Directory.GetFiles(paths.BackupsDir, "before-update-*.dump")
                     .OrderByDescending(File.GetCreationTimeUtc).Skip(3))
            File.Delete(old);
        return file;
    }

    private static (int Code, string Stderr) Postgres(OfficePaths paths, string tool, params string[] args) {
        // The vault is opened on every call; its notes are logged, and the owner password is
        // passed through PGPASSWORD.
        var (secrets, notes) = SecretVault.Open(paths.RuntimeDir);
        foreach (var item in notes) Log("vault: " + item);
        var psi = new ProcessStartInfo(Path.Combine(paths.PgBin, tool))
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true };
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        psi.Environment["PGPASSWORD"] = secrets["dbOwnerPassword"]!.GetValue<string>();
        // Sets the session flag that permits schema-owner operations.
        psi.Environment["PGOPTIONS"] = "-c raldavio.schema_change=on";
        using var proc = Process.Start(psi) ?? throw new InvalidOperationException(tool);
        var stderr = proc.StandardError.ReadToEndAsync(); // drain, or the buffer fills and pg_dump stalls
        // Processes running longer than two hours are killed and reported with code -1.
        if (!proc.WaitForExit((int)TimeSpan.FromHours(2).TotalMilliseconds)) {
            proc.Kill();
            return (-1, StderrTail(stderr.GetAwaiter().GetResult()));
        }
        return (proc.ExitCode, StderrTail(stderr.GetAwaiter().GetResult()));
    }

    /// The diagnostic of a failed pg_dump/pg_restore/psql, password removed - a
    /// connection diagnostic can echo the entire postgresql:// URI, which holds
    /// the data password in plain text. It is logged only, never user-facing.
    private static string StderrTail(string stderr) {
        var text = stderr;
        // Everything from the first "password", in any letter case, is cut off. For example,
        // "FATAL: password authentication failed" becomes "FATAL: [removed]". Line breaks are then
        // flattened and only the last 600 characters are kept.
        var at = text.IndexOf("password", StringComparison.OrdinalIgnoreCase);
        if (at >= 0) text = text[..at] + "[removed]";
        text = text.Replace('\r', ' ').Replace('\n', ' ').Trim();
        return text.Length <= 600 ? text : text[^600..];
    }

    private static bool Service(string verb, string name) {
        try {
            // Sends the verb with a 30-second limit, then polls once a second, up to 90 times, for
            // the target state.
            WindowsService.Sc(TimeSpan.FromSeconds(30), verb, name);
            var want = verb == "stop" ? "STOPPED" : "RUNNING";
            var state = verb == "stop" ? ServiceStartRights.ServiceStopped : ServiceStartRights.ServiceRunning;
            for (var i = 0; i < 90; i++) {
                if (WindowsService.State(name) == state) return true;
                Thread.Sleep(1000);
            }
            Log("service " + name + " did not reach " + want);
        } catch (Exception x) {
            Log($"service {verb} {name} failed: {x.Message}");
        }
        return false;
    }

    /// A health endpoint only proves the old process is alive. We must observe
    /// a fresh successful startup after launch and an actual database query.
    private static bool WaitForRaldavio(TimeSpan timeout, DateTime notBefore) {
        // Each probe has its own 5-second timeout, and probes repeat every 3 seconds until the
        // timeout elapses.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        OfficePaths paths;
        try { paths = OfficePaths.Resolve(); } catch { return false; }
        var statusFile = Path.Combine(paths.RuntimeDir, "status.json");
        var watch = Stopwatch.StartNew();
        while (watch.Elapsed < timeout) {
            try {
                using var response = http.GetAsync("http://127.0.0.1:3108/login")
                    .GetAwaiter().GetResult();
                if (response.StatusCode == System.Net.HttpStatusCode.OK) {
                    using var status = JsonDocument.Parse(File.ReadAllText(statusFile));
                    var started = DateTimeOffset.TryParse(
                        status.RootElement.GetProperty("startedAt").GetString(),
                        out var value);
                    // Success needs an OK from /login, a startedAt at or after notBefore, the
                    // overall, application and database-api states all "running", and a psql
                    // "select 1" that exits 0. Any exception counts as not ready yet.
                    if (started && value.UtcDateTime >= notBefore
                        && status.RootElement.GetProperty("state").GetString() == "running"
                        && status.RootElement.GetProperty("components")
                            .GetProperty("application")
                            .GetProperty("state").GetString() == "running"
                        && status.RootElement.GetProperty("components")
                            .GetProperty("database-api")
                            .GetProperty("state").GetString() == "running"
                        && Postgres(paths, "psql.exe", "-h", "127.0.0.1", "-p", "54320",
                            "-U", "postgres", "-d", "raldavio", "-v", "ON_ERROR_STOP=1",
                            "-c", "select 1").Code == 0) return true;
                }
            } catch { }
            Thread.Sleep(3000);
        }
        return false;
    }

    private static void Log(string line) {
        // The file log is written first; the event-log copy is best effort and its failures are
        // ignored.
        CappedLog.Append(_log, $"{DateTime.UtcNow:O} {line}{Environment.NewLine}", Encoding.UTF8);
        try { SystemEventLog.FromLine(SystemEventLog.DataRootOrNull(), "updater", "updater", line); } catch { }
    }
}
