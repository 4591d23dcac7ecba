/*
 * Writes timestamped INFO and ERROR lines to a per-program log file. Until InitUserLog runs, every
 * line goes to TextWriter.Null and is discarded. After that, lines are appended to
 * LocalApplicationData/BrilaLix/Logs/<program>.log through a synchronized, auto-flushing writer,
 * so concurrent callers and a crash lose no buffered lines.
 */
using System;
using System.IO;

namespace BrilaLix.Common
{
    public static class Logger
    {
        private static TextWriter s_Writer = TextWriter.Null;

        public static void InitUserLog()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrilaLix", "Logs");
            Directory.CreateDirectory(dir);
            // For a normally started program, FriendlyName is its executable's file name, so
            // HD-UnRegRegCom.exe logs to HD-UnRegRegCom.log.
            string name = Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.FriendlyName) + ".log";
            // FileShare.ReadWrite lets another process, or a second call in this one, open the
            // same file for appending while it is held here.
            s_Writer = TextWriter.Synchronized(new StreamWriter(new FileStream(Path.Combine(dir, name), FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true });
        }

        public static TextWriter GetWriter()
        {
            return s_Writer;
        }

        public static void Info(string format, params object[] args)
        {
            Write("INFO", format, args);
        }

        public static void Error(string format, params object[] args)
        {
            Write("ERROR", format, args);
        }

        private static void Write(string level, string format, object[] args)
        {
            // With no arguments the format is written as is, so literal braces in a plain message
            // do not make string.Format throw.
            string text = args.Length == 0 ? format : string.Format(format, args);
            s_Writer.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}", DateTime.Now, level, text);
        }
    }
}
