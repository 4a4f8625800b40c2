// Stand-in for the Windows build of memcached, which SvrMgr's installer expects beside SvrMgr.exe
// and registers as a service with "-d runservice": it drops that service switch and becomes
// Debian's memcached (exec, so the service's process is memcached itself) with the other
// switches, listening on 127.0.0.1, and as root running as root (-u).
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

static class Memcached
{
    [DllImport("libc", SetLastError = true)]
    static extern int execv(string path, string[] argv);

    [DllImport("libc")]
    static extern uint geteuid();

    static int Main(string[] args)
    {
        List<string> argv = new List<string> { "memcached", "-l", "127.0.0.1" };
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "-d" && i + 1 < args.Length && args[i + 1] == "runservice")
                i++;
            else
                argv.Add(args[i]);
        }
        if (geteuid() == 0)
            argv.AddRange(new[] { "-u", "root" });
        argv.Add(null);
        execv("/usr/bin/memcached", argv.ToArray());
        Console.Error.WriteLine("memcached: /usr/bin/memcached could not be started, error " + Marshal.GetLastWin32Error());
        return 1;
    }
}
