// Part of the stand-in for the school's online services (see Program.cs): the telemetry ingest,
// which appends the events it accepts to telemetry-events.jsonl in the data folder, and the
// managed assets, served from data/assets/<kind>.<extension> with their SHA-256 and size.
using System.Text.Json;

namespace SchoolServices;

public static class TelemetryRoutes
{
    public static void MapTelemetryRoutes(this WebApplication app, StandInData data)
    {
        var ingestLock = new Lock();
        app.MapPost("/telemetry/events", (JsonElement body) =>
        {
            if (body.ValueKind != JsonValueKind.Object || !body.TryGetProperty("events", out var events) || events.ValueKind != JsonValueKind.Array)
                return Results.BadRequest();
            var accepted = new List<Guid>();
            var lines = new List<string>();
            foreach (var item in events.EnumerateArray())
            {
                // An event needs its id and what happened; anything else is not accepted.
                if (item.ValueKind == JsonValueKind.Object &&
                    item.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String && Guid.TryParse(id.GetString(), out var eventId) &&
                    new[] { "component", "event", "result" }.All(name => item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String))
                {
                    accepted.Add(eventId);
                    lines.Add(JsonSerializer.Serialize(item));
                }
            }
            lock (ingestLock) File.AppendAllLines(data.PathOf("telemetry-events.jsonl"), lines);
            return Results.Ok(new { accepted });
        });

        app.MapGet("/assets/{kind}", (string kind) =>
        {
            if (FindAsset(data, kind) is not { } path) return Results.NotFound();
            var (sha256, size) = StandInData.Digest(path);
            return Results.Ok(new { sha256, size });
        });

        app.MapGet("/assets/{kind}/content", (string kind)
            => FindAsset(data, kind) is { } path ? Results.File(path, "application/octet-stream") : Results.NotFound());
    }

    private static string? FindAsset(StandInData data, string kind)
        => Directory.EnumerateFiles(data.PathOf("assets"))
            .FirstOrDefault(path => Path.GetFileNameWithoutExtension(path).Equals(kind, StringComparison.Ordinal));
}
