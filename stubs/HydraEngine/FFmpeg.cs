// Part of the stand-in for the maker's native sync engine and audio leveller: runs the ffmpeg and
// ffprobe programs (found on the PATH) for the drift corrector and the leveller.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace PrileFen.DotNetWrappers
{
    internal static class FFmpeg
    {
        public static double Duration(string path)
        {
            string output = Run("ffprobe", "-v error -show_entries format=duration -of default=nw=1:nk=1 " + Quote(path), null);
            return Double.Parse(output.Trim(), CultureInfo.InvariantCulture);
        }

        // ffmpeg -i src <args> into a file of the given extension, then copied over dst (which may be a
        // temporary file whose name says nothing of the format); progress from 0 to 1 over totalSeconds.
        public static void Convert(string src, string dst, string extension, string args, double totalSeconds, Action<float> progress)
        {
            string temp = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(dst)), Path.GetFileNameWithoutExtension(dst) + ".ffmpeg" + extension);
            try
            {
                Run("ffmpeg", "-nostdin -v error -y -progress pipe:1 -nostats -i " + Quote(src) + " " + args + " " + Quote(temp), line =>
                {
                    long us;
                    if (progress != null && totalSeconds > 0 && line.StartsWith("out_time_us=")
                        && Int64.TryParse(line.Substring(12), NumberStyles.Integer, CultureInfo.InvariantCulture, out us))
                        progress((float)Math.Max(0.0, Math.Min(1.0, us / 1e6 / totalSeconds)));
                });
                File.Copy(temp, dst, true);
                progress?.Invoke(1.0f);
            }
            finally
            {
                File.Delete(temp);
            }
        }

        static string Run(string program, string arguments, Action<string> onLine)
        {
            ProcessStartInfo info = new ProcessStartInfo(program, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true,
            };
            StringBuilder output = new StringBuilder(), errors = new StringBuilder();
            using (Process process = Process.Start(info))
            {
                process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (errors) errors.AppendLine(e.Data); };
                process.BeginErrorReadLine();
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null)
                {
                    output.AppendLine(line);
                    onLine?.Invoke(line);
                }
                process.WaitForExit();
                if (process.ExitCode != 0)
                    lock (errors)
                        throw new InvalidOperationException(program + " failed (" + process.ExitCode + "): " + errors.ToString().Trim());
            }
            return output.ToString();
        }

        static string Quote(string path) { return "\"" + path.Replace("\"", "\\\"") + "\""; }
    }
}
