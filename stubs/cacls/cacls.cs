// Stand-in for Windows' %windir%\system32\cacls.exe, which these machines do not have.
// "cacls dir /E /T /G user:C" makes dir, and with /T everything below it, writable (for every
// user, as Linux has no IIS user to grant), and prints each folder and file processed.
using System;
using System.IO;
using Mono.Unix;

static class Cacls
{
    static int Main(string[] args)
    {
        if (args.Length == 0 || !Directory.Exists(args[0]))
        {
            Console.WriteLine("The system cannot find the file specified.");
            return 2;
        }
        Grant(args[0], Array.IndexOf(args, "/T") >= 0);
        return 0;
    }

    static void Grant(string path, bool tree)
    {
        UnixFileSystemInfo info = UnixFileSystemInfo.GetFileSystemEntry(path);
        info.FileAccessPermissions |= FileAccessPermissions.UserWrite | FileAccessPermissions.GroupWrite | FileAccessPermissions.OtherWrite;
        Console.WriteLine((info.IsDirectory ? "processed dir: " : "processed file: ") + path);
        if (tree && info.IsDirectory)
            foreach (string entry in Directory.GetFileSystemEntries(path))
                Grant(entry, true);
    }
}
