/*
 * Declares what a sub-clip exposes while its media is prepared. ProxyStatus records whether a
 * proxy is needed, SubClipPreparationAction lists the stages of preparation in order, and
 * SubClipPreparationError lists the errors a stage can end with. The IPDNSubClip interface reports
 * the current stage, error, progress values and time ranges, and declares methods to start, run in
 * the background and restart that preparation.
 */
using System;
using System.ComponentModel;

using CMTimeManaged;

using PrileFen;

namespace WELSATROModel.Interfaces
{
    public enum ProxyStatus
    {
        /// <summary>
        /// NotYetDetermined is -1, not 0, so an unassigned ProxyStatus field reads as NotRequired
        /// rather than NotYetDetermined.
        /// </summary>
        NotYetDetermined = -1,
        NotRequired = 0,
        NotSupported = 1,
        Required = 2,
        UNCProxyForAudio = 3
    }

    //------------------------------------------------------------------------------------------

    public enum SubClipPreparationAction
    {
        /// <summary>
        /// The stages are numbered from 0 (Start) to 6 (Completed) in declaration order, so
        /// reordering them changes their numeric values.
        /// </summary>
        Start,
        GetMediaProperties,
        ProcessMediaProperties,
        Transcode,
        CorrectDrift,
        Finalize,
        Completed
    }

    //------------------------------------------------------------------------------------------

    public enum SubClipPreparationError
    {
        /// <summary>
        /// OK is 0 and therefore the default, so an error field that was never assigned reads as
        /// OK.
        /// </summary>
        OK,

        // SubClipPreparationAction.Start

        InternalError,
        
        // SubClipPreparationAction.Start / Transcode

        FileNotFound,
        InsufficientFreeSpace,
        PathTooLong,

        UnableToCreateSyncTempFolder,
        UnsupportedFormat,
        UnsupportedCodec,

        // SubClipPreparationAction.GetMediaProperties       
        MetadataReadFailed,
        PlayerCompatibilityProblem,
        Unreadable,
        NoTracks,
        NoAudioTracks,

        // SubClipPreparationAction.Transcode
        TranscodingFailed,

        // SubClipPreparationAction.ProcessMediaProperties

        InconsistentAudioSampleRate,
        InconsistentFrameRate,
        InconsistentFieldDominance,
        InconsistentPixelAspectRatio,

        ClipDurationInvalid,
        ClipDurationUnknown
    }

    //------------------------------------------------------------------------------------------

    public interface IPDNSubClip : INotifyPropertyChanged, IDisposable
    {
	    string Path { get; }

	    CMTime Duration { get; }

	    ProxyStatus ProxyStatus { get; }

	    string ProxyPath { get; }

	    bool UseMediaFolderForTempFiles { get; }

	    IPDNSubTrack SubTrack { get; }

	    WELSATROMediaPreparationStatus Status { get; }



	    MediaProperties Properties { get; }			// INTERNAL

	    SubClipPreparationAction NextPrepAction { get; }

	    SubClipPreparationError Error { get; }

	    bool IsH4n { get; }

        int Index { get; }

	    string AssetPath { get; }

	    string Filename { get; }

	    double TranscodeProgress { get; }

	    double DriftCorrectionProgress { get; }

	    #region INTERNAL

	    int AudioCodecID {
		get; }
	
	    int VideoCodecID {
		get; }

        void PrepareSubClipStart(bool reset);

        void PrepareSubClipInBackground();
	
        void DeleteSyncTempFiles();
	    string SyncTempFolder();

	    /// <summary>
	    /// Omitting the argument in a call through an IPDNSubClip reference passes true.
	    /// </summary>
	    void CheckProperties(bool logMediaInfo=true);


        #endregion

	    CMTime SubClipOffset { get; }

        double SubClipOffsetSeconds { get; }

        CMTimeRange TimeRangeUsingClipGroup { get; }

        CMTimeRange ClipGroupRelativeTimeRange { get; }

        CMTime MediaRelativeStart { get; }

        CMTime SubClipIn { get; }

        void RestartMediaPrepWithSubClipAction(SubClipPreparationAction action);

        string DriftCorrectedProxyPath { get; }

        bool IsDriftCorrected { get; }
	}
}
