/*
 * Models one media item in a bin: its timing (raw duration, Start, In and Out), frame rate and
 * subtracks of subclips, plus the work that prepares it for sync. Every setter locks the bin's
 * project object and raises PropertyChanged, which the bin receives through
 * OnMediaPropertyChanged. Subtracks report back through OnSubTrackPropertyChanged, which merges
 * their statuses and recomputes MediaDuration. PrepareMedia starts the subtracks, then a
 * background worker runs PerformNextPreparationAction: thumbnail, audio extraction to a decimated
 * WAV in the sync temp folder, optional leveling, then final checks. The extracted file feeds the
 * waveform buffers built by GetDecimatedMinMaxAudioSamplesForTimeRange.
 */
using WELSATROModel.Interfaces;
using PrileFen;
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CMTimeManaged;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Linq;
using PE3MXFExtractWrapper;
using System.Globalization;
using PrileFen.DotNetWrappers;
using System.Threading;

namespace WELSATROModel
{
    /// <summary>
    /// Fields marked NonSerialized are not restored when a project is loaded; Setup, called from
    /// the constructor and from OnDeserialization, rebuilds the ones that need a starting value,
    /// while timing, UUID, bin, group and subtracks are persisted.
    /// </summary>
    [Serializable]
    public class WELSATROMedia :WELSATROObservableObject, IDeserializationCallback, Interfaces.IPDNMedia, IDisposable {

        public static int ShortClipDurationSecs = 5;

        // Allow only one media item at a time to extract/level audio, to avoid memory overflow
        // If performance is not acceptable, consider limiting this only when item has spanned video
        const Int32 m_maxSimultaneousExtractAudioThreads = 1;
        /// <summary>
        /// Static, so it is shared by every media instance in the process: OnExtractAudio waits on
        /// it around the cache check and ExtractAudio, so with a count of 1 only one item extracts
        /// audio at any moment.
        /// </summary>
        [NonSerialized()]
        static Semaphore m_extractAudioSemaphore = new Semaphore(m_maxSimultaneousExtractAudioThreads, m_maxSimultaneousExtractAudioThreads);

        const Int32 m_maxSimultaneousLevelAudioThreads = 1;
        /// <summary>
        /// Same pattern for leveling: OnLevelAudio holds this around the cache check and
        /// LevelAudio, so at most one item levels at a time.
        /// </summary>
        [NonSerialized()]
        static Semaphore m_levelAudioSemaphore = new Semaphore(m_maxSimultaneousLevelAudioThreads, m_maxSimultaneousLevelAudioThreads);

        /// <summary>
        /// Set once Dispose has run; m_disposing is true only while Dispose is working.
        /// PrepareWaveformCache, OnExtractAudio and OnLevelAudio return early when either is set,
        /// and the worker-completed handler ignores a disposed item.
        /// </summary>
        private bool m_disposed = false;
        private bool m_disposing = false;

        private DateTime _captureDateTime;
		private DateTime _modifiedDateTime;
		/// <summary>
		/// The constructor sets this to 1/1, and that exact value is treated as "not known yet" by
		/// the MediaDuration setter and by the short-clip check in the Finalize step.
		/// </summary>
		private CMTime m_Duration;
        private CMTime m_Start;
        private CMTime m_In;
        /// <summary>
        /// Null means the user has not moved the Out handle; ClipDuration then runs to
        /// MediaDuration, so the clip follows later duration updates.
        /// </summary>
        private CMTime m_Out;
        private double? m_FrameRate;
        private string m_UUID;
        private IPDNMediaBin m_MediaBin;
        /// <summary>
        /// Changed only by AddSubTrack and RemoveSubTrack under the project lock; the SubTracks
        /// property hands out a fresh copy on every call.
        /// </summary>
        private List<IPDNSubTrack> m_SubTracks;

        private IPDNClipGroup m_ClipGroup;

        [NonSerialized()]
        private System.Drawing.Image m_Thumbnail;

        [NonSerialized()]
        private WELSATROMediaPreparationStatus m_Status = WELSATROMediaPreparationStatus.NotReady;

        /// <summary>
        /// Position in the PerformNextPreparationAction state machine; it survives between prep
        /// passes, so a later pass resumes where this points.
        /// </summary>
        [NonSerialized()]
        private MediaPreparationAction m_NextPrepAction = MediaPreparationAction.Start;

        [NonSerialized()]
        private WELSATROMediaError m_Error = WELSATROMediaError.OK;

        [NonSerialized()]
        protected List<String> m_sWarnings;

        /// <summary>
        /// One buffer per audio track index; PrepareWaveformCache fills only index 0, at 100 slots
        /// per second of media, and later waveform requests reuse it when zoomed far enough out.
        /// </summary>
        [NonSerialized()]
        private IPDNMinMaxBuffer[] m_WaveformCache = null;

        [NonSerialized()]
        private WELSATROIcons m_OverlayIcon;

        [NonSerialized()]
        private bool m_WasUpdatedBySyncProgress = false;

        [NonSerialized]
        private CMTime m_StartClipGroupCached;

        [NonSerialized()]
        private bool m_IsAudioOnly;

        /// <summary>
        /// Nullable so IsVideoPlayable can compute the value on first read and keep it; null means
        /// "not computed yet". m_IsAudioPlayable works the same way.
        /// </summary>
        [NonSerialized()]
        private bool? m_IsVideoPlayable;

        [NonSerialized()]
        private bool? m_IsAudioPlayable;

        /// <summary>
        /// Cached Start + ClipDuration + group Start; null means stale. EndUsingClipGroup fills it
        /// and ClearCachedTimeValues empties it.
        /// </summary>
        private CMTime m_EndUsingClipGroup; 

        [NonSerialized]
        private string m_CreationDateTimeFromMetadata;

        [NonSerialized]
        private string m_TimecodeStartTime;

        [NonSerialized]
        private bool m_RequiresTranscoding = false;

        [NonSerialized]
        private double m_transcodeProgress = 0;

        [NonSerialized]
        private double m_DriftCorrectionProgress = 0;

        [NonSerialized]
        private Double m_extractAudioProgress = 0;

        [NonSerialized]
        private Double m_levelAudioProgress = 0;

        /// <summary>
        /// Stage counters for two-stage extraction: OnExtractAudioProgress maps each stage's 0..1
        /// progress onto one overall 0..1 value using these.
        /// </summary>
        [NonSerialized]
        private Int32 m_extractAudioStage = 0;

        [NonSerialized]
        private Int32 m_totalExtractAudioStages;

        // Add descriptor for R3D
        [DllImport("R3DLibrary.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int R3DThumbnailGet([MarshalAs(UnmanagedType.LPStr)]String szR3DPath, out IntPtr ppBuffer, out Int64 pRawWidth, out Int64 pRawHeight, out Int64 plStride);

        /// <summary>
        /// Fixed capability flags: IsVideoPlayable and IsAudioPlayable read the MTS and MXF flags
        /// when deciding by file extension.
        /// </summary>
        public static bool Is_MTS_playable
        {
            get
            {
                return true;
            }
        }

        public static bool Is_Broadcast_WAV_playable
        {
            get
            {
                return true;
            }
        }

        public static bool Is_MXF_playable
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Always false, so MXF media imported with ImportType.Avid are reported as not playable
        /// for video or audio.
        /// </summary>
        public static bool Is_Avid_MXF_playable
        {
            get
            {
                return false;
            }
        }
        #region Constructors

        // Desirable behavior is that a new media object is barely functional.
        // Setting its MediaBin or File properties causes correct initialization.
        // When loading from a serialized project, things must be done as appropriate
        // upon deserialization. Just calling the constructor is not correct...worry
        // about env settings when loading an existing project

        public WELSATROMedia(IPDNMediaBin parentBin, String uuid = null, Nullable<int> index = null, 
                        String filepath = null, bool isImported = false, 
            IPDNClipGroup clipGroup = null,  CMTime start=null) {

            // A caller-supplied UUID is kept as given, so a restored item can keep its identity;
            // otherwise a new GUID string is created.
            if(uuid==null)
            {
                m_UUID = Guid.NewGuid().ToString(); 
            }
            else
            {
                m_UUID = uuid; 
            }

            // 1/1 is the "undefined" duration marker; the first real duration reported by the
            // subtracks always replaces it.
            m_Duration =new CMTime(1, 1);
            if( start !=null)
            {
                m_Start = start;
            }
            else
            {
                m_Start = CMTime.kCMTimeZero; 
            }
            // m_Out stays null here, so a new clip spans from In to the end of the media.
            m_In = CMTime.kCMTimeZero;

            // The bin must be stored before ClipGroup is assigned, because the ClipGroup setter
            // locks MediaBin.Project and the new private group is built from MediaBin.Project.
            m_MediaBin = parentBin;
            m_SubTracks = new List<IPDNSubTrack>();

            // With no group supplied, the item gets its own unexamined group, so group-relative
            // times start from that group rather than a shared one.
            if (clipGroup == null)
            {
                // Create a private group rather than using MediaBinClipGroup; that causes the m_Start times to be 
                // inverted when these values are updated. 
                ClipGroup = new WELSATROClipGroup(MediaBin.Project, WELSATROClipGroupType.kClipGroupTypeUnexamined, null);
            }
            else
            {
                ClipGroup = clipGroup; 
            }

            // Without an index the item is appended to the bin's media set; with one it is
            // inserted there, which sets the value later returned by Index.
            if (!index.HasValue)
            {
                parentBin.AddMediaObject(this); 
            }
            else
            {
                parentBin.InsertMediaObject(index.Value, this); 
            }
            // Setup runs after the bin knows this item, because it subscribes the bin's
            // OnMediaPropertyChanged and sets Status, whose change notification the bin then
            // receives.
            Setup();   

            // Only with a path are subtracks and subclips built; a media created without one has
            // none, and path properties then return "undefined".
            if(filepath!=null)
            {
                InitializeSubTracks(filepath);
            }
        }

        #endregion

        #region Serialization Support
        /// <summary>
        /// Resets the non-persisted state: empty warnings, prep action back to Start, the group
        /// start cache marked indefinite, the blank thumbnail, error OK and status NotReady, and
        /// attaches the bin's change handler. Calling it twice attaches the handler twice.
        /// </summary>
        public void Setup()
        {
            m_sWarnings = new List<string>();
            m_NextPrepAction = MediaPreparationAction.Start;
            m_StartClipGroupCached = CMTime.kCMTimeIndefinite;
            m_Thumbnail = global::WELSATROModel.Resources.WELSATRO_thumbnail_blank;
            this.PropertyChanged += new PropertyChangedEventHandler(MediaBin.OnMediaPropertyChanged);
            m_Error = WELSATROMediaError.OK;
            Status = WELSATROMediaPreparationStatus.NotReady;
        }

        /// <summary>
        /// Runs once the whole object graph is deserialized, when subtracks and subclips are
        /// available, and re-runs their Setup before this item's own.
        /// </summary>
        void IDeserializationCallback.OnDeserialization(object sender)
        {
            // Subclips are set up before their subtrack, and all subtracks before this media, so
            // each level finds its children ready.
            foreach (WELSATROSubTrack a in SubTracks)
            {
                foreach (WELSATROSubClip b in a.SubClips)
                {
                    b.Setup();
                }
                a.Setup();
            }
            Setup();
        }

        /// <summary>
        /// Finalizer path passes false, so only the disposed flags change and no other managed
        /// object is touched.
        /// </summary>
        ~WELSATROMedia()
        {
            Dispose(false);
        }

        /// <summary>
        /// SuppressFinalize stops the finalizer from calling Dispose(false) again after a full
        /// dispose.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The first call does the work and later calls do nothing. With disposing true it detaches
        /// the bin handler, disposes every subtrack, and removes the item from its bin and group
        /// under the project lock; an exception there is logged, and the item is still marked
        /// disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.m_disposed)
            {
                // Visible to background steps while teardown runs, so extraction, leveling and
                // waveform work started now return without touching the item.
                m_disposing = true;
                if (disposing) {
                    lock (MediaBin.Project) {
                        try {

                            // Removing a new delegate instance works because delegates compare
                            // equal when target and method match.
                            this.PropertyChanged -= new PropertyChangedEventHandler(MediaBin.OnMediaPropertyChanged);
                            foreach (IPDNSubTrack a in SubTracks) {
                                a.Dispose();
                            }
                            MediaBin.RemoveMediaObject(this);
                            if (null != ClipGroup) {
                                ClipGroup.RemoveMediaObject(this);
                            }
                        } catch (Exception e) {
                            PLogUtil.PDatedLog("{0}", e);
                        }
                    }
                }
                m_disposed = true;
                m_disposing = false;
		    }
        }

        #endregion  // Serialization support

        #region Properties
        /// <summary>
        /// Like most setters here, the field is written under the project lock and the notification
        /// is raised after the lock is released.
        /// </summary>
        public  DateTime CaptureDateTime 
        { 
	        get 
	        { 
		        return _captureDateTime;
	        } 
	        set 
	        { 
		        lock(MediaBin.Project){ _captureDateTime = value;} 
		        RaisePropertyChanged("CaptureDateTime");
	        } 
        }

        public DateTime ModifiedDateTime
        { 
	        get 
	        { 
                return _modifiedDateTime;
	        } 
	        set 
	        { 
                lock(MediaBin.Project){_modifiedDateTime = value;} 
		        RaisePropertyChanged("ModifiedDateTime");
	        } 
        }


        /// <summary>
        /// Gets or sets the raw media (as opposed to clip) duration.
        /// </summary>
        public CMTime MediaDuration
        {
            get { return m_Duration; }
            // Filters updates so small jitter in reported durations does not move the clip: a
            // change is accepted only when the stored value is the 1/1 marker, the item is drift
            // corrected, or the change exceeds the tolerance computed below.
            set
            {
                // Check validity: if the current duration is less than the proposed
                // update, of the updated duration is suspiciously similar to the clip
                // duration, leave it alone.

                bool fChanged = false;
                lock(MediaBin.Project)
                {
                    double currentMediaDurationSecs = CMTime.CMTimeGetSeconds(m_Duration); 
                    double newMediaDurationSecs = CMTime.CMTimeGetSeconds(value); 
                    // Compares raw value and timescale, so only the exact 1/1 set by the
                    // constructor counts as undefined; 2/2 would not.
                    bool currentDurationIsUndefined = ((1==m_Duration.value) && (1==m_Duration.timescale)); 
                    // For spanned, non drift corrected media, a value shorter than the current one
                    // is rejected here outright; unspanned media may shrink as long as the
                    // tolerance test passes.
                    if(currentDurationIsUndefined || (currentMediaDurationSecs< newMediaDurationSecs) || 
                        SpannedType == SpannedClips.EnumSpannedType.None || 
                        IsDriftCorrected )
                    {
                        // Tolerance is 1.5 frame periods: at 25 fps (1/25 s) that is 0.06 s, and
                        // ten times that, 0.6 s, when the project's ImportType is 1.
                        double maxDeviationExpected =1.5* CMTime.CMTimeGetSeconds(MediaBin.FramePeriod); 
                        if(1 == MediaBin.Project.ImportType)
                        {
                            // Drift correction contributes an error.
                            maxDeviationExpected *=10; 
                        }
                        // Example at 25 fps: current 10.00 s and proposed 10.03 s differ by 0.03
                        // s, under 0.06 s, so the value is kept; 10.10 s is accepted. A proposed
                        // value below the tolerance itself is always accepted.
                        if (currentDurationIsUndefined || IsDriftCorrected ||  Math.Abs(currentMediaDurationSecs - newMediaDurationSecs) > maxDeviationExpected || (newMediaDurationSecs < maxDeviationExpected))
                        {
                            ValidateTime(value, Name + " MediaDuration");
                            m_Duration = value;
                            fChanged = true;
                            ClearCachedTimeValues();
                         }
                    }
                }
                if (fChanged)
                    RaisePropertyChanged("MediaDuration");
            }
        }

        /// <summary>
        /// Gets or sets the zero point for the media clip. Initially Zero; this property is changed to compensate
        /// for sync adjustments and changes in user trim, while preserving anchor point of the clip.
        /// </summary>
        public CMTime Start
        {
            get { return m_Start; }
            // A Start equal to the current one raises nothing; a different one is checked by
            // ValidateTime, which throws for a bad timescale or over a day, before it is stored.
            set
            {
                bool fChanged = false;
                lock(MediaBin.Project){
                    if (CMTime.CMTimeCompare(m_Start, value) != 0)
                    {
                        ValidateTime(value, Name + " Start");
                        m_Start = value;
                        ClearCachedTimeValues();
                        fChanged = true;
                    }
                }
                if (fChanged)
                {
                    // Start moves the clip on the timeline, so both Start and TimelinePosition
                    // listeners are notified.
                    RaisePropertyChanged("Start");
                    // Subtle gotcha. Click on a clip in timeline on a spanned clip. 
                    // That updates audio master's Start. Scrub cursor will not reposition
                    // without this RaisePropertyChanged.
                    // This also causes the playheads and inout handles on the spanned
                    // clip not to reposition, but that's not lethal.
                    RaisePropertyChanged("TimelinePosition");
                }
            }
        }

        /// <summary>
        /// Gets or sets the In point of the media clip relative to its own timebase. 
        /// The displayed portion of the clip starts at this point. Intiially Zero; changed as 
        /// the user handles the In handle on the timeline.
        /// </summary>
        public CMTime In
        {
            get { return m_In; }
            // In shifts where the clip begins inside its media, which changes ClipDuration, so
            // cached end times are cleared.
            set
            {
                bool fChanged = false;
                lock(MediaBin.Project){
                    if (CMTime.CMTimeCompare(m_In, value) != 0)
                    {
                        ValidateTime(value, Name + " In");
                        m_In = value;
                        ClearCachedTimeValues();
                        fChanged = true;
                    }
                }
                if (fChanged)
                {
                    RaisePropertyChanged("In");
                }
            }
        }

        /// <summary>
        /// Gets or sets the Out point of the media clip relative to its own timebase. 
        /// The displayed portion of the clip ends at this point. Set to nil if the user has not
        /// adjusted the Out handle; in this case it is understood to be the end of the media
        /// and changes in MediaDuration will be tracked.
        /// </summary>
        public CMTime Out
        {
            get { return m_Out; }
            // Null is accepted and means "end of media"; ValidateTime is skipped for it.
            set
            {
                bool fChanged = false;
                lock(MediaBin.Project){
                    // While the current Out is null every assignment, including null again, counts
                    // as a change and raises the event.
                    if ((null == m_Out) || (CMTime.CMTimeCompare(m_Out, value) != 0))
                    {
                        if (null != value)
                            ValidateTime(value, Name + " Out");
                        m_Out = value;
                        ClearCachedTimeValues();
                        fChanged = true;
                    }
                }
                if (fChanged)
                    RaisePropertyChanged("Out");
            }
        }

       


        /// <summary>
        /// The first media that reports a rate sets the bin's rate; later ones are compared with
        /// it. Example: bin 25.00 and media 24.98 differ by 0.02 &gt; 0.005, so a warning is added;
        /// 23.976 against 23.98 differs by 0.004 and passes.
        /// </summary>
        public void CheckMediaFrameRateVersusBin()
        {
            if (!FrameRate.HasValue)
                return;

            // Set the bin to the frame rate of the first clip to be considered, so we can 
            // detect future inconsistencies. 
            // Not thread safe but doesn't allocate anything, so doesn't use lock object.
            if (!MediaBin.FrameRate.HasValue)
            {
                MediaBin.FrameRate = FrameRate;
            }
            else
            {
                if (Math.Abs(MediaBin.FrameRate.Value - FrameRate.Value) > 0.005)
                {
                    string s = String.Format(" {0:F2} fps", FrameRate.Value);
                    WarningAdd("Inconsistent frame rate" + s);
                }
            }

            // Check for nonstandard frame rate
            if (!WELSATROUtil.isStandardFrameRate(FrameRate.Value))
            {
                // Nonstandard rates are warned about in addition to, and independent of, the bin
                // mismatch check.
                WarningAdd(String.Format("Nonstandard frame rate {0:0.00} fps", FrameRate.Value));
            }
        }


        /// <summary>
        /// Values within 0.0005 of a whole number are snapped to it, e.g. 24.0003 becomes 24 while
        /// 23.976 is kept, and the bin check runs on every change.
        /// </summary>
        public double? FrameRate
        {
            get
            {
                return m_FrameRate;
            }
            set
            {
                bool fChanged = false;
                lock(MediaBin.Project){
                    // The HasValue comparison also catches a change between null and a value.
                    if ((m_FrameRate != value) || (m_FrameRate.HasValue != value.HasValue))
                    {
                        m_FrameRate = value;
                        fChanged = true;
                        if (m_FrameRate.HasValue && Math.Abs(Math.Round(m_FrameRate.Value) - m_FrameRate.Value) < 0.0005)
                            m_FrameRate = Math.Round(m_FrameRate.Value);
                        // Runs inside the project lock; warnings added here go to this item's
                        // Warnings list.
                        CheckMediaFrameRateVersusBin();
                    }
                }
                if (fChanged)
                    RaisePropertyChanged("FrameRate");
            }
        }

        #region Convenience properties
        /// <summary>
        /// Same as FirstMediaPath: the first subclip of the first subtrack, or "undefined" when
        /// there is none.
        /// </summary>
        public string Path
        {
            get
            {
                return FirstMediaPath;
            }
        }
        public string UUID
        {
            get
            {
                return m_UUID;
            }
        }

        public SpannedClips.EnumSpannedType SpannedType
        {
            get;
            set; 
        }
        /// <summary>
        /// Moving an item takes it out of the old bin's media set and handlers and into the new
        /// one's, then repeats the frame rate and channel checks against the new bin. The lock is
        /// taken on the current bin's project, so a bin must already be set.
        /// </summary>
        public IPDNMediaBin MediaBin
        {
            get
            {
                return m_MediaBin;
            }
            set
            {
                lock(MediaBin.Project){
                
                    if (null != m_MediaBin)
                    {
                        // Only removed if still present, so a bin that already dropped the item is
                        // not asked twice.
                        if (m_MediaBin.MediaSet.Contains(this))
                            m_MediaBin.RemoveMediaObject(this);
                        this.PropertyChanged -= new PropertyChangedEventHandler(m_MediaBin.OnMediaPropertyChanged);
                    }
                    m_MediaBin = value;
                    m_MediaBin.AddMediaObject(this);
                    this.PropertyChanged += new PropertyChangedEventHandler(m_MediaBin.OnMediaPropertyChanged);
                    RaisePropertyChanged("Status"); // the new bin takes this media's status into its own
                    CheckMediaFrameRateVersusBin();
                    CheckAudioChannelsVersusBin();

                    // update index-based overlap checking now that we have an correct index
                    foreach (IPDNSubTrack h in SubTracks)
                    {
                        h.SubClips[0].CheckProperties(false); // don't clear the overlap flag since we are only changing who follows us
                    }
                }
            }
        }
        /// <summary>
        /// Each read copies the list, so callers can iterate it while subtracks are added or
        /// removed, but repeated reads each allocate a new list.
        /// </summary>
        public ReadOnlyCollection<IPDNSubTrack> SubTracks
        {
            get
            {
                return new List<IPDNSubTrack>(m_SubTracks).AsReadOnly();
            }
        }
        /// <summary>
        /// Leaving a group removes the item from it before joining the new one; null leaves the
        /// item without a group, and StartUsingClipGroup and EndUsingClipGroup then need a group to
        /// work.
        /// </summary>
        public IPDNClipGroup ClipGroup
        {
            get
            {
                return m_ClipGroup;
            }
            set
            {
                lock(MediaBin.Project){
                
                    if (null != m_ClipGroup)
                    {
                        // We are going to a new group, remove us from the old one first.
                        m_ClipGroup.RemoveMediaObject(this);
                    }
                    m_ClipGroup = value;
                    if(value!=null)
                    {
                        m_ClipGroup.AddMediaObject(this);
                    }
                    // End times relative to the group depend on the group's Start, so the cache
                    // must be cleared on every group change.
                    ClearCachedTimeValues();
                    RaisePropertyChanged("ClipGroup"); 
                }
            }
        }

        private void onClipGroupPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName== "TimelinePosition")
            {
                RaisePropertyChanged("TimelinePosition"); 
            }
        }

        /// <summary>
        /// Uses the drift corrected proxy's file name when that file exists on disk, so the
        /// displayed name can change once a proxy is written.
        /// </summary>
        public string Name
        {
            get
            {
                return System.IO.Path.GetFileName(FirstDriftCorrectedOrPrimaryPath);
            }
        }
        public System.Drawing.Image Thumbnail
        {
            get
            {
                return m_Thumbnail;
            }
            internal set
            {
                lock(MediaBin.Project)
                {
                    m_Thumbnail = value;
                }
                RaisePropertyChanged("Thumbnail");
            }
        }

        /// <summary>
        /// Internal setter: changes come from prep code and subtrack notifications; an identical
        /// value raises nothing.
        /// </summary>
        public WELSATROMediaPreparationStatus Status
        {
            get
            {
                return m_Status;
            }
            internal set
            {
                bool fChanged = false;

                // The Error setter calls this while already holding the same lock; C# locks are
                // reentrant on one thread, so this does not block.
                lock(MediaBin.Project){ 

                    fChanged = (value != m_Status); 

                    if (fChanged)
                    {
                        m_Status = value;
                    }
                }
                if(fChanged) RaisePropertyChanged("Status");
            }
        }

        public MediaPreparationAction NextPrepAction
        {
            get
            {
                return m_NextPrepAction;
            }
            // Unlike most setters, this one raises its event while still holding the project lock.
            internal set
            {
                lock(MediaBin.Project){
                    m_NextPrepAction = value;
                    RaisePropertyChanged("NextPrepAction");
                }
            }
        }
        /// <summary>
        /// Any non-OK value is logged and also forces Status to Error, which ends the prep loop;
        /// setting OK leaves Status as it is.
        /// </summary>
        public WELSATROMediaError Error
        {
            get
            {
                return m_Error;
            }
            set
            {
                bool fChanged = false; 
                lock(MediaBin.Project){
                    if (m_Error != value)
                    {
                        m_Error = value;
                        fChanged = true; 

                        if (value != WELSATROMediaError.OK)
                        {
                            PLogUtil.PDatedLog("Media error for {0}: {1}", Name, m_Error);
                            Status = WELSATROMediaPreparationStatus.Error;
                        }
                    }
                }
                if (fChanged)
                    RaisePropertyChanged("Error");
            }
        }
        public List<string> Warnings
        {
            get
            {
                return m_sWarnings;
            }
        }

        /// <summary>
        /// Adds to the list that Setup creates; before Setup has run the list is null.
        /// </summary>
        public void WarningAdd(string sWarning)
        {
            m_sWarnings.Add(sWarning);
            PLogUtil.PDatedLog("Warning: {0} for {1}", sWarning, Path);
        }

        /// <summary>
        /// Position of this item in the bin's media set, used by Compare, PreviousMedia and
        /// NextMedia.
        /// </summary>
        public Int32 Index
        {
            get
            {
                return MediaBin.MediaSet.IndexOf(this);
            }
        }

        public IPDNMinMaxBuffer[] WaveformCache
        {
            get
            {
                return m_WaveformCache;
            }
            internal set
            {
                lock(MediaBin.Project)
                {
                    m_WaveformCache = value;
                }
                RaisePropertyChanged("WaveformCache");
            }
        }

        public WELSATROIcons OverlayIcon
        {
            get
            {
                return m_OverlayIcon;
            }
            set
            {
                lock(MediaBin.Project)
                {
                    m_OverlayIcon = value;
                    RaisePropertyChanged("OverlayIcon");
                }
            }
        }

        public bool WasUpdatedBySyncProgress
        {
            get
            {
                return m_WasUpdatedBySyncProgress; 
            }
            set
            {
                lock(MediaBin.Project){
                    m_WasUpdatedBySyncProgress = value;
                }
            }


        }

        public CMTime StartClipGroupCached
        {
            get
            {
                return m_StartClipGroupCached; 
            }
            set
            {
                lock(MediaBin.Project){
                    m_StartClipGroupCached = value; 
                }
            }
        }

        #endregion

        #region Computed properties

        /// <summary>
        /// Out null uses the media end: media 30 s with In 5 s gives 25 s; with Out 20 s it gives
        /// 15 s.
        /// </summary>
        public CMTime ClipDuration
        {
            get
            {
                if (null == Out)
                {
                    return CMTime.CMTimeSubtract(MediaDuration, In);
                }
                else
                {
                    return CMTime.CMTimeSubtract(Out, In);
                }
            }
        }

        /// <summary>
        /// Timeline end within the group: Start 100 s plus a 25 s clip gives 125 s.
        /// </summary>
        public CMTime End
        {
            get
            {
                return CMTime.CMTimeAdd(Start, ClipDuration);
            }
        }

        public CMTimeRange TimeRange
        {
            get
            {
                return new CMTimeRange(Start, ClipDuration);
            }
        }

        /// <summary>
        /// Set only by the GetThumbnail prep step, for bins whose media type is not Video.
        /// </summary>
        public bool IsAudioOnly
        {
            get { return m_IsAudioOnly; }

            private set { m_IsAudioOnly = value; }
        }

        /// <summary>
        /// Reads the first subclip of the first subtrack directly, so it needs at least one of
        /// each.
        /// </summary>
        public bool IsH4n
        {
            get
            {
                return SubTracks[0].SubClips[0].IsH4n; 
            }

        }

        /// <summary>
        /// Starts from whether the bin holds video, then lets the extension override: MTS family
        /// follows Is_MTS_playable, MXF is false when MXF is flagged unplayable or ImportType.Avid
        /// is used with Is_Avid_MXF_playable false, and R3D is always false. The setter replaces
        /// the cached answer.
        /// </summary>
        public bool IsVideoPlayable
        {
            get
            {
                if (!m_IsVideoPlayable.HasValue)
                {
                    m_IsVideoPlayable = (MediaBin.MediaType == WELSATROMediaType.Video);
                    string extension = System.IO.Path.GetExtension(FirstMediaPath).ToLower();
                    if ((extension == ".mts") || (extension == ".m2t") || (extension == ".m2ts"))
                    {
                        m_IsVideoPlayable = Is_MTS_playable;
                    }

                    else if (extension == ".mxf")
                    {
                        if (!Is_MXF_playable)
                        {
                            m_IsVideoPlayable = false;
                        }
                        else
                        {
                            // Only the ImportType.Avid case overrides here; other MXF imports keep
                            // the value based on the bin's media type.
                            if (MediaBin.Project.ImportType == (int)PrileFen.ImportType.Avid)
                            {
                                m_IsVideoPlayable = Is_Avid_MXF_playable;
                            }
                        }
                    }
                    else if (extension == ".r3d")
                    {
                        m_IsVideoPlayable = false;
                    }
                }

                return m_IsVideoPlayable.Value;
            }
            set
            {
                m_IsVideoPlayable = value;
            }
        }

        public bool IsAudioPlayable
        {
            get
            {
                if (!m_IsAudioPlayable.HasValue)
                {
                    string extension = System.IO.Path.GetExtension(FirstMediaPath).ToLower();
                    if (extension == ".mxf")
                    {
                        if (!Is_MXF_playable)
                        {
                            m_IsAudioPlayable = false;
                        }
                        else
                        {
                            // MXF audio is playable unless the import is ImportType.Avid, in which
                            // case it follows Is_Avid_MXF_playable.
                            m_IsAudioPlayable = MediaBin.Project.ImportType != (int)PrileFen.ImportType.Avid || Is_Avid_MXF_playable;
                        }
                    }
                    else if (extension == ".r3d")
                        m_IsAudioPlayable = false;
                    else
                        // assume wave (possibly extracted) is playable   
                        m_IsAudioPlayable = true;
                }
                return m_IsAudioPlayable.Value;
            }
            set
            {
                m_IsAudioPlayable = value;
            }
        }

        public double MediaDurationSeconds
        {
            get { return CMTime.CMTimeGetSeconds(MediaDuration); }
        }
        public double ClipDurationSeconds
        {
            get { return CMTime.CMTimeGetSeconds(ClipDuration); }
        }
        public double StartSeconds
        {
            get
            {
                return CMTime.CMTimeGetSeconds(Start);
            }
        }
        public double EndSeconds
        {
            get
            {
                return CMTime.CMTimeGetSeconds(End);
            }
        }

        /// <summary>
        /// Position relative to the group's timeline: Start 2 s in a group starting at 10 s gives
        /// 12 s. Not cached, unlike the end.
        /// </summary>
        public CMTime StartUsingClipGroup
        {
            get
            {
                return CMTime.CMTimeAdd(Start, ClipGroup.Start);
            }
        }

        /// <summary>
        /// Clears only when a cached end exists, and then also tells the bin to drop its own cached
        /// times; a second call with nothing cached does nothing.
        /// </summary>
        public void ClearCachedTimeValues()
        {
            if (null != m_EndUsingClipGroup)
            {
                lock(MediaBin.Project){
                    m_EndUsingClipGroup = null;
                    MediaBin.ClearCachedTimeValues(); 
                }
            }

        }


        /// <summary>
        /// Computed on first read after a clear and then reused; a change to the group's own Start
        /// is only picked up after something calls ClearCachedTimeValues.
        /// </summary>
        public CMTime EndUsingClipGroup
        {
            get
            {
                if (null == m_EndUsingClipGroup)
                {
                    m_EndUsingClipGroup = CMTime.CMTimeAdd(End, ClipGroup.Start);
                }

                return m_EndUsingClipGroup;
            }
        }
        public double StartSecondsUsingClipGroup
        {
            get
            {
                return CMTime.CMTimeGetSeconds(StartUsingClipGroup);
            }
        }
        public double EndSecondsUsingClipGroup
        {
            get
            {
                return CMTime.CMTimeGetSeconds(EndUsingClipGroup);
            }
        }
        public CMTimeRange TimeRangeUsingClipGroup
        {
            get
            {
                return new CMTimeRange(StartUsingClipGroup, ClipDuration);
            }
        }
        public bool IsMXF
        {
            get
            {
                return (System.IO.Path.GetExtension(FirstMediaPath).ToLower() == ".mxf");
            }
        }

        public string CreationDateTimeFromMetadata
        {
            get
            {
                return m_CreationDateTimeFromMetadata;
            }
            set
            {
                lock(MediaBin.Project){
                    m_CreationDateTimeFromMetadata = value;
                }
                RaisePropertyChanged("CreationDateTimeFromMetadata");
            }
        }

        public string TimecodeStartTime
        {
            get
            {
                return m_TimecodeStartTime;
            }
            set
            {
                lock(MediaBin.Project)
                {
                    m_TimecodeStartTime = value;
                }
                RaisePropertyChanged("TimecodeStartTime");
            }
        }


        /// <summary>
        /// Gets the path of the primary video or audio track that corresponds to this clip
        /// </summary>
        public string PrimaryPath
        {
            get
            {
                // Video subtracks, including combined audio and video, take precedence; audio-only
                // subtracks are used only when no video subtrack has a subclip.
                ReadOnlyCollection<IPDNSubTrack> x = VideoSubTracks;
                if ((x.Count > 0) && (x[0].SubClips.Count > 0))
                {
                    return x[0].SubClips[0].Path;
                }
 
                ReadOnlyCollection<IPDNSubTrack> a = AudioOnlySubTracks;
                if((a.Count > 0) && (a[0].SubClips.Count > 0))
                {
                    return  a[0].SubClips[0].Path;
                }

                return "undefined";
            }
        }


        /// <summary>
        /// Returns the first drift corrected proxy path if it exists, else the primary path. 
        /// </summary>
        public string FirstDriftCorrectedOrPrimaryPath
        {
            get
            {
                // Same primary subclip choice as PrimaryPath, then prefers its drift corrected
                // proxy.
                WELSATROModel.Interfaces.IPDNSubClip primarySubClip = null;

                ReadOnlyCollection<IPDNSubTrack> x = VideoSubTracks;
                if ((x.Count > 0) && (x[0].SubClips.Count > 0))
                {
                    primarySubClip  = x[0].SubClips[0]; 
                }
                else
                {
                    ReadOnlyCollection<IPDNSubTrack> a = AudioOnlySubTracks;
                    if ((a.Count > 0) && (a[0].SubClips.Count > 0))
                    {
                        primarySubClip = a[0].SubClips[0]; 
                    }
                    else
                    {
                        return "undefined";
                    }
                }

                // Check for drift corrected proxy.
                string p = primarySubClip.DriftCorrectedProxyPath;
                // A proxy path that is set but whose file is missing falls back to the original
                // path.
                if( (null != p) && (System.IO.File.Exists(p)))
                {
                    return p;
                }
                return primarySubClip.Path;
            }
        }


        /// <summary>
        /// Returns the first media path; may be a video or audio file 
        /// </summary>
        public string FirstMediaPath
        {
            get
            {
                // Unlike PrimaryPath this ignores subtrack type and takes whatever subtrack is
                // first.
                if ((SubTracks.Count == 0) || (SubTracks[0].SubClips.Count == 0))
                {
                    return "undefined";
                }
                return SubTracks[0].SubClips[0].Path;
            }
        }

        /// <summary>
        /// Returns all audio subtracks
        /// </summary>
        public ReadOnlyCollection<IPDNSubTrack> AudioSubTracks
        {
            get
            {
                // Everything except VideoOnly, so combined audio and video subtracks count as
                // audio sources too.
                return SubTracks.Where(x => x.SubTrackType != WELSATROSubTrackType.VideoOnly).ToList().AsReadOnly();
            }
        }

        /// <summary>
        /// Returns subtracks that contain only audio
        /// </summary>
        public ReadOnlyCollection<IPDNSubTrack> AudioOnlySubTracks
        {
            get
            {
                return SubTracks.Where(x => x.SubTrackType == WELSATROSubTrackType.AudioOnly).ToList().AsReadOnly();
            }
        }

        /// <summary>
        /// Returns all video only and combined audio and video subtracks 
        /// </summary>
        public ReadOnlyCollection<IPDNSubTrack> VideoSubTracks
        {
            get
            {
                // Everything except AudioOnly, so combined subtracks appear here as well as in
                // AudioSubTracks.
                return SubTracks.Where(x => x.SubTrackType != WELSATROSubTrackType.AudioOnly).ToList().AsReadOnly();
            }
        }

        /// <summary>
        /// Returns all video subtracks
        /// </summary>
        public ReadOnlyCollection<IPDNSubTrack> VideoOnlySubTracks
        {
            get
            {
                return SubTracks.Where(x => x.SubTrackType == WELSATROSubTrackType.VideoOnly).ToList().AsReadOnly();
            }
        }

        /// <summary>
        /// Gets the total number of audio tracks over all subtracks
        /// </summary>
        public UInt32 NumberOfAudioChannels
        {
            get
            {
                // Adds up channels over AudioSubTracks only; VideoOnly subtracks contribute
                // nothing.
                UInt32 sum = 0;
                foreach (IPDNSubTrack t in AudioSubTracks)
                {
                    sum += t.NumberOfAudioChannels;
                }
                return sum;
            }
        }

        public UInt32 NumberOfAudioTracks
        {
            get
            {
                UInt32 sum = 0;
                foreach (IPDNSubTrack t in AudioSubTracks)
                {
                    sum += t.NumberOfAudioTracks;
                }
                return sum;
            }
        }

        /// <summary>
        /// Set by the TranscodeProgress setter once partial progress is seen; nothing here clears
        /// it again.
        /// </summary>
        public bool RequiresTranscoding
        {
            get
            {
                return m_RequiresTranscoding; 
            }
            set
            {
                m_RequiresTranscoding = value;
            }
        }

        /// <summary>
        /// Progress strictly between 0 and 1 means transcoding is under way, so the item is marked
        /// as requiring it; all progress setters raise the shared "RefreshProgress" name rather
        /// than their own.
        /// </summary>
        public double TranscodeProgress
        {
            get
            {
                return m_transcodeProgress;
            }
            internal set
            {
                bool fChanged = false;

                lock(MediaBin.Project){
                    if (m_transcodeProgress!= value)
                    {
                        m_transcodeProgress = value;
                        if (value > 0 && value < 1)
                        {
                            Debug.WriteLine("Media {0} will require transcoding", Name);
                            RequiresTranscoding= true;
                        }
                        fChanged = true;
                    }
                }
                if (fChanged)
                    RaisePropertyChanged("RefreshProgress");
            }
        }

        /// <summary>
        /// Plain average over every subclip of the audio subtracks: three subclips at 1, 0.5 and 0
        /// give 0.5.
        /// </summary>
        public void RefreshTranscodeProgress()
        {
            double sum = 0;
            uint count = 0; 
            foreach (IPDNSubTrack t in AudioSubTracks)
            {
                foreach (IPDNSubClip sc in t.SubClips)
                {
                    sum += sc.TranscodeProgress;
                    count++;
                }
            }
            TranscodeProgress = sum / count;
        }

        public double DriftCorrectionProgress
        {
            get
            {
                return m_DriftCorrectionProgress;
            }
            internal set
            {
                bool fChanged = false;
                lock(MediaBin.Project){
                    if (m_DriftCorrectionProgress != value)
                    {
                        m_DriftCorrectionProgress = value;
                        fChanged = true;
                    }
                }
                if (fChanged)
                    RaisePropertyChanged("RefreshProgress");
            }
        }

        /// <summary>
        /// Same averaging as transcode progress, but over all subtracks, video-only ones included.
        /// </summary>
        public void RefreshDriftCorrectionProgress()
        {
            double sum = 0;
            uint count = 0;
            foreach (IPDNSubTrack t in SubTracks)
            {
                foreach (IPDNSubClip sc in t.SubClips)
                {
                    sum += sc.DriftCorrectionProgress;
                    ++count;
                }
            }
            DriftCorrectionProgress = sum / count;
        }

        /// <summary>
        /// Written by OnExtractAudioProgress during extraction, set to 0 before a run and to 1.0
        /// when the run ends in any way.
        /// </summary>
        public double ExtractAudioProgress
        {
            get
            {
                return m_extractAudioProgress;
            }
            internal set
            {
                bool fChanged = false; 
                lock(MediaBin.Project){
                    if (m_extractAudioProgress != value)
                    {
                        m_extractAudioProgress = value;
                        fChanged = true;
                    }
                }
                if (fChanged)
                    RaisePropertyChanged("RefreshProgress");
            }
        }

        public double LevelAudioProgress
        {
            get
            {
                return m_levelAudioProgress;
            }
            internal set
            {
                bool fChanged = false;
                lock(MediaBin.Project){
                    if (m_levelAudioProgress!= value)
                    {
                        m_levelAudioProgress = value;
                        fChanged = true;
                    }
                }
                if (fChanged)
                    RaisePropertyChanged("RefreshProgress");
            }
        }

        /// <summary>
        /// "C:\media\a.mov" has ':' at index 1 and returns false; "\\server\share\a.mov" starts
        /// with two backslashes and returns true; any other form returns false.
        /// </summary>
        public bool IsNetworkDrive
        {
            get
            {
                if (':' == PrimaryPath[1])
                {
                    return false;
                }
                if ((('\\' == PrimaryPath[0]) && ('\\' == PrimaryPath[1])))
                {
                    return true;
                }
                return false;

            }
        }

        public SpannedClips.EnumMediaSpanningScope SpanningScope
        {
            get;
            set;
        }

        public string Exp_Path
        {
            get
            {
                return FirstMediaPath; 
            }
        }

        /// <summary>
        /// Requires a bin drift slope that is both set and non-zero.
        /// </summary>
        public bool IsMediaDriftDefined
        {
            get
            {
                return ((null != MediaBin.DriftSlope) && (0.0 != MediaBin.DriftSlope.Value));
            }
        }


        /// <summary>
        /// True as soon as any subclip in any subtrack is drift corrected; this also relaxes the
        /// MediaDuration update filter.
        /// </summary>
        public bool IsDriftCorrected
        {
            get
            {
                foreach (IPDNSubTrack subTrack in SubTracks)
                {
                    foreach (IPDNSubClip clip in subTrack.SubClips)
                    {
                        if (clip.IsDriftCorrected)
                            return true; 
                    }
                }
                return false;
            }
        }

        #region SubTrack Management
        /// <summary>
        /// Subtracks are owned by this list; they are removed again through RemoveSubTrack, and
        /// Dispose disposes every one still listed.
        /// </summary>
        public void AddSubTrack(IPDNSubTrack subtrack)
        {
            lock(MediaBin.Project)
            { 
                m_SubTracks.Add(subtrack);
            }
        }
        public void RemoveSubTrack(IPDNSubTrack subtrack)
        {
            lock(MediaBin.Project){
                m_SubTracks.Remove(subtrack);
            }
        }
        #endregion
        #endregion

        #region Clip Handling

        /// <summary>
        /// Given a frame rate, compute a time whose seconds value (as assigned to ticks in ProTools) will result in the 
        /// desired frame. Specifically, base the calculation on a framerate of 720Hz, and use whole multiples of that to 
        /// obtain the desired fps. 
        /// </summary>
        /// <param name="framerate">Frame rate to target, eg 23.98.</param>
        /// <param name="frame">Frame number, zero-indexed.</param>
        /// <returns>An exact time unit that ProTools will interpret as the desired frame.</returns>
        public static CMTime TimeForFrame(long frame, double framerate)
        {
            // Chooses an exact rational time for a frame number: NTSC-style rates use 1001/1000
            // ticks, whole rates use the rate as timescale, and other rates are scaled by 10000.
            const double epsilon = 0.01;
            double intPart2397 = Math.Ceiling(framerate);
            // 23.976: ceiling is 24, 24*1000/1001 = 23.976 is within 0.01, so frame 48 becomes
            // 48048/24000 = 2.002 s. For 25, 25000/1001 = 24.975 is 0.025 away, so this branch is
            // skipped.
            if (Math.Abs(intPart2397 * 1000 / 1001 - framerate) < epsilon)
            {
                // Handle 23.98, 29.97, 59.94
                int ticks = (int)(1001 * frame);
                int divisor = 1000 * Convert.ToInt32(intPart2397);
                return new CMTime(ticks, divisor);
            }
            // Handle 24, 25, 30, 50, 60
            else if ((int)(framerate) == framerate)
            {
                // Whole rates: frame 50 at 25 fps becomes 50/25 = 2 s.
                int ticks = (int)frame;
                int divisor = (int)framerate;
                return new CMTime(ticks, divisor);
            }
            // Handle 48, 72
            // Multiply missing portion (0.02) by power of 10 until int and then go
            else
            {
                // Other rates: 12.5 fps gives divisor 125000 and frame 25 gives 250000 ticks,
                // exactly 2 s.
                int ticks = (int)(frame * 10000);
                int divisor = Convert.ToInt32(Math.Round(framerate * 10000));
                return new CMTime(ticks, divisor);
            }
        }


        /// <summary>
        /// Builds numSamples min/max slots for one audio track over timeRange from the decimated
        /// file, either by folding the cached whole-media waveform or by reading samples from disk.
        /// Returns null when the file is missing, empty, not mono, too zoomed in, or reading
        /// throws; zero slots return the empty buffer at once.
        /// </summary>
        public IPDNMinMaxBuffer GetDecimatedMinMaxAudioSamplesForTimeRange(CMTimeRange timeRange, int audioTrackIndex, Int64 numSamples)
        {
            IPDNMinMaxBuffer minMaxResult = WELSATROMinMaxBuffer.minMaxBufferForSize(numSamples);
            minMaxResult.timeRange = timeRange;
            minMaxResult.audioTrackIndex = audioTrackIndex;

            // Zero slots are returned before any file work, so the caller still gets a buffer
            // carrying the range and track index.
            if (0 == numSamples)
            {
                return minMaxResult;
            }

            // The file is the one ExtractAudio writes for the project's current decimation factor.
            String path = AudioPathForDecimationFactor(MediaBin.Project.AudioDecimationFactor);

            if (!System.IO.File.Exists(path))
            {
                PLogUtil.PDatedLog("Media error for {0}: decimated audio file not found: {1}", Name, path);
                return null;
            }

            IntPtr sfFile = IntPtr.Zero;

            try
            {
                LibSndFileWrapper.SF_INFO sfin = new LibSndFileWrapper.SF_INFO();

                // Opened through libsndfile in read mode; sfin receives the frame count, channel
                // count and sample rate that the checks below rely on.
                sfFile = LibSndFileWrapper.SFNativeMethods.wchar_open(path, LibSndFileWrapper.SFConstants.SFM_READ, ref sfin);
                if (0 == sfin.frames)
                {
                    PLogUtil.PDatedLog("Media error for {0}: decimated audio file is empty", Name, path);
                    return null;
                }

                if (1 != sfin.channels)
                {
                    PLogUtil.PDatedLog("Media error for {0}: decimated audio file is not mono", Name, path);
                    return null;
                }

                // The implementation is as follows: 
                //      1. Compute expected number of decimated audio samples decSamples over the entire media
                //         duration, representing peak of each transform window.
                //      2. Compute number of display pixels over the number of decimated peaks, n = decSamples / numSamples
                //      3. If a cached waveform with a much smaller decimation is available, calculate min/max over that. 
                //      4. Otherwise, read the peaks from the decimated audio file. 
                minMaxResult.audioSampleRate = sfin.samplerate;

                // Samples the range covers: at 3000 Hz, a 10 s range gives 30000.
                int decSamples = (int)Math.Ceiling(minMaxResult.audioSampleRate * CMTime.CMTimeGetSeconds(timeRange.duration));
                // Samples per slot: 30000 samples over 1000 slots gives 30. A 0.1 s range at 3000
                // Hz over 1000 slots gives 0.3, which is rejected just below.
                double displayPixelSpacing = (double)decSamples / (double)numSamples;
                if (displayPixelSpacing < 1)
                {
                    // displaying zoomed waveforms could crash due to negative index
                    return null;
                }

                minMaxResult.decimationFactor = displayPixelSpacing;


                // Only the buffer for the requested track is used, and only if the cache array is
                // long enough to hold it.
                IPDNMinMaxBuffer waveformCache = null;
                // If we can use the original waveform cache alter the method of creating the waveform.
               
                if ((WaveformCache != null) && (WaveformCache.Count() > audioTrackIndex))
                {
                    waveformCache = WaveformCache[audioTrackIndex];
                }
           
                // The cache has 100 slots per second, so at 3000 Hz its factor is 30 and it is
                // used only when each slot spans more than 90 samples; finer requests read the
                // file so detail is not lost.
                if ((null != waveformCache) && 
		            (waveformCache.audioSampleRate == minMaxResult.audioSampleRate) &&
                    ((waveformCache.decimationFactor * 3) < displayPixelSpacing))
                {
                    displayPixelSpacing /= waveformCache.decimationFactor;
                    // Start position expressed in cache entries: at 3000 Hz and factor 30, a range
                    // starting at 12 s begins at entry 1200.
                    UInt64 idx = (UInt64)Math.Round(timeRange.start.value * minMaxResult.audioSampleRate / (timeRange.start.timescale * waveformCache.decimationFactor));
                    UInt64 cacheIdx = idx;
                    UInt64 dataIdx = idx;
                    while (dataIdx < waveformCache.count)
                    {
                        // After the division above, spacing is in cache entries: 180 samples per
                        // slot over factor 30 gives 6, so entries 1200 to 1205 fold into slot 0
                        // and 1206 onward into slot 1.
                        int minMaxIdx = (int)Math.Floor((dataIdx - idx) / displayPixelSpacing);
                        if (minMaxIdx > (numSamples - 1))
                            break;
                        if (minMaxResult.data[minMaxIdx].min > waveformCache.data[cacheIdx].min)
                            minMaxResult.data[minMaxIdx].min = waveformCache.data[cacheIdx].min;
                        if (minMaxResult.data[minMaxIdx].max < waveformCache.data[cacheIdx].max)
                            minMaxResult.data[minMaxIdx].max = waveformCache.data[cacheIdx].max;

                        ++dataIdx;
                        ++cacheIdx;
                    }
                }
                else
                {
                    // Try to seek
                    Int64 seekpos = (Int64)Math.Round(timeRange.start.value * minMaxResult.audioSampleRate / timeRange.start.timescale);
                    // A range starting at zero reads from the beginning without seeking; otherwise
                    // the position is the start time in sample frames, e.g. 12 s at 3000 Hz is
                    // frame 36000.
                    if (seekpos > 0)
                    {
                        LibSndFileWrapper.SFNativeMethods.seek(sfFile, seekpos, LibSndFileWrapper.SFConstants.SEEK_SET);
                    }

                    // Mono was checked above, so each float read is one frame and the buffer holds
                    // 1,048,576 frames.
                    float[] buf = new float[1048576];
                    int dataIdx = 0;
                    Int64 attemptFrames = 0;
                    do
                    {
                        // A read shorter than the full buffer means the file end was reached,
                        // which ends the loop; once slots run out, the inner loop stops placing
                        // samples.
                        attemptFrames = LibSndFileWrapper.SFNativeMethods.read_float(sfFile, buf, 1048576);
                        for (int readIdx = 0; readIdx < attemptFrames; readIdx++)
                        {
                            float val = buf[readIdx];
                            int minMaxIdx = (int)Math.Floor(dataIdx / displayPixelSpacing);
                            if (minMaxIdx > (numSamples - 1))
                                break;
                            if (minMaxResult.data[minMaxIdx].min > val)
                                minMaxResult.data[minMaxIdx].min = val;
                            if (minMaxResult.data[minMaxIdx].max < val)
                                minMaxResult.data[minMaxIdx].max = val;
                            ++dataIdx;
                        }
                    } while (attemptFrames >= 1048576);
                }
            }
            catch (Exception e)
            {
                PLogUtil.PDatedLog("Media error for {0}: exception preparing waveform: {1}", Name, e.Message);
                return null;
            }
            finally
            {
                // Runs on every return path after the open, including the early null returns
                // inside the try.
                LibSndFileWrapper.SFNativeMethods.close(sfFile);
            }
            return minMaxResult;
        }

        /// <summary>
        /// Derived from the undecimated extracted path: "clip.mov_synctemp.wav" gives
        /// "clip.mov_synctemp_wc.dat" in the same folder.
        /// </summary>
        private String WaveformCachePath
        {
            get
            {
	        
                String p = AudioPathForDecimationFactor(1);
		        return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(p),System.IO.Path.GetFileNameWithoutExtension(p) + "_wc.dat");
            }
        }

        /// <summary>
        /// Builds the whole-media waveform once: one buffer for track 0 at 100 slots per second,
        /// e.g. 60 s gives 6000 slots. Any failure leaves WaveformCache null, so a later call tries
        /// again.
        /// </summary>
        public void PrepareWaveformCache()
        {
            if ((m_disposed) || (m_disposing))
            {
                return;
            }

            if (WaveformCache != null)
            {
                return;
            }

            // Slot count rounds the duration in hundredths of a second; 12.345 s gives 1235 slots.
            Int64 numSamples = (Int64)Math.Round(CMTime.CMTimeGetSeconds(MediaDuration) * 100);
            CMTimeRange timeRange = new CMTimeRange(CMTime.kCMTimeZero, MediaDuration);
            List<IPDNMinMaxBuffer> tempWaveformCache = new List<IPDNMinMaxBuffer>();
            
            try
            {
                IPDNMinMaxBuffer minMaxBuffer = GetDecimatedMinMaxAudioSamplesForTimeRange(timeRange, 0, numSamples);
                if (null == minMaxBuffer)
                    return;
                tempWaveformCache.Add(minMaxBuffer);
            }
            catch (Exception e)
            {
                PLogUtil.PDatedLog(String.Format("Media error for {0}: exception {1}", Name,e.Message)); 
                return; 
            }

            // Assigned only after the buffer is built, so readers never see a partially filled
            // cache, and the setter raises WaveformCache for listeners.
            WaveformCache = tempWaveformCache.ToArray(); 
           
        }

        /// <summary>
        /// Builds the path of the extracted audio in the sync temp folder, named after the first
        /// audio subclip's asset file. Returns null without a sync temp folder or an audio subclip.
        /// </summary>
        public String AudioPathForDecimationFactor(ulong decimationFactor)
        {
            String p = SyncTempFolder();
            if (null == p)
                return null;

            ReadOnlyCollection<IPDNSubTrack> audioSubTracks = AudioSubTracks;
            if ((0 == audioSubTracks.Count) || (0 == audioSubTracks[0].SubClips.Count))
            {
                return null;
            }

            String name = System.IO.Path.GetFileName(audioSubTracks[0].SubClips[0].AssetPath);

            String ext = ".wav";
            String decimated;
            // Factor 1 gives "clip.mov_synctemp.wav"; factor 16 gives "clip.mov_synctemp.16i.wav".
            if(1 == decimationFactor)
            {
                decimated = String.Format("_synctemp{0}", ext);
            }
            else
            {
                decimated = String.Format("_synctemp.{0}{1}{2}", decimationFactor, "i", ext);    // i for int
            }

            String path = p + System.IO.Path.DirectorySeparatorChar + name + decimated;
            return path;
        }

        /// <summary>
        /// Replaces the final ".wav": "clip.mov_synctemp.16i.wav" becomes
        /// "clip.mov_synctemp.16i.sb.wav".
        /// </summary>
        public string LevelAudioPathForDecimationFactor(ulong decimationFactor)
        {
            String p = AudioPathForDecimationFactor(decimationFactor);
            return System.IO.Path.ChangeExtension(p, ".sb.wav");
        }

        /// <summary>
        /// For each subclip position i, merges the i-th file of every audio subtrack into one temp
        /// file through MXFExtractWrapper, and returns those temp paths in order. Each path is also
        /// added to tempPathList so the caller deletes it. Every audio subtrack must have at least
        /// as many subclips as the first; on a merge failure it returns null.
        /// </summary>
        private List<string> MergeCorrespondingSubclips(List<String> tempPathList, DorteNia.ProgressDelegate progressDelegate)
        {
            // ProTools can import a track with N subclips, where the audio data of the I'th subclip comes from 
            // the I'th file with audio energy in each recorded file's audio block. The extraction API can't handle that
            // case so we create an intermediate to do this.
            // This algorithm is rather inefficient, parsing the audio N times. We could quickly generate N streams, then
            // parallelize the last step.

            ReadOnlyCollection<IPDNSubTrack> audioSubTracks = AudioSubTracks;

            // Create the intermediates
            List<String> intermediates = new List<String>();
            // The first audio subtrack decides how many merged files are produced.
            int subclipsPerSubtrack = audioSubTracks[0].SubClips.Count;

            PE3MXFExtractWrapper.MXFExtractWrapper.ProgressDelegate d = null; 

            for (int subclipIndex = 0; subclipIndex < subclipsPerSubtrack; subclipIndex++)
            {
                List<string> inputPathList = new List<string>();
                foreach (IPDNSubTrack track in audioSubTracks)
                {
                    // Input i of merge n is subtrack i's n-th subclip, so input order follows
                    // subtrack order.
                    inputPathList.Add(track.SubClips[subclipIndex].AssetPath);
                }

                string path = System.IO.Path.GetTempFileName();
                intermediates.Add(path);
                tempPathList.Add(path); 
                // Paths are passed to native code as UTF-8 buffers in unmanaged memory and freed
                // right after the merge call.
                IntPtr[] paths_p = new IntPtr[inputPathList.Count()];
                for (uint i = 0; i < inputPathList.Count(); i++)
                {
                    byte[] utf8_path = WELSATROUtil.UTF8BytesFromString(inputPathList[(int)i]);

                    IntPtr ptr = Marshal.AllocHGlobal(utf8_path.Length);
                    Marshal.Copy(utf8_path, 0, ptr, utf8_path.Length);

                    paths_p[i] = ptr;
                }
                IntPtr[] files = paths_p;
                int numberOfFiles = paths_p.Count(); 

                byte[] utf8_Path = WELSATROUtil.UTF8BytesFromString(path); 

                bool append = false; 
                bool create = true; 
                
                // The progress delegate is built once and reused; a for-loop variable is shared by
                // all closures over it, so the lambda reads the current subclipIndex on each call.
                if(null==d)
                {
                    // one-time only.
                    d = new PE3MXFExtractWrapper.MXFExtractWrapper.ProgressDelegate((p, context_p) => 
                    {
                        progressDelegate((p/subclipsPerSubtrack) + subclipIndex); 
                    });
                }
                // Writes a new file (create true, append false) at the temp path; a non-zero
                // result is treated as failure.
                int rc = PE3MXFExtractWrapper.MXFExtractWrapper.mergerAudioFiles(files, (uint)numberOfFiles, utf8_Path, append, create, d, IntPtr.Zero);
                foreach (IntPtr ptr in paths_p)
                    Marshal.FreeHGlobal(ptr);

                if (0 != rc)
                {
                    PLogUtil.PDatedLog("Media error for {0}: subtrack merge failed", Name);
                    return null; 
                }

                // Reports the fraction of merges finished: after the 2nd of 4, 0.5.
                progressDelegate((float)((subclipIndex + 1.0) / subclipsPerSubtrack));
            }

            return intermediates;
        }

        /// <summary>
        /// Runs ffmpeg to write 16-bit PCM WAV with the requested channels and duration from one
        /// file or a concatenation of several, polling the output size for progress and stalls.
        /// Returns 0 on success, -2 when ffmpeg reports an input with no streams, and -1 on a stall
        /// or a short output.
        /// </summary>
        public static int ExtractAndConcatenateViaFFmpeg(List<String> inputPathList, CMTime expectedTotalDuration,
            uint numberOfOutputChannels, uint outputSampleRate, string filterOptions, String outputPath,
            DorteNia.ProgressDelegate progressDelegate)
        {
            string concatPath = null; // to be saved in temp folder
            try
            {
                int errorRc = 0;
                string ffmpeg_bundle_dir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                // Where the path separator is a backslash, the ffmpeg.exe next to this assembly is
                // used; elsewhere the plain name "ffmpeg" is used.
                string ffmpegpath = System.IO.Path.DirectorySeparatorChar == '\\' ? ffmpeg_bundle_dir + "\\ffmpeg.exe" : "ffmpeg";
                string arguments = null;
                string mediaFilename = System.IO.Path.GetFileName(inputPathList[0]);

                // apad pads the audio with silence, so a single input shorter than the requested
                // duration still reaches the -t length.
                if (1 == inputPathList.Count)
                {
                    arguments = String.Format("-i \"{0}\"", inputPathList[0]);
                    const string apad = "apad";
                    filterOptions = filterOptions == null ? apad : filterOptions + "," + apad;
                }
                else
                {
                    // Generate concat file
                    concatPath = System.IO.Path.GetTempFileName();

                    List<string> lines = new List<string>();
                    foreach (String path in inputPathList)
                    {
                        // ffmpeg concat list syntax: each single quote in a path is written as
                        // '\'' so the quoted name stays intact.
                        lines.Add("file '" + path.Replace("'", "'\\''") + "'\n");
                    }
                    System.IO.File.WriteAllLines(concatPath, lines);

                    // -safe 0 lets the list contain absolute paths.
                    arguments = "-f concat -safe 0 -i \"" + concatPath + "\"";
                }

                string fOptions = "";
                if (null != filterOptions)
                {
                    fOptions = String.Format("-filter_complex \"{0}\"", filterOptions);
                }

                double requestedDuration = CMTime.CMTimeGetSeconds(expectedTotalDuration);

                // Invariant culture keeps the decimal point in -t, e.g. "-t 60.000" on every
                // system locale; -vn drops video and -y overwrites the output.
                arguments += String.Format(CultureInfo.InvariantCulture, " -y -vn -loglevel error {0} -acodec pcm_s16le -ac {1} -f wav -t {2:0.000} \"{3}\"",
                    fOptions, numberOfOutputChannels, requestedDuration, outputPath);

                // Can only receive stderr messages when redirecting to a handler
                Process parentProcess = new Process();
                parentProcess.StartInfo.FileName = ffmpegpath;
                parentProcess.StartInfo.UseShellExecute = false;
                parentProcess.StartInfo.RedirectStandardError = true;
                parentProcess.StartInfo.Arguments = arguments;
                parentProcess.StartInfo.CreateNoWindow = true;

                // Add event handler for redirected stderr
                string consoleOutput = "==== Start of console output ====\n";
                // stderr lines are collected so the output can be logged when extraction fails or
                // stalls.
                parentProcess.ErrorDataReceived += (sender, e) =>
                {
                    if (!String.IsNullOrEmpty(e.Data))
                    {
                        consoleOutput += e.Data + "\n";
                    }
                };

                // Event handler to monitor for error cases
                DataReceivedEventHandler errLineHandler = (x, errLine) =>
                {
                    if (null != errLine.Data)
                    {
                        // This message marks input with no usable stream and turns the result into
                        // -2 instead of a generic failure.
                        if (errLine.Data.Contains("does not contain any stream")) // No wav files to merge
                        {
                            errorRc = -2;
                        }
                    }
                };
                parentProcess.ErrorDataReceived += errLineHandler.Invoke;

                PLogUtil.PDatedLog("Media prep executing {0} with arguments {1}", ffmpegpath, arguments);

                parentProcess.Start();

                try
                {
                    parentProcess.BeginErrorReadLine();
                }
                catch (Exception ex)
                {
                    PLogUtil.PDatedLog("Media warning for {0}: exception redirecting ffmpeg stderr: {1}", mediaFilename, ex);
                }
                DateTime t0 = System.DateTime.Now;

                // Rough estimate to reduce error. Check expectedDuration vs actual regardless. 
                double estOuputDurationSeconds = CMTime.CMTimeGetSeconds(expectedTotalDuration);

                // Files are 0.5 seconds in length. Reduce estimated duration to avoid error from this padding
                estOuputDurationSeconds = Math.Max(0, estOuputDurationSeconds - 0.5 * inputPathList.Count);

                // Expected bytes: 60 s from 2 inputs at 48000 Hz stereo gives (60 - 1) * 48000 * 2
                // * 2 + 44 = 11,328,044.
                double expectedFileSize = Math.Round(estOuputDurationSeconds * outputSampleRate * 2 /* bytes per sample */ * numberOfOutputChannels + 44 /* size of wav header */);

                long lastLength = -1;
                // Polls every 250 ms; each growth of the output restarts a 10 s stall timer, and
                // 10 s without growth kills ffmpeg and returns -1.
                while (!parentProcess.HasExited)
                {
                    System.Threading.Thread.Sleep(250);

                    System.IO.FileInfo fi = new System.IO.FileInfo(outputPath);
                    // Progress is output size over expected size, so it can pass 1.0 before ffmpeg
                    // exits.
                    progressDelegate((float)(fi.Length / expectedFileSize));
                    if (fi.Length != lastLength)
                    {
                        // the output grows: restart the stall timeout
                        lastLength = fi.Length;
                        t0 = System.DateTime.Now;
                    }

                    // Detect timeout
                    if (System.DateTime.Now.Subtract(t0).CompareTo(TimeSpan.FromSeconds(10)) > 0)
                    {
                        PLogUtil.PDatedLog("Media error for {0}: ffmpeg command line timed out extracting audio", mediaFilename);
                        consoleOutput += "==== End of console output ====";
                        PLogUtil.PLog(consoleOutput);
                        parentProcess.Kill();
                        return -1;
                    }
                }
                consoleOutput += "==== End of console output ====";
                // Verify output size in case we were interrupted. 
                System.IO.FileInfo fi2 = new System.IO.FileInfo(outputPath);

                // Judged by size only: a process that exits early with a short file fails here
                // even if its exit code was zero.
                bool completed = (fi2.Length >= expectedFileSize);

                if (!completed)
                {
                    PLogUtil.PDatedLog("Media error for {0}: audio extraction resulted in smaller than expected file ({1} actual; at least {2} expected)",
                        mediaFilename, fi2.Length, (long)expectedFileSize);
                    PLogUtil.PLog(consoleOutput);
                    // A short file keeps -2 if the no-stream message was seen, otherwise returns
                    // -1.
                    return errorRc == 0 ? -1 : errorRc;
                }

                return errorRc;
            }
            finally
            {
                // The concat list is removed however the method exits, including after a kill or
                // an exception.
                if (null != concatPath)
                {
                    System.IO.File.Delete(concatPath);
                }
            }
        }


        /// <summary>
        /// Extracts audio from this media object's subtracks. The 1st level decimation is 3kHz, 16 bit,
        /// mono, wave. L+R are downmixed if they both appear; info from additional 
        /// channels is discarded. The audio cache file is moved to the sync temp folder of the clip. 
        /// </summary>
        /// <returns>An error code; NoError on success.</returns>
        public WELSATROMediaError ExtractAudio(DorteNia.ProgressDelegate progressDelegate)
        {

            // Tempfile cleanup if exception is thrown
            List<string> tempPathList = new List<String>(); 

            // Produces the decimated mono WAV for this item. Several audio subtracks are merged
            // per subclip first; a single non-WAV subtrack is turned into a 48 kHz WAV by ffmpeg
            // first; a single WAV subtrack is decimated directly. Temp files listed in
            // tempPathList are deleted on exit.
            ReadOnlyCollection<IPDNSubTrack> audioSubTracks = AudioSubTracks;
            m_extractAudioStage = 0;
            if (0 == audioSubTracks.Count)
            {
                PLogUtil.PDatedLog("Media error for {0}: no subtracks have audio", Name);
                return WELSATROMediaError.AudioExtractionFailed;
            }

            try
            {
                // If more than one audio subtrack, need to create an intermediate wav file that has
                // the ith i/p file stuck in the ith time slot
                List<String> extractTempPathList;
                bool isWav = false; 
                // Two-stage paths set m_totalExtractAudioStages to 2 and advance
                // m_extractAudioStage after the first stage, so the decimation stage maps onto the
                // upper half of the progress bar.
                if (audioSubTracks.Count > 1)
                {
                    m_totalExtractAudioStages = 2;

                    extractTempPathList = MergeCorrespondingSubclips(tempPathList, progressDelegate);
                    if (null == extractTempPathList)
                    {
                        // return value is accumulated within
                        return WELSATROMediaError.AudioExtractionFailed; 
                    }

                    // The merged files replace the original assets as decimation input.
                    m_extractAudioStage++;
                }
                else
                {
                    extractTempPathList = new List<string>();
                    IPDNSubTrack sourceSubTrack = audioSubTracks[0];
                    foreach (IPDNSubClip sc in sourceSubTrack.SubClips)
                    {
                        extractTempPathList.Add(sc.AssetPath);
                    }

                    // The decision uses the first subclip's Path extension, while the inputs are
                    // the subclips' AssetPath values.
                    isWav = (System.IO.Path.GetExtension(sourceSubTrack.SubClips[0].Path).ToLower() == ".wav");

                    if(!isWav)
                    {
                        // Use ffmpeg to extract and concatenate the audio of non-wave media
                        m_totalExtractAudioStages = 2;

                        String intermediatePath = System.IO.Path.GetTempFileName();
                 
                        tempPathList.Add(intermediatePath);
                        // At most two output channels; NumberOfAudioChannels 6 still gives stereo.
                        uint outChannels = System.Math.Min(NumberOfAudioChannels, 2); 

                        string mix = ""; 
                        // mix all audio tracks when a single subtrack carries more than two channels
                        if ((NumberOfAudioChannels > 2) && (1 == SubTracks.Count))
                        {
                            // amix combines the subtrack's audio tracks into one stream before
                            // filtering, e.g. "amix=inputs=3,".
                            mix = String.Format("amix=inputs={0},", SubTracks[0].NumberOfAudioTracks); 
                        }


                        // Warn if insufficient free space
                        // 48k hz * # channels * 16bit sample
                        Int64 estSize = (Int64)Math.Ceiling(CMTime.CMTimeGetSeconds(MediaDuration) * outChannels * 48000 * 2);

                        if (!WELSATROUtil.HasFreeSpaceForPath(intermediatePath, estSize))
                        {
                            PLogUtil.PDatedLog("ExtractAudio: insufficient free space for {0} (need {1} bytes)", intermediatePath, estSize); 
                            return WELSATROMediaError.InsufficientFreeSpace;
                        }

                        // The 900 Hz low-pass runs at 48 kHz before decimation; MediaDuration sets
                        // the output length through -t.
                        int errorRc = ExtractAndConcatenateViaFFmpeg(extractTempPathList, MediaDuration,
                            outChannels, 48000, mix + "lowpass=f=900,aresample=48000", intermediatePath, progressDelegate);

                        if (-2 == errorRc)
                        {
                            return WELSATROMediaError.NoAudioTracks;
                        }

                        if (0 != errorRc)
                        {
                            return WELSATROMediaError.AudioExtractionFailed;
                        }

                        m_extractAudioStage++;


                        // The ffmpeg output becomes the only input to decimation; it stays in
                        // tempPathList and is deleted on exit.
                        extractTempPathList.Clear(); // we used it, so wipe it
                        extractTempPathList.Add(intermediatePath);
                    }
                    else
                        m_totalExtractAudioStages = 1;

            
                }

                String outputPath = System.IO.Path.GetTempFileName(); 
                tempPathList.Add(outputPath); 

                // Factor 16 gives 3000 Hz; the space estimate below is duration * rate * 2 bytes,
                // e.g. 60 s at 3000 Hz gives 360,000 bytes.
                int decimatedSampleRate = (int)(48000/MediaBin.Project.AudioDecimationFactor); 

                // Warn if insufficient free space
                Int64 sz = (Int64)Math.Ceiling(CMTime.CMTimeGetSeconds(MediaDuration) * decimatedSampleRate * 2); 
                      
                if (!WELSATROUtil.HasFreeSpaceForPath(outputPath, sz))
                {
                    PLogUtil.PDatedLog("ExtractAudio: insufficient free space for {0} (need {1} bytes)", outputPath, sz); 
                    return WELSATROMediaError.InsufficientFreeSpace;
                }

                // Decimation reuses the caller's progress delegate, which OnExtractAudioProgress
                // offsets by the current stage.
                DorteNia.AudioExtracter ae = new DorteNia.AudioExtracter(); 
                int ExtractRC = ae.Extract(extractTempPathList, outputPath, decimatedSampleRate, false, progressDelegate);
                if (0 != ExtractRC)
                {
                    PLogUtil.PDatedLog("Media error for {0}: audio extraction returned {1}", Name, ExtractRC);
                    return WELSATROMediaError.AudioExtractionFailed;
                }

                string destinationPath = AudioPathForDecimationFactor(MediaBin.Project.AudioDecimationFactor);

                // Warn if insufficient free space
                System.IO.FileInfo outputInfo = new System.IO.FileInfo(outputPath);

                if (!WELSATROUtil.HasFreeSpaceForPath(destinationPath, outputInfo.Length))
                {
                    PLogUtil.PDatedLog("ExtractAudio: insufficient free space for {0} (need {1} bytes)", destinationPath, outputInfo.Length); 
                    return WELSATROMediaError.InsufficientFreeSpace;
                }

                // An older extracted file is replaced rather than kept, so the move does not fail
                // on an existing name.
                if (System.IO.File.Exists(destinationPath))
                    System.IO.File.Delete(destinationPath);
                System.IO.File.Move(outputPath, destinationPath);
                // Removed from the cleanup list so the finally block does not delete the file that
                // was just moved into place.
                tempPathList.Remove(outputPath); 

                PLogUtil.PDatedLog("Media {0}: audio extracted to {1}", Name, System.IO.Path.GetFileName(destinationPath)); 
                
                return WELSATROMediaError.OK;
            }
            finally
            {
                // Progress is driven to 1.0 on success, failure or exception, so the bar always
                // ends full.
                progressDelegate(1.0f);  

                // Clear our toys
                foreach (string path in tempPathList)
                {
                    System.IO.File.Delete(path);
                }
            }
        }

        /// <summary>
        /// Native leveling callback: progress is rounded to one decimal, so the property changes
        /// and raises events at most about ten times; returning 0 is passed back to the native
        /// caller.
        /// </summary>
        private int OnLevelAudioProgress(float progress, IntPtr processor)
        {
            LevelAudioProgress = Math.Round(progress, 1); 
            return 0;
        }

        /// <summary>
        /// Performs standalone audio leveling on the decimated 3kHz source media. This method may
        /// run in a background thread. Current implementation doesn't support spanned audio levelling.
        /// </summary>
        /// <returns>False iff a media error occurred.</returns>
        public bool LevelAudio(
            ulong decimationFactor)
        {
            bool fSucceeded = false;
            try
            {
                // Reads the extracted file for the factor and writes the leveled ".sb.wav" variant
                // beside it.
                String sourcePath = AudioPathForDecimationFactor(decimationFactor);
                String destinationPath = LevelAudioPathForDecimationFactor(decimationFactor);

                String tempFilePath = System.IO.Path.GetTempFileName();

                // Warn if insufficient free space
                System.IO.FileInfo fi = new System.IO.FileInfo(sourcePath); 
                // Both the temp file and the final file are checked against the source file's
                // size; a shortage sets Error, which also stops the prep loop.
                if (!WELSATROUtil.HasFreeSpaceForPath(tempFilePath, fi.Length))
                {
                    PLogUtil.PDatedLog("LevelAudio: insufficient free space for {0} (need {1} bytes)", tempFilePath, fi.Length); 
                    this.Error = WELSATROMediaError.InsufficientFreeSpace;
                    return false;
                }
                if (!WELSATROUtil.HasFreeSpaceForPath(destinationPath, fi.Length))
                {
                    PLogUtil.PDatedLog("LevelAudio: insufficient free space for {0} (need {1} bytes)", destinationPath, fi.Length); 
                    this.Error = WELSATROMediaError.InsufficientFreeSpace;
                    return false;
                }

                // Leveling writes to a temp file first, so a failed run leaves any existing
                // leveled file untouched.
                Int32 rc = LevelAudioWrapper.level(WELSATROUtil.UTF8BytesFromString(sourcePath),
                    WELSATROUtil.UTF8BytesFromString(tempFilePath), new PrileFen.DotNetWrappers.ProgressDelegate(OnLevelAudioProgress));

                fSucceeded = (0 == rc);
                if (!fSucceeded)
                {
                    PLogUtil.PDatedLog("Media error for {0}: level audio returned {1}", Name, rc);
                }
                else
                {
                    // Only a successful result replaces the destination.
                    if (System.IO.File.Exists(destinationPath))
                        System.IO.File.Delete(destinationPath);
                    System.IO.File.Move(tempFilePath, destinationPath);
                    PLogUtil.PDatedLog("Media {0}: audio is levelled to {1}", Name, System.IO.Path.GetFileName(destinationPath)); 
                }
            }
            catch (Exception e)
            {
                PLogUtil.PDatedLog("Media error for {0}: exception while leveling: {1}", Name, e.Message);
                fSucceeded = false;
            }
            finally
            {
                // Progress ends at 1.0 on every path.
                LevelAudioProgress = 1.0; 
            }
            return fSucceeded;
        }

        #endregion

        #region Miscellaneous

        /// <summary>
        /// Orders two media by position in the same bin; media from different bins compare as the
        /// same.
        /// </summary>
        public WELSATROModelComparisonResult Compare(WELSATROMedia media)
        {
            if (MediaBin != media.MediaBin)
            {
                // comparison indeterminate since bins are different
                return WELSATROModelComparisonResult.NSOrderedSame;
            }
            long idx = this.Index;
            long otherIndex = media.Index;
            if (idx < otherIndex)
                return WELSATROModelComparisonResult.NSOrderedAscending;
            else if (idx > otherIndex)
                return WELSATROModelComparisonResult.NSOrderedDescending;
            else
                return WELSATROModelComparisonResult.NSOrderedSame; // Never happens since a clip must appear once in a bin at a certain index
        }

        #endregion

        #region Media Preparation State Machine
        /// <summary>
        /// Without reset, only a NotReady item starts; with reset, a new pass starts whatever the
        /// current status. Subtracks are started on the calling thread and the rest runs on a
        /// background worker.
        /// </summary>
        public void PrepareMedia(bool reset)
        {
            // Guards against starting a second pass for an item already preparing, ready or in
            // error.
            if (!reset)
                if (Status != WELSATROMediaPreparationStatus.NotReady)
                    return;

            PLogUtil.PDatedLog("Media {0}: start media prep", Name); 
            Status = WELSATROMediaPreparationStatus.Preparing;
            Error = WELSATROMediaError.OK;
            // Setting Error to OK above does not change Status, so the item stays Preparing while
            // subtracks start.
            foreach (IPDNSubTrack subtrack in SubTracks)
            {
                subtrack.PrepareSubTrackStart(reset);
            }

            // The worker runs OnPrepareMediaInBackground and, when that returns or throws,
            // OnPrepareMediaWorkerExited.
            WELSATROBackgroundWorker bw = new WELSATROBackgroundWorker();
            bw.DoWork += new DoWorkEventHandler(OnPrepareMediaInBackground);
            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(OnPrepareMediaWorkerExited);
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Names the thread for diagnostics, runs each subtrack's background step in order, then
        /// the media's own steps unless a subtrack already put the item in Error.
        /// </summary>
        private void OnPrepareMediaInBackground(object sender, DoWorkEventArgs e)
        {
            System.Threading.Thread.CurrentThread.Name = "Media prep for " + this.Name;
            foreach (IPDNSubTrack subtrack in SubTracks)
            {
                subtrack.PrepareSubTrackInBackground();
            }
            // Status can be changed by subtrack notifications during the loop above, so it is read
            // again here.
            if (Status != WELSATROMediaPreparationStatus.Error)
            {
                PerformNextPreparationAction();
            }
        }

        /// <summary>
        /// Marks the item Ready only if the state machine reached Completed without an error; a
        /// disposed item is left alone.
        /// </summary>
        private void OnPrepareMediaWorkerExited(object sender, RunWorkerCompletedEventArgs args)
        {
            if (m_disposed) return; 
            // Termination was expected unless an error was encountered, or the queue is paused. 
            if ((Status != WELSATROMediaPreparationStatus.Error) && (NextPrepAction == MediaPreparationAction.Completed))
            {
                Status = WELSATROMediaPreparationStatus.Ready;
            }
        }

        /// <summary>
        /// Restarts every subclip with the given action and drops this item's waveform and
        /// progress, so the next prep builds them again.
        /// </summary>
        public void RestartMediaPrepWithSubClipAction(SubClipPreparationAction action)
        {
            foreach (IPDNSubTrack subtrack in SubTracks)
            {
                foreach (IPDNSubClip subclip in subtrack.SubClips)
                {
                    subclip.RestartMediaPrepWithSubClipAction(action);
                }
            }
            WaveformCache = null;
            TranscodeProgress = 0;
            ExtractAudioProgress = 0;
        }

        /// <summary>
        /// Throws for a timescale of zero or less, and for values over 86400 seconds: at timescale
        /// 600 the limit is 51,840,000. The stack is logged before throwing.
        /// </summary>
        public static void ValidateTime(CMTime time, string sender)
        {
            if (time.timescale <= 0)
            {
                StackTrace stc = new StackTrace(true);
                PLogUtil.PLog("Exception stack trace:\n{0}", stc.ToString());
                string error = string.Format("Error: attempt to set invalid time scale {0} on {1}",time.timescale, sender); 
                throw new Exception(error); 
            }
            // Compared as a double product, so value * timescale cannot overflow an integer here.
            if (time.value > (86400d * time.timescale))
            {
                StackTrace stc = new StackTrace(true);
                PLogUtil.PLog("Exception stack trace:\n{0}", stc.ToString());
                string error = string.Format("Error: attempt to set large time value {0}/{1} on {2}", time.value, time.timescale, sender); 
                throw new Exception(error); 
            }
        }

        /// <summary>
        /// Creates subtracks and subclips for the file: a single subtrack with one subclip when
        /// there is no spanning, or one subtrack per spanned track otherwise. Problems are reported
        /// through Error and end the method early, leaving what was already built.
        /// </summary>
        public void InitializeSubTracks(string primaryMediaPath)
        {
            try
            {
                // Called only to trigger PathTooLongException; the result is not used.
                System.IO.Path.GetFullPath(primaryMediaPath);
            }
            catch(PathTooLongException)
            {
                PLogUtil.PDatedLog("Media error: path too long:\n  {0}", primaryMediaPath); 
                Error = WELSATROMediaError.PathTooLong; 
                return; 
            }

            if (!System.IO.File.Exists(primaryMediaPath))
            {
                Error = WELSATROMediaError.FileNotFound;
                return; 
            }

            // Main handler for video files: spanning information follows advanced media extensions
            // each subtrack is formed from a file and its subtype
            // Media duration is computed from combined durations of the two files

            WELSATROSubTrackType videoType = MediaBin.MediaType == WELSATROMediaType.Video ?
                WELSATROSubTrackType.VideoAndAudio : WELSATROSubTrackType.AudioOnly;

            SpannedClips.SpannedClipManaged sci = null;

            // Spanning info is examined only when a spanning scope is set; otherwise the file is
            // treated as a single clip.
            if (SpanningScope != SpannedClips.EnumMediaSpanningScope.None)
                sci = new SpannedClips.SpannedClipManaged(primaryMediaPath, SpanningScope);


            // The single subtrack is created only once, so a second call on an unspanned item adds
            // nothing.
            if ((null == sci) || (SpannedClips.EnumSpannedType.None == sci.Type))
            {
                if (SubTracks.Count == 0)
                {
                    IPDNSubTrack st = new WELSATROSubTrack(this, videoType);
                    new WELSATROSubClip(st, primaryMediaPath, true);
                }
                SpannedType = SpannedClips.EnumSpannedType.None;
                return; 
            }

            SpannedType = sci.Type;

            // Check for video+audio type
            bool haveAudioAndVideoTrack = (VideoOnlySubTracks.Count > 0) && (AudioOnlySubTracks.Count > 0);
            
            // More than one existing video subtrack is an import error before spanning info is
            // applied.
            if (VideoSubTracks.Count > 1)
            {
                PrileFen.PLogUtil.PDatedLog("Media error for {0}: expected only one video subtrack; got {1}",
                        System.IO.Path.GetFileName(primaryMediaPath), VideoSubTracks.Count);
                Error = WELSATROMediaError.ImportError;
                return;
            }
            else if (VideoSubTracks.Count == 1)
            {
                // Found video already in A/V case, don't remake. 
                IPDNSubTrack found = VideoSubTracks[0];
                // The existing video subtrack is disposed here; whether it still appears in
                // VideoSubTracks afterwards depends on the subtrack's Dispose.
                if (null != found)
                {
                    found.Dispose(); 
                }
            }

            int videoSubtracksFound = 0; 
            int audioSubtracksFound = 0; 
            // Tracks are walked in spanning-info order; the counters catch a second video track.
            for (int sTrackIdx = 0; sTrackIdx < sci.Tracks.Count; sTrackIdx++)
            {
                List<string> trackPaths = sci.Tracks[sTrackIdx];
                // The subtrack type is specified by the file's media type
                SpannedClips.EnumTrackType mediaType = sci.TrackTypes[sTrackIdx];
                WELSATROSubTrackType? currentType = null; 
                    
                switch (mediaType)
                {
                    case SpannedClips.EnumTrackType.AudioAndVideo:
                        currentType = WELSATROSubTrackType.VideoAndAudio; 
                        ++videoSubtracksFound; 
                        break;
                    case SpannedClips.EnumTrackType.Audio:
                        currentType = WELSATROSubTrackType.AudioOnly; 
                        ++audioSubtracksFound;
                        break;
                    case SpannedClips.EnumTrackType.Video:
                        currentType = WELSATROSubTrackType.VideoOnly; 
                        ++videoSubtracksFound; 
                        break;
                    default:
                        break; 
                }

                if (null != currentType)
                {
                    // With both a video-only and an audio-only subtrack already present, audio
                    // tracks from spanning info are skipped so audio is not duplicated.
                    if (haveAudioAndVideoTrack && (WELSATROSubTrackType.AudioOnly == currentType))
                    {
                        // Ignore audio only track since we already have audio and video tracks. 
                        continue; 
                    }

                    // Both AudioAndVideo and Video tracks count as video, so any two of them fail
                    // the import.
                    if (videoSubtracksFound > 1)
                    {
                        PrileFen.PLogUtil.PDatedLog("Media error for {0}: expected only one video subtrack in spanning info; got {1}",
                            System.IO.Path.GetFileName(primaryMediaPath), videoSubtracksFound);
                        Error = WELSATROMediaError.ImportError;
                        return;
                    }

                    IPDNSubTrack candidate = null; 
                    // A non-audio track reuses an existing single video subtrack instead of
                    // creating a second one.
                    if ((currentType != WELSATROSubTrackType.AudioOnly) && (VideoSubTracks.Count == 1))
                    {
                        // If it's not the audio only track and we've previously specified a video track, only 
                        // stuff it into the already-existent video track. 
                        candidate = VideoSubTracks[0]; 
                    }

                    // Handle case where necessary support track doesn't already exist.
                    if (null == candidate)
                    {
                        candidate = new WELSATROSubTrack(this, currentType.Value);
                    }
                    // The currenttype can be different from the candidate's existing type if the candidate is from the
                    // more generic constructor above. Handle that case here. 
                    if (candidate.SubTrackType != currentType)
                    {
                        // Switching between VideoAndAudio and VideoOnly is allowed and follows the
                        // spanning info; any other mismatch is an import error.
                        if ( ((candidate.SubTrackType == WELSATROSubTrackType.VideoAndAudio) && (currentType.Value == WELSATROSubTrackType.VideoOnly)) ||
                             ((candidate.SubTrackType == WELSATROSubTrackType.VideoOnly) && (currentType.Value == WELSATROSubTrackType.VideoAndAudio)))
                        {
                            // take over the type from the spanning info
                            candidate.SubTrackType = currentType.Value; 
                        }
                        else
                        {
                            PrileFen.PLogUtil.PDatedLog("Media error for {0}: unexpected subtrack type; got {1}, expected {2}",
                            System.IO.Path.GetFileName(primaryMediaPath), candidate.SubTrackType, currentType );
                            Error = WELSATROMediaError.ImportError;
                            return; 
                        }

                    }

                    // Add new subclips to candidate if they do not already exist. 
                    // Assumes spanned tracks are imported in the same order each time, else this fails.
                    for (int clipIdx = 0; clipIdx < trackPaths.Count; clipIdx++)
                    {
                        // The first subclip of subtrack 0 is the original primary file, so it is
                        // checked against the first spanned path rather than added again.
                        if ((candidate.Index == 0) && (clipIdx==0) && (candidate.SubClips.Count == 1))
                        {
                            // This is the original primary track. Check for consistency. 
                            if (candidate.SubClips[0].Path != trackPaths[clipIdx])
                            {
                                PrileFen.PLogUtil.PDatedLog("Media error for {0}: unexpected path; got {1}, expected {2}",
                                System.IO.Path.GetFileName(primaryMediaPath), candidate.SubClips[0].Path, trackPaths[clipIdx]);
                                Error = WELSATROMediaError.ImportError;
                                return; 

                            }
                        }
                        else
                        {
                            // Every other path gets a new subclip, built with the subtrack as
                            // parent.
                            new WELSATROSubClip(candidate, trackPaths[clipIdx], true);
                        }
                    }
                }
            }
            // If no audio tracks are found in the spanning info, drop audio only tracks that duplicate the video file.
            if ((0 == audioSubtracksFound) && (AudioOnlySubTracks.Count > 0) && (VideoSubTracks.Count > 0))
            {
                // Audio-only subtracks pointing at the same file as the first video subclip are
                // disposed, since the video file already carries that audio.
                IPDNSubClip videoClip = VideoSubTracks[0].SubClips[0];
                foreach (IPDNSubTrack t in AudioOnlySubTracks)
                {
                    if (t.SubClips[0].Path == videoClip.Path)
                    {
                        t.Dispose(); 
                    }
                }
            }


            // An item with no audio subtrack cannot be synced, so this is an import error even
            // when everything else succeeded.
            if (0 == AudioSubTracks.Count)
            {
                PrileFen.PLogUtil.PDatedLog("Media error for {0}: no audio subtracks found",
                    System.IO.Path.GetFileName(primaryMediaPath));
                Error = WELSATROMediaError.ImportError;
            }
        }

        /// <summary>
        /// Converts value/timeScale to the frame period's timescale, truncating, then drops ticks
        /// past a whole frame. Example: 90000 at 48000 (1.875 s) with frame period 1001/30000 gives
        /// 56250, minus 56250 % 1001 = 194, so 56056/30000, exactly 56 frames.
        /// </summary>
        public static CMTime ConformTimeValue(long timeValue, double timeScale, CMTime framePeriod)
        {
            long convertedToFramePeriodTimescaleValue = (long)Math.Truncate((double)timeValue * framePeriod.timescale / timeScale);
            CMTime returnTime = new CMTime((int)convertedToFramePeriodTimescaleValue, framePeriod.timescale);

            // Drop any extra ticks.
            returnTime.value = returnTime.value - (returnTime.value % framePeriod.value);

            return returnTime;
        }

        /// <summary>
        /// Checks if the path is valid for ProTools and other third party stuff. 
        /// </summary>
        /// <param name="mediaPath">Path to check for invalid character set</param>
        /// <returns>The original path</returns>
        public static string CheckMediaPath(string mediaPath)
        {
            return mediaPath;
        }


        /// <summary>
        /// Reacts to subtrack changes: Status is merged across subtracks, Duration recomputes
        /// MediaDuration, and RefreshProgress is passed on to this item's listeners.
        /// </summary>
        public void OnSubTrackPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Status")
            {
                lock(MediaBin.Project){
                    // Reads every subtrack's current status under the project lock so the merged
                    // value reflects one snapshot.
                    IEnumerable<WELSATROMediaPreparationStatus> statusList = this.SubTracks.Select((item) => { return item.Status; } );
                    WELSATROMediaPreparationStatus s = ConsolidateStatus(statusList); 
                    switch (s)
                    {
                        case WELSATROMediaPreparationStatus.NotReady:
                        case WELSATROMediaPreparationStatus.Preparing:
                            this.Status = s;
                            this.NextPrepAction = MediaPreparationAction.Start;
                            break;
                        case WELSATROMediaPreparationStatus.Error:
                            this.Status = s;
                            break;
                        // All subtracks ready still leaves the media Preparing, because its own
                        // prep steps may not be finished; it becomes Ready in
                        // OnPrepareMediaWorkerExited.
                        case WELSATROMediaPreparationStatus.Ready:
                            this.Status = WELSATROMediaPreparationStatus.Preparing;
                            // Handled by clips's notifications
                            break;
                    }
                }
            }
            else if (e.PropertyName == "Duration")
            {
                // During XML import while the project is preparing, recomputation is skipped as
                // soon as a second subclip of this item is still preparing, leaving the update to
                // a later notification.
                if (null !=MediaBin.Project.ImportedXML)
                {
                    if (WELSATROMediaPreparationStatus.Preparing == this.MediaBin.Project.Status)
                    {
                        int activeCount = 0;
                        foreach (IPDNSubTrack st in this.SubTracks)
                        {
                            foreach (IPDNSubClip sc in st.SubClips)
                            {
                                if (WELSATROMediaPreparationStatus.Preparing == sc.Status)
                                {
                                    ++activeCount;
                                    if (1 < activeCount)
                                        return;
                                }
                            }
                        }
                    }
                }
                // Sums subclip durations per subtrack and keeps the largest total: video 10 s + 10
                // s = 20 s and audio 19.5 s gives 20 s.
                CMTime minDuration = CMTime.kCMTimeZero;
                foreach (IPDNSubTrack st in this.SubTracks)
                {
                    CMTime subTrackDur = CMTime.kCMTimeZero;
                    foreach (IPDNSubClip sc in st.SubClips)
                    {
                        subTrackDur = CMTime.CMTimeAdd(subTrackDur, sc.Duration);
                    }
                    if (subTrackDur.CompareTo(minDuration) > 0)
                        minDuration = subTrackDur;
                }
                // The setter's filter still applies, so a total within tolerance of the current
                // value may be ignored.
                MediaDuration = minDuration;
            }
            else if(e.PropertyName=="RefreshProgress")
            {
                RaisePropertyChanged("RefreshProgress");
            }
        }

        /// <summary>
        /// Error anywhere wins, then any Preparing, then Ready if nothing was NotReady or
        /// Preparing, else NotReady. [Ready, NotReady] gives NotReady; [Ready, Preparing, Error]
        /// gives Error; an empty list gives Ready.
        /// </summary>
        public static WELSATROMediaPreparationStatus ConsolidateStatus(IEnumerable<WELSATROMediaPreparationStatus> statusList)
        {
            bool foundActive = false;
            bool allCompleted = true;
            bool foundFailure = false;
            foreach (WELSATROMediaPreparationStatus s in statusList)
            {
                switch (s)
                {
                    case WELSATROMediaPreparationStatus.NotReady:
                        allCompleted = false; 
                        break;
                    case WELSATROMediaPreparationStatus.Error:
                        foundFailure = true; 
                        break;
                    case WELSATROMediaPreparationStatus.Preparing:
                        foundActive = true;
                        allCompleted = false;
                        break;
                    default:
                        break;
                }
                if (foundFailure) break; 
            }
            if (foundFailure)
            {
                return WELSATROMediaPreparationStatus.Error; 
            }
            else if (foundActive)
            {
                return WELSATROMediaPreparationStatus.Preparing; 
            }
            else if (allCompleted)
            {
                return WELSATROMediaPreparationStatus.Ready;
            }
            return WELSATROMediaPreparationStatus.NotReady; 
        }



        /// <summary>
        /// True when the folder has no files and no subfolders.
        /// </summary>
        public static bool IsDirectoryEmpty(string path)
        {
            return !Directory.EnumerateFileSystemEntries(path).Any();
        }

        /// <summary>
        /// Neighbours in the bin by index; null at the first or last position.
        /// </summary>
        public IPDNMedia PreviousMedia()
        {
            if (this.Index == 0)
            {
                return null;
            }

            return MediaBin.MediaSet[this.Index - 1];
        }

        public IPDNMedia NextMedia()
        {
            if (this.Index == this.MediaBin.MediaSet.Count - 1)
            {
                return null;
            }

            return MediaBin.MediaSet[this.Index + 1];
        }

	    /// <summary>
	    /// Maps stage progress onto one bar: with 2 stages, stage 1 at p = 0.5 gives (0.5 + 1) / 2
	    /// = 0.75, rounded to two decimals and capped at 1.
	    /// </summary>
	    private void OnExtractAudioProgress(float p)
        {
            p = Math.Min(1f, (p + m_extractAudioStage) / m_totalExtractAudioStages);
            ExtractAudioProgress = Math.Round( p,2) ;
        }

	    /// <summary>
	    /// Reads the first subclip of the first subtrack, so at least one of each must exist.
	    /// </summary>
	    private string SyncTempFolder() 
        {
            return m_SubTracks[0].SubClips[0].SyncTempFolder(); 
        }

        /// <summary>
        /// Named after the media file without its extension: "clip.mov" gives "clip.png" in the
        /// sync temp folder.
        /// </summary>
        private string ThumbnailPath
        {
            get
            {
                String p = SyncTempFolder(); 
                if(null==p)
                    return null;

                return p + System.IO.Path.DirectorySeparatorChar + System.IO.Path.GetFileNameWithoutExtension(Path) + ".png"; 
            }
        }

        /// <summary>
        /// Grabs one 120x90 frame one second into the file with ffmpeg and waits for it to exit.
        /// Returns null when the image file exists afterwards, else a message; MXF under
        /// ImportType.Avid is refused at once.
        /// </summary>
        private string FFmpegGetThumbnail(string path, string thumbnailPath)
        {
            string extension = System.IO.Path.GetExtension(path).ToLower();
            if ((extension == ".mxf") &&
                (MediaBin.Project.ImportType == (int)PrileFen.ImportType.Avid))
            {
                return "Avid MXF not supported";
            }

            try
            {

                // -ss after -i seeks by decoding; -y overwrites an older image and -an ignores
                // audio.
                string arguments = "-y -i \"" + path + "\" -ss 00:00:01 -f image2 -vframes 1 -an -s 120x90 \"" + thumbnailPath + "\"";

                string ffmpeg_bundle_dir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                string ffmpegpath = System.IO.Path.DirectorySeparatorChar == '\\' ? ffmpeg_bundle_dir + "\\ffmpeg.exe" : "ffmpeg";

                Process parentProcess = new Process();
                parentProcess.StartInfo.FileName = ffmpegpath;
                parentProcess.StartInfo.UseShellExecute = false;
                parentProcess.StartInfo.Arguments = arguments;
                parentProcess.StartInfo.CreateNoWindow = true;
                parentProcess.Start();
                parentProcess.WaitForExit();
            }
            catch (Exception e)
            {
                PLogUtil.PDatedLog("Error: exception in FFmpegGetThumbnail: {0}", e.Message);
            }

            // Success is judged only by the file being present, not by ffmpeg's exit code.
            bool isThumbnailCreated = System.IO.File.Exists(thumbnailPath);

            if (isThumbnailCreated)
            {
                return null;
            }

            return "ffmpeg failed to get thumbnail";
 
        }

        /// <summary>
        /// Asks the native R3D library for a raw 24-bit RGB frame and saves it as PNG; non-R3D
        /// paths are refused. Success is judged by the PNG existing afterwards.
        /// </summary>
        private string REDGetThumbnail(string path, string thumbnailPath)
        {
            string extension = System.IO.Path.GetExtension(path).ToLower();
            if (extension != ".r3d")
            {
                return "Non R3D file not supported";
            }

            try
            {
                Int64 rawWidth;
                Int64 rawHeight;
                Int64 stride; 
                IntPtr ppBackBufferData; 
                int ret = R3DThumbnailGet(path, out ppBackBufferData, out rawWidth, out rawHeight, out stride);

                if (0 == ret)
                {
                    System.Drawing.Imaging.PixelFormat pixelFormat = System.Drawing.Imaging.PixelFormat.Format24bppRgb;

                    // This Bitmap constructor wraps the native buffer with the given stride rather
                    // than copying it, so the buffer must stay valid until Save finishes.
                    System.Drawing.Bitmap imgData = new System.Drawing.Bitmap((int)rawWidth, (int)rawHeight, (int)stride, pixelFormat, ppBackBufferData);

                    imgData.Save(thumbnailPath, System.Drawing.Imaging.ImageFormat.Png);
                }
            }
            catch (Exception e)
            {
                PLogUtil.PDatedLog("Error: exception in R3DThumbnailGet: {0}", e.Message);
            }

            bool isThumbnailCreated = System.IO.File.Exists(thumbnailPath);

            if (isThumbnailCreated)
            {
                return null;
            }

            return "R3D failed to get thumbnail";
        }
        ///<summary>
        /// Sets a thumbnail image for this media, checking an existing thumbnail in the sync temp folder first, then creating
        /// one if there is no such file. 
        /// </summary>
        private void OnGetThumbnail()
        {
            // Blank is the result if a thumbnail file exists but cannot be loaded; "missing" is
            // used when no file could be made.
            System.Drawing.Image newThumb = global::WELSATROModel.Resources.WELSATRO_thumbnail_blank;

            string extension = System.IO.Path.GetExtension(Path).ToLower();
            string thumbnailPath = ThumbnailPath;

            // An existing PNG from an earlier import is reused without running ffmpeg or the R3D
            // library again.
            bool isThumbnailCreated = System.IO.File.Exists(thumbnailPath);

            if (!isThumbnailCreated)
            {
                
                string thumbnailError = null; 
                if (extension == ".r3d")
                {
                    thumbnailError = REDGetThumbnail(Path, thumbnailPath);
                }
                else
                {
                    thumbnailError = FFmpegGetThumbnail(Path, thumbnailPath);
                }

                if (null != thumbnailError)
                {
                    PLogUtil.PLog("Media warning for {0}: thumbnail creation failed; {1}", Name, thumbnailError); 
                }


                isThumbnailCreated = System.IO.File.Exists(thumbnailPath);
            }

            if (isThumbnailCreated)
            {
                try
                {
                    // Image.FromFile keeps the file open until the image is disposed, which is why
                    // DeleteSyncTempFiles disposes the thumbnail before deleting the file.
                    newThumb = global::System.Drawing.Image.FromFile(thumbnailPath);
                }
                catch (Exception e)
                {
                    PLogUtil.PLog("Media warning for {0}: exception loading thumbnail: {1}", Name, e.Message);
                }
            }
            else
            {
                newThumb = global::WELSATROModel.Resources.WELSATRO_thumbnail_missing;
            }
            Thumbnail = newThumb;
        }

        /// <summary>
        /// The bin adopts the first non-zero channel count it sees; after that, any different
        /// count, including zero, sets an Error that stops preparation. Example: bin 2, media 4
        /// gives InconsistentNumberOfAudioChannels.
        /// </summary>
        private void CheckAudioChannelsVersusBin()
        {
            if (MediaBin.NumberOfAudioChannels == 0)
            {
                if (NumberOfAudioChannels != 0)
                {
                    // Set the bin to the number of audio channels of the first clip to be considered, so we can 
                    // detect future inconsistencies. 
                    MediaBin.NumberOfAudioChannels = NumberOfAudioChannels; 
                }
            }
            else if (MediaBin.NumberOfAudioChannels != NumberOfAudioChannels)
            {
                Error = WELSATROMediaError.InconsistentNumberOfAudioChannels;
            }
        }

        /// <summary>
        /// Runs steps until Error or Completed, each step moving NextPrepAction on: Start,
        /// GetThumbnail, Decimate, Level, Finalize, Completed. Because NextPrepAction persists, a
        /// later pass resumes from the stored step.
        /// </summary>
        private void PerformNextPreparationAction()
        {
            while ((Status != WELSATROMediaPreparationStatus.Error) && (NextPrepAction != MediaPreparationAction.Completed))
            {
                PLogUtil.PDatedLog("Media {0}: next prep action = {1}", Name, NextPrepAction); 
                switch (NextPrepAction)
                {
                    case MediaPreparationAction.Start:
                        this.RaisePropertyChanged("Name"); // don't flash, but show first subtrack upon import
                        NextPrepAction = MediaPreparationAction.GetThumbnail;
                        break;
                    case MediaPreparationAction.GetThumbnail:
                        // File creation and write times of the first media file serve as capture
                        // and modified times.
                        this.CaptureDateTime = System.IO.File.GetCreationTime(FirstMediaPath);
                        this.ModifiedDateTime = System.IO.File.GetLastWriteTime(FirstMediaPath);
                        if (this.MediaBin.MediaType != WELSATROMediaType.Video)
                        {
                            IsAudioOnly = true;
                            Thumbnail = IsDriftCorrected ? global::WELSATROModel.Resources.WELSATRO_thumbnail_audio_drift_corrected : global::WELSATROModel.Resources.WELSATRO_thumbnail_audio;
                            RaisePropertyChanged("IsDriftCorrected");
                        }
                        else
                        {
                            OnGetThumbnail();
                        }
                        NextPrepAction = MediaPreparationAction.Decimate;
                        break;
                    // Extraction failure sets Error inside OnExtractAudio, so the loop ends before
                    // Level runs.
                    case MediaPreparationAction.Decimate:
                        OnExtractAudio();
                        NextPrepAction = MediaPreparationAction.Level;
                        break;
                    case MediaPreparationAction.Level:
                        String destinationPath = LevelAudioPathForDecimationFactor(MediaBin.Project.AudioDecimationFactor);
                        OnLevelAudio(destinationPath);
                        NextPrepAction = MediaPreparationAction.Finalize;
                        break;
                    case MediaPreparationAction.Finalize:
                        // An overlapping duplicate sets Error and leaves NextPrepAction at
                        // Finalize, so the item never reaches Completed.
                        if ((this.MediaBin.HasDuplicateMediaOverlaps(this)))
                        {
                            Error = WELSATROMediaError.OverlappingDuplicate;
                        }
                        else
                        {
                            // A channel mismatch sets Error here, yet NextPrepAction still becomes
                            // Completed; the Error status keeps the item from being marked Ready.
                            CheckAudioChannelsVersusBin();
                            // The 1/1 placeholder duration is excluded, and the short-clip warning
                            // is added only if no other warning exists.
                            if ((1 != this.ClipDuration.value) || (1 != this.ClipDuration.timescale))
                            {
                                if ((this.ClipDurationSeconds < WELSATROConstants.kShortClipDurationSecs) && (Warnings.Count == 0))
                                {
                                    WarningAdd("Short duration clip");
                                }
                            }
                            NextPrepAction = MediaPreparationAction.Completed;
                        }
                        break;
                    default:
                        PLogUtil.PDatedLog("Media warning for {0}: unknown state {1}", Name, NextPrepAction); 
                        break;
                }
	       
            }
        }

        /// <summary>
        /// Reruns only the Level step for a ready item: status drops to NotReady and NextPrepAction
        /// is set to Level. PrepareMedia does not reset NextPrepAction, so a later pass starts at
        /// Level unless a subtrack status notification resets it to Start.
        /// </summary>
        public void LevelingEnabled()
        {
            if (Status == WELSATROMediaPreparationStatus.Ready)
            {
                Status = WELSATROMediaPreparationStatus.NotReady;
                this.NextPrepAction = MediaPreparationAction.Level;
                if (!MediaBin.Project.MediaPrepCallbackPending)
                {
                    MediaBin.Project.PrepareProject();
                }
            }
        }

        /// <summary>
        /// Ensures a current decimated audio file exists, extracting only when no recent, large
        /// enough file is cached, then builds the waveform cache. Failures set Error; progress
        /// always ends at 1.0.
        /// </summary>
        private void OnExtractAudio()
        {
            try
            {
                if ((m_disposed) || (m_disposing))
                {
                    return;
                }
                bool needsExtract = true;

                ExtractAudioProgress = 0; 
                String destinationPath = AudioPathForDecimationFactor(MediaBin.Project.AudioDecimationFactor);

                // Paths longer than 255 characters are refused before any extraction work starts.
                if (destinationPath.Length > 255)
                {
                    PLogUtil.PDatedLog("Media error for {0}: path too long for extracted audio:\n  {1}", Name, destinationPath);
                    Error = WELSATROMediaError.PathTooLong;
                    return; 
                }

                WELSATROMediaError extractRC = WELSATROMediaError.OK;

                try
                {
                    // Holds the process-wide extraction slot through the cache check and
                    // extraction; the release in finally runs even when extraction throws.
                    m_extractAudioSemaphore.WaitOne();
                    // Check for possible cached intermediate since this may be a reimport.
                    if (System.IO.File.Exists(destinationPath) &&
                        (System.DateTime.Compare(System.IO.File.GetLastWriteTimeUtc(destinationPath), System.IO.File.GetLastWriteTimeUtc(Path)) >= 0))
                    {
                        // Confirm that the cached file is of reasonable size
                        Int64 expFileLen = (Int64)Math.Round(MediaDurationSeconds * 3000 /* 3khz */ * 2 /* bytes per sample */ * 0.99);

                        System.IO.FileInfo fi = new System.IO.FileInfo(destinationPath);
                        Int64 actualLen = fi.Length;

                        // A file newer than the media counts as cached only if it reaches 99% of 3
                        // kHz 16-bit mono size: 60 s needs 60 * 3000 * 2 * 0.99 = 356,400 bytes.
                        needsExtract = (actualLen < expFileLen);
                    }
                    if (needsExtract)
                    {
                        extractRC = ExtractAudio(new DorteNia.ProgressDelegate(OnExtractAudioProgress));
                    }
                }
                finally
                {
                    m_extractAudioSemaphore.Release();
                }
                // The waveform cache is built only after a successful or cached extraction,
                // outside the semaphore.
                if (WELSATROMediaError.OK == extractRC)
                {
                    PrepareWaveformCache();
                }
                else
                {
                    Error = extractRC;
                }
            }
            catch (Exception e)
            {
                PLogUtil.PDatedLog("Media error for {0}: exception in extract audio worker thread: {1}", Name, e.Message);
                if (WELSATROMediaError.OK == Error)
                {
                    Error = WELSATROMediaError.AudioExtractionFailed;
                }
            }
            finally
            {
                ExtractAudioProgress = 1.0; 
            }
        }

        /// <summary>
        /// Levels the extracted audio when the project asks for leveling, reusing an existing
        /// leveled file newer than the media. Failure only logs a warning; only the free-space
        /// checks inside LevelAudio set Error.
        /// </summary>
        private void OnLevelAudio(string destinationPath)
        {
           if ((m_disposed) || (m_disposing))
           {
                return;
           }

           // With leveling off the step is skipped entirely, and the semaphore is never taken.
           if (!MediaBin.Project.LevelAudio)
            {
                return; 
            }
            bool leveled = true;
            try
            {
                m_levelAudioSemaphore.WaitOne();

                // Check for possible cached intermediate since this may be a reimport.
                if (System.IO.File.Exists(destinationPath) &&
                    (System.DateTime.Compare(System.IO.File.GetLastWriteTimeUtc(destinationPath), System.IO.File.GetLastWriteTimeUtc(Path)) >= 0))
                {
                    // Returning inside the try still runs finally, so the semaphore is released
                    // for a cached file too.
                    return; 
                }
                leveled = LevelAudio(
                    MediaBin.Project.AudioDecimationFactor);
            }
            catch (Exception e)
            {
                PLogUtil.PDatedLog("Media error for {0}: exception in level audio worker thread: {1}", Name, e.Message);
                leveled = false;
            }
            finally
            {
                m_levelAudioSemaphore.Release();
            }
            // leveled starts true, so the cached-file return never reaches this warning.
            if (!leveled)
            {
               PLogUtil.PDatedLog("Media warning for {0}: Unable to apply audio levelling",Name); 
            }

        }

        #endregion

        #region Deletion Support
        /// <summary>
        /// Removes this item's sync temp files: the extracted and leveled WAVs, the waveform cache
        /// file and the thumbnail, then the folder if nothing is left, then each subclip's own
        /// files.
        /// </summary>
        public void DeleteSyncTempFiles()
        {
            String syncFolder = SyncTempFolder();

            string filename = System.IO.Path.GetFileName(Path);
            // Matches names such as "clip.mov_synctemp.16i.wav" and
            // "clip.mov_synctemp.16i.sb.wav", built here from the file name of Path.
            String sWildCardDecim = filename + "_synctemp*.wav";

            //find _synctemp folder. 
            Boolean fIsFolder = Directory.Exists(syncFolder);

            //Delete files in that folder
            DirectoryInfo todelete = new DirectoryInfo(syncFolder);
            FileInfo[] files = todelete.GetFiles(sWildCardDecim);
            int cntr;
            for (cntr = 0; cntr < files.Length; cntr++)
            {
                try
                {
                    PLogUtil.PLog(String.Format("Deleting sync temp {0}", files[cntr].FullName));
                    files[cntr].Delete();
                }
                catch (Exception e)
                {
                    PLogUtil.PLog("Unable to delete {0}: {1}", files[cntr].FullName, e.Message);
                    PLogUtil.PLogException(e);
                }
            }
            // Possible under deletion
            try
            {
                // Errors are ignored here, so a missing or locked cache file does not stop the
                // rest of the cleanup.
                System.IO.File.Delete(WaveformCachePath);
            }
            catch { }

            // Release the thumbnail image so that its file can be deleted.
            Thumbnail.Dispose();
            try
            {
                System.IO.File.Delete(ThumbnailPath);
            }
            catch { }


            // The folder is removed only when empty; any file still there, from this or another
            // item, keeps it.
            if (IsDirectoryEmpty(syncFolder))
            {
                PLogUtil.PLog("Deleting folder " + syncFolder);
                try
                {
                    System.IO.Directory.Delete(syncFolder);
                }
                catch (Exception e)
                {
                    PLogUtil.PLog("Unable to delete {0}: {1}", syncFolder, e.Message);

                    PLogUtil.PLogException(e);
                }
            }

            // Cascade to clips as they own wav files.
            foreach (IPDNSubTrack a in SubTracks)
            {
                // Subclips own WAV files of their own, so each is asked to delete them after the
                // item's shared files are gone.
                foreach (IPDNSubClip c in a.SubClips)
                {
                    c.DeleteSyncTempFiles();
                }
            }
        }

        /// <summary>
        /// Returns the first subclip of the first subtrack, or null when the list is empty, its
        /// first entry is null, or that subtrack has no subclips.
        /// </summary>
        internal static IPDNSubClip FirstSubClipIn(List<IPDNSubTrack> subtracks)
        {
            if (subtracks.Count <= 0)
                return null;
            IPDNSubTrack st = subtracks[0];
            if (null == st)
                return null;
            if (st.SubClips.Count <= 0)
                return null;
            return st.SubClips[0];
        }
        #endregion
        #endregion
    }
}
