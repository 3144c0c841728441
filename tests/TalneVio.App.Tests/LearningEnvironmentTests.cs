/*
 * Exercises the learning environment pieces one at a time. A full install run from the shipped
 * manifest must report exactly one successful VS Code result and end ready. The other tests cover
 * the extension registry lookup, a copy that only fills in absent files, and the check that
 * decides whether a venv folder may be deleted.
 */
using TalneVio.App.Core;

namespace TalneVio.App.Tests;

public sealed class LearningEnvironmentTests
{
    [Fact]
    public async Task ShippedManifestInstallsFromTheAssetHostUntilReady()
    {
        // A Windows profile always has this folder; on Linux .NET reports a missing one as "".
        Directory.CreateDirectory(Path.Combine(Environment.GetEnvironmentVariable("HOME")!, "Documents"));
        _ = StandIn.Origin;
        using var environment = new LearningEnvironmentService();
        var records = new List<(string, string, string?)>();

        // The third argument receives every component result as (component, result, code); the
        // assertion below requires exactly one, for vscode, with no code.
        await environment.EnsureInstalledAsync(_ => { }, CancellationToken.None, (component, result, code) =>
        {
            records.Add((component, result, code));
            return Task.CompletedTask;
        });

        Assert.Equal([("vscode", "success", (string?)null)], records);
        Assert.True(environment.IsReady());
    }

    [Fact]
    public void ExtensionRegistryNeedsTheExactVersionAndItsFolder()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        // With no extensions.json yet, nothing is found.
        Assert.False(VsCodeExtensionRegistry.Contains(root, "ms-python.python", "2025.16.0"));
        File.WriteAllText(Path.Combine(root, "extensions.json"),
            """[{"identifier":{"id":"ms-python.python"},"version":"2025.16.0","relativeLocation":"ms-python.python-2025.16.0"}]""");
        // The entry alone is not enough while its relativeLocation folder is absent.
        Assert.False(VsCodeExtensionRegistry.Contains(root, "ms-python.python", "2025.16.0"));
        Directory.CreateDirectory(Path.Combine(root, "ms-python.python-2025.16.0"));

        // The id matches regardless of case, but the version must match exactly, and other ids are
        // not found.
        Assert.True(VsCodeExtensionRegistry.Contains(root, "MS-Python.Python", "2025.16.0"));
        Assert.False(VsCodeExtensionRegistry.Contains(root, "ms-python.python", "2025.14.0"));
        Assert.False(VsCodeExtensionRegistry.Contains(root, "ms-python.debugpy", "2025.16.0"));
        File.WriteAllText(Path.Combine(root, "extensions.json"), "[{");
        // A truncated JSON file reads as not found rather than throwing.
        Assert.False(VsCodeExtensionRegistry.Contains(root, "ms-python.python", "2025.16.0"));
    }

    [Fact]
    public void TreeRepairAddsMissingFilesAndKeepsExistingOnes()
    {
        var source = Directory.CreateTempSubdirectory().FullName;
        var destination = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(source, "bin"));
        File.WriteAllText(Path.Combine(source, "Code.exe"), "new");
        File.WriteAllText(Path.Combine(source, "bin", "code.cmd"), "new");
        File.WriteAllText(Path.Combine(destination, "Code.exe"), "in use");

        // Only files absent from the destination are copied, subfolders included: Code.exe keeps
        // its contents, bin/code.cmd is added, and the destination ends with two files.
        ManagedTreeRepair.CopyMissingFiles(source, destination);

        Assert.Equal("in use", File.ReadAllText(Path.Combine(destination, "Code.exe")));
        Assert.Equal("new", File.ReadAllText(Path.Combine(destination, "bin", "code.cmd")));
        Assert.Equal(2, Directory.GetFiles(destination, "*", SearchOption.AllDirectories).Length);
    }

    [Fact]
    public void OnlyAnEmptyOrInterruptedVenvIsRemovable()
    {
        var venv = Directory.CreateTempSubdirectory().FullName;
        Assert.True(RecoverableVenvStub.IsSafeToRemove(venv));
        foreach (var file in new[] { "pyvenv.cfg", "Scripts/python.exe", "Lib/site-packages/pip/__init__.py",
            "Lib/site-packages/pip-25.2.dist-info/RECORD" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(venv, file))!);
            File.WriteAllText(Path.Combine(venv, file), "");
        }
        // With only pyvenv.cfg, the interpreter, and pip with its dist-info, the folder still
        // counts as removable.
        Assert.True(RecoverableVenvStub.IsSafeToRemove(venv));

        // Each pupil file is added on its own and deleted after its check, so every assertion sees
        // exactly one extra file.
        foreach (var pupilFile in new[] { "notatki.txt", "Lib/site-packages/requests/__init__.py", "Scripts/flask.exe" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(venv, pupilFile))!);
            File.WriteAllText(Path.Combine(venv, pupilFile), "");
            Assert.False(RecoverableVenvStub.IsSafeToRemove(venv));
            File.Delete(Path.Combine(venv, pupilFile));
        }
    }
}
