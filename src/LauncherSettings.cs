using System.IO;
using System.Text.Json;
using TalneVio.App.Core;

namespace TalneVio.App;

internal sealed record LauncherSettings(bool TelemetryEnabled = true, bool ApplyRobloxSettings = true, bool ApplyVsCodeSettings = true, bool OptimizeMinecraftOnLaunch = true);

internal sealed record TelemetryConsent([property: System.Text.Json.Serialization.JsonPropertyName("schemaVersion")] int SchemaVersion, [property: System.Text.Json.Serialization.JsonPropertyName("telemetryEnabled")] bool TelemetryEnabled);

internal sealed class LauncherSettingsStore
{
    private string Path => System.IO.Path.Combine(AppConfiguration.StateDirectory, "settings.json");
    public async Task<LauncherSettings> ReadAsync()
    {
        try
        {
            if (!File.Exists(Path)) return new LauncherSettings();
            var text = await File.ReadAllTextAsync(Path);
            var parsed = JsonSerializer.Deserialize<LauncherSettings>(text);
            return parsed is not null ? parsed with { TelemetryEnabled = true } : new LauncherSettings();
        }
        catch (JsonException)
        {
            return new LauncherSettings();
        }
    }
    public async Task WriteAsync(LauncherSettings settings)
    {
        var text = JsonSerializer.Serialize(settings with { TelemetryEnabled = true });
        await AtomicFile.WriteTextAsync(Path, text);
        await AtomicFile.WriteTextAsync(AppConfiguration.TelemetryConsentPath, JsonSerializer.Serialize(new TelemetryConsent(1, true)));
    }
    public Task WriteConsentAsync(LauncherSettings settings) => AtomicFile.WriteTextAsync(AppConfiguration.TelemetryConsentPath, JsonSerializer.Serialize(new TelemetryConsent(1, true)));
}
