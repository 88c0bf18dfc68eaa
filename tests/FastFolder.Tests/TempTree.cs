namespace FastFolder.Tests;

/// A folder of files made for one test in the temp folder, or in the given folder, deleted afterwards.
public sealed class TempTree(string? parent = null) : IDisposable
{
    public string Root { get; } = parent is null
        ? Directory.CreateTempSubdirectory("fastfolder-").FullName
        : Directory.CreateDirectory(System.IO.Path.Combine(parent, "fastfolder-" + Guid.NewGuid().ToString("N"))).FullName;

    public string Path(string relative) => System.IO.Path.Combine(Root, relative);

    /// Writes size bytes of the given byte (or of a seeded random stream) and dates the file.
    public string File(string relative, int size, DateTime? modified = null, int seed = 0, byte fill = 1)
    {
        var path = Path(relative);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        var bytes = new byte[size];
        if (seed != 0) new Random(seed).NextBytes(bytes);
        else Array.Fill(bytes, fill);
        System.IO.File.WriteAllBytes(path, bytes);
        if (modified is { } m) System.IO.File.SetLastWriteTime(path, m);
        return path;
    }

    public string Dir(string relative) => Directory.CreateDirectory(Path(relative)).FullName;

    public string Link(string relative, string target)
    {
        var path = Path(relative);
        if (Directory.Exists(target)) Directory.CreateSymbolicLink(path, target);
        else System.IO.File.CreateSymbolicLink(path, target);
        return path;
    }

    public void Dispose()
    {
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}
