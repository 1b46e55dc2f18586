/*
 * Declares bindings to two entry points of the native mxfExtract.dll, one taking input, temporary
 * and output paths plus a dictionary path, one merging a list of audio files into one output. Both
 * report progress through a callback delegate. A helper builds the dict.xml path beside the
 * running assembly for use as that dictionary argument.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Reflection;

namespace PE3MXFExtractWrapper
{
    public class MXFExtractWrapper
    {
        /// <summary>
        /// The delegate instance must stay referenced until the native call returns, or the garbage
        /// collector may reclaim it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
		public delegate void ProgressDelegate(float p, IntPtr context);

        /// <summary>
        /// Each byte array is passed as a pointer to its first element, so a path the native side
        /// reads as text needs its own terminating zero byte.
        /// </summary>
        [DllImport("mxfExtract.dll", EntryPoint = "main_process", CallingConvention = CallingConvention.Cdecl)]
        public static extern int main_process(
			[MarshalAs(UnmanagedType.LPArray)] byte[] inputFilename,
			[MarshalAs(UnmanagedType.LPArray)] byte[] tempOutputbase,
			[MarshalAs(UnmanagedType.LPArray)] byte[] outFilename,
			[MarshalAs(UnmanagedType.LPArray)] byte[] dictionaryLocation,
            ProgressDelegate progressDelegate,
            IntPtr progressContext);
	
		static public string getDictionaryPath()
		{
			// return the dictionary file path relative to the assembly location:
            string assemblyLocation = System.Reflection.Assembly.GetExecutingAssembly().Location;
			// For example, an assembly at C:\app\x.dll gives C:\app\dict.xml.
			string dictionaryLocation = Path.GetDirectoryName(assemblyLocation) + Path.DirectorySeparatorChar + "dict.xml";
			return dictionaryLocation;
		}
		
		/// <summary>
		/// fileList holds raw pointers, with numFiles as its length; the bool parameters marshal by
		/// default as 4-byte Win32 BOOL values.
		/// </summary>
		[DllImport("mxfExtract.dll", EntryPoint = "mergerAudioFiles", CallingConvention = CallingConvention.Cdecl)]
        public static extern int mergerAudioFiles(IntPtr [] fileList, 
                uint numFiles,
				[MarshalAs(UnmanagedType.LPArray)] byte[] 		outputFilename,
       		 	bool					mixDown,
       		 	bool					expectingAudioFilesOnly,
                ProgressDelegate progressDelegate,
            	IntPtr progressContext);
    }
}
