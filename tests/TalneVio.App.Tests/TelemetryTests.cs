/*
 * Drives TelemetryClient and ManagedAssetService against the school services started by StandIn,
 * and checks what reaches them by reading telemetry-events.jsonl in StandIn's data folder. Each
 * client is pointed at a service by setting TALNEVIO_SERVICE_ORIGIN before the client is created.
 * The tests cover queuing events while the service is down and flushing them later, how recorded
 * versions are classified, reporting and deleting update result files, and refusing a downloaded
 * asset whose bytes do not match the service's hash.
 */
using System.Net;
using System.Text.Json;
using TalneVio.App.Core;

namespace TalneVio.App.Tests;

public sealed class TelemetryTests
{
    /// <summary>
    /// Keeps each ingested line that contains the id's text, so one event can be counted no matter
    /// what else the shared file holds.
    /// </summary>
    private static string[] Ingested(Guid id)
        => File.ReadAllLines(Path.Combine(StandIn.DataDirectory, "telemetry-events.jsonl")).Where(line => line.Contains(id.ToString())).ToArray();

    [Fact]
    public async Task EventsQueuedWhileTheServiceIsDownAreSentOnceByTheNextFlush()
    {
        // Reading Origin starts the shared service and keeps its origin so it can be restored
        // after the failing flush.
        var origin = StandIn.Origin.ToString();
        using var http = new HttpClient();
        // A second service is started and then stopped, which leaves an origin where nothing
        // listens.
        var down = StandIn.StartSeparate(StandIn.DataDirectory);
        var downOrigin = down.Urls.First();
        await down.StopAsync();
        await down.DisposeAsync();
        var first = TelemetryEvent.Create("launcher", "update_check", "failure", "NETWORK");
        var second = TelemetryEvent.Create("vscode", "component_launch", "success", durationMs: 12);
        // The variable is changed only around the failing flush, and finally restores it so later
        // steps and tests reach the live service.
        Environment.SetEnvironmentVariable("TALNEVIO_SERVICE_ORIGIN", downOrigin);
        try
        {
            var telemetry = new TelemetryClient(http);
            await telemetry.EnqueueAsync(first);
            await telemetry.EnqueueAsync(second);
            // With true, the flush reports the failed send as an HttpRequestException instead of
            // hiding it.
            await Assert.ThrowsAsync<HttpRequestException>(() => telemetry.FlushAsync(true));
        }
        finally { Environment.SetEnvironmentVariable("TALNEVIO_SERVICE_ORIGIN", origin); }

        // A new client stands for the next start: the queue survived in the state folder.
        await new TelemetryClient(http).FlushAsync(true);
        // A second flush from another new client, together with the Single checks below, shows the
        // events were not sent twice.
        await new TelemetryClient(http).FlushAsync(true);

        Assert.Equal("failure", JsonDocument.Parse(Assert.Single(Ingested(first.Id))).RootElement.GetProperty("result").GetString());
        Assert.Single(Ingested(second.Id));
    }

    [Fact]
    public void TheRecordedVersionDecidesInstallOrUpdate()
    {
        // No recorded version gives install with the new version, a different one gives update as
        // old->new, and an equal one gives null.
        Assert.Equal(("install", "1.2.0"), TelemetryClient.VersionChange(null, "1.2.0"));
        Assert.Equal(("update", "1.1.0->1.2.0"), TelemetryClient.VersionChange("1.1.0", "1.2.0"));
        Assert.Null(TelemetryClient.VersionChange("1.2.0", "1.2.0"));
    }

    [Fact]
    public async Task AnUpdateResultIsQueuedOnceAndItsFileRemoved()
    {
        // Reading Origin starts StandIn and sets the origin variable before the client is built.
        _ = StandIn.Origin;
        var attempt = Guid.NewGuid();
        // The attempt is written in N format, 32 hex digits without hyphens, and the name ends
        // with the result marker_seen.
        var path = Path.Combine(AppConfiguration.StateDirectory, $"update-result-{attempt:N}-marker_seen.json");
        await File.WriteAllTextAsync(path, "{}");
        using var http = new HttpClient();
        var telemetry = new TelemetryClient(http);

        await telemetry.EnqueueUpdateResultsAsync([new(path, attempt, "1.0.0", "1.1.0", 750, "marker_seen")]);
        await telemetry.FlushAsync(true);

        // A successful flush deletes the result file.
        Assert.False(File.Exists(path));
        var reported = File.ReadAllLines(Path.Combine(StandIn.DataDirectory, "telemetry-events.jsonl"))
            .Select(line => JsonDocument.Parse(line).RootElement)
            .Where(item => item.GetProperty("event").GetString() == "update_apply")
            .ToArray();
        var single = Assert.Single(reported);
        // The marker_seen result is reported as success, and the 750 passed in comes back as
        // durationMs.
        Assert.Equal("success", single.GetProperty("result").GetString());
        Assert.Equal(750, single.GetProperty("durationMs").GetInt64());
    }

    [Fact]
    public async Task AnAssetIsUsedOnlyWhileItMatchesTheServicesHash()
    {
        _ = StandIn.Origin;
        using var tampered = new HttpClient(new TamperingHandler { InnerHandler = new HttpClientHandler() });
        // The altered download is rejected with this code instead of returning a path.
        var error = await Assert.ThrowsAsync<CatalogException>(() => new ManagedAssetService(tampered).GetAsync(ManagedAssetKind.DefaultWorld, CancellationToken.None));
        Assert.Equal("MANAGED_ASSET_HASH_MISMATCH", error.Code);

        using var http = new HttpClient();
        var assets = new ManagedAssetService(http);
        var path = await assets.GetAsync(ManagedAssetKind.DefaultWorld, CancellationToken.None);
        var served = await File.ReadAllBytesAsync(Path.Combine(StandIn.DataDirectory, "assets", "default-world.mcworld"));
        Assert.Equal(served, await File.ReadAllBytesAsync(path));

        // A cached copy that no longer verifies is downloaded again.
        await File.WriteAllTextAsync(path, "changed");
        // The cached file no longer verifies, so it is fetched again into the same path.
        Assert.Equal(path, await assets.GetAsync(ManagedAssetKind.DefaultWorld, CancellationToken.None));
        Assert.Equal(served, await File.ReadAllBytesAsync(path));
    }

    /// <summary>Flips one byte of every downloaded file, as a broken transfer would.</summary>
    private sealed class TamperingHandler : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var response = await base.SendAsync(request, cancellationToken);
            // Only requests whose path ends in /content are altered; all other responses pass
            // through unchanged.
            if (!request.RequestUri!.AbsolutePath.EndsWith("/content", StringComparison.Ordinal)) return response;
            var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken);
            // XOR with 0xFF inverts all eight bits of the last byte, so the hash of the body
            // cannot match.
            bytes[^1] ^= 0xFF;
            // The new response is always 200 and carries only the altered body.
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) };
        }
    }
}
