/*
 * Format descriptions attached to tracks: a base with a text description, an audio subclass
 * holding a stream description, and a video subclass holding frame size.
 */
using PrileFen.DotNetWrappers;
using System;

namespace PrileFen.AVFoundation
{
    [Serializable]
    public class CMFormatDescription
    {
        public string descrption { get; internal set; }
    }

    [Serializable]
    public class CMAudioFormatDescriptionRef : CMFormatDescription
    {
        public AudioStreamBasicDescription audioStreamBasicDescription { get; set; }
        /// <summary>
        /// Static accessor that returns the stream description stored on the given audio
        /// description.
        /// </summary>
        public static AudioStreamBasicDescription CMAudioFormatDescriptionGetStreamBasicDescription(CMAudioFormatDescriptionRef desc)
        {
            return desc.audioStreamBasicDescription;
        }
    }

    [Serializable]
    public class CMVideoFormatDescriptionRef: CMFormatDescription
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
    }
}
