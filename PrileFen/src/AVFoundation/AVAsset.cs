/*
 * Represents one media file: the constructor opens the file's properties right away, and track
 * objects are attached later through addAVAssetTrack, which sets each track's back-link so that
 * tracks() can return those of one media type.
 */
using System.Collections.Generic;
using System.Linq;
using PrileFen;
using System;
using System.IO;

namespace PrileFen.AVFoundation
{
    [Serializable]
    public class AVAsset
    {
        public string mediaPath { get; private set; }

        /// <summary>
        /// Marked NonSerialized, so a deserialized asset has null properties until they are
        /// assigned again, while mediaPath and the track list do serialize.
        /// </summary>
        [NonSerialized]
        private MediaProperties assetProperties;

        public MediaProperties AssetProperties
        {
            get
            {
                return assetProperties;
            }
            set
            {
                assetProperties = value;
            }
        }

        private List<AVAssetTrack> avAssetTrackList = new List<AVAssetTrack>();

        public AVAsset(string mediaPath)
        {
            this.mediaPath = mediaPath;
            var isWav = false;

            // The extension match ignores case, so both .wav and .WAV set the flag; a null path
            // makes GetExtension return null and ToLower throw.
            if (Path.GetExtension(mediaPath).ToLower().CompareTo(".wav") == 0)
                isWav = true;
            AssetProperties = new MediaProperties();
            AssetProperties.openFile(mediaPath, isWav, false);
        }

        public AVAssetTrack[] tracks(AVMediaType tracksWithMediaType)
        {
            var avAssetTracks = from t in avAssetTrackList
                                where t.mediaType == tracksWithMediaType
                                select t;

            return avAssetTracks.ToArray();
        }

        internal void addAVAssetTrack(AVAssetTrack avAssetTrack)
        {
            // Adding the same track twice does nothing, so Parent is set once and tracks() never
            // returns duplicates.
            if (!avAssetTrackList.Contains(avAssetTrack))
            {
                avAssetTrackList.Add(avAssetTrack);
                avAssetTrack.Parent = this;
            }
        }
    }
}
