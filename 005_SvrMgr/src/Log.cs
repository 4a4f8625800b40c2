/*
 * Each message becomes one line with local time and a level tag, printed to the console and then
 * appended to SvrMgr.log in the application base directory; Error also appends the exception's
 * message.
 */
using System;
using System.IO;

namespace Carpa.Logging
{
    /// <summary>
    /// 日志：每条一行，带时间，写到控制台，并追加到程序目录下的 SvrMgr.log
    /// </summary>
    public static class Log
    {
        static readonly string LogFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SvrMgr.log");

        public static void Info(string message)
        {
            Write("信息", message);
        }

        public static void Error(string message, Exception ex)
        {
            Write("错误", message + "：" + ex.Message);
        }

        private static void Write(string level, string message)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + level + "] " + message;
            Console.WriteLine(line);
            // Locking the static path string keeps appends from threads of this process apart;
            // other processes are not held off by it.
            lock (LogFile)
            {
                File.AppendAllText(LogFile, line + Environment.NewLine);
            }
        }
    }
}
