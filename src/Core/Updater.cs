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
