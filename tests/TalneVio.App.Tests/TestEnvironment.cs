using System.Runtime.CompilerServices;

// The launcher keeps its paths and origins in process-wide state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalneVio.App.Tests;

internal static class TestEnvironment
{
    /// <summary>A private home for the run, set before the launcher first reads its paths.</summary>
    [ModuleInitializer]
    internal static void Initialize()
    {
        var home = Directory.CreateTempSubdirectory("teldaro-tests-").FullName;
        Environment.SetEnvironmentVariable("HOME", home);
        // .NET reports a special folder only once it exists.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(home, ".local", "share")).FullName);
    }
}
