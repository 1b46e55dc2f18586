/*
 * Reaches libsndfile through P/Invoke and picks the Windows or the Unix import set once, from the
 * OS platform. A caller opens a file with wchar_open, which fills an SF_INFO and returns a handle.
 * The caller then uses seek and read_float on that handle and ends with close. Every public
 * wrapper passes its arguments unchanged to the matching native call and returns the native
 * result.
 */
using System;
using System.Runtime.InteropServices;

namespace PrileFen.DotNetWrappers
{
    // libsndfile: libsndfile-1.dll on Windows (with its UTF-16 sf_wchar_open), libsndfile.so.1 elsewhere (sf_open, UTF-8 paths).
    public static class LibSndFileWrapper
    {
        /// <summary>
        /// Sequential layout keeps the fields in declaration order, so the native library can write
        /// the struct directly. The 64-bit frames field comes first, followed by five ints.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SF_INFO
        {
            public long frames;
            public int samplerate;
            public int channels;
            public int format;
            public int sections;
            public int seekable;
        }

        public static class SFConstants
        {
            /// <summary>
            /// SFM_READ is the mode passed to open for reading; SEEK_SET makes seek count frames
            /// from the start of the file.
            /// </summary>
            public const int SFM_READ = 0x10;
            public const int SEEK_SET = 0;
        }

        public static class SFNativeMethods
        {
            /// <summary>
            /// The platform test runs once, when the type initializes, and every wrapper branches
            /// on its result.
            /// </summary>
            private static readonly bool s_windows = Environment.OSVersion.Platform == PlatformID.Win32NT;

            public static IntPtr wchar_open(string path, int mode, ref SF_INFO info)
            {
                // Both branches fill info through the ref parameter. On Unix the path is passed
                // through sf_open instead, marshalled as 8-bit text.
                return s_windows ? Windows.sf_wchar_open(path, mode, ref info) : Unix.sf_open(path, mode, ref info);
            }

            // frames: the position to go to, whence: SEEK_SET etc.; returns the new position or -1
            public static long seek(IntPtr sndfile, long frames, int whence)
            {
                return s_windows ? Windows.sf_seek(sndfile, frames, whence) : Unix.sf_seek(sndfile, frames, whence);
            }

            // items: the number of samples (frames x channels) to read; returns the number read
            public static long read_float(IntPtr sndfile, float[] buffer, long items)
            {
                // The buffer must hold at least items floats; for example, reading 1024 stereo
                // frames needs items = 2048. The [Out] attribute copies what the native code wrote
                // back into the array.
                return s_windows ? Windows.sf_read_float(sndfile, buffer, items) : Unix.sf_read_float(sndfile, buffer, items);
            }

            public static int close(IntPtr sndfile)
            {
                return s_windows ? Windows.sf_close(sndfile) : Unix.sf_close(sndfile);
            }

            private static class Windows
            {
                private const string Lib = "libsndfile-1.dll";
                /// <summary>
                /// Cdecl matches the C exports, and CharSet.Unicode passes the path as UTF-16,
                /// which is the form sf_wchar_open takes.
                /// </summary>
                [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
                public static extern IntPtr sf_wchar_open(string path, int mode, ref SF_INFO info);
                [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
                public static extern long sf_seek(IntPtr sndfile, long frames, int whence);
                [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
                public static extern long sf_read_float(IntPtr sndfile, [Out] float[] buffer, long items);
                [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
                public static extern int sf_close(IntPtr sndfile);
            }

            private static class Unix
            {
                private const string Lib = "libsndfile.so.1";
                [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
                public static extern IntPtr sf_open(string path, int mode, ref SF_INFO info);
                [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
                public static extern long sf_seek(IntPtr sndfile, long frames, int whence);
                [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
                public static extern long sf_read_float(IntPtr sndfile, [Out] float[] buffer, long items);
                [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
                public static extern int sf_close(IntPtr sndfile);
            }
        }
    }
}
