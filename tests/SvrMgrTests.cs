using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

public class SvrMgrTests
{
    /// <summary>
    /// Runs SvrMgr.exe as its user does, with cmd.exe found on PATH, and returns what it printed.
    /// A separate process, as Mono names the processes it started itself after their launcher.
    /// </summary>
    static string Run(params string[] args)
    {
        ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SvrMgr.exe") + "\" " + string.Join(" ", args))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            StandardOutputEncoding = Encoding.UTF8
        };
        start.EnvironmentVariables["LANG"] = "C.UTF-8";
        start.EnvironmentVariables["PATH"] = Path.Combine(Folders.Root, "stubs", "Windows", "system32") + ":" + start.EnvironmentVariables["PATH"];
        using (Process svrMgr = Process.Start(start))
        {
            // Reading all output before WaitForExit keeps a full pipe from blocking the child
            // process.
            string output = svrMgr.StandardOutput.ReadToEnd();
            svrMgr.WaitForExit();
            return output;
        }
    }

    /// <summary>cmd.exe carries out the sc commands after SvrMgr has returned.</summary>
    static void WaitFor(Func<bool> done)
    {
        // Polls at most 100 times at 100 ms, about ten seconds. The final check turns a timeout
        // into a failed assertion.
        for (int i = 0; i < 100 && !done(); i++)
            Thread.Sleep(100);
        Assert.True(done());
    }

    static int Installed()
    {
        // Counts the services whose names start with memcached, one per installed instance.
        return ServiceController.GetServices().Count(s => s.ServiceName.StartsWith("memcached"));
    }

    [Fact]
    public void InstallStartStatsStopKillUninstall()
    {
        // The arguments are the instance count, the first port, the memory limit in MB and whether
        // errors may be returned. Two instances from 20102 listen on 20102 and 20103, as stats
        // shows below.
        Run("install", "2", "20102", "64", "false");
        WaitFor(() => Installed() == 2);
        Assert.Contains("服务已安装：True，服务运行中：False", Run("status"));

        Assert.Contains("启动服务成功,启动服务数目:2", Run("start"));
        string stats = Run("stats");
        Assert.Equal(new[] { "127.0.0.1:20102", "127.0.0.1:20103" }, Regex.Matches(stats, @"^127\S+", RegexOptions.Multiline).Cast<Match>().Select(m => m.Value));
        // 64 MB is 64 × 1024 × 1024 = 67108864 bytes for each instance.
        Assert.Equal(2, Regex.Matches(stats, "MaxBytes：67108864").Count);

        Assert.Contains("停止服务成功,停止服务进程数目:2", Run("stop"));
        Assert.Contains("服务运行中：False", Run("status"));
        Run("start");
        Assert.Contains("服务运行中：True", Run("status"));
        Run("kill");
        WaitFor(() => Run("status").Contains("服务运行中：False"));
        // Once no instance answers, stats prints nothing.
        Assert.Equal("", Run("stats"));

        Run("uninstall");
        WaitFor(() => Installed() == 0);
        // The install count is read back from the log beside SvrMgr.exe.
        Assert.Contains("安装服务完成,安装服务数目:2", File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SvrMgr.log")));
    }

    /// <summary>The server's own settings, from memcached's "stats settings"; empty while it does not answer.</summary>
    static string Settings(int port)
    {
        try
        {
            using (TcpClient client = new TcpClient("127.0.0.1", port))
            {
                // memcached's text protocol ends lines with CRLF. AutoFlush sends the command at
                // once, and the reply ends with an END line.
                StreamWriter writer = new StreamWriter(client.GetStream()) { NewLine = "\r\n", AutoFlush = true };
                StreamReader reader = new StreamReader(client.GetStream());
                writer.WriteLine("stats settings");
                StringBuilder settings = new StringBuilder();
                for (string line; (line = reader.ReadLine()) != null && line != "END"; )
                    settings.AppendLine(line);
                return settings.ToString();
            }
        }
        catch (SocketException)
        {
            // A refused connection means the server is not up yet, and the empty result lets
            // WaitFor keep polling.
            return "";
        }
    }

    [Theory]
    [InlineData("true", "off")]
    [InlineData("false", "on")]
    public void SettingsRoundTripThroughTheRegistry(string allowReturnError, string evictions)
    {
        // One instance on port 20112 with 32 MB. Allowing errors is expected to turn evictions
        // off.
        Run("install", "1", "20112", "32", allowReturnError);
        WaitFor(() => Installed() == 1);
        Assert.Contains("进程数：1，起始端口：20112，内存限制(MB)：32，允许返回错误：" + bool.Parse(allowReturnError), Run("status"));
        // Allowing errors is memcached's -M: an error when memory is full, instead of evictions.
        Run("start");
        WaitFor(() => Settings(20112) != "");
        Assert.Contains("STAT evictions " + evictions, Settings(20112));
        Run("uninstall");
        WaitFor(() => Installed() == 0);
    }

    [Fact]
    public void ElevenInstancesAreAllStartedAndUninstalled()
    {
        // Eleven instances use ports 20120 through 20130, each with 8 MB.
        Run("install", "11", "20120", "8", "false");
        WaitFor(() => Installed() == 11);
        Assert.Contains("启动服务成功,启动服务数目:11", Run("start"));
        Run("uninstall");
        WaitFor(() => Installed() == 0);
    }
}
