using System.IO;

/// <summary>
/// File system helpers.
/// </summary>
internal static class FileHelper
{
    /// <summary>
    /// The full, normalized form of the path.
    /// </summary>
    public static string faf(string path) => Path.GetFullPath(path);

    public static FileStream fan(string path, FileMode mode, FileAccess access, FileShare share) => new FileStream(path, mode, access, share);

    /// <summary>
    /// Creates the file, replacing one that exists.
    /// </summary>
    public static FileStream CreateFile(string path) => new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
}
