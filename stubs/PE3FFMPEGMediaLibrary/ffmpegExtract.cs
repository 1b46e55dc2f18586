// Stand-in for the maker's native FFmpeg audio extractor (SolriVel::ffmpegExtract), which
// DorteNia.AudioExtracter constructs in unmanaged memory: the ffmpeg program does the work.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using PE3FFMPEGMediaProp;

namespace SolriVel
{
    public struct ffmpegExtract
    {
        // Writes the first audio track of the inputs, one after the other, mixed to mono 16-bit PCM
        // at sampleRate, as a WAV file (flag: WELSATROModel passes false; unused here). Returns 0 on success.
        public int extract(List<string> inputs, string output, int sampleRate, bool flag, Action<float> progress)
        {
            if (inputs == null || inputs.Count == 0)
                return -1;

            double total = 0;
            var arguments = new StringBuilder("-v error -nostdin -y");
            var filter = new StringBuilder();
            for (int i = 0; i < inputs.Count; i++)
            {
                ProbeInfo info = FFTools.Probe(inputs[i]);
                double seconds;
                if (info == null || info.Audio.Count == 0)
                    return -2;
                if (ProbeInfo.GetDouble(info.Format, "duration", out seconds))
                    total += seconds;
                arguments.Append(" -i ").Append(FFTools.Quote(inputs[i]));
                filter.AppendFormat(CultureInfo.InvariantCulture,
                    "[{0}:a:0]aresample={1},aformat=sample_fmts=s16:channel_layouts=mono[a{0}];", i, sampleRate);
            }
            for (int i = 0; i < inputs.Count; i++)
                filter.AppendFormat("[a{0}]", i);
            filter.AppendFormat("concat=n={0}:v=0:a=1[out]", inputs.Count);

            arguments.Append(" -filter_complex \"").Append(filter).Append("\" -map \"[out]\"");
            arguments.Append(" -c:a pcm_s16le -fflags +bitexact -f wav -progress pipe:1 -nostats ").Append(FFTools.Quote(output));

            int rc = FFTools.Run("ffmpeg", arguments.ToString(), line =>
            {
                long us;
                if (progress != null && total > 0 && line.StartsWith("out_time_us=")
                    && long.TryParse(line.Substring(12), NumberStyles.Integer, CultureInfo.InvariantCulture, out us))
                    progress((float)Math.Min(1.0, Math.Max(0.0, us / 1e6 / total)));
            });
            if (rc != 0)
                return rc == -1 ? -3 : rc;
            if (progress != null)
                progress(1f);
            return 0;
        }
    }
}
