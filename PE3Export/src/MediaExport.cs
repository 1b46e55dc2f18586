using System;
using System.Globalization;
using System.IO;
using System.Linq;
using CMTimeManaged;

using PrileFen;
using WELSATROModel.Interfaces;

namespace PE3Export
{
    /// <summary>
    /// <see cref="MediaExport"/> instances that fail to complete export need to report return codes
    /// </summary>
    public enum ExportError
    {
        /// <summary>
        /// Success.  <see cref="MediaExport.DstPath"/> will specify the path to exported file(s).
        /// </summary>
        Success = 0,

        /// <summary>
        /// Export failed.
        /// </summary>
        ExportFailed,

        /// <summary>
        /// There was not enough free space in the folder that requires the export.
        /// </summary>
        InsufficientFreeSpace
    }

    /// <summary>
    /// Base class definition for a clip that can be audibly mixed with <see cref="AudioExport"/>, by providing an
    /// audio source and sample range to use.  The audio source may contain multiple audio streams; however, only
    /// one stream will be used during export/mixing.  The PrepareClip() method can be invoked to reformat the
    /// audio source to guarantee that the prepared source file will contain only one audio stream.
    /// </summary>
    public class AudioClipRange
    {
        #region Constants

        private const double kFFMPEG_audio_seek_offset_error = 0.062; // for horizontal microclips, audio status: has drift; audio spot source-file: HDV_101_Clip1

        #endregion

        #region Public members

        /// <summary>
        /// Source path of a media file that contains an audio stream
        /// </summary>
        public string SrcPath;

        public CMTime InPt;

        /// <summary>
        /// range of time following <see cref="InPt"/> within <see cref="SrcPath"/> audio source that will be mixed.
        /// Note that as of R2.0, no attempt has been made to prevent heavy disk usage for long sample ranges.
        /// </summary>
        public CMTime InOutDuration;

        /// <summary>
        /// full duration of the <see cref="SrcPath"/> audio source.  An audibly silent source file with this
        /// duration can be implicitly created via <see cref="PrepareClip"/>.
        /// </summary>
        public CMTime FullDuration;

        public uint SampleDepth;

        public uint SampleRate;

        public uint NumAudioChannels;
        #endregion // Public members

        #region Protected/Private members

        /// <summary>
        /// If true, then <see cref="SrcPath"/> is referencing a temporary file that must be deleted during
        /// destruction of this instance.
        /// </summary>
        protected bool IsSrcPathTempFile;

        #region Constructors

        protected AudioClipRange(CMTime fullDuration, uint sampleDepth, uint sampleRate, uint numAudioChannels)
        {
            FullDuration = fullDuration;
            SampleDepth = sampleDepth;
            SampleRate = sampleRate;
            NumAudioChannels = numAudioChannels;
        }

        #endregion

        #endregion // Protected/Private members

        #region Constructors

        public AudioClipRange(string srcPath, CMTime inPt, CMTime inOutDuration, CMTime fullDuration, uint sampleDepth, uint sampleRate, uint numAudioChannels)
            : this (fullDuration, sampleDepth, sampleRate, numAudioChannels)
        {
            SrcPath = srcPath;
            InPt = inPt;
            InOutDuration = inOutDuration;
        }

        #endregion

        #region Destructors

        ~AudioClipRange()
        {
            if (IsSrcPathTempFile && !String.IsNullOrEmpty(SrcPath))
            {
                File.Delete(SrcPath);
                IsSrcPathTempFile = false;
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// FFMpeg codec selection for PCM 16 or 24 bit audio
        /// </summary>
        public string AudioCodecString
        {
            // NOTE: we could support PCM S8, S32 with FFMpeg remux here
            get
            {
                return (SampleDepth < 24) ? "pcm_s16le" : "pcm_s24le";
            }
        }

        #endregion // Properties

        #region Operations

        /// <summary>
        /// Estimate output file size
        /// </summary>
        /// <param name="durationSecs"></param>
        /// <returns></returns>
        public long EstimatedFileSizeForDuration(double durationSecs)
        {
            // WAV file sourced from PCM bitstream, no overhead
            return (long)Math.Ceiling(durationSecs * (SampleDepth / 8) * SampleRate * NumAudioChannels);
        }

        /// <summary>
        /// Derived classes may override this method to generate an audio source file that can be used directly
        /// for mixing.  This may require the generation of a temporary file via external processes, etc.
        /// </summary>
        /// <returns><c>ExportError.Success</c> when an audio source file has been
        /// successfully prepared.  <c>SrcPath</c> will report the path to this audio source file.
        /// 
        /// ExportFailed or InsufficientFreeSpace when an audio source file could not be successfully created,
        /// or there is inadequate disk space in the associated <see cref="MediaExporter.Project"/>.</returns>
        public virtual ExportError PrepareClip(MediaExporter exporter)
        {
            // nothing to do unless the sample range is restricted
            if (CMTime.CMTimeCompare(InOutDuration, FullDuration) == 0)
            {
                return ExportError.Success;
            }

            double inOutDurationSecs = CMTime.CMTimeGetSeconds(InOutDuration);

            // Use ffmpeg to extract audio from media for export - first create a physical file for the output
            string outputTempPath = Path.GetTempFileName();
            string wavTempPath = outputTempPath + ".wav";
            File.Move(outputTempPath, wavTempPath);

            // Check free space against estimated output file size
            long estimatedOutputSize = EstimatedFileSizeForDuration(inOutDurationSecs);
            if (!WELSATROUtil.HasFreeSpaceForPath(wavTempPath, estimatedOutputSize))
            {
                PLogUtil.PDatedLog("Export: insufficient free space for {0} (need {1} bytes)", wavTempPath, estimatedOutputSize);
                File.Delete(wavTempPath);
                return ExportError.InsufficientFreeSpace;
            }

            // negative seek offsets are possible.  ffmpeg will simply ignore negative offsets
            double seekOffsetSeconds = Math.Max(0.0, CMTime.CMTimeGetSeconds(InPt) - kFFMPEG_audio_seek_offset_error);

            // F6 format numbers are necessary for precision and consistency with any invariant culture's decimal separator
            // notably, the comma '`,' is the native decimal separator for du, aka Germany
            string ffmpegCommandLine = "-y -loglevel error " +
                string.Format(CultureInfo.InvariantCulture, "-ss {0:F6} ", seekOffsetSeconds) + // before -i; don't output: case 61240
                "-i \"" + this.SrcPath + "\" " +
                string.Format(CultureInfo.InvariantCulture, "-t {0:F6} ", inOutDurationSecs) +
                string.Format("-ar {0} ", SampleRate) + // force sample rate conversion
                "-c:a " + AudioCodecString + " " +
                "\"" + wavTempPath + "\"";

            bool success = exporter.RunFFmpeg(ffmpegCommandLine, wavTempPath, estimatedOutputSize);
            if (success)
            {
                this.SrcPath = wavTempPath;
                this.InPt = CMTime.kCMTimeZero;
                this.FullDuration = this.InOutDuration;
                this.IsSrcPathTempFile = true;
            }
            // failure
            else
            {
                File.Delete(wavTempPath);
            }
            return success ? ExportError.Success : ExportError.ExportFailed;
        }

        #endregion
    }

    /// <summary>
    /// Represents a silent dead space that falls in the timeline between audible clips.
    /// </summary>
    public class AudioClipRangeSilent : AudioClipRange
    {
        #region Constructors

        public AudioClipRangeSilent(CMTime silenceDuration, uint sampleDepth, uint sampleRate, uint numAudioChannels)
            : base(silenceDuration, sampleDepth, sampleRate, numAudioChannels)
        {
            this.InPt = CMTime.kCMTimeZero;
            this.InOutDuration = silenceDuration;
        }

        #endregion

        #region Operations

        /// <summary>
        /// This implementation produces a silent WAV file of the given duration and format, using an ffmpeg module.
        /// </summary>
        /// <returns></returns>
        public override ExportError PrepareClip(MediaExporter exporter)
        {
            SrcPath = Path.GetTempFileName();
            IsSrcPathTempFile = true;

            double fullDurationSecs = CMTime.CMTimeGetSeconds(this.FullDuration);
            long estimatedOutputSize = EstimatedFileSizeForDuration(fullDurationSecs);

            // Check free space against estimated output file size
            if (!WELSATROUtil.HasFreeSpaceForPath(SrcPath, estimatedOutputSize))
            {
                PLogUtil.PDatedLog("Export: insufficient free space for {0} (need {1} bytes)", SrcPath, estimatedOutputSize);
                return ExportError.InsufficientFreeSpace;
            }

            // F6 format numbers are necessary for precision and consistency with any invariant culture's decimal separator
            // notably, the comma '`,' is the native decimal separator for du, aka Germany
            string ffmpegCommandLine = "-y -loglevel error -f lavfi " + // aevalsrc requires LAVFI layer
                string.Format("-i aevalsrc=0:s={0} ", SampleRate) +
                string.Format("-ac {0} ", NumAudioChannels) +
                string.Format(CultureInfo.InvariantCulture, "-t {0:F6} ", fullDurationSecs) +
                "-c:a " + AudioCodecString + " -f wav " +
                "\"" + SrcPath + "\"";

            bool success = exporter.RunFFmpeg(ffmpegCommandLine, SrcPath, estimatedOutputSize);
            if (!success)
            {
                return ExportError.ExportFailed;
            }
            return ExportError.Success;
        }

        #endregion
    }

    /// <summary>
    /// Base class for one output file that is produced by running ffmpeg with a command line
    /// supplied by the derived class, and then moved into the destination folder.
    /// </summary>
    public abstract class MediaExport
    {
        #region Members

        /// <summary>
        /// Name of the output file in the destination folder; null keeps the output as a temporary file.
        /// </summary>
        protected string DstFilename;

        protected MediaExporter Exporter;

        /// <summary>
        /// Path of the exported file once <see cref="DoExport"/> succeeded
        /// </summary>
        public string DstPath;

        protected CMTime Duration;

        public ExportError Error;

        #endregion

        #region Abstract methods

        /// <summary>
        /// Returns the ffmpeg command line that writes <paramref name="outputTempPath"/>, or null on failure.
        /// </summary>
        protected abstract string PrepareForExport(string outputTempPath, ref long estimatedOutputSize);

        #endregion

        #region Constructors

        protected MediaExport(string dstFilename, CMTime duration, MediaExporter exporter)
        {
            DstFilename = dstFilename;
            Duration = duration;
            Exporter = exporter;
            Error = ExportError.Success;
        }

        #endregion

        #region Destructors

        ~MediaExport()
        {
            // outputs without a destination name remain temporary files
            if (DstFilename == null && DstPath != null)
            {
                File.Delete(DstPath);
            }
        }

        #endregion

        #region Operations

        /// <summary>
        /// Runs the export into a temporary file and moves the result into <paramref name="folderPath"/>.
        /// </summary>
        public ExportError DoExport(string folderPath)
        {
            // create a physical temporary file whose extension determines the output container type
            string tempPath = Path.GetTempFileName();
            string extension = (DstFilename == null) ? ".wav" : Path.GetExtension(DstFilename);
            string outputTempPath = tempPath + extension;
            File.Move(tempPath, outputTempPath);

            long estimatedOutputSize = 0;
            string ffmpegCommandLine = PrepareForExport(outputTempPath, ref estimatedOutputSize);
            if (String.IsNullOrEmpty(ffmpegCommandLine))
            {
                File.Delete(outputTempPath);
                return Error;
            }

            if (!WELSATROUtil.HasFreeSpaceForPath(outputTempPath, estimatedOutputSize))
            {
                PLogUtil.PDatedLog("Export: insufficient free space for {0} (need {1} bytes)", outputTempPath, estimatedOutputSize);
                Error = ExportError.InsufficientFreeSpace;
                File.Delete(outputTempPath);
                return Error;
            }

            bool success = Exporter.RunFFmpeg(ffmpegCommandLine, outputTempPath, estimatedOutputSize);
            Exporter.ProgressCompleted += Exporter.ProgressStep;
            if (success && WELSATROExport.GetInstance().IsRunning)
            {
                if (DstFilename != null)
                {
                    DstPath = folderPath + Path.DirectorySeparatorChar + DstFilename;
                    PLogUtil.PDatedLog("Export: moving {0} to {1}", outputTempPath, DstPath);
                    FileInfo outputInfo = new FileInfo(outputTempPath);
                    if (!WELSATROUtil.HasFreeSpaceForPath(DstPath, outputInfo.Length))
                    {
                        PLogUtil.PDatedLog("Export: insufficient free space for {0} (need {1} bytes)", DstPath, outputInfo.Length);
                        Error = ExportError.InsufficientFreeSpace;
                        File.Delete(outputTempPath);
                        return Error;
                    }
                    // the user has agreed to replace existing files with the same names
                    if (File.Exists(DstPath))
                    {
                        File.Delete(DstPath);
                    }
                    File.Move(outputTempPath, DstPath);
                }
                else
                {
                    DstPath = outputTempPath;
                }
            }
            else
            {
                File.Delete(outputTempPath);
                success = false; // a stopped export keeps no output
            }
            Exporter.ProgressCompleted += Exporter.ProgressStep;
            Error = success ? ExportError.Success : ExportError.ExportFailed;
            return Error;
        }

        #endregion
    }
}
