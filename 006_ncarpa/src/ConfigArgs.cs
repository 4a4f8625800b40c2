/*
 * Turns the command-line words into one command plus its settings. Parse walks args with a shared
 * cursor, parseIndex. Each word starting with /, - or \ goes to ParseSwitch, which reads the
 * values after it through the two cursor helpers; any other word hands the whole list to
 * ParseCreateDefaultVirtualDir. Every command is recorded through the CommandType setter, which
 * rejects a second, different command, so switches of one command combine but two commands cannot.
 * After the loop, any directory given is made absolute and must exist, and callers read the
 * results through the properties only after Parse.
 */
using System.IO;
using System;

namespace ncarpa
{
    /// <summary>
    /// Marks a usage or argument error; Main prints only its message, while other exceptions are
    /// printed whole.
    /// </summary>
    public class EConfigError : Exception
    {
        public EConfigError(string s) : base(s)
        {
        }
    }
    /// <summary>
    /// 命令行参数解释类
    /// </summary>
    public class ConfigArgs
    {
        /// <summary>
        /// Each of these stays null unless its switch or the positional form sets it.
        /// </summary>
        string hostName = null;
        string virtualDir = null;
        string virtualDirName = null;
        string writableDir = null;
        string port = null;
        string dllFilename = null;
        string frameworkVersion = null;
        string webConfigFilename = null;
        string webConfigOutputFilename = null;

        int parseIndex;//当前解释到哪个参数的下标
        string[] args;
        /// <summary>
        /// Stays None until the first command is recorded; later changes go through the guard in
        /// the CommandType setter.
        /// </summary>
        ConfigCommandType commandType = ConfigCommandType.None;
        /// <summary>
        /// Set by -repair, which records no command, so it can be given alongside any of them.
        /// </summary>
        bool isRepair = false;


        /// <summary>
        /// 是不是转义字符：/ -
        /// </summary>
        /// <returns></returns>
        private bool IsSwitch()
        {
            // Only the first character is tested, so -h, /h and \h are all the same switch.
            switch (args[parseIndex][0])
            {
                case '/':
                case '-':
                case '\\':
                    return true;
                default:
                    return false;
            }

        }

        public bool IsRepair
        {
            get { return isRepair; }
        }
        /// <summary>
        /// 获取下一个参数并检查是不是在参数范围内
        /// </summary>
        /// <returns></returns>
        private string CheckGetNextParameter()
        {
            // The cursor sits on the switch, and the pre-increment moves it to the value. For
            // example, with -p 80 where -p is at index 2, the check uses 3, returns args[3] and
            // leaves the cursor at 4, on the next switch.
            if (++parseIndex >= args.Length)
                throw new EConfigError("错误的参数！");

            return args[parseIndex++];
        }

        /// <summary>
        /// Unlike CheckGetNextParameter, this reads the word at the cursor itself and then moves
        /// past it. For -modifywebconfig in out with the switch at 0, the cursor ends at 3.
        /// </summary>
        private string CheckPeekNextParameter()
        {
            if (parseIndex >= args.Length)
                throw new EConfigError("错误的参数！");

            return args[parseIndex++];
        }
        private bool ParseSwitch()
        {
            if (!IsSwitch()) return false;

            // The leading switch character is dropped and the rest is compared exactly, case
            // included.
            string sw = args[parseIndex].Substring(1);
            if (string.IsNullOrEmpty(sw))
            {
                throw new EConfigError("错误的参数！");
            }
            if (sw == "h")//-h
            {
                // -h, -p, -d and -version all record CreateHost, so they can appear together in
                // any order.
                CommandType = ConfigCommandType.CreateHost;
                hostName = CheckGetNextParameter();
            }
            else if (sw == "p")//-p
            {
                CommandType = ConfigCommandType.CreateHost;
                port = CheckGetNextParameter();
            }
            else if (sw == "d")//-d
            {
                CommandType = ConfigCommandType.CreateHost;
                virtualDir = CheckGetNextParameter();
            }
            else if (sw == "version")//-version
            {
                CommandType = ConfigCommandType.CreateHost;
                frameworkVersion = CheckGetNextParameter();
            }
            else if (sw == "r")//-remove
            {
                CommandType = ConfigCommandType.RemoveDir;
                virtualDir = CheckGetNextParameter();
            }
            else if (sw == "sr")//-writable
            {
                CommandType = ConfigCommandType.SetDirWritable;
                writableDir = CheckGetNextParameter();
            }
            else if (sw == "u")//-update
            {
                CommandType = ConfigCommandType.UpdateHostOrVirtual;
                virtualDir = CheckGetNextParameter();
            }
            else if (sw == "v")//-version
            {
                CommandType = ConfigCommandType.ShowDllVersion;
                dllFilename = CheckGetNextParameter();
            }
            else if (sw == "modifywebconfig")//-modifywebconfig
            {
                CommandType = ConfigCommandType.ModifyWebConfig;
                webConfigFilename = CheckGetNextParameter();
                webConfigOutputFilename = CheckPeekNextParameter();
            }
            else if (sw == "help" || sw == "?")
            {
                CommandType = ConfigCommandType.PrintHelp;
                // Takes no value, so only the switch itself is stepped over.
                parseIndex++;
            }
            else if (sw == "repair")
            {
                // Sets the flag without touching CommandType.
                isRepair = true;
                parseIndex++;
            }
            else
            {
                throw new EConfigError("错误的参数！");
            }
            return true;
        }

        /// <summary>
        /// Handles the positional form: a name, then a directory, then optionally -version and a
        /// version, four words in all.
        /// </summary>
        private void ParseCreateDefaultVirtualDir()
        {
            // Allowed only as the first word, so a positional word after any switch is rejected.
            if (parseIndex != 0)
                throw new EConfigError("错误的参数！");

            // Both accepted lengths consume every word, so the Parse loop ends after this call.
            if (args.Length == 2)
            {
                this.CommandType = ConfigCommandType.CreateVirtual;//不带参数，创建缺省虚拟目录（更新已有目录）
                virtualDirName = args[parseIndex++];
                virtualDir = args[parseIndex++];
            }
            else if (args.Length == 4)
            {
                this.CommandType = ConfigCommandType.CreateVirtual;
                virtualDirName = args[parseIndex++];
                virtualDir = args[parseIndex++];
                // The third word must be exactly -version; /version or any other word is rejected
                // here.
                if (args[parseIndex++] == "-version")
                {
                    frameworkVersion = args[parseIndex++];
                    return;
                }
                throw new EConfigError("错误的参数！");
            }
            else
            {
                throw new EConfigError("错误的参数！");
            }
        }
        public ConfigArgs(string[] args)
        {
            this.args = args;
        }
        /// <summary>
        /// 解释参数列表
        /// </summary>
        public void Parse()
        {
            // With no words at all, help is shown.
            if (args.Length == 0)
            {
                CommandType = ConfigCommandType.PrintHelp;
                return;
            }
            // The loop has no step clause because each handler advances parseIndex past what it
            // consumed.
            for (parseIndex = 0; parseIndex < args.Length;)
            {
                if (ParseSwitch())
                {
                    continue;
                }

                ParseCreateDefaultVirtualDir();
            }

            if (!string.IsNullOrEmpty(virtualDir))
            {
                // A relative path is resolved against the current directory, and the existence
                // check applies to -d, -r, -u and the positional form alike.
                virtualDir = Path.GetFullPath(virtualDir);
                if (!Directory.Exists(virtualDir))
                {
                    throw new EConfigError("目录不存在：" + virtualDir);
                }
            }
        }
        //设置端口号
        public string Port
        {
            get { return port; }
            set { port = value; }
        }
        /// <summary>
        /// 设置Carpa3指定目录对Iis有写权限的目录地址
        /// </summary>
        public string WritableDir
        {
            get { return writableDir; }
        }
        /// <summary>
        /// 虚拟目录名称
        /// </summary>
        public string VirtualDirName
        {
            get { return virtualDirName; }
        }
        /// <summary>
        /// 虚拟目录地址
        /// </summary>
        public string VirtualDir
        {
            get
            {
                return virtualDir;
            }
        }
        /// <summary>
        /// 主机名
        /// </summary>
        public string HostName
        {
            get
            {
                return hostName;
            }
        }

        /// <summary>
        /// 命令类型
        /// </summary>
        public ConfigCommandType CommandType
        {
            get
            {
                return commandType;
            }
            set
            {
                // Repeating the same command is allowed, but switching to another throws; for
                // example, -h site -r dir fails at -r.
                if (commandType != ConfigCommandType.None &&
                    commandType != value)
                {
                    throw new EConfigError("错误的命令格式！");
                }
                commandType = value;
            }
        }


        public string FrameworkVersion
        {
            get
            {
                // A null or empty value falls back to the default runtime version.
                if (string.IsNullOrEmpty(frameworkVersion))
                {
                    return "v2.0.50727";
                }
                return frameworkVersion;
            }
        }
        public string DllFileName
        {
            get
            {
                return dllFilename;
            }
        }

        public string WebConfigFilename
        {
            get { return webConfigFilename; }
        }
        public string WebConfigOutputFilename
        {
            get { return webConfigOutputFilename; }
        }
    }
}
