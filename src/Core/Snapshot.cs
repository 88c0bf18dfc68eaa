using System.Buffers;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FastFolder.Core;

/// A measurement that was kept. The live tree is a web of references and can
/// only stand behind one window; this is what lets a scan outlive that window:
/// saved, opened later, measured again next week, or put next to the last one
/// to see where the disk went.
public sealed class Snapshot
{
    public const string Extension = ".ffscan";

    /// <summary>
    /// Load and ReadInfo reject anything but 1. A new format needs a new number and a reader for
    /// both.
    /// </summary>
    public int Schema { get; set; } = 1;
    public string Machine { get; set; } = "";
    public string RootPath { get; set; } = "";
    public DateTime TakenAt { get; set; }

    public long TotalSize { get; set; }
    public long TotalFiles { get; set; }
    public long TotalFolders { get; set; }

    /// Relative path ("" for the root itself) -> what that folder's own subtree
    /// held. Reparse points are not followed.
    public Dictionary<string, FolderTotals> Folders { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public static Snapshot From(ScanResult result)
    {
        Snapshot s = new()
        {
            Machine = Environment.MachineName,
            RootPath = result.RootPath,
            TakenAt = result.CompletedAt,
            TotalSize = result.Root.TotalSize,
            TotalFiles = result.Root.TotalFiles,
            TotalFolders = result.Root.TotalFolders,
        };

        // The root is stored under the empty key, which Compare treats as having no parent.
        Flatten(result.Root, "", s.Folders);
        return s;
    }

    private static void Flatten(FolderNode node, string relative,
        Dictionary<string, FolderTotals> into)
    {
        into[relative] = new FolderTotals { Size = node.TotalSize, Files = node.TotalFiles };

        foreach (FolderNode child in node.Children)
        {
            if (child.IsReparse) continue;
            // Keys are joined with a single backslash, and Compare's ParentOf splits on the last
            // one. Changing the separator breaks parent lookups in saved and new files alike.
            Flatten(child, relative.Length == 0 ? child.Name : relative + "\\" + child.Name, into);
        }
    }

    public sealed class FolderTotals
    {
        /// <summary>
        /// One-letter names keep the per-folder entries small, since Folders is most of the file.
        /// </summary>
        [JsonPropertyName("s")] public long Size { get; set; }
        [JsonPropertyName("f")] public long Files { get; set; }
    }

    /// Written to a temporary file first and moved into place — a
    /// half-written copy of somebody's measurement is worse than none at all.
    public void Save(string path)
    {
        // If the write fails, the partial file goes and the original error is rethrown. An
        // existing file at path is left as it was.
        string tmp = path + ".partial";
        try
        {
            using (FileStream fs = File.Create(tmp))
            using (GZipStream gz = new(fs, CompressionLevel.Optimal))
                JsonSerializer.Serialize(gz, this, Json);
            // The move comes after both streams are disposed, so the gzip trailer is on disk
            // before the file takes the real name.
            File.Move(tmp, path, overwrite: true);
        }
        catch
        {
            try { File.Delete(tmp); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Zero values are not written: a folder with no files has no "f" and reads back as 0. Schema
    /// stays in the file because its value is 1, not 0.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault,
    };

    public static Snapshot Load(string path)
    {
        Snapshot? s;
        try
        {
            using FileStream fs = File.OpenRead(path);
            using GZipStream gz = new(fs, CompressionMode.Decompress);
            // I/O errors propagate unchanged. Only bad gzip or bad JSON becomes NotAMeasurement.
            s = JsonSerializer.Deserialize<Snapshot>(gz, Json);
        }
        catch (Exception ex) when (ex is JsonException or InvalidDataException)
        {
            throw NotAMeasurement();
        }

        // A JSON literal null deserializes to null and counts as not a measurement too.
        if (s is null || s.Schema != 1) throw NotAMeasurement();

        // The key comparer is what every lookup in CompareReport goes through,
        // and a Dictionary's comparer cannot be turned on after the fact.
        s.Folders = new(s.Folders, StringComparer.OrdinalIgnoreCase);
        return s;
    }

    /// The numbers a measurement list shows, without reading everything else.
    /// Stops as soon as it reaches the folder tree — that is usually most of
    /// the file, and nothing here looks at it.
    ///
    /// So this is not one Deserialize over the whole document: it reads only
    /// the start of the file and walks its properties one by one.
    public static SnapshotInfo ReadInfo(string path)
    {
        // Enough for everything the list shows: the scalars all come before
        // Folders.
        byte[] buf = new byte[64 * 1024];
        // A single Read can return fewer bytes than asked, so the loop fills the buffer until it
        // is full or the stream ends.
        int read = 0;
        try
        {
            using FileStream fs = File.OpenRead(path);
            using GZipStream gz = new(fs, CompressionMode.Decompress);
            while (read < buf.Length)
            {
                int n = gz.Read(buf, read, buf.Length - read);
                if (n == 0) break;
                read += n;
            }
        }
        catch (InvalidDataException) { throw NotAMeasurement(); }

        SnapshotInfo info = new() { FilePath = path, FileSize = new FileInfo(path).Length };

        // When the buffer filled, it is not treated as the end of input, so a token cut at 64 KB
        // stops the reader instead of raising an error.
        var reader = new Utf8JsonReader(buf.AsSpan(0, read), isFinalBlock: read < buf.Length, default);

        int schema = 0;
        try
        {
            if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
                throw NotAMeasurement();

            while (reader.Read())
            {
                // Only top-level properties count, so names inside nested values are ignored.
                if (reader.TokenType != JsonTokenType.PropertyName || reader.CurrentDepth != 1)
                    continue;

                string name = reader.GetString() ?? "";
                // Folders is where the header ends. Nothing after it is read.
                if (name == nameof(Folders))
                    break;
                if (!reader.Read())
                    break;

                switch (name)
                {
                    case nameof(Schema):     schema = reader.GetInt32(); break;
                    case nameof(Machine):    info.Machine = reader.GetString() ?? ""; break;
                    case nameof(RootPath):   info.RootPath = reader.GetString() ?? ""; break;
                    case nameof(TakenAt):    info.TakenAt = reader.GetDateTime(); break;
                    case nameof(TotalSize):  info.TotalSize = reader.GetInt64(); break;
                    case nameof(TotalFiles): info.TotalFiles = reader.GetInt64(); break;
                    case nameof(TotalFolders): info.TotalFolders = reader.GetInt64(); break;
                    default:
                        // TrySkip fails when the value runs past the buffer, and whatever was read
                        // so far is validated as it stands.
                        if (!reader.TrySkip()) return Checked(info, schema);
                        break;
                }
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            throw NotAMeasurement();
        }

        return Checked(info, schema);
    }

    private static SnapshotInfo Checked(SnapshotInfo info, int schema)
    {
        // An empty RootPath means the header was never reached, so this is rejected even when the
        // schema matched.
        if (schema != 1 || info.RootPath.Length == 0)
            throw NotAMeasurement();
        return info;
    }

    private static InvalidDataException NotAMeasurement() =>
        new("This is not a FastFolder measurement file.");

    /// "DESKTOP-AB12-C_-20260814-0915.ffscan" — enough to tell machines, disks
    /// and days apart in a folder of them.
    public string SuggestedFileName() => SuggestedFileName(Machine, RootPath, TakenAt);

    /// For asking BEFORE the measurement exists, so it takes what it would
    /// otherwise read from the snapshot.
    public static string SuggestedFileName(string machine, string rootPath, DateTime takenAt)
    {
        // "D:\Data\Old" becomes "D_-Data-Old", and "C:\" becomes "C_".
        string root = rootPath.TrimEnd('\\').Replace(':', '_').Replace('\\', '-').Replace('/', '-');
        // Only the first 40 characters of the path part are kept, so deep roots still give short
        // names.
        if (root.Length > 40) root = root[..40];
        return $"{machine}-{root}-{takenAt:yyyyMMdd-HHmm}{Extension}";
    }

    /// One place for saved measurements, so the callers do not have to
    /// remember a path of their own.
    public static string DefaultFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "FastFolder Measurements");
}

/// Just the header of a .ffscan, for listing them without deserializing folders
/// nobody is looking at.
public sealed class SnapshotInfo
{
    public required string FilePath { get; init; }
    public string Machine { get; set; } = "";
    public string RootPath { get; set; } = "";
    public DateTime TakenAt { get; set; }
    public long TotalSize { get; set; }
    public long TotalFiles { get; set; }
    public long TotalFolders { get; set; }
    public long FileSize { get; init; }

    /// <summary>
    /// The match ignores case, as Windows machine names do.
    /// </summary>
    public bool FromThisPc => Machine.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase);
}
