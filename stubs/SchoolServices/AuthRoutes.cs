// Part of the stand-in for the school's online services (see Program.cs): sign-in with a login code,
// the session behind a random bearer token, logout and the school computer's close. Pupils, trainers,
// lessons and groups come from data/session/school.json.
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SchoolServices;

public static class AuthRoutes
{
    private static readonly ConditionalWeakTable<StandInData, SessionStore> Stores = new();

    /// <summary>The sessions of one stand-in, shared by its route files.</summary>
    public static SessionStore Sessions(this StandInData data) => Stores.GetValue(data, d => new SessionStore(d));

    public static void MapAuthRoutes(this WebApplication app, StandInData data)
    {
        var store = data.Sessions();
        app.MapPost("/candidate/auth/login", (SessionStore.LoginRequest request, HttpContext context)
            => store.Login(request, context.Connection.RemoteIpAddress?.ToString() ?? ""));
        app.MapGet("/candidate/auth/session", (HttpRequest request) => store.WithSession(request, session => Results.Json(store.Profile(session))));
        app.MapPost("/candidate/auth/logout", store.End);
        app.MapPost("/candidate/auth/school-close", store.End);
    }
}

public sealed class SessionStore(StandInData data)
{
    private const int MaxFailures = 5;
    private static readonly TimeSpan FailureWindow = TimeSpan.FromMinutes(15);
    private static readonly string[] PolishDays = ["niedziela", "poniedziałek", "wtorek", "środa", "czwartek", "piątek", "sobota"];

    public sealed record LoginRequest(string? Code, bool SchoolComputer);

    public sealed record Person(string Code, string Role, string GivenName, long[] GroupIds, long? NextLessonId, long? FollowingLessonId,
        string? AppInventorPassword, MinecraftAccount? Minecraft)
    {
        /// <summary>The pupil's own lessons: the next and the following one.</summary>
        public bool HasLesson(long lessonId) => lessonId == NextLessonId || lessonId == FollowingLessonId;
    }

    public sealed record MinecraftAccount(string Login, string Password);

    public sealed record Lesson(long LessonId, string CourseName, string LessonName, DayOfWeek Weekday, string Hours, long? GroupId,
        string[] Starters, int[]? ToolIds, string[]? ToolNames, string? CourseLevel, string? AccessStatus);

    public sealed record Group(long GroupId, string CourseName, string CourseDay, string CourseHours, string? DriveUrl);

    public sealed record Roster(Person[] People, Lesson[] Lessons, Group[] Groups);

    public sealed record Session(string Token, Person Person, DateTimeOffset? SchoolEndsAt);

    private readonly ConcurrentDictionary<string, Session> _sessions = new();
    private readonly Dictionary<string, (int Count, DateTimeOffset Since)> _failures = new();

    public Roster School { get; } = JsonSerializer.Deserialize<Roster>(File.ReadAllText(data.PathOf("session", "school.json")),
        new JsonSerializerOptions(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } })!;

    public static IResult Error(int status, string code) => Results.Json(new { code }, statusCode: status);

    public static string RandomToken() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));

    public IResult Login(LoginRequest request, string remote)
    {
        var now = DateTimeOffset.Now;
        var person = School.People.FirstOrDefault(p => string.Equals(p.Code, request.Code?.Trim(), StringComparison.OrdinalIgnoreCase));
        lock (_failures)
        {
            // Wrong codes are counted per address; past the limit every attempt is refused until
            // the window since the first wrong code has passed.
            if (_failures.TryGetValue(remote, out var failures) && now - failures.Since > FailureWindow) _failures.Remove(remote);
            failures = _failures.GetValueOrDefault(remote, (0, now));
            if (failures.Count >= MaxFailures) return Error(429, "RATE_LIMITED");
            if (person is null)
            {
                _failures[remote] = (failures.Count + 1, failures.Since);
                return Error(401, "INVALID_CODE");
            }
        }
        DateTimeOffset? schoolEndsAt = null;
        if (request.SchoolComputer)
        {
            // On a school computer sign-in is open from 10 minutes before the lesson to 5 minutes
            // after it, and the session ends then.
            if (LessonOf(person.NextLessonId) is not { } lesson) return Error(403, "SCHOOL_SCHEDULE_UNAVAILABLE");
            var (start, end) = NextOccurrence(lesson, now);
            if (now < start.AddMinutes(-10)) return Error(403, "SCHOOL_WINDOW_CLOSED");
            schoolEndsAt = end.AddMinutes(5);
        }
        var session = new Session(RandomToken(), person, schoolEndsAt);
        _sessions[session.Token] = session;
        return Results.Json(Profile(session));
    }

    /// <summary>Answers with the session of the request's bearer token, or with why there is none.</summary>
    public IResult WithSession(HttpRequest request, Func<Session, IResult> answer)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal) || !_sessions.TryGetValue(header[7..], out var session))
            return Error(401, "SESSION_EXPIRED");
        if (session.SchoolEndsAt <= DateTimeOffset.Now)
        {
            _sessions.TryRemove(session.Token, out _);
            return Error(401, "SCHOOL_SESSION_ENDED");
        }
        return answer(session);
    }

    public IResult End(HttpRequest request) => WithSession(request, session =>
    {
        _sessions.TryRemove(session.Token, out _);
        return Results.NoContent();
    });

    public Lesson? LessonOf(long? lessonId) => School.Lessons.FirstOrDefault(l => l.LessonId == lessonId);

    /// <summary>The lesson's starter file of one kind (by extension), if the lesson is the person's.</summary>
    public string? StarterFile(Person person, long lessonId, string extension)
    {
        var directory = data.PathOf("session", "starters", lessonId.ToString());
        return person.HasLesson(lessonId) ? StarterFile(directory, extension) : null;
    }

    private static string? StarterFile(string directory, string extension)
        => Directory.Exists(directory) ? Directory.EnumerateFiles(directory, "*" + extension).FirstOrDefault() : null;

    public object Profile(Session session)
    {
        var person = session.Person;
        var following = LessonOf(person.FollowingLessonId);
        return new
        {
            session.Token,
            person.Role,
            person.GivenName,
            NextLesson = LessonOf(person.NextLessonId) is { } lesson ? LessonView(lesson) : null,
            GroupDrives = School.Groups.Where(g => person.GroupIds.Contains(g.GroupId) && g.DriveUrl is not null)
                .Select(g => new { g.GroupId, g.CourseName, g.CourseDay, g.CourseHours }).ToArray(),
            SnapshotAt = DateTimeOffset.UtcNow,
            FollowingLesson = following is null ? null : new { following.ToolIds, following.ToolNames },
            SchoolSession = session.SchoolEndsAt is { } endsAt ? new { EndsAt = endsAt } : null,
        };
    }

    private object LessonView(Lesson lesson)
    {
        var (start, _) = NextOccurrence(lesson, DateTimeOffset.Now);
        var directory = data.PathOf("session", "starters", lesson.LessonId.ToString());
        return new
        {
            lesson.CourseName,
            Day = PolishDays[(int)lesson.Weekday],
            LessonDate = start.ToString("yyyy-MM-dd"),
            lesson.Hours,
            lesson.LessonId,
            lesson.LessonName,
            StarterStatus = StarterFile(directory, ".zip") is null ? "none" : "available",
            ScratchStarterAvailable = lesson.Starters.Contains("scratch"),
            ScratchJrStarterAvailable = lesson.Starters.Contains("scratchjr"),
            CodeBuilderStarterAvailable = lesson.Starters.Contains("code-builder"),
            MinecraftWorldStarterAvailable = StarterFile(directory, ".mcworld") is not null,
            lesson.GroupId,
            lesson.AccessStatus,
            lesson.ToolIds,
            lesson.CourseLevel,
            lesson.ToolNames,
        };
    }

    /// <summary>The lesson's next meeting (local time) that has not ended more than 5 minutes ago.</summary>
    private static (DateTimeOffset Start, DateTimeOffset End) NextOccurrence(Lesson lesson, DateTimeOffset now)
    {
        var hours = lesson.Hours.Split('-');
        var local = now.ToLocalTime();
        var date = local.Date.AddDays(((int)lesson.Weekday - (int)local.DayOfWeek + 7) % 7);
        DateTimeOffset At(DateTime day, string time) => new(day + TimeSpan.Parse(time), local.Offset);
        if (At(date, hours[1]).AddMinutes(5) <= now) date = date.AddDays(7);
        return (At(date, hours[0]), At(date, hours[1]));
    }
}
