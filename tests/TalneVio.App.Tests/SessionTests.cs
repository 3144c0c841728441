namespace TalneVio.App.Tests;

/// <summary>Sign-in and the session, through CandidateAuthApi against the stand-in.</summary>
public sealed class SessionTests
{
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

        using var restarted = new CandidateAuthApi();
        Assert.True(restarted.HasSession);
        Assert.False(restarted.IsProfileFresh);
        var restored = await restarted.RestoreAsync(CancellationToken.None);
        Assert.Equal("Labirynt", restored!.NextLesson!.LessonName);
        Assert.True(restarted.IsProfileFresh);
        Assert.False(restarted.LastRestoreUnavailable);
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
        using var other = new CandidateAuthApi();
        var generation = api.SessionGeneration;
        await api.LogoutAsync(CancellationToken.None);
        Assert.False(api.HasSession);
        Assert.NotEqual(generation, api.SessionGeneration);
        using (var restarted = new CandidateAuthApi()) Assert.False(restarted.HasSession);

        // The other instance still holds the token the service has just ended.
        Assert.Null(await other.RestoreAsync(CancellationToken.None));
        Assert.False(other.HasSession);
        Assert.Null(other.CurrentProfile);
        Assert.False(other.LastSchoolSessionEnded);
    }

    [Fact]
    public async Task RestoreWithTheServiceStoppedGivesTheCachedProfileAsUnavailable()
    {
        var shared = StandIn.Origin;
        var service = StandIn.StartSeparate(StandIn.DataDirectory);
        Environment.SetEnvironmentVariable("TALNEVIO_SERVICE_ORIGIN", service.Urls.First());
        try
        {
            using var api = new CandidateAuthApi();
            await api.LoginAsync("tre-ner", CancellationToken.None);
            await service.StopAsync();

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
}
