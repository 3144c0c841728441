/*
 * Prepares and starts a coding environment in one of two modes. When IsSchoolComputer finds the
 * school scripts on Windows, it starts the system-installed editor and can copy a settings
 * template into the user's roaming settings. Otherwise it keeps a private tree under
 * learning-env/current: editor, .NET SDK, Python, pygame wheel, offline NuGet packs and
 * extensions, plus starter projects under Documents. An embedded manifest describes all of these,
 * and its URLs and SHA-256 values are checked at construction. Downloads go through a cache, are
 * hash-checked, and are staged under unique temporary names before being moved or copied into
 * place. Readiness combines a ready.json marker with file checks, and launching builds a process
 * environment aimed at the private SDK and Python.
 */
global using System.Windows;
using System.Diagnostics;
using System.IO.Compression;
using TalneVio.App.Core;

namespace TalneVio.App;

internal sealed partial class LearningEnvironmentService : IDisposable
{
    /// <summary>
    /// Must equal the numeric "projects" property in ready.json. Raising it makes
    /// ReadyMarkerMatches fail for every existing private install, so IsReady reports false until
    /// the marker is rewritten.
    /// </summary>
    private const int ProjectVersion = 3;
    /// <summary>
    /// Directory probed by IsSchoolComputer through SchoolComputerPolicy.HasSchoolScripts, with
    /// File.Exists passed in as the probe.
    /// </summary>
    private const string SchoolScriptsDirectory = @"C:\Users\Kursant\Desktop\Skrypty";

    /// <summary>
    /// Web defaults match property names case-insensitively, so camelCase keys such as
    /// "schoolPackage" or "dotnet8Packs" bind to the record parameters below.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions =
        new(System.Text.Json.JsonSerializerDefaults.Web);
    /// <summary>
    /// Sha256 must be 64 hex digits, which the constructor enforces. Version is compared for
    /// extensions and included in ExtensionSetIdentity, and it stays null where the manifest omits
    /// it. Records compare by value, and DownloadAsync relies on this when it picks a size limit.
    /// </summary>
    private sealed record Asset(string Name, string Url, string Sha256, string? Version = null);
    private sealed record Manifest(string Version, Asset SchoolPackage, Asset DotnetSdk, Asset[] Dotnet8Packs,
        Asset Python, Asset Pygame, Asset[] Extensions);

    private readonly Manifest _manifest;
    /// <summary>
    /// The timeout is disabled, so a stalled transfer ends only through the caller's
    /// CancellationToken; DownloadAsync bounds length with per-asset byte limits instead.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = Timeout.InfiniteTimeSpan };
    private readonly string _root = Path.Combine(AppConfiguration.RootDirectory, "learning-env");
    public LearningEnvironmentService()
    {
        // The manifest is embedded in the assembly, so a missing or malformed resource fails
        // construction and no instance exists to call.
        using var stream = typeof(LearningEnvironmentService).Assembly
            .GetManifestResourceStream("TalneVio.App.learning-environment.json")
            ?? throw new InvalidOperationException("Brak manifestu środowiska VS Code.");
        _manifest = System.Text.Json.JsonSerializer.Deserialize<Manifest>(stream, JsonOptions)
            ?? throw new InvalidOperationException("Nieprawidłowy manifest środowiska VS Code.");
        // Only one manifest shape is accepted: version 1.2.0, exactly seven extensions, and these
        // four pack names in this exact order. Anything else throws before any URL is checked.
        if (_manifest.Version != "1.2.0" || _manifest.Extensions.Length != 7 ||
            !_manifest.Dotnet8Packs.Select(asset => asset.Name).SequenceEqual([
                "microsoft.netcore.app.ref.8.0.33.nupkg",
                "microsoft.aspnetcore.app.ref.8.0.33.nupkg",
                "microsoft.windowsdesktop.app.ref.8.0.33.nupkg",
                "microsoft.netcore.app.host.win-x64.8.0.33.nupkg"]))
            throw new InvalidOperationException("Nieobsługiwany manifest środowiska VS Code.");
        // Each of the 15 assets (4 singles + 4 packs + 7 extensions) needs an absolute https URL
        // and a 64-character hex hash. Either hex case passes, because HashMatchesAsync compares
        // case-insensitively.
        foreach (var asset in AllAssets())
        {
            if (!Uri.TryCreate(asset.Url, UriKind.Absolute, out var uri) ||
                uri.Scheme != Uri.UriSchemeHttps ||
                asset.Sha256.Length != 64 ||
                !asset.Sha256.All(Uri.IsHexDigit))
                throw new InvalidOperationException("Nieprawidłowy wpis manifestu środowiska VS Code.");
        }
    }

    /// <summary>
    /// Order is school package, SDK, Python, pygame, then the packs, then the extensions; the
    /// constructor's validation is the only user shown here.
    /// </summary>
    private IEnumerable<Asset> AllAssets() =>
        [_manifest.SchoolPackage, _manifest.DotnetSdk, _manifest.Python, _manifest.Pygame,
            .. _manifest.Dotnet8Packs, .. _manifest.Extensions];

    /// <summary>
    /// The probe runs on every call, so each public check (HasOwnEditor, IsReady, Launch) re-reads
    /// the file system. Non-Windows systems always report false.
    /// </summary>
    public bool IsSchoolComputer()
    {
        return OperatingSystem.IsWindows() &&
            SchoolComputerPolicy.HasSchoolScripts(SchoolScriptsDirectory, File.Exists);
    }

    /// <summary>
    /// Program Files as seen by the running process; Launch treats this path as the school
    /// machine's editor.
    /// </summary>
    private static string SystemEditor => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.ProgramFiles), "Microsoft VS Code", "Code.exe");

    /// <summary>
    /// Returns the first existing Code.exe among the per-user install, Program Files and Program
    /// Files (x86). It returns null on non-Windows or when none exists.
    /// </summary>
    private static string? OwnEditor()
    {
        if (!OperatingSystem.IsWindows())
            return null;
        return new[]
        {
            Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData),
                "Programs", "Microsoft VS Code", "Code.exe"),
            SystemEditor,
            Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.ProgramFilesX86), "Microsoft VS Code", "Code.exe")
        }.FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// A school computer reports false even when an editor is installed there.
    /// </summary>
    public bool HasOwnEditor() => !IsSchoolComputer() && OwnEditor() is not null;

    /// <summary>
    /// Starts whichever editor OwnEditor finds, through the shell, with no managed environment
    /// variables. The template, when requested, goes to the roaming settings file shared with that
    /// editor, not to the private tree.
    /// </summary>
    public void LaunchOwn(bool applySettingsTemplate = false, string? settingsTemplatePath = null)
    {
        var editor = OwnEditor()
            ?? throw new InvalidOperationException("Nie znaleziono własnej instalacji Visual Studio Code.");
        if (applySettingsTemplate)
            WriteSchoolEditorSettings(settingsTemplatePath);
        Process.Start(new ProcessStartInfo(editor) { UseShellExecute = true });
    }

    /// <summary>
    /// Uppercase hex SHA-256 of newline-joined lines. The first line pins the runtime extension to
    /// the school package hash, then one "name:version:sha" line follows per extension. ready.json
    /// is compared with ordinal ==, so a change to any entry or to their order invalidates the
    /// marker.
    /// </summary>
    private string ExtensionSetIdentity => Convert.ToHexString(
        System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
            string.Join('\n',
            new[] { $"ms-dotnettools.vscode-dotnet-runtime:3.1.0:{_manifest.SchoolPackage.Sha256}" }
            .Concat(_manifest.Extensions.Select(asset => $"{asset.Name}:{asset.Version}:{asset.Sha256}"))))));
    /// <summary>
    /// Same scheme over "name:sha" lines of the four packs; it must equal the marker's "packs"
    /// value.
    /// </summary>
    private string Dotnet8PacksIdentity => Convert.ToHexString(
        System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
            string.Join('\n', _manifest.Dotnet8Packs.Select(asset => $"{asset.Name}:{asset.Sha256}")))));
    private string Current => Path.Combine(_root, "current");
    private string Editor => Path.Combine(Current, "editor");
    /// <summary>
    /// Directory name matches the SDK version that ManagedSdkPresent and EnsureManagedSdkAsync
    /// require inside it.
    /// </summary>
    private string DotnetRoot => Path.Combine(Current, "dotnet-sdk-10.0.403");
    private string Python => Path.Combine(Current, "python", "python.exe");
    private string DocumentsRoot => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.MyDocuments), "TalneVio", "Projekty");
    private string PythonStarter => Path.Combine(DocumentsRoot, "Python", "Pygame_demo");
    private string ProjectVirtualEnvironment => Path.Combine(PythonStarter, ".venv");
    private string LocalVirtualEnvironment => Path.Combine(_root, "project-venv");
    /// <summary>
    /// Recomputed on each access by ManagedVenvLocation.Resolve from the project .venv and the
    /// local fallback. VirtualPython, the marker path and the identity all follow whichever path it
    /// returns.
    /// </summary>
    private string VirtualEnvironment => ManagedVenvLocation.Resolve(
        ProjectVirtualEnvironment, LocalVirtualEnvironment);
    private string VirtualPython => Path.Combine(VirtualEnvironment, "Scripts", "python.exe");
    private string VirtualEnvironmentMarker => Path.Combine(VirtualEnvironment, "talnevio-managed.txt");
    /// <summary>
    /// Written into the marker when the venv is created and compared case-insensitively later.
    /// Moving the root, switching venv location, or a new Python hash changes it and forces a
    /// rebuild in EnsureProjectsAsync.
    /// </summary>
    private string VirtualEnvironmentIdentity =>
        Path.GetFullPath(Python) + "\n" + Path.GetFullPath(VirtualEnvironment) + "\n" + _manifest.Python.Sha256;

    /// <summary>
    /// Checks only that the private tree exists, not that it is complete; IsReady answers that.
    /// </summary>
    public bool HasManagedInstallation() => !IsSchoolComputer() && Directory.Exists(Current);
    public bool IsReady()
    {
        // Nothing is managed on a school computer, so it counts as ready and Launch uses the
        // system editor.
        if (IsSchoolComputer())
            return true;
        return IsPrivateReady();
    }

    /// <summary>
    /// Uses existence checks only, with no file hashing. The marker is checked first, so with
    /// &amp;&amp; short-circuiting a stale marker skips the remaining probes. Every starter file
    /// EnsureProjectsAsync creates must exist, including all three web files.
    /// </summary>
    private bool IsPrivateReady()
    {
        return ReadyMarkerMatches() && File.Exists(Path.Combine(Editor, "Code.exe")) &&
            ManagedSdkPresent() &&
            _manifest.Dotnet8Packs.All(asset => File.Exists(Path.Combine(Editor, "offline-feed", asset.Name)))
            && File.Exists(Path.Combine(Current, "wheelhouse", "pygame-2.6.1-cp313-cp313-win_amd64.whl")) &&
            File.Exists(Python) && IsVirtualEnvironmentCurrent() &&
            AllRequiredExtensionsPresent(Editor) &&
            File.Exists(Path.Combine(DocumentsRoot, "TalneVio.code-workspace")) &&
            File.Exists(Path.Combine(DocumentsRoot, "CSharp", "Raylib_demo", "Program.cs")) &&
            File.Exists(Path.Combine(DocumentsRoot, "CSharp", "Raylib_demo", "Raylib_demo.csproj")) &&
            File.Exists(Path.Combine(PythonStarter, "main.py")) &&
            File.Exists(Path.Combine(DocumentsRoot, "WWW", "WWW_demo", "index.html")) &&
            File.Exists(Path.Combine(DocumentsRoot, "WWW", "WWW_demo", "game.js")) &&
            File.Exists(Path.Combine(DocumentsRoot, "WWW", "WWW_demo", "style.css"));
    }

    private async Task<bool> InstalledAssetsMatchAsync(CancellationToken cancellationToken)
    {
        foreach (var asset in _manifest.Dotnet8Packs)
        {
            var package = Path.Combine(Editor, "offline-feed", asset.Name);
            if (!File.Exists(package) ||
                !await HashMatchesAsync(package, asset.Sha256, cancellationToken))
                return false;
        }
        var wheel = Path.Combine(Current, "wheelhouse", "pygame-2.6.1-cp313-cp313-win_amd64.whl");
        return File.Exists(wheel) &&
            await HashMatchesAsync(wheel, _manifest.Pygame.Sha256, cancellationToken);
    }

    /// <summary>
    /// Any unreadable, missing or malformed marker counts as "not ready". "version" and
    /// "extensions" are read with GetProperty, which throws KeyNotFoundException when absent. The
    /// newer keys use TryGetProperty. "projects" must be a JSON number, so "3" written as a string
    /// fails.
    /// </summary>
    private bool ReadyMarkerMatches()
    {
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(
                File.ReadAllText(Path.Combine(Current, "ready.json")));
            return document.RootElement.GetProperty("version").GetString() == _manifest.Version &&
                document.RootElement.GetProperty("extensions").GetString() == ExtensionSetIdentity &&
                document.RootElement.TryGetProperty("sdk", out var sdk) &&
                sdk.GetString() == _manifest.DotnetSdk.Sha256 &&
                document.RootElement.TryGetProperty("packs", out var packs) &&
                packs.GetString() == Dotnet8PacksIdentity &&
                document.RootElement.TryGetProperty("projects", out var projects) &&
                projects.ValueKind == System.Text.Json.JsonValueKind.Number &&
                projects.TryGetInt32(out var projectVersion) && projectVersion == ProjectVersion;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
            System.Text.Json.JsonException or KeyNotFoundException)
        {
            // Corruption is repaired by rebuilding the isolated environment.
            return false;
        }
    }

    /// <summary>
    /// Both the host executable and the exact SDK version folder are required; either missing
    /// triggers EnsureManagedSdkAsync.
    /// </summary>
    private bool ManagedSdkPresent() => File.Exists(Path.Combine(DotnetRoot, "dotnet.exe")) &&
        Directory.Exists(Path.Combine(DotnetRoot, "sdk", "10.0.403"));

    /// <summary>
    /// Requires the fixed runtime extension at 3.1.0 plus every manifest extension at its exact
    /// version under the editor's portable data folder.
    /// </summary>
    private bool AllRequiredExtensionsPresent(string editor)
    {
        var extensionRoot = Path.Combine(editor, "data", "extensions");
        return VsCodeExtensionRegistry.Contains(extensionRoot,
            "ms-dotnettools.vscode-dotnet-runtime", "3.1.0") &&
            _manifest.Extensions.All(asset => VsCodeExtensionRegistry.Contains(extensionRoot, asset.Name, asset.Version));
    }

    /// <summary>
    /// Repairs three parts independently. The editor and Python are repaired only when their
    /// executable is missing. The wheel is replaced whenever its hash differs. Archives are
    /// extracted into uniquely named staging folders under _root, which finally blocks delete even
    /// on failure.
    /// </summary>
    private async Task EnsureBaseComponentsAsync(string cache, Action<string> progress, CancellationToken cancellationToken)
    {
        if (!File.Exists(Path.Combine(Editor, "Code.exe")))
        {
            var school = await DownloadAsync(_manifest.SchoolPackage, Path.Combine(cache, "school.zip"),
                progress, cancellationToken);
            var stagingRoot = Path.Combine(_root, $"editor-repair-{Guid.NewGuid():N}");
            try
            {
                progress("Uzupełnianie prywatnego VS Code…");
                ZipFile.ExtractToDirectory(school, stagingRoot);
                var editorFiles = Path.Combine(stagingRoot, "AppData");
                // The archive's AppData folder is checked for Code.exe before anything is copied,
                // so an incomplete package leaves Editor untouched.
                if (!File.Exists(Path.Combine(editorFiles, "Code.exe")))
                    throw new InvalidOperationException("Pobrany VS Code jest niekompletny.");
                // Copies into the existing tree through ManagedTreeRepair.CopyMissingFiles rather
                // than replacing it.
                ManagedTreeRepair.CopyMissingFiles(editorFiles, Editor);
            }
            finally
            {
                if (Directory.Exists(stagingRoot))
                    Directory.Delete(stagingRoot, true);
            }
        }

        if (!File.Exists(Python))
        {
            // The Python package is opened as a zip; its tools folder holds the interpreter tree
            // copied next to Python.
            var python = await DownloadAsync(_manifest.Python, Path.Combine(cache, "python.nupkg"),
                progress, cancellationToken);
            var stagingRoot = Path.Combine(_root, $"python-repair-{Guid.NewGuid():N}");
            try
            {
                progress("Uzupełnianie prywatnego Pythona…");
                ZipFile.ExtractToDirectory(python, stagingRoot);
                var extracted = Path.Combine(stagingRoot, "tools");
                if (!File.Exists(Path.Combine(extracted, "python.exe")))
                    throw new InvalidOperationException("Pobrany Python jest niekompletny.");
                ManagedTreeRepair.CopyMissingFiles(extracted, Path.GetDirectoryName(Python)!);
            }
            finally { if (Directory.Exists(stagingRoot)) Directory.Delete(stagingRoot, true); }
        }

        // Unlike the editor and Python, the wheel is re-hashed on every run, because a wrong wheel
        // would only fail later at pip install.
        var wheel = Path.Combine(Current, "wheelhouse", "pygame-2.6.1-cp313-cp313-win_amd64.whl");
        if (!File.Exists(wheel) || !await HashMatchesAsync(wheel, _manifest.Pygame.Sha256, cancellationToken))
        {
            var downloaded = await DownloadAsync(_manifest.Pygame,
                Path.Combine(cache, "pygame.whl"), progress, cancellationToken);
            Directory.CreateDirectory(Path.GetDirectoryName(wheel)!);
            // Copying to a unique temporary name and then moving with overwrite means the wheel
            // path never holds a half-written file. The cached download stays in place for reuse.
            var temporaryWheel = wheel + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                File.Copy(downloaded, temporaryWheel);
                File.Move(temporaryWheel, wheel, true);
            }
            finally { if (File.Exists(temporaryWheel)) File.Delete(temporaryWheel); }
        }
    }

    /// <summary>
    /// Returns at once when ManagedSdkPresent holds. Otherwise the archive is extracted to a
    /// staging folder under Current and checked for dotnet.exe and sdk/10.0.403 before
    /// CopyMissingFiles touches DotnetRoot.
    /// </summary>
    private async Task EnsureManagedSdkAsync(string cache, Action<string> progress,
        CancellationToken cancellationToken)
    {
        if (ManagedSdkPresent())
            return;
        var sdk = await DownloadAsync(_manifest.DotnetSdk,
            Path.Combine(cache, "dotnet-sdk-10.0.403.zip"), progress, cancellationToken);
        var staging = Path.Combine(Current, "dotnet-sdk-staging-" + Guid.NewGuid().ToString("N"));
        try
        {
            progress("Rozpakowywanie .NET SDK 10.0.403…");
            ZipFile.ExtractToDirectory(sdk, staging);
            if (!File.Exists(Path.Combine(staging, "dotnet.exe")) ||
                !Directory.Exists(Path.Combine(staging, "sdk", "10.0.403")))
                throw new InvalidOperationException("Pobrany prywatny SDK .NET jest niekompletny.");
            ManagedTreeRepair.CopyMissingFiles(staging, DotnetRoot);
        }
        finally
        {
            if (Directory.Exists(staging))
                Directory.Delete(staging, true);
        }
    }

    /// <summary>
    /// Each pack is skipped when its offline-feed copy already matches the manifest hash.
    /// Mismatches are downloaded and swapped in through a temporary file so the feed never exposes
    /// a partial package.
    /// </summary>
    private async Task EnsureDotnet8PacksAsync(string cache, Action<string> progress,
        CancellationToken cancellationToken)
    {
        var feed = Path.Combine(Editor, "offline-feed");
        Directory.CreateDirectory(feed);
        foreach (var asset in _manifest.Dotnet8Packs)
        {
            var destination = Path.Combine(feed, asset.Name);
            if (File.Exists(destination) &&
                await HashMatchesAsync(destination, asset.Sha256, cancellationToken))
                continue;
            var downloaded = await DownloadAsync(asset, Path.Combine(cache, asset.Name),
                progress, cancellationToken);
            var temporary = destination + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                File.Copy(downloaded, temporary);
                File.Move(temporary, destination, true);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
    }

    private async Task EnsureMissingExtensionsAsync(string cache, Action<string> progress, CancellationToken cancellationToken)
    {
        var extensionRoot = Path.Combine(Editor, "data", "extensions");
        // Cache files are named by index (extension-0.vsix …). After a manifest reorder, a cached
        // file whose hash no longer matches is simply downloaded again by DownloadAsync.
        for (var i = 0; i < _manifest.Extensions.Length; i++)
        {
            var asset = _manifest.Extensions[i];
            if (VsCodeExtensionRegistry.Contains(extensionRoot, asset.Name, asset.Version))
                continue;
            var vsix = await DownloadAsync(asset, Path.Combine(cache, $"extension-{i}.vsix"), progress,
                cancellationToken, gzipEnvelope: true);
            // Package metadata is checked before the editor CLI runs, so a hash-matching but
            // mislabeled package is never installed.
            ValidateExtension(vsix, asset);
            progress("Instalowanie rozszerzenia " + asset.Name + "…");
            await RunEditorCliAsync(["--install-extension", vsix, "--force",
                "--do-not-include-pack-dependencies"], cancellationToken);
            // Installation is confirmed through the registry rather than trusting the CLI exit
            // code alone.
            if (!VsCodeExtensionRegistry.Contains(extensionRoot, asset.Name, asset.Version))
                throw new InvalidOperationException("VS Code nie zarejestrował rozszerzenia " + asset.Name + ".");
        }
        // The final check also covers the fixed runtime extension, which this loop never installs;
        // if it is absent, this throws.
        if (!AllRequiredExtensionsPresent(Editor))
            throw new InvalidOperationException("Środowisko VS Code nie ma kompletu wymaganych rozszerzeń.");
    }

    /// <summary>
    /// Returns the cached destination when its hash already matches; otherwise downloads into
    /// destination + ".partial". The bytes are optionally gzip-decoded, hash-checked, and then
    /// moved into place. Any failure leaves neither a partial nor a destination file.
    /// </summary>
    private async Task<string> DownloadAsync(Asset asset, string destination, Action<string> progress,
        CancellationToken cancellationToken, bool gzipEnvelope = false)
    {
        if (File.Exists(destination) && await HashMatchesAsync(destination, asset.Sha256, cancellationToken))
            return destination;
        if (File.Exists(destination))
            File.Delete(destination);

        var partial = destination + ".partial";
        if (File.Exists(partial))
            File.Delete(partial);
        progress("Pobieranie: " + asset.Name + "…");

        try
        {
            using var response = await _http.GetAsync(AppConfiguration.Remote(asset.Url), HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
            response.EnsureSuccessStatusCode();
            // Limits count bytes as received, before any gzip decoding: 2.5 GB for the school
            // package, 400 MB for the SDK, 200 MB for everything else. Value equality decides
            // which asset gets which limit.
            var limit = asset == _manifest.SchoolPackage ? 2_500_000_000L
                : asset == _manifest.DotnetSdk ? 400_000_000L : 200_000_000L;
            using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
            using (var target = File.Create(partial))
            {
                var buffer = new byte[1024 * 1024];
                long transferred = 0, lastReported = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) != 0)
                {
                    transferred += read;
                    if (transferred > limit)
                        throw new InvalidOperationException("Pakiet " + asset.Name + " przekroczył limit rozmiaru.");
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    // Reports about every 20 MB. For example, progress fires at the first read
                    // reaching 20,000,000 bytes, and the next fires once 40,000,000
                    // more-than-reported bytes are reached. MB values use integer division, so
                    // 45,300,000 bytes shows as 45.
                    if (transferred - lastReported >= 20_000_000)
                    {
                        lastReported = transferred;
                        // When the server sends a gzip envelope, this total is the compressed
                        // length.
                        var total = response.Content.Headers.ContentLength;
                        progress(total is > 0
                            ? $"Pobieranie: {asset.Name} ({transferred / 1_000_000} / {total.Value / 1_000_000} MB)…"
                            : $"Pobieranie: {asset.Name} ({transferred / 1_000_000} MB)…");
                    }
                }
            }

            // The Marketplace service may expose a .vsix as gzip. Convert the
            // single HTTP envelope before the existing fixed-hash and manifest
            // checks; never unpack the downloaded archive's members.
            if (gzipEnvelope && IsGzip(partial))
            {
                // Decoding into a side file and then moving it over the partial means the hash
                // below is computed on the decoded package. The manifest hash therefore describes
                // the plain .vsix.
                var decoded = partial + ".decoded";
                try
                {
                    using (var source = File.OpenRead(partial))
                    using (var gzip = new GZipStream(source, CompressionMode.Decompress))
                    using (var target = File.Create(decoded))
                        await gzip.CopyToAsync(target, cancellationToken);
                    File.Move(decoded, partial, true);
                }
                finally { if (File.Exists(decoded)) File.Delete(decoded); }
            }

            if (!await HashMatchesAsync(partial, asset.Sha256, cancellationToken))
                throw new InvalidOperationException("Niezgodny SHA-256: " + asset.Name + ".");
            // No overwrite is needed, because any old destination was deleted above. After the
            // move the finally block finds no partial to remove.
            File.Move(partial, destination);
            return destination;
        }
        finally
        {
            if (File.Exists(partial))
                File.Delete(partial);
        }
    }

    /// <summary>
    /// Checks the two gzip magic bytes 1F 8B. An empty or one-byte file reads -1 and returns false.
    /// </summary>
    private static bool IsGzip(string path)
    {
        using var stream = File.OpenRead(path);
        return stream.ReadByte() == 0x1f && stream.ReadByte() == 0x8b;
    }

    /// <summary>
    /// Convert.ToHexString yields uppercase and manifest values may be either case, hence the
    /// case-insensitive compare.
    /// </summary>
    private static async Task<bool> HashMatchesAsync(string path, string expected, CancellationToken cancellationToken)
    {
        using var stream = File.OpenRead(path);
        var hash = await System.Security.Cryptography.SHA256.HashDataAsync(stream, cancellationToken);
        return Convert.ToHexString(hash).Equals(expected, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads extension/package.json from the .vsix zip. "publisher.name" must equal asset.Name
    /// ignoring case; for example, publisher "pub" and name "tool" give "pub.tool". The version
    /// must match exactly. A missing property throws KeyNotFoundException from GetProperty.
    /// </summary>
    private static void ValidateExtension(string vsixPath, Asset asset)
    {
        using var archive = ZipFile.OpenRead(vsixPath);
        var entry = archive.GetEntry("extension/package.json")
            ?? throw new InvalidOperationException("Niekompletne rozszerzenie: " + asset.Name + ".");
        using var stream = entry.Open();
        using var document = System.Text.Json.JsonDocument.Parse(stream);
        var publisher = document.RootElement.GetProperty("publisher").GetString();
        var name = document.RootElement.GetProperty("name").GetString();
        var version = document.RootElement.GetProperty("version").GetString();
        if (!string.Equals($"{publisher}.{name}", asset.Name, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(version, asset.Version, StringComparison.Ordinal))
            throw new InvalidOperationException("Niezgodne metadane rozszerzenia: " + asset.Name + ".");
    }

    private async Task RunEditorCliAsync(IReadOnlyList<string> args, CancellationToken cancellationToken)
    {
        // Takes the first subdirectory of Editor that contains resources/app/out/cli.js. Code.exe
        // is then run with ELECTRON_RUN_AS_NODE=1, so it executes that script as a plain Node
        // process instead of opening a window.
        var cli = Directory.EnumerateDirectories(Editor)
                .Select(directory => Path.Combine(directory, "resources", "app", "out", "cli.js"))
                .FirstOrDefault(File.Exists)
            ?? throw new InvalidOperationException("Brak narzędzia instalacji rozszerzeń VS Code.");
        // CreateProcess supplies the private .NET and Python environment before the CLI-specific
        // variables are added.
        var info = CreateProcess(Path.Combine(Editor, "Code.exe"), Editor);
        info.UseShellExecute = false;
        info.CreateNoWindow = true;
        info.Environment["ELECTRON_RUN_AS_NODE"] = "1";
        info.Environment["VSCODE_DEV"] = "";
        info.ArgumentList.Add(cli);
        foreach (var arg in args)
            info.ArgumentList.Add(arg);

        using var process = Process.Start(info) ??
            throw new InvalidOperationException("Nie udało się uruchomić narzędzia VS Code.");
        // On cancellation the whole process tree is killed and awaited without the token, so no
        // installer is left running, and then the cancellation is rethrown.
        try { await process.WaitForExitAsync(cancellationToken); }
        catch (OperationCanceledException)
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
                await process.WaitForExitAsync(CancellationToken.None);
            }
            throw;
        }
        if (process.ExitCode != 0)
            throw new InvalidOperationException("Instalacja rozszerzenia VS Code zakończyła się błędem.");
    }

    /// <summary>
    /// Precedence runs existing settings, then the template, then the fixed keys below. The
    /// template therefore cannot override update, telemetry or .NET path settings. Its interpreter
    /// path is replaced with the private base Python.
    /// </summary>
    private void WriteEditorSettings(string editor, bool applyTemplate = false,
        string? templatePath = null)
    {
        EnsureBasePipCommand();
        var userRoot = Path.Combine(editor, "data", "user-data", "User");
        Directory.CreateDirectory(userRoot);
        var settingsPath = Path.Combine(userRoot, "settings.json");
        var settings = ReadSettings(settingsPath);

        if (applyTemplate)
            ApplyTemplate(settings, templatePath, Python);

        var dotnet = Path.Combine(DotnetRoot, "dotnet.exe");
        settings["update.mode"] = "none";
        settings["extensions.autoCheckUpdates"] = false;
        settings["extensions.autoUpdate"] = false;
        settings["telemetry.telemetryLevel"] = "off";
        settings["python.useEnvironmentsExtension"] = false; // Disable Python environment extensions
        settings["dotnet.dotnetPath"] = dotnet;
        settings["dotnetAcquisitionExtension.sharedExistingDotnetPath"] = dotnet;
        settings["dotnetAcquisitionExtension.existingDotnetPath"] = new System.Text.Json.Nodes.JsonArray(
            new System.Text.Json.Nodes.JsonObject { ["extensionId"] = "ms-dotnettools.csharp", ["path"] = dotnet },
            new System.Text.Json.Nodes.JsonObject { ["extensionId"] = "ms-dotnettools.csdevkit", ["path"] = dotnet });
        // An existing terminal env object is reused so other user variables survive; only the four
        // .NET keys are overwritten.
        if (settings["terminal.integrated.env.windows"] is not System.Text.Json.Nodes.JsonObject terminal)
            terminal = new System.Text.Json.Nodes.JsonObject();
        // ${env:PATH} is left for the editor to expand, so the private SDK comes first in
        // integrated terminals.
        terminal["PATH"] = DotnetRoot + ";${env:PATH}";
        terminal["DOTNET_ROOT"] = DotnetRoot;
        terminal["DOTNET_ROOT_X64"] = DotnetRoot;
        terminal["DOTNET_MULTILEVEL_LOOKUP"] = "0";
        if (settings["terminal.integrated.env.windows"] is not System.Text.Json.Nodes.JsonObject)
            settings["terminal.integrated.env.windows"] = terminal;
        SaveSettings(settingsPath, settings);
    }
    /// <summary>
    /// Creates pip.cmd beside the base python.exe; %~dp0 expands to the script's own folder, so
    /// "pip args" runs that interpreter's pip. The move does not overwrite, so if pip.cmd appears
    /// between the check and the move, File.Move throws.
    /// </summary>
    private void EnsureBasePipCommand()
    {
        var pip = Path.Combine(Path.GetDirectoryName(Python)!, "pip.cmd");
        if (File.Exists(pip))
            return;
        var temporary = pip + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, "@echo off\r\n\"%~dp0python.exe\" -m pip %*\r\n",
                System.Text.Encoding.ASCII);
            File.Move(temporary, pip, overwrite: false);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Targets the roaming per-user settings of the installed editor. No Python path is passed, so
    /// the template's interpreter value is copied unchanged.
    /// </summary>
    private static void WriteSchoolEditorSettings(string? templatePath)
    {
        var settingsPath = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.ApplicationData), "Code", "User", "settings.json");
        var settings = ReadSettings(settingsPath);
        ApplyTemplate(settings, templatePath, null);
        Directory.CreateDirectory(Path.GetDirectoryName(settingsPath)!);
        SaveSettings(settingsPath, settings);
    }

    /// <summary>
    /// A missing file gives an empty object. Comments and trailing commas are tolerated when
    /// reading, but SaveSettings writes plain JSON, so comments are lost on the next save. A root
    /// that is not an object, including a null literal, throws.
    /// </summary>
    private static System.Text.Json.Nodes.JsonObject ReadSettings(string path)
    {
        if (!File.Exists(path))
            return [];
        var text = File.ReadAllText(path);
        System.Text.Json.JsonDocumentOptions options = new()
        {
            CommentHandling = System.Text.Json.JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        };
        return System.Text.Json.Nodes.JsonNode.Parse(text, documentOptions: options) as
            System.Text.Json.Nodes.JsonObject ?? throw new InvalidOperationException(
            "Nieprawidłowe ustawienia VS Code.");
    }

    private static void ApplyTemplate(System.Text.Json.Nodes.JsonObject settings,
        string? templatePath, string? pythonPath)
    {
        // A null path selects the embedded template. The template itself is parsed with default
        // options, so comments in it make Parse throw.
        using var source = templatePath is null
            ? typeof(LearningEnvironmentService).Assembly.GetManifestResourceStream(
                "TalneVio.App.Assets.VSCsettings.json")
                ?? throw new InvalidOperationException("Brakuje wzorca ustawień VS Code.")
            : File.OpenRead(templatePath);
        var template = System.Text.Json.Nodes.JsonNode.Parse(source) as
            System.Text.Json.Nodes.JsonObject ?? throw new InvalidOperationException(
            "Nieprawidłowy wzorzec ustawień VS Code.");
        // Template keys overwrite existing ones. Values are deep-cloned because a JsonNode can
        // belong to only one parent.
        foreach (var (key, value) in template)
            settings[key] = key == "python.defaultInterpreterPath" && pythonPath is not null
                ? System.Text.Json.Nodes.JsonValue.Create(pythonPath) : value?.DeepClone();
    }

    private static void SaveSettings(string path, System.Text.Json.Nodes.JsonObject settings)
    {
        // Write-then-move replaces settings.json in one step. A crash before the move leaves the
        // old file intact and at most a stray temporary file.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, settings.ToJsonString());
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Needs the base components first: the venv is created from Python and pygame is installed
    /// from the wheel under Current, so a missing one fails RunProcessAsync. Starter files are
    /// created only when absent, and the workspace keeps user entries while adding the three demo
    /// folders.
    /// </summary>
    private async Task EnsureProjectsAsync(CancellationToken cancellationToken)
    {
        var csharp = Path.Combine(DocumentsRoot, "CSharp", "Raylib_demo");
        Directory.CreateDirectory(csharp);
        // The hash marks an earlier shipped version; a file still matching it is replaced, while
        // any edited file is kept.
        await EnsureStarterFileAsync(csharp, "Program.cs", "Raylib_demo.Program.cs", cancellationToken,
            "3f0cd16ba3fab72b7aec61768f3697828e7d7d94ed8499ab1113756704fc927f");
        await EnsureStarterFileAsync(csharp, "Raylib_demo.csproj", "Raylib_demo.Raylib_demo.csproj", cancellationToken,
            "6eac483962c5950de048abe562cc07b797620d13fd751b7de7fbf789b02d3728");
        var nugetConfig = Path.Combine(csharp, "NuGet.Config");
        if (!File.Exists(nugetConfig))
        {
            // Restores come only from the offline feed, because <clear/> drops every inherited
            // source. The path is XML-escaped, and the file is written once and never rewritten.
            var feed = System.Security.SecurityElement.Escape(Path.Combine(Editor, "offline-feed"));
            await File.WriteAllTextAsync(nugetConfig,
                "<configuration><packageSources><clear/><add key=\"TalneVioOffline\" value=\"" + feed +
                "\"/></packageSources></configuration>", cancellationToken);
        }

        Directory.CreateDirectory(PythonStarter);
        await EnsureStarterFileAsync(PythonStarter, "main.py", "Pygame_demo.main.py", cancellationToken);
        var requirements = Path.Combine(PythonStarter, "requirements.txt");
        if (!File.Exists(requirements))
            await File.WriteAllTextAsync(requirements, "pygame==2.6.1\n", cancellationToken);
        var vscode = Path.Combine(PythonStarter, ".vscode");
        Directory.CreateDirectory(vscode);
        var projectSettings = Path.Combine(vscode, "settings.json");
        // An absolute interpreter path is needed when the venv lives outside the project; a
        // project .venv uses the workspace-relative form.
        var localVirtualPython = Path.Combine(LocalVirtualEnvironment, "Scripts", "python.exe");
        var interpreter = VirtualEnvironment == LocalVirtualEnvironment
            ? localVirtualPython : "${workspaceFolder}/.venv/Scripts/python.exe";
        if (!File.Exists(projectSettings))
        {
            await File.WriteAllTextAsync(projectSettings,
                new System.Text.Json.Nodes.JsonObject
                {
                    ["python.defaultInterpreterPath"] = interpreter
                }.ToJsonString(), cancellationToken);
        }
        else if (interpreter == localVirtualPython)
        {
            var settings = ReadSettings(projectSettings);
            var existingInterpreter = settings["python.defaultInterpreterPath"] as
                System.Text.Json.Nodes.JsonValue is { } value && value.TryGetValue<string>(out var path)
                ? path : null;
            if (existingInterpreter?.Equals("${workspaceFolder}/.venv/Scripts/python.exe",
                    StringComparison.OrdinalIgnoreCase) == true)
            {
                settings["python.defaultInterpreterPath"] = interpreter;
                SaveSettings(projectSettings, settings);
            }
        }
        // A stale venv is deleted only if it carries the app's marker or RecoverableVenvStub
        // approves. Otherwise this throws, leaving a foreign .venv untouched.
        if (Directory.Exists(VirtualEnvironment) && !IsVirtualEnvironmentCurrent())
        {
            if (!File.Exists(VirtualEnvironmentMarker) && !RecoverableVenvStub.IsSafeToRemove(VirtualEnvironment))
                throw new InvalidOperationException("Istniejące środowisko .venv nie należy do aplikacji. Zachowaj je i wybierz inny folder projektu.");
            Directory.Delete(VirtualEnvironment, true);
        }
        if (!Directory.Exists(VirtualEnvironment))
        {
            // The marker is written before venv creation. If creation fails, VirtualPython is
            // absent, IsVirtualEnvironmentCurrent returns false, and the next run deletes the
            // folder because the marker exists.
            Directory.CreateDirectory(VirtualEnvironment);
            await File.WriteAllTextAsync(VirtualEnvironmentMarker, VirtualEnvironmentIdentity, cancellationToken);
            await RunProcessAsync(Python, ["-m", "venv", VirtualEnvironment],
                Path.GetDirectoryName(Python)!, cancellationToken);
        }
        // --no-index and --no-deps install the local wheel without network access; the next call
        // asserts the imported version.
        await RunProcessAsync(VirtualPython,
            ["-m", "pip", "install", "--no-index", "--no-deps", Path.Combine(Current, "wheelhouse", "pygame-2.6.1-cp313-cp313-win_amd64.whl")],
            PythonStarter, cancellationToken);
        await RunProcessAsync(VirtualPython, ["-c", "import pygame; assert pygame.version.ver == '2.6.1'"],
            PythonStarter, cancellationToken);
        var web = Path.Combine(DocumentsRoot, "WWW", "WWW_demo");
        Directory.CreateDirectory(web);
        await EnsureStarterFileAsync(web, "index.html", "WWW_demo.index.html", cancellationToken);
        await EnsureStarterFileAsync(web, "game.js", "WWW_demo.game.js", cancellationToken);
        await EnsureStarterFileAsync(web, "style.css", "WWW_demo.style.css", cancellationToken);
        var workspace = Path.Combine(DocumentsRoot, "TalneVio.code-workspace");
        // An existing workspace that is not a JSON object aborts the run before anything is
        // written, so the file stays as it was.
        var root = File.Exists(workspace)
            ? System.Text.Json.Nodes.JsonNode.Parse(await File.ReadAllTextAsync(workspace, cancellationToken),
                documentOptions: new System.Text.Json.JsonDocumentOptions
                {
                    AllowTrailingCommas = true,
                    CommentHandling = System.Text.Json.JsonCommentHandling.Skip
                }) as System.Text.Json.Nodes.JsonObject
                ?? throw new InvalidOperationException("Nieprawidłowy plik workspace VS Code; zachowano go bez zmian.")
            : new System.Text.Json.Nodes.JsonObject();
        var folders = root["folders"] as System.Text.Json.Nodes.JsonArray ?? new System.Text.Json.Nodes.JsonArray();
        // Walks backwards so RemoveAt does not shift entries not yet visited.
        string[] removedEntries = ["CSharp/GravityJump_starter", "Python/Pygame_starter"];
        for (var index = folders.Count - 1; index >= 0; index--)
            if (folders[index] is System.Text.Json.Nodes.JsonObject folder &&
                removedEntries.Contains(folder["path"]?.GetValue<string>(),
                StringComparer.OrdinalIgnoreCase))
                folders.RemoveAt(index);
        // Adds only the missing paths. For example, folders ["Python/Pygame_starter", "Notes"]
        // become Notes, CSharp/Raylib_demo, Python/Pygame_demo, WWW/WWW_demo.
        string[] required = [@"CSharp/Raylib_demo", @"Python/Pygame_demo", @"WWW/WWW_demo"];
        foreach (var path in required)
            if (!folders.OfType<System.Text.Json.Nodes.JsonObject>()
                .Any(folder => string.Equals(folder["path"]?.GetValue<string>(),
                    path, StringComparison.OrdinalIgnoreCase)))
                folders.Add(new System.Text.Json.Nodes.JsonObject { ["path"] = path });
        // Attaches the array only when "folders" was missing or not an array; otherwise it was
        // edited in place.
        if (root["folders"] is not System.Text.Json.Nodes.JsonArray)
            root["folders"] = folders;
        // The fixed ".tmp" suffix is overwritten by WriteAllTextAsync if a previous run left it
        // behind.
        var workspaceTemp = workspace + ".tmp";
        try
        {
            await File.WriteAllTextAsync(workspaceTemp, root.ToJsonString(), cancellationToken);
            File.Move(workspaceTemp, workspace, true);
        }
        finally { if (File.Exists(workspaceTemp)) File.Delete(workspaceTemp); }
    }

    /// <summary>
    /// Existing files are kept unless their hash equals previousUnchangedSha256. The move
    /// overwrites only in that update case, so a file appearing meanwhile without that flag makes
    /// File.Move throw.
    /// </summary>
    private static async Task EnsureStarterFileAsync(string directory, string fileName, string resourceName,
        CancellationToken cancellationToken, string? previousUnchangedSha256 = null)
    {
        var destination = Path.Combine(directory, fileName);
        var updateUnchangedFile = File.Exists(destination) && previousUnchangedSha256 is not null &&
            await HashMatchesAsync(destination, previousUnchangedSha256, cancellationToken);
        if (File.Exists(destination) && !updateUnchangedFile)
            return;
        using var source = typeof(LearningEnvironmentService).Assembly
            .GetManifestResourceStream("TalneVio.App.StarterProjects." + resourceName)
            ?? throw new InvalidOperationException("Brak pliku projektu startowego: " + fileName + ".");
        var temporary = destination + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            // CreateNew fails rather than reusing an existing temporary file.
            using (var target = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write))
                await source.CopyToAsync(target, cancellationToken);
            File.Move(temporary, destination, updateUnchangedFile);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Current means the venv interpreter and marker exist, the marker text equals
    /// VirtualEnvironmentIdentity, and pyvenv.cfg names the base Python folder as its home.
    /// </summary>
    private bool IsVirtualEnvironmentCurrent()
    {
        if (!File.Exists(VirtualPython) || !File.Exists(VirtualEnvironmentMarker))
            return false;
        var configuration = Path.Combine(VirtualEnvironment, "pyvenv.cfg");
        return File.Exists(configuration) &&
            File.ReadAllText(VirtualEnvironmentMarker)
                .Equals(VirtualEnvironmentIdentity, StringComparison.OrdinalIgnoreCase) &&
            File.ReadAllText(configuration)
                .Contains(Path.GetDirectoryName(Python)!, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Same start, wait, cancel-and-kill and exit-code rules as RunEditorCliAsync, but for any
    /// executable with the managed environment.
    /// </summary>
    private async Task RunProcessAsync(string executable, IReadOnlyList<string> args, string workingDirectory,
        CancellationToken cancellationToken)
    {
        var info = CreateProcess(executable, workingDirectory);
        foreach (var arg in args)
            info.ArgumentList.Add(arg);
        info.UseShellExecute = false;
        info.CreateNoWindow = true;
        using var process = Process.Start(info) ??
            throw new InvalidOperationException("Nie udało się uruchomić narzędzia środowiska.");
        try { await process.WaitForExitAsync(cancellationToken); }
        catch (OperationCanceledException)
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
                await process.WaitForExitAsync(CancellationToken.None);
            }
            throw;
        }
        if (process.ExitCode != 0)
            throw new InvalidOperationException("Przygotowanie narzędzia środowiska zakończyło się błędem.");
    }

    /// <summary>
    /// Starts from the inherited environment and strips variables that could redirect Python, pip
    /// or .NET. It then points .NET state and NuGet caches into Editor/.state. PATH is replaced,
    /// not extended, with the SDK, base Python, system and Windows folders, so user-installed tools
    /// are not found.
    /// </summary>
    private ProcessStartInfo CreateProcess(string executable, string workingDirectory)
    {
        var info = new ProcessStartInfo(executable) { WorkingDirectory = workingDirectory };
        foreach (var name in new[] { "PYTHONHOME", "PYTHONPATH", "PYTHONUSERBASE", "VIRTUAL_ENV",
            "PIP_CONFIG_FILE", "PIP_INDEX_URL", "PIP_EXTRA_INDEX_URL", "DOTNET_ROOT", "DOTNET_ROOT_X64",
            "NUGET_PACKAGES" })
            info.Environment.Remove(name);
        info.Environment["DOTNET_ROOT"] = DotnetRoot;
        info.Environment["DOTNET_ROOT_X64"] = DotnetRoot;
        info.Environment["DOTNET_CLI_HOME"] = Path.Combine(Editor, ".state", "dotnet-home");
        info.Environment["NUGET_PACKAGES"] = Path.Combine(Editor, ".state", "nuget-packages");
        info.Environment["DOTNET_MULTILEVEL_LOOKUP"] = "0";
        info.Environment["DOTNET_CLI_TELEMETRY_OPTOUT"] = "1";
        info.Environment["PYTHONNOUSERSITE"] = "1";
        info.Environment["PATH"] = string.Join(';', [DotnetRoot, Path.GetDirectoryName(Python)!,
            Environment.SystemDirectory, Environment.GetFolderPath(Environment.SpecialFolder.Windows)]);
        return info;
    }

    public void Launch(bool applySettingsTemplate = true, string? settingsTemplatePath = null)
    {
        // On a school machine the system editor starts with the inherited environment; nothing
        // from the private tree is used.
        if (IsSchoolComputer())
        {
            if (!File.Exists(SystemEditor))
                throw new InvalidOperationException("Brak systemowego Visual Studio Code na komputerze szkolnym. Zgłoś to administratorowi.");
            if (applySettingsTemplate)
                WriteSchoolEditorSettings(settingsTemplatePath);
            if (Process.Start(new ProcessStartInfo(SystemEditor) { UseShellExecute = false }) is null)
                throw new InvalidOperationException("Nie udało się uruchomić systemowego Visual Studio Code.");
            return;
        }

        // Private mode requires IsReady. Without the template, only pip.cmd is ensured and
        // settings.json is left as it is.
        if (!IsReady())
            throw new InvalidOperationException("Środowisko VS Code nie jest gotowe.");
        if (applySettingsTemplate)
            WriteEditorSettings(Editor, applyTemplate: true, templatePath: settingsTemplatePath);
        else
            EnsureBasePipCommand();
        // The editor gets the managed environment from CreateProcess and opens the generated
        // workspace in a new window.
        var info = CreateProcess(Path.Combine(Editor, "Code.exe"), Editor);
        info.ArgumentList.Add("--new-window");
        info.ArgumentList.Add(Path.Combine(DocumentsRoot, "TalneVio.code-workspace"));
        if (Process.Start(info) is null)
            throw new InvalidOperationException("Nie udało się uruchomić VS Code.");
    }

    /// <summary>
    /// Compares each Code process's main module path against learning-env plus a trailing
    /// separator. The separator keeps a sibling such as "learning-env2" from matching.
    /// </summary>
    public static bool IsManagedEditorRunning()
    {
        var directory = Path.GetFullPath(Path.Combine(AppConfiguration.RootDirectory, "learning-env"))
            + Path.DirectorySeparatorChar;
        foreach (var process in Process.GetProcessesByName("Code"))
        {
            using (process)
            {
                try
                {
                    var path = process.MainModule?.FileName;
                    if (path is not null && Path.GetFullPath(path)
                        .StartsWith(directory, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                catch (InvalidOperationException) when (process.HasExited)
                {
                    // A normally exiting process cannot identify its image;
                    // it is no longer the managed editor process.
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    // Fail closed: a live process whose image cannot be
                    // inspected must not be mistaken for a stopped IDE.
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Only the HttpClient is owned; started processes are not tracked here.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
