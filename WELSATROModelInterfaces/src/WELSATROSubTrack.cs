/*
 * Declares a sub-track of an IPDNMedia: its WELSATROSubTrackType, its audio channel, track and
 * bit-depth counts, a preparation status and an index. Its IPDNSubClip list is read-only and
 * changes through AddSubClip and RemoveSubClip. Two preparation members are declared,
 * PrepareSubTrackStart(bool reset) and PrepareSubTrackInBackground. OnSubClipPropertyChanged
 * matches the PropertyChangedEventHandler signature for attaching to sub-clip change events.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;

using CMTimeManaged;


namespace WELSATROModel.Interfaces
{
    //------------------------------------------------------------------------------------------

    public enum WELSATROSubTrackType
    {
        /// <summary>
        /// VideoAndAudio is 0, so an unset sub-track type defaults to it.
        /// </summary>
        VideoAndAudio = 0,
        VideoOnly,
        AudioOnly
    }

    //------------------------------------------------------------------------------------------

    public interface IPDNSubTrack : INotifyPropertyChanged, IDisposable
	{
	    WELSATROSubTrackType SubTrackType 
        {
            get;
            set;
        }

	    uint NumberOfAudioChannels 
        {
            get;
        }

	    uint NumberOfAudioTracks
		{
            get;
        }

	    uint BitsPerChannel 
		{
            get;
        }

	    ReadOnlyCollection<IPDNSubClip> SubClips 
        {
            get;
        }

	    IPDNMedia Media 
        {
            get;
        }

	    WELSATROMediaPreparationStatus Status 
        {
            get;
        }

	    int Index
	    {
	        get;
	    }

        void AddSubClip(IPDNSubClip subclip);

        void RemoveSubClip(IPDNSubClip subclip);

        void PrepareSubTrackStart(bool reset);

	    void PrepareSubTrackInBackground();

        void OnSubClipPropertyChanged(object sender, PropertyChangedEventArgs e);
    }
}
