// Part of the stand-in for the school's online services (see Program.cs). It also stands in for
// the two vendor hosts the launcher downloads from, the Roblox Studio deployment host and the
// AnyDesk download host, serving the small sample files of data/vendor/ (not the vendors' programs).

namespace SchoolServices;

public static class VendorRoutes
{
    private const string StudioInstallerSuffix = "-RobloxStudioInstaller.exe";

    public static void MapVendorRoutes(this WebApplication app, StandInData data)
    {
        var directory = data.PathOf("vendor");
        // The school vets each vendor file once and publishes its digest. The digests are taken
        // here at start, so a file the vendor host serves changed afterwards no longer verifies.
        var digests = (Directory.Exists(directory) ? Directory.EnumerateFiles(directory) : []).ToDictionary(
            file => Path.GetFileName(file),
            file =>
            {
                var (sha256, size) = StandInData.Digest(file);
                return new { sha256, size };
            });
        app.MapGet("/vendor-files/{name}", (string name) => digests.TryGetValue(name, out var digest) ? Results.Ok(digest) : Results.NotFound());

        // Roblox deployment host: the current Studio version is that of the newest installer.
        app.MapGet("/versionQTStudio", () => new DirectoryInfo(directory).EnumerateFiles("version-*" + StudioInstallerSuffix)
            .OrderByDescending(file => file.LastWriteTimeUtc)
            .Select(file => file.Name[..^StudioInstallerSuffix.Length])
            .FirstOrDefault() is { } version ? Results.Text(version) : Results.NotFound());
        app.MapGet("/{name:regex(^version-\\w+-RobloxStudioInstaller\\.exe$)}", (string name) => data.Serve("vendor", name));

        // AnyDesk download host: the portable build.
        app.MapGet("/AnyDesk.exe", () => data.Serve("vendor", "AnyDesk.exe"));
    }
}
