/*
 * Models a sub-track of a parent media item: an ordered list of sub-clips plus a preparation
 * status derived from them. The constructor registers the sub-track with its parent and subscribes
 * the parent's handler to this object's PropertyChanged; Dispose undoes both. Every write, and the
 * SubClips snapshot, locks the parent media's project, so that project object is the monitor
 * shared across the media hierarchy. Preparation takes two calls in order: PrepareSubTrackStart
 * sets Preparing and starts each sub-clip, then PrepareSubTrackInBackground does work only while
 * Preparing. Sub-clip changes routed to OnSubClipPropertyChanged recompute this status or are
 * forwarded as this object's own events.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using PrileFen;
using WELSATROModel.Interfaces;
using System.Runtime.Serialization;

namespace WELSATROModel
{
    [Serializable]
    public class WELSATROSubTrack:WELSATROObservableObject,IDeserializationCallback,IPDNSubTrack
    {
        #region Destructor

        /// <summary>
        /// Passing false skips detaching from the parent, since managed objects may already be
        /// finalized when the finalizer runs.
        /// </summary>
        ~WELSATROSubTrack()
        {
            Dispose(false);
        }

        #endregion
        #region IDisposable methods
        private Boolean disposed = false;

        public void Dispose()
        {
            Dispose(true);
            // Once detached explicitly, the finalizer has nothing left to do.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(Boolean disposing)
        {
            // Makes repeated Dispose calls no-ops.
            if (disposed) return;
            if (disposing)
            {
                // dispose managed resources
                lock(Media.MediaBin.Project)
                {
                    // Failures while detaching are logged and swallowed, so disposed is still set
                    // and Dispose does not throw from here.
                    try
                    {
                        PropertyChanged -= m_Media.OnSubTrackPropertyChanged;
                        m_Media.RemoveSubTrack(this);
                    }
                    catch (Exception ex) { PLogUtil.PDatedLog(ex.ToString()); }
                }
            }
            // free native resources
            disposed = true;
        }

        #endregion

        #region Private members
        private WELSATROSubTrackType m_SubTrackType { get; set; }
        private List<IPDNSubClip> m_SubClips { get; set; }
        protected IPDNMedia m_Media { get; set; }
        protected WELSATROMediaPreparationStatus m_Status { get; set; }
        #endregion

        #region Public members
        public WELSATROSubTrackType SubTrackType
        {
            get { return m_SubTrackType; }
            set
            {
                lock(Media.MediaBin.Project)
                {
                    m_SubTrackType = value;
                }
            }
        }
        public ReadOnlyCollection<IPDNSubClip> SubClips
        {
            get
            {
                lock (Media.MediaBin.Project)
                {
                    // Returns a copy made under the lock, so callers can enumerate while other
                    // threads add or remove sub-clips.
                    return new List<IPDNSubClip>(m_SubClips).AsReadOnly();
                }
            }
        }

        public IPDNMedia Media
        { 
            get { return m_Media;} 
        }

        /// <summary>
        /// Audio properties are read from the first sub-clip only; with no sub-clips or null
        /// Properties the result is 0.
        /// </summary>
        public UInt32 NumberOfAudioChannels
        {
            get
            {
                IPDNSubClip itr = SubClips.FirstOrDefault();
                Int32 number = 0;
                if (itr != null && itr.Properties != null)
                    itr.Properties.ChannelCount(ref number);
                return (UInt32)number;
            }
        }
        public UInt32 NumberOfAudioTracks
        {
            get
            {
                IPDNSubClip itr = SubClips.FirstOrDefault();
                Int32 number = 0;
                if (itr != null && itr.Properties != null)
                    itr.Properties.AudioTrackCount(ref number);
                return (UInt32)number;
            }
        }
        public UInt32 BitsPerChannel
        {
            get
            {
                IPDNSubClip itr = SubClips.FirstOrDefault();
                Int32 number = 0;
                if (itr != null && itr.Properties != null)
                    itr.Properties.AudioSampleDepth(ref number);
                return (UInt32)number;
            }
        }

        /**
         * When setting the Status property, make sure we lock onto the project and raise a 
         * PropertyChanged event when the value changes.
         */
        public WELSATROMediaPreparationStatus Status
        {
            get { return m_Status; }
            internal set
            {
                // The flag lets the event be raised after the setter's own lock is released, and
                // only on a real change, so assigning the current value again is silent.
                Boolean oldValueDiffers = false;
                lock(Media.MediaBin.Project)
                {
                    if (m_Status != value)
                    {
                        m_Status = value;
                        oldValueDiffers = true;
                    }
                }
                if (oldValueDiffers)
                    RaisePropertyChanged("Status");
            }
        }

        public Int32 Index
        {
            get
            {
                // Computed on each read from the parent's SubTracks, so it follows reordering or
                // removal there.
                return Media.SubTracks.IndexOf(this);
            }
        }

        #endregion

        #region Constructors

        public WELSATROSubTrack(IPDNMedia parentMedia, WELSATROSubTrackType subTrackType)
        {
            // Fields are set before AddSubTrack so the parent receives a fully initialized object.
            m_Media = parentMedia;
            m_SubTrackType = subTrackType;
            m_SubClips = new List<IPDNSubClip>();

            // Add subtrack to the list of those belonging to the parent
            parentMedia.AddSubTrack(this);
            // Setup subtrack
            Setup();
        }
        /// <summary>
        /// Writes the field directly, so resetting to NotReady raises no PropertyChanged; each call
        /// adds another subscription of the parent's handler.
        /// </summary>
        public void Setup()
        {
            m_Status = WELSATROMediaPreparationStatus.NotReady;

            PropertyChanged += m_Media.OnSubTrackPropertyChanged;
        }
        #endregion
        /// <summary>
        /// The deserialization hooks do nothing.
        /// </summary>
        void IDeserializationCallback.OnDeserialization(Object sender)
        { }

        [OnDeserializing]
        internal void OnDeserializingMethod(StreamingContext context)
        { }

        [OnDeserialized]
        internal void OnDeserializedMethod(StreamingContext context)
        { }

        #region public methods
        public void AddSubClip(IPDNSubClip subclip)
        {
            lock(Media.MediaBin.Project)
            {
                m_SubClips.Add(subclip);
            }
        }
        public void RemoveSubClip(IPDNSubClip subclip)
        {
            lock(Media.MediaBin.Project)
            {
                m_SubClips.Remove(subclip);
            }
        }
        #endregion
        #region public methods
        /// <summary>
        /// Without reset only a NotReady sub-track starts; with reset it restarts from any status.
        /// For example, a Ready sub-track with reset false returns at once, while with reset true
        /// it goes to Preparing and every sub-clip is restarted.
        /// </summary>
        public void PrepareSubTrackStart(Boolean reset)
        {
            if ((false == reset) && (Status != WELSATROMediaPreparationStatus.NotReady))
                return;
            Status = WELSATROMediaPreparationStatus.Preparing;
            foreach (IPDNSubClip i in SubClips)
            {
                i.PrepareSubClipStart(reset);
            }
        }
        /// <summary>
        /// Requires PrepareSubTrackStart to have set Preparing first; otherwise returns without
        /// touching sub-clips.
        /// </summary>
        public void PrepareSubTrackInBackground()
        {
            if (Status != WELSATROMediaPreparationStatus.Preparing)
                return;
            foreach (IPDNSubClip i in SubClips)
            {
                i.PrepareSubClipInBackground();
            }
        }
        #endregion
        #region PropertyChanged handler
        public void OnSubClipPropertyChanged(Object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Status")
            {
                // The monitor is reentrant, so the SubClips getter and Status setter re-entering
                // the same project lock on this thread do not deadlock.
                lock (Media.MediaBin.Project)
                {
                    // The query is lazy and is evaluated inside ConsolidateStatus while the lock
                    // is held, over a snapshot of the sub-clips.
                    IEnumerable<WELSATROMediaPreparationStatus> statuses = from item in SubClips select item.Status;
                    Status = WELSATROMedia.ConsolidateStatus(statuses);
                }
            }
            else if (e.PropertyName == "Duration")
            {
                // Duration changes are forwarded under the same property name.
                RaisePropertyChanged(e.PropertyName);
            }
            else if (e.PropertyName == "NextPrepAction")
            {
                // NextPrepAction is reported to listeners as RefreshProgress.
                RaisePropertyChanged("RefreshProgress");
            }
        }

        #endregion
    }
}
