using System;
using System.IO;
using System.Linq;
using PrileFen.DotNetWrappers;

namespace PrileFen.AVFoundation
{
    class AVAssetBuilder_MediaInfo : IAVBuilder
    {
        PrileFen.DotNetWrappers.MediaInfo MI = new PrileFen.DotNetWrappers.MediaInfo();
		public AVAssetBuilder_MediaInfo()
		{}

        public AVAsset BuildAVAsset(string mediaPath)
        {
            var avAsset = new AVAsset(mediaPath);

            try
            {
                MI.Open(mediaPath);

                #region create Audio AVAssetTracks
                {
                    var audioTrack = MI.Get(StreamKind.Audio, 0, "StreamCount");
                    int numberTracks;
                    if (!Int32.TryParse(audioTrack, out numberTracks))
                    {
                        numberTracks = 0;
                    }
                    for (int i = 0; i < numberTracks; i++)
                    {
                        var uniqueID = "A" + (i + 1);
                        var avAssetTrack = BuildAVAssetTrack(AVMediaType.AVMediaTypeAudio, i, uniqueID);
                        avAsset.addAVAssetTrack(avAssetTrack);
                    }
                }
                #endregion

                #region create video AVAssetTracks
                {
                    var videoTrack = MI.Get(StreamKind.Video, 0, "StreamCount");
                    int numberTracks;
                    if (!Int32.TryParse(videoTrack, out numberTracks))
                    {
                        numberTracks = 0;
                    }
                    for (int i = 0; i < numberTracks; i++)
                    {
                        var uniqueID = "V" + (i + 1);
                        var avAssetTrack = BuildAVAssetTrack(AVMediaType.AVMediaTypeVideo, i, uniqueID);
                        avAsset.addAVAssetTrack(avAssetTrack);
                    }
                }
                #endregion
            }
            catch (Exception e)
            {
                PLogUtil.PDatedLog(e.Message);
                throw;
            }
            finally
            {
                MI.Close();
            }
            return avAsset;
        }

        public AVAssetTrack BuildAVAssetTrack(AVMediaType mediaType, int streamNumber, string trackID)
        {
            var avAssetTrack = new AVAssetTrack();
            avAssetTrack.mediaType = mediaType;
            avAssetTrack.trackID = trackID;

            if (mediaType == AVMediaType.AVMediaTypeAudio)
            {
                var sampleRate = MI.Get(StreamKind.Audio, streamNumber, "SamplingRate");
                int samplingRate = Convert.ToInt32(sampleRate);
                avAssetTrack.naturalTimeScale = samplingRate;
            }

            var cmFormatDescription = BuildCMFormatDescription(mediaType, streamNumber);
            avAssetTrack.addCMFormatDescription(cmFormatDescription);

            if (mediaType == AVMediaType.AVMediaTypeAudio)
            {
                var channels = MI.Get(StreamKind.Audio, streamNumber, "Channels");
                int numChannels = Convert.ToInt32(channels);
                avAssetTrack.channelCount = numChannels;
            }
            return avAssetTrack;
        }

        private string GetInfo(string info, AVMediaType mediaType)
        {
            var sr = new StringReader(info);
            string line;
            var sb = new System.Text.StringBuilder();
            bool foundType = false;
            while ((line = sr.ReadLine()) != null)
            {
                if ((mediaType == AVMediaType.AVMediaTypeAudio && line == "Audio")
                    || (mediaType == AVMediaType.AVMediaTypeVideo && line == "Video"))
                {
                    foundType = true;
                    break;
                }
            }

            if (foundType)
            {
                while ((line = sr.ReadLine()) != null)
                {
                    if (string.IsNullOrEmpty(line))
                    {
                        break;
                    }
                    sb.Append(line);
                }
            }
            else
            {
                return string.Empty;
            }


            return sb.ToString();
        }

        public CMFormatDescription BuildCMFormatDescription(AVMediaType mediaType, int streamNumber)
        {
            CMFormatDescription cmFormatDescription = null;
            MI.Option("Complete");
            var info = MI.Inform();

            if (mediaType == AVMediaType.AVMediaTypeAudio)
            {
                var cmAudioFormatDescription = new CMAudioFormatDescriptionRef();
                var audioStreamBasicDescription = new AudioStreamBasicDescription();

                var bitDepth = MI.Get(StreamKind.Audio, streamNumber, "BitDepth");
                int bits = Convert.ToInt32(bitDepth);
                audioStreamBasicDescription.mBitsPerChannel = bits;

                var sampleRate = MI.Get(StreamKind.Audio, streamNumber, "SamplingRate");
                int fs = Convert.ToInt32(sampleRate);
                audioStreamBasicDescription.mSampleRate = fs;

                var channels = MI.Get(StreamKind.Audio, streamNumber, "Channels");
                int numChannels = Convert.ToInt32(channels);
                audioStreamBasicDescription.mChannelsPerFrame = numChannels;

                var audioDescription = GetInfo(info, mediaType);

                cmAudioFormatDescription.descrption = audioDescription;
                cmAudioFormatDescription.audioStreamBasicDescription = audioStreamBasicDescription;
                cmFormatDescription = cmAudioFormatDescription;
            }
            else if (mediaType == AVMediaType.AVMediaTypeVideo)
            {
                var cmVideoFormatDescriptionRef = new CMVideoFormatDescriptionRef();

                var width = MI.Get(StreamKind.Video, streamNumber, "Width");
                var wi = Convert.ToInt32(width);
                cmVideoFormatDescriptionRef.width = wi;
                
                var height = MI.Get(StreamKind.Video, streamNumber, "Height");
                var hi = Convert.ToInt32(height);
                cmVideoFormatDescriptionRef.height = hi;
                
                var videoDescription = GetInfo(info, mediaType);
                cmVideoFormatDescriptionRef.descrption = videoDescription;
                cmFormatDescription = cmVideoFormatDescriptionRef;
            }

            return cmFormatDescription;
        }

        ~AVAssetBuilder_MediaInfo()
        {
            if (MI != null)
            {
                try
                {
                    MI.Close();
                }
                catch (Exception ex)
                {
                    PLogUtil.PDatedLog(ex.Message);
                }
            }
        }
    }
}
