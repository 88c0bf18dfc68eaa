using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FastFolder.Core;

/// The shape of the update feed's latest.json.
public sealed class UpdateManifest
{
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("released")] public string? Released { get; set; }
    [JsonPropertyName("notes")] public string? Notes { get; set; }
    [JsonPropertyName("setupUrl")] public string? SetupUrl { get; set; }
    [JsonPropertyName("setupSha256")] public string? SetupSha256 { get; set; }
    [JsonPropertyName("exeUrl")] public string? ExeUrl { get; set; }
    [JsonPropertyName("exeSha256")] public string? ExeSha256 { get; set; }
    /// <summary>
    /// Optional fields are nullable, so a feed may leave any of them out. Only Version defaults to
    /// empty.
    /// </summary>
    [JsonPropertyName("pingUrl")] public string? PingUrl { get; set; }
}

public sealed class UpdateCheckResult
{
    public bool Available { get; init; }
    /// <summary>
    /// Null when there is no usable version to compare against.
    /// </summary>
    public Version? Latest { get; init; }
    public UpdateManifest? Manifest { get; init; }
    /// <summary>
    /// Set when the check failed. Available should then be read as false.
    /// </summary>
    public string? Error { get; init; }
}

/// <summary>
/// Checks the feed for a newer version, downloads and verifies its setup, and sends the usage
/// report that the feed asks for when the user allows it.
/// </summary>
public static class Updater
{
    private static readonly HttpClient Http = new();

    /// <summary>
    /// Never throws: a failure of any kind comes back as Error. SkippedVersion is not applied here,
    /// since a check the user asked for shows a skipped version too.
    /// </summary>
    public static async Task<UpdateCheckResult> CheckAsync(Settings settings, Version current, CancellationToken ct)
    {
        settings.LastUpdateCheckUtc = DateTime.UtcNow;
        UpdateManifest manifest;
        try
        {
            using var response = await Http.GetAsync(settings.EffectiveUpdateFeedUrl, ct);
            response.EnsureSuccessStatusCode();
            manifest = JsonSerializer.Deserialize<UpdateManifest>(await response.Content.ReadAsStringAsync(ct))
                ?? throw new JsonException("The update feed is empty.");
        }
        catch (Exception ex)
        {
            return new UpdateCheckResult { Error = ex.Message };
        }

        // The report holds the running version and nothing else.
        if (settings.UsageReporting && !UsageReporting.BlockedByPolicy && !string.IsNullOrWhiteSpace(manifest.PingUrl))
        {
            try { using var _ = await Http.GetAsync($"{manifest.PingUrl}?v={current}", ct); }
            catch { }
        }

        var latest = Version.TryParse(manifest.Version, out var v) ? v : null;
        return new UpdateCheckResult { Available = latest > current, Latest = latest, Manifest = manifest };
    }

    /// <summary>
    /// Downloads the setup, or the program where the feed names no setup, into folder and returns
    /// its path. A file whose SHA-256 differs from the feed's is deleted and the call fails.
    /// </summary>
    public static async Task<string> DownloadAsync(UpdateManifest manifest, string folder, CancellationToken ct)
    {
        var (url, sha256) = string.IsNullOrWhiteSpace(manifest.SetupUrl)
            ? (manifest.ExeUrl, manifest.ExeSha256)
            : (manifest.SetupUrl, manifest.SetupSha256);
        if (string.IsNullOrWhiteSpace(url))
            throw new InvalidOperationException("The update feed names no file to download.");

        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, Path.GetFileName(new Uri(url).LocalPath));
        string actual;
        try
        {
            using (var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                response.EnsureSuccessStatusCode();
                await using var file = File.Create(path);
                await response.Content.CopyToAsync(file, ct);
            }
            await using var read = File.OpenRead(path);
            actual = Convert.ToHexString(await SHA256.HashDataAsync(read, ct));
        }
        catch
        {
            File.Delete(path);
            throw;
        }

        if (!string.Equals(actual, sha256?.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(path);
            throw new InvalidDataException("The download does not match the update feed's checksum, so it was deleted.");
        }
        return path;
    }
}

/// Whether usage reports may be sent at all on this machine.
public static class UsageReporting
{
    /// <summary>
    /// True when machine policy turns usage reports off: the DWORD DisableUsageReporting = 1 under
    /// HKLM\SOFTWARE\Policies\FastFolder. There is no such policy outside Windows.
    /// </summary>
    public static bool BlockedByPolicy
    {
        get
        {
            if (!OperatingSystem.IsWindows()) return false;
            try
            {
                return Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\FastFolder",
                    "DisableUsageReporting", null) is int value && value == 1;
            }
            catch { return false; }
        }
    }
}
