/*
 * Declares cdecl imports from qtax2.dll that pass paths as UTF-16 strings, plus two cdecl delegate
 * types native code can call back.
 */
using System.Runtime.InteropServices;

namespace PrileFen.DotNetWrappers
{
    public class QtaxWrapper
    {
        /// <summary>
        /// MediaHelper.GetMediaLength calls this to write a "_synctemp" copy, then measures that
        /// copy's length.
        /// </summary>
        [DllImport("qtax2.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Qtax_Extraction([MarshalAs(UnmanagedType.LPWStr)] string inputFilename, [MarshalAs(UnmanagedType.LPWStr)] string outputFilename, QtaxCallBack callback);

        [DllImport("qtax2.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ReplaceAudioMov([MarshalAs(UnmanagedType.LPWStr)] string inputVideo, [MarshalAs(UnmanagedType.LPWStr)] string inputAudio, [MarshalAs(UnmanagedType.LPWStr)] string outputMedia);

        [DllImport("qtax2.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void qtSetLogFunction(QtaxLogFunc logFunc);
    }
    /// <summary>
    /// Native code passes an LPStr message; the delegate must stay referenced while native code
    /// holds it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void QtaxLogFunc([MarshalAs(UnmanagedType.LPStr)] string msg);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int QtaxCallBack(float x);
}
