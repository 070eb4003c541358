using System;
using System.IO;

namespace SelsaRen.Common.Logging
{
    /// <summary>
    /// Appends lines to LogFolder\LogFileName. Errors are written at every level; the file is
    /// started afresh once it is past MaxLogSize, and a failure to log is swallowed.
    /// </summary>
    public static class Logger
    {
        public static string LogFolder { get; set; }

        public static string LogFileName { get; set; }

        public static LoggingLevel Level { get; set; }

        public static long MaxLogSize { get; set; }

        public static void Error(string format, params object[] args)
        {
            try
            {
                Directory.CreateDirectory(LogFolder);
                var path = Path.Combine(LogFolder, LogFileName);
                if (File.Exists(path) && new FileInfo(path).Length > MaxLogSize)
                {
                    File.Delete(path);
                }

                File.AppendAllText(path, string.Format("{0:yyyy-MM-dd HH:mm:ss} ERROR {1}{2}", DateTime.Now, string.Format(format, args), Environment.NewLine));
            }
            catch { }
        }
    }
}
