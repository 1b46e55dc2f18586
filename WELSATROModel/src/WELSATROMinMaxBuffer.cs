using System;
using System.Collections.Generic;
using System.Linq;
using CMTimeManaged;

namespace WELSATROModel
{
    using WELSATROModel.Interfaces;

    /// <summary>
    /// We extend the min and max buffer in wrapper.h to contain timing and extra data
    /// to keep track of buffers in LiveModel.
    /// </summary>
    public class WELSATROMinMaxBuffer : IPDNMinMaxBuffer
    {
        private CMTimeRange timeRange_; 
        public CMTimeRange timeRange
        {
            get
            {
                return timeRange_;
            }
            set
            {
                timeRange_ = value;
            }
        }

        public int audioTrackIndex { get; set; }

        public double audioSampleRate { get; set; }

        /// <summary>
        /// Factor by which input samples have been decimated. Needed to map samples 
        /// to display.
        /// </summary>
        public double decimationFactor { get; set; }

        //Array of TMinMax objects or null.
        public TMinMax[] data { get; private set; }

        public WELSATROMinMaxBuffer()
        {
            
            timeRange = new CMTimeRange(CMTime.kCMTimeZero, CMTime.kCMTimeZero);
        }

        /// <summary>
        /// Compare to TMinMaxBufferForSize in wrapper.cpp. If size is zero returns an 
        /// empty buffer.
        /// If insufficient memory for buffer throws exception so client can try again 
        /// with smaller array.
        /// </summary>
        public static IPDNMinMaxBuffer minMaxBufferForSize(long numSamples)
        {
            WELSATROMinMaxBuffer buff = new WELSATROMinMaxBuffer();
            buff.count = (ulong) numSamples;

            if (numSamples > 0)
            {
                try
                {
                    buff.data = new TMinMax[numSamples];
                }
                catch(System.OutOfMemoryException e)
                {
                    throw new Exception("minMaxBufferForSize - insufficient memory for buffer", e);
                }

                //Initialize to max range.
                for (int i = 0; i < numSamples; i++)
                {
                    buff.data[i].min = float.MaxValue;
                    buff.data[i].max = float.MinValue;
                }
                buff.min = float.MaxValue;
                buff.max = float.MinValue; 
                
            }
            return buff;
        }

        public static IPDNMinMaxBuffer[] makeArrayOfBuffers(int count)
        {
            List<IPDNMinMaxBuffer> arr = new List<IPDNMinMaxBuffer>(count);

            for (int i = 0; i < count; i++)
            {
                arr.Add(WELSATROMinMaxBuffer.minMaxBufferForSize(0));
            }

            return arr.ToArray();
        }

        public void setToZero()
        {
            for (ulong i = 0; i < count; i++)
            {
                data[i].min = 0.0f;
                data[i].max = 0.0f;
            }
        }

        public void clear()
        {
        }
        #region IPDNMinMaxBuffer Members


        public ulong count { get; private set; }

        public float min { get; set; }
        public float max { get; set;  }

        #endregion
    }
}
