/*
 * All writes pass through one lock that guards the shared writer. PLogInit must run first for
 * lines to reach a file; before it, or after PLogClose, Write sends each line to the trace
 * listeners instead. The P-prefixed helpers add a local timestamp when named Dated, and they apply
 * string.Format only when arguments are given, so a message containing braces and no arguments is
 * written as it stands.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace PrileFen
{
    // The application log: one text file in the log folder, a new numbered one each run.
    public static class PLogUtil
    {
        private static readonly object s_lock = new object();
        private static string s_folder;
        private static StreamWriter s_writer;

        // Opens <folder>/<prefix>NNN.txt (the next of max numbered files) and returns its path.
        public static string PLogInit(string folder, string prefix, int max)
        {
            lock (s_lock)
            {
                // Any earlier writer is closed first, so a second PLogInit switches files and does
                // not leave the old file open.
                PLogClose();
                Directory.CreateDirectory(folder);
                s_folder = folder;
                string path = CreateNumberedPath(folder, prefix, max, 3);
                // false overwrites any earlier content of the reused numbered file, and AutoFlush
                // writes each line to disk at once.
                s_writer = new StreamWriter(path, false, Encoding.UTF8) { AutoFlush = true };
                return path;
            }
        }

        public static void PLogClose()
        {
            lock (s_lock)
            {
                if (s_writer != null)
                    s_writer.Close();
                s_writer = null;
            }
        }

        // The log folder; before PLogInit a folder under the temp folder.
        public static string PLogFolder()
        {
            // The folder is created on every call, so the returned path always exists.
            string folder = s_folder ?? Path.Combine(Path.GetTempPath(), "IXRERA Logs");
            Directory.CreateDirectory(folder);
            return folder;
        }

        // <folder>/<prefix>NNN.txt numbered 1..max: the one after the most recently written, or 1.
        public static string CreateNumberedPath(string folder, string prefix, int max, int digits)
        {
            Func<int, string> pathOf = n => Path.Combine(folder, prefix + n.ToString("D" + digits) + ".txt");
            // With max 3, files 001 and 002 present and 002 written last, latest is 2 and 003 is
            // chosen. If 003 is newest, 3 % 3 + 1 wraps to 001. If no file exists, FirstOrDefault
            // gives 0 and 001 is chosen.
            int latest = Enumerable.Range(1, max).Where(n => File.Exists(pathOf(n)))
                                   .OrderByDescending(n => File.GetLastWriteTimeUtc(pathOf(n))).FirstOrDefault();
            return pathOf(latest % max + 1);
        }

        public static void PLog(string format, params object[] args)
        {
            Write(Text(format, args));
        }

        public static void PDatedLog(string format, params object[] args)
        {
            Write(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + Text(format, args));
        }

        public static void PDatedLogMs(string format, params object[] args)
        {
            Write(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + Text(format, args));
        }

        public static void PDatedLogMsg(string message)
        {
            PDatedLog(message);
        }

        public static void PLogException(Exception e)
        {
            PDatedLog("Exception: " + e);
        }

        public static void PLogMethodInvocation(MethodBase method)
        {
            // Writes Type.Method, or only the method name when there is no declaring type.
            PDatedLog((method.DeclaringType != null ? method.DeclaringType.Name + "." : "") + method.Name);
        }

        private static string Text(string format, object[] args)
        {
            return args == null || args.Length == 0 ? format : string.Format(format, args);
        }

        private static void Write(string line)
        {
            lock (s_lock)
            {
                if (s_writer != null)
                    s_writer.WriteLine(line);
                else
                    System.Diagnostics.Trace.WriteLine(line);
            }
        }
    }
}
