// Stand-in for the FFmpeg libraries that the maker's native media code links in: runs the
// ffprobe and ffmpeg programs (beside the assembly on Windows, as WELSATROModel bundles them; from PATH elsewhere).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("HydraEngine")]

namespace PE3FFMPEGMediaProp
{
    internal static class FFTools
    {
        public static string ToolPath(string name)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return name;
            return Path.Combine(Path.GetDirectoryName(typeof(FFTools).Assembly.Location), name + ".exe");
        }

        // Runs the tool, hands each line of its standard output to onLine, returns its exit code (-1 if it can't start).
        public static int Run(string name, string arguments, Action<string> onLine)
        {
            var info = new ProcessStartInfo(ToolPath(name), arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            try
            {
                using (Process process = Process.Start(info))
                {
                    process.ErrorDataReceived += (s, e) => { };
                    process.BeginErrorReadLine();
                    string line;
                    while ((line = process.StandardOutput.ReadLine()) != null)
                        onLine(line);
                    process.WaitForExit();
                    return process.ExitCode;
                }
            }
            catch (Exception)
            {
                return -1;
            }
        }

        public static string Quote(string path)
        {
            return "\"" + path + "\"";
        }

        // ffprobe's flat output: format.* and streams.stream.N.* keys; null if the file can't be read.
        public static ProbeInfo Probe(string path)
        {
            var probe = new ProbeInfo();
            int rc = Run("ffprobe", "-v error -show_format -show_streams -of flat " + Quote(path), line =>
            {
                int eq = line.IndexOf('=');
                if (eq < 0)
                    return;
                string key = line.Substring(0, eq);
                string value = line.Substring(eq + 1).Trim('"');
                if (key.StartsWith("format."))
                    probe.Format[key.Substring(7)] = value;
                else if (key.StartsWith("streams.stream."))
                {
                    string rest = key.Substring(15);
                    int dot = rest.IndexOf('.');
                    int index = int.Parse(rest.Substring(0, dot), CultureInfo.InvariantCulture);
                    while (probe.Streams.Count <= index)
                        probe.Streams.Add(new Dictionary<string, string>());
                    probe.Streams[index][rest.Substring(dot + 1)] = value;
                }
            });
            return rc == 0 && probe.Streams.Count > 0 ? probe : null;
        }
    }

    internal class ProbeInfo
    {
        public readonly Dictionary<string, string> Format = new Dictionary<string, string>();
        public readonly List<Dictionary<string, string>> Streams = new List<Dictionary<string, string>>();

        public Dictionary<string, string> Video
        {
            get { return Streams.FirstOrDefault(s => Get(s, "codec_type") == "video" && Get(s, "disposition.attached_pic") != "1"); }
        }

        public List<Dictionary<string, string>> Audio
        {
            get { return Streams.Where(s => Get(s, "codec_type") == "audio").ToList(); }
        }

        public static string Get(Dictionary<string, string> values, string key)
        {
            string value;
            if (values == null || !values.TryGetValue(key, out value) || value == "N/A" || value == "unknown" || value == "")
                return null;
            return value;
        }

        public static bool GetLong(Dictionary<string, string> values, string key, out long result)
        {
            return long.TryParse(Get(values, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out result);
        }

        public static bool GetDouble(Dictionary<string, string> values, string key, out double result)
        {
            return double.TryParse(Get(values, key), NumberStyles.Float, CultureInfo.InvariantCulture, out result);
        }

        // "30000/1001" or "16:15"; false for a missing or zero ratio.
        public static bool GetRatio(Dictionary<string, string> values, string key, out double result)
        {
            result = 0;
            string text = Get(values, key);
            if (text == null)
                return false;
            string[] parts = text.Split('/', ':');
            double num, den;
            if (parts.Length != 2
                || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out num)
                || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out den)
                || num == 0 || den == 0)
                return false;
            result = num / den;
            return true;
        }

        // A tag of the file or of any stream (the timecode sits on a tmcd data stream in QuickTime files).
        public string Tag(string name)
        {
            return Get(Format, "tags." + name) ?? Streams.Select(s => Get(s, "tags." + name)).FirstOrDefault(v => v != null);
        }
    }
}
