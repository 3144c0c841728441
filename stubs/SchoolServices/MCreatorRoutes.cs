// Part of the stand-in for the school's online services (see Program.cs): the school's asset host
// for MCreator. It serves the archives of data/mcreator, small samples that are not MCreator.
namespace SchoolServices;

public static class MCreatorRoutes
{
    public static void MapMCreatorRoutes(this WebApplication app, StandInData data)
        => app.MapGet("/mcreator/{name}", (string name) => data.Serve("mcreator", name, "application/zip"));
}
