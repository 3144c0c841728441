using Microsoft.AspNetCore.Builder;
using SchoolServices;
using TalneVio.App.Core;

namespace TalneVio.App.Tests;

/// <summary>
/// The stand-in for the school's services, started once in-process on 127.0.0.1 with a free port
/// over a copy of its sample data; TALNEVIO_SERVICE_ORIGIN points the launcher at it.
/// </summary>
internal static class StandIn
{
    private static readonly Lazy<(WebApplication App, string Data)> Started = new(Start);

    public static Uri Origin => new(Started.Value.App.Urls.First() + "/");

    /// <summary>The stand-in's own copy of the sample data folder.</summary>
    public static string DataDirectory => Started.Value.Data;

    /// <summary>Starts a second, separate stand-in that the test itself stops.</summary>
    public static WebApplication StartSeparate(string dataDirectory)
    {
        var app = SchoolServicesApp.Create(dataDirectory, "--urls", "http://127.0.0.1:0");
        app.StartAsync().GetAwaiter().GetResult();
        return app;
    }

    private static (WebApplication, string) Start()
    {
        var data = Directory.CreateTempSubdirectory("teldaro-school-data-").FullName;
        ManagedTreeRepair.CopyMissingFiles(Path.Combine(AppContext.BaseDirectory, "school-data"), data);
        var app = StartSeparate(data);
        Environment.SetEnvironmentVariable("TALNEVIO_SERVICE_ORIGIN", app.Urls.First());
        return (app, data);
    }
}
