using System;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Runtime.InteropServices;

namespace DorteNia
{
    public unsafe class MediaPropertiesFFMPeg : IDisposable
    {
        // constructor and destructor
        public MediaPropertiesFFMPeg()
        {
            void* memory = NativeMethods.New(344);
            bool constructed = false;
            try
            {
                localPropReader = memory != null
                    ? NativeMethods.ConstructPropReader((PE3FFMPEGMediaProp.PropReader*)memory)
                    : null;
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    NativeMethods.Delete(memory);
                }
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                PE3FFMPEGMediaProp.PropReader* nullPropReader = localPropReader;
                if (nullPropReader != null) {
                    nullPropReader->close();
                    NativeMethods.Delete(nullPropReader);
                    localPropReader = null;
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        // methods
        public bool openFile(string inputFilename, bool isWav) 
        {
            IntPtr sPtr = Marshal.StringToHGlobalUni(inputFilename);
            char* fname = (char*)sPtr.ToPointer();

            int retVal = localPropReader->open(fname, true);
            Marshal.FreeHGlobal(sPtr);
            return retVal == 0;
        }

        // properties to query input file information
        protected unsafe PE3FFMPEGMediaProp.PropReader* localPropReader;

        // Codecs
        public static int CodecID_DVVIDEO = 0x00019;
        public static int CodecID_PRORES = 0x95;

        // audio codecs
        public static int CodecID_PCM_S16LE = 0x010000;
        public static int CodecID_PCM_max = 0x10FFF;

    };
}
