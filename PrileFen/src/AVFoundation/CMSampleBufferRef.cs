/*
 * Holds a float sample array and exposes its sample count and a block buffer view over it.
 */
using CMTimeManaged;

namespace PrileFen.AVFoundation
{
    public class CMSampleBufferRef
    {
        internal CMSampleBufferRef(float[] data)
        {
            this.data = data;
        }

        public float[] data { get; set; }

        public static long CMSampleBufferGetNumSamples(CMSampleBufferRef sampleBufferRef)
        {
            long numSamples = 0;
            // Null data counts as zero samples.
            if (sampleBufferRef.data != null)
            {
                numSamples = sampleBufferRef.data.Length;
            }
            return numSamples;
        }

        public static CMBlockBufferRef CMSampleBufferGetDataBuffer(CMSampleBufferRef sampleBufferRef)
        {
            // The new block buffer references this same array rather than a copy of it.
            return new CMBlockBufferRef(sampleBufferRef.data);
        }
    }
}
