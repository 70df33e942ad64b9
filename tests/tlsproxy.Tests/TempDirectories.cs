using System;
using System.IO;

/// <summary>
/// A fresh directory under the temp path for one test, deleted with all it holds afterwards.
/// </summary>
internal static class TempDirectories
{
    public static void InTempDir(Action<string> test)
    {
        string dir = Path.Combine(Path.GetTempPath(), "tlsproxy-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            test(dir);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
