/*
 * Finds, launches and installs a Windows program whose executable is mcreator.exe, but only when
 * MCreatorPolicy allows the current account. The constructor loads an embedded manifest that
 * describes two downloadable packages, program and cache, and also loads an embedded preferences
 * file. FindInstallations collects candidates from a private root folder, from the Uninstall
 * registry keys and from fixed folder guesses. Each candidate is checked through ReadInstallation,
 * and the results are ranked. InstallAndLaunchAsync downloads both packages, extracts them into a
 * staging folder and verifies them, removes a chosen previous installation, prepares user data
 * through MCreatorUserDataChange, moves the program into the root, launches it and then commits
 * the data change.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using TalneVio.App.Core;
using Microsoft.Win32;

namespace TalneVio.App;

sealed class MCreatorService : IDisposable
{
    /// <summary>
    /// Registry path read under both the current-user and local-machine hives, and in both the
    /// 64-bit and 32-bit views.
    /// </summary>
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    /// <summary>
    /// Marker file that is written into each installed program folder before the move.
    /// FindInstallations treats a subfolder of the root as managed only when this file is present.
    /// </summary>
    private const string OwnerMarker = ".talnevio-mcreator";
    private readonly Manifest _manifest;
    /// <summary>
    /// Preferences are read once into memory and handed to MCreatorUserDataChange.BeginAsync on
    /// each install.
    /// </summary>
    private readonly byte[] _preferences;
    /// <summary>
    /// The long timeout bounds each request sent through this client, including the large package
    /// downloads.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(45) };
    /// <summary>
    /// Holds the managed installations, the downloads folder and the temporary staging folders.
    /// </summary>
    private readonly string _root = Path.Combine(AppConfiguration.RootDirectory, "mcreator");

    public MCreatorService()
    {
        using var manifestStream = OpenResource("TalneVio.App.mcreator-assets.json");
        // Web defaults make JSON property names match the record parameters case-insensitively.
        _manifest = JsonSerializer.Deserialize<Manifest>(manifestStream, new JsonSerializerOptions(JsonSerializerDefaults.Web))
            ?? throw new InvalidOperationException("Brak manifestu MCreator.");
        // Exact version pin. InstallAndLaunchAsync compares the extracted program's version
        // against this value, and its messages hard-code the same version.
        if (_manifest.Version != "2025.3.45720")
        {
            throw new InvalidOperationException("Nieobsługiwana wersja pakietu MCreator.");
        }
        using var preferenceStream = OpenResource("TalneVio.App.Assets.MCreatorPreferences.json");
        using var preferences = new MemoryStream();
        preferenceStream.CopyTo(preferences);
        _preferences = preferences.ToArray();
    }

    /// <summary>
    /// Evaluated on every access and never cached, so a change of account or configuration is
    /// picked up at once.
    /// </summary>
    public static bool IsAllowed => MCreatorPolicy.CanUse(AppConfiguration.SchoolComputer, Environment.UserName);
    private static Stream OpenResource(string name) => typeof(MCreatorService).Assembly.GetManifestResourceStream(name)
        ?? throw new InvalidOperationException("Brak zasobów MCreator.");

    /// <summary>
    /// Returns an empty list off Windows or when the policy denies access. Results are keyed by
    /// executable path, ignoring case, and TryAdd keeps the first entry. The scan order is managed
    /// root, then the current-user registry, then the machine registry, then guessed folders, so
    /// that order decides which flags a duplicate keeps.
    /// </summary>
    public IReadOnlyList<MCreatorInstallation> FindInstallations()
    {
        if (!OperatingSystem.IsWindows() || !IsAllowed)
        {
            return Array.Empty<MCreatorInstallation>();
        }
        var found = new Dictionary<string, MCreatorInstallation>(StringComparer.OrdinalIgnoreCase);
        if (Directory.Exists(_root))
        {
            // At most 32 subfolders are examined.
            foreach (var directory in Directory.EnumerateDirectories(_root).Take(32))
            {
                if (File.Exists(Path.Combine(directory, OwnerMarker)))
                {
                    Consider(directory, managed: true);
                }
            }
        }
        // false comes first, so a per-user registry entry wins over a machine-wide entry for the
        // same executable.
        foreach (var machineWide in new[] { false, true })
        {
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using var hive = RegistryKey.OpenBaseKey(machineWide ? RegistryHive.LocalMachine : RegistryHive.CurrentUser, view);
                using var uninstall = hive.OpenSubKey(UninstallKey);
                if (uninstall is null)
                {
                    continue;
                }
                foreach (var name in uninstall.GetSubKeyNames())
                {
                    using var app = uninstall.OpenSubKey(name);
                    var displayName = app?.GetValue("DisplayName") as string;
                    if (displayName is null || !displayName.StartsWith("MCreator", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    var directory = app!.GetValue("InstallLocation") as string;
                    var uninstaller = ParseUninstaller(app.GetValue("UninstallString") as string);
                    // When InstallLocation is empty, the folder of the parsed uninstaller is used
                    // instead. If both are missing, directory is null and Consider drops the
                    // entry.
                    directory = string.IsNullOrWhiteSpace(directory) ? Path.GetDirectoryName(uninstaller) : directory.Trim('"');
                    Consider(directory, uninstaller, machineWide);
                }
            }
        }
        Consider(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "MCreator"));
        Consider(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Pylo", "MCreator"));
        Consider(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Pylo", "MCreator"), machineWide: true);
        Consider(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Pylo", "MCreator"), machineWide: true);
        // Ranking: recommended versions first, then managed ones, then per-user before
        // machine-wide (false sorts first), then newest. A version that fails to parse, such as
        // one carrying the " (EAP/snapshot)" suffix, ranks as 0.0.
        return found.Values
            .OrderByDescending(value => MCreatorPolicy.IsRecommendedVersion(value.Version))
            .ThenByDescending(value => value.Managed)
            .ThenBy(value => value.MachineWide)
            .ThenByDescending(value => Version.TryParse(value.Version, out var parsed) ? parsed : new Version())
            .ToArray();

        void Consider(string? directory, string? uninstaller = null, bool machineWide = false, bool managed = false)
        {
            // Blank or relative paths are rejected before any file access.
            if (string.IsNullOrWhiteSpace(directory) || !Path.IsPathFullyQualified(directory))
            {
                return;
            }
            var instance = ReadInstallation(directory, uninstaller, machineWide, managed);
            if (instance is not null)
            {
                found.TryAdd(instance.Executable, instance);
            }
        }
    }

    private static string? ParseUninstaller(string? command)
    {
        if (string.IsNullOrWhiteSpace(command))
        {
            return null;
        }
        var path = command.StartsWith('"') ? command.Split('"').ElementAtOrDefault(1) : command.Trim();
        // Only an absolute path whose file name is uninstall.exe is accepted. Anything else gives
        // null.
        return path is not null && Path.IsPathFullyQualified(path) && Path.GetFileName(path).Equals("uninstall.exe", StringComparison.OrdinalIgnoreCase) ? path : null;
    }

    /// <summary>
    /// Returns null unless the folder holds a mcreator.exe whose ProductName contains MCreator. IO,
    /// access, argument and Win32 errors also give null, while other exceptions propagate. Launch,
    /// InstallAndLaunchAsync and RemovePreviousAsync all call this again to re-verify an
    /// installation from disk instead of trusting a stored record.
    /// </summary>
    private static MCreatorInstallation? ReadInstallation(string directory, string? uninstaller, bool machineWide, bool managed)
    {
        try
        {
            // Normalizing and trimming the trailing separator keeps the dictionary keys, the
            // uninstaller-folder comparison and the process-path prefix checks consistent.
            directory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
            var executable = Path.Combine(directory, "mcreator.exe");
            if (!File.Exists(executable))
            {
                return null;
            }
            MCreatorAssets.EnsureSafePath(executable);
            var info = FileVersionInfo.GetVersionInfo(executable);
            if (!(info.ProductName ?? "").Contains("MCreator", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            // Falls back from ProductVersion to FileVersion and then to a fixed placeholder word.
            var version = info.ProductVersion ?? info.FileVersion ?? "nieznana";
            var identity = info.ProductName + " " + info.FileDescription;
            if (identity.Contains("EAP", StringComparison.OrdinalIgnoreCase) ||
                identity.Contains("snapshot", StringComparison.OrdinalIgnoreCase))
            {
                // With the suffix added, such a build can never equal the manifest version and
                // never parses as a Version.
                version += " (EAP/snapshot)";
            }
            // When no uninstaller came from the registry, one sitting next to the executable is
            // used.
            if (uninstaller is null && File.Exists(Path.Combine(directory, "uninstall.exe")))
            {
                uninstaller = Path.Combine(directory, "uninstall.exe");
            }
            return new MCreatorInstallation(directory, executable, version, uninstaller, machineWide, managed);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or System.ComponentModel.Win32Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The passed record is re-read first. If the executable has vanished or no longer identifies
    /// as MCreator, the method throws instead of starting it. The process object is disposed at
    /// once and the method does not wait for the program.
    /// </summary>
    public void Launch(MCreatorInstallation installation)
    {
        EnsureAllowed();
        var verified = ReadInstallation(installation.Directory, installation.Uninstaller, installation.MachineWide, installation.Managed)
            ?? throw new InvalidOperationException("Instalacja MCreator zmieniła się. Spróbuj ponownie.");
        var start = new ProcessStartInfo(verified.Executable)
        {
            UseShellExecute = true,
            WorkingDirectory = verified.Directory
        };
        using var process = Process.Start(start) ?? throw new InvalidOperationException("Nie udało się uruchomić MCreator.");
    }

    /// <summary>
    /// Returns a status message for display. Each stage reports progress text, and cancellation
    /// applies fully only while no previous installation has been removed.
    /// </summary>
    public async Task<string> InstallAndLaunchAsync(MCreatorInstallation? previous, IProgress<string> progress, CancellationToken cancellationToken)
    {
        EnsureAllowed();
        if (!OperatingSystem.IsWindows() || RuntimeInformation.OSArchitecture != Architecture.X64)
        {
            throw new InvalidOperationException("Pakiet MCreator wymaga Windows x64.");
        }
        EnsureNotRunning(previous);
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Preserved data copies left behind by RemovePreviousAsync block any new install until
        // they are dealt with.
        if (Directory.EnumerateDirectories(profile, ".mcreator.cga-preserved-*").Any())
        {
            throw new InvalidOperationException("Pozostała zabezpieczona kopia danych po deinstalacji MCreator. Przywróć ją przed ponowieniem instalacji.");
        }
        // The MCREATOR_HOME variable overrides the default data folder under the user profile.
        var data = Environment.GetEnvironmentVariable("MCREATOR_HOME");
        if (string.IsNullOrWhiteSpace(data))
        {
            data = Path.Combine(profile, ".mcreator");
        }
        MCreatorAssets.EnsureUserDataPath(profile, data);
        MCreatorAssets.EnsureSafePath(_root);
        Directory.CreateDirectory(_root);
        // Example: sizes of 1 and 2 GB with expanded sizes of 3 and 4 GB require 1+2+3+2*4 = 14 GB
        // on the root drive. The checked arithmetic throws OverflowException instead of wrapping.
        var requiredSpace = checked(_manifest.Program.Size + _manifest.Cache.Size + _manifest.Program.ExpandedSize + 2 * _manifest.Cache.ExpandedSize);
        EnsureSpace(_root, requiredSpace);
        // This check is separate from the root-drive check, so when both folders share a drive the
        // two amounts are not added together.
        EnsureSpace(data, _manifest.Cache.ExpandedSize);
        var downloads = Path.Combine(_root, "downloads");
        progress.Report("Pobieranie MCreator 2025.3…");
        var programZip = await MCreatorAssets.DownloadAsync(_http, _manifest.Program.Download, downloads,
            new Progress<double>(value => progress.Report($"Pobieranie MCreator: {value:P0}")), cancellationToken);
        progress.Report("Pobieranie cache MCreator…");
        var cacheZip = await MCreatorAssets.DownloadAsync(_http, _manifest.Cache.Download, downloads,
            new Progress<double>(value => progress.Report($"Pobieranie cache MCreator: {value:P0}")), cancellationToken);
        // A unique staging folder under the root is deleted in the finally block whatever the
        // outcome. The downloaded archives are not removed here.
        var stage = Path.Combine(_root, ".staging-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        try
        {
            progress.Report("Rozpakowywanie i sprawdzanie MCreator…");
            var programStage = Path.Combine(stage, "program");
            var cacheStage = Path.Combine(stage, "cache");
            await MCreatorAssets.ExtractAsync(programZip, programStage, _manifest.Program.ExpandedSize, cancellationToken);
            await MCreatorAssets.ExtractAsync(cacheZip, cacheStage, _manifest.Cache.ExpandedSize, cancellationToken);
            // Exactly one mcreator.exe must exist anywhere in the extracted program tree.
            var candidates = Directory.GetFiles(programStage, "mcreator.exe", SearchOption.AllDirectories);
            if (candidates.Length != 1)
            {
                throw new InvalidOperationException("Pakiet MCreator ma nieprawidłową strukturę.");
            }
            var prepared = ReadInstallation(Path.GetDirectoryName(candidates[0])!, null, false, true);
            // When prepared is null, its Version reads as null and differs from the manifest, so
            // the method throws before prepared is dereferenced. A bundled Java runtime is also
            // required.
            if (prepared?.Version != _manifest.Version || !File.Exists(Path.Combine(prepared.Directory, "jdk", "bin", "java.exe")))
            {
                throw new InvalidOperationException("Nie potwierdzono kompletnej wersji MCreator 2025.3.45720.");
            }
            var gradle = Path.Combine(cacheStage, "gradle");
            if (!Directory.Exists(gradle))
            {
                throw new InvalidOperationException("Pakiet cache MCreator jest niekompletny.");
            }
            // Checked again because extraction can take long enough for the user to start the
            // program.
            EnsureNotRunning(previous);
            cancellationToken.ThrowIfCancellationRequested();
            if (previous is not null)
            {
                progress.Report("Usuwanie poprzedniej wersji MCreator. W deinstalatorze zachowaj dane użytkownika.");
                await RemovePreviousAsync(previous, profile, cancellationToken);
            }
            // After an uninstall has run, the token is replaced so that the remaining steps are
            // not abandoned midway.
            var activationToken = previous is null ? cancellationToken : CancellationToken.None;
            EnsureNotRunning(previous);
            progress.Report("Przygotowywanie cache i preferencji bieżącego ucznia…");
            using var dataChange = await MCreatorUserDataChange.BeginAsync(profile, data, gradle, _preferences, activationToken);
            var installedDirectory = Path.Combine(_root, _manifest.Version + "-" + Guid.NewGuid().ToString("N"));
            // The marker is written while the folder is still in staging, so the moved folder
            // carries it. Staging under the root also keeps Directory.Move on the same volume.
            await File.WriteAllTextAsync(Path.Combine(prepared.Directory, OwnerMarker), _manifest.Version, activationToken);
            Directory.Move(prepared.Directory, installedDirectory);
            try
            {
                var installed = ReadInstallation(installedDirectory, null, false, true)
                    ?? throw new InvalidOperationException("Nie udało się potwierdzić zainstalowanego MCreator.");
                Launch(installed);
            }
            catch
            {
                // If confirming or launching the moved copy fails, that copy is deleted and the
                // error is rethrown. Commit is never reached in that case.
                Directory.Delete(installedDirectory, true);
                throw;
            }
            try
            {
                dataChange.Commit();
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return "Uruchomiono MCreator 2025.3. Pozostała kopia poprzedniego cache; jej usunięcie wymaga sprawdzenia.";
            }
            return "Uruchomiono MCreator 2025.3.";
        }
        finally
        {
            if (Directory.Exists(stage))
            {
                Directory.Delete(stage, true);
            }
        }
    }

    /// <summary>
    /// Verifies that the previous installation still has the same version. Without an uninstaller,
    /// a per-user copy is deleted file by file, while a machine-wide copy is refused.
    /// </summary>
    private static async Task RemovePreviousAsync(MCreatorInstallation previous, string profile, CancellationToken cancellationToken)
    {
        var actual = ReadInstallation(previous.Directory, previous.Uninstaller, previous.MachineWide, previous.Managed);
        if (actual is null || actual.Version != previous.Version)
        {
            throw new InvalidOperationException("Poprzednia instalacja MCreator zmieniła się. Spróbuj ponownie.");
        }
        if (actual.Uninstaller is null)
        {
            if (actual.MachineWide)
            {
                throw new InvalidOperationException("Usuń poprzedni MCreator w Ustawieniach Windows i spróbuj ponownie.");
            }
            RemovePortableProgram(actual);
            return;
        }
        MCreatorAssets.EnsureSafePath(actual.Uninstaller);
        // The uninstaller must sit directly inside the installation folder.
        if (!Path.GetDirectoryName(actual.Uninstaller)!.Equals(actual.Directory, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Nie udało się potwierdzić deinstalatora MCreator.");
        }
        var defaultData = Path.Combine(profile, ".mcreator");
        MCreatorAssets.EnsureUserDataPath(profile, defaultData);
        // The default data folder is moved aside under a name that matches the pattern checked in
        // InstallAndLaunchAsync, and it is moved back in the finally block.
        var preserved = defaultData + ".cga-preserved-" + Guid.NewGuid().ToString("N");
        var hadData = Directory.Exists(defaultData);
        if (hadData)
        {
            Directory.Move(defaultData, preserved);
        }
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            var start = new ProcessStartInfo(actual.Uninstaller)
            {
                UseShellExecute = true,
                WorkingDirectory = actual.Directory,
                Arguments = "_?=" + actual.Directory
            };
            if (actual.MachineWide)
            {
                // For a machine-wide install, the shell is asked for elevation.
                start.Verb = "runas";
            }
            using var process = Process.Start(start) ?? throw new InvalidOperationException("Nie udało się uruchomić deinstalatora MCreator.");
            // Waiting ignores cancellation, so the data folder is not restored while the
            // uninstaller may still be running.
            await process.WaitForExitAsync(CancellationToken.None);
            // A nonzero exit code or a surviving executable counts as an unfinished uninstall.
            if (process.ExitCode != 0 || File.Exists(actual.Executable))
            {
                throw new InvalidOperationException("Deinstalacja MCreator została anulowana lub nie została zakończona. Nie zainstalowano nowej wersji.");
            }
        }
        finally
        {
            if (hadData)
            {
                if (Directory.Exists(defaultData))
                {
                    // Throwing here leaves the preserved copy in place, which then blocks later
                    // installs until it is restored.
                    throw new InvalidOperationException("Deinstalator utworzył nowy katalog danych. Oryginał zachowano w katalogu .mcreator.cga-preserved; wymaga przywrócenia przed ponowieniem.");
                }
                Directory.Move(preserved, defaultData);
            }
        }
    }

    /// <summary>
    /// Every path is checked in a first pass before anything is deleted, so a failed check leaves
    /// the installation intact. Only jdk, lib, license, the executable and mcreator.bat are
    /// removed, and any other files in the folder remain.
    /// </summary>
    private static void RemovePortableProgram(MCreatorInstallation installation)
    {
        foreach (var directoryName in new[] { "jdk", "lib", "license" })
        {
            var directory = Path.Combine(installation.Directory, directoryName);
            MCreatorAssets.EnsureSafePath(directory);
            if (Directory.Exists(directory))
            {
                foreach (var entry in Directory.EnumerateFileSystemEntries(directory, "*", SearchOption.AllDirectories))
                {
                    MCreatorAssets.EnsureSafePath(entry);
                }
            }
        }
        foreach (var directoryName in new[] { "jdk", "lib", "license" })
        {
            var directory = Path.Combine(installation.Directory, directoryName);
            if (Directory.Exists(directory))
            {
                Directory.Delete(directory, true);
            }
        }
        MCreatorAssets.EnsureSafePath(installation.Executable);
        File.Delete(installation.Executable);
        var batch = Path.Combine(installation.Directory, "mcreator.bat");
        MCreatorAssets.EnsureSafePath(batch);
        File.Delete(batch);
    }

    /// <summary>
    /// The required size is shown in GiB rounded up. For example, 15,500,000,000 bytes divided by
    /// 1,073,741,824 is about 14.44, which is shown as 15.
    /// </summary>
    private static void EnsureSpace(string directory, long bytes)
    {
        var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(directory))!);
        if (drive.AvailableFreeSpace < bytes)
        {
            throw new InvalidOperationException($"Brak miejsca na MCreator i cache. Wymagane wolne miejsce: {Math.Ceiling(bytes / 1073741824.0)} GB.");
        }
    }

    /// <summary>
    /// Any live process named mcreator blocks the change. A java or javaw process blocks it only
    /// when its image lies under the root or under the previous installation's folder.
    /// </summary>
    private void EnsureNotRunning(MCreatorInstallation? previous)
    {
        foreach (var process in Process.GetProcessesByName("mcreator"))
        {
            using (process)
            {
                if (!process.HasExited)
                {
                    throw new InvalidOperationException("Zapisz pracę i zamknij MCreator przed zmianą wersji.");
                }
            }
        }
        // Filters out the previous directory when no previous installation was given.
        var roots = new[] { _root, previous?.Directory }.Where(path => path is not null).ToArray();
        foreach (var process in Process.GetProcessesByName("java").Concat(Process.GetProcessesByName("javaw")))
        {
            using (process)
            {
                try
                {
                    var image = process.MainModule?.FileName;
                    // Appending the separator keeps a sibling folder that shares the prefix, such
                    // as mcreator-old next to mcreator, from matching.
                    if (image is not null && roots.Any(root => image.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
                    {
                        throw new InvalidOperationException("Zamknij MCreator i jego procesy Java/Gradle przed zmianą wersji.");
                    }
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    if (previous?.MachineWide == true)
                    {
                        throw new InvalidOperationException("Nie można sprawdzić aktywnych procesów Java innych użytkowników. Usuń poprzedni MCreator po ich zamknięciu.");
                    }
                }
            }
        }
    }

    private static void EnsureAllowed()
    {
        if (!IsAllowed)
        {
            throw new InvalidOperationException("MCreator jest dostępny na tym komputerze tylko na koncie ucznia 7*, Uczen lub Student.");
        }
    }

    /// <summary>
    /// Releases the shared HttpClient, which later downloads through this instance rely on.
    /// </summary>
    public void Dispose()
    {
        _http.Dispose();
    }

    private sealed record Manifest(string Version, Asset Program, Asset Cache);
    /// <summary>
    /// ExpandedSize defaults to 0 when the manifest omits it, and it is not part of the download
    /// description.
    /// </summary>
    private sealed record Asset(string Url, long Size, string Sha256, long ExpandedSize = 0)
    {
        public MCreatorAsset Download => new(Url, Size, Sha256);
    }
}
