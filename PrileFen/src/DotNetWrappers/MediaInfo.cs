/*
 * Wraps one native MediaInfo handle. The constructor creates it, Open binds a file, and Get,
 * Option and Inform read text back. Close closes the file, deletes the handle and zeroes the
 * field, so any later Close returns at once. Each call picks the Windows or the Unix import set
 * through a platform flag that is computed once per process, and native strings are read as ANSI
 * text.
 */
using System;
using System.Runtime.InteropServices;

namespace PrileFen.DotNetWrappers
{
    // MediaInfo's stream kinds, with the library's numbers.
    public enum StreamKind
    {
        /// <summary>
        /// Get casts these values straight to IntPtr, so each value must equal the number the
        /// library uses for that kind.
        /// </summary>
        General = 0,
        Video = 1,
        Audio = 2,
        Text = 3,
        Other = 4,
        Image = 5,
        Menu = 6,
    }

    // The MediaInfo library (MediaInfo.dll on Windows, libmediainfo.so.0 elsewhere), through its 8-bit MediaInfoA_ calls.
    public class MediaInfo
    {
        private static readonly bool s_windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
        /// <summary>
        /// This field becomes IntPtr.Zero once Close has run, and Close checks for that value to
        /// skip a repeated close and delete.
        /// </summary>
        private IntPtr m_handle;

        public MediaInfo()
        {
            m_handle = s_windows ? Windows.MediaInfoA_New() : Unix.MediaInfoA_New();
        }

        // 1 if the file was opened, 0 otherwise
        public int Open(string fileName)
        {
            // The native IntPtr result is narrowed to int.
            return (int)(s_windows ? Windows.MediaInfoA_Open(m_handle, fileName) : Unix.MediaInfoA_Open(m_handle, fileName));
        }

        // The text of a parameter of a stream, "" when the file has none.
        public string Get(StreamKind kind, int streamNumber, string parameter)
        {
            // The parameter is looked up by name within the chosen stream. Callers pass 0-based
            // stream numbers, as AVAssetBuilder_MediaInfo does.
            IntPtr text = s_windows ? Windows.MediaInfoA_Get(m_handle, (IntPtr)kind, (IntPtr)streamNumber, parameter, (IntPtr)1, (IntPtr)0)
                                    : Unix.MediaInfoA_Get(m_handle, (IntPtr)kind, (IntPtr)streamNumber, parameter, (IntPtr)1, (IntPtr)0);
            // A null pointer becomes null in PtrToStringAnsi and then "", so a missing value such
            // as an absent "BitDepth" reaches callers as "", never as null.
            return Marshal.PtrToStringAnsi(text) ?? "";
        }

        /// <summary>
        /// The value defaults to ""; for example, the builder calls Option("Complete") before
        /// Inform. The library's reply comes back as text.
        /// </summary>
        public string Option(string option, string value = "")
        {
            return Marshal.PtrToStringAnsi(s_windows ? Windows.MediaInfoA_Option(m_handle, option, value) : Unix.MediaInfoA_Option(m_handle, option, value));
        }

        /// <summary>
        /// Returns the whole report as one text, with its detail set by earlier Option calls.
        /// </summary>
        public string Inform()
        {
            return Marshal.PtrToStringAnsi(s_windows ? Windows.MediaInfoA_Inform(m_handle, IntPtr.Zero) : Unix.MediaInfoA_Inform(m_handle, IntPtr.Zero));
        }

        public void Close()
        {
            if (m_handle == IntPtr.Zero)
                return;
            // The file is closed first and the handle is then deleted, so no call through the
            // handle follows its deletion.
            if (s_windows) { Windows.MediaInfoA_Close(m_handle); Windows.MediaInfoA_Delete(m_handle); }
            else { Unix.MediaInfoA_Close(m_handle); Unix.MediaInfoA_Delete(m_handle); }
            m_handle = IntPtr.Zero;
        }

        private static class Windows
        {
            private const string Lib = "MediaInfo.dll";
            [DllImport(Lib)] public static extern IntPtr MediaInfoA_New();
            /// <summary>
            /// CharSet.Ansi marshals the strings as 8-bit text, to match the A-suffixed exports.
            /// </summary>
            [DllImport(Lib, CharSet = CharSet.Ansi)] public static extern IntPtr MediaInfoA_Open(IntPtr handle, string fileName);
            [DllImport(Lib, CharSet = CharSet.Ansi)] public static extern IntPtr MediaInfoA_Get(IntPtr handle, IntPtr kind, IntPtr number, string parameter, IntPtr infoKind, IntPtr searchKind);
            [DllImport(Lib, CharSet = CharSet.Ansi)] public static extern IntPtr MediaInfoA_Option(IntPtr handle, string option, string value);
            [DllImport(Lib)] public static extern IntPtr MediaInfoA_Inform(IntPtr handle, IntPtr reserved);
            [DllImport(Lib)] public static extern void MediaInfoA_Close(IntPtr handle);
            [DllImport(Lib)] public static extern void MediaInfoA_Delete(IntPtr handle);
        }

        private static class Unix
        {
            private const string Lib = "libmediainfo.so.0";
            [DllImport(Lib)] public static extern IntPtr MediaInfoA_New();
            [DllImport(Lib, CharSet = CharSet.Ansi)] public static extern IntPtr MediaInfoA_Open(IntPtr handle, string fileName);
            [DllImport(Lib, CharSet = CharSet.Ansi)] public static extern IntPtr MediaInfoA_Get(IntPtr handle, IntPtr kind, IntPtr number, string parameter, IntPtr infoKind, IntPtr searchKind);
            [DllImport(Lib, CharSet = CharSet.Ansi)] public static extern IntPtr MediaInfoA_Option(IntPtr handle, string option, string value);
            [DllImport(Lib)] public static extern IntPtr MediaInfoA_Inform(IntPtr handle, IntPtr reserved);
            [DllImport(Lib)] public static extern void MediaInfoA_Close(IntPtr handle);
            [DllImport(Lib)] public static extern void MediaInfoA_Delete(IntPtr handle);
        }
    }
}
