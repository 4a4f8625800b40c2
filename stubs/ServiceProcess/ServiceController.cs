// Stand-in for the framework's System.ServiceProcess on machines without the Windows service
// manager (Mono's GetServices() throws NotImplementedException): the members SvrMgr calls, over
// the services table that cmd.exe's sc commands keep (ServiceTable.cs). Start runs the service's
// binpath command line, with no console, as a Windows service has none; Status is Running while
// that process lives; Stop ends it; WaitForStatus polls Status.
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public class ServiceController
    {
        ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; private set; }

        public static ServiceController[] GetServices()
        {
            return ServiceTable.Update(null).Select(row => new ServiceController(row[0])).ToArray();
        }

        public ServiceControllerStatus Status
        {
            get
            {
                string[] row = ServiceTable.Update(null).FirstOrDefault(r => r[0] == ServiceName);
                return row != null && Alive(int.Parse(row[2])) ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
            }
        }

        public void Start()
        {
            ServiceTable.Update(rows =>
            {
                string[] row = rows.First(r => r[0] == ServiceName);
                Match command = Regex.Match(row[1].Replace('\\', '/'), "^\"?(.+?\\.exe)\"?\\s*(.*)$", RegexOptions.IgnoreCase);
                Process process = Process.Start(new ProcessStartInfo(command.Groups[1].Value, command.Groups[2].Value)
                {
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                });
                process.StandardInput.Close();
                row[2] = process.Id.ToString();
            });
        }

        public void Stop()
        {
            ServiceTable.Update(rows =>
            {
                string[] row = rows.First(r => r[0] == ServiceName);
                if (Alive(int.Parse(row[2])))
                    Process.GetProcessById(int.Parse(row[2])).Kill();
                row[2] = "0";
            });
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            for (DateTime end = DateTime.Now + timeout; Status != desiredStatus; Thread.Sleep(100))
            {
                if (DateTime.Now > end)
                    throw new TimeoutException("Service " + ServiceName + " did not reach " + desiredStatus + " in " + timeout + ".");
            }
        }

        /// <summary>Whether the process lives and has not ended as a zombie (Linux's /proc).</summary>
        static bool Alive(int pid)
        {
            string stat = "/proc/" + pid + "/stat";
            return pid > 0 && File.Exists(stat) && File.ReadAllText(stat).Split(')').Last().Trim()[0] != 'Z';
        }
    }
}
