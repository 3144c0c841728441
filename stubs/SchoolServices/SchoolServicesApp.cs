// Part of the stand-in for the school's online services (see Program.cs).
namespace SchoolServices;

public static class SchoolServicesApp
{
    /// <summary>Builds the stand-in over a data folder; args are the host's (for example --urls).</summary>
    public static WebApplication Create(string dataDirectory, params string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        var data = new StandInData(Path.GetFullPath(dataDirectory));
        app.MapVsCodeRoutes(data);
        app.MapMCreatorRoutes(data);
        app.MapTelemetryRoutes(data);
        app.MapVendorRoutes(data);
        app.MapAuthRoutes(data);
        app.MapLessonRoutes(data);
        app.MapCatalogRoutes(data);
        return app;
    }
}

/// <summary>The data folder: pupils, lessons and the files the stand-in serves.</summary>
public sealed class StandInData(string directory)
{
    public string Directory { get; } = directory;

    public string PathOf(params string[] parts) => Path.Combine([Directory, .. parts]);

    /// <summary>A served file's SHA-256 (lower-case hex) and size, computed from the file itself.</summary>
    public static (string Sha256, long Size) Digest(string path)
        => (Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(path))), new FileInfo(path).Length);

    /// <summary>A file of one data subfolder by its bare name, never a path outside it.</summary>
    public IResult Serve(string folder, string name, string contentType = "application/octet-stream")
    {
        var path = PathOf(folder, Path.GetFileName(name));
        return File.Exists(path) ? Results.File(path, contentType) : Results.NotFound();
    }
}
