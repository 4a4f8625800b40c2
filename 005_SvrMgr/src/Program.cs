/*
 * Reads the first argument as a verb and passes the work to MemcachedService. install builds a
 * MemcachedServiceParam from the next four arguments. status prints whether the service is
 * installed and running, then any stored settings. stats prints each server's statistics, with the
 * servers sorted by key. A missing or unknown verb, a wrong argument count for install, or a
 * number or bool that fails to parse raises a FormatException, which prints the usage text; other
 * exceptions are not caught here.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace SvrMgr
{
    static class Program
    {
        const string Usage =
@"SvrMgr install 进程数 起始端口 内存限制(MB) 是否允许返回错误(true/false)
  （安装memcached服务 memcached0、memcached1……，端口从起始端口依次加一，允许返回错误时加 -M 参数）
SvrMgr uninstall | start | stop | kill
  （卸载、启动、停止服务，kill 杀掉所有memcached进程）
SvrMgr status
  （服务是否安装、是否运行，以及注册表中的设置）
SvrMgr stats
  （每个运行中的memcached的统计信息）";

        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            MemcachedService service = new MemcachedService();
            try
            {
                // No arguments give the empty verb, which reaches default and prints the usage
                // text.
                switch (args.Length == 0 ? "" : args[0])
                {
                    case "install":
                        if (args.Length != 5)
                            throw new FormatException();
                        // The arguments are, in order, process count, start port, memory limit in
                        // MB and allow-return-error, as in "install 2 11211 64 true".
                        service.McSvrParam = new MemcachedServiceParam(int.Parse(args[1]), int.Parse(args[2]), ulong.Parse(args[3]), bool.Parse(args[4]));
                        service.InstallServices();
                        break;
                    case "uninstall":
                        service.UnInstallService();
                        break;
                    case "start":
                        service.MemcachedServiceStart();
                        break;
                    case "stop":
                        service.MemcachedServiceStop(false);
                        break;
                    case "kill":
                        // true selects the kill behaviour that the usage text describes; stop
                        // passes false.
                        service.MemcachedServiceStop(true);
                        break;
                    case "status":
                        Console.WriteLine("服务已安装：" + service.ServiceIsExisted() + "，服务运行中：" + service.ServiceIsRuning());
                        MemcachedServiceParam p = service.LoadRegistryInfo();
                        if (p != null)
                            Console.WriteLine("进程数：" + p.ProcessNum + "，起始端口：" + p.StartPort + "，内存限制(MB)：" + p.LimitMB + "，允许返回错误：" + p.AllowReturnError);
                        break;
                    case "stats":
                        Hashtable stats = service.GetMemcachedStatsByEnyim();
                        if (stats == null)
                            break;
                        foreach (string server in stats.Keys.Cast<string>().OrderBy(s => s))
                        {
                            Console.WriteLine(server);
                            // Each value must be an IDictionary<string, object>; any other type
                            // throws InvalidCastException here.
                            foreach (KeyValuePair<string, object> item in (IDictionary<string, object>)stats[server])
                                Console.WriteLine("  " + item.Key + "：" + item.Value);
                        }
                        break;
                    default:
                        throw new FormatException();
                }
            }
            catch (FormatException)
            {
                Console.WriteLine(Usage);
            }
        }
    }
}
