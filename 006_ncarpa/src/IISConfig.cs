/*
 * Drives IIS through appcmd.exe and cacls.exe child processes, using the options in ConfigArgs. To
 * create a site or a virtual directory under Default Web Site, it first creates or updates an
 * application pool of the same name at the requested .NET version. It then adds or updates the
 * site or app, assigns it that pool and makes its data subfolder writable. Update and remove find
 * every site root or application bound to the physical directory through appcmd list vdir. A
 * failing appcmd call throws with its output and leaves the steps already done in place.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace ncarpa
{
    /// <summary>
    /// IIS配置类：通过 %windir%\system32\inetsrv\appcmd.exe 创建、更新、删除网站和虚拟目录，
    /// 通过 %windir%\system32\cacls.exe 设置目录对IIS用户可写
    /// </summary>
    public class IISConfig
    {
        const string DefaultWebSite = "Default Web Site";
        ConfigArgs ca;

        public IISConfig(ConfigArgs ca)
        {
            this.ca = ca;
        }

        #region 公共方法
        /// <summary>
        /// 创建或更新网站：有 -p 则绑定该端口，否则绑定80端口并以 -h 的值为主机头
        /// </summary>
        public void CreateWebSite()
        {
            string name = ca.HostName;
            string bindings = string.IsNullOrEmpty(ca.Port) ? "http/*:80:" + name : "http/*:" + ca.Port + ":";
            // The pool is made before the site exists so that the later set app can name it.
            SetAppPool(name);
            if (!Exists("site", name))
            {
                AppCmd("add site /name:\"" + name + "\" /bindings:\"" + bindings + "\" /physicalPath:\"" + ca.VirtualDir + "\"");
                Console.WriteLine("创建网站：" + name + "，绑定 " + bindings + "，目录 " + ca.VirtualDir);
            }
            else
            {
                AppCmd("set site \"" + name + "\" /bindings:\"" + bindings + "\"");
                AppCmd("set vdir \"" + name + "/\" /physicalPath:\"" + ca.VirtualDir + "\"");
                Console.WriteLine("更新网站：" + name + "，绑定 " + bindings + "，目录 " + ca.VirtualDir);
            }
            // This runs in both branches because add site names no pool.
            AppCmd("set app \"" + name + "/\" /applicationPool:\"" + name + "\"");
            SetDataWritable();
        }

        /// <summary>
        /// 创建或更新缺省网站下的虚拟目录
        /// </summary>
        public void CreateVirtualDir()
        {
            string name = ca.VirtualDirName;
            // For VirtualDirName "erp" the app identifier is "Default Web Site/erp".
            string app = DefaultWebSite + "/" + name;
            SetAppPool(name);
            if (!Exists("app", app))
            {
                AppCmd("add app /site.name:\"" + DefaultWebSite + "\" /path:\"/" + name + "\" /physicalPath:\"" + ca.VirtualDir + "\" /applicationPool:\"" + name + "\"");
                Console.WriteLine("创建虚拟目录：" + app + "，目录 " + ca.VirtualDir);
            }
            else
            {
                AppCmd("set vdir \"" + app + "/\" /physicalPath:\"" + ca.VirtualDir + "\"");
                AppCmd("set app \"" + app + "\" /applicationPool:\"" + name + "\"");
                Console.WriteLine("更新虚拟目录：" + app + "，目录 " + ca.VirtualDir);
            }
            SetDataWritable();
        }

        /// <summary>
        /// 把 -u 指定目录绑定的网站和虚拟目录都重新设置一遍
        /// </summary>
        public void UpdateWebSiteOrVDir()
        {
            foreach (string app in FindApps())
            {
                // Site entries end in "/", so "MySite/" gives pool "MySite", and "Default Web
                // Site/erp" gives pool "erp". Bindings and physical paths are left as they are;
                // only the pool and data permissions are set again.
                string pool = app.EndsWith("/") ? app.TrimEnd('/') : app.Substring(app.LastIndexOf('/') + 1);
                SetAppPool(pool);
                AppCmd("set app \"" + app + "\" /applicationPool:\"" + pool + "\"");
                Console.WriteLine("更新" + (app.EndsWith("/") ? "网站：" : "虚拟目录：") + app.TrimEnd('/'));
            }
            SetDataWritable();
        }

        /// <summary>
        /// 删除 -r 指定目录绑定的网站和虚拟目录
        /// </summary>
        public void RemoveDir()
        {
            foreach (string app in FindApps())
            {
                if (app.EndsWith("/"))
                {
                    AppCmd("delete site \"" + app.TrimEnd('/') + "\"");
                    Console.WriteLine("删除网站：" + app.TrimEnd('/'));
                }
                else
                {
                    AppCmd("delete app \"" + app + "\"");
                    Console.WriteLine("删除虚拟目录：" + app);
                }
            }
        }

        /// <summary>
        /// 设置 -sr 指定目录对IIS用户可写
        /// </summary>
        public void SetVDirWritable()
        {
            SetWritable(ca.WritableDir);
        }
        #endregion

        #region 私有方法
        /// <summary>
        /// 找到目录绑定的网站和虚拟目录，网站以"网站名/"表示；找不到则失败
        /// </summary>
        private List<string> FindApps()
        {
            List<string> apps = new List<string>();
            // 每行如：VDIR "Default Web Site/erp/" (physicalPath:D:\web)
            foreach (string line in AppCmd("list vdir /physicalPath:\"" + ca.VirtualDir + "\"").Split('\n'))
            {
                string[] parts = line.Split('"');
                // Only quoted vdir identifiers ending in "/" count, which are the root directories
                // of an app or site.
                if (parts.Length < 3 || !parts[1].EndsWith("/"))
                    continue;
                string app = parts[1].TrimEnd('/');
                // "Default Web Site/erp/" becomes "Default Web Site/erp", an app. "MySite/" trims
                // to "MySite", which has no slash, so it is kept as "MySite/" to mark a site.
                apps.Add(app.Contains("/") ? app : app + "/");
            }
            if (apps.Count == 0)
                throw new EConfigError("找不到目录绑定的虚拟目录或网站：" + ca.VirtualDir);
            return apps;
        }

        /// <summary>
        /// 创建或更新应用程序池，.Net版本只取前两段，如 v2.0.50727 为 v2.0
        /// </summary>
        private void SetAppPool(string name)
        {
            string[] segments = ca.FrameworkVersion.Split('.');
            // "v4.0.30319" gives "v4.0", and a string without a dot, such as "v4", is used whole.
            string version = segments.Length > 1 ? segments[0] + "." + segments[1] : segments[0];
            if (!Exists("apppool", name))
                AppCmd("add apppool /name:\"" + name + "\" /managedRuntimeVersion:" + version);
            else
                AppCmd("set apppool \"" + name + "\" /managedRuntimeVersion:" + version);
            Console.WriteLine("设置应用程序池：" + name + "，.Net版本 " + version);
        }

        private void SetDataWritable()
        {
            string data = Path.Combine(ca.VirtualDir, "data");
            // A missing data folder is skipped without error.
            if (Directory.Exists(data))
                SetWritable(data);
        }

        /// <summary>
        /// IIS5 的用户为 ASPNET，IIS6 及以上为 NETWORK SERVICE
        /// </summary>
        private void SetWritable(string dir)
        {
            object major = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\InetStp", "MajorVersion", null);
            // When the key or value is absent GetValue returns null, Convert.ToInt32(null) is 0,
            // and the user becomes NETWORK SERVICE.
            string user = Convert.ToInt32(major) == 5 ? "ASPNET" : "NETWORK SERVICE";
            int exitCode;
            // /E edits the ACL instead of replacing it, /T recurses into subfolders, and /G user:C
            // grants change access.
            string output = Run(@"%windir%\system32\cacls.exe", "\"" + dir + "\" /E /T /G \"" + user + "\":C", out exitCode);
            if (exitCode != 0)
                throw new Exception("设置目录可写失败：" + dir + " " + output);
            Console.WriteLine("设置目录对IIS用户可写：" + dir + "，用户 " + user);
        }

        private static bool Exists(string type, string id)
        {
            int exitCode;
            // Any non-zero exit is read as "does not exist", and the output is discarded.
            Run(@"%windir%\system32\inetsrv\appcmd.exe", "list " + type + " \"" + id + "\"", out exitCode);
            return exitCode == 0;
        }

        private static string AppCmd(string arguments)
        {
            int exitCode;
            string output = Run(@"%windir%\system32\inetsrv\appcmd.exe", arguments, out exitCode);
            if (exitCode != 0)
                throw new Exception("appcmd " + arguments + " 执行失败：" + output);
            return output;
        }

        private static string Run(string file, string arguments, out int exitCode)
        {
            Process p = new Process();
            p.StartInfo.FileName = Environment.ExpandEnvironmentVariables(file);
            p.StartInfo.Arguments = arguments;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.CreateNoWindow = true;
            p.Start();
            // Stdout is read to the end before WaitForExit, so a full pipe cannot block the child.
            // Stderr is not redirected and goes to the console.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            exitCode = p.ExitCode;
            p.Close();
            return output.Trim();
        }
        #endregion
    }
}
