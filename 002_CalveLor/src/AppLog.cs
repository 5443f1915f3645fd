/*
 * The agent's log: one line per entry appended to agent.log under the user's local application
 * data, cut over to agent.old.log past 1 MiB. Logging never throws, since it runs inside catch
 * blocks and on pool threads.
 */
using System;
using System.IO;

namespace CalveLor
{
    internal static class AppLog
    {
        const long MaxBytes = 1024 * 1024;
        static readonly object Sync = new object();

        public static void Info(string message) { Write("INFO", message, null); }

        public static void Error(string message, Exception ex) { Write("ERROR", message, ex); }

        static void Write(string level, string message, Exception ex)
        {
            try
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalveLor", "logs");
                string path = Path.Combine(folder, "agent.log");
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] " + message
                    + (ex == null ? "" : " | " + ex.GetType().Name + ": " + ex.Message) + Environment.NewLine;
                lock (Sync)
                {
                    Directory.CreateDirectory(folder);
                    var info = new FileInfo(path);
                    if (info.Exists && info.Length > MaxBytes)
                    {
                        string old = Path.Combine(folder, "agent.old.log");
                        File.Delete(old);
                        File.Move(path, old);
                    }
                    File.AppendAllText(path, line);
                }
            }
            catch
            {
            }
        }
    }
}
