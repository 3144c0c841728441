using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TalneVio.App.Core;

/// <summary>
/// The launcher's managed components: the school's catalog, the bundled suite (the launcher with
/// Code Builder's bridge and the VM connect client), single installs and the launcher's own
/// updates. Every download is checked against the catalog's size and SHA-256 before it is moved
/// into place, so a failed or tampered download installs nothing.
/// </summary>
internal sealed partial class LauncherRuntime : IDisposable
{
    private const string CodeBuilderId = "minecraft-codebuilder";
    private const string ConnectId = "parsec-zerotier";
    private const string MinecraftInstallerId = "minecraft-education";
    private const string CodeBuilderImage = "MinecraftCodeBuilderBridge";
    private const string ConnectImage = "TalneVio-connect";
    private static readonly string[] BundledComponents = [CodeBuilderId, ConnectId];
    private static readonly TimeSpan ProcessStopTimeout = TimeSpan.FromSeconds(5);
    /// <summary>School computers look for a newer launcher on a timer; the catalog is fetched again at most this often.</summary>
    private static readonly TimeSpan SchoolCatalogMaxAge = TimeSpan.FromMinutes(15);
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly Func<string, CancellationToken, Task> NoStage = (_, _) => Task.CompletedTask;

    private readonly HttpClient _http = new();
    private readonly SemaphoreSlim _stateLock = new(1, 1);
    private LauncherCatalog? _catalog;
    private DateTimeOffset _catalogFetchedAt;

    private static SuiteStore Suites => new(AppConfiguration.ComponentsDirectory);
    private static ComponentStore Store => new(AppConfiguration.ComponentsDirectory);
    private static string ComponentDirectory(string componentId) => Path.Combine(AppConfiguration.ComponentsDirectory, componentId);

    /// <summary>
    /// The cached catalog unless a refresh is asked for. Each call checks it against what runs
    /// here: a revoked launcher or component version blocks the launcher's components. A revoked
    /// running launcher still reads it while it offers a newer, unrevoked launcher to update to.
    /// </summary>
    public async Task<LauncherCatalog> GetCatalogAsync(bool refresh = false, CancellationToken cancellationToken = default)
    {
        var catalog = await LoadCatalogAsync(refresh, cancellationToken);
        var current = await Suites.ReadAsync();
        foreach (var (id, entry) in catalog.Components) RefuseRevoked(id, entry, current?.Components.GetValueOrDefault(id)?.Version, replaceable: true);
        return catalog;
    }

    public async Task<InstalledComponent?> ReadCurrentAsync(string componentId, CancellationToken cancellationToken)
        => (await Suites.ReadAsync())?.Components.GetValueOrDefault(componentId);

    /// <summary>
    /// Installs the catalog's versions of the bundled components where they are missing, damaged
    /// or revoked and records them, with the running launcher, as the current suite. A sound
    /// component is kept: its version updates are the startup updates' (with the bridge's
    /// handshake), and a revoked one is replaced here rather than blocking its own replacement.
    /// </summary>
    public async Task<SuiteState> EnsureBundledSuiteAsync(Func<string, CancellationToken, Task> stage, CancellationToken cancellationToken)
    {
        var catalog = await LoadCatalogAsync(false, cancellationToken);
        var current = await Suites.ReadAsync();
        var components = new Dictionary<string, InstalledComponent>();
        foreach (var id in BundledComponents)
        {
            var entry = Entry(catalog, id);
            if (await KeptAsync(id, current, entry, cancellationToken) is { } kept)
            {
                components[id] = kept;
                continue;
            }
            RefuseRevoked(id, entry);
            // A running component that needs replacing (or the connection during a VM lease)
            // keeps its version until the retry button has stopped it.
            if (current?.Components.GetValueOrDefault(id) is { } installed && installed.Version != entry.Version && IsInUse(id)) throw Deferred(id);
            components[id] = await InstallAsync(id, entry, Store.PathOf(id, entry.Version, entry.FileName), null, stage, replace: false, mayReplaceInUse: false, cancellationToken);
        }
        var suite = new SuiteState(await RunningLauncherAsync(cancellationToken), components);
        await _stateLock.WaitAsync(cancellationToken);
        try { await Suites.WriteAsync(suite, current: true); }
        finally { _stateLock.Release(); }
        return suite;
    }

    /// <summary>
    /// Stops what keeps the suite from being prepared: a running component that preparation must
    /// replace, not one it keeps. An active VM session is never cut off, and a bridge is stopped
    /// only through the control token of the launcher that started it.
    /// </summary>
    public async Task StopSuiteBlockersAsync(string? codeBuilderControlToken, CancellationToken cancellationToken)
    {
        var catalog = await LoadCatalogAsync(false, cancellationToken);
        var current = await Suites.ReadAsync();
        if (await KeptAsync(ConnectId, current, Entry(catalog, ConnectId), cancellationToken) is null)
        {
            if (IsManagedParsecLeaseActive())
                throw new CatalogException("SUITE_ACTIVE_CONNECTION", "Trwa połączenie z maszyną wirtualną.");
            foreach (var process in FindManagedProcesses(ConnectImage, ComponentDirectory(ConnectId)))
                using (process) await StopProcessAsync(process, cancellationToken);
        }
        if (await KeptAsync(CodeBuilderId, current, Entry(catalog, CodeBuilderId), cancellationToken) is not null || !IsManagedRunning(CodeBuilderImage, ComponentDirectory(CodeBuilderId))) return;
        if (codeBuilderControlToken is null || !await RequestCodeBuilderShutdownAsync(codeBuilderControlToken, rebootAdvisory: false, cancellationToken))
            throw new CatalogException("SUITE_BLOCKER_OWNER_UNKNOWN", "Minecraft Code Builder uruchomiono poza tym oknem TeldaRo, więc trzeba go zamknąć ręcznie.");
        await WaitForCodeBuilderExitAsync(cancellationToken);
    }

    /// <summary>
    /// Installs the catalog's version and returns its executable. <paramref name="repair"/>
    /// downloads it again even when a copy verifies; <paramref name="exclusive"/> lets a copy be
    /// replaced while the component counts as in use. Without it, replacing a copy in use is
    /// deferred, while a new version goes into its own folder beside the running one.
    /// </summary>
    public async Task<string> EnsureComponentAsync(string componentId, string executableName, IProgress<double> progress, CancellationToken cancellationToken, Func<string, CancellationToken, Task> stage, bool repair = false, bool exclusive = false)
    {
        // A revoked installed version does not block the install that replaces it.
        var catalog = await LoadCatalogAsync(false, cancellationToken);
        RefuseRevoked("launcher", Entry(catalog, "launcher"));
        if (CompareWithRunning(catalog.MinimumLauncherVersion) > 0)
            throw new CatalogException("LAUNCHER_UPDATE_REQUIRED", "Ta wersja TeldaRo jest zbyt stara, aby zainstalować komponent. Zaktualizuj TeldaRo.");
        var entry = Entry(catalog, componentId);
        RefuseRevoked(componentId, entry);
        if (!entry.FileName.Equals(executableName, StringComparison.OrdinalIgnoreCase)) throw InvalidCatalog();
        var installed = await InstallAsync(componentId, entry, Store.PathOf(componentId, entry.Version, entry.FileName), progress, stage, repair, exclusive, cancellationToken);
        // Code Builder's bridge becomes current only after its handshake (ActivateComponentAsync);
        // nothing activates the connect client, so its install is its activation.
        if (componentId != CodeBuilderId) await MarkCurrentAsync(componentId, installed, cancellationToken);
        return installed.ExecutablePath;
    }

    public async Task ActivateComponentAsync(string componentId, string executablePath, CancellationToken cancellationToken)
    {
        var versionDirectory = Path.GetDirectoryName(Path.GetFullPath(executablePath))!;
        var version = Path.GetFileName(versionDirectory);
        if (!ComponentStore.IsStrictVersion(version) || !SelfInstallService.PathsEqual(Path.GetDirectoryName(versionDirectory), ComponentDirectory(componentId)))
            throw new InvalidOperationException("COMPONENT_PATH_INVALID");
        await MarkCurrentAsync(componentId, new(version, await FileDigest.HashAsync(executablePath, cancellationToken), executablePath), cancellationToken);
    }

    public async Task<bool> IsManagedComponentCurrentAsync(string componentId, CancellationToken cancellationToken)
    {
        if (await ReadCurrentAsync(componentId, cancellationToken) is not { } current) return false;
        var catalog = await GetCatalogAsync(cancellationToken: cancellationToken);
        return catalog.Components.TryGetValue(componentId, out var entry) && current.Version == entry.Version;
    }

    public async Task<bool> IsInstalledComponentValidAsync(string componentId, InstalledComponent current, CancellationToken cancellationToken)
        => IsUnder(current.ExecutablePath, ComponentDirectory(componentId)) && await Store.IsValidAsync(current, cancellationToken);

    public async Task<string> DownloadMinecraftInstallerAsync(IProgress<double> progress, CancellationToken cancellationToken)
    {
        var catalog = await GetCatalogAsync(cancellationToken: cancellationToken);
        RefuseRevoked("launcher", Entry(catalog, "launcher"));
        var entry = Entry(catalog, MinecraftInstallerId);
        var installer = await InstallAsync(MinecraftInstallerId, entry, Store.PathOf(MinecraftInstallerId, entry.Version, entry.FileName), progress, NoStage, replace: false, mayReplaceInUse: false, cancellationToken);
        return installer.ExecutablePath;
    }

    /// <summary>
    /// Downloads a launcher newer than this one and returns the verified file, or null when this
    /// one is current. SelfInstallService checks its signature as it stages it.
    /// </summary>
    public async Task<string?> StageLauncherUpdateAsync(IProgress<double> progress, CancellationToken cancellationToken, Func<string, CancellationToken, Task> stage)
    {
        var catalog = await GetCatalogAsync(cancellationToken: cancellationToken);
        var launcher = catalog.Components["launcher"];
        if (CompareWithRunning(launcher.Version) <= 0)
            return CompareWithRunning(catalog.MinimumLauncherVersion) > 0
                ? throw new CatalogException("LAUNCHER_UPDATE_REQUIRED", "Ta wersja TeldaRo nie jest już obsługiwana, a szkoła nie udostępnia nowszej.")
                : null;
        return (await InstallAsync("launcher", launcher, Store.PathOf("launcher", launcher.Version, "TeldaRo.exe"), progress, stage, replace: false, mayReplaceInUse: false, cancellationToken)).ExecutablePath;
    }

    /// <summary>
    /// On school computers: a newer launcher's suite, provisioned beside the running one
    /// (versions\&lt;x.y.z&gt; and the components' version folders) and recorded for that version
    /// only, so the restart finds it in place and verified. Null when there is none.
    /// </summary>
    public async Task<SuiteState?> GetReadySchoolUpdateAsync(CancellationToken cancellationToken, bool updateCache = false)
    {
        if (!AppConfiguration.SchoolComputer) return null;
        var catalog = await GetCatalogAsync(updateCache || DateTimeOffset.UtcNow - _catalogFetchedAt > SchoolCatalogMaxAge, cancellationToken);
        var launcher = catalog.Components["launcher"];
        if (CompareWithRunning(launcher.Version) <= 0) return null;
        var target = Path.Combine(AppConfiguration.VersionsDirectory, launcher.Version, "TeldaRo.exe");
        var components = new Dictionary<string, InstalledComponent>();
        foreach (var id in BundledComponents)
        {
            var entry = Entry(catalog, id);
            components[id] = await InstallAsync(id, entry, Store.PathOf(id, entry.Version, entry.FileName), null, NoStage, replace: false, mayReplaceInUse: false, cancellationToken);
        }
        var suite = new SuiteState(await InstallAsync("launcher", launcher, target, null, NoStage, replace: false, mayReplaceInUse: false, cancellationToken), components);
        await Suites.WriteAsync(suite, current: false);
        return suite;
    }

    /// <summary>The name of a running managed component that a school restart would cut off, or null.</summary>
    public static string? SchoolRestartBlocker()
        => IsManagedRunning(CodeBuilderImage, ComponentDirectory(CodeBuilderId)) ? "Minecraft Code Builder"
            : IsManagedParsecLeaseActive() || IsManagedParsecLauncherRunning(ComponentDirectory(ConnectId)) ? "połączenie z maszyną wirtualną"
            : null;

    /// <summary>
    /// The connect client keeps lease.json in its component folder while it holds a VM lease and
    /// removes it when the lease ends; the expiry covers a client that ended without removing it.
    /// A marker that cannot be read counts as a lease, so nothing is replaced under a session.
    /// </summary>
    public static bool IsManagedParsecLeaseActive()
    {
        var marker = Path.Combine(ComponentDirectory(ConnectId), "lease.json");
        if (!File.Exists(marker)) return false;
        try { return JsonSerializer.Deserialize<ConnectLease>(File.ReadAllText(marker), Json)?.ExpiresAt > DateTimeOffset.UtcNow; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { return true; }
    }

    public static bool IsManagedParsecLauncherRunning(string componentDirectory) => IsManagedRunning(ConnectImage, componentDirectory);

    public static Process? FindManagedParsecLauncher(string componentDirectory)
    {
        var found = FindManagedProcesses(ConnectImage, componentDirectory);
        foreach (var extra in found.Skip(1)) extra.Dispose();
        return found.FirstOrDefault();
    }

    public void Dispose()
    {
        _http.Dispose();
        _stateLock.Dispose();
    }

    /// <summary>The cached catalog unless a refresh is asked for, with no check against what is installed.</summary>
    private async Task<LauncherCatalog> LoadCatalogAsync(bool refresh, CancellationToken cancellationToken)
    {
        if (refresh || _catalog is null)
        {
            _catalog = await FetchCatalogAsync(cancellationToken);
            _catalogFetchedAt = DateTimeOffset.UtcNow;
        }
        return _catalog;
    }

    /// <summary>
    /// Refuses a revoked offered version, or installed one; the launcher's installed version is the
    /// running one, which <paramref name="replaceable"/> lets pass while a newer launcher is offered.
    /// </summary>
    private static void RefuseRevoked(string id, CatalogComponent entry, string? installed = null, bool replaceable = false)
    {
        if (id == "launcher") installed = replaceable && CompareWithRunning(entry.Version) > 0 ? null : AppConfiguration.CurrentVersion.ToString(3);
        if (!entry.RevokedVersions.Contains(entry.Version) && (installed is null || !entry.RevokedVersions.Contains(installed))) return;
        throw id == "launcher"
            ? new CatalogException("LAUNCHER_REVOKED", "Ta wersja TeldaRo została wycofana przez szkołę.")
            : new CatalogException("COMPONENT_REVOKED", $"Szkoła wycofała wersję {DisplayName(id)}.");
    }

    /// <summary>The recorded component when it still verifies and is not revoked: preparation keeps it, so it blocks nothing.</summary>
    private async Task<InstalledComponent?> KeptAsync(string id, SuiteState? current, CatalogComponent entry, CancellationToken cancellationToken)
        => current?.Components.GetValueOrDefault(id) is { } installed && !entry.RevokedVersions.Contains(installed.Version)
            && await IsInstalledComponentValidAsync(id, installed, cancellationToken) ? installed : null;

    private async Task<LauncherCatalog> FetchCatalogAsync(CancellationToken cancellationToken)
    {
        LauncherCatalog? catalog;
        try
        {
            catalog = await _http.GetFromJsonAsync<LauncherCatalog>(new Uri(AppConfiguration.ServiceOrigin, "api/launcher/catalog"), Json, cancellationToken);
        }
        catch (Exception error) when (error is HttpRequestException or JsonException or NotSupportedException || error is OperationCanceledException && !cancellationToken.IsCancellationRequested)
        {
            throw new CatalogException("CATALOG_UNAVAILABLE", "Nie udało się pobrać katalogu komponentów. Sprawdź połączenie z internetem.");
        }
        // Ids and file names become folder and file names, so they are checked before any use.
        var valid = catalog?.Components is { } components && components.ContainsKey("launcher") && ComponentStore.IsStrictVersion(catalog.MinimumLauncherVersion)
            && components.All(pair => Regex.IsMatch(pair.Key, "^[a-z0-9-]+$") && pair.Value is { RevokedVersions: not null, Sha256.Length: 64, FileName: not (null or "" or "." or "..") } entry
                && ComponentStore.IsStrictVersion(entry.Version) && entry.Sha256.All(char.IsAsciiHexDigit) && entry.Size >= 0
                && entry.FileName.IndexOfAny(['/', '\\', ':']) < 0 && Uri.IsWellFormedUriString(entry.Url, UriKind.Absolute));
        return valid ? catalog! : throw InvalidCatalog();
    }

    /// <summary>
    /// Puts the catalog's file at target: kept when a copy there verifies (unless replace is
    /// set), otherwise downloaded, verified and moved into place.
    /// </summary>
    private async Task<InstalledComponent> InstallAsync(string id, CatalogComponent entry, string target, IProgress<double>? progress, Func<string, CancellationToken, Task> stage, bool replace, bool mayReplaceInUse, CancellationToken cancellationToken)
    {
        var installed = new InstalledComponent(entry.Version, entry.Sha256.ToLowerInvariant(), target);
        if (!replace && await Store.IsValidAsync(installed, cancellationToken)) return installed;
        if (File.Exists(target) && !mayReplaceInUse && IsInUse(id)) throw Deferred(id);
        await stage("Pobieranie", cancellationToken);
        var download = await DownloadAsync(entry, progress, stage, cancellationToken);
        try
        {
            await stage("Instalowanie", cancellationToken);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Move(download, target, overwrite: true);
        }
        finally { File.Delete(download); }
        return installed;
    }

    /// <summary>Streams the file into the downloads folder while hashing it; a wrong size or hash deletes it.</summary>
    private async Task<string> DownloadAsync(CatalogComponent entry, IProgress<double>? progress, Func<string, CancellationToken, Task> stage, CancellationToken cancellationToken)
    {
        var downloads = Directory.CreateDirectory(Path.Combine(AppConfiguration.ComponentsDirectory, "downloads")).FullName;
        var temporary = Path.Combine(downloads, Guid.NewGuid().ToString("N") + ".part");
        try
        {
            using var response = await _http.GetAsync(AppConfiguration.Remote(entry.Url), HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();
            (long Size, bool Matches) copied;
            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
            {
                copied = await FileDigest.CopyAsync(source, temporary, entry.Size, entry.Sha256, progress, cancellationToken);
            }
            await stage("Weryfikowanie", cancellationToken);
            if (!copied.Matches)
                throw new CatalogException("COMPONENT_HASH_MISMATCH", "Pobrany plik jest uszkodzony lub niezgodny z katalogiem. Spróbuj ponownie.");
            return temporary;
        }
        catch (Exception error)
        {
            File.Delete(temporary);
            if (error is HttpRequestException || error is OperationCanceledException && !cancellationToken.IsCancellationRequested)
                throw new CatalogException("COMPONENT_DOWNLOAD_FAILED", "Nie udało się pobrać komponentu. Sprawdź połączenie z internetem.");
            throw;
        }
    }

    private async Task MarkCurrentAsync(string componentId, InstalledComponent component, CancellationToken cancellationToken)
    {
        await _stateLock.WaitAsync(cancellationToken);
        try
        {
            var current = await Suites.ReadAsync();
            var components = new Dictionary<string, InstalledComponent>(current?.Components ?? new Dictionary<string, InstalledComponent>()) { [componentId] = component };
            await Suites.WriteAsync(new SuiteState(current?.Launcher ?? await RunningLauncherAsync(cancellationToken), components), current: true);
        }
        finally { _stateLock.Release(); }
    }

    private static async Task<InstalledComponent> RunningLauncherAsync(CancellationToken cancellationToken)
    {
        var path = Environment.ProcessPath ?? throw new InvalidOperationException("PROCESS_PATH_UNAVAILABLE");
        return new(AppConfiguration.CurrentVersion.ToString(3), await FileDigest.HashAsync(path, cancellationToken), path);
    }

    /// <summary>A catalog version against the running launcher's: positive when the catalog's is newer.</summary>
    private static int CompareWithRunning(string version)
        => Version.Parse(version).CompareTo(Version.Parse(AppConfiguration.CurrentVersion.ToString(3)));

    private static CatalogComponent Entry(LauncherCatalog catalog, string componentId)
        => catalog.Components.TryGetValue(componentId, out var entry) ? entry : throw InvalidCatalog();

    private static CatalogException InvalidCatalog() => new("CATALOG_INVALID", "Katalog komponentów jest nieprawidłowy.");

    private static CatalogException Deferred(string componentId)
        => new("SUITE_UPDATE_DEFERRED", $"Aktualizacja {DisplayName(componentId)} czeka, aż przestanie być używany.");

    private static string DisplayName(string componentId) => componentId switch
    {
        CodeBuilderId => "Minecraft Code Builder",
        ConnectId => "połączenia z maszyną wirtualną",
        MinecraftInstallerId => "instalatora Minecraft Education",
        _ => componentId,
    };

    private static bool IsInUse(string componentId) => componentId switch
    {
        CodeBuilderId => IsManagedRunning(CodeBuilderImage, ComponentDirectory(CodeBuilderId)),
        ConnectId => IsManagedParsecLeaseActive() || IsManagedParsecLauncherRunning(ComponentDirectory(ConnectId)),
        _ => false,
    };

    private static bool IsManagedRunning(string imageName, string directory)
    {
        var found = FindManagedProcesses(imageName, directory);
        foreach (var process in found) process.Dispose();
        return found.Count > 0;
    }

    /// <summary>
    /// Processes with that image name whose executable lies under the directory. The name alone
    /// is not enough, and a process whose image cannot be read belongs to someone else.
    /// </summary>
    private static List<Process> FindManagedProcesses(string imageName, string directory)
    {
        var found = new List<Process>();
        foreach (var process in Process.GetProcessesByName(imageName))
        {
            string? path = null;
            try { path = process.MainModule?.FileName; }
            catch (Exception error) when (error is Win32Exception or InvalidOperationException or NotSupportedException) { }
            if (path is not null && IsUnder(path, directory)) found.Add(process);
            else process.Dispose();
        }
        return found;
    }

    /// <summary>Closes the window first so the component can end cleanly, then ends the process tree.</summary>
    private static async Task StopProcessAsync(Process process, CancellationToken cancellationToken)
    {
        if (!await UninstallService.TryStopProcessAsync(process, ProcessStopTimeout, ProcessStopTimeout, cancellationToken))
            throw new CatalogException("SUITE_BLOCKER_STOP_FAILED", "Nie udało się zamknąć połączenia z maszyną wirtualną.");
    }

    private static bool IsUnder(string path, string directory)
        => Path.GetFullPath(path).StartsWith(Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    private sealed record ConnectLease(DateTimeOffset ExpiresAt);
}
