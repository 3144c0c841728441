namespace TalneVio.App.Core;

/// <summary>The following lesson's tools, shown beside the next lesson's.</summary>
internal sealed record FollowingLessonTools(int[]? ToolIds = null, string[]? ToolNames = null);

/// <summary>
/// A sign-in on a school computer lasts until five minutes after the lesson; EndsAt is when the
/// launcher ends it on its own, even while the service cannot be reached.
/// </summary>
internal sealed record SchoolSessionMetadata(DateTimeOffset? EndsAt = null);
