/*
 * Owns one native extraction object for its whole lifetime. The constructor allocates and builds
 * it, Extract forwards each call to it, and Dispose deletes it. Extract must not be called after
 * Dispose, because it dereferences the field, which Dispose sets to null.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Security;

namespace DorteNia
{
    public unsafe class AudioExtracter : IDisposable
    {
        // constructor and destructor
        public AudioExtracter()
        {
            // If ConstructExtract throws, constructed stays false and the finally block deletes
            // the raw block so it is not leaked. A null block from New leaves the field null and
            // skips construction.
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

        // The inputs one after the other, mixed to mono 16-bit PCM at sampleRate, as a WAV file; 0 = success.
        public int Extract(List<string> inputPaths, string outputPath, int sampleRate, bool flag, ProgressDelegate progress)
        {
            // A null progress delegate is passed through as null. Otherwise it is wrapped as an
            // Action<float> for the native side.
            return audioExtractionObject->extract(inputPaths, outputPath, sampleRate, flag,
                                                  progress == null ? null : new Action<float>(progress));
        }

        protected virtual void Dispose(bool disposing)
        {
            // Only the explicit Dispose path frees the native object; a call with disposing false
            // does nothing.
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
