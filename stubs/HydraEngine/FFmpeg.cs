// Part of the stand-in for the maker's native sync engine and audio leveller: runs the ffmpeg and
// ffprobe programs (through the FFmpeg stand-in's FFTools) for the drift corrector and the leveller.
using System;
using System.Globalization;
using System.IO;
using PE3FFMPEGMediaProp;

namespace PrileFen.DotNetWrappers
{
    internal static class FFmpeg
    {
        public static double Duration(string path)
        {
            ProbeInfo info = FFTools.Probe(path);
            double seconds;
            if (info == null || !ProbeInfo.GetDouble(info.Format, "duration", out seconds))
                throw new InvalidDataException("no duration: " + path);
            return seconds;
        }

        // ffmpeg -i src <args> into a file of the given extension, then copied over dst (which may be a
        // temporary file whose name says nothing of the format); progress from 0 to 1 over totalSeconds.
        public static void Convert(string src, string dst, string extension, string args, double totalSeconds, Action<float> progress)
        {
            string temp = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(dst)), Path.GetFileNameWithoutExtension(dst) + ".ffmpeg" + extension);
            try
            {
                int rc = FFTools.Run("ffmpeg", "-nostdin -v error -y -progress pipe:1 -nostats -i " + FFTools.Quote(src) + " " + args + " " + FFTools.Quote(temp), line =>
                {
                    long us;
                    if (progress != null && totalSeconds > 0 && line.StartsWith("out_time_us=")
                        && Int64.TryParse(line.Substring(12), NumberStyles.Integer, CultureInfo.InvariantCulture, out us))
                        progress((float)Math.Max(0.0, Math.Min(1.0, us / 1e6 / totalSeconds)));
                });
                if (rc != 0)
                    throw new InvalidOperationException("ffmpeg failed (" + rc + ")");
                File.Copy(temp, dst, true);
                progress?.Invoke(1.0f);
            }
            finally
            {
                File.Delete(temp);
            }
        }
    }
}
