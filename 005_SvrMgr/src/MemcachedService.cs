/*
 * Manages a numbered set of memcached Windows services and reports on them. MemcachedServiceParam
 * holds the install settings. InstallServices first removes every service whose name matches
 * "^memcached[0-9]+$", then creates one service per instance through "sc" commands run in cmd.exe,
 * and finally saves the settings to the LocalMachine registry. LoadRegistryInfo reads those saved
 * settings back. Starting the services, and gathering statistics with the Enyim client over
 * loopback ports, both depend on that registry data. The start, stop and existence checks find the
 * services by name pattern.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Diagnostics;
using System.Collections;
using Enyim.Caching;
using Enyim.Caching.Memcached;
using Enyim.Caching.Configuration;
using System.Windows.Forms;
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace SvrMgr
{
    #region 数据对象结构
    /// <summary>
    /// Settings for one install: how many instances, the first port, the memory limit passed to -m,
    /// and whether the -M switch is passed (memcached then returns an error when its memory is full
    /// instead of evicting items).
    /// </summary>
    internal class MemcachedServiceParam
    {
        /// <summary>
        /// The parameterless constructor keeps these defaults: one instance on port 20002, a 2000
        /// MB limit, and -M passed.
        /// </summary>
        private int processNum = 1;
        private ulong limitMB = 2000;
        private int startPort = 20002;
        private bool returnError = true;

        public MemcachedServiceParam()
        { }

        /// <summary>
        /// No values are checked; a count of zero or less makes InstallServices create no services.
        /// </summary>
        public MemcachedServiceParam(int num, int startport, ulong limitmb,bool allowReturnError)
        {
            processNum = num;
            startPort = startport;
            limitMB = limitmb;
            returnError = allowReturnError;
        }

        public int ProcessNum
        {
          get { return processNum; }
          set { processNum = value; }
        }

        public int StartPort
        {
            get { return startPort; }
            set { startPort = value; }
        }

        public ulong LimitMB
        {
            get { return limitMB; }
            set { limitMB = value; }
        }

        public bool AllowReturnError
        {
            get { return returnError; }
            set { returnError = value; }
        }
    }
    #endregion

    /// <summary>
    /// Installs, starts, stops and removes services named "memcached" plus their number,
    /// and reads their settings and statistics.
    /// </summary>
    internal class MemcachedService
    {
        #region 字段属性
        /// <summary>
        /// InstallServices and WriteRegistry read these settings; starting and statistics use the
        /// registry copy instead.
        /// </summary>
        private MemcachedServiceParam mcSvrParam = new MemcachedServiceParam();
        public MemcachedServiceParam McSvrParam
        {
            get { return mcSvrParam; }
            set { mcSvrParam = value; }
        }
        #endregion

        #region 构造方法
        public MemcachedService()
        { }

        public MemcachedService(MemcachedServiceParam svrParam)
        {
            mcSvrParam = svrParam;
        }
        #endregion

        #region 公共方法
        /// <summary>
        /// Memcached服务启动
        /// </summary>
        public void MemcachedServiceStart()
        {
            try
            {
                ServiceController[] list = ServiceController.GetServices();
                // The registry values are not used here; a null result only means no install was
                // recorded, and then a message box is shown and nothing starts.
                MemcachedServiceParam m = LoadRegistryInfo();
                if (m == null || list.Length < 1)
                {
                    MessageBox.Show("服务未安装!"); return;
                }
                int processNum = 0;
                foreach (ServiceController sc in list)
                {
                    string serName = sc.ServiceName;
                    // Matches the names InstallServices gives: "memcached" plus the instance's number.
                    if (Regex.IsMatch(serName, "^memcached[0-9]+$"))
                    {
                        // Only stopped or stop-pending services are started, so the logged count
                        // excludes services that were already running. A stop-pending service can
                        // be started only once it has stopped.
                        if (sc.Status.Equals(ServiceControllerStatus.Stopped) || sc.Status.Equals(ServiceControllerStatus.StopPending))
                        {
                            // Returns at once for a stopped service; after 30 seconds it throws,
                            // the catch logs it, and later services in the list are not started.
                            sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                            // Start does not wait for Running, so the count is of start requests
                            // sent.
                            sc.Start();
                            processNum++;
                        }
                    }
                }
                Carpa.Logging.Log.Info("启动服务成功,启动服务数目:" + processNum);
            }
            catch (Exception ex)
            {
                // Services started before the failure stay started; the error is only logged, not
                // shown to the user.
                Carpa.Logging.Log.Error("启动服务失败",ex);
            }
        }

        /// <summary>
        /// Memcached服务停止并可以选择杀掉其所有进程
        /// </summary>
        /// <param name="killProcess">是否杀掉所有memcached进程 true:杀掉memcached进程 false:停止memcached服务</param>
        public void MemcachedServiceStop(bool killProcess)
        {
            try
            {
                int processStopNum = 0;
                if (killProcess)
                {
                    // Matches every process named memcached, including ones not started by these
                    // services.
                    Process[] curProList = Process.GetProcessesByName("memcached");
                    foreach (var p in curProList)
                    {
                        p.Kill();
                        processStopNum++;
                    }
                }
                else
                {
                    ServiceController[] list = ServiceController.GetServices();
                    foreach (ServiceController sc in list)
                    {
                        string serName = sc.ServiceName;
                        if (Regex.IsMatch(serName, "^memcached[0-9]+$"))
                        {
                            if (sc.Status.Equals(ServiceControllerStatus.StartPending) || sc.Status.Equals(ServiceControllerStatus.Running))
                                sc.Stop();
                            // The increment sits outside the status check, so already-stopped
                            // services are counted too; Stop is sent without waiting.
                            processStopNum++;
                        }
                    }
                }
                Carpa.Logging.Log.Info("停止服务成功,停止服务进程数目:" + processStopNum);
            }
            catch (Exception ex)
            {
                Carpa.Logging.Log.Error("停止服务失败", ex);
            }
        }

        /// <summary>
        /// 判断Memcached服务是否存在
        /// </summary>
        /// <returns>bool</returns>
        internal bool ServiceIsExisted()
        {
            ServiceController[] list = ServiceController.GetServices();
            foreach (ServiceController sc in list)
            {
                string serName = sc.ServiceName;
                if (Regex.IsMatch(serName, "^memcached[0-9]+$"))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Exact, case-sensitive comparison, unlike the pattern match of the other overload.
        /// </summary>
        private bool ServiceIsExisted(string serviceName)
        {
            ServiceController[] list = ServiceController.GetServices();
            foreach (ServiceController sc in list)
            {
                if (sc.ServiceName == serviceName)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 判断Memcached服务是否运行
        /// </summary>
        /// <returns>bool</returns>
        internal bool ServiceIsRuning()
        {
            ServiceController[] list = ServiceController.GetServices();
            foreach (ServiceController sc in list)
            {
                string serName = sc.ServiceName;
                if (Regex.IsMatch(serName, "^memcached[0-9]+$"))
                {
                    // A start-pending service counts as running.
                    if (sc.Status.Equals(ServiceControllerStatus.StartPending) || sc.Status.Equals(ServiceControllerStatus.Running))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 卸载本程序安装的Memcached服务
        /// </summary>
        public void UnInstallService()
        {
            // Processes are killed first so each service is stopped when deleted; Windows only
            // marks a running service for deletion until it stops.
            MemcachedServiceStop(true);

            ServiceController[] list = ServiceController.GetServices();
            foreach (ServiceController sc in list)
            {
                string serName = sc.ServiceName;
                if (Regex.IsMatch(serName, "^memcached[0-9]+$"))
                {
                    // DoExecuteCmd does not wait for the command, so deletions may still be in
                    // progress when this returns.
                    DoExecuteCmd("sc delete \"" + serName + "\"", true);
                }
            }
        }

        /// <summary>
        /// Memcached服务安装启动
        /// </summary>
        public void InstallServices()
        {
            try
            {
                // Removing all existing services first makes the new count replace the old one:
                // going from 4 instances to 2 leaves no memcached2 or memcached3.
                UnInstallService();
                // Gives the asynchronous "sc delete" commands time before "sc create" reuses the
                // same names.
                System.Threading.Thread.Sleep(1000);

                int ProcessNum = mcSvrParam.ProcessNum;
                int StartPort = mcSvrParam.StartPort;
                ulong LimitMB = mcSvrParam.LimitMB;
                bool returnError = mcSvrParam.AllowReturnError;

                string allowReturnError = string.Empty;
                string port = string.Empty;
                string serviceName = string.Empty;
                // The spaces keep "-M" a separate argument after the -m value.
                if (returnError) allowReturnError = "  -M  ";
                for (int i = 0; i < ProcessNum; i++)
                {
                    // With StartPort 20002 and 3 instances: memcached0 on 20002, memcached1 on
                    // 20003, memcached2 on 20004.
                    port = (StartPort + i).ToString();
                    serviceName = "memcached" + i.ToString();
                    string cmd = string.Empty;
                    // memcached.exe is expected in this program's base directory.
                    string dir = AppDomain.CurrentDomain.BaseDirectory;

                    // The program's path is quoted (\" inside binpath) so that a folder with spaces
                    // runs this memcached.exe.
                    string exeArg = "\\\"" + dir + "\\memcached.exe\\\" -d runservice -p " + port + " -m " + LimitMB + allowReturnError;
                    // sc needs a space after "binpath=" and "start="; the result looks like: sc
                    // create memcached0 binpath= "\"<dir>\memcached.exe\" -d runservice -p 20002
                    // -m 2000  -M  "  start= auto displayname= "memcached0".
                    cmd = "sc create " + serviceName;
                    cmd += " binpath= \"" + exeArg + "\"";
                    cmd += "  start= auto displayname= \"" + serviceName + "\"";

                    // Services are set to start automatically but are not started here;
                    // MemcachedServiceStart does that.
                    DoExecuteCmd(cmd, true);
                }

                // The settings are written even if some "sc create" commands failed, since their
                // results are never read.
                WriteRegistry();
                Carpa.Logging.Log.Info("安装服务完成,安装服务数目:" + ProcessNum);
            }
            catch (Exception ex)
            {
                // Services created before an exception remain, and the registry may then hold the
                // previous settings.
                Carpa.Logging.Log.Error("安装服务失败", ex);
            }
        }
        #endregion

        #region 私有方法
        /// <summary>
        /// 通过cmd执行命令
        /// </summary>
        /// <param name="cmd">cmnd命令行</param>
        /// <param name="noWindow">true 不显示cmd窗口  false 显示cmd窗口</param>
        private void DoExecuteCmd(string cmd,bool noWindow)
        {
            // Runs one command line in cmd.exe fed through standard input; output is redirected
            // but never read, and the exit code is not checked.
            Process p = new Process();
            p.StartInfo.FileName = "cmd.exe";
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardInput = true;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.RedirectStandardError = true;
            p.StartInfo.CreateNoWindow = noWindow;
            p.Start();
            p.StandardInput.WriteLine(cmd);
            p.StandardInput.Write("Exit");
            // Closing standard input ends cmd.exe's input after the command and "Exit".
            p.StandardInput.Close();
            // Close releases this Process object without waiting for cmd.exe to finish.
            p.Close();
        }

        private void WriteRegistry()
        {
            // Opens or creates the key under LocalMachine, which needs administrative rights; a
            // failure reaches the catch in InstallServices.
            using (RegistryKey tmpRegistryKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Calmebex\Carpa\SvrMgr"))
            {
                tmpRegistryKey.SetValue("N", mcSvrParam.ProcessNum);
                tmpRegistryKey.SetValue("StartPort", mcSvrParam.StartPort);
                // SetValue stores Int32 values as DWORD and other types as strings, so LimitMB and
                // AllowReturnError are saved as text such as "2000" and "True".
                tmpRegistryKey.SetValue("LimitMB",mcSvrParam.LimitMB);
                tmpRegistryKey.SetValue("AllowReturnError", mcSvrParam.AllowReturnError);
            }
        }

        public MemcachedServiceParam LoadRegistryInfo()
        {
            MemcachedServiceParam mp = new MemcachedServiceParam();
            try
            {
                // If the key is missing, OpenSubKey returns null and GetValue throws. The catch
                // turns that into a null result.
                using (RegistryKey tmpRegistryKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Calmebex\Carpa\SvrMgr"))
                {
                    // A missing value comes back as null and converts to 0 or false, so such a key
                    // yields zeros rather than a null result; a count above 32767 overflows Int16
                    // and yields null.
                    mp.ProcessNum = Convert.ToInt16(tmpRegistryKey.GetValue("N"));
                    mp.StartPort = Convert.ToInt32(tmpRegistryKey.GetValue("StartPort"));
                    mp.LimitMB = Convert.ToUInt64(tmpRegistryKey.GetValue("LimitMB"));
                    mp.AllowReturnError = Convert.ToBoolean(tmpRegistryKey.GetValue("AllowReturnError"));
                }
            }
            catch { return null; }
            return mp;
        }

        /// <summary>
        /// Connects an Enyim client to one loopback endpoint per recorded instance, fetches all
        /// statistics in one Stats call, and returns a table of raw string values per server;
        /// returns null when no settings are recorded.
        /// </summary>
        public Hashtable GetMemcachedStatsByEnyim()
        {
            MemcachedClientConfiguration conf = new MemcachedClientConfiguration();
            MemcachedServiceParam p = LoadRegistryInfo();
            if (p == null) 
                return null;
            for (int i = 0; i < p.ProcessNum; i++)
            {
                conf.Servers.Add(new IPEndPoint(IPAddress.Loopback, p.StartPort + i));
            }
            ServerStats stats;
            // The client is disposed once the statistics are gathered; the returned ServerStats
            // object is still used afterwards.
            using (MemcachedClient client = new MemcachedClient(conf))
                stats = client.Stats();

            Hashtable hash = new Hashtable();
            for (int i = 0; i < p.ProcessNum; i++)
            {
                IPEndPoint ip = new IPEndPoint(IPAddress.Loopback, p.StartPort + i);
                IDictionary<string, object> dict = new Dictionary<string, object>();
                // An instance with no version value is skipped; with 3 instances and memcached1
                // missing, the table has 2 entries.
                if (string.IsNullOrEmpty(stats.GetRaw(ip, StatItem.Version)))
                {
                    continue;
                }
                dict.Add(StatItem.Version.ToString(), stats.GetRaw(ip, StatItem.Version));
                dict.Add(StatItem.Uptime.ToString(), stats.GetRaw(ip, StatItem.Uptime));
                dict.Add(StatItem.ItemCount.ToString(), stats.GetRaw(ip, StatItem.ItemCount));
                dict.Add(StatItem.UsedBytes.ToString(), stats.GetRaw(ip, StatItem.UsedBytes));
                dict.Add(StatItem.SetCount.ToString(), stats.GetRaw(ip, StatItem.SetCount));
                dict.Add(StatItem.GetCount.ToString(), stats.GetRaw(ip, StatItem.GetCount));
                dict.Add(StatItem.GetHits.ToString(), stats.GetRaw(ip, StatItem.GetHits));
                dict.Add(StatItem.GetMisses.ToString(), stats.GetRaw(ip, StatItem.GetMisses));

                dict.Add(StatItem.ConnectionCount.ToString(), stats.GetRaw(ip, StatItem.ConnectionCount));
                dict.Add(StatItem.TotalItems.ToString(), stats.GetRaw(ip, StatItem.TotalItems));
                dict.Add(StatItem.TotalConnections.ToString(), stats.GetRaw(ip, StatItem.TotalConnections));

                dict.Add(StatItem.BytesRead.ToString(), stats.GetRaw(ip, StatItem.BytesRead));
                dict.Add(StatItem.BytesWritten.ToString(), stats.GetRaw(ip, StatItem.BytesWritten));
                dict.Add(StatItem.MaxBytes.ToString(), stats.GetRaw(ip, StatItem.MaxBytes));
                hash.Add(IPAddress.Loopback + ":" + (p.StartPort + i), dict);
            }
            return hash;
        }
        #endregion
    }
}
