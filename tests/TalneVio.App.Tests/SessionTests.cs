/*
 * Drives CandidateAuthApi through sign-in with pupil codes, restoring a saved session in a fresh
 * instance, logout and ended sessions, and restore while the service is down. It also covers the
 * lesson starters, credentials and group drive access that a signed-in session unlocks. A saved
 * session is shared between instances: one constructed while it exists reports HasSession before
 * any call. ScratchLaunchPolicy is checked on its own as a pure decision.
 */
using System.Security.Cryptography;
using TalneVio.App.Core;

namespace TalneVio.App.Tests;

/// <summary>Sign-in and the session, through CandidateAuthApi against the stand-in.</summary>
public sealed class SessionTests
{
    /// <summary>
    /// Signs in and hands back the instance, whose session is also saved for instances created
    /// later.
    /// </summary>
    private static async Task<CandidateAuthApi> SignInAsync(string code)
    {
        _ = StandIn.Origin;
        var api = new CandidateAuthApi();
        await api.LoginAsync(code, CancellationToken.None);
        return api;
    }

    [Fact]
    public async Task ValidCodeSignsInAndANewInstanceRestoresTheSavedSession()
    {
        using var api = await SignInAsync("abc-def");
        Assert.Equal("Ola", api.CurrentProfile!.GivenName);
        Assert.Equal(101, api.CurrentProfile.NextLesson!.LessonId);
        Assert.True(api.CurrentProfile.NextLesson.ScratchStarterAvailable);
        Assert.True(api.IsProfileFresh);

        // A new instance finds the saved session at once, but counts its profile as fresh only
        // after RestoreAsync reaches the service.
        using var restarted = new CandidateAuthApi();
        Assert.True(restarted.HasSession);
        Assert.False(restarted.IsProfileFresh);
        var restored = await restarted.RestoreAsync(CancellationToken.None);
        Assert.Equal("Labirynt", restored!.NextLesson!.LessonName);
        Assert.True(restarted.IsProfileFresh);
        Assert.False(restarted.LastRestoreUnavailable);
    }

    [Fact]
    public async Task ThePupilsPasswordsComeFromTheServiceAndNoneIsNull()
    {
        using var ola = await SignInAsync("abc-def");
        Assert.Equal("zielony-kot-42", (await ola.GetAppInventorCredentialsAsync(CancellationToken.None))!.Password);
        Assert.Equal("Mc-7Tq2Lw", (await ola.GetMinecraftEducationCredentialsAsync(CancellationToken.None))!.Password);

        using var other = await SignInAsync("ghi-jkl");
        // A pupil without stored passwords gets null from both calls, not an exception.
        Assert.Null(await other.GetAppInventorCredentialsAsync(CancellationToken.None));
        Assert.Null(await other.GetMinecraftEducationCredentialsAsync(CancellationToken.None));
    }

    [Fact]
    public async Task WrongCodeIsInvalidCode()
    {
        var error = await Assert.ThrowsAsync<CandidateAuthException>(() => SignInAsync("zzz-zzz"));
        Assert.Equal("INVALID_CODE", error.Code);
    }

    [Fact]
    public async Task LogoutClearsTheSavedSessionAndAnEndedSessionLeavesNone()
    {
        using var api = await SignInAsync("ghi-jkl");
        // Both instances are created while the session is still saved, so they hold the token that
        // logout is about to end.
        using var other = new CandidateAuthApi();
        using var launching = new CandidateAuthApi();
        var generation = api.SessionGeneration;
        await api.LogoutAsync(CancellationToken.None);
        Assert.False(api.HasSession);
        // Logout clears the session and changes SessionGeneration.
        Assert.NotEqual(generation, api.SessionGeneration);
        using (var restarted = new CandidateAuthApi()) Assert.False(restarted.HasSession);

        // The other instance still holds the token the service has just ended.
        Assert.Null(await other.RestoreAsync(CancellationToken.None));
        Assert.False(other.HasSession);
        Assert.Null(other.CurrentProfile);
        // Restore drops the ended token and the profile, and leaves LastSchoolSessionEnded false.
        Assert.False(other.LastSchoolSessionEnded);

        // Any call with the ended token, here a Scratch launch, fails as SESSION_EXPIRED and
        // clears the session too.
        var expired = await Assert.ThrowsAsync<CandidateAuthException>(() => launching.CreateScratchLaunchAsync(ScratchLaunchMode.Session, null, CancellationToken.None));
        Assert.Equal("SESSION_EXPIRED", expired.Code);
        Assert.False(launching.HasSession);
    }

    [Fact]
    public async Task RestoreWithTheServiceStoppedGivesTheCachedProfileAsUnavailable()
    {
        // The shared origin is read first, so the variable can be set back to it in finally.
        var shared = StandIn.Origin;
        var service = StandIn.StartSeparate(StandIn.DataDirectory);
        // TALNEVIO_SERVICE_ORIGIN points the CandidateAuthApi created next at the separate
        // service, which can then be stopped without touching the shared one.
        Environment.SetEnvironmentVariable("TALNEVIO_SERVICE_ORIGIN", service.Urls.First());
        try
        {
            using var api = new CandidateAuthApi();
            await api.LoginAsync("tre-ner", CancellationToken.None);
            await service.StopAsync();

            // With the service stopped, restore returns the cached profile, marks it unavailable
            // and not fresh, and keeps the session; the cached trainer profile lists two group
            // drives.
            var cached = await api.RestoreAsync(CancellationToken.None);
            Assert.True(api.LastRestoreUnavailable);
            Assert.False(api.IsProfileFresh);
            Assert.True(api.HasSession);
            Assert.Equal(2, cached!.GroupDrives!.Length);
        }
        finally
        {
            await service.DisposeAsync();
            Environment.SetEnvironmentVariable("TALNEVIO_SERVICE_ORIGIN", shared.AbsoluteUri);
        }
    }

    [Fact]
    public void ScratchLaunchPolicyOpensPublicAsksForRefreshOrLaunchesSignedIn()
    {
        // Decide takes two flags, a role, a lesson id and whether a starter exists. Both flags
        // false, or a parent role, opens the public site, and a student with the second flag false
        // must log in again. A lesson with a starter gives LessonStarter with its id, while a
        // missing lesson or a trainer without a starter gives a plain session.
        Assert.Equal(new(ScratchLaunchAction.OpenPublic, null, null), ScratchLaunchPolicy.Decide(false, false, null, null, false));
        Assert.Equal(new(ScratchLaunchAction.OpenPublic, null, null), ScratchLaunchPolicy.Decide(true, true, "parent", 101, true));
        Assert.Equal(new(ScratchLaunchAction.NeedsAuthLogin, null, null), ScratchLaunchPolicy.Decide(true, false, "student", 101, true));
        Assert.Equal(new(ScratchLaunchAction.OpenAuthenticated, ScratchLaunchMode.Session, null), ScratchLaunchPolicy.Decide(true, true, "student", null, true));
        Assert.Equal(new(ScratchLaunchAction.OpenAuthenticated, ScratchLaunchMode.Session, null), ScratchLaunchPolicy.Decide(true, true, "trainer", 101, false));
        Assert.Equal(new(ScratchLaunchAction.OpenAuthenticated, ScratchLaunchMode.LessonStarter, 101), ScratchLaunchPolicy.Decide(true, true, "student", 101, true));
    }

    [Fact]
    public async Task ScratchLaunchWithTheLessonStarterIsOneTimeAndALessonWithoutOneIsUnavailable()
    {
        using (var api = await SignInAsync("abc-def"))
        {
            // The launch link works once: the first fetch returns content naming the lesson, and
            // the second returns 410 Gone.
            var launch = await api.CreateScratchLaunchAsync(ScratchLaunchMode.LessonStarter, 101, CancellationToken.None);
            using var browser = new HttpClient();
            Assert.Contains("Labirynt", await browser.GetStringAsync(launch.LaunchUri));
            Assert.Equal(System.Net.HttpStatusCode.Gone, (await browser.GetAsync(launch.LaunchUri)).StatusCode);
        }
        using var withoutStarter = await SignInAsync("ghi-jkl");
        var error = await Assert.ThrowsAsync<CandidateAuthException>(
            () => withoutStarter.CreateScratchLaunchAsync(ScratchLaunchMode.LessonStarter, 102, CancellationToken.None));
        // Lesson 102 has no starter for this pupil, so the request fails with STARTER_UNAVAILABLE.
        Assert.Equal("STARTER_UNAVAILABLE", error.Code);
    }

    [Fact]
    public async Task StarterWorldAndProjectLandOnDiskWithTheServedContent()
    {
        using var api = await SignInAsync("abc-def");
        var served = Path.Combine(StandIn.DataDirectory, "session", "starters", "101");
        var world = await api.DownloadMinecraftWorldAsync(101, CancellationToken.None);
        Assert.EndsWith(".mcworld", world);
        // The world keeps the .mcworld extension and hashes the same as the served file; the
        // project keeps its served file name and bytes.
        Assert.Equal(SHA256.HashData(File.ReadAllBytes(Path.Combine(served, "Labirynt.mcworld"))), SHA256.HashData(File.ReadAllBytes(world)));
        var project = await api.DownloadStarterProjectAsync(101, CancellationToken.None);
        Assert.Equal("Labirynt.zip", Path.GetFileName(project));
        Assert.Equal(File.ReadAllBytes(Path.Combine(served, "Labirynt.zip")), File.ReadAllBytes(project));
    }

    [Fact]
    public async Task GroupDriveGrantMapsToTheWebDavPathOnlyForTheGroupsOwnDrive()
    {
        using var api = await SignInAsync("abc-def");
        var access = await api.CreateGroupDriveAccessAsync(11, CancellationToken.None);
        // The grant maps to the Windows WebDAV UNC form, host@SSL@port with DavWWWRoot, and the
        // drive path adds dav\grupa-11 for group 11.
        Assert.Equal(@"\\dyski.school.example@SSL@8443\DavWWWRoot", access.ServicePath);
        Assert.Equal(@"\\dyski.school.example@SSL@8443\DavWWWRoot\dav\grupa-11", access.UncPath);
        Assert.NotEmpty(access.Password);
        // Group 12 is not assigned to this pupil, so the request is refused.
        var error = await Assert.ThrowsAsync<CandidateAuthException>(() => api.CreateGroupDriveAccessAsync(12, CancellationToken.None));
        Assert.Equal("GROUP_DRIVE_NOT_ASSIGNED", error.Code);
    }
}
