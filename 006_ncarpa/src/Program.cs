/*
 * Entry point of the command-line tool. It parses the arguments with ConfigArgs, then runs the
 * single action matching the recorded command. IIS commands are handed to an IISConfig built from
 * the same ConfigArgs, while the DLL version and web.config commands are handled here. Errors are
 * printed rather than thrown out of Main, and the exit code tells success from failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace ncarpa
{
    class Program
    {
        static void PrintHelp()
        {
            String help =
@"虚拟目录名 目录名 -version .Net版本
  （创建或更新已有虚拟目录，-version 为参数可选，没指定则默认为v2.0.50727）
-h 网站名或主机头 -d 目录名 -p 端口
 -version .Net版本  （创建或更新已有网站，-p参数可选，没有则用-h参数指定的值为主机头和网站名，-version 参数可选，没指定则默认为v2.0.50727）
-r 目录名
  （删除已有虚拟目录或网站，找到-r指定的目录绑定的虚拟目录或网站，把它们都删除；找不到绑定的则不管并返回失败）
-u 目录名
  （更新已有虚拟目录或网站，找到-u指定的目录绑定的虚拟目录或网站，把它们都更新为Carpa3的配置；找不到绑定的则不管并返回失败）
-sr 目录名
  （设置该目录对IIS用户可写，IIS5为ASPNET、IIS6为NET Service；默认情况只设了data目录）
";
            Console.WriteLine(help);
        }

        // 使 Windows 进程支持局部 COM
        [STAThread]
        static int Main(string[] args)
        {
            // Parse runs inside the try, so argument errors are reported the same way as action
            // failures.
            try
            {
                ConfigArgs ca = new ConfigArgs(args);
                ca.Parse();

                switch (ca.CommandType)
                {
                    case ConfigCommandType.PrintHelp:
                        PrintHelp();
                        break;
                    case ConfigCommandType.CreateHost:
                        new IISConfig(ca).CreateWebSite();
                        break;
                    case ConfigCommandType.CreateVirtual:
                        new IISConfig(ca).CreateVirtualDir();
                        break;
                    case ConfigCommandType.UpdateHostOrVirtual:
                        new IISConfig(ca).UpdateWebSiteOrVDir();
                        break;
                    case ConfigCommandType.SetDirWritable:
                        new IISConfig(ca).SetVDirWritable();
                        break;
                    case ConfigCommandType.ShowDllVersion:
                        ShowDllVersion(ca.DllFileName);
                        break;
                    case ConfigCommandType.ModifyWebConfig:
                        ModifyWebConfig(ca.WebConfigFilename, ca.WebConfigOutputFilename);
                        break;
                    case ConfigCommandType.RemoveDir:
                        new IISConfig(ca).RemoveDir();
                        break;
                    // Reached when only -repair was given, since it records no command.
                    default:
                        throw new EConfigError("错误的命令格式！");
                }

            }
            catch (EConfigError ex)
            {
                Console.WriteLine(ex.Message);
                // The exit code is 0 on failure and 1 on success, so callers must test for 1.
                return 0;
            }
            catch (Exception ex)
            {
                // Any other exception is printed whole, with its type and stack trace.
                Console.WriteLine(ex);
                return 0;
            }
            return 1;
        }

        /// <summary>
        /// 显示指定文件的.Net版本
        /// </summary>
        /// <param name="filename"></param>
        private static void ShowDllVersion(string filename)
        {
            if (!File.Exists(filename))
            {
                throw new Exception("文件不存在：" + filename);
            }
            string justFile = Path.GetFileName(filename);
            // Loads only the metadata, without running the assembly's code, to read its version.
            Assembly asm = Assembly.ReflectionOnlyLoadFrom(filename);
            string output = justFile + " 版本 " + asm.GetName().Version;
            // The clipboard needs a single-threaded apartment, which STAThread on Main provides.
            System.Windows.Forms.Clipboard.SetText(output);
            Console.WriteLine(output);
        }

        private static void ModifyWebConfig(string inputFilename, string outputFilename)
        {
            if (!File.Exists(inputFilename))
            {
                throw new Exception("文件不存在：" + inputFilename);
            }
            string[] lines = File.ReadAllLines(inputFilename);

            List<string> sameAsMLine = new List<string>();
            sameAsMLine.AddRange(lines);
            // Walks backwards so RemoveAt only shifts lines already visited. For example, with
            // three lines, removing index 1 moves the old index 2 down, and that line was handled
            // first.
            for (int i = sameAsMLine.Count - 1; i >= 0; i--)
            {
                string oneline = sameAsMLine[i];
                // A line with the debug attribute only loses that attribute; it is kept even if it
                // also matches a pattern below.
                if (oneline.Contains(" enableDebugJs=\"true\""))
                {
                    sameAsMLine[i] = oneline.Replace(" enableDebugJs=\"true\"", "");
                }
                else if (oneline.Contains("<add assembly") || oneline.Contains("<add key=\"defaultUserName\" value="))
                {
                    sameAsMLine.RemoveAt(i);
                }
            }
            // The input is fully read before writing, so the output may name the same file.
            File.WriteAllLines(outputFilename, sameAsMLine.ToArray());
        }

        /// <summary>
        /// Runs ModifyWebConfig on a fixed web.config and writes a release copy beside it.
        /// </summary>
        public static void Test() {
            string webConfig = @"E:\erp419\CarpaERP\Web.config";
            string newWebConfig = @"E:\erp419\CarpaERP\Web_Release.config";
            ModifyWebConfig(webConfig, newWebConfig);
        }
    }
}
