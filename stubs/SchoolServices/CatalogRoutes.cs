// Part of the stand-in for the school's online services (see Program.cs): the launcher's component
// catalog and its downloads. Versions and revocations come from data/components/catalog.json; the
// size, SHA-256 and download URL of each entry are computed from the file it names, on every request.
using System.Text.Json;

namespace SchoolServices;

public static class CatalogRoutes
{
    public static WebApplication MapCatalogRoutes(this WebApplication app, StandInData data)
    {
        app.MapGet("/api/launcher/catalog", (HttpRequest request) =>
        {
            var catalog = Read(data);
            var components = catalog.Components.ToDictionary(pair => pair.Key, pair =>
            {
                var file = new FileInfo(data.PathOf("components", pair.Value.File));
                var (sha256, size) = StandInData.Digest(file.FullName);
                return new
                {
                    pair.Value.Version,
                    FileName = file.Name,
                    Url = $"{request.Scheme}://{request.Host}/api/launcher/components/{pair.Key}/{pair.Value.Version}/{file.Name}",
                    Size = size,
                    Sha256 = sha256,
                    pair.Value.RevokedVersions,
                };
            });
            return Results.Json(new { catalog.MinimumLauncherVersion, Components = components });
        });
        app.MapGet("/api/launcher/components/{id}/{version}/{fileName}", (string id, string version, string fileName) =>
            Read(data).Components.TryGetValue(id, out var component) && component.Version == version && Path.GetFileName(component.File) == fileName
                ? Results.File(data.PathOf("components", component.File), "application/octet-stream")
                : Results.NotFound());
        return app;
    }

    private static CatalogData Read(StandInData data)
        => JsonSerializer.Deserialize<CatalogData>(File.ReadAllText(data.PathOf("components", "catalog.json")), JsonSerializerOptions.Web)!;

    private sealed record CatalogData(string MinimumLauncherVersion, Dictionary<string, ComponentData> Components);

    private sealed record ComponentData(string Version, string File, string[] RevokedVersions);
}
