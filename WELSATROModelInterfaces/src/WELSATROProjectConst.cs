/*
 * Defines the TMinMax float pair stored in min/max buffers, plus a default frame rate and
 * short-clip length.
 */
namespace WELSATROModel.Interfaces
{
    public struct TMinMax
    {
        public float min { get; set; }
        public float max { get; set; }
    }
    
    public class WELSATROProjectConst
    {
        /// <summary>
        /// Equals 30000/1001.
        /// </summary>
        public const double kWELSATRODefaultFrameRate = 29.97002997002997;
    }

    public class WELSATROConstants
    {
        public const int kShortClipDurationSecs = 5;
    }
}
