using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FastFolder.Core;

/// <summary>
/// Saved as JSON to FilePath; enums are written by name, not number.
/// </summary>
public sealed class Settings
{
    public AppTheme Theme { get; set; }

    /// Falls back to the built-in feed when no feed has been set.
    [JsonIgnore]
    public string EffectiveUpdateFeedUrl =>
        string.IsNullOrWhiteSpace(UpdateFeedUrl)
            ? "https://updates.example/latest.json"
            : UpdateFeedUrl;

    public string UpdateFeedUrl { get; set; } = "";
    public bool CheckForUpdatesOnStart { get; set; } = true;
    public DateTime LastUpdateCheckUtc { get; set; }
    public bool UsageReporting { get; set; } = true;
    /// The version the user chose "skip this version" for.
    public string SkippedVersion { get; set; } = "";
    /// The version of the terms the user agreed to, so it is the version you
    /// agree to, not a flag.
    public int TermsAcceptedVersion { get; set; }
    public DateTime? TermsAcceptedAt { get; set; }

    public List<string> RecentMeasurements { get; set; } = new();

    /// Newest first, capped — a list that keeps every folder ever looked at
    /// helps nobody and only grows the settings file.
    public void RememberMeasurement(string path)
    {
        // The match ignores case, so the same folder typed differently never takes two slots
        // before it moves to the front.
        RecentMeasurements.RemoveAll(p => string.Equals(p, path,
            StringComparison.OrdinalIgnoreCase));
        RecentMeasurements.Insert(0, path);
        // Entries past the twelfth are dropped: the thirteenth distinct path pushes out the
        // oldest.
        if (RecentMeasurements.Count > 12)
            RecentMeasurements.RemoveRange(12, RecentMeasurements.Count - 12);
    }

    public static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FastFolder", "settings.json");

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public static Settings Load()
    {
        // Any failure here, whether unreadable, malformed JSON or a literal null, gives default
        // settings rather than stopping startup.
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath), Json) ?? new();
        }
        catch
        {
        }

        return new();
    }

    public void Save()
    {
        // Failures are swallowed, so a settings file that cannot be written only loses this
        // session's changes.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json));
        }
        catch
        {
        }
    }
}

/// The colour scheme; each value has a matching UI/Palette.<name>.xaml.
public enum AppTheme
{
    Dark,
    Light,
}
