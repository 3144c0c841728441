// Part of the stand-in for the school's online services (see Program.cs): the school's asset host
// for the VS Code learning environment, serving the sample files in data/vscode.
namespace SchoolServices;

public static class VsCodeRoutes
{
    public static void MapVsCodeRoutes(this WebApplication app, StandInData data) =>
        app.MapGet("/learning-env/{file}", (string file) =>
        {
            // Only a bare file name of the vscode folder is served, never a path outside it.
            var path = data.PathOf("vscode", Path.GetFileName(file));
            return File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound();
        });
}
