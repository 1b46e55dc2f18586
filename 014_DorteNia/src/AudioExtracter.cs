using System;
using System.Runtime.ExceptionServices;
using System.Security;

namespace DorteNia
{
    public unsafe class AudioExtracter : IDisposable
    {
        // constructor and destructor
        public AudioExtracter()
        {
            void* memory = NativeMethods.New(136);
            bool constructed = false;
            try
            {
                audioExtractionObject = memory != null
                    ? NativeMethods.ConstructExtract((SolriVel.ffmpegExtract*)memory)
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

        public int ExtractSimple()
        {
            return 0;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                NativeMethods.Delete(audioExtractionObject);
                audioExtractionObject = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        // ptr resource managment
        private unsafe SolriVel.ffmpegExtract* audioExtractionObject;
    };
}
