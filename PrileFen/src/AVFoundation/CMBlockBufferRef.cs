/*
 * Wraps an array of float samples and returns it through out parameters plus a status code.
 */
namespace PrileFen.AVFoundation
{
    public class CMBlockBufferRef
    {
        internal CMBlockBufferRef(float[] data)
        {
            this.data = data;
        }
        public float[] data { get; set; }

        public static CMBlockBufferStatus CMBlockBufferGetDataPointer(CMBlockBufferRef blockRef,
                                                                      long offset,
                                                                      out long lengthAtOffset,
                                                                      out long totalLength,
                                                                      out float[] data)
        {
            // With data present, totalLength is the count of floats, not bytes, and data is the
            // very array the buffer holds, so writes to it change the buffer; lengthAtOffset is
            // reported as 0.
            if (blockRef.data != null)
            {
                lengthAtOffset = 0;
                totalLength = blockRef.data.Length;
                data = blockRef.data;
                return CMBlockBufferStatus.kCMBlockBufferNoErr;
            }
            // A null array yields zero lengths, null data and the empty-buffer status.
            lengthAtOffset = 0;
            totalLength = 0;
            data = null;
            return CMBlockBufferStatus.kCMBlockBufferEmptyBBufErr;
        }
    }
}
