// Stand-in for the native allocation and construction that DorteNia's C++/CLI wrappers call
// (operator new/delete and the constructors of the maker's native FFmpeg classes).
using System;
using System.Runtime.InteropServices;

namespace DorteNia
{
    public static unsafe class NativeMethods
    {
        public static void* New(int size)
        {
            return (void*)Marshal.AllocHGlobal(size);
        }

        public static void Delete(void* memory)
        {
            Marshal.FreeHGlobal((IntPtr)memory);
        }

        public static PE3FFMPEGMediaProp.PropReader* ConstructPropReader(PE3FFMPEGMediaProp.PropReader* memory)
        {
            *memory = new PE3FFMPEGMediaProp.PropReader();
            return memory;
        }

        public static SolriVel.ffmpegExtract* ConstructExtract(SolriVel.ffmpegExtract* memory)
        {
            *memory = new SolriVel.ffmpegExtract();
            return memory;
        }
    }
}
