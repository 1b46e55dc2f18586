/*
 * Describes one track of an asset: its media type, time scale, channel count, owning asset and the
 * format descriptions gathered for it, which the assembly fills through the internal setters.
 */
using System.Collections.Generic;
using PrileFen;
using System;

namespace PrileFen.AVFoundation
{
    [Serializable]
    public class AVAssetTrack
    {
        public string trackID { get; internal set; }

        public AVMediaType mediaType { get; internal set; }

        private List<CMFormatDescription> cmFormatDescriptionList = new List<CMFormatDescription>();

        public CMFormatDescription[] formatDescriptions
        {
            get
            {
                // Returns a fresh array, so callers cannot add to or remove from the track's list
                // through it.
                return cmFormatDescriptionList.ToArray();
            }
        }

        public int naturalTimeScale { get; internal set; }

        public AVAsset Parent { get; internal set; }

        public int channelCount { get; internal set; }

        internal void addCMFormatDescription(CMFormatDescription cmFormatDescription)
        {
            // Duplicates are dropped, so each description appears once.
            if (!cmFormatDescriptionList.Contains(cmFormatDescription))
            {
                cmFormatDescriptionList.Add(cmFormatDescription);
            }
        }
    }
}
