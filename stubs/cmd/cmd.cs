// Stand-in for Windows' %windir%\system32\cmd.exe as MemcachedService feeds it: it reads the
// command lines written to it and carries out
//   sc create NAME binpath= "..." start= auto displayname= "..."   (\" inside binpath is a quote)
//   sc delete "NAME"
// on the service manager stand-in's table (stubs/ServiceProcess/ServiceTable.cs); "Exit" ends it.
using System;
using System.Linq;
using System.Text.RegularExpressions;

static class Cmd
{
    static int Main()
    {
        for (string line; (line = Console.In.ReadLine()) != null && !line.Trim().Equals("Exit", StringComparison.OrdinalIgnoreCase); )
        {
            Match create = Regex.Match(line, "^\\s*sc\\s+create\\s+(\\S+)\\s+binpath=\\s*\"((?:\\\\\"|[^\"])*)\"", RegexOptions.IgnoreCase);
            Match delete = Regex.Match(line, "^\\s*sc\\s+delete\\s+\"?([^\"\\s]+)\"?", RegexOptions.IgnoreCase);
            string result;
            if (create.Success)
            {
                result = "[SC] CreateService SUCCESS";
                ServiceTable.Update(rows =>
                {
                    if (rows.Any(r => r[0] == create.Groups[1].Value))
                        result = "[SC] CreateService FAILED 1073: The specified service already exists.";
                    else
                        rows.Add(new[] { create.Groups[1].Value, create.Groups[2].Value.Replace("\\\"", "\""), "0" });
                });
            }
            else if (delete.Success)
            {
                result = "[SC] DeleteService SUCCESS";
                ServiceTable.Update(rows =>
                {
                    if (rows.RemoveAll(r => r[0] == delete.Groups[1].Value) == 0)
                        result = "[SC] OpenService FAILED 1060: The specified service does not exist as an installed service.";
                });
            }
            else if (line.Trim() != "")
            {
                result = "'" + line.Trim().Split(' ')[0] + "' is not recognized as an internal or external command, operable program or batch file.";
            }
            else
            {
                continue;
            }
            Console.WriteLine(result);
        }
        return 0;
    }
}
