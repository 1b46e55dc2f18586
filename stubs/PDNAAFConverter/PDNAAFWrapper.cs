// Stand-in for the maker's native AAF converter (PDNAAFConverter, built on the AAF SDK), which
// can't be had: every conversion fails with an error code and a message, so the callers'
// error paths record the failure.
using System;
using System.Runtime.InteropServices;

namespace PDNAAFConverter
{
    public static class PDNAAFWrapper
    {
        const int kErrorNotAvailable = 1;

        // Allocated once with the same character set the callers read it with (PtrToStringAuto).
        static readonly IntPtr s_errorMessage = Marshal.StringToHGlobalAuto("AAF conversion not available");
        static int s_lastErrorCode;

        public static int PDNAAFInitialize()
        {
            s_lastErrorCode = 0;
            return 0;
        }

        public static int PDNAAFTerminate()
        {
            return 0;
        }

        public static IntPtr ConvertWELSATRO2AAF(string toHydraPath, string fromHydraPath, string sourceAAFPath, string syncedAAFPath)
        {
            s_lastErrorCode = kErrorNotAvailable;
            return IntPtr.Zero;
        }

        public static IntPtr ConvertAAF2WELSATRO(string aafPath, string welsatroPath)
        {
            s_lastErrorCode = kErrorNotAvailable;
            return IntPtr.Zero;
        }

        public static int GetLastErrorCode()
        {
            return s_lastErrorCode;
        }

        // No AAF SDK call is made, so there is never an AAF SDK result code to report.
        public static int GetLastErrorCodeAAF()
        {
            return 0;
        }

        public static IntPtr GetLastErrorMessage()
        {
            return s_errorMessage;
        }
    }
}
