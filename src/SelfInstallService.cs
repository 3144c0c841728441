/*
 * Installs, updates and rolls back the app's own executable under a per-version folder. On normal
 * startup, a copy running from elsewhere copies itself into that folder, verifies the copy and
 * relaunches it. To update, StageAndRestartAsync stages the new build and writes a JSON handoff
 * named by a random nonce. It then starts the current executable as a supervisor with that nonce
 * and its own process id. The supervisor waits for the old process to exit and starts the new
 * build with "--updated-from". It waits for that build to write a health marker via
 * MarkHealthyAsync, then records the outcome and either activates the new build or restores the
 * previous one.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using TalneVio.App.Core;

namespace TalneVio.App;

internal static class SelfInstallService
{
    /// <summary>
    /// Marker path the updated child must write to prove it started; set only by the
    /// "--updated-from" branch and cleared once MarkHealthyAsync writes it, so the marker is
    /// written at most once per run.
    /// </summary>
    private static string? _pendingHealthMarker;
    /// <summary>
    /// Nonce of the update attempt this process was launched for; unlike the marker it stays set
    /// for the whole run so GetPendingUpdateResultsAsync can select this attempt's result files.
    /// </summary>
    private static string? _pendingUpdateNonce;

    public static bool IsUpdatedChild => _pendingUpdateNonce is not null;

    /// <summary>
    /// Returns true when startup was handled by supervising or launching another process, and false
    /// where this process is itself the expected executable and should carry on as the app.
    /// </summary>
    public static async Task<bool> HandleStartupAsync(string[] arguments)
    {
        // Supervisor mode: arguments are the pid of the process that requested the update and the
        // handoff nonce.
        if (arguments.Length == 3 && arguments[0] == "--supervise-update" && int.TryParse(arguments[1], out var parentPid))
        {
            var handoff = await ReadHandoffAsync(arguments[2]);
            // The old process must be gone before the new build starts, so both never run as the
            // app at once; the wait is capped at 30 seconds.
            await WaitForExitAsync(parentPid);
            // The supervisor is launched from the previous executable, so any other location means
            // the handoff does not belong to this process.
            if (!PathsEqual(Environment.ProcessPath, handoff.PreviousPath)) throw new InvalidOperationException("UPDATE_SUPERVISOR_INVALID");
            // Starts as an unhealthy outcome so that a launch failure below leads to rollback.
            var health = new HealthCheckResult("child_exit", 0);
            try
            {
                // The stopwatch is started before launch so the recorded wait includes process
                // start-up time.
                var stopwatch = Stopwatch.StartNew();
                using var updated = Start(handoff.TargetPath, "--updated-from", arguments[2]);
                health = await WaitForHealthAsync(updated, handoff.HealthMarkerPath, stopwatch);
            }
            catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException { Message: not "UPDATE_CHILD_TERMINATION_FAILED" })
            {
                // A failed launch or wait counts as the child exiting with zero wait; a failed
                // kill of a still-running child is not caught and propagates, so the previous
                // build is not started next to it.
                health = new HealthCheckResult("child_exit", 0);
            }
            // The first result file records the health outcome, e.g.
            // "update-result-<nonce>-timeout.json"; a rollback adds a second file for the same
            // nonce.
            await TryWriteUpdateResultAsync(arguments[2], handoff, health);
            if (!health.Healthy)
            {
                if (!AppConfiguration.SchoolComputer)
                {
                    // Re-registers the previous build and restores the exact suite-state text
                    // captured before the update, so the components match the restored executable.
                    await ActivateAsync(handoff.PreviousVersion, handoff.PreviousPath);
                    if (handoff.PreviousSuiteState is not null)
                        await AtomicFile.WriteTextAsync(Path.Combine(AppConfiguration.ComponentsDirectory, "current-suite.json"), handoff.PreviousSuiteState);
                }
                // Relaunches the previous build with no arguments, so it starts normally rather
                // than as an updated child.
                using var previous = Start(handoff.PreviousPath);
                await TryWriteUpdateResultAsync(arguments[2], handoff, new HealthCheckResult("rollback", health.WaitMs));
            }
            else if (!AppConfiguration.SchoolComputer)
            {
                await ActivateAsync(handoff.Version, handoff.TargetPath);
                // Retention is told which suite state preceded the update so the healthy suite can
                // be recorded against it.
                await TryRecordHealthySuiteAsync(handoff.PreviousSuiteState);
            }
            // Deleting the handoff and marker ends the attempt; a later supervisor with the same
            // nonce would fail to read the handoff.
            CleanupHandoff(arguments[2], handoff.HealthMarkerPath);
            return true;
        }
        // Updated-child mode: the process checks it runs from the handoff's target path, then
        // remembers the marker and nonce and continues normal startup.
        if (arguments.Length == 2 && arguments[0] == "--updated-from")
        {
            var handoff = await ReadHandoffAsync(arguments[1]);
            if (!PathsEqual(Environment.ProcessPath, handoff.TargetPath)) throw new InvalidOperationException("UPDATE_PATH_INVALID");
            // Removes any existing marker file so only this run's MarkHealthyAsync can create it
            // before the supervisor's next poll.
            if (File.Exists(handoff.HealthMarkerPath)) File.Delete(handoff.HealthMarkerPath);
            _pendingHealthMarker = handoff.HealthMarkerPath;
            _pendingUpdateNonce = arguments[1];
            return false;
        }
        // On school computers no self-install happens; the process either is the managed copy for
        // its version or hands off to the launcher recorded in the suite state.
        if (AppConfiguration.SchoolComputer)
        {
            if (arguments.Length != 0) throw new InvalidOperationException("SCHOOL_ARGUMENT_UNSUPPORTED");
            // For version 1.4.2 this is VersionsDirectory\1.4.2\<executable>; ToString(3) keeps
            // major, minor and build only.
            var expected = Path.Combine(AppConfiguration.VersionsDirectory, AppConfiguration.CurrentVersion.ToString(3), "TeldaRo.exe");
            if (PathsEqual(Environment.ProcessPath, expected)) return false;
            var current = await new SuiteStore(AppConfiguration.ComponentsDirectory).ReadAsync(); var target = current?.Launcher.ExecutablePath;
            if (target is null || !File.Exists(target)) throw new InvalidOperationException("SCHOOL_MACHINE_INSTALL_REQUIRED");
            // The launcher from the suite state must carry a valid publisher signature before it
            // is started.
            await AuthenticodeVerifier.VerifyAsync(target, "Telnenex Programowania sp.z.o.o.");
            Start(target);
            return true;
        }
        var processPath = Environment.ProcessPath ?? throw new InvalidOperationException("PROCESS_PATH_UNAVAILABLE");
        var currentVersion = AppConfiguration.CurrentVersion.ToString(3);
        var managedPath = Path.Combine(AppConfiguration.VersionsDirectory, currentVersion, "TeldaRo.exe");
        // A process not running from its managed path installs itself there, registers that copy
        // and starts it, so later runs and shortcuts use the versioned location.
        if (!PathsEqual(processPath, managedPath))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(managedPath)!);
            await CopyVerifiedExecutableAsync(processPath, managedPath);
            await ActivateAsync(currentVersion, managedPath);
            Start(managedPath);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Stages a downloaded build under its version folder and starts the restart supervisor; the
    /// version string must pass strict parsing before it is used in a path.
    /// </summary>
    public static async Task StageAndRestartAsync(string downloadedPath, string version)
    {
        var normalizedVersion = ParseSafeVersion(version); var target = Path.Combine(AppConfiguration.VersionsDirectory, normalizedVersion, "TeldaRo.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        await CopyVerifiedExecutableAsync(downloadedPath, target);
        await StartRestartSupervisorAsync(target, normalizedVersion);
    }

    /// <summary>
    /// School-only restart into an already provisioned suite: the launcher must match the stored
    /// suite, its component hash and its signature before the supervisor starts.
    /// </summary>
    public static async Task RestartSchoolAsync(SuiteState ready)
    {
        if (!AppConfiguration.SchoolComputer) throw new InvalidOperationException("SCHOOL_RESTART_UNAVAILABLE");
        await ValidateSchoolRestartTargetAsync(ready.Launcher.Version, ready.Launcher.ExecutablePath);
        await StartRestartSupervisorAsync(ready.Launcher.ExecutablePath, ready.Launcher.Version);
    }

    /// <summary>
    /// Throws unless the stored suite for this version names the same launcher path, the component
    /// store accepts the file against the recorded SHA-256, and the file is signed by the expected
    /// publisher.
    /// </summary>
    private static async Task ValidateSchoolRestartTargetAsync(string version, string target)
    {
        var installed = await new SuiteStore(AppConfiguration.ComponentsDirectory).ReadVersionAsync(version) ?? throw new InvalidOperationException("SCHOOL_SUITE_NOT_PROVISIONED");
        if (!PathsEqual(installed.Launcher.ExecutablePath, target) || !await new ComponentStore(AppConfiguration.ComponentsDirectory).IsValidAsync(new(version, installed.Launcher.Sha256, target), CancellationToken.None)) throw new InvalidOperationException("SCHOOL_SUITE_INVALID");
        await AuthenticodeVerifier.VerifyAsync(target, "Telnenex Programowania sp.z.o.o.");
    }

    private static async Task StartRestartSupervisorAsync(string target, string normalizedVersion)
    {
        // The running executable becomes both the supervisor and the rollback target recorded in
        // the handoff.
        var previousPath = Environment.ProcessPath ?? throw new InvalidOperationException("PROCESS_PATH_UNAVAILABLE");
        var previousVersion = AppConfiguration.CurrentVersion.ToString(3);
        // 16 random bytes give 32 lowercase hex characters, which pass ValidateNonce and also
        // parse as a Guid in "N" format when the result is written.
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        var healthMarker = Path.Combine(AppConfiguration.StateDirectory, "update-health-" + nonce);
        var suiteStatePath = Path.Combine(AppConfiguration.ComponentsDirectory, "current-suite.json");
        // The suite state is stored as raw text so a rollback can write back the exact file
        // contents.
        var previousSuiteState = File.Exists(suiteStatePath) ? await File.ReadAllTextAsync(suiteStatePath) : null;
        var handoff = new UpdateHandoff(normalizedVersion, target, previousVersion, previousPath, healthMarker, previousSuiteState);
        // The handoff is written before the supervisor is started, because the supervisor reads it
        // as its first step.
        await AtomicFile.WriteTextAsync(HandoffPath(nonce), JsonSerializer.Serialize(handoff));
        // The pid passed here is what the supervisor waits on; the caller is expected to exit so
        // the wait ends before its 30-second cap.
        Process.Start(new ProcessStartInfo
        {
            FileName = previousPath,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(previousPath),
            ArgumentList = { "--supervise-update", Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture), nonce }
        });
    }

    /// <summary>
    /// In an updated child this writes the marker the supervisor polls for. In other non-school
    /// runs it records the current suite as healthy for retention.
    /// </summary>
    public static async Task MarkHealthyAsync()
    {
        if (_pendingHealthMarker is not null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_pendingHealthMarker)!);
            await File.WriteAllTextAsync(_pendingHealthMarker, "ok");
            _pendingHealthMarker = null;
        }
        else if (!AppConfiguration.SchoolComputer)
        {
            await TryRecordHealthySuiteAsync(null);
        }
    }

    /// <summary>
    /// Returns the result files of the update attempt this process was launched for, oldest first;
    /// outside an updated child the list is empty.
    /// </summary>
    public static async Task<IReadOnlyList<PendingUpdateResult>> GetPendingUpdateResultsAsync()
    {
        if (_pendingUpdateNonce is null) return [];
        var pending = new List<PendingUpdateResult>();
        // Every result file in the state directory is parsed and validated before filtering by
        // nonce, so a malformed file of any attempt throws.
        foreach (var path in Directory.GetFiles(AppConfiguration.StateDirectory, "update-result-*.json"))
        {
            var fileName = Path.GetFileName(path);
            var json = await File.ReadAllTextAsync(path);
            using var document = JsonDocument.Parse(json);
            var data = document.RootElement;
            // A file is accepted only if its JSON has exactly the five UpdateResultData properties
            // with the expected kinds and its name ends with "-<Outcome>.json", tying the name to
            // the contents.
            if (data.ValueKind != JsonValueKind.Object ||
                data.EnumerateObject().Count() != 5 ||
                !fileName.EndsWith($"-{data.GetProperty("Outcome").GetString()}.json", StringComparison.Ordinal) ||
                !Guid.TryParseExact(data.GetProperty("AttemptId").GetString(), "D", out var attempt) ||
                data.GetProperty("PreviousVersion").ValueKind != JsonValueKind.String ||
                data.GetProperty("TargetVersion").ValueKind != JsonValueKind.String ||
                data.GetProperty("HealthWaitMs").ValueKind != JsonValueKind.Number ||
                !data.GetProperty("HealthWaitMs").TryGetInt32(out var wait) ||
                data.GetProperty("Outcome").ValueKind != JsonValueKind.String)
                throw new InvalidOperationException("UPDATE_RESULT_INVALID");
            pending.Add(new(path, attempt, ParseSafeVersion(data.GetProperty("PreviousVersion").GetString()!), ParseSafeVersion(data.GetProperty("TargetVersion").GetString()!), wait, data.GetProperty("Outcome").GetString()!));
        }
        // Sorted by write time; on equal times a "rollback" entry comes after the health outcome
        // it follows.
        return pending.Where(item => Path.GetFileName(item.FilePath).StartsWith("update-result-" + _pendingUpdateNonce + "-", StringComparison.Ordinal)).OrderBy(item => File.GetLastWriteTimeUtc(item.FilePath)).ThenBy(item => item.Outcome == "rollback" ? 1 : 0).ToArray();
    }

    /// <summary>
    /// Deletes a result file once it has been queued elsewhere; the checks restrict deletion to
    /// update-result-*.json files directly inside the state directory.
    /// </summary>
    public static void MarkUpdateResultEnqueued(PendingUpdateResult result)
    {
        if (!Path.GetDirectoryName(result.FilePath)!.Equals(AppConfiguration.StateDirectory, StringComparison.OrdinalIgnoreCase) ||
            !Path.GetFileName(result.FilePath).StartsWith("update-result-", StringComparison.Ordinal) ||
            !Path.GetFileName(result.FilePath).EndsWith(".json", StringComparison.Ordinal))
            throw new InvalidOperationException("UPDATE_RESULT_PATH_INVALID");
        if (File.Exists(result.FilePath)) File.Delete(result.FilePath);
    }

    /// <summary>
    /// Best effort: failures reading or deserializing suite state, or in retention, are ignored so
    /// startup continues.
    /// </summary>
    private static async Task TryRecordHealthySuiteAsync(string? previousSuiteState)
    {
        try
        {
            var store = new SuiteStore(AppConfiguration.ComponentsDirectory);
            var ready = await store.ReadAsync();
            if (ready is null) return;
            SuiteState? previous = null;
            if (!string.IsNullOrWhiteSpace(previousSuiteState)) previous = JsonSerializer.Deserialize<SuiteState>(previousSuiteState);
            var retention = new SuiteRetention(AppConfiguration.StateDirectory, AppConfiguration.VersionsDirectory, AppConfiguration.ComponentsDirectory);
            // IsExecutableRunning lets retention check whether a given executable is still
            // running.
            await retention.RecordHealthyAsync(ready, previous, IsExecutableRunning);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException) { }
    }

    /// <summary>
    /// Finds processes by the file's base name and compares their main module path. When a module
    /// path cannot be read, the executable is reported as running, so callers err toward treating
    /// it as in use.
    /// </summary>
    private static bool IsExecutableRunning(string executablePath)
    {
        var processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executablePath));
        try { foreach (var process in processes) try { if (PathsEqual(process.MainModule?.FileName, executablePath)) return true; } catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException or NotSupportedException) { return true; } return false; }
        finally { foreach (var process in processes) process.Dispose(); }
    }

    /// <summary>
    /// Copies an executable and proves the copy is byte-identical to the source. The hash is taken
    /// again after the zone stream is removed, so that step cannot have changed the contents.
    /// Signature checks are skipped on the development channel.
    /// </summary>
    private static async Task CopyVerifiedExecutableAsync(string source, string target)
    {
        if (!AppConfiguration.DevelopmentChannel)
            await AuthenticodeVerifier.VerifyAsync(source, "Telnenex Programowania sp.z.o.o.");
        var sourceHash = await HashExecutableAsync(source);
        // Clearing read-only lets an existing copy be overwritten; File.Copy carries attributes
        // over, so the new copy is cleared again afterwards.
        if (File.Exists(target)) File.SetAttributes(target, File.GetAttributes(target) & ~FileAttributes.ReadOnly);
        File.Copy(source, target, overwrite: true);
        File.SetAttributes(target, File.GetAttributes(target) & ~FileAttributes.ReadOnly);
        var targetHash = await HashExecutableAsync(target);
        if (!CryptographicOperations.FixedTimeEquals(sourceHash, targetHash)) throw new InvalidOperationException("INSTALLED_EXECUTABLE_HASH_MISMATCH");
        if (!AppConfiguration.DevelopmentChannel)
            await AuthenticodeVerifier.VerifyAsync(target, "Telnenex Programowania sp.z.o.o.");
        // Removes the downloaded-file zone mark stored as an alternate data stream; deleting a
        // missing stream does not throw, but an IO or access failure aborts the install.
        if (!AppConfiguration.DevelopmentChannel)
            try { File.Delete(target + ":Zone.Identifier"); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { throw new InvalidOperationException("INSTALLED_EXECUTABLE_ZONE_MARK_REMOVE_FAILED", error); }
        targetHash = await HashExecutableAsync(target);
        if (!CryptographicOperations.FixedTimeEquals(sourceHash, targetHash)) throw new InvalidOperationException("INSTALLED_EXECUTABLE_HASH_MISMATCH");
    }

    private static async Task<byte[]> HashExecutableAsync(string path)
    {
        await using var stream = File.OpenRead(path);
        return await SHA256.HashDataAsync(stream);
    }

    /// <summary>
    /// Registers the executable with UninstallService and points both shortcuts at it; the work is
    /// synchronous and a completed task is returned.
    /// </summary>
    private static Task ActivateAsync(string version, string target)
    {
        UninstallService.Register(target, version);
        TryCreateShortcut(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), target);
        TryCreateShortcut(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), target);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Late-bound WScript.Shell COM call that writes the shortcut; any failure is ignored because
    /// shortcuts are optional.
    /// </summary>
    private static void TryCreateShortcut(string baseDirectory, string target)
    {
        try {
            // The Start Menu path gets a "Programs" subfolder unless it already ends with one; the
            // desktop is then reset to its own folder.
            var directory = baseDirectory.EndsWith("Programs", StringComparison.OrdinalIgnoreCase) ? baseDirectory : Path.Combine(baseDirectory, "Programs");
            if (baseDirectory == Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)) directory = baseDirectory;
            Directory.CreateDirectory(directory); var path = Path.Combine(directory, "TeldaRo.lnk");
            Type? shellType = Type.GetTypeFromProgID("WScript.Shell"); object? shell = shellType is null ? null : Activator.CreateInstance(shellType);
            object? shortcut = shellType?.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, [path]);
            if (shortcut is null) return; var type = shortcut.GetType();
            type.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, shortcut, [target]);
            type.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, shortcut, [Path.GetDirectoryName(target)!]);
            type.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, shortcut, ["TeldaRo"]);
            type.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, shortcut, null);
        } catch (Exception) { }
    }

    /// <summary>
    /// Without arguments the target is shell-launched like a normal app start; with arguments it
    /// runs without a shell or window, and each argument goes through ArgumentList so it is quoted
    /// on its own.
    /// </summary>
    private static Process Start(string target, params string[] arguments)
    {
        var start = new ProcessStartInfo
        {
            FileName = target,
            UseShellExecute = arguments.Length == 0,
            CreateNoWindow = arguments.Length != 0,
            WorkingDirectory = Path.GetDirectoryName(target)
        };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        return Process.Start(start) ?? throw new InvalidOperationException("PROCESS_START_FAILED");
    }

    private static async Task WaitForExitAsync(int parentPid)
    {
        try
        {
            // GetProcessById throws ArgumentException when the pid no longer exists, which is
            // treated as already exited.
            using var process = Process.GetProcessById(parentPid);
            using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            await process.WaitForExitAsync(cancellation.Token);
        }
        catch (ArgumentException) { }
    }

    /// <summary>
    /// Polls every 250 ms for up to 180 seconds, about 720 checks. The marker is checked before
    /// process exit, so a child that wrote it and then quit still counts as healthy. On timeout the
    /// child's whole process tree is killed.
    /// </summary>
    private static async Task<HealthCheckResult> WaitForHealthAsync(Process process, string markerPath, Stopwatch stopwatch)
    {
        while (stopwatch.Elapsed < TimeSpan.FromSeconds(180))
        {
            if (File.Exists(markerPath)) return new HealthCheckResult("marker_seen", (int)stopwatch.ElapsedMilliseconds);
            if (process.HasExited) return new HealthCheckResult("child_exit", (int)stopwatch.ElapsedMilliseconds);
            await Task.Delay(250);
        }
        if (!process.HasExited)
        {
            try { process.Kill(entireProcessTree: true); await process.WaitForExitAsync(); }
            catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                // A kill error is ignored if the process has exited anyway; otherwise it is
                // escalated with a message that HandleStartupAsync does not swallow.
                if (!process.HasExited) throw new InvalidOperationException("UPDATE_CHILD_TERMINATION_FAILED", error);
            }
        }
        return new HealthCheckResult("timeout", (int)stopwatch.ElapsedMilliseconds);
    }

    /// <summary>
    /// Best effort: a result that cannot be written is dropped rather than stopping the rollback or
    /// activation that follows.
    /// </summary>
    private static async Task TryWriteUpdateResultAsync(string nonce, UpdateHandoff handoff, HealthCheckResult health)
    {
        try
        {
            var data = new UpdateResultData(
                Guid.ParseExact(nonce, "N"),
                handoff.PreviousVersion,
                handoff.Version,
                health.WaitMs,
                health.Outcome);
            var resultPath = Path.Combine(AppConfiguration.StateDirectory, $"update-result-{nonce}-{health.Outcome}.json");
            await AtomicFile.WriteTextAsync(resultPath, JsonSerializer.Serialize(data));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException) { }
    }

    /// <summary>
    /// Loads the handoff for a nonce and checks it against paths derived from configuration. The
    /// target must be VersionsDirectory\&lt;version&gt;\&lt;executable&gt;, both executables must
    /// exist, and the marker path must be the one derived from the nonce. School machines also
    /// check the previous path and the provisioned suite.
    /// </summary>
    private static async Task<UpdateHandoff> ReadHandoffAsync(string nonce)
    {
        ValidateNonce(nonce);
        var json = await File.ReadAllTextAsync(HandoffPath(nonce));
        var handoff = JsonSerializer.Deserialize<UpdateHandoff>(json) ?? throw new InvalidOperationException("UPDATE_HANDOFF_INVALID");
        var expectedTarget = Path.Combine(AppConfiguration.VersionsDirectory, ParseSafeVersion(handoff.Version), "TeldaRo.exe");
        if (!PathsEqual(handoff.TargetPath, expectedTarget) || !File.Exists(handoff.TargetPath) || !File.Exists(handoff.PreviousPath)) throw new InvalidOperationException("UPDATE_HANDOFF_INVALID");
        if (!PathsEqual(handoff.HealthMarkerPath, Path.Combine(AppConfiguration.StateDirectory, "update-health-" + nonce))) throw new InvalidOperationException("UPDATE_HANDOFF_INVALID");
        if (AppConfiguration.SchoolComputer)
        {
            var expectedPrevious = Path.Combine(AppConfiguration.VersionsDirectory, ParseSafeVersion(handoff.PreviousVersion), "TeldaRo.exe");
            if (!PathsEqual(handoff.PreviousPath, expectedPrevious)) throw new InvalidOperationException("UPDATE_HANDOFF_INVALID");
            await ValidateSchoolRestartTargetAsync(handoff.Version, handoff.TargetPath);
        }
        return handoff;
    }

    /// <summary>
    /// Deleting the files is not caught, so a failure here propagates to the caller.
    /// </summary>
    private static void CleanupHandoff(string nonce, string markerPath)
    {
        var path = HandoffPath(nonce);
        if (File.Exists(path)) File.Delete(path);
        if (File.Exists(markerPath)) File.Delete(markerPath);
    }

    private static string HandoffPath(string nonce)
    {
        ValidateNonce(nonce);
        return Path.Combine(AppConfiguration.StateDirectory, "update-handoff-" + nonce + ".json");
    }

    /// <summary>
    /// Exactly 32 lowercase hex characters; this keeps the nonce safe to embed in the handoff,
    /// marker and result file names.
    /// </summary>
    private static void ValidateNonce(string nonce)
    {
        if (!Regex.IsMatch(nonce, "^[a-f0-9]{32}$", RegexOptions.CultureInvariant)) throw new InvalidOperationException("UPDATE_NONCE_INVALID");
    }

    /// <summary>
    /// Strict version check from ComponentStore; the value is returned unchanged and used directly
    /// as a folder name.
    /// </summary>
    private static string ParseSafeVersion(string value)
    {
        if (!ComponentStore.IsStrictVersion(value)) throw new InvalidOperationException("UPDATE_VERSION_INVALID");
        return value;
    }

    /// <summary>
    /// Compares full paths case-insensitively, so relative or differently cased paths to the same
    /// file match; a null left side never matches.
    /// </summary>
    internal static bool PathsEqual(string? left, string right) => left is not null && Path.GetFullPath(left).Equals(Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);

    internal sealed record PendingUpdateResult(string FilePath, Guid AttemptId, string PreviousVersion, string TargetVersion, int HealthWaitMs, string Outcome);
    private sealed record UpdateResultData(Guid AttemptId, string PreviousVersion, string TargetVersion, int HealthWaitMs, string Outcome);
    /// <summary>
    /// Only "marker_seen" is healthy; "child_exit" and "timeout" lead to rollback.
    /// </summary>
    private sealed record HealthCheckResult(string Outcome, int WaitMs) { public bool Healthy => Outcome == "marker_seen"; }
    /// <summary>
    /// The serialized handoff shared between the requesting process, the supervisor and the updated
    /// child; PreviousSuiteState is null when no suite-state file existed.
    /// </summary>
    private sealed record UpdateHandoff(string Version, string TargetPath, string PreviousVersion, string PreviousPath, string HealthMarkerPath, string? PreviousSuiteState);
}
