/*
 * Declares a buffer of TMinMax pairs for one audio track over a CMTimeRange. It carries its sample
 * rate and decimation factor, overall min and max values, and two reset operations, setToZero and
 * clear.
 */
using CMTimeManaged;

namespace WELSATROModel.Interfaces
{
    public interface IPDNMinMaxBuffer
	{
        CMTimeRange timeRange
		{
            get;
            set;
        }

        int audioTrackIndex
		{
            get;
            set;
        }

        double audioSampleRate
		{
            get;
            set;
        }

        double decimationFactor
		{
            get;
            set;
        }

        TMinMax[] data
		{
            get;
        }

        ulong count
		{
            get;
        }

        float min
        {
            get;
            set;
        }

        float max
		{
            get;
            set;
        }

        void setToZero();

        void clear();
	}
}
