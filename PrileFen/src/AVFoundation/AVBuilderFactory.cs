/*
 * Returns a new MediaInfo-backed asset builder on each call.
 */
namespace PrileFen.AVFoundation
{
    public class AVBuilderFactory
    {
		public static IAVBuilder GetAVAssetBuilder()
        {
			return new AVAssetBuilder_MediaInfo();
        }
    }
}
