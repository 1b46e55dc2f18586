using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Windows;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;

using CMTimeManaged;

using PrileFen;
using WELSATROModel.Interfaces;

using PE3Export.Messages;

namespace PE3Export
{
    /// <summary>
    /// Factory of media file exports
    /// </summary>
    public class MediaExporter
    {
        #region Constructors

        public MediaExporter(IPDNProject project, IPDNStatusMonitor statusMonitor)
        {
            Project = project;
            StatusMonitor = statusMonitor;
        }
        #endregion

        #region Public members
        public double ProgressCompleted;
        public double ProgressStep;
        #endregion

        #region Protected methods

        /// <summary>
        /// Abstraction of ProgressValue property to allow some media exports to be longer than others
        /// </summary>
        private void progress(double progress)
        {
            StatusMonitor.ProgressValue = Math.Min(1, ProgressCompleted + ProgressStep * progress);
        }
        #endregion // Protected methods

        #region FFMpeg support

        /// <summary>
        /// FFMPeg is launched automatically by all media exports.  The arguments are provided by
        /// the creator of the MediaExport instance directly.
        /// </summary>
        /// <param name="arguments">FFMpeg command-line that will operate directly on the application folder</param>
        /// <param name="outputPath">file written by ffmpeg; its size is polled for progress</param>
        /// <param name="expectedOutputSize"></param>
        public bool RunFFmpeg(string arguments, string outputPath, long expectedOutputSize)
        {
            #region consoleOutput functions
            string consoleOutput = "==== Start of console output ====\n";
            bool consoleOutputReceived = false;

            #endregion

            // Remember needed executable paths.
            string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string ffmpegPath = Path.DirectorySeparatorChar == '\\' ? dir + "\\ffmpeg.exe" : "ffmpeg";

            // Set up the process start info structure.
            System.Diagnostics.Process ffmpegProcess = new System.Diagnostics.Process();
            ffmpegProcess.StartInfo.FileName = ffmpegPath;
            ffmpegProcess.StartInfo.UseShellExecute = false;
            ffmpegProcess.StartInfo.RedirectStandardError = true;
            ffmpegProcess.StartInfo.Arguments = arguments;
            ffmpegProcess.StartInfo.CreateNoWindow = true; // Don't pop up a console window.
            ffmpegProcess.ErrorDataReceived += new DataReceivedEventHandler(
                (sender, e) =>
                {
                    if (!String.IsNullOrEmpty(e.Data))
                    {
                        consoleOutput += e.Data + "\n";
                        consoleOutputReceived = true;
                    }
                }
            );

            PLogUtil.PDatedLog("Executing {0} with arguments {1}", ffmpegPath, arguments);
            ffmpegProcess.Start();
            try
            {
                ffmpegProcess.BeginErrorReadLine();
            }
            catch (Exception e)
            {
                PLogUtil.PDatedLog("Warning for {0}: exception redirecting ffmpeg stderr: {1}", outputPath, e.ToString());
                // ignore exceptions on ExitCode, etc
            }

            DateTime timeoutTimer = DateTime.Now;
            long lastOutputLength = -1;
            while (!ffmpegProcess.HasExited)
            {
                Thread.Sleep(250);

                // not very good as noninterlaced audio sources produce lots of clipped, merged-frame audio
                // outputs when dealing with interlaced video spots...
                FileInfo fileInfo = new FileInfo(outputPath);
                progress((double)fileInfo.Length / (double)expectedOutputSize);
                if (fileInfo.Length != lastOutputLength)
                {
                    lastOutputLength = fileInfo.Length;
                    timeoutTimer = DateTime.Now;  // reset the timer since the output grew, so we are not hung
                }

                if (DateTime.Now.Subtract(timeoutTimer).CompareTo(TimeSpan.FromSeconds(10)) > 0)
                {
                    PLogUtil.PDatedLog("Error for {0}: ffmpeg command line timed out extracting audio", outputPath);
                    consoleOutput += "==== End of console output ====";
                    PLogUtil.PLog(consoleOutput);
					
                    ffmpegProcess.Kill();
                    return false;
                }
            }
            consoleOutput += "==== End of console output ====";
            if (consoleOutputReceived)
            {
                PLogUtil.PDatedLog(consoleOutput);
            }

            FileInfo outputFileInfo = new FileInfo(outputPath);
            if (0 == outputFileInfo.Length)
                return false;
            return true;
        }
        #endregion
        #region Folder-specific methods

        /// <summary>
        /// Checks the destination folder and, if output files with the same names already exist there,
        /// asks the user whether to replace them.
        /// </summary>
        /// <param name="selectedDirectory">A media files callers's selected folder for export</param>
        /// <param name="outputNames">Output file names generated</param>
        private bool MediaFilesDestination(string selectedDirectory, List<string> outputNames)
        {
            PLogUtil.PLogMethodInvocation(MethodInfo.GetCurrentMethod());

            if (!Directory.Exists(selectedDirectory))
            {
                return false;
            }

            // Check if any of output files with the given names already exist
            IEnumerable<string> filesInSelectedDir = Directory.GetFiles(selectedDirectory).Select(f => Path.GetFileName(f));
            bool existMatches = (outputNames.Intersect(filesInSelectedDir).Count() > 0) ? true : false;

            if (!existMatches)
            {
                return true;
            }

            // Show the confirmation dialog for replacing existing media files
            string selectedDirName = Path.GetFileName(selectedDirectory);
            string bodyText = string.Format("Files in the folder \"{0}\" already exist. Do you want to replace them?\n", selectedDirName);
            bodyText += "\n";
            bodyText += "Existing files will be replaced with newly-exported files if they have the same names";
            bool proceed = false;
            DialogMessage dm = new DialogMessage(bodyText, (s) =>
                {
                    if (s == MessageBoxResult.Yes)
                    {
                        proceed = true;
                    }
                }
            );
            dm.Icon = MessageBoxImage.Exclamation;
            dm.Button = MessageBoxButton.YesNo;
            Messenger.Default.Send<DialogMessage>(dm, "ixreraMessageBox");
            return proceed;
        }
        #endregion // Folder-specific methods

        #region IPDNExporter

        /// <summary>
        /// Runs each export into the destination folder, stopping early once free space has run out.
        /// </summary>
        /// <returns>the number of exports that failed</returns>
        private int CompleteMediaExports(List<MediaExport> mediaExports, string destinationFolderPath, string progressMsg, ref bool insufficientSpace)
        {
            int mediaErrors = 0;
            ProgressStep = 1.0 / mediaExports.Count * 0.5; // 50% allocated for exporting AUDIO_ONLY, 50% for exporting VIDEO
            ProgressCompleted = 0;
            for (int i = 0; (i < mediaExports.Count) && (!insufficientSpace); i++)
            {
                StatusMonitor.ProgressText = string.Format("{0} {1} of {2}", progressMsg, i + 1, mediaExports.Count);
                ExportError exportError = mediaExports[i].DoExport(destinationFolderPath);
                if (ExportError.InsufficientFreeSpace == exportError)
                {
                    insufficientSpace = true;
                }
                if (exportError != ExportError.Success)
                {
                    ++mediaErrors;
                }
            }
            
            return mediaErrors;
        }

        public static string GenerateUniqueExportFileName(List<string> outputNames, string videoName, string audioName, string extension)
        {
            // Create a file name, counting up until it is not taken yet
            int exportCount = 1;
            bool isDuplication = false;
            string exportedFilename = null;

            do
            {
                // Create a filename
                exportedFilename = String.Format("{0}_with_{1}_{2}{3}",
                                    videoName,
                                    audioName,
                                    exportCount,
                                    extension);

                // Increment counter and check if the filename has duplication
                isDuplication = outputNames.Contains(exportedFilename);
                if (isDuplication)
                {
                    exportCount++;
                }
            }
            while (isDuplication);

            return exportedFilename;
        }

        protected IPDNProject Project;
        protected IPDNStatusMonitor StatusMonitor;
        public void ExportMediaFiles()
        {
            PLogUtil.PLogMethodInvocation(MethodInfo.GetCurrentMethod());

            StatusMonitor.ProgressText = "Exporting media files";

            ExportRecord exportRecord = ExportLog.GetInstance().recordAdd(ExportRecordType.ExportRecordMediaFiles);

            // Going to export all the video files as a separate media files
            StatusMonitor.ProgressValue = 0;
            StatusMonitor.ProgressText = "Preparing to export media files";

            List<MediaExport> videoMediaExports = new List<MediaExport>();
            List<MediaExport> audioMediaExports = new List<MediaExport>();
            List<string> outputNames = new List<string>();

            // MOVED NAMING POLICY HERE: see case 55232
            string exportTitle = String.Format("{0} exported {1:yyyy-MM-dd}", Project.Name, System.DateTime.Now);
            // force exportLog title (which is subset of timeline export title as of 3.0)
            exportRecord.title = exportTitle;
            exportRecord.eventAdd(ExportEventType.ExportEventStatus, "Media files");

            bool saveVideo = Project.ExportSettings.MediaFiles_CopyOfVideoFiles;
            bool saveAudio = Project.ExportSettings.MediaFiles_CopyOfAudioFiles;
            PLogUtil.PLog(String.Format("Media export: Copy of video files - {0}, Copy of audio files - {1}",
                Project.ExportSettings.MediaFiles_CopyOfVideoFiles,
                Project.ExportSettings.MediaFiles_CopyOfAudioFiles));

            // w/o Avid MediaFiles, we can cherry-pick individual subclips from sourcefiles with alternating primary/audio-only tracks producing...
            // but ultimately we're stuck with AVUIDs being carried around within the in-project timeline
            foreach (var clipGroup in Project.ClipGroups)
            {
                foreach (var item in clipGroup.MediaSetSortedByStart())
                {
                    if (item.IsAudioOnly)
                        continue;

                    // prefix '.' to extension
                    bool isSupportedAudioSampleDepth = (Path.GetExtension(item.FirstMediaPath).ToLower() != ".mxf");

                    IPDNSubTrack subTrack = item.VideoSubTracks[0];
                    foreach (IPDNSubClip subClip in subTrack.SubClips)
                    {
                        // new structures
                        List<AudioClipRange> audioClips = new List<AudioClipRange>();
                        CMTime outputDurationSoFar = CMTime.kCMTimeZero;

                        // cache values found as we go into temporaries, avoid losing reference to objects
                        string videoOutputFilename = null;
                        string audioOutputFilename = null;
                        IPDNMediaBin mediaBin = null;
                        // defaults:
                        uint mediaBinAudioSampleRate = 48000;
                        uint mediaBinAudioSampleDepth = 16;
                        uint mediaBinNumberOfAudioChannels = 2;
                        int mediaBinAudioCodecID = 0; // PCM_S16LE (from MXF!)

                        // constant for master clip media gathering
                        CMTimeRange clipRange = subClip.ClipGroupRelativeTimeRange;
                        CMTime dropoffOffset = CMTime.CMTimeSubtract(clipRange.start, subClip.SubClipIn);

                        foreach (var audioOnlyItem in clipGroup.MediaSetSortedByStart())
                        {
                            if (audioOnlyItem.IsAudioOnly)
                            {
                                // NOTE: clips must share the same sampling_rate, bitdepth, and channels to mix together...
                                // we don't want to build any more dependencies on ffmpeg so use silent clips to replace missing time
                                if (mediaBin == null)
                                {
                                    mediaBin = audioOnlyItem.MediaBin;
                                    mediaBinAudioSampleRate = (uint)mediaBin.AudioSampleRate.Value;
                                    mediaBinAudioSampleDepth = mediaBin.AudioBitsPerChannel.Value;
                                    mediaBinNumberOfAudioChannels = mediaBin.NumberOfAudioChannels;

                                    mediaBinAudioCodecID = audioOnlyItem.AudioOnlySubTracks[0].SubClips[0].AudioCodecID;
                                }

                                CMTimeRange audioRange = CMTimeRange.CMTimeRangeGetIntersection(clipRange, audioOnlyItem.TimeRange);
                                if (!CMTimeRange.CMTIMERANGE_IS_EMPTY(audioRange))
                                {
                                    // create virtual temporary wav clip from source, 
                                    if (saveAudio && (audioOutputFilename == null))
                                    {
                                        // test selected directory for audio_only file duplication
                                        string generatedName = GenerateUniqueExportFileName(outputNames, subClip.Filename, mediaBin.Name, ".wav");
                                        outputNames.Add(generatedName);

                                        audioOutputFilename = generatedName;
                                    }

                                    if (saveVideo)
                                    {
                                        if ((videoOutputFilename == null) && (isSupportedAudioSampleDepth))
                                        {
                                            // test selected directory for media files duplication
                                            string generatedName = GenerateUniqueExportFileName(outputNames, subClip.Filename, mediaBin.Name, Path.GetExtension(subClip.Filename));
                                            outputNames.Add(generatedName);

                                            videoOutputFilename = generatedName;
                                        }
                                    }

                                    // coordinates relative to clipgroup start, overlapped by subClip's dropoff offset
                                    CMTime audioStart = CMTime.CMTimeSubtract(audioRange.start, dropoffOffset);
                                    CMTimeRange audioReadjustedRange = new CMTimeRange(audioStart, audioRange.duration);

                                    CMTime gapBetweenClipMedia = CMTime.CMTimeSubtract(audioReadjustedRange.start, outputDurationSoFar);
                                    if (gapBetweenClipMedia.value > 0)
                                    {
                                        // this audio clip is not abutting the previous clip in the output - there's a gap
                                        audioClips.Add(new AudioClipRangeSilent(gapBetweenClipMedia, mediaBinAudioSampleDepth, mediaBinAudioSampleRate, mediaBinNumberOfAudioChannels));
                                    }

                                    CMTime audioClipInPt = CMTime.CMTimeAdd(
                                        CMTime.CMTimeSubtract(audioRange.start, audioOnlyItem.Start),
                                        audioOnlyItem.In);

                                    // 1-off error detection for cross-platform equality case 58453
                                    if (audioClipInPt.value < 0)
                                    {
                                        audioClipInPt = CMTime.kCMTimeZero;
                                    }

                                    AudioClipRange audioClip = new AudioClipRange(audioOnlyItem.FirstDriftCorrectedOrPrimaryPath,
                                        audioClipInPt,
                                        audioReadjustedRange.duration,
                                        audioOnlyItem.MediaDuration,
                                        mediaBinAudioSampleDepth, mediaBinAudioSampleRate, mediaBinNumberOfAudioChannels);
                                    audioClips.Add(audioClip);

                                    // update running audio gap tracker
                                    outputDurationSoFar = CMTimeRange.CMTimeRangeGetEnd(audioReadjustedRange);
                                }
                            } // item.IsAudioOnly
                        } // foreach (var audioOnlyItem in clipGroup.MediaSetSortedByStart())
                        if (audioClips.Count > 0)
                        {
                            CMTime trailingSilentGap = CMTime.CMTimeSubtract(subClip.Duration, outputDurationSoFar);
                            if (trailingSilentGap.value > 0)
                            {
                                audioClips.Add(new AudioClipRangeSilent(trailingSilentGap, mediaBinAudioSampleDepth, mediaBinAudioSampleRate, mediaBinNumberOfAudioChannels));
                            }

                            // AUDIO CLIP CREATION
                            AudioExport audioMediaExport = new AudioExport(audioClips, audioOutputFilename, subClip.Duration, this);
                            audioMediaExports.Add(audioMediaExport);

                            // VIDEO CLIP CREATION
                            if (saveVideo)
                            {
                                if (isSupportedAudioSampleDepth)
                                {
                                    // Determine which audio codec to use
                                    string audioCodec = "aac";

                                    // fcp apparently does support 16/24 bit M2TS wrapped WAV audio if the cadence is a multiple of 30 or 60...
                                    string srcPathExtDotted = Path.GetExtension(subClip.Path).ToLower();
                                    bool needsPcmS16leOverride = false;
                                    if (srcPathExtDotted == ".avi")
                                    {
                                        needsPcmS16leOverride = true;
                                    }
                                    // mov checked out, mp4 did not
                                    else if ((srcPathExtDotted == ".mov") &&
                                             ((mediaBinAudioCodecID >= DorteNia.MediaPropertiesFFMPeg.CodecID_PCM_S16LE) &&
                                              (mediaBinAudioCodecID <= DorteNia.MediaPropertiesFFMPeg.CodecID_PCM_max)))
                                    {
                                        needsPcmS16leOverride = true; // de-facto
                                    }
                                    if (needsPcmS16leOverride)
                                    {
                                        if (mediaBinAudioSampleDepth <= 16)
                                        {
                                            audioCodec = "pcm_s16le";
                                        }
                                        else
                                        {
                                            audioCodec = "pcm_s24le";
                                        }
                                    }

                                    VideoExport videoMediaExport = new VideoExport(subClip.Path, audioMediaExport, videoOutputFilename, subClip.Duration, audioCodec, this);
                                    videoMediaExports.Add(videoMediaExport);
                                }
                            } // if saveVideo
                        } // if (audioClips.Count > 0)
                    } // foreach (IPDNSubClip subClip in subTrack.SubClips)
                } // foreach (var item in clipGroup.MediaSetSortedByStart())
            }

            // Get the destination path from the Project
            string destinationFolderPath = Project.ExportFolderPath;
            bool destinationAccepted = !String.IsNullOrEmpty(destinationFolderPath) &&
                 Directory.Exists(destinationFolderPath) &&
                 MediaFilesDestination(destinationFolderPath, outputNames);
            if (destinationAccepted)
            {
                // Set a variable for keeping directory open
                exportRecord.path = destinationFolderPath;
                Project.ExportSettings.MediaFiles_ExportPath = destinationFolderPath;

                int mediaErrors = 0;

                bool insufficientSpace = false;

                // Export each audio/video file

                string msgTitleAudio = (saveAudio) ? "Exporting audio file":"Preparing audio";
                mediaErrors += CompleteMediaExports(audioMediaExports, destinationFolderPath, msgTitleAudio, ref insufficientSpace);
                mediaErrors += CompleteMediaExports(videoMediaExports, destinationFolderPath, "Exporting video file", ref insufficientSpace);

                if (mediaErrors == 0)
                {
                    StatusMonitor.ProgressText = "Media files export completed";
                    exportRecord.eventAdd(ExportEventType.ExportEventStatus, "Media export completed successfully");
                }
                else if(WELSATROExport.GetInstance().IsRunning)
                {
                    string msgText;
                    if (insufficientSpace)
                    {
                        msgText = "Media export failed due to insufficient free space";
                    }
                    else
                    {
                        msgText = string.Format("Media export completed with {0} errors", mediaErrors);
                    }
                    StatusMonitor.ProgressText = msgText;
                    exportRecord.eventAdd(ExportEventType.ExportEventStatus, msgText);
                }
            }

            // Media export fails if the export was canceled OR
            // the selected directory is empty OR
            // the file replacement was declined by a caller

            if (!destinationAccepted ||
                !WELSATROExport.GetInstance().IsRunning)
            {
                exportRecord.eventAdd(ExportEventType.ExportEventStatus, "Media files export cancelled");
                StatusMonitor.ProgressText = "Media files export cancelled";
            }
            exportRecord.save();
        }
        #endregion IPDNExporter
    }
}
