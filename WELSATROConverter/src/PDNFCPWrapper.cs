using System;
using System.Runtime.InteropServices;
using System.Text;

namespace WELSATROConverter
{
    public static class PDNFCPWrapper
    {
        // Delegate type for the sequence selection callback sent to the conversion DLL
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int SequenceSelectionDelegate([In] IntPtr szSequenceNameArray, int arrSize);

        // PDNFCP function declarations (strings passed as direct wide-char pointers)
        [DllImport("WELSATROConverter.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int PDNFCPInitialize();
        [DllImport("WELSATROConverter.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int PDNFCPTerminate();
        [DllImport("WELSATROConverter.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr ConvertFCP72WELSATRO([MarshalAs(UnmanagedType.LPWStr)] string fcp7Path, [MarshalAs(UnmanagedType.LPWStr)] string welsatroPath, SequenceSelectionDelegate sequenceSelectionCallback, [MarshalAs(UnmanagedType.Bool)] ref Boolean bReordered);
        [DllImport("WELSATROConverter.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr LastErrorGet();

        // UTF8 char-pointer to .NET String converter
        public static String GetContentAsString(IntPtr szMsg)
        {
            String sResult = null;
            if (IntPtr.Zero != szMsg)
            {
                // Get the byte length of the null-terminated buffer, then decode it as UTF-8
                int nLen = 0;
                while (0 != Marshal.ReadByte(szMsg, nLen))
                    nLen++;
                if (0 < nLen)
                {
                    byte[] rgBuffer = new byte[nLen];
                    Marshal.Copy(szMsg, rgBuffer, 0, nLen);
                    sResult = System.Text.Encoding.UTF8.GetString(rgBuffer);
                }
            }
            return sResult;
        }
    }
}
