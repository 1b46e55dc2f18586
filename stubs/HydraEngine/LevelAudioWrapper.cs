// Stand-in for the maker's native audio leveller, which can't be had: levels the loudness of a
// WAV over time with ffmpeg's dynamic audio normaliser, keeping its rate and channels, as 16-bit WAV.
using System;

namespace PrileFen.DotNetWrappers
{
    public static class LevelAudioWrapper
    {
        // src, dst: UTF-8 paths, NUL-terminated; 0 on success
        public static int level(byte[] src, byte[] dst, ProgressDelegate progress)
        {
            try
            {
                string source = HydraNativeMethods.ReadText(src);
                FFmpeg.Convert(source, HydraNativeMethods.ReadText(dst), ".wav", "-af dynaudnorm -c:a pcm_s16le",
                    FFmpeg.Duration(source), p => progress?.Invoke(p, IntPtr.Zero));
                return 0;
            }
            catch (Exception)
            {
                return 1;
            }
        }
    }
}
