using System.Runtime.InteropServices;
using System.Security;

namespace WELSATROModel
{
    [SuppressUnmanagedCodeSecurity]
    internal static class SafeNativeMethods
    {
        // natural ("logical") string order of the Windows shell; callers fall back to String.Compare where it is missing
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
        public static extern int StrCmpLogicalW(string psz1, string psz2);
    }
}
