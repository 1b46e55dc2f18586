using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using CMTimeManaged;
using PrileFen;
using WELSATROModel.Interfaces;

namespace PE3Export
{
    public class AudioExport : MediaExport
    {
        #region Properties

        /// <summary>
        /// List of all AudioClipRange instances to be mixed by <see cref="PrepareForExport"/>.
        /// As of R2.0, this is derived from an ordered list of all audio-only sub-tracks from all clips in
        /// the project that overlap the full range of the longest primary-video subtrack of any clip.
        /// </summary>
        private List<AudioClipRange> AudioClips;

        /// <summary>
        /// Not nulled out after export completion; cleaned up by the destructor
        /// </summary>
        private string ConcatListTempPath;
        #endregion // Properties

        #region Constructors

        public AudioExport(List<AudioClipRange> audioClips, String dstFilename, CMTime duration, MediaExporter exporter)
            : base(dstFilename, duration, exporter)
        {
            AudioClips = audioClips;
        }
        #endregion

        #region Destructors

        ~AudioExport()
        {
            if (!String.IsNullOrEmpty(ConcatListTempPath))
            {
                File.Delete(ConcatListTempPath);
                ConcatListTempPath = null;
            }
        }

        #endregion

        #region Operations: MediaExport

        /// <summary>
        /// Implementation of <see cref="PrepareForExport" /> which calls <see cref="MediaExporter.RunFFmpeg"/>
        /// in order to mix instances of AudioClipRange.
        /// </summary>
        /// <param name="outputTempPath"></param>
        /// <param name="estimatedOutputSize"></param>
        /// <returns></returns>
        protected override string PrepareForExport(string outputTempPath, ref long estimatedOutputSize)
        {
            // NOTE: caller will null this out for clean failure
            if (outputTempPath == null)
            {
                return null;
            }

            List<string> files = new List<string>();
            AudioClipRange firstClip = null;
            foreach (AudioClipRange clip in AudioClips)
            {
                // The first clip supplies the audio format of the output
                if (firstClip == null)
                {
                    firstClip = clip;
                }

                Error = clip.PrepareClip(Exporter); // ffmpeg-intensive
                if (Error != ExportError.Success)
                {
                    return null;
                }
                files.Add(String.Format("file '{0}'", clip.SrcPath.Replace("'", "'\\''")));
            }

            // this estimate hasn't received any feedback loop
            estimatedOutputSize = firstClip.EstimatedFileSizeForDuration(CMTime.CMTimeGetSeconds(Duration));

            // create concat list file for ffmpeg
            string tempPath = System.IO.Path.GetTempFileName();
            ConcatListTempPath = tempPath + ".txt";
            File.Move(tempPath, ConcatListTempPath);
            System.IO.File.WriteAllLines(ConcatListTempPath, files);

            string ffmpegCommandLine = "-y -loglevel error -f concat -safe 0 -i \"" + ConcatListTempPath + "\" " +
                string.Format("-ar {0} ", firstClip.SampleRate) +
                string.Format("-ac {0} ", firstClip.NumAudioChannels) +
                string.Format(CultureInfo.InvariantCulture, "-t {0:F6} ", CMTime.CMTimeGetSeconds(this.Duration)) +
                "-c:a " + firstClip.AudioCodecString + " " +
                "\"" + outputTempPath + "\"";
            return ffmpegCommandLine;
        }
        #endregion // Operations: MediaExport
    }
}
