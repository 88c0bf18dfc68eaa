/*
 * Runs Updater against a local HTTP server that each test fills with canned responses. The
 * constructor picks a free port and starts the listener. ServeAsync answers requests in the
 * background from _files and logs each one in _requests, while Serve sets a response before a
 * call. Dispose closes the listener, which ends the serving loop. The tests cover version checks,
 * failure results, hash-checked downloads and the usage ping.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using FastFolder.Core;

namespace FastFolder.Tests;

/// Each test serves its own feed on 127.0.0.1 at a free port.
public sealed class UpdaterTests : IDisposable
{
    private readonly HttpListener _listener = new();
    /// <summary>
    /// Responses keyed by path without query. The test thread writes them and the serving loop
    /// reads them, hence a concurrent dictionary.
    /// </summary>
    private readonly ConcurrentDictionary<string, (int Status, byte[] Body)> _files = new();
    /// <summary>
    /// The path and query of every request, in arrival order.
    /// </summary>
    private readonly ConcurrentQueue<string> _requests = new();
    private readonly string _base;

    public UpdaterTests()
    {
        // Port 0 lets the system pick a free port. The probe is stopped so that HttpListener can
        // take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _base = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(_base);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // GetContextAsync throws once the listener is closed, and that is how the loop stops.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            // Logged before the response is written, so by the time the client has its reply the
            // request is already in the queue.
            _requests.Enqueue(context.Request.Url!.PathAndQuery);
            // Looked up by AbsolutePath, so "/ping?v=1.0.0" finds "/ping". Unknown paths get 404
            // and an empty body.
            var (status, body) = _files.GetValueOrDefault(context.Request.Url.AbsolutePath, (404, Array.Empty<byte>()));
            context.Response.StatusCode = status;
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    /// <summary>
    /// Replaces any earlier response for the same path, as the error test does between its two
    /// calls.
    /// </summary>
    private void Serve(string path, string body, int status = 200) => _files[path] = (status, Encoding.UTF8.GetBytes(body));

    private Settings Feed(bool usageReporting = true) =>
        new() { UpdateFeedUrl = _base + "latest.json", UsageReporting = usageReporting };

    public void Dispose() => _listener.Close();

    [Fact]
    public async Task A_newer_version_is_available_and_the_same_one_is_not()
    {
        Serve("/latest.json", """{"version":"1.2.0","notes":"Faster."}""");
        var settings = Feed();

        var newer = await Updater.CheckAsync(settings, new Version(1, 0, 0), CancellationToken.None);
        // The feed serves 1.2.0, which is newer than 1.0.0 but not available to a caller already
        // on 1.2.0.
        var same = await Updater.CheckAsync(settings, new Version(1, 2, 0), CancellationToken.None);

        Assert.True(newer.Available);
        Assert.Equal((new Version(1, 2, 0), "Faster.", null), (newer.Latest, newer.Manifest!.Notes, newer.Error));
        Assert.False(same.Available);
        // A check records its time in the settings object it was given.
        Assert.True(DateTime.UtcNow - settings.LastUpdateCheckUtc < TimeSpan.FromMinutes(1));
    }

    [Fact]
    public async Task Bad_json_and_an_error_status_give_an_error_not_a_throw()
    {
        Serve("/latest.json", "{ not json");
        var bad = await Updater.CheckAsync(Feed(), new Version(1, 0, 0), CancellationToken.None);
        Serve("/latest.json", "", status: 404);
        var missing = await Updater.CheckAsync(Feed(), new Version(1, 0, 0), CancellationToken.None);

        foreach (var result in new[] { bad, missing })
        {
            Assert.NotNull(result.Error);
            Assert.False(result.Available);
        }
    }

    [Fact]
    public async Task A_download_is_kept_only_when_its_hash_matches()
    {
        using var t = new TempTree();
        Serve("/setup.exe", "setup bytes");
        // Lowercase hex SHA-256 of the exact bytes served.
        var hash = Convert.ToHexString(SHA256.HashData("setup bytes"u8)).ToLowerInvariant();
        var manifest = new UpdateManifest { Version = "1.2.0", SetupUrl = _base + "setup.exe", SetupSha256 = hash };

        var path = await Updater.DownloadAsync(manifest, t.Root, CancellationToken.None);
        Assert.Equal("setup bytes", File.ReadAllText(path));

        File.Delete(path);
        // A hash that does not match the served bytes.
        manifest.SetupSha256 = new string('0', 64);
        await Assert.ThrowsAsync<InvalidDataException>(() => Updater.DownloadAsync(manifest, t.Root, CancellationToken.None));
        // The first file was deleted above, so an empty folder shows that the rejected download
        // was not left on disk.
        Assert.Empty(Directory.EnumerateFiles(t.Root));
    }

    [Fact]
    public async Task The_usage_report_is_sent_only_when_allowed()
    {
        Serve("/latest.json", $$"""{"version":"1.0.0","pingUrl":"{{_base}}ping"}""");
        Serve("/ping", "");

        await Updater.CheckAsync(Feed(usageReporting: false), new Version(1, 0, 0), CancellationToken.None);
        // With reporting off, the feed still names a ping URL, but that URL is never requested.
        Assert.DoesNotContain(_requests, r => r.StartsWith("/ping"));

        await Updater.CheckAsync(Feed(), new Version(1, 0, 0), CancellationToken.None);
        // The ping carries the version as a query, v=1.0.0.
        Assert.Contains("/ping?v=1.0.0", _requests);
    }
}
