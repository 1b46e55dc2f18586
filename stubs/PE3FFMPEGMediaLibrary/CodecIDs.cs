// Part of the stand-in for the maker's native FFmpeg property reader: the codec ids and profile
// numbers of the FFmpeg version it was built with, which the callers compare with
// (MediaPropertiesFFMPeg.CodecID_DVVIDEO 0x19, CodecID_PRORES 0x95, the PCM range 0x10000..0x10FFF).
// Codecs that aren't listed have no id.
using System.Collections.Generic;

namespace PE3FFMPEGMediaProp
{
    internal static unsafe class CodecIDs
    {
        public const int ProfileH264Intra = 0x800;

        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>
        {
            { "mpeg1video", 1 }, { "mpeg2video", 2 }, { "mjpeg", 8 }, { "mpeg4", 13 }, { "rawvideo", 14 },
            { "dvvideo", 0x19 }, { "h264", 28 }, { "prores", 0x95 },
            { "mp2", 0x15000 }, { "mp3", 0x15001 }, { "aac", 0x15002 }, { "ac3", 0x15003 }, { "dts", 0x15004 }, { "vorbis", 0x15005 },
        };

        // the PCM codecs in their order from 0x10000 on
        private static readonly string[] s_pcm =
        {
            "pcm_s16le", "pcm_s16be", "pcm_u16le", "pcm_u16be", "pcm_s8", "pcm_u8", "pcm_mulaw", "pcm_alaw",
            "pcm_s32le", "pcm_s32be", "pcm_u32le", "pcm_u32be", "pcm_s24le", "pcm_s24be", "pcm_u24le", "pcm_u24be",
            "pcm_s24daud", "pcm_zork", "pcm_s16le_planar", "pcm_dvd", "pcm_f32be", "pcm_f32le", "pcm_f64be", "pcm_f64le",
            "pcm_bluray", "pcm_lxf", "s302m", "pcm_s8_planar",
        };

        public static bool Find(string codecName, int* id)
        {
            if (codecName == null)
                return false;
            int pcm = System.Array.IndexOf(s_pcm, codecName);
            if (pcm >= 0)
            {
                *id = 0x10000 + pcm;
                return true;
            }
            return s_ids.TryGetValue(codecName, out *id);
        }

        private static readonly Dictionary<string, int> s_h264Profiles = new Dictionary<string, int>
        {
            { "Baseline", 66 }, { "Constrained Baseline", 66 | 0x200 }, { "Main", 77 }, { "Extended", 88 },
            { "High", 100 }, { "High 10", 110 }, { "High 10 Intra", 110 | ProfileH264Intra },
            { "High 4:2:2", 122 }, { "High 4:2:2 Intra", 122 | ProfileH264Intra },
            { "High 4:4:4 Predictive", 244 }, { "High 4:4:4 Intra", 244 | ProfileH264Intra }, { "CAVLC 4:4:4", 44 },
        };

        private static readonly Dictionary<string, int> s_proresProfiles = new Dictionary<string, int>
        {
            { "Proxy", 0 }, { "LT", 1 }, { "Standard", 2 }, { "HQ", 3 }, { "4444", 4 }, { "XQ", 5 },
        };

        public static bool Profile(string codecName, string profileName, int* profile)
        {
            if (profileName == null)
                return false;
            if (int.TryParse(profileName, out *profile))
                return true;
            // Only the H.264 and ProRes profile names listed here are known. FFmpeg also defines
            // profiles for other codecs, such as AAC and MPEG-2, and their names give false in
            // this stub.
            Dictionary<string, int> names = codecName == "h264" ? s_h264Profiles : codecName == "prores" ? s_proresProfiles : null;
            return names != null && names.TryGetValue(profileName, out *profile);
        }
    }
}
