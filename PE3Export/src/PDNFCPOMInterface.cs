/*
 * Builds an interchange XML document for a project, writes it to the project's export folder and
 * reports problems to an export record. xmlExport takes one of two paths. It either reloads the
 * cached imported XML and finds the sequence by name, or it fills an embedded template with
 * tracks, clip items, media-file details and one bin per non-empty media bin, using clipItemAdd
 * and fileConfigure. Both paths then hand the chosen sequence to MGHydraProcessor with generated
 * sync results, optionally drift-correct and replace audio, and write the file. One static
 * instance is shared through GetInstance, and initialize and terminate bracket MGXmeml's
 * interchange setup.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;

using WELSATROModel;
using WELSATROModel.Interfaces;

using PrileFen;
using CMTimeManaged;

using System.IO;
using PE3Hydra;
using MGDFCPOM;

namespace PE3Export
{
    class PDNFCPOMInterface
    {
        /// <summary>
        /// The constructor is private, so the static field at the end of the class holds the only
        /// instance.
        /// </summary>
        PDNFCPOMInterface() { }

        // convenience getter
        public static PDNFCPOMInterface GetInstance() { return instance; }

        public void initialize()
        {
            // Turns on MGXmeml logging before initializing its interchange layer; terminate only
            // reverses the initialization.
            MGXmeml.LogString2Use(true);
            MGXmeml.InterChgInitialize();
        }

        public void terminate()
        {
            MGXmeml.InterChgTerminate();
        }

        /// <summary>
        /// Overwrites both ref outputs with the format's dimensions, whatever the caller passed in.
        /// </summary>
        void GetAssetWidthHeight(PrileFen.AVFoundation.CMVideoFormatDescriptionRef videoFormat, ref int pnWidth, ref int pnHeight)
        {
            pnHeight = videoFormat.height;
            pnWidth = videoFormat.width;
        }

        /// <summary>
        /// Reports the track's natural time scale as its sample rate.
        /// </summary>
        void GetTrackAudioSampleRate(PrileFen.AVFoundation.AVAssetTrack track, ref int pnDataRate)
        {
            pnDataRate = track.naturalTimeScale;
        }

        /// <summary>
        /// Reads bits per channel from the format's basic stream description.
        /// </summary>
        int GetTrackAudioSampleDepth(PrileFen.AVFoundation.CMAudioFormatDescriptionRef audioFormatDesc)
        {
            return PrileFen.AVFoundation.CMAudioFormatDescriptionRef.CMAudioFormatDescriptionGetStreamBasicDescription(audioFormatDesc).mBitsPerChannel;
        }

        int GetChannelCount(PrileFen.AVFoundation.AVAssetTrack track)
        {
            return track.channelCount;
        }

        /// <summary>
        /// Maps a numeric pixel aspect ratio to a format name by testing known ratios in order,
        /// with a tolerance of 0.01, and the first match wins. isAnamorphic is reset to false and
        /// set only by the two anamorphic matches. For example, 1.18 lies within 0.01 of 1.185 and
        /// gives NTSC-601 with isAnamorphic true, while 0.89 matches 0.889 and gives NTSC-601
        /// without it. A ratio near none of the values, such as 1.0, gives square.
        /// </summary>
        string GetPixelAspectRatioStringFromValue(double pixelAspectRatio, ref bool isAnamorphic)
        {
            isAnamorphic = false;

            if (Math.Abs(pixelAspectRatio - 1.1851851851851851) < 0.01)
            {
                isAnamorphic = true;
                return "NTSC-601";
            }
            if (Math.Abs(pixelAspectRatio - 0.8888888888888888) < 0.01)
                return "NTSC-601";

            if (Math.Abs(pixelAspectRatio - 1.4222222222222223) < 0.01)
            {
                isAnamorphic = true;
                return "PAL-601";
            }
            if (Math.Abs(pixelAspectRatio - 1.0666666666666667) < 0.01)
                return "PAL-601";

            if (Math.Abs(pixelAspectRatio - 1.3333333333333333) < 0.01)
                return "HD-(960x720)";

            if (Math.Abs(pixelAspectRatio - 1.5) < 0.01)
                return "HD-(1280x1080)";

            // Ratios near 1.333 have already returned HD-(960x720) above, so this branch returns
            // only for values near 0.75.
            if (Math.Abs(pixelAspectRatio - 1.3333333333333333) < 0.01 || Math.Abs(pixelAspectRatio - 0.75) < 0.01)
                return "HD-(1440x1080)";

            return "square";
        }

        /// <summary>
        /// Picks a pixel-aspect name from the frame dimensions alone. A width/height ratio within
        /// 0.01 of 1.777 gives square; for example, 1920x1080 gives 1.7778. A ratio near 1.25, such
        /// as 720x576, gives PAL-601. Otherwise the width decides, and unlisted widths give square.
        /// A zero height produces an infinite or NaN ratio that fails both tests, so the switch
        /// decides.
        /// </summary>
        string GetPixelAspectRatioStringForFormat(PrileFen.AVFoundation.CMVideoFormatDescriptionRef videoFormat)
        {
            int width = videoFormat.width;
            int height = videoFormat.height;

            if (0.01 >= Math.Abs(((double)width / height) - 1.777))
                return "square";
            if (0.01 >= Math.Abs(((double)width / height) - 1.25))
                return "PAL-601";

            switch (width)
            {
                case 720:
                    return "NTSC-601";
                case 960:
                    return "HD-(960x720)";
                case 1280:
                    return "HD-(1280x1080)";
                case 1440:
                    return "HD-(1440x1080)";
                default:
                    return "square";
            }
        }

        /// <summary>
        /// Exactly one channel gives mono; any other count, including zero, gives stereo.
        /// </summary>
        string GetLayout(PrileFen.AVFoundation.AVAssetTrack track)
        {
            if (1 == GetChannelCount(track))
                return "mono";

            return "stereo";
        }

        /// <summary>
        /// Fills the media-file element of a clip item from a project media and returns it. It
        /// marks discrete streams for the listed extensions, sets the timebase and NTSC flag, and
        /// copies the clip duration. It then writes video sample characteristics for each video
        /// sub-track and layout, source channel, rate, depth and channel count for each audio
        /// sub-track. Only the first sub-clip of each sub-track is read, so a sub-track with no
        /// sub-clips throws.
        /// </summary>
        MGMediaFile fileConfigure(MGClipItem spIClipItem, IPDNMedia media, bool fileDetails)
        {
            PLogUtil.PLogMethodInvocation(MethodBase.GetCurrentMethod());

            MGMediaFile spIMediaFile = spIClipItem.MediaFile();
            MGMedia spIMedia = spIMediaFile.Media(true);
            // Extensions are compared lower-cased and with the leading dot, which is the form
            // Path.GetExtension returns.
            string[] HDVFileTypes = new string[] { ".r3d" }; //All supported HDV file types, lower case, with a .
            if (HDVFileTypes.Contains(Path.GetExtension(media.Name).ToLower()))
            {
                spIMedia.HasDiscreteStreams(true);
            }

            int nTimebase = 0;
            bool bNTSC = false;
            // The frame rate falls back from the media to its bin and then to the project; isNTSC
            // also fills nTimebase by ref.
            if (media.FrameRate != null)
            {
                bNTSC = PrileFen.WELSATROUtil.isNTSC((double)media.FrameRate, ref nTimebase);
            }
            else if (media.MediaBin.FrameRate != null)
            {
                bNTSC = PrileFen.WELSATROUtil.isNTSC((double)media.MediaBin.FrameRate, ref nTimebase);
            }
            else
            {
                bNTSC = PrileFen.WELSATROUtil.isNTSC(media.MediaBin.Project.FrameRate, ref nTimebase);
            }

            spIMediaFile.Timebase(nTimebase);
            spIMediaFile.NTSC(bNTSC);
            spIMediaFile.Duration(spIClipItem.Duration());

            int x;
            Boolean bRC;
            ReadOnlyCollection<IPDNSubTrack> videoSubTracks = media.VideoSubTracks;
            for (x = 0; x < videoSubTracks.Count; x++)
            {
                IPDNSubClip spVideoSubClip = videoSubTracks[x].SubClips[0];

                MGVideo spIVideo = spIMedia.Video(true);
                // Spanned media skip the video duration, so only the media-file duration set above
                // carries the clip length.
                if (SpannedClips.EnumSpannedType.Spanned != media.SpannedType)
                {
                    spIVideo.Duration(spIClipItem.Duration());

                }

                long width = 0, height = 0;

                // bRC combines both reads with &=, so a failure of either read raises the
                // exception below, and both reads still run.
                bRC = spVideoSubClip.Properties.Width(ref width);
                bRC &= spVideoSubClip.Properties.Height(ref height);

                if (bRC == false)
                {
                    throw new Exception("Unable to read properties of media file " + media.Name);
                }

                MGSampleCharacteristics spISampleCharacteristics = spIVideo.SampleCharacteristics(true);
                spISampleCharacteristics.Width((int)width);
                spISampleCharacteristics.Height((int)height);

                
                // Pixel aspect is written only when file details are requested. The value starts
                // at 1.0, which maps to square if the property call leaves it unchanged.
                if (fileDetails)
                {
                    bool bAnamorphic = false;
                    double pixelAspectRatio = 1.0;
                    spVideoSubClip.Properties.PixelAspectRatio(ref pixelAspectRatio);
                    string pixelAspectRatioString = GetPixelAspectRatioStringFromValue(pixelAspectRatio, ref bAnamorphic);
                    spISampleCharacteristics.PixelAspectRatio(pixelAspectRatioString);
                    spISampleCharacteristics.Anamorphic(bAnamorphic);
                }
            }

            ReadOnlyCollection<IPDNSubTrack> audioSubTracks = media.AudioSubTracks;
            for (int x2 = 0; x2 < audioSubTracks.Count; x2++)
            {
                IPDNSubClip spAudioSubClip = audioSubTracks[x2].SubClips[0];

                int nChannelCount = 0;
                spAudioSubClip.Properties.ChannelCount(ref nChannelCount);

                MGAudio spIAudio = spIMedia.Audio(true);
                MGAudioChannel spIAudioChannel = spIAudio.AudioChannel(true);
                // Source channels are numbered from 1, so audio sub-track 0 becomes source channel
                // 1.
                spIAudioChannel.SourceChannel(x2 + 1);
                // Uses the same one-channel-is-mono rule as GetLayout, here with the sub-clip's
                // own channel count.
                if (nChannelCount == 1)
                    spIAudio.Layout("mono");
                else
                    spIAudio.Layout("stereo");

                MGSampleCharacteristics spISampleCharacteristics = spIAudio.SampleCharacteristics(true);
                int nRate = 0;
                spAudioSubClip.Properties.AudioSampleRate(ref nRate);
                spISampleCharacteristics.SampleRate(nRate);

                int nDepth = 0;
                spAudioSubClip.Properties.AudioSampleDepth(ref nDepth);
                // Depth is written only when a positive value was read, so zero or a failed read
                // leaves it unset.
                if (nDepth > 0)
                    spISampleCharacteristics.Depth(nDepth);

                spIAudio.ChannelCount(nChannelCount);
            }

            return spIMediaFile;
        }

        /// <summary>
        /// Appends a clip item at the end of the track and names it after the media's file. It
        /// converts the media start and end to frames at the sequence rate, spans in and out over
        /// the whole range, sets the 1-based source track and media type, and attaches the file
        /// URL. The id is the media UUID when useMediaGUI is true, otherwise a fresh GUID.
        /// </summary>
        MGClipItem clipItemAdd(MGTrack spITrack, IPDNMedia media, Mathematics.RationalNumbers.Rational rRate, double dRate, int srcTrackIndex, bool isAudio, bool usingClipGroup, bool useMediaGUI)
        {
            PLogUtil.PLogMethodInvocation(MethodBase.GetCurrentMethod());
            MGClipItems spIClipItems = spITrack.ClipItems();
            string id;
            if (useMediaGUI)
                id = media.UUID;
            else
                id = Guid.NewGuid().ToString();

            MGClipItem spIClipItem = spITrack.Add(id, (uint)spIClipItems.Size());

            string fileName = media.FirstDriftCorrectedOrPrimaryPath;
            string name = Path.GetFileName(fileName);
            spIClipItem.Name(name);

            // Clip-group times are read first and are replaced by the plain start and end when
            // usingClipGroup is false; each time is a value/timescale pair.
            long rated_start = media.StartUsingClipGroup.value;
            long rated_end = media.EndUsingClipGroup.value;
            int timescale_start = media.StartUsingClipGroup.timescale;
            int timescale_end = media.EndUsingClipGroup.timescale;

            if (!usingClipGroup)
            {
                rated_start = media.Start.value;
                rated_end = media.End.value;
                timescale_start = media.Start.timescale;
                timescale_end = media.End.timescale;
            }

            int start = 0;
            int end = 0;
            // Exact rational arithmetic is tried first: frames = rate × value / timescale,
            // rounded. For example, with rRate 30000/1001 and a start of 600/600 (one second), the
            // result is about 29.97, which rounds to 30. Any exception, including an overflow from
            // Convert.ToInt32, falls back to the double rate times seconds.
            try
            {
                Mathematics.RationalNumbers.Rational mediaStart = new Mathematics.RationalNumbers.Rational(rated_start, timescale_start);
                Mathematics.RationalNumbers.Rational mediaEnd = new Mathematics.RationalNumbers.Rational(rated_end, timescale_end);
                // A zero numerator gives 0 frames directly, without converting to double.
                start = ((rRate * mediaStart).Numerator == 0 ? 0 : Convert.ToInt32(Math.Round((rRate * mediaStart).ToDouble())));
                end = ((rRate * mediaEnd).Numerator == 0 ? 0 : Convert.ToInt32(Math.Round((rRate * mediaEnd).ToDouble())));
            }
            catch
            {
                double startSeconds = (((double)rated_start) / timescale_start);
                double endSeconds = (((double)rated_end) / timescale_end);
                start = Convert.ToInt32(Math.Round(dRate * startSeconds));
                end = Convert.ToInt32(Math.Round(dRate * endSeconds));
            }

            spIClipItem.Start(start);
            spIClipItem.End(end);

            // Duration and out point both equal end − start, with in at 0, so the clip covers the
            // whole media span.
            spIClipItem.Duration(end - start);
            spIClipItem.In(0);
            spIClipItem.Out(end - start);
            MGSourceTrack spITrackSource = spIClipItem.SourceTrack();
            // Track indexes are written 1-based, so srcTrackIndex 0 becomes 1.
            spITrackSource.TrackIndex(srcTrackIndex + 1);
            if (isAudio)
                spITrackSource.MediaType("audio");
            else
                spITrackSource.MediaType("video");

            Uri fileURL = new Uri(fileName);
            string sURI = fileURL.AbsoluteUri;
            sURI = sURI.Replace(":", "%3a");
            sURI = sURI.Replace("file%3a/", "file:/");
            sURI = sURI.Replace("file:///", "file://localhost/");

            spIClipItem.MediaFile(name, sURI);

            return spIClipItem;
        }

        /// <summary>
        /// Walks a bin tree depth-first and collects every sequence. At the same index, vBins
        /// receives the bin collection being scanned, so the two lists stay parallel.
        /// </summary>
        void SearchBins(MGBins spIBins, List<MGSequence> vSequences, List<MGBins> vBins)
        {
            for (int x = 0; x < spIBins.Size(); x++)
            {
                MGBin bin = spIBins.Bin(x);
                MGSequences sequences = bin.Sequences();
                int y;
                for (y = 0; y < sequences.Size(); y++)
                {
                    MGSequence sequence = sequences.Sequence(y);
                    vSequences.Add(sequence);
                    vBins.Add(spIBins);
                }

                MGBins childBins = bin.Bins();
                SearchBins(childBins, vSequences, vBins);
            }
        }

        /// <summary>
        /// Adds each project's top-level sequences, paired with that project's bin collection, then
        /// the sequences nested in its bins. vSequences and vBins stay index-aligned for the name
        /// lookup in xmlExport.
        /// </summary>
        void SequencesInProject(MGProjects spIProjects, List<MGSequence> vSequences, List<MGBins> vBins)
        {
            for (int x = 0; x < spIProjects.Size(); x += 1)
            {
                MGProject project = spIProjects.Project(x);
                MGSequences spISequences = project.Sequences();
                MGBins spIBins = project.Bins();

                for (int x2 = 0; x2 < spISequences.Size(); x2 += 1)
                {
                    MGSequence spISequence = spISequences.Sequence(x2);
                    vSequences.Add(spISequence);
                    vBins.Add(spIBins);
                }

                SearchBins(spIBins, vSequences, vBins);
            }
        }

        /// <summary>
        /// Builds four parallel lists with one entry per drift-corrected media across all bins:
        /// UUID, escaped file URL (the same transformation as in clipItemAdd), file name and
        /// duration in frames. It then passes all of them to DriftCorrect in one call.
        /// </summary>
        void DriftCorrectXML(IPDNProject project, MGHydraProcessor spIHydraProcessor)
        {
            List<string> mediaGUIDs = new List<string>();
            List<string> originalPaths = new List<string>();
            List<string> renderNames = new List<string>();
            List<int> durations = new List<int>();

            foreach (WELSATROMediaBin mediaBin in project.MediaBins)
            {
                foreach (WELSATROMedia media in mediaBin.MediaSet)
                {
                    if (media.IsDriftCorrected)
                    {
                        mediaGUIDs.Add(media.UUID);

                        Uri fileURL = new Uri(media.FirstDriftCorrectedOrPrimaryPath);
                        string origPath = fileURL.AbsoluteUri;
                        origPath = origPath.Replace(":", "%3a");
                        origPath = origPath.Replace("file%3a/", "file:/");
                        origPath = origPath.Replace("file:///", "file://localhost/");
                        
                        originalPaths.Add(origPath);

                        string renderName = Path.GetFileName(media.FirstDriftCorrectedOrPrimaryPath);
                        renderNames.Add(renderName);

                        // Duration is seconds × the project frame rate, truncated toward zero; for
                        // example, 10.5 s at 29.97 gives 314.685, which becomes 314.
                        durations.Add((int)((media.EndSeconds - media.StartSeconds) * project.FrameRate));
                    }
                }
            }

            spIHydraProcessor.DriftCorrect(mediaGUIDs, originalPaths, renderNames, durations);
        }

        /// <summary>
        /// Returns the written path on success. If anything throws, it logs the exception, records
        /// an error event and returns an empty string, which callers test for failure. suffix is a
        /// format string whose {0} receives the project name.
        /// </summary>
        public string xmlExport(
            IPDNProject project,
            string suffix,
            bool replaceAudio,
            bool mergedClips,
            bool emptyTags,
            ExportRecord er,
            bool fileDetails)
        {
            PLogUtil.PLogMethodInvocation(MethodBase.GetCurrentMethod());

            string sPath = string.Empty;
            try
            {
                PLogUtil.PDatedLog("FCP 7 XML export Enter project:\"{0}\" suffix:{1} replaceAudio:{2} mergedClips:{3} emptyTags:{4}", project.Name, suffix, replaceAudio, mergedClips, emptyTags);

                // For example, suffix "{0}_x.xml" with project P gives ExportFolderPath, a
                // separator, then P_x.xml.
                sPath = string.Format(
                            "{0}{1}{2}",
                            project.ExportFolderPath,
                            Path.DirectorySeparatorChar,
                            string.Format(suffix, project.Name));

                PLogUtil.PDatedLog("FCP 7 XML export to location {0}", sPath);

                // Removes any earlier file at the target and ignores any failure to delete it.
                try
                {
                    File.Delete(sPath);
                }
                catch (Exception)
                {
                }

                MGXmeml spIXmeml = null;
                MGSequences spISequences = null;
                MGSequence spISequence = null;
                MGBins spIBins = null;

                // The imported-XML branch edits the cached document in place; the other branch
                // builds a new sequence from the embedded template.
                bool bUsingImportedXML = (project.ImportType == ((int)ProjectImportType.kProjectImportTypeXML));
                if (bUsingImportedXML)
                {
                    PLogUtil.PDatedLog("FCP 7 XML export using imported XML");
                    string sPathXML = project.ImportedXML;
                    spIXmeml = MGXmeml.Read(sPathXML);
                    MGProjects spIProjects = spIXmeml.Projects();
                    if (spIProjects.Size() == 0)
                    {
                        // Hack to make sure that there is at least one project inside the MGXmeml.
                        // It seems that the Write method is failing if there are 0 projects inside
                        // the object, so make sure that there is one project just in case.
                        spIXmeml.ProjectInsert("Untitled");
                        string tmpPath = Path.GetTempFileName();
                        spIXmeml.Write(tmpPath);
                        spIXmeml = MGXmeml.Read(tmpPath);
                        spIProjects = spIXmeml.Projects();
                        if (spIProjects.Size() == 0)
                        {
                            PrileFen.PLogUtil.PDatedLog("No project defined in FCP 7 XML file.");
                            throw new System.Exception("No project defined in FCP 7 XML file");
                        }
                    }
                    // Only the first project's sequences are taken here, while the name search
                    // below spans every project and bin.
                    MGProject spIProject = spIProjects.Project(0);
                    spISequences = spIProject.Sequences();

                    // Search through sequences to find the one that matches the imported name.
                    string importName = project.ImportedSequenceName;

                    List<MGSequence> vSequences = new List<MGSequence>();
                    List<MGBins> vBins = new List<MGBins>();
                    SequencesInProject(spIProjects, vSequences, vBins);

                    // Linear search for the first sequence whose name compares equal to importName
                    // with culture-sensitive CompareTo. A sequence whose Name() throws is skipped.
                    for (int x = 0; x < vSequences.Count; x++)
                    {
                        spISequence = vSequences[x];
                        try
                        {
                            if (spISequence.Name().CompareTo(importName) == 0)
                            {
                                spIBins = vBins[x];
                                break;
                            }
                        }
                        catch
                        {
                            // I don't know why, but using the iterator
                            // will throw exceptions from within native methods
                        }
                    }
                    // spIBins is set only on a match, so it doubles as the found flag; spISequence
                    // may hold a non-matching sequence otherwise.
                    if (spIBins == null)
                    {
                        PrileFen.PLogUtil.PDatedLog("Unable to find imported sequence {0}", importName);
                        throw new Exception("Imported sequence name not found in cached FCP 7 XML");
                    }

                    // The matched sequence gets a _synced suffix, then is verified and has its
                    // clip and render paths re-linked.
                    importName += "_synced";
                    spISequence.Name(importName);

                    spISequence.XMLVerify();
                    spISequence.ClipItemsReLink(); // update video/audio paths
                    spISequence.RenderAndReplaceReLink(); // update render/original paths
                }
                else
                {
                    PrileFen.PLogUtil.PDatedLog("FCP 7 XML export using XML generated from PluralEyes project.");

                    // Write to an external file
                    string tempPath = Path.GetTempFileName();
                    try
                    {
                        // The embedded template text is written to a temporary file because
                        // MGXmeml.Read takes a path. The file is deleted right after it is read.
                        using (StreamWriter tempFile = new StreamWriter(tempPath))
                        {
                            tempFile.Write(PE3Export.Resources.FCPExport);
                        }
                        PrileFen.PLogUtil.PDatedLog("FCP 7 template is written to '{0}'.", tempPath);
                    }
                    catch (Exception x)
                    {
                        string msg = String.Format("Unable to open FCP 7 template file for writing (error={0}): {1}", x.GetType().Name, tempPath);
                        PrileFen.PLogUtil.PDatedLog(msg);
                        throw new Exception("sync - " + msg);
                    }

                    spIXmeml = MGXmeml.Read(tempPath);
                    File.Delete(tempPath);

                    MGProjects spIProjects = spIXmeml.Projects();
                    // The template's first project and its first sequence are reused and renamed
                    // rather than created.
                    MGProject spIProject = spIProjects.Project(0);
                    spIProject.Name(project.Name);
                    spISequences = spIProject.Sequences();
                    spISequence = spISequences.Sequence(0);

                    // The same new GUID serves as both the id and the uuid of the sequence.
                    string uid = Guid.NewGuid().ToString();
                    spISequence.Id(uid);
                    spISequence.Uuid(uid);

                    // Set the timebase (600 is for old style 23.98, set at the bare minimum)
                    CMTime framePeriod = project.FramePeriod;
                    int nTimebase = 600;
                    // isPeriodNTSC receives nTimebase by ref and returns the NTSC flag; both are
                    // reused later for the sequence format.
                    bool bNTSC = WELSATROUtil.isPeriodNTSC(framePeriod, ref nTimebase);
                    spISequence.Timebase(nTimebase);
                    spISequence.NTSC(bNTSC);

                    // The frame rate is the inverse of the frame period; for example, a period of
                    // 1001/30000 gives a rate of 30000/1001.
                    Mathematics.RationalNumbers.Rational rFrameRate = new Mathematics.RationalNumbers.Rational(framePeriod.timescale, framePeriod.value);
                    double dFrameRate = project.FrameRate;

                    // Sequence length in frames = duration × frame rate, with a double fallback on
                    // any exception. For example, 60 s at 30000/1001 gives round(1798.2) = 1798.
                    int nDurationF = 0;
                    try
                    {
                        Mathematics.RationalNumbers.Rational projDuration = new Mathematics.RationalNumbers.Rational(project.Duration.value, project.Duration.timescale);
                        nDurationF = ((projDuration * rFrameRate).Numerator == 0 ? 0 : Convert.ToInt32(Math.Round((projDuration * rFrameRate).ToDouble())));
                    }
                    catch
                    {
                        double seconds = CMTimeManaged.CMTime.CMTimeGetSeconds(project.Duration);
                        nDurationF = Convert.ToInt32(Math.Round(dFrameRate * seconds));
                    }
                    spISequence.Duration(nDurationF);

                    spIBins = spIProject.Bins();
                    MGTracks spITracks = spISequence.Tracks();

                    MGClipItem exampleClipItem = null;
                    System.Collections.ObjectModel.ReadOnlyCollection<IPDNMediaBin> spIPDNMediaBins = project.MediaBins;
                    foreach (IPDNMediaBin spIPDNMediaBin in spIPDNMediaBins)
                    {
                        // Empty bins create no tracks and no output bin.
                        if (spIPDNMediaBin.MediaSet.Count == 0)
                            continue;

                        List<MGClipItemGroup> spIClipItemGroups = new List<MGClipItemGroup>();
                        List<MGTrack> spIVideoTracks = new List<MGTrack>(); // We need to create as many video tracks as needed to hold overlapping video files
                        List<MGTrack> spIAudioTracks = new List<MGTrack>(); // We need to iterate through all the audio channels if they are on multiple tracks

                        // bMergedAudioTrack stays true only if every media in the bin has exactly
                        // 2 audio channels on 1 audio track.
                        bool bMergedAudioTrack = true;
                        System.Collections.ObjectModel.ReadOnlyCollection<IPDNMedia> spIPDNMedias = spIPDNMediaBin.MediaSetSortedByStart;
                        foreach (IPDNMedia media in spIPDNMedias)
                        {
                            if (media.NumberOfAudioChannels != 2 || media.NumberOfAudioTracks != 1)
                                bMergedAudioTrack = false;

                            uint c;
                            // Audio tracks grow to the largest channel count seen so far in this
                            // bin and never shrink. New tracks are appended to the sequence, and
                            // the lists are per bin, so each bin adds its own tracks. c keeps this
                            // media's channel count for the audio loop below.
                            for (c = media.NumberOfAudioChannels; spIAudioTracks.Count() < c; /* no-op */ )
                            {
                                MGTrack spIAudioTrackNew = spITracks.Add((uint)spITracks.Size(true), true); // audio
                                spIAudioTracks.Add(spIAudioTrackNew);
                            }

                            int videoTrackSize = media.VideoSubTracks.Count;
                            // Video tracks grow the same way, to the largest video sub-track count
                            // in the bin.
                            for (; spIVideoTracks.Count() < videoTrackSize; /* no-op */)
                            {
                                MGTrack spIVideoTrackNew = spITracks.Add((uint)spITracks.Size(false), false); // video
                                spIVideoTracks.Add(spIVideoTrackNew);
                            }

                            MGClipItemGroup spIClipItemGroup = null;
                            string theUUID = String.Empty;

                            // Video clips are added first, so the first video clip creates the
                            // group and keeps the media UUID as its id. With no video sub-tracks,
                            // the first audio clip does both.
                            for (int j = 0; j < videoTrackSize; j++)
                            {
                                MGTrack spIVideoTrack = spIVideoTracks[j];
                                MGClipItem spIVideoClip = clipItemAdd(
                                    spIVideoTrack,
                                    media,
                                    rFrameRate,
                                    dFrameRate,
                                    j, false, true,
                                    spIClipItemGroup == null); //only ClipItemGroup[0] will supply the UUID as the internal video asset UUID
                                MGMediaFile spIMediaFile = fileConfigure(spIVideoClip, media, fileDetails);

                                if (spIClipItemGroup != null)
                                    spIClipItemGroup.Add(spIVideoClip);
                                else
                                {
                                    spIClipItemGroup = spIVideoClip.ClipItemGroup();
                                    spIClipItemGroups.Add(spIClipItemGroup);
                                }

                                // The first media file's id is kept and stamped onto every later
                                // file of the same media, so all of them share one id.
                                if (theUUID.Length == 0)
                                    theUUID = spIMediaFile.Id();
                                else
                                    spIMediaFile.Id(theUUID);

                                // The first video clip across all bins is remembered; its sample
                                // characteristics later configure the sequence format.
                                if (exampleClipItem == null)
                                    exampleClipItem = spIVideoClip;
                            }
                            // Adds one audio clip per channel of this media, placing channel j on
                            // audio track j.
                            for (uint j = 0; j < c; j++)
                            {
                                MGTrack spIAudioTrack = spIAudioTracks[(int)j];
                                MGClipItem spIAudioClip = clipItemAdd(
                                    spIAudioTrack,
                                    media,
                                    rFrameRate,
                                    dFrameRate,
                                    (int)j, true, true,
                                    spIClipItemGroup == null); //only first video or first video-less audio track will get the UUID
                                MGMediaFile spIMediaFile = fileConfigure(spIAudioClip, media, fileDetails);
                                if (spIClipItemGroup != null)
                                    spIClipItemGroup.Add(spIAudioClip);
                                else
                                {
                                    spIClipItemGroup = spIAudioClip.ClipItemGroup();
                                    spIClipItemGroups.Add(spIClipItemGroup);
                                }
                               
                                if (string.IsNullOrEmpty(theUUID))
                                    theUUID = spIMediaFile.Id();
                                else
                                    spIMediaFile.Id(theUUID);
                            }
                        }

                        // When the bin has exactly two audio tracks, they are marked as a stereo
                        // pair. MonoOrderAdjust gives exploded indexes 0 and 1 when merged, and 0
                        // for both otherwise.
                        if (2 == spIAudioTracks.Count())
                        {
                            int MonoOrderAdjust = 0;
                            foreach (MGTrack track in spIAudioTracks)
                            {
                                track.PremiereTrackType("Stereo");
                                track.TotalExplodedTrackCount((uint)spIAudioTracks.Count());
                                track.CurrentExplodedTrackIndex((uint)MonoOrderAdjust);
                                track.TL_SQTrackExpanded(false);

                                if (bMergedAudioTrack)
                                    MonoOrderAdjust++;
                            }
                        }

                        // Each media bin becomes a new output bin with one master clip per
                        // clip-item group, and every item in a group records that master clip's
                        // id.
                        MGBin spIBin = spIBins.Insert((uint)spIBins.Size());
                        spIBin.Name(spIPDNMediaBin.Name);
                        for (int z = 0; z < spIClipItemGroups.Count; z++)
                        {
                            MGClipItemGroup spIClipItemGroup = spIClipItemGroups[z];
                            MGClips spIClips = spIBin.Clips();
                            MGClip spIClip = spIClips.ClipCreate(spIClipItemGroup, 0);
                            for (int z2 = 0; z2 < spIClipItemGroup.Size(); z2++)
                            {
                                MGClipItem spIClipItem = spIClipItemGroup.ClipItem(z2);
                                spIClipItem.MasterClipId(spIClip.Id());
                            }
                        }
                    }

                    // Clip items are sorted on every sequence track only after all bins have added
                    // their clips.
                    MGTracks sequenceTracks = spISequence.Tracks();
                    for (int xb = 0; xb < sequenceTracks.Size(); xb++)
                    {
                        MGTrack sequenceTrack = sequenceTracks.Track(xb);
                        sequenceTrack.ClipItemsSort();
                    }

                    // The sequence format copies the example clip's video characteristics, then
                    // takes the project timebase and NTSC flag. This is skipped when there is no
                    // sequence media, no video or no example clip.
                    MGMedia spISequenceMedia = spISequence.Media();
                    if (spISequenceMedia != null)
                    {
                        MGVideo spISequenceVideo = spISequenceMedia.Video(false);
                        if (spISequenceVideo != null && exampleClipItem != null)
                        {
                            MGFormat spISequenceVideoFormat = spISequenceVideo.Format(true);
                            MGSampleCharacteristics spISequenceSampleCharacteristics = spISequenceVideoFormat.SampleCharacteristics();

                            MGMediaFile spClipItemMediaFile = exampleClipItem.MediaFile();
                            MGMedia spClipItemMedia = spClipItemMediaFile.Media(false);
                            MGVideo spClipItemVideo = spClipItemMedia.Video(false);
                            MGSampleCharacteristics spClipItemSampleCharacteristics = spClipItemVideo.SampleCharacteristics(false);

                            spISequenceSampleCharacteristics.Configure(spClipItemSampleCharacteristics);
                            spISequenceSampleCharacteristics.Timebase(nTimebase);
                            spISequenceSampleCharacteristics.NTSC(bNTSC);
                        }
                    }
                }

                // Both branches meet here. The processor is bound to the chosen sequence, the
                // resolver covering the whole document is assigned, and then the generated sync
                // results are processed.
                MGHydraProcessor spIHydraProcessor = MGHydraProcessor.CreateInstance(spISequence);
                string result = WELSATROHydraInterface.generateResults_02_from_hydra(project, false);
                PrileFen.PLogUtil.PDatedLog("From-Hydra result generated by PE3Hydra.WELSATROHydraInterface.generateResults_02_from_hydra");
                PrileFen.PLogUtil.PLog(result);
                MGFCPOMGUIDResolver spIGUIDResolver = MGFCPOMGUIDResolver.CreateInstance(spIXmeml);
                spIHydraProcessor.AssignGUIDResolver(spIGUIDResolver);
                spIHydraProcessor.ProcessHydraOutput(result, 0 /* zero out all sync offsets */);

                // Drift correction runs only for imported XML and uses the processor that has
                // already applied the sync results.
                if (bUsingImportedXML)
                    DriftCorrectXML(project, spIHydraProcessor);

                if (replaceAudio)
                {
                    PrileFen.PLogUtil.PDatedLog("FCP 7 XML export replace audio");

                    MGSequence spIMergedClipsSequence;

                    // The merged-clips sequence is added only when audio replacement occurred and
                    // mergedClips is set. It is inserted as a new bin entry named after the
                    // sequence plus " (Merged Clips)".
                    Boolean bAudioReplacementOccurred = spIHydraProcessor.ReplaceAudio(out spIMergedClipsSequence);
                    if (bAudioReplacementOccurred)
                    {
                        if (mergedClips)
                        {
                            PrileFen.PLogUtil.PDatedLog("FCP 7 XML export create merged clips");
                            string seqName = spISequence.Name() + " (Merged Clips)";
                            spIBins.Insert((uint)spIBins.Size(), seqName, spIMergedClipsSequence);
                        }
                    }
                }

                // Remove original entry in the cache
                if (bUsingImportedXML)
                    spIXmeml.CleanDelete();

                // The document is written only after every change, and the empty-tag correction
                // then edits the file on disk.
                spIXmeml.Write(sPath);

                if (emptyTags)
                {
                    PrileFen.PLogUtil.PDatedLog("FCP 7 XML export correct emptyTags");
                    MGXmeml.EmptyTagsCorrect(sPath);
                }

                MGFCPOMException spIPDNExportException = null;
                // ErrorGet is drained until it returns false, and each queued error becomes a
                // warning event, so these errors do not fail the export.
                while (true == MGXmeml.ErrorGet(out spIPDNExportException))
                    er.eventAdd(ExportEventType.ExportEventWarning, spIPDNExportException.what());

                return sPath;
            }
            catch (Exception e)
            {
                // Any exception ends here. It is logged along with its Data entries, recorded as
                // an error event, and answered with an empty path instead of being rethrown.
                PrileFen.PLogUtil.PDatedLog(e.ToString());
                if (e.Data != null)
                {
                    PrileFen.PLogUtil.PDatedLog("Exception data:");
                    foreach (var obj in e.Data)
                    {
                        PrileFen.PLogUtil.PDatedLog(string.Format("key: {0}, value: {1}", ((System.Collections.DictionaryEntry)obj).Key, ((System.Collections.DictionaryEntry)obj).Value));
                    }
                }
                er.eventAdd(ExportEventType.ExportEventError, "Error export failed: " + e.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Created once when the type initializes; GetInstance always returns this object.
        /// </summary>
        private static PDNFCPOMInterface instance = new PDNFCPOMInterface();
    }
}
