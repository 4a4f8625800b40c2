// Part of the Windows service manager stand-in (ServiceController.cs, and cmd.exe's sc commands):
// the services table, one file in the temp folder with a line per service: its name, its binpath
// command line and the id of the process it runs as (0 when it has not been started).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

static class ServiceTable
{
    static readonly string Table = Path.Combine(Path.GetTempPath(), "WindowsServices.txt");

    /// <summary>Reads the table and, with change, writes it back changed, holding a lock file meanwhile.</summary>
    public static List<string[]> Update(Action<List<string[]>> change)
    {
        for (int tries = 0; tries < 100; tries++)
        {
            try
            {
                new FileStream(Table + ".lock", FileMode.CreateNew).Dispose();
                break;
            }
            catch (IOException)
            {
                // Another process holds the lock; after five seconds it is taken over.
                Thread.Sleep(50);
            }
        }
        try
        {
            List<string[]> rows = (File.Exists(Table) ? File.ReadAllLines(Table) : new string[0]).Select(l => l.Split('\t')).ToList();
            if (change != null)
            {
                change(rows);
                File.WriteAllLines(Table, rows.Select(r => string.Join("\t", r)));
            }
            return rows;
        }
        finally
        {
            File.Delete(Table + ".lock");
        }
    }
}
