/*
 * Immutable records hold a candidate snapshot: role, given name, an optional next lesson, group
 * drives, and snapshot and session details. Trailing optional parameters default to null or false,
 * so callers can omit them.
 */
using TalneVio.App.Core;

namespace TalneVio.App;

internal sealed record CandidateProfile(
    string Role,
    string GivenName,
    CandidateLesson? NextLesson,
    string? LessonStatus = null,
    CandidateGroupDrive[]? GroupDrives = null,
    DateTimeOffset? SnapshotAt = null,
    string? SnapshotStatus = null,
    FollowingLessonTools? FollowingLesson = null,
    SchoolSessionMetadata? SchoolSession = null);

/// <summary>
/// LessonId and GroupId are nullable, and the five starter flags default to false. ToolIds and
/// ToolNames are separate arrays, and nothing here keeps their lengths matched.
/// </summary>
internal sealed record CandidateLesson(
    string CourseName,
    string Day,
    string LessonDate,
    string Hours,
    long? LessonId,
    string LessonName,
    string StarterStatus,
    bool ScratchStarterAvailable = false,
    bool ScratchJrStarterAvailable = false,
    bool CodeBuilderStarterAvailable = false,
    bool MinecraftWorldStarterAvailable = false,
    bool RobloxStarterAvailable = false,
    long? GroupId = null,
    string? AccessStatus = null,
    int[]? ToolIds = null,
    string? CourseLevel = null,
    string[]? ToolNames = null);

/// <summary>
/// Unlike the lesson, the group id here is required and non-nullable.
/// </summary>
internal sealed record CandidateGroupDrive(
    long GroupId,
    string CourseName,
    string CourseDay,
    string CourseHours);
