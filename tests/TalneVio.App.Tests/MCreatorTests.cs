/*
 * Tests the MCreator pieces in isolation: who may use it and which release is recommended, and
 * downloading and unpacking the shipped archives. It also covers the refusal of a download or
 * extract that breaks its rules, and swapping the user data folder with rollback. The download
 * test reads url, size, sha256 and expandedSize for each archive from the embedded manifest.
 */
using System.IO.Compression;
using System.Text.Json;
using TalneVio.App.Core;

namespace TalneVio.App.Tests;

public sealed class MCreatorTests
{
    [Fact]
    public void PolicyAllowsPupilAccountsOnSchoolComputersAndOnlyThePackagedRelease()
    {
        // With the first argument true, Trener is the only group shown that is refused; with
        // false, even Trener passes.
        Assert.True(MCreatorPolicy.CanUse(false, "Trener"));
        Assert.True(MCreatorPolicy.CanUse(true, "7b"));
        Assert.True(MCreatorPolicy.CanUse(true, "uczen"));
        Assert.True(MCreatorPolicy.CanUse(true, "Student"));
        Assert.False(MCreatorPolicy.CanUse(true, "Trener"));
        // Only the bare release string counts, not the same string with a suffix.
        Assert.True(MCreatorPolicy.IsRecommendedVersion("2025.3.45720"));
        Assert.False(MCreatorPolicy.IsRecommendedVersion("2025.3.45720 (EAP/snapshot)"));
    }

    [Fact]
    public async Task ShippedManifestIsAcceptedAndItsArchivesDownloadAndUnpackWithinTheirCaps()
    {
        using (new MCreatorService()) { }
        _ = StandIn.Origin;
        using var manifest = JsonDocument.Parse(typeof(MCreatorService).Assembly.GetManifestResourceStream("TalneVio.App.mcreator-assets.json")!);
        var work = Directory.CreateTempSubdirectory("mcreator-").FullName;
        using var http = new HttpClient();
        foreach (var name in new[] { "program", "cache" })
        {
            var asset = manifest.RootElement.GetProperty(name);
            var download = new MCreatorAsset(asset.GetProperty("url").GetString()!, asset.GetProperty("size").GetInt64(), asset.GetProperty("sha256").GetString()!);
            var progress = new List<double>();
            // The last report must be 1, meaning the download completed.
            var zip = await MCreatorAssets.DownloadAsync(http, download, Path.Combine(work, "downloads"), new SyncProgress(progress), CancellationToken.None);
            Assert.Equal(1, progress[^1]);
            // expandedSize is passed as the cap on unpacked bytes.
            await MCreatorAssets.ExtractAsync(zip, Path.Combine(work, name), asset.GetProperty("expandedSize").GetInt64(), CancellationToken.None);
        }
        Assert.Single(Directory.GetFiles(Path.Combine(work, "program"), "mcreator.exe", SearchOption.AllDirectories));
        Assert.True(Directory.Exists(Path.Combine(work, "cache", "gradle")));
    }

    [Fact]
    public async Task DownloadRefusesAWrongHashAndPlainHttp()
    {
        var url = new Uri(StandIn.Origin, "mcreator/mcreator-2025.3.45720-gradle-cache.zip").AbsoluteUri;
        var served = Path.Combine(StandIn.DataDirectory, "mcreator", "mcreator-2025.3.45720-gradle-cache.zip");
        var size = new FileInfo(served).Length;
        var downloads = Directory.CreateTempSubdirectory("mcreator-").FullName;
        using var http = new HttpClient();
        // The https host replaces only the origin and keeps the path; 64 'a' characters form a
        // well-formed hex SHA-256 that does not match the served file.
        var wrongHash = new MCreatorAsset("https://assets.school.example" + new Uri(url).AbsolutePath, size, new string('a', 64));
        await Assert.ThrowsAsync<InvalidOperationException>(() => MCreatorAssets.DownloadAsync(http, wrongHash, downloads, new Progress<double>(), CancellationToken.None));
        // With the right hash only the plain-http address is what is refused.
        var rightHash = await FileDigest.HashAsync(served, CancellationToken.None);
        await Assert.ThrowsAsync<InvalidOperationException>(() => MCreatorAssets.DownloadAsync(http, wrongHash with { Url = url, Sha256 = rightHash }, downloads, new Progress<double>(), CancellationToken.None));
        // Neither refused download leaves a file in the downloads folder.
        Assert.Empty(Directory.GetFiles(downloads));
    }

    [Fact]
    public async Task ExtractRefusesZipSlipAndArchivesPastTheirCap()
    {
        var work = Directory.CreateTempSubdirectory("mcreator-").FullName;
        // The entry name climbs one level out of any target folder.
        var slip = Zip(Path.Combine(work, "slip.zip"), "../outside.txt", 10);
        var large = Zip(Path.Combine(work, "large.zip"), "big.bin", 100);
        var target = Path.Combine(work, "target");
        await Assert.ThrowsAsync<InvalidOperationException>(() => MCreatorAssets.ExtractAsync(slip, target, 1000, CancellationToken.None));
        // The refusal comes before the escaping entry is written.
        Assert.False(File.Exists(Path.Combine(work, "outside.txt")));
        // A 100-byte entry exceeds a cap of 99 by one byte and is refused; a cap of 0 refuses it
        // as well.
        await Assert.ThrowsAsync<InvalidOperationException>(() => MCreatorAssets.ExtractAsync(large, target, 99, CancellationToken.None));
        await Assert.ThrowsAsync<InvalidOperationException>(() => MCreatorAssets.ExtractAsync(large, target, 0, CancellationToken.None));
    }

    [Fact]
    public async Task UserDataChangeCommitKeepsTheNewCacheAndRollbackRestoresTheOld()
    {
        var profile = Directory.CreateTempSubdirectory("mcreator-profile-").FullName;
        var data = Path.Combine(profile, ".mcreator");
        // CreateDirectory returns stage/gradle/caches, so source is stage/gradle, with
        // caches/new.txt inside.
        var source = Directory.CreateDirectory(Path.Combine(profile, "stage", "gradle", "caches")).Parent!.FullName;
        File.WriteAllText(Path.Combine(source, "caches", "new.txt"), "new");
        Directory.CreateDirectory(Path.Combine(data, "gradle"));
        File.WriteAllText(Path.Combine(data, "gradle", "old.txt"), "old");
        File.WriteAllText(Path.Combine(data, "preferences"), "old");

        // Disposing without Commit rolls back: inside the using the new cache is in place, and
        // afterwards the old gradle folder and preferences are back.
        using (await MCreatorUserDataChange.BeginAsync(profile, data, source, "{}"u8.ToArray(), CancellationToken.None))
        {
            Assert.True(File.Exists(Path.Combine(data, "gradle", "caches", "new.txt")));
        }
        Assert.Equal(["old.txt"], Directory.GetFiles(Path.Combine(data, "gradle")).Select(Path.GetFileName));
        Assert.Equal("old", File.ReadAllText(Path.Combine(data, "preferences")));

        // After Commit, disposing keeps the new cache and the preferences bytes passed in, {}.
        using (var change = await MCreatorUserDataChange.BeginAsync(profile, data, source, "{}"u8.ToArray(), CancellationToken.None))
        {
            change.Commit();
        }
        Assert.False(File.Exists(Path.Combine(data, "gradle", "old.txt")));
        Assert.True(File.Exists(Path.Combine(data, "gradle", "caches", "new.txt")));
        Assert.Equal("{}", File.ReadAllText(Path.Combine(data, "preferences")));
        // No temporary entries are left in the profile or the data folder after the swap.
        Assert.Equal([".mcreator", "stage"], Directory.GetFileSystemEntries(profile).Select(Path.GetFileName).Order());
        Assert.Equal(["gradle", "preferences"], Directory.GetFileSystemEntries(data).Select(Path.GetFileName).Order());
    }

    private static string Zip(string path, string entryName, int length)
    {
        // The archive is finished when the usings dispose it on return, so the caller gets a
        // complete zip holding one entry of length zero bytes.
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        using var stream = archive.CreateEntry(entryName).Open();
        stream.Write(new byte[length]);
        return path;
    }

    /// <summary>Records reports as they happen; Progress&lt;T&gt; would post them later.</summary>
    private sealed class SyncProgress(List<double> reports) : IProgress<double>
    {
        public void Report(double value) => reports.Add(value);
    }
}
