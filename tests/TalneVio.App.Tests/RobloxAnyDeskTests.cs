/*
 * Tests Roblox Studio and the portable AnyDesk download. It covers the version decision between
 * launch, install and repair; merging a flat settings template into the Studio settings file; and
 * caching and verifying the Studio installer. It also checks that an AnyDesk file whose bytes no
 * longer verify is never started.
 */
using System.Text.Json.Nodes;
using TalneVio.App.Core;

namespace TalneVio.App.Tests;

public sealed class RobloxAnyDeskTests
{
    /// <summary>
    /// Decide takes the published version, whether Studio is installed, its version, and whether
    /// the published and fallback installers are cached. When the installed version differs from
    /// the published one, a cached published installer turns Install into Repair.
    /// </summary>
    [Theory]
    // Offline: the installed Studio, else a cached fallback (its installer ran here before), else nothing.
    [InlineData(null, true, "version-a", false, true, nameof(RobloxStudioAction.LaunchInstalled))]
    [InlineData(null, false, null, false, true, nameof(RobloxStudioAction.Repair))]
    [InlineData(null, false, null, false, false, nameof(RobloxStudioAction.Unavailable))]
    // Online: the published version installed is launched; otherwise it is installed, or repaired
    // when its installer is already cached.
    [InlineData("version-b", true, "version-b", true, false, nameof(RobloxStudioAction.LaunchInstalled))]
    [InlineData("version-b", true, "version-a", false, false, nameof(RobloxStudioAction.Install))]
    [InlineData("version-b", true, "version-a", true, false, nameof(RobloxStudioAction.Repair))]
    public void Version_policy_keeps_launch_install_and_repair_apart(string? published, bool installed, string? installedVersion,
        bool publishedCached, bool fallbackCached, string expected)
        => Assert.Equal(expected, RobloxStudioVersionPolicy.Decide(published, installed, installedVersion, publishedCached, fallbackCached).ToString());

    [Fact]
    public void Settings_template_creates_the_studio_settings_and_merges_into_the_pupils_own()
    {
        // The Studio settings file is deleted first, so the first Apply has to create it from the
        // template alone.
        var target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Roblox", "ClientSettings", "StudioAppSettings.json");
        var template = Path.Combine(Directory.CreateTempSubdirectory().FullName, "roblox-settings.json");
        File.WriteAllText(template, """{"FFlagA": true, "DFIntB": 30}""");
        if (File.Exists(target)) File.Delete(target);

        RobloxSettingsTemplate.Apply(template);
        Assert.True(JsonNode.DeepEquals(JsonNode.Parse("""{"FFlagA": true, "DFIntB": 30}"""), JsonNode.Parse(File.ReadAllText(target))));

        File.WriteAllText(target, """{"PupilOwn": "kept", "DFIntB": 5}""");
        // Merging overwrites DFIntB from 5 to 30, adds FFlagA and keeps the pupil's own key.
        RobloxSettingsTemplate.Apply(template);
        Assert.True(JsonNode.DeepEquals(JsonNode.Parse("""{"PupilOwn": "kept", "DFIntB": 30, "FFlagA": true}"""), JsonNode.Parse(File.ReadAllText(target))));

        // A template that is not flat is refused and the pupil's file is left as it was.
        var before = File.ReadAllText(target);
        File.WriteAllText(template, """{"FFlagA": {"nested": 1}}""");
        Assert.Equal("ROBLOX_SETTINGS_INVALID", Assert.Throws<InvalidOperationException>(() => RobloxSettingsTemplate.Apply(template)).Message);
        Assert.Equal(before, File.ReadAllText(target));
    }

    [Fact]
    public async Task Studio_installer_is_cached_verified_and_a_tampered_cache_is_refused()
    {
        _ = StandIn.Origin;
        using var service = new RobloxStudioService();
        var version = await service.GetPublishedVersionAsync(CancellationToken.None);
        Assert.NotNull(version);
        var stages = new List<RobloxStudioInstallStage>();

        // Off Windows the installer is downloaded and verified but not run.
        var result = await service.EnsureAndRunAsync(version, false, new Progress<double>(), stages.Add, CancellationToken.None);
        Assert.Equal(RobloxStudioEnsureResult.Failed, result);
        Assert.Equal([RobloxStudioInstallStage.Downloading, RobloxStudioInstallStage.Verifying], stages);
        // After the verified download, the installer stays cached and becomes the fallback
        // version.
        Assert.True(await service.HasValidCacheAsync(version, CancellationToken.None));
        Assert.Equal(version, service.FindFallbackVersion());

        // Appending bytes to the cached installer makes the cache invalid, so validity depends on
        // the file contents, not just on the file being present.
        File.AppendAllText(Path.Combine(AppConfiguration.RootDirectory, "roblox-studio", version, "RobloxStudioInstaller.exe"), "tampered");
        Assert.False(await service.HasValidCacheAsync(version, CancellationToken.None));
    }

    [Fact]
    public async Task AnyDesk_portable_download_that_does_not_verify_is_not_started()
    {
        _ = StandIn.Origin;
        var served = Path.Combine(StandIn.DataDirectory, "vendor", "AnyDesk.exe");
        var original = File.ReadAllBytes(served);
        // Same length, other bytes: the vendor host now serves a file the school never vetted.
        File.WriteAllBytes(served, original.Select(value => (byte)(value ^ 1)).ToArray());
        try
        {
            using var service = new AnyDeskPortableService();
            // LaunchAsync fails verification instead of starting the modified file.
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => service.LaunchAsync(CancellationToken.None));
            Assert.Equal("ANYDESK_VERIFY_FAILED", error.Message);
            var portable = Path.Combine(AppConfiguration.RootDirectory, "anydesk");
            // The portable folder is either absent or holds no file, so nothing unverified is left
            // behind.
            Assert.False(Directory.Exists(portable) && Directory.EnumerateFiles(portable).Any());
        }
        finally
        {
            // The served file is put back even when an assertion fails, so later tests download
            // the original.
            File.WriteAllBytes(served, original);
        }
    }
}
