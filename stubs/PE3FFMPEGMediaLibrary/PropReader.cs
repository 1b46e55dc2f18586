// Stand-in for the maker's native FFmpeg property reader (PE3FFMPEGMediaProp::PropReader), which
// DorteNia.MediaPropertiesFFMPeg constructs in unmanaged memory: reads the properties with ffprobe.
// Each getter returns 0 and writes its value when the file has it, -1 otherwise.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace PE3FFMPEGMediaProp
{
    public unsafe struct PropReader
    {
        private IntPtr m_probe; // GCHandle of the ProbeInfo read by open()

        private ProbeInfo Info
        {
            get { return m_probe == IntPtr.Zero ? null : (ProbeInfo)GCHandle.FromIntPtr(m_probe).Target; }
        }

        // The main stream: the video, or the first audio stream of an audio file.
        private Dictionary<string, string> Main
        {
            get { ProbeInfo info = Info; return info == null ? null : info.Video ?? info.Audio.FirstOrDefault(); }
        }

        private Dictionary<string, string> FirstAudio
        {
            get { ProbeInfo info = Info; return info == null ? null : info.Audio.FirstOrDefault(); }
        }

        public int open(char* fileName, bool isWav)
        {
            close();
            ProbeInfo info = FFTools.Probe(new string(fileName));
            if (info == null)
                return -1;
            m_probe = GCHandle.ToIntPtr(GCHandle.Alloc(info));
            return 0;
        }

        public void close()
        {
            if (m_probe != IntPtr.Zero)
                GCHandle.FromIntPtr(m_probe).Free();
            m_probe = IntPtr.Zero;
        }

        // Durations count ticks of the stream's time base; Timebase gives ticks per second.
        private int StreamDuration(Dictionary<string, string> stream, long* value)
        {
            double timebase;
            if (StreamTimebase(stream, &timebase) != 0)
                return -1;
            long ticks;
            double seconds;
            if (!ProbeInfo.GetLong(stream, "duration_ts", out ticks))
            {
                if (!ProbeInfo.GetDouble(stream, "duration", out seconds) && !ProbeInfo.GetDouble(Info.Format, "duration", out seconds))
                    return -1;
                ticks = (long)Math.Round(seconds * timebase);
            }
            *value = ticks;
            return 0;
        }

        private static int StreamTimebase(Dictionary<string, string> stream, double* value)
        {
            double timeBase;
            if (!ProbeInfo.GetRatio(stream, "time_base", out timeBase))
                return -1;
            *value = 1.0 / timeBase;
            return 0;
        }

        private static int Int(Dictionary<string, string> stream, string key, int* value)
        {
            long v;
            if (!ProbeInfo.GetLong(stream, key, out v))
                return -1;
            *value = (int)v;
            return 0;
        }

        public int getDuration(long* value) { return StreamDuration(Main, value); }
        public int getTimebase(double* value) { return StreamTimebase(Main, value); }
        public int getAudioDuration(long* value) { return StreamDuration(FirstAudio, value); }
        public int getAudioTimebase(double* value) { return StreamTimebase(FirstAudio, value); }

        public int getWidth(long* value) { return ProbeInfo.GetLong(Info?.Video, "width", out *value) ? 0 : -1; }
        public int getHeight(long* value) { return ProbeInfo.GetLong(Info?.Video, "height", out *value) ? 0 : -1; }

        public int getFrameRate(double* value)
        {
            Dictionary<string, string> video = Info?.Video;
            return ProbeInfo.GetRatio(video, "avg_frame_rate", out *value) || ProbeInfo.GetRatio(video, "r_frame_rate", out *value) ? 0 : -1;
        }

        // 0 progressive, 1 top (odd) field first, 2 bottom (even) field first
        public int getFieldDominance(int* value)
        {
            switch (ProbeInfo.Get(Info?.Video, "field_order"))
            {
                case "progressive": *value = 0; return 0;
                case "tt": case "tb": *value = 1; return 0;
                case "bb": case "bt": *value = 2; return 0;
                default: return -1;
            }
        }

        public int getPixelAspectRatio(double* value) { return ProbeInfo.GetRatio(Info?.Video, "sample_aspect_ratio", out *value) ? 0 : -1; }

        public int getAnamorphic(bool* value)
        {
            double par;
            if (getPixelAspectRatio(&par) != 0)
                return -1;
            *value = Math.Abs(par - 1.0) > 0.001;
            return 0;
        }

        public int getAudioSampleRate(int* value) { return Int(FirstAudio, "sample_rate", value); }
        public int getChannelCount(int* value) { return Int(FirstAudio, "channels", value); }

        public int getAudioSampleDepth(int* value)
        {
            Dictionary<string, string> audio = FirstAudio;
            int bits = 0;
            if (Int(audio, "bits_per_raw_sample", &bits) != 0 || bits <= 0)
                if (Int(audio, "bits_per_sample", &bits) != 0 || bits <= 0)
                    return -1;
            *value = bits;
            return 0;
        }

        public int getAudioTrackCount(int* value)
        {
            if (Info == null)
                return -1;
            *value = Info.Audio.Count;
            return 0;
        }

        // The channel count of each audio track, as many as fit.
        public int getAudioTracks(int* tracks, int count)
        {
            if (Info == null)
                return -1;
            List<Dictionary<string, string>> audio = Info.Audio;
            for (int i = 0; i < count && i < audio.Count; i++)
                Int(audio[i], "channels", tracks + i);
            return 0;
        }

        // FFmpeg's channel-layout masks for the layouts ffprobe names
        private static readonly Dictionary<string, int> s_layouts = new Dictionary<string, int>
        {
            { "mono", 0x4 }, { "stereo", 0x3 }, { "2.1", 0xB }, { "quad", 0x33 },
            { "5.0", 0x37 }, { "5.1", 0x3F }, { "5.1(side)", 0x60F }, { "7.1", 0x63F },
        };

        public int getAudioLayout(int* value)
        {
            string name = ProbeInfo.Get(FirstAudio, "channel_layout");
            return name != null && s_layouts.TryGetValue(name, out *value) ? 0 : -1;
        }

        // 0 when the file has video, 1 when it only has audio (FFmpeg's media types)
        public int getMediaType(int* value)
        {
            ProbeInfo info = Info;
            if (info == null || (info.Video == null && info.Audio.Count == 0))
                return -1;
            *value = info.Video != null ? 0 : 1;
            return 0;
        }

        public int getProfile(int* value)
        {
            Dictionary<string, string> video = Info?.Video;
            return CodecIDs.Profile(ProbeInfo.Get(video, "codec_name"), ProbeInfo.Get(video, "profile"), value) ? 0 : -1;
        }

        public bool isAVCIntra()
        {
            int profile;
            Dictionary<string, string> video = Info?.Video;
            return ProbeInfo.Get(video, "codec_name") == "h264" && getProfile(&profile) == 0 && (profile & CodecIDs.ProfileH264Intra) != 0;
        }

        public int getAudioCodecID(int* value) { return CodecIDs.Find(ProbeInfo.Get(FirstAudio, "codec_name"), value) ? 0 : -1; }
        public int getVideoCodecID(int* value) { return CodecIDs.Find(ProbeInfo.Get(Info?.Video, "codec_name"), value) ? 0 : -1; }

        public string getTimeCode() { return Info?.Tag("timecode"); }
        public string getFormat() { return ProbeInfo.Get(Info?.Format, "format_name"); }
        public string getMediaCreationDate() { return Info?.Tag("creation_time"); }
    }
}
