/*
 * Pairs an asset with one track output; startReading succeeds only once an output has been added,
 * and then rewinds that output.
 */
using CMTimeManaged;

namespace PrileFen.AVFoundation
{
    public class AVAssetReader
    {
        private AVAssetReader(AVAsset asset)
        {
            this.asset = asset;
        }

        public static AVAssetReader assetReaderWithAsset(AVAsset asset)
        {
            return new AVAssetReader(asset);
        }

        public AVAsset asset { get; private set; }

        public AVAssetReaderTrackOutput trackOutput { get; private set; }

        public CMTimeRange timeRange { get; set; }

        public string error { get; private set; }

        public void addOutput(AVAssetReaderTrackOutput trackOutput)
        {
            // Only a single output is kept; a second call replaces the first.
            this.trackOutput = trackOutput;
        }

        public bool startReading()
        {
            if (trackOutput == null)
            {
                // Sets error and returns false rather than throwing, so callers must check the
                // result.
                this.error = "No AVAssetReaderTrackOutput is set.";
                return false;
            }
            trackOutput.reset();
            return true;
        }
    }
}
