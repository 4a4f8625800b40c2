using System;
using System.IO;

static class Folders
{
    /// <summary>The checkout, found above the test output.</summary>
    public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);

    static string FindRoot(string dir)
    {
        return File.Exists(Path.Combine(dir, "Tools.slnx")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/')));
    }

    /// <summary>A new empty folder in the temp folder, with the subfolders given.</summary>
    public static string New(params string[] subfolders)
    {
        string dir = Path.Combine(Path.GetTempPath(), "tools-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(dir);
        foreach (string sub in subfolders)
            Directory.CreateDirectory(Path.Combine(dir, sub));
        return dir;
    }
}
