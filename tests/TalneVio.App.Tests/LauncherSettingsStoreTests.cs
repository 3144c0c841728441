/*
 * Checks the launcher settings store against its file on disk. A write followed by a read keeps
 * telemetry switched on from the consent file, and a settings file that cannot be parsed reads
 * back as defaults.
 */
using TalneVio.App.Core;

namespace TalneVio.App.Tests;

public sealed class LauncherSettingsStoreTests
{
    private static string SettingsPath => Path.Combine(AppConfiguration.StateDirectory, "settings.json");

    [Fact]
    public async Task AWrittenSettingReadsBackWithTelemetryKept()
    {
        var store = new LauncherSettingsStore();
        await store.WriteAsync(new LauncherSettings(TelemetryEnabled: false, ApplyRobloxSettings: false));

        var read = await store.ReadAsync();

        // TelemetryEnabled was written as false yet reads back as true, and the consent file still
        // says true.
        Assert.Equal(new LauncherSettings(TelemetryEnabled: true, ApplyRobloxSettings: false), read);
        Assert.Contains("\"telemetryEnabled\":true", await File.ReadAllTextAsync(AppConfiguration.TelemetryConsentPath));
    }

    [Fact]
    public async Task ACorruptFileReadsAsDefaults()
    {
        await File.WriteAllTextAsync(SettingsPath, "{\"ApplyVsCodeSettings\": fal");

        Assert.Equal(new LauncherSettings(), await new LauncherSettingsStore().ReadAsync());
    }
}
