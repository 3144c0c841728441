// Part of the stand-in for the school's online services (see Program.cs): the school's asset host
// for the VS Code learning environment, serving the sample files in data/vscode.
namespace SchoolServices;

public static class VsCodeRoutes
{
    public static void MapVsCodeRoutes(this WebApplication app, StandInData data) =>
        app.MapGet("/learning-env/{file}", (string file) => data.Serve("vscode", file));
}
