/*
 * Tests Minecraft Education handling: batch rewriting of options files from a template with
 * rollback, waiting for an imported world folder, and repair with backup. It also covers the
 * launch decision for a lesson world and reading desktop registrations merged with a store flag.
 * Several tests work in the folders that MinecraftService.FindWorldRoots and FindOptionsFiles
 * return for a desktop installation.
 */
using System.Text;
using TalneVio.App.Core;

namespace TalneVio.App.Tests;

public sealed class MinecraftTests
{
    /// <summary>
    /// A desktop-only installation whose paths the world, options and repair tests share.
    /// </summary>
    private static readonly MinecraftInstallation Desktop = new(MinecraftInstallationKind.Desktop, "Minecraft.Windows.exe", DesktopInstalled: true, StoreInstalled: false);

    private static async Task<MinecraftOptionsBatchOptimizer> OptimizerAsync(string directory)
    {
        var template = Path.Combine(directory, "template.txt");
        await File.WriteAllTextAsync(template, "gfx_viewdistance:96\ngraphics_mode:1\nvsync:0\n");
        return new MinecraftOptionsBatchOptimizer(MinecraftOptionsTemplate.Read(template));
    }

    [Fact]
    public async Task OptionsTakeTheTemplateValuesCountingOnlyChangedAndAddedKeys()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        var first = Path.Combine(directory, "first.txt");
        var second = Path.Combine(directory, "second.txt");
        await File.WriteAllTextAsync(first, "mp_username:Uczen\r\ngfx_viewdistance:320\r\ngraphics_mode:1\r\n");
        await File.WriteAllTextAsync(second, "gfx_viewdistance:96\ngraphics_mode:1\nvsync:0\n");

        var result = await (await OptimizerAsync(directory)).OptimizeAsync([first, second], CancellationToken.None);

        // One value changed and one key added in the first file; the second is already optimal.
        Assert.Equal(2, result.ChangedKeyCount);
        // The first file keeps its CRLF endings and the unknown mp_username line, takes 96 in
        // place of 320, and gets vsync:0 appended; the second file is left exactly as it was.
        Assert.Equal("mp_username:Uczen\r\ngfx_viewdistance:96\r\ngraphics_mode:1\r\nvsync:0\r\n", await File.ReadAllTextAsync(first));
        Assert.Equal("gfx_viewdistance:96\ngraphics_mode:1\nvsync:0\n", await File.ReadAllTextAsync(second));
    }

    [Fact]
    public async Task AFailureOnTheSecondOptionsFileRestoresTheFirst()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        var first = Path.Combine(directory, "first.txt");
        var original = Encoding.UTF8.GetBytes("gfx_viewdistance:320\n");
        await File.WriteAllBytesAsync(first, original);

        var optimizer = await OptimizerAsync(directory);

        // The missing second file makes the whole batch fail, and the first file must come back to
        // its original bytes.
        var error = await Assert.ThrowsAsync<MinecraftOptionsBatchException>(() =>
            optimizer.OptimizeAsync([first, Path.Combine(directory, "missing.txt")], CancellationToken.None));

        Assert.Equal("MINECRAFT_OPTIONS_UPDATE_FAILED", error.Code);
        Assert.Equal(original, await File.ReadAllBytesAsync(first));
    }

    [Fact]
    public async Task AnImportedWorldIsFoundAndNoneGivesNullAtTheTimeout()
    {
        // The game's world folder does not exist before its first start.
        var roots = MinecraftService.FindWorldRoots(Desktop);
        if (Directory.Exists(roots[0]))
            Directory.Delete(roots[0], recursive: true);
        // The snapshot is taken with no world folder present, so any world created later counts as
        // new.
        var before = MinecraftWorldImportMonitor.Snapshot(roots);

        // With nothing created, the 200 ms wait ends with null rather than an exception.
        Assert.Null(await MinecraftWorldImportMonitor.WaitForNewWorldAsync(roots, before, TimeSpan.FromMilliseconds(200), CancellationToken.None));

        var world = Path.Combine(roots[0], "SzablonGP");
        // The wait starts before the folder exists, so the monitor has to notice a folder that
        // appears during the wait.
        var waiting = MinecraftWorldImportMonitor.WaitForNewWorldAsync(roots, before, TimeSpan.FromSeconds(10), CancellationToken.None);
        Directory.CreateDirectory(world);
        Assert.Equal(Path.GetFullPath(world), await waiting);
    }

    [Fact]
    public async Task RepairResetsSettingsKeepsWorldsAndLeavesPacksInTheBackup()
    {
        var request = Assert.Single(MinecraftService.CreateRepairRequests(Desktop));
        var options = Assert.Single(MinecraftService.FindOptionsFiles(Desktop)).Path;
        var level = Path.Combine(MinecraftService.FindWorldRoots(Desktop)[0], "Zamek", "level.dat");
        // The pack goes two folders above the options file, under resource_packs.
        var pack = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(options))!, "resource_packs", "Tekstury", "manifest.json");
        var cache = Path.Combine(request.DataDirectory, "logs", "ostatni.log");
        // Each file holds its own path, so a moved copy shows where it came from.
        foreach (var file in new[] { options, level, pack, cache })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            await File.WriteAllTextAsync(file, file);
        }

        await new MinecraftRepairService().RepairAllAsync([request], CancellationToken.None);

        Assert.Equal(level, await File.ReadAllTextAsync(level));
        Assert.False(File.Exists(options));
        Assert.False(File.Exists(pack));
        Assert.False(File.Exists(cache));
        // DoNotVerify returns the Documents path even if the folder did not exist before the
        // repair.
        var backup = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify), "TalneVio", "Kopia Minecraft Education");
        var savedPack = Assert.Single(Directory.GetFiles(backup, "manifest.json", SearchOption.AllDirectories));
        // The pack is the only manifest.json in the backup and keeps its contents.
        Assert.Equal(pack, await File.ReadAllTextAsync(savedPack));
    }

    /// <summary>
    /// The arguments are authenticated, profileFresh, lessonContext and starter. Dropping any one
    /// except profileFresh falls back to DefaultWorld, a stale profile in a lesson gives
    /// Unavailable, and only all four true download the starter.
    /// </summary>
    [Theory]
    [InlineData(false, true, true, true, "DefaultWorld")]
    [InlineData(true, true, false, true, "DefaultWorld")]
    [InlineData(true, false, true, true, "Unavailable")]
    [InlineData(true, true, true, false, "DefaultWorld")]
    [InlineData(true, true, true, true, "DownloadStarter")]
    public void TheLessonDecidesTheWorld(bool authenticated, bool profileFresh, bool lessonContext, bool starter, string expected)
        => Assert.Equal(expected, LessonApplicationLaunchPolicy.Minecraft(authenticated, profileFresh, lessonContext, starter).ToString());

    [Fact]
    public void DetectionFindsTheDesktopGameAndTheStoreFlagKeepsIt()
    {
        // The registry exists on Windows only; elsewhere Detect reads no registrations.
        var nothing = new MinecraftService().Detect();
        // With no desktop game, the store flag alone makes the kind Store, and without it nothing
        // counts as installed.
        Assert.Equal(MinecraftInstallationKind.Store, nothing.WithStorePresence(true).Kind);
        Assert.False(nothing.WithStorePresence(false).IsInstalled);

        // The registrations the registry reader returns, as Detect hands them on.
        var folder = Directory.CreateTempSubdirectory().FullName;
        var stale = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(folder, "Minecraft.Windows.exe"), "");
        // The stale folder has no Minecraft.Windows.exe and the Launcher entry names another
        // product, so only the last Education entry yields the game, even though it comes last.
        MinecraftDesktopRegistration[] registrations =
        [
            new("Minecraft Education", "Microsoft Studios", stale),
            new("Minecraft Launcher", "Mojang", folder),
            new("Minecraft Education", "Microsoft Studios", folder),
        ];
        var desktop = MinecraftService.FromRegistrations(registrations, complete: false);

        var both = desktop.WithStorePresence(true);
        // The store flag adds StoreInstalled but keeps the desktop kind and executable, and two
        // options files are then found.
        Assert.Equal((MinecraftInstallationKind.Desktop, Path.Combine(folder, "Minecraft.Windows.exe"), true), (both.Kind, both.ExecutablePath, both.StoreInstalled));
        Assert.Equal(2, MinecraftService.FindOptionsFiles(both).Count);
        // Clearing the flag gives back a value equal to the original desktop record.
        Assert.Equal(desktop, both.WithStorePresence(false));
        // A partial read that found no game must not pass for "not installed".
        var error = Assert.Throws<InvalidOperationException>(() => MinecraftService.FromRegistrations(registrations[..2], complete: false));
        Assert.Equal("MINECRAFT_DETECTION_INCOMPLETE", error.Message);
    }
}
