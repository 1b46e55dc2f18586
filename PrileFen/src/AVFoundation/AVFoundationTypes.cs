/*
 * Declares the two media kinds, the builder contract that turns a media path into an AVAsset,
 * block-buffer status codes, and a serializable audio stream description.
 */
using System;

namespace PrileFen.AVFoundation
{
    public enum AVMediaType
    {
        AVMediaTypeAudio,
        AVMediaTypeVideo,
    }

    public interface IAVBuilder
    {
        AVAsset BuildAVAsset(string mediaPath);
    }

    public enum CMBlockBufferStatus
    {
        kCMBlockBufferNoErr = 0,
        kCMBlockBufferEmptyBBufErr = -12706,
    }

    [Serializable]
    public struct AudioStreamBasicDescription
    {
        public double mSampleRate;
        public int mChannelsPerFrame;
        public int mBitsPerChannel;
    }
}
