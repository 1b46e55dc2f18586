/*
 * Wraps one native media property reader. The constructor allocates and builds it, openFile loads
 * a file into it, and the many getters each read a single property. Each numeric getter pins the
 * caller's ref variable with fixed, so the native call can write into it through a pointer, and
 * turns a native status of 0 into true. String properties go through Text, which reports false
 * when the native side returns null. Dispose closes the reader and then deletes it.
 */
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
            // Same guard as the extractor: if construction throws, constructed stays false and the
            // finally block releases the raw block. A null block leaves the reader null.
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
                // The reader is closed before it is deleted. The null check, together with
                // clearing the field, makes a second Dispose do nothing.
                PE3FFMPEGMediaProp.PropReader* propReader = localPropReader;
                if (propReader != null) {
                    propReader->close();
                    NativeMethods.Delete(propReader);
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
            // The name is copied into an unmanaged UTF-16 buffer that lives only until open
            // returns. A status of 0 becomes true.
            IntPtr sPtr = Marshal.StringToHGlobalUni(inputFilename);
            char* fname = (char*)sPtr.ToPointer();

            int retVal = localPropReader->open(fname, isWav);
            Marshal.FreeHGlobal(sPtr);
            return retVal == 0;
        }

        public bool Duration(ref long value)
        {
            // The pointer addresses the caller's own variable, so a successful call updates it in
            // place rather than returning a copy.
            fixed (long* p = &value)
                return localPropReader->getDuration(p) == 0;
        }

        public bool Timebase(ref double value)
        {
            fixed (double* p = &value)
                return localPropReader->getTimebase(p) == 0;
        }

        public bool Width(ref long value)
        {
            fixed (long* p = &value)
                return localPropReader->getWidth(p) == 0;
        }

        public bool Height(ref long value)
        {
            fixed (long* p = &value)
                return localPropReader->getHeight(p) == 0;
        }

        public bool FieldDominance(ref int value)
        {
            fixed (int* p = &value)
                return localPropReader->getFieldDominance(p) == 0;
        }

        public bool AudioSampleRate(ref int value)
        {
            fixed (int* p = &value)
                return localPropReader->getAudioSampleRate(p) == 0;
        }

        public bool AudioSampleDepth(ref int value)
        {
            fixed (int* p = &value)
                return localPropReader->getAudioSampleDepth(p) == 0;
        }

        public bool ChannelCount(ref int value)
        {
            fixed (int* p = &value)
                return localPropReader->getChannelCount(p) == 0;
        }

        public bool AudioTrackCount(ref int value)
        {
            fixed (int* p = &value)
                return localPropReader->getAudioTrackCount(p) == 0;
        }

        public bool Anamorphic(ref bool value)
        {
            fixed (bool* p = &value)
                return localPropReader->getAnamorphic(p) == 0;
        }

        public bool PixelAspectRatio(ref double value)
        {
            fixed (double* p = &value)
                return localPropReader->getPixelAspectRatio(p) == 0;
        }

        public bool AudioLayout(ref int value)
        {
            fixed (int* p = &value)
                return localPropReader->getAudioLayout(p) == 0;
        }

        public bool AudioDuration(ref long value)
        {
            fixed (long* p = &value)
                return localPropReader->getAudioDuration(p) == 0;
        }

        public bool MediaType(ref int value)
        {
            fixed (int* p = &value)
                return localPropReader->getMediaType(p) == 0;
        }

        public bool AudioTimebase(ref double value)
        {
            fixed (double* p = &value)
                return localPropReader->getAudioTimebase(p) == 0;
        }

        public bool FrameRate(ref double value)
        {
            fixed (double* p = &value)
                return localPropReader->getFrameRate(p) == 0;
        }

        public bool Profile(ref int value)
        {
            fixed (int* p = &value)
                return localPropReader->getProfile(p) == 0;
        }

        public bool AudioCodecID(ref int value)
        {
            fixed (int* p = &value)
                return localPropReader->getAudioCodecID(p) == 0;
        }

        public bool VideoCodecID(ref int value)
        {
            fixed (int* p = &value)
                return localPropReader->getVideoCodecID(p) == 0;
        }

        public bool AudioTracks(int[] tracks)
        {
            // A null array makes fixed yield a null pointer, and the short-circuit check returns
            // false without calling the reader. An empty array also pins to a null pointer, but
            // the call is still made, with length 0.
            fixed (int* p = tracks)
                return tracks != null && localPropReader->getAudioTracks(p, tracks.Length) == 0;
        }

        public bool IsAVC_Intra()
        {
            // Unlike the getters, the native result is returned directly with no status check.
            return localPropReader->isAVCIntra();
        }

        public bool TimeCode(ref string value)
        {
            return Text(localPropReader->getTimeCode(), ref value);
        }

        public bool Format(ref string value)
        {
            return Text(localPropReader->getFormat(), ref value);
        }

        public string MediaCreationDate()
        {
            // The native string is returned as is, so callers may get null instead of a false
            // status.
            return localPropReader->getMediaCreationDate();
        }

        private static bool Text(string text, ref string value)
        {
            // On null, value keeps whatever the caller passed in.
            if (text == null)
                return false;
            value = text;
            return true;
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
