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
}
