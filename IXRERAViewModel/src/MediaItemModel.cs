using System;
using System.Linq;
using System.Windows.Media;

using CMTimeManaged;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using PrileFen;
using WELSATROModel.Interfaces;
using TimelineControl.Messages;

namespace IXRERAViewModel
{
    public class MediaItemModel : ViewModelBase, IMediaDragDroppable
    {
        private bool disposed;
        private string m_MediaInfoText;
        protected string m_sMediaInfoWarnings;
        private string m_mediaDuration;
        
        private Brush m_MediaInfoBackground = Brushes.Transparent;
        private Brush m_MediaInfoForeground = Brushes.Gray;
        private bool m_bIsMultiSelected;

        public IPDNMedia Source { get; internal set; }

        public BinItemModel ParentBin { get; internal set; }
        
        public MediaItemModel(BinItemModel parent, IPDNMedia source)
        {
			// -------------------------------
			// Set fields that are used by RefreshMediaInfoText() first
			Source = source;
			ParentBin = parent;
			MediaDuration = DurationAsString();
			// -------------------------------
			Source.PropertyChanged += OnMediaPropertyChanged;
			ParentBin.Source.PropertyChanged += OnMediaBinPropertyChanged;
			ParentBin.ParentProject.PropertyChanged += OnProjectPropertyChanged;

            RefreshMediaInfoText();
        }

        ~MediaItemModel()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // detach event handlers
                    try
                    {
                        Source.PropertyChanged -= OnMediaPropertyChanged;
                        ParentBin.Source.PropertyChanged -= OnMediaBinPropertyChanged;
                        ParentBin.ParentProject.PropertyChanged -= OnProjectPropertyChanged;
                    }
                    catch (Exception e)
                    {
                        PLogUtil.PDatedLog(e.ToString());
                    }
                }
                disposed = true;
            }
        }
        
        public string Name
        {
            get { return Source.Name; }
        }
        
        public string Path
        {
            get { return Source.FirstMediaPath; }
        }

        public string FirstDriftCorrectedOrPrimaryPath
        {
            get { return Source.FirstDriftCorrectedOrPrimaryPath; }
        }

        public System.Drawing.Image Thumbnail
        {
            get { return Source.Thumbnail; }
        }

        public Type DragDataType
        {
            get { return typeof(MediaItemModel); }
        }

        public Type DropDataType
        {
            get { return typeof(MediaItemModel); }
        }

        public bool CanDragDrop
        {
            get { return ParentBin.ParentProject.CanMoveMedia(); }
        }

        // Returns true unless this MediaItem is part of a sorted media bin.
        // Allows the UI to control whether messages are written describing
        // cut/paste insert behavior.
        public bool CanInsert
        {
            get { return ParentBin.Source.SortOrder == WELSATROSortOrder.kWELSATROCustomOrder; }
        }

        public string MediaInfoText
        {
            get { return m_MediaInfoText; }

            set
            {
                m_MediaInfoText = value;
                RaisePropertyChanged("MediaInfoText");
            }
        }

        public string MediaInfoWarnings
        {
            get { return m_sMediaInfoWarnings; }

            set
            {
                m_sMediaInfoWarnings = value;
                RaisePropertyChanged("MediaInfoWarnings");
            }
        }

        public Brush MediaInfoBackground
        {
            get { return m_MediaInfoBackground; }

            set
            {
                m_MediaInfoBackground = value;
                RaisePropertyChanged("MediaInfoBackground");
            }
        }

        public Brush MediaInfoForeground
        {
            get { return m_MediaInfoForeground; }

            set
            {
                m_MediaInfoForeground = value;
                RaisePropertyChanged("MediaInfoForeground");
            }
        }

        public CMTime Start
        {
            get { return Source.Start; }
        }

        public string MediaDuration
        {
            get { return m_mediaDuration; }

            set
            {
                m_mediaDuration = value;
                RaisePropertyChanged("MediaDuration");
            }
        }

        /// <summary>
        /// This function converts the duration into a user readable string,
        /// either in the media bin's native timebase or in the project timebase. 
        /// </summary>
        /// <returns></returns>
        public string DurationAsString()
        {
            PFramesToTextTransformer tw = null;
            double tb;
            bool displayFrames = ParentBin.ParentProject.DisplayFrameNumber;
            if (displayFrames || Source.MediaBin.MediaType == WELSATROMediaType.StillImage)
            {
                if (Source.MediaBin.MediaType == WELSATROMediaType.StillImage)
                {
                    if (!Source.MediaBin.FrameRate.HasValue) return null;
                    tb = Source.MediaBin.FrameRate.Value;
                }
                else
                {
                    tb = Source.MediaBin.Project.FrameRate;
                }

                int fractionalFrameRate = 0;
                bool isNTSC = WELSATROUtil.isNTSC(tb, ref fractionalFrameRate);

                tw = new PFramesToTextTransformer(tb, isNTSC, displayFrames);
            }
            else
            {
                tw = new PFramesToTextTransformer();
                tb = tw.Timebase;
            }

            int ticks = (int)(CMTime.CMTimeGetSeconds(Source.MediaDuration) * tb);
            string text = tw.ToString(ticks);
            if (displayFrames)
                text += " frames";

            if (CMTime.CMTimeCompare(Source.ClipDuration, Source.MediaDuration) != 0)
            {
                int trimmedTicks = (int)(CMTime.CMTimeGetSeconds(Source.ClipDuration) * tb);
                text += string.Format(" (trimmed to {0})", tw.ToString(trimmedTicks));
            }

            return text;
        }

        /// <summary>
        /// Central method that constructs the UI text to display error notifications, warnings,
        /// and creation date information.
        /// Should be manually called by any code which sets the IPDNMedia.error property and sets
        /// WELSATROMediaError to a non-null value.
        /// For example, it is called by the handler for Source.PropertyChanged when
        /// Media.Status is MEDIA_PREPARE_ERROR.
        /// </summary>
        /// <remarks>
        /// This is a special property in that refreshing its value also affects the state of the ParentBin,
        /// which controls when the error message should be displayed.
        /// </remarks>
        public void RefreshMediaInfoText()
        {
            // error condition, gets priority over any other message to user (creation date)
            if (Source.Status == WELSATROMediaPreparationStatus.Error)
            {
                string msg = "internal error";
                switch (Source.Error)
                {
                    case WELSATROMediaError.ImportError:
                        msg = "unexpected media structure in import";
                        break;
                    case WELSATROMediaError.AudioExtractionFailed:
                        msg = "audio extraction failed";
                        break;
                    case WELSATROMediaError.AudioExtractionStalled:
                        msg = "audio extraction stalled";
                        break;
                    case WELSATROMediaError.AudioLevellingFailed:
                        msg = "audio levelling failed";
                        break;
                    case WELSATROMediaError.InconsistentNumberOfAudioChannels:
                        msg = "inconsistent number of audio channels";
                        break;
                    case WELSATROMediaError.FileNotFound:
                        msg = "file not found";
                        break;
                    case WELSATROMediaError.InsufficientFreeSpace:
                        msg = "not enough free space for temporary files";
                        break;
                    case WELSATROMediaError.PathTooLong:
                        msg = "path too long (> 255 characters)";
                        break;
                    case WELSATROMediaError.NoAudioTracks:
                        msg = "no audio tracks";
                        break;
                    case WELSATROMediaError.UnableToCreateSyncTempFolder:
                        msg = "unable to create sync temp folder";
                        break;
                    case WELSATROMediaError.UnsupportedFormat:
                        msg = "unsupported format";
                        break;
                    case WELSATROMediaError.PlayerFailedToLoadMedia:
                        msg = "player failed to load media";
                        break;
                    case WELSATROMediaError.OverlappingDuplicate:
                        msg = "overlaps with a duplicate of this media";
                        break;
                    case WELSATROMediaError.SubClip:
                        // we do not display a warning for each subclip error.
                        // why? if a project media set has (say) 10 clips then
                        //      (a) how annoying would it be to get 10 discrete errors?
                        //      (b) it pushes off the left of the screen if the media set is one of the last in the project
                        bool displayed = false;
                        string err_in_sub_clip = null;
                        foreach (IPDNSubTrack subtrack in Source.SubTracks)
                        {
                            foreach (IPDNSubClip subclip in subtrack.SubClips)
                            {
                                if (subclip.Status == WELSATROMediaPreparationStatus.Error)
                                {
                                    displayed = true;

                                    if (subtrack.SubClips.Count > 1) err_in_sub_clip = subclip.Filename;

                                    switch (subclip.Error)
                                    {
                                        case SubClipPreparationError.InternalError:
                                            msg = "internal error";
                                            break;
                                        case SubClipPreparationError.ClipDurationUnknown:
                                            msg = "clip duration unknown";
                                            break;
                                        case SubClipPreparationError.FileNotFound:
                                            msg = "file not found";
                                            break;
                                        case SubClipPreparationError.InsufficientFreeSpace:
                                            msg = "not enough free space for temporary files";
                                            break;
                                        case SubClipPreparationError.PathTooLong:
                                            msg = "path too long (> 255 characters)";
                                            break;
                                        case SubClipPreparationError.InconsistentAudioSampleRate:
                                            msg = "inconsistent audio sample rate";
                                            break;
                                        case SubClipPreparationError.InconsistentFrameRate:
                                            msg = "inconsistent frame rate";
                                            break;
                                        case SubClipPreparationError.InconsistentFieldDominance:
                                            msg = "inconsistent field dominance";
                                            break;
                                        case SubClipPreparationError.InconsistentPixelAspectRatio:
                                            msg = "inconsistent pixel aspect ratio";
                                            break;
                                        case SubClipPreparationError.MetadataReadFailed:
                                            msg = "unable to read media properties";
                                            break;
                                        case SubClipPreparationError.PlayerCompatibilityProblem:
                                            msg = "player compatibility problem";
                                            break;
                                        case SubClipPreparationError.NoAudioTracks:
                                            msg = "no audio tracks";
                                            break;
                                        case SubClipPreparationError.NoTracks:
                                            msg = "no tracks";
                                            break;
                                        case SubClipPreparationError.TranscodingFailed:
                                            msg = "transcoding failed";
                                            break;
                                        case SubClipPreparationError.UnableToCreateSyncTempFolder:
                                            msg = "unable to create sync temp folder";
                                            break;
                                        case SubClipPreparationError.Unreadable:
                                            msg = "media unreadable";
                                            break;
                                        case SubClipPreparationError.UnsupportedCodec:
                                            msg = "unsupported codec";
                                            break;
                                        case SubClipPreparationError.UnsupportedFormat:
                                            msg = "unsupported format";
                                            break;
                                        default:
                                            msg = "internal subclip error";
                                            break;
                                    }
                                    break;
                                }
                            }

                            if (displayed) break;
                        }

                        if (err_in_sub_clip != null) msg += " (" + err_in_sub_clip + ")";
                        break;
                }

                MediaInfoBackground = Brushes.Yellow;
                MediaInfoForeground = Brushes.Black;
                MediaInfoText = "Error: " + msg;

                ParentBin.IsNotOK = true;
            }
            else
            {
                // treat warnings and creation date as one. In fact Warnings carries creation date
                // (but doesn't actually put out a warning) for GV dual system media.
                string warnings = null;

                if (Source.Warnings != null)
                {
                    foreach (string warning in Source.Warnings )
                    {
                        if (warnings == null)
                        {
                            warnings = warning;
                            
                            // if there is a warning&creation date, it overrides any existing creation date because it is likely to be more helpful
                            // (and the error of an earlier preparation, which no longer holds)
                            if (MediaInfoBackground != Brushes.Yellow || MediaInfoText.StartsWith("Error: "))
                            {
                                MediaInfoBackground = Brushes.Yellow;
                                MediaInfoForeground = Brushes.Black;
                                MediaInfoText = "Warning: " + warning;
                            }
                        }
                        else
                        {
                            warnings = warnings + "\n" + warning;
                        }
                    }
                }
                
                // warnings only - there can be multiple warnings per media, so each is simply appended 
                // onto the string that will be displayed in the pop-up list box
                // allow hide warnings
                if (warnings != null)
                {
                    MediaInfoWarnings = warnings;
                    ParentBin.IsNotOK = true;
                }
            }

            if (!ParentBin.IsNotOK || ParentBin.ParentProject.HideMediaErrorMessages)
            {
                MediaInfoBackground = Brushes.Transparent;
                MediaInfoForeground = IsMultiSelected ? Brushes.Silver : Brushes.Gray;
                MediaInfoText = Source.CreationDateTimeFromMetadata;
            }
        }
        
        private TimelineControl.TimelineSegment GetTimelineSegment()
        {
            var tracks = ParentBin.ParentProject.TimelineModel.Tracks;
            var tlt = tracks.Where(t => t.associatedBin == Source.MediaBin).FirstOrDefault();

            // Problem with this in logs. Means TimelineTracks are not in sync with WELSATROModel.
            if (tlt == null) return null;

            return tlt.Segments.Where(s => s.AssociatedMedia == Source).FirstOrDefault();
        }

        private void OnMediaPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "MediaDuration")
            {
                MediaDuration = DurationAsString();
                TimelineControl.TimelineSegment tls = GetTimelineSegment();

                // refresh the segment's offset & duration and the timeline layout
                if (tls != null)
                {
                    tls.RefreshSegmentOffsetAndDuration();
                    ParentBin.ParentProject.Source.RefreshTimelineLayout();
                }

            }

            // catch the finish of media preparation
            else if (e.PropertyName == "Status" || e.PropertyName == "Error" ||
                     e.PropertyName == "CreationDateTimeFromMetadata")
            {
                RefreshMediaInfoText();
            }

            // drift correct icon state has changed: we should refresh our overlay icon
            else if (e.PropertyName == "OverlayIcon")
            {
                TimelineControl.TimelineSegment tls = GetTimelineSegment();
                if (tls != null)
                    tls.RefreshLayout();
            }

            // DC state has changed
            else if (e.PropertyName == "IsDriftCorrected")
            {
                RaisePropertyChanged("DriftCorrectionToolTip");
                RaisePropertyChanged("FirstDriftCorrectedOrPrimaryPath");
            }

            // GV: media has a clip group, which governs whether 'sync' or 'unsynched' 
            // icon is displayed.
            else if (e.PropertyName == "ClipGroup")
            {
                RaisePropertyChanged("IsUnsynced");
            }


            if (new string[] { "Thumbnail", "Name" }.Contains(e.PropertyName))
            {
                RaisePropertyChanged(e.PropertyName);
            }
        }

        private void OnMediaBinPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "FrameRate")
            {
                MediaDuration = DurationAsString();
            }
        }

        private void OnProjectPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "HideMediaErrorMessages")
            {
                RefreshMediaInfoText();
            }
            else if (e.PropertyName == "DisplayFrameNumber")
            {
                MediaDuration = DurationAsString();
            }
        }

        public bool IsUnsynced
        {
            get { return Source.ClipGroup != null && Source.ClipGroup.ClipGroupType == WELSATROClipGroupType.kClipGroupTypeUnSynced; }
        }

        public bool IsMultiSelected
        {
            get { return m_bIsMultiSelected; }

            set
            {
                if (value != m_bIsMultiSelected)
                {
                    m_bIsMultiSelected = value;
                    RaisePropertyChanged("IsMultiSelected");

                    // This is more complicated because we need to allow for the warnings/error state too.
                    if (MediaInfoBackground != Brushes.Yellow)
                    {
                        MediaInfoForeground = IsMultiSelected ? Brushes.Silver : Brushes.Gray;
                    }

                    // signal the timelinetrack to set the state of the Associate Media IsSelected with this change
                    MediaSelectMessage msm = new MediaSelectMessage(Source.UUID, value ? MediaSelectMessage.ActionType.Select : MediaSelectMessage.ActionType.Delete);
                    Messenger.Default.Send<MediaSelectMessage>(msm, ParentBin.ParentProject.Source); // targetted only TL
                }
            }
        }

        public string DriftCorrectionToolTip
        {
           get
            {
                if (Source.IsDriftCorrected)
                {
                    // adjustment in frames is equal to the product of the DurationSeconds, the nominal
                    // Frame rate of the project (clip frame rate will always be bound to it) and a
                    // scalar factor based on the skew in the clip's frame rate w.r.t. Media Bin / Project
                    // frame rate.
                    double deltaFrames = (Source.ClipDurationSeconds * Source.MediaBin.Project.FrameRate) / (1 + (1 / Source.MediaBin.DriftSlope.Value));

                    // It's not as simple as... "DriftSlope.Value * Source.DurationSeconds" because for High Speed clips,
                    // the metadata may have incorrectly been set at 23.976fps and with a skew approximating 1/250, when
                    // actually the skew is 1/8. In other words the drift slope is frame rate invariant; so we need to 
                    // represent this in the tooltip by multiplying the true skew (vs the offset, i.e. how out of sync are we)
                    // against the internal project frame count.
                    
                    return string.Format("Drift corrected by {0:F1} frames", deltaFrames);
                }

                return null;
            }
        }
    }
}
