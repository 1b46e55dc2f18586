/*
 * Builds an AVAsset from a media file by querying one MediaInfo instance. BuildAVAsset opens the
 * file and reads the audio and video stream counts. For each stream it calls BuildAVAssetTrack,
 * which calls BuildCMFormatDescription. Every one of these methods reads from MI, so the two track
 * builders only give results between the Open and the Close in BuildAVAsset's finally block. An
 * exception is logged with a date and rethrown, and the file is closed either way. The finalizer
 * calls Close once more as a last step.
 */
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
                    // The count is read from stream 0 of the kind. A file with no audio yields "",
                    // so TryParse fails, the count becomes 0 and the loop does not run.
                    var audioTrack = MI.Get(StreamKind.Audio, 0, "StreamCount");
                    int numberTracks;
                    if (!Int32.TryParse(audioTrack, out numberTracks))
                    {
                        numberTracks = 0;
                    }
                    for (int i = 0; i < numberTracks; i++)
                    {
                        // IDs are 1-based within each kind, and audio tracks are added before
                        // video: two audio streams and one video stream give A1, A2, V1.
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
                // A bare throw keeps the original stack trace, and the finally block still closes
                // MI before the exception leaves the method.
                throw;
            }
            finally
            {
                MI.Close();
            }
            return avAsset;
        }

        /// <summary>
        /// This must run while MI has the file open; streamNumber is the 0-based index within the
        /// kind, as the loops in BuildAVAsset pass it.
        /// </summary>
        public AVAssetTrack BuildAVAssetTrack(AVMediaType mediaType, int streamNumber, string trackID)
        {
            var avAssetTrack = new AVAssetTrack();
            avAssetTrack.mediaType = mediaType;
            avAssetTrack.trackID = trackID;

            if (mediaType == AVMediaType.AVMediaTypeAudio)
            {
                var sampleRate = MI.Get(StreamKind.Audio, streamNumber, "SamplingRate");
                // Convert.ToInt32 turns "48000" into 48000, but it throws FormatException on the
                // "" that MediaInfo returns for a missing value; BuildAVAsset then logs and
                // rethrows that exception.
                avAssetTrack.naturalTimeScale = Convert.ToInt32(sampleRate);
            }

            var cmFormatDescription = BuildCMFormatDescription(mediaType, streamNumber);
            avAssetTrack.addCMFormatDescription(cmFormatDescription);

            if (mediaType == AVMediaType.AVMediaTypeAudio)
            {
                var channels = MI.Get(StreamKind.Audio, streamNumber, "Channels");
                avAssetTrack.channelCount = Convert.ToInt32(channels);
            }
            return avAssetTrack;
        }

        /// <summary>
        /// Finds the first line that is exactly "Audio" or "Video" in the report and joins the
        /// lines after it, up to the next blank line. For example, "Audio", "Format : AAC",
        /// "Channel(s) : 2", "" gives "Format : AACChannel(s) : 2". It returns "" when no header
        /// matches.
        /// </summary>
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
                    // Lines are appended with no separator between them.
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
            // "Complete" is set before Inform so that the report carries every field; the option
            // and the full report are requested again for each track.
            MI.Option("Complete");
            var info = MI.Inform();

            if (mediaType == AVMediaType.AVMediaTypeAudio)
            {
                var cmAudioFormatDescription = new CMAudioFormatDescriptionRef();
                var audioStreamBasicDescription = new AudioStreamBasicDescription();

                var bitDepth = MI.Get(StreamKind.Audio, streamNumber, "BitDepth");
                audioStreamBasicDescription.mBitsPerChannel = Convert.ToInt32(bitDepth);

                var sampleRate = MI.Get(StreamKind.Audio, streamNumber, "SamplingRate");
                // The parsed int is widened into the double field mSampleRate.
                audioStreamBasicDescription.mSampleRate = Convert.ToInt32(sampleRate);

                var channels = MI.Get(StreamKind.Audio, streamNumber, "Channels");
                audioStreamBasicDescription.mChannelsPerFrame = Convert.ToInt32(channels);

                cmAudioFormatDescription.descrption = GetInfo(info, mediaType);
                cmAudioFormatDescription.audioStreamBasicDescription = audioStreamBasicDescription;
                cmFormatDescription = cmAudioFormatDescription;
            }
            else if (mediaType == AVMediaType.AVMediaTypeVideo)
            {
                var cmVideoFormatDescriptionRef = new CMVideoFormatDescriptionRef();

                var width = MI.Get(StreamKind.Video, streamNumber, "Width");
                cmVideoFormatDescriptionRef.width = Convert.ToInt32(width);
                
                var height = MI.Get(StreamKind.Video, streamNumber, "Height");
                cmVideoFormatDescriptionRef.height = Convert.ToInt32(height);
                
                cmVideoFormatDescriptionRef.descrption = GetInfo(info, mediaType);
                cmFormatDescription = cmVideoFormatDescriptionRef;
            }

            // This stays null only for a mediaType outside the two enum members.
            return cmFormatDescription;
        }

        ~AVAssetBuilder_MediaInfo()
        {
            // MediaInfo.Close returns at once on a zeroed handle, so after BuildAVAsset's Close
            // this call does nothing more. Exceptions are logged so that none leaves the
            // finalizer.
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
