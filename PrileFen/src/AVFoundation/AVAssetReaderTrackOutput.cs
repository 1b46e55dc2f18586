/*
 * Reads a track's audio file through libsndfile into one buffer of interleaved float samples. The
 * static factory makes the output, then copyNextSampleBuffer opens the file at the track's parent
 * media path, seeks to StartTime, reads, and closes it. The endReached flag makes later calls
 * return null until reset clears it, and reset returns false when there is no track.
 */
using System;
using static PrileFen.DotNetWrappers.LibSndFileWrapper;

namespace PrileFen.AVFoundation
{
    public class AVAssetReaderTrackOutput
    {

        // methods ********************************************
        private AVAssetReaderTrackOutput(AVAssetTrack track) {
            this.track = track;
        }
        ~AVAssetReaderTrackOutput() {

        }

        // private properties ********************************************

        private AVAssetTrack track { get; set; }

        // private variables ********************************************
        private bool endReached = false;

        // methods ********************************************

        internal bool reset() {


            if (track == null) {
                return false;
            }

            endReached = false;

            return true;
        }


        /// <summary>
        /// Only way to build an instance, since the constructor is private.
        /// </summary>
        public static AVAssetReaderTrackOutput assetReaderTrackOutputWithTrack(AVAssetTrack track) {
            return new AVAssetReaderTrackOutput(track);
        }

        public double StartTime { get; set; }        
        public CMSampleBufferRef copyNextSampleBuffer() {

            // Stays null when the end was already reached or the file reports no frames.
            CMSampleBufferRef sampleBuffer = null;

            if (endReached) {
                return sampleBuffer;
            }

            SF_INFO fileInfo = new SF_INFO();            
            IntPtr snd = SFNativeMethods.wchar_open(track.Parent.mediaPath, SFConstants.SFM_READ, ref fileInfo);
            try {
                // StartTime is in seconds and becomes a frame offset: at 44100 Hz, 1.5 s seeks to
                // frame 66150.
                if (fileInfo.frames > 0) {

                    // seek songpos
                    SFNativeMethods.seek(snd, (long)((double)fileInfo.samplerate * StartTime), SFConstants.SEEK_SET);

                    // Holds every frame in all channels, so 1000 stereo frames give 2000 floats.
                    float[] AUDBuffer = new float[fileInfo.frames * fileInfo.channels];

                    // This method is still technically dependent upon a framecount... need streamed read method instead.
                    SFNativeMethods.read_float(snd, AUDBuffer, fileInfo.frames * fileInfo.channels);

                    sampleBuffer = new CMSampleBufferRef(AUDBuffer);
                    // The single read counts as the whole track, so the next call returns null.
                    endReached = true;
                    
                }
            }
            finally
            {
                try
                {
                    // Runs even if reading throws, and any close error is swallowed.
                    SFNativeMethods.close(snd);
                }
                catch (Exception) { }
            }

            return sampleBuffer;
        }

        
        
    }
}
