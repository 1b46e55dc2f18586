using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using CMTimeManaged;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using WELSATROModel.Interfaces;
using PrileFen;
using System.Windows;

namespace WELSATROModel
{
    /// <summary>
    /// A serializable class used to encapsulate all aspects and attributes of a 
    /// one-or-more clips which share some common media properties (a "bin"), including: 
    ///    - Format
    ///    - The list of clips
    ///    - a Display name
    ///    - other attributes which might become interesting in the future -- EG 
    ///       -  whether the media set should share transition attributes
    ///       -  whether the scrubber should jump when the time passes its end, or whether it should
    ///          reset to the beginning and jump to the start of the next clip
    ///       -  group keyword/metadata 
    ///       -  progxy media path & metadata
    ///       -  full-rez media path & metadata
    ///       -  thumbnail media path & metadata
    ///
    /// This class is *NOT* thread-safe, and should not be accessed to without obtaining
    /// a lock on the Project containing it.  If multiple clips' media is being accessed, 
    /// then both the list of media in the bin and the bin itself should be locked before
    /// accessing anything in this object
    /// </summary>
    [Serializable]
    public class WELSATROMediaBin : WELSATROObservableObject, IDeserializationCallback, IPDNMediaBin, INotifyPropertyChanged, INotifyCollectionChanged, IDisposable
    {
        #region Constructor & setup
        public enum BinNamePrefixType { Auto, Take, TakeSet }


        /// <summary>
        /// Creates a new instance of MediaBin, and assigns it a unique name within the project.
        /// </summary>
        /// <param name="project">The WELSATROProject this object is being created for</param>
        /// <param name="mediaType">The media type enumeration of the media</param>
        /// <param name="prefixType">An optional parameter indicating the type of default name to use.
        /// If unspecified, it uses "Camera" or "Audio Recorder" for camera / audio recorder, respectively.
        /// You can also specify that it uses "Take" or "Take Set".  This value is ignored if you supply
        /// a name using the 'name' parameter. </param>
        /// <param name="name">An optional parameter indicating the name of the bin.  If it is unspecified, 
        /// a suitable name containing the name prefix as a prefix and a number suffix is assigned.</param>

        public WELSATROMediaBin(IPDNProject project, WELSATROMediaType mediaType, BinNamePrefixType prefixType=BinNamePrefixType.Auto, string name=null)
        {
            m_MediaSet=new List<IPDNMedia>();
            m_Project = project;
            this.MediaType = mediaType;
            this.SortOrder = WELSATROSortOrder.kWELSATROOrderByName;
            Status = WELSATROMediaPreparationStatus.NotReady;
            int numPreexistingBinsOfThisType = 0;
            foreach (WELSATROMediaBin mb in Project.MediaBins)
            {
                if (mb.MediaType == MediaType)
                {
                    numPreexistingBinsOfThisType++;
                }
            }

            if (name != null)
            {
                this.Name = name;
            }
            else
            {
                string namePrefix = null;
                switch (prefixType)
                {
                    case BinNamePrefixType.Take:
                        namePrefix = "Take ";
                        break;

                    case BinNamePrefixType.TakeSet:
                        namePrefix = "Take Set ";
                        break;

                    default:
                        namePrefix = (MediaType == WELSATROMediaType.Video) ? "Camera " : "Audio Recorder ";
                        break;

                }

                int lastTakeNum = numPreexistingBinsOfThisType;
                foreach (IPDNMediaBin mb in project.MediaBins)
                {
                    if (mb.Name.StartsWith(namePrefix))
                    {
                        string suffix = mb.Name.Substring(namePrefix.Length);
                        try
                        {
                            int num = int.Parse(suffix);
                            lastTakeNum = Math.Max(lastTakeNum, num);
                        }
                        catch
                        {
                        }
                    }
                }
                this.Name = namePrefix + (lastTakeNum + 1).ToString();
            }

            Project.AddMediaBin(this);
            SetupEvents();

        }

        // Setup any event handlers that were not serialized (such as event handlers)
        public void SetupEvents()
        {
            PropertyChanged += Project.OnMediaBinPropertyChanged;
        }
        #endregion

        #region NonSerialized members (IDeserializationCallback and Status)

        #region IDeserializationCallback implementation
        void IDeserializationCallback.OnDeserialization(Object sender)
        {
            SetupEvents();

            // recalculate the status if necessary.
            if (MediaSet.Count == 0)
            {
                Status = WELSATROMediaPreparationStatus.NotReady;
            }
        }
        #endregion
        #endregion

        #region Basic serialized properties (Name, FrameRateBin, AudioBitsPerChannel, 
        //                                    AudioSampleRate, FieldDominance, ImageSize)
       
        [NonSerialized]
        WELSATROMediaPreparationStatus m_status = WELSATROMediaPreparationStatus.NotReady;


        /// <summary>
        /// The project for which this WELSATROMediaBin was created
        /// </summary>
        public IPDNProject Project { get { return m_Project; } }

        /// <summary>
        /// This is the list of mdeia items which belong to this bin.  It is a *copy* of the underlying
        /// array list (it is not synchronized with any changes made later)
        /// </summary>
        public ReadOnlyCollection<IPDNMedia> MediaSet { get { return new List<IPDNMedia>(m_MediaSet).AsReadOnly(); } } 
        List<IPDNMedia> m_MediaSet;

        /// <summary>
        /// The name used for display in the media bin UI.
        /// </summary>
        public string Name
        {
            get
            {
                return m_Name;
            }
            set
            {
                lock (Project)
                {
                    m_Name = value;
                }
                
            }
        }
        string m_Name;

        /// <summary>
        /// The index of this object within the project's array of media bins
        /// </summary>
        public int Index
        {
            get
            {
                return Project.MediaBins.IndexOf(this);
            }
        }

        public WELSATROMediaType MediaType { get; internal set; }

        /// <summary>
        /// An approximation to the intended display frame rate.  (Unlike individual entries, it is
        /// possible to specify else an entire array of items should be added to the array at the same
        /// frame rate)
        /// </summary>
        public double? FrameRate
        {
            get
            {
                return m_FrameRateBin;
            }
            set
            {
                lock (Project)
                {
                    m_FrameRateBin = value;
                }
                RaisePropertyChanged("FrameRate");
            }
        }
        double? m_FrameRateBin = null;


        /// <summary>
        /// Gets or sets the field dominance.
        /// </summary>
        /// <value>The field dominance.</value>
        public FieldDominanceType? FieldDominance
        {
            get
            {
                return m_FieldDominance;
            }
            set
            {
                lock (Project)
                {
                    m_FieldDominance = value;
                }
                RaisePropertyChanged("FieldDominance");
            }
        }
        FieldDominanceType? m_FieldDominance = null;

        /// <summary>
        /// Gets or sets the pixel aspect ratio.
        /// </summary>
        /// <value>The pixel aspect ratio.</value>
        public double? PixelAspectRatio
        {
            get
            {
                return m_PixelAspectRatio;
            }
            set
            {
                lock (Project)
                {
                    m_PixelAspectRatio = value;
                }
                RaisePropertyChanged("PixelAspectRatio");
            }
        }
        double? m_PixelAspectRatio = null;

        /// <summary>
        /// Gets or sets the size of the image.
        /// </summary>
        /// <value>The size of the image.</value>
        public System.Windows.Size? ImageSize
        {
            get
            {
                return m_ImageSize;
            }
            set
            {
                lock (Project)
                {
                    m_ImageSize = value;
                }
                RaisePropertyChanged("ImageSize");
            }
        }
        System.Windows.Size? m_ImageSize = null;

        /// <summary>
        /// The sample rate (in hz) of the audio contents of this array.
        /// </summary>
        public double? AudioSampleRate
        {
            get
            {
                return m_AudioSampleRate;
            }
            set
            {
                lock (Project)
                {
                    m_AudioSampleRate = value;
                }
                RaisePropertyChanged("AudioSampleRate");
            }
        }
        double? m_AudioSampleRate = null;

        /// <summary>
        /// The bit depth of the audio for this array.  The bit depth must be the same for all items in the (continuous-time) array
        /// </summary>
        public uint? AudioBitsPerChannel
        {
            get
            {
                return m_AudioBitsPerChannel;
            }
            set
            {
                lock (Project)
                {
                    m_AudioBitsPerChannel = value;
                }
                RaisePropertyChanged("AudioBitsPerChannel");
            }
        }
        [OptionalField]
        uint? m_AudioBitsPerChannel = null;

        /// <summary>
        /// The order in which items in the array are to be arranged in the 
        /// timeline animation.
        /// </summary>
        public WELSATROSortOrder SortOrder { get; set; }

        /// <summary>
        /// Gets or sets the number of audio channels.
        /// </summary>
        /// <value>The number of audio channels.</value>
        public uint NumberOfAudioChannels
        {
            get
            {
                return m_numberOfAudioChannels;
            }
            set
            {
                m_numberOfAudioChannels = value;
                RaisePropertyChanged("NumberOfAudioChannels");
            }
        }
        uint m_numberOfAudioChannels = 0;

        /// <summary>
        /// Gets or sets the audio gain.
        /// </summary>
        /// <value>The gain_dB.</value>
        public double Gain_dB 
        { 
            get
            {
                return m_Gain_dB;
            }
            set
            {
                lock (Project)
                {
                    m_Gain_dB = value;
                }
                RaisePropertyChanged("Gain_dB");
            }
        }
        double m_Gain_dB = 0.0; // unity gain

        /// <summary>
        /// Determines whether the audio for this media bin is muted
        /// </summary>
        public bool IsMute
        {
            get
            {
                return m_IsMute;
            }
            set
            {
                lock (Project)
                {
                    m_IsMute = value;
                }
                RaisePropertyChanged("IsMute");
            }
        }
        bool m_IsMute = false;

        /// <summary>
        /// An attribute indicating an estimate of the rate at which this array drifts 
        /// relative to its associated camera.  
        /// When the slope is equal to zero, no correction will be made.
        /// </summary>
        public double? DriftSlope
        {
            get
            {
                return m_DriftSlope;
            }
            set
            {
                lock (Project)
                {
                    m_DriftSlope = value;
                }
                RaisePropertyChanged("DriftSlope");
            }
        }
        double? m_DriftSlope = null;

        #endregion

        #region Start/end shorthands & halpers + FramePeriod

        /// <summary>
        /// The time of the earliest media in the array
        /// </summary>
        public CMTime StartUsingClipGroups
        {
            get
            {
                var sortedViaStart = MediaSetSortedByStartUsingClipGroups;
                if (sortedViaStart.Count > 0)
                {
                    return sortedViaStart[0].StartUsingClipGroup;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// This method is here to force notification of the cached End time variable, in case it
        /// was changed programmatically.  This should not be needed for most developers.
        /// </summary>
        public void ClearCachedTimeValues()
        {
            if (m_EndUsingClipGroup != null)
            {
                lock (Project)
                {
                    m_EndUsingClipGroup = null;
                    Project.ClearCachedTimeValues();
                }
            }
        }

        /// <summary>
        /// The time of the end of the latest media in the array
        /// </summary>
        public CMTime EndUsingClipGroups
        {
            get
            {
                if (m_EndUsingClipGroup == null)
                {
                    var sortedViaStart = MediaSetSortedByStartUsingClipGroups;
                    if (sortedViaStart.Count > 0)
                    {
                        m_EndUsingClipGroup = sortedViaStart.Max(m => m.EndUsingClipGroup);
                    }
                }
                return m_EndUsingClipGroup;
            }
        }
        CMTime m_EndUsingClipGroup = null;

        /// <summary>
        /// The time extent of the array
        /// </summary>
        public CMTime DurationUsingClipGroups
        {
            get
            {
                var sortedViaStart = MediaSetSortedByStartUsingClipGroups;
                if (sortedViaStart.Count == 0)
                {
                    return null;
                }
                return CMTime.CMTimeSubtract(sortedViaStart.Max(m => m.EndUsingClipGroup), sortedViaStart[0].StartUsingClipGroup);
            }
        }

        /// <summary>
        /// The media set sorted by effective start time
        /// </summary>
        public ReadOnlyCollection<IPDNMedia> MediaSetSortedByStart
        {
            get
            {
                lock (Project)
                {
                    return MediaSet.OrderBy((media) => { return media.Start; }).ToList().AsReadOnly();
                }
            }
        }

        /// <summary>
        /// The media set sorted by effective start time, taking into consiferation whether
        /// each item is part of a group that is being used as a clip
        /// </summary>
        public ReadOnlyCollection<IPDNMedia> MediaSetSortedByStartUsingClipGroups
        {
            get
            {
                lock (Project)
                {
                    return MediaSet.OrderBy((media) => { return media.StartSecondsUsingClipGroup; }).ToList().AsReadOnly();
                }
            }
        }

        /// <summary>
        /// A small CMTime (usually 1001/30000) representing the frame period computed
        /// from the bin attributes
        /// </summary>
        public static CMTime FramePeriodForFrameRate(double framerate)
        {
            // Calculate the closest equivalent NTSC rate
            if (Math.Abs((Math.Ceiling(framerate) * 1000.0) / 1001.0 - framerate) < .01)
            {
                int ntsctimebase = Convert.ToInt32(Math.Ceiling(framerate) * 1000);
                return new CMTime(1001, ntsctimebase);
            }

            // the non-ntsc case
            if ((int)framerate == framerate)
            {
                return new CMTime(1000, ((int)framerate) * 1000);
            }

            return new CMTime(1000, (int)Math.Round(framerate * 1000));
        }


        /// <summary>
        /// The frame duration computed from the bin attributes: higher precision 
        /// is obtained when the underlying framerate is known thanjust from the frame period.
        /// </summary>
        public CMTime FramePeriod
        {
            get
            {
                if (FrameRate == null) // Assume anything for which the framerate is not specified is NTSC
                {
                    return FramePeriodForFrameRate(WELSATROProjectConst.kWELSATRODefaultFrameRate);
                }

                return FramePeriodForFrameRate(FrameRate.Value);
            }
        }
        #endregion

        #region AddMediaObject / RemoveMediaObject

        [field: NonSerialized]
        public event NotifyCollectionChangedEventHandler CollectionChanged;

        /// <summary>
        /// The preparation status of the media bin.
        /// </summary>
        public WELSATROMediaPreparationStatus Status
        {
            get
            {
                return m_status;
            }
            internal set
            {
                lock (Project)
                {
                    m_status = value;
                }
                RaisePropertyChanged("Status");
            }
        }

        /// <summary>
        /// Adds a media object to the array
        /// </summary>
        /// <param name="media">The object to add</param>
        public void AddMediaObject(IPDNMedia media)
        {
            bool changed = false;
            lock (Project)
            {
                if (!m_MediaSet.Contains(media))
                {
                    m_MediaSet.Add(media);
                    changed = true;
                    ClearCachedTimeValues();
                    Status = WELSATROMediaPreparationStatus.Preparing;
                }
            }

            if (changed && CollectionChanged != null)
            {
                CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, media, m_MediaSet.Count-1));
            }
        }

        /// <summary>
        /// Inserts a media object into the array
        /// </summary>
        /// <param name="index">Index at which to insert the new item</param>
        /// <param name="media">The object to add</param>
        public void InsertMediaObject(int index, IPDNMedia media)
        {
            bool changed = false;
            lock (Project)
            {
                if (!m_MediaSet.Contains(media))
                {
                    m_MediaSet.Insert(index, media);
                    changed = true;
                    ClearCachedTimeValues();

                    if (media.MediaBin != this)
                    {
                        media.MediaBin = this;
                    }
                }
            }

            if (changed && CollectionChanged != null)
            {
                CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, media, index));
            }
        }

        /// <summary>
        /// Removes a media object from the array
        /// </summary>
        /// <param name="media">The object to remove</param>
        public void RemoveMediaObject(IPDNMedia media)
        {
            bool changed = false;
            int index = 0;
            lock (Project)
            {
                index = m_MediaSet.IndexOf(media);
                m_MediaSet.RemoveAt(index);
                changed = true;
                ClearCachedTimeValues();
                if (m_MediaSet.Count == 0)
                {
                    FrameRate = null;
                    AudioSampleRate = null;
                    FieldDominance = null;
                    PixelAspectRatio = null;
                    ImageSize = null;
                    NumberOfAudioChannels = 0;
                    DriftSlope = null;
                    Status = WELSATROMediaPreparationStatus.NotReady;
                }
                else
                {
                    RefreshStatus();
                }

                RaisePropertyChanged("NumberOfDriftCorrectedItems");
            }

            if (changed && CollectionChanged != null)
            {
                CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, media, index));
            }
        }

        #endregion

        #region Media Bin -level heper methods (MediaTypeStringToMediaType, SupportedFileExtensions, LabelString)
        /// <summary>
        /// This method converts a string from an XML file to a WELSATROMediaType enum.
        /// </summary>
        /// <param name="mediaTypeString">String of media type</param>
        /// <returns></returns>
        public static WELSATROMediaType? MediaTypeStringToMediaType(string mediaTypeString)
        {
            switch (mediaTypeString.ToLower())
            {
                case "camera":
                case "video":
                    return WELSATROMediaType.Video;

                case "audiorec":
                case "audio":
                case "audioprerec":
                    return WELSATROMediaType.Audio;

                default:
                    return null;
            }
        }

        /// <summary>
        /// Gets a list of supported extensions for a particular media type.  May be intersected
        /// with a similar extension list to produce a "supported extensions" list for another bin.
        /// </summary>
        /// <param name="mediaType"></param>
        /// <returns></returns>
        public static ReadOnlyCollection<string> SupportedFileExtensions(WELSATROMediaType? mediaType = null)
        {
            if (mediaType == null)
            {
                List<string> extensions = SupportedFileExtensions(WELSATROMediaType.Video).ToList();
                extensions.AddRange(SupportedFileExtensions(WELSATROMediaType.Audio));
                return extensions.AsReadOnly();
            }

            switch (mediaType.Value)
            {
                case WELSATROMediaType.Video:
                    return new List<string> { ".3gp", ".avi", ".m2t", ".m2ts", ".mov", ".mp4", ".mpeg", ".mpg", ".mts", ".mxf", ".wmv", ".r3d" }.AsReadOnly();
            }

            return new List<string> { ".aac", ".ac3", ".aif", ".aiff", ".m4a", ".mp3", ".wav", ".wma" }.AsReadOnly();
        }

        /// <summary>
        /// Gets a list of supported extensions for the media type of this array.
        /// </summary>
        /// <returns></returns>
        public ReadOnlyCollection<string> SupportedFileExtensions()
        {
            return SupportedFileExtensions(MediaType);
        }
        #endregion

        #region MediaBin 'Property Changed' handlers (RefreshStatus, OnMediaPropertyChanged, RestartMediaPrepWithSubClipAction)

        /// <summary>
        /// Recaclulates the WELSATROMediaPreparationStatus for the entire media bin based
        /// on the status of each individual item.  
        /// </summary>
        void RefreshStatus()
        {
            IEnumerable<WELSATROMediaPreparationStatus> itemStatuses;
            lock (Project)
            {
                itemStatuses = MediaSet.Select((IPDNMedia item)=>{ return item.Status; });
                Status = WELSATROMedia.ConsolidateStatus(itemStatuses);
            }

            // If the media bin resets itself, (to avoid race condition with zero status) 
            // tell others about it
            if (Status == WELSATROMediaPreparationStatus.NotReady && m_MediaSet.Count > 0)
            {
                if (CollectionChanged!=null)
                {
                    CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                }
            }
        }

        /// <summary>
        /// Respond to any changes in the WELSATROMedia 
        /// </summary>
        /// <param name="sender">The WELSATROMedia that is being changed</param>
        /// <param name="e">The property that was changed</param>
        public void OnMediaPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Status")
            {
                RefreshStatus();
            }
            else if (e.PropertyName == "RefreshProgress" || e.PropertyName=="NextPrepAction")
            {
                RaisePropertyChanged("RefreshProgress");
            }
            else if (e.PropertyName == "IsDriftCorrected")
            {
                RaisePropertyChanged("NumberOfDriftCorrectedItems");
            }
        }

        /// <summary>
        /// Advances the preparation status of all unprepared clips.
        /// </summary>
        /// <param name="action">The status-advancement action to use as the minimum "target" </param>
        public void RestartMediaPrepWithSubClipAction(SubClipPreparationAction action)
        {
            foreach (IPDNMedia item in MediaSet)
            {
                item.RestartMediaPrepWithSubClipAction(action);
            }
        }

        #endregion

        /// <summary>
        /// An accessor that returns the number of clips which need to be drift-corrected.
        /// </summary>
        public int NumberOfDriftCorrectedItems
        {
            get
            {
                return (from m in MediaSet where m.IsDriftCorrected==true select m).Count();
            }
        }

        /// <summary>
        /// Checks whether a media item has overlaps from within the same bin and the same physical
        /// media withthe current media
        /// </summary>
        /// <param name="mediaItem">The media item to check for overlaps vs</param>
        /// <returns>Whether or not the media overlaps an existing item in the bin</returns>
        public bool HasDuplicateMediaOverlaps(IPDNMedia mediaItem)
        {
            string path = mediaItem.FirstMediaPath;
            CMTimeRange range = new CMTimeRange(mediaItem.In, mediaItem.ClipDuration);

            for (int i = mediaItem.Index - 1; i >= 0; i--)
            {
                IPDNMedia other = MediaSet[i];
                if (other.FirstMediaPath == path)
                {
                    CMTimeRange otherrange = new CMTimeRange(other.In, other.ClipDuration);
                    var intersection = CMTimeRange.CMTimeRangeGetIntersection(otherrange, range);
                    if (intersection.duration.value > 0)
                    {
                        return true;
                    }
                }

            }

            return false;
        }

        #region Fields
        private bool m_disposed;
        private IPDNProject m_Project;
        #endregion
        #region Dispose Pattern
        /// <summary>
        /// Releases unmanaged resources and performs other cleanup operations before the
        /// <see cref="WELSATROModel.WELSATROMediaBin"/> is reclaimed by garbage collection.
        /// </summary>
        ~WELSATROMediaBin()
        {
            Dispose(false);
        }
        /// <summary>
        /// Releases all resource used by the <see cref="WELSATROModel.WELSATROMediaBin"/> object.
        /// </summary>
        /// <remarks>Call <see cref="Dispose"/> when you are finished using the
        /// <see cref="WELSATROModel.WELSATROMediaBin"/>. The <see cref="Dispose"/> method leaves the
        /// <see cref="WELSATROModel.WELSATROMediaBin"/> in an unusable state. After calling
        /// <see cref="Dispose"/>, you must release all references to the
        /// <see cref="WELSATROModel.WELSATROMediaBin"/> so the garbage collector can reclaim the memory
        /// that the <see cref="WELSATROModel.WELSATROMediaBin"/> was occupying.</remarks>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Dispose(bool disposing) executes in two distinct scenarios. If disposing
        /// equals true, the method has been called directly or indirectly by a user's code
        /// . Managed and unmanaged resources can be disposed. If disposing equals
        /// false, the method has been called by the runtime from inside the finalizer and
        /// you should not reference other objects. Only unmanaged resources can be
        /// disposed.
        /// </summary>
        /// <remarks>
        /// Do not make changes to this method, add overrides in subclasses.
        /// </remarks>
        /// <param name="disposing">false if called from the finalizer, true if called from <see cref="Dispose()"/></param>
        protected virtual void Dispose(bool disposing)
        {
            if (!m_disposed)
            {
                if (disposing)
                {
                    lock (Project)
                    {
                        try
                        {
                            PropertyChanged -= Project.OnMediaBinPropertyChanged;
                            Project.RemoveMediaBin(this);
                        }
                        catch (Exception ex)
                        {
                            PLogUtil.PDatedLog(ex.ToString());
                        }
                    }
                }
                m_disposed = true;
            }
        }
        #endregion
    }
}
