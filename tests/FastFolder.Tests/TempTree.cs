namespace FastFolder.Tests;

/// A folder of files made for one test in the temp folder, deleted afterwards.
public sealed class TempTree : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("fastfolder-").FullName;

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
