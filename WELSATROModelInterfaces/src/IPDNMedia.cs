/*
 * Declares the media-item model: enums for media kind, preparation errors, preparation status,
 * preparation steps and overlay icons, a float progress delegate, and the IPDNMedia interface. An
 * IPDNMedia links upward to an IPDNMediaBin and an IPDNClipGroup and downward to its IPDNSubTrack
 * list. It exposes timing both as CMTime and as seconds, along with preparation progress, waveform
 * min/max buffers and previous/next navigation. Sub-tracks are visible only as read-only
 * collections, with AddSubTrack and RemoveSubTrack as the declared way to change them. As
 * INotifyPropertyChanged and IDisposable, implementers report property changes and hold releasable
 * resources.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;

using CMTimeManaged;

using SpannedClips;


namespace WELSATROModel.Interfaces
{
    /// <summary>
    /// Video is the first member and so has value 0, which makes it the default of an unassigned
    /// field, not Unknown.
    /// </summary>
    public enum WELSATROMediaType
    {
        Video,
        Audio,
        StillImage,
        Unknown
    };

    /// <summary>
    /// Progress callback taking one float; the signature fixes no range, so raisers and handlers
    /// must agree on the scale.
    /// </summary>
    public delegate void WELSATROProgressDelegate(float p);

    //------------------------------------------------------------------------------------------

    public enum WELSATROMediaError
    {
        /// <summary>
        /// OK is 0, so a default-initialized error field reads as no error.
        /// </summary>
        OK,
        
        // error known before start
        ImportError,

        // occurring during preparation
        FileNotFound,
        InsufficientFreeSpace,
        PathTooLong,
        UnsupportedFormat,
        UnableToCreateSyncTempFolder,
        NoAudioTracks,                          // for: media type = audio | audio&video
        AudioExtractionFailed,
        AudioExtractionStalled,
        AudioLevellingFailed,
        InconsistentNumberOfAudioChannels,      // over multiple takes
        PlayerFailedToLoadMedia,
        OverlappingDuplicate,                   // 2015-04-21 - WELSATRO-146
        SubClip                                 // a sub-clip's own preparation error
    }

    /// <summary>
    /// NotReady is 0, so a new status value defaults to not ready.
    /// </summary>
    public enum WELSATROMediaPreparationStatus
    {
        NotReady,
        Preparing,
        Error,
        Ready
    }

    //------------------------------------------------------------------------------------------

    public enum MediaPreparationAction
    {
        /// <summary>
        /// Start is 0 and Completed is last; IPDNMedia.NextPrepAction reports a value of this enum.
        /// </summary>
        Start,
        GetThumbnail,
        Decimate,
        Level,
        Finalize,
        Completed
    }

    //------------------------------------------------------------------------------------------

    public enum WELSATROIcons
    {
        /// <summary>
        /// None is pinned to 0 so default(WELSATROIcons) means no icon. The rest count up from 1 in
        /// declaration order, so inserting a member shifts every later value.
        /// </summary>
        kWELSATROIconNone = 0,
        kWELSATROIconAudioBin,
        kWELSATROIconCamera,
        kWELSATROIconCurrentlyPlaying,
        kWELSATROIconFlagRed,
        kWELSATROIconFlagYellow,
        kWELSATROIconMusicBin,
        kWELSATROIconPlayhead,
        kWELSATROIconSyncIndicatorTop,
        kWELSATROIconSyncIndicatorBottom,
        kWELSATROIconSliderThumbHorizontal,
        kWELSATROIconSliderThumbVertical,
        kWELSATROIconThumbnailAudio,
        kWELSATROIconThumbnailBlank,
        kWELSATROIconThumbnailProblem,
        kWELSATROIconThumbnailMediaError
    }

    public interface IPDNMedia : INotifyPropertyChanged, IDisposable
    {
        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "long")]
        DateTime CaptureDateTime { get; set; }

        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "long")]
        DateTime ModifiedDateTime { get; set; }

        CMTime MediaDuration { get; set; }

        CMTime Start { get; set; }

        CMTime In
        {
            get;
            set;
        }

        CMTime Out
        {
            get;
            set;
        }

        string PrimaryPath { get; }

        string FirstDriftCorrectedOrPrimaryPath { get; }

        string UUID { get; }

        EnumSpannedType SpannedType { get; }

        IPDNMediaBin MediaBin { get; set; }

        IPDNClipGroup ClipGroup { get; set; }

        /// <summary>
        /// Read-only view; membership changes go through AddSubTrack and RemoveSubTrack.
        /// </summary>
        ReadOnlyCollection<IPDNSubTrack> SubTracks
        {
            get;
        }

        bool IsVideoPlayable { get; set; }

        bool IsAudioPlayable { get; set; }

        /// <summary>
        /// Status has no setter while Error does, so outside code can record a WELSATROMediaError
        /// but cannot set the preparation status through this interface.
        /// </summary>
        WELSATROMediaPreparationStatus Status { get; }

        MediaPreparationAction NextPrepAction { get; }

        WELSATROMediaError Error { get; set; }

        string Name { get; }

        /// <summary>
        /// Array of per-track min/max buffers; PrepareWaveformCache is the declared member for
        /// building it.
        /// </summary>
        IPDNMinMaxBuffer[] WaveformCache { get; }

        WELSATROIcons OverlayIcon { get; set; }

        bool WasUpdatedBySyncProgress { get; set; }

        CMTime StartClipGroupCached { get; set; }

        int Index { get; }

        // From SpannedClips:

        CMTime ClipDuration
        {
            get;
        }

        CMTime End
        {
            get;
        }

        CMTimeRange TimeRange
        {
            get;
        }

        bool IsAudioOnly
        {
            get;
        }

        bool IsH4n
        {
            get;
        }

        /// <summary>
        /// Double-second counterparts of the CMTime members MediaDuration, ClipDuration, Start and
        /// End.
        /// </summary>
        double MediaDurationSeconds
        {
            get;
        }

        double ClipDurationSeconds
        {
            get;
        }

        double StartSeconds
        {
            get;
        }

        double EndSeconds
        {
            get;
        }

        /// <summary>
        /// Nullable, so an unknown frame rate is distinct from any number, including 0.
        /// </summary>
        double? FrameRate { get; set; }

        void ClearCachedTimeValues();

        /// <summary>
        /// Clip-group forms of Start, End and TimeRange, each with a seconds counterpart below;
        /// ClearCachedTimeValues takes and returns nothing, so it can only act on timing state the
        /// implementer holds.
        /// </summary>
        CMTime StartUsingClipGroup
        {
            get;
        }

        CMTime EndUsingClipGroup
        {
            get;
        }

        double StartSecondsUsingClipGroup
        {
            get;
        }

        double EndSecondsUsingClipGroup
        {
            get;
        }

        CMTimeRange TimeRangeUsingClipGroup { get; }

        #region iMovie7Format
        /// <summary>
        /// Held as a string, unlike the DateTime CaptureDateTime, so any parsing is left to the
        /// caller.
        /// </summary>
        string CreationDateTimeFromMetadata 
        { 
            get;
            set;
        }
        #endregion

        string FirstMediaPath
        {
            get;
        }

        bool RequiresTranscoding { get; }

        double TranscodeProgress { get; }

        double DriftCorrectionProgress { get; }

        double ExtractAudioProgress
        {
            get;
        }

        double LevelAudioProgress
        {
            get;
        }

        /// <summary>
        /// TranscodeProgress and DriftCorrectionProgress have no setters; these parameterless
        /// methods are the declared way to update them.
        /// </summary>
        void RefreshTranscodeProgress();

        void RefreshDriftCorrectionProgress();

        EnumMediaSpanningScope SpanningScope { get; set; }

        bool IsMediaDriftDefined
        {
            get;
        }

        bool IsDriftCorrected
        {
            get;
        }

        /// <summary>
        /// Exposed as a mutable List&lt;string&gt; rather than a ReadOnlyCollection; WarningAdd is
        /// the declared way to add a single warning.
        /// </summary>
        List<string> Warnings 
        { 
            get; 
        }

        bool IsNetworkDrive { get; }

        void WarningAdd(string sWarning);

        /// <summary>
        /// Returns one IPDNMinMaxBuffer for a time range and audio track; numSamples is a signed
        /// long, whereas the buffer reports its count as ulong.
        /// </summary>
        IPDNMinMaxBuffer GetDecimatedMinMaxAudioSamplesForTimeRange(CMTimeRange timeRange, int audioTrackIndex, long numSamples);

        // data structures for min/max buffer arrays are kept in the media data model => Interfaces
        void PrepareWaveformCache();

        /// <summary>
        /// The factor here is a ulong, whereas IPDNMinMaxBuffer.decimationFactor is a double, so
        /// values must be converted between the two.
        /// </summary>
        string AudioPathForDecimationFactor(ulong decimationFactor);

        void DeleteSyncTempFiles();

        /// <summary>
        /// Takes the same kind of reset flag as IPDNSubTrack.PrepareSubTrackStart.
        /// </summary>
        void PrepareMedia(bool reset);

        Image Thumbnail { get; }

        ReadOnlyCollection<IPDNSubTrack> AudioSubTracks
        {
            get;
        }

        ReadOnlyCollection<IPDNSubTrack> AudioOnlySubTracks
        {
            get;
        }

        ReadOnlyCollection<IPDNSubTrack> VideoSubTracks
        {
            get;
        }

        ReadOnlyCollection<IPDNSubTrack> VideoOnlySubTracks
        {
            get;
        }

        void AddSubTrack(IPDNSubTrack subtrack);

        void RemoveSubTrack(IPDNSubTrack subtrack);

        /// <summary>
        /// Has the PropertyChangedEventHandler signature, so it can be attached to each
        /// IPDNSubTrack's PropertyChanged event.
        /// </summary>
        void OnSubTrackPropertyChanged(object sender, PropertyChangedEventArgs e);

        /// <summary>
        /// The same method is declared on IPDNMediaBin, taking the same SubClipPreparationAction.
        /// </summary>
        void RestartMediaPrepWithSubClipAction(SubClipPreparationAction action);

        IPDNMedia PreviousMedia();

        IPDNMedia NextMedia();

        #region FCP7
        bool IsMXF
        {
            get;
        }
        #endregion

        uint NumberOfAudioChannels { get; }

        uint NumberOfAudioTracks { get; }

        void LevelingEnabled();

        string TimecodeStartTime
        {
            get;
            set;
        }

        string Exp_Path
        {
            get;
        }
    }
}
