/*
 * Declares a media bin: a named, indexed group of IPDNMedia belonging to an IPDNProject. It
 * carries shared format properties (frame rate, field dominance, pixel aspect ratio, image size,
 * audio sample rate, channels, bit depth), plus gain, mute, drift slope and sort order. Callers
 * see the media set read-only and change it through AddMediaObject, InsertMediaObject and
 * RemoveMediaObject. INotifyCollectionChanged lets views observe those changes. Sorted views by
 * start, with and without clip groups, and the clip-group start, end and duration are exposed as
 * get-only values.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows;

using CMTimeManaged;

namespace WELSATROModel.Interfaces
{
    public enum FieldDominanceType
    {
        /// <summary>
        /// None is 0, so a default value means none; the FieldDominance property is nullable, so
        /// null and None are separate states.
        /// </summary>
        None = 0,
        Odd,
        Even
    }

    public interface IPDNMediaBin : INotifyPropertyChanged, INotifyCollectionChanged, IDisposable
	{
	    string Name 
        {
            get;
            set;
        }
	    
        int Index { get; }

        WELSATROMediaType MediaType { get; }

	    double? FrameRate {
            get;
            set;
        }

	    FieldDominanceType? FieldDominance {
            get;
            set;
        }

	    double? PixelAspectRatio {
            get;
            set;
        }

        // "The size of the imaging data."
	    Size? ImageSize {
            get;
            set;
        }

	    double? AudioSampleRate {
            get;
            set;
        }

	    uint NumberOfAudioChannels {
            get;
            set;
        }

        /// <summary>
        /// Gain in decibels; 0 dB leaves the level unchanged.
        /// </summary>
        double Gain_dB {
            get;
            set;
        }

        bool IsMute {
            get;
            set;
        }

        double? DriftSlope {
            get;
            set;
        }

        IPDNProject Project { get; }

        ReadOnlyCollection<IPDNMedia> MediaSet 
        {
	        get;
        }

	    WELSATROMediaPreparationStatus Status { get; }

	    WELSATROSortOrder SortOrder {
            get;
            set;
        }

        ReadOnlyCollection<IPDNMedia> MediaSetSortedByStart
        {
            get;
        }

        ReadOnlyCollection<IPDNMedia> MediaSetSortedByStartUsingClipGroups
        {
            get;
        }

        uint? AudioBitsPerChannel {
            get;
            set;
        }

        CMTime FramePeriod { get; }

        void ClearCachedTimeValues();

        CMTime StartUsingClipGroups { get; }

        CMTime EndUsingClipGroups { get; }

        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "long")]
        CMTime DurationUsingClipGroups { get; }

        void AddMediaObject(IPDNMedia media);

        void InsertMediaObject(int index, IPDNMedia media);

        void RemoveMediaObject(IPDNMedia media);

        int NumberOfDriftCorrectedItems
        {
            get;
        }

        ReadOnlyCollection<string> SupportedFileExtensions();

        /// <summary>
        /// Matches the PropertyChangedEventHandler signature, so it can be attached to each
        /// IPDNMedia's PropertyChanged event.
        /// </summary>
        void OnMediaPropertyChanged(object sender, PropertyChangedEventArgs e);

        void RestartMediaPrepWithSubClipAction(SubClipPreparationAction action);

        bool HasDuplicateMediaOverlaps(IPDNMedia mediaItem);                    // 2015-04-21 - WELSATRO-146
    }
}
