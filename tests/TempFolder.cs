namespace FSFreeSize.Tests;

/// <summary>
/// A temporary folder of a test's own, deleted with everything in it on Dispose.
/// </summary>
public sealed class TempFolder : IDisposable
{
    public TempFolder()
    {
        Directory.CreateDirectory(Path);
    }

    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "FSFreeSize.Tests." + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Writes a file of the given length under the folder, creating its folders, and returns its
    /// full path.
    /// </summary>
    public string WriteFile(string relativePath, int length, DateTime lastWriteTime)
    {
        string path = System.IO.Path.Combine(Path, relativePath);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[length]);
        File.SetLastWriteTime(path, lastWriteTime);
        return path;
    }

    public void Dispose()
    {
        Directory.Delete(Path, recursive: true);
    }
}
