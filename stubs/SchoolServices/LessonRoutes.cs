// Part of the stand-in for the school's online services (see Program.cs): what a signed-in pupil
// launches through the session. Scratch and ScratchJr get one-time launch addresses that this
// stand-in answers once; starter files come from data/session/starters/<lessonId>/, with their
// size and SHA-256 computed from the files; drive grants get a random account for eight hours.
using System.Collections.Concurrent;

namespace SchoolServices;

public static class LessonRoutes
{
    private static readonly Dictionary<string, string> StarterExtensions = new() { ["minecraft-world"] = ".mcworld", ["project"] = ".zip" };

    public sealed record LaunchRequest(long? LessonId);

    public sealed record DriveRequest(long? GroupId);

    public static void MapLessonRoutes(this WebApplication app, StandInData data)
    {
        var store = data.Sessions();
        var launches = new ConcurrentDictionary<string, string>();

        app.MapPost("/candidate/launches/{tool}", (string tool, LaunchRequest request, HttpRequest http) => store.WithSession(http, session =>
        {
            if (tool is not ("scratch" or "scratchjr" or "code-builder")) return SessionStore.Error(404, "LAUNCH_UNSUPPORTED");
            var person = session.Person;
            // A starter is launched only for the pupil's own next or following lesson that has one.
            var lesson = request.LessonId is { } id && person.HasLesson(id) ? store.LessonOf(id) : null;
            if (request.LessonId is not null && lesson?.Starters.Contains(tool) != true) return SessionStore.Error(409, "STARTER_UNAVAILABLE");
            var ticket = SessionStore.RandomToken();
            if (tool == "code-builder") return Results.Json(new { LaunchTicket = ticket, ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(5) });
            launches[ticket] = $"{tool}: {person.GivenName}" + (lesson is null ? "" : $", starter „{lesson.LessonName}”");
            return Results.Json(new { LaunchUri = $"{http.Scheme}://{http.Host}/launch/{ticket}" });
        }));
        app.MapGet("/launch/{ticket}", (string ticket) => launches.TryRemove(ticket, out var launch)
            ? Results.Content($"<!doctype html><meta charset=\"utf-8\"><title>{launch}</title><p>{launch}</p>", "text/html; charset=utf-8")
            : Results.StatusCode(410));

        app.MapGet("/candidate/credentials/app-inventor", (HttpRequest http) => store.WithSession(http, session
            => session.Person.AppInventorPassword is { } password ? Results.Json(new { Password = password }) : Results.NoContent()));
        app.MapGet("/candidate/credentials/minecraft-education", (HttpRequest http) => store.WithSession(http, session
            => session.Person.Minecraft is { } account ? Results.Json(account) : Results.NoContent()));

        string? Starter(SessionStore.Session session, long lessonId, string kind)
            => StarterExtensions.TryGetValue(kind, out var extension) ? store.StarterFile(session.Person, lessonId, extension) : null;
        app.MapGet("/candidate/lessons/{lessonId:long}/starters/{kind}", (long lessonId, string kind, HttpRequest http) => store.WithSession(http, session =>
        {
            if (Starter(session, lessonId, kind) is not { } file) return SessionStore.Error(404, "STARTER_UNAVAILABLE");
            var (sha256, size) = StandInData.Digest(file);
            return Results.Json(new { FileName = Path.GetFileName(file), Size = size, Sha256 = sha256 });
        }));
        app.MapGet("/candidate/lessons/{lessonId:long}/starters/{kind}/file", (long lessonId, string kind, HttpRequest http) => store.WithSession(http, session
            => Starter(session, lessonId, kind) is { } file
                ? Results.File(file, "application/octet-stream")
                : SessionStore.Error(404, "STARTER_UNAVAILABLE")));

        app.MapPost("/candidate/group-drives/access", (DriveRequest request, HttpRequest http) => store.WithSession(http, session
            => request.GroupId is { } groupId && session.Person.GroupIds.Contains(groupId)
               && store.School.Groups.FirstOrDefault(g => g.GroupId == groupId)?.DriveUrl is { } url
                ? Results.Json(new
                {
                    Url = url,
                    Username = $"grupa{groupId}-{SessionStore.RandomToken()[..8]}",
                    Password = SessionStore.RandomToken(),
                    ExpiresAt = DateTimeOffset.UtcNow.AddHours(8),
                })
                : SessionStore.Error(404, "GROUP_DRIVE_NOT_ASSIGNED")));
    }
}
