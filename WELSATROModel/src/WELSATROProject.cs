/*
 * Holds one project's state: its media bins and clip groups, import and export settings, sync temp
 * folders, audio and expert options, and a preparation status rolled up from the bins. Callers see
 * bins and groups only as read-only copies of private lists. Adding, inserting or removing a bin
 * raises CollectionChanged and drops the cached End time. Bin property changes feed
 * OnMediaBinPropertyChanged, which updates the project frame rate and status. PrepareProject
 * starts one not-ready media at a time and reposts itself to the context captured in Setup until
 * none are left. Regrouping and take consolidation rewrite group membership, then use
 * RemoveEmptyClipGroups and RefreshTimelineLayout.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Windows;
using PrileFen;
using WELSATROModel.Interfaces;
using LayoutManager;
using CMTimeManaged;
using GalaSoft.MvvmLight.Messaging;
using System.Linq;
using GalaSoft.MvvmLight.Threading;

namespace WELSATROModel
{
	/// <summary>
	/// Fields without [NonSerialized] are persisted. The NonSerialized ones come back as default
	/// values, and the constructor is not run on load. IDeserializationCallback therefore calls
	/// Setup to rebuild the overlay-icon set and the preparation context.
	/// </summary>
	[Serializable]
	public class WELSATROProject : WELSATROObservableObject, IDeserializationCallback, IPDNProject, INotifyCollectionChanged, IDisposable
	{
		#region Fields (private)
		long m_SavedByBuild;
		string m_Name;
		int m_ImportType; // 0 - no import, 1 - ALE import, 2 - AAF import
		string m_ImportedXML;
		string m_ImportedSequenceName; //used to track the sequence name that we read from the imported XML
		byte[] m_ImportedAAF;
		string m_ImportPath;
		string m_ExportPath;
		string m_ExportFolderPath;
		string m_SyncTempRootFolder;
		Dictionary<String, String> m_SyncTempFolderDictionary; //key = media name root, value = filepath + filename
		/// <summary>
		/// Not persisted and not set by the constructor, so it stays null until a caller assigns it
		/// through IsFolderWriteable.
		/// </summary>
		[NonSerialized] Dictionary<String, bool> m_IsFolderWriteable; //key = filepath + filename, value = file writeability
		bool m_MixAudioManually;
		bool m_CorrectDrift;
		bool m_LevelAudio;
		bool m_TryReallyHard;
		bool m_PreserveClipOrder;
		List<IPDNMediaBin> m_MediaBins;
		List<IPDNClipGroup> m_ClipGroups;
		IPDNExportSettings m_ExportSettings;
		[NonSerialized] bool m_ProjectFromConnector;
		ulong m_AudioDecimationFactor; //the default of 16 has no input from MV
		/// <summary>
		/// Starts with a zero timescale, which FrameRate and FramePeriod treat as no imported rate,
		/// falling back to the project or bin rate.
		/// </summary>
		CMTime m_cmtFrameRateImported = new CMTime (0,0);

		/// <summary>
		/// Cached latest end over all bins; null means not yet computed. ClearCachedTimeValues
		/// resets it whenever a bin is added, inserted or removed.
		/// </summary>
		CMTime m_End;
		/// <summary>
		/// Rate used when no imported rate is set; 30000/1001 gives about 29.97 frames per second.
		/// </summary>
		double m_FrameRateProject;

		/// <summary>
		/// Set once by Dispose; PrepareProject checks it to stop rescheduling itself.
		/// </summary>
		bool disposed = false;

		[field: NonSerialized] public event NotifyCollectionChangedEventHandler CollectionChanged;

		[NonSerialized] HashSet<IPDNMedia> m_MediaWithOverlayIcons; // materialized view of all media having overlay icons	
		[NonSerialized] RequestSyncTempRootFolder m_RequestSyncTempRootFolder; //only used for passthru to RequestSyncTempRootFolderPrompt
		[NonSerialized] bool m_SyncTempFolderSelectionRequested; //mark true if the user initiates the selection of a sync temp root folder

		// Expert preferences:
		bool m_EnableMultiprocessing = true;
		bool m_EnableReturnBestMatch = true;
		bool m_UseEagleRims = false;
		bool m_UseGreenDay = false;

		[NonSerialized] SyncContext m_SyncContext;
		[NonSerialized] bool m_PauseMediaPrep = false;
		[NonSerialized] WELSATROMediaPreparationStatus m_status;
		/// <summary>
		/// Captured by Setup. PrepareProject posts its delayed re-runs here, falling back to the
		/// calling thread's current context when this is null.
		/// </summary>
		[NonSerialized] System.Threading.SynchronizationContext m_PrepareContext;
		#endregion

		#region WELSATROProject
		/// <summary>
		/// Sets the defaults for a new project. A deserialized project skips this and keeps its
		/// saved values; only the non-persisted state is rebuilt by Setup.
		/// </summary>
		public WELSATROProject ()
			:base ()
		{
			m_MediaBins = new List<IPDNMediaBin>();
			m_ClipGroups = new List<IPDNClipGroup>();

			m_PreserveClipOrder = true;
			m_ImportType = 0;
			m_AudioDecimationFactor = 16;
			m_LevelAudio = true;

			m_FrameRateProject = 30000.0/1001.0;

			m_EnableReturnBestMatch = true;
			m_EnableMultiprocessing = true; //these are global settings, not project specific
			m_UseEagleRims = false;
			m_UseGreenDay = false;
			m_CorrectDrift = true;

			Setup ();
		}

		public void Setup ()
		{
			m_MediaWithOverlayIcons = new HashSet<IPDNMedia>();
			// the UI thread's context (the project is made or loaded there): media preparation goes on there
			// also when it is restarted from the sync worker, which has no context of its own
			m_PrepareContext = System.Threading.SynchronizationContext.Current;
		}

		#region IDeserializationCallback implementation
		void IDeserializationCallback.OnDeserialization (Object sender)
		{
			Setup ();
		}
		#endregion

		~WELSATROProject ()
		{
			Dispose (false);
		}

		public void Dispose ()
		{
			Dispose (true);
			GC.SuppressFinalize (this);
		}

		/// <summary>
		/// Cleanup here only records disposal, which PrepareProject consults; a second call does
		/// nothing.
		/// </summary>
		protected virtual void Dispose (bool disposing)
		{
			if (!disposed) {
				disposed = true;
			}
		}
		#endregion

		#region Properties (read-only, internal)
		/// <summary>
		/// Setters here and in the other simple properties take lock(this), while getters read
		/// without it. The monitor is reentrant, so a setter may be called from code already
		/// holding the lock, as the collection and status code does.
		/// </summary>
		public long SavedByBuild
		{
			get { return m_SavedByBuild; }
			set {
				lock (this) {
					m_SavedByBuild = value;
				}
			}
		}

		public string Name
		{
			get { return m_Name; }
			set
			{
				lock (this) {
					m_Name = value;
				}
			}
		}

		public int ImportType //this is maintained in the project solely for the storyboard
		{
			get { return m_ImportType; }
			set
			{
				lock (this) {
					m_ImportType = value;
				}
			}
		}

		public string ImportedXML
		{
			get { return m_ImportedXML; }
			set
			{
				lock (this) {
					m_ImportedXML = value;
				}
			}
		}

		public string ImportedSequenceName
		{
			get { return m_ImportedSequenceName; }
			set
			{
				lock (this) {
					m_ImportedSequenceName = value;
				}
			}
		}

		public byte[] ImportedAAF
		{
			get { return m_ImportedAAF; }
			set
			{
				lock (this) {
					m_ImportedAAF = value;
				}
			}
		}

		public string ImportPath
		{
			get { return m_ImportPath; }
			set {
				lock (this) {
					m_ImportPath = value;
				}
			}
		}

		public string ExportPath
		{
			get { return m_ExportPath; }
			set {
				lock (this) {
					m_ExportPath = value;
				}
			}
		}

		public string ExportFolderPath
		{
			get { return m_ExportFolderPath; }
			set {
				lock (this) {
					m_ExportFolderPath = value;
				}
			}
		}

		public string SyncTempRootFolder //MVS/WELSATRO sync temp root
		{
			get { return m_SyncTempRootFolder; }
			set {
				lock (this) {
					m_SyncTempRootFolder = value;
				}
			}
		}

		public Dictionary<String, String> SyncTempFolderDictionary //MVS/WELSATRO sync temp folders
		{
			get { return m_SyncTempFolderDictionary; }
			set {
				lock (this) {
					m_SyncTempFolderDictionary = value;
				}
			}
		}

		public Dictionary<String, bool> IsFolderWriteable //MVS/WELSATRO sync temp folders
		{
			get { return m_IsFolderWriteable; }
			set
			{
				lock (this) {
					m_IsFolderWriteable = value;
				}
			}
		}

		public bool MixAudioManually
		{
			get { return m_MixAudioManually; }
			set
			{
				lock (this) {
					m_MixAudioManually = value;
				}
			}
		}

		public bool CorrectDrift
		{
			get { return m_CorrectDrift; }
			set {
				lock (this) {
					m_CorrectDrift = value;
				}
			}
		}

		public bool LevelAudio
		{
			get { return m_LevelAudio; }
			set
			{
				lock (this) {
					// Only a change from false to true touches the media: each media in every bin
					// gets LevelingEnabled, while switching off just stores the flag.
					if (m_LevelAudio != value) {
						m_LevelAudio = value;
						if (m_LevelAudio) {
							foreach (IPDNMediaBin bin in MediaBins) {
								foreach (IPDNMedia media in bin.MediaSet) {
									media.LevelingEnabled ();
								}
							}
						}
					}
				}
			}
		}

		public bool TryReallyHard
		{
			get { return m_TryReallyHard; }
			set {
				lock (this) {
					m_TryReallyHard = value;
					// Also sets UseGreenDay to the same value, replacing any earlier UseGreenDay
					// choice.
					m_UseGreenDay = value;
				}
			}
		}

		public bool PreserveClipOrder
		{
			get { return m_PreserveClipOrder; }
			set {
				lock (this) {
					m_PreserveClipOrder = value;
				}
			}
		}

		/// <summary>
		/// Returns a new read-only list copied under the lock. Callers can therefore enumerate it,
		/// and even remove bins while doing so, without touching the live list. Later changes are
		/// not reflected in a copy already returned.
		/// </summary>
		public ReadOnlyCollection<IPDNMediaBin> MediaBins
		{
			get {
				lock (this) {
					return new List<IPDNMediaBin>(m_MediaBins).AsReadOnly();
				}
			}
		}

		public ReadOnlyCollection<IPDNClipGroup> ClipGroups
		{
			get {
				lock (this) {
					return new List<IPDNClipGroup>(m_ClipGroups).AsReadOnly();
				}
			}
		}

		/// <summary>
		/// Created on first read with defaults computed from this project, so the getter never
		/// returns null; assigning null makes the next read build fresh defaults.
		/// </summary>
		public IPDNExportSettings ExportSettings
		{
			get {
				lock (this) {
					if (m_ExportSettings == null) {
						m_ExportSettings = new WELSATROExportSettings ();
						m_ExportSettings.setToDefaults (this);
					}
					return m_ExportSettings;
				}
			}
			set {
				lock (this) {
					m_ExportSettings = value;
				}
			}
		}
		public bool ProjectFromConnector
		{
			get { return m_ProjectFromConnector; }
			set {
				lock (this) {
					m_ProjectFromConnector = value;
				}
			}
		}

		public ulong AudioDecimationFactor
		{
			get { return m_AudioDecimationFactor; }
			set {
				lock (this) {
					m_AudioDecimationFactor = value;
				}
			}
		}

		public RequestSyncTempRootFolder RequestSyncTempRootFolder
		{
			get { return m_RequestSyncTempRootFolder; }
			set {
				lock (this) {
					m_RequestSyncTempRootFolder = value;
				}
			}
		}

		public bool SyncTempFolderSelectionRequested
		{
			get { return m_SyncTempFolderSelectionRequested; }
			set {
				lock (this) {
					m_SyncTempFolderSelectionRequested = value;
				}
			}
		}

		#region Expert Preferences
		public bool EnableMultiprocessing
		{
			get { return m_EnableMultiprocessing; }
			set {
				lock (this) {
					m_EnableMultiprocessing = value;
				}
			}
		}

		public bool EnableReturnBestMatch
		{
			get { return m_EnableReturnBestMatch; }
			set
			{
				lock (this) {
					m_EnableReturnBestMatch = value;
				}
			}
		}

		public bool UseEagleRims
		{
			get { return m_UseEagleRims; }
			set
			{
				lock (this) {
					m_UseEagleRims = value;
				}
			}
		}

		public bool UseGreenDay
		{
			get { return m_UseGreenDay; }
			set {
				lock (this) {
					m_UseGreenDay = value;
				}
			}
		}
		#endregion

		public SyncContext SyncContext
		{
			get { return m_SyncContext; }
			set {
				lock (this) {
					m_SyncContext = value;
				}
			}
		}

		public bool PauseMediaPrep
		{
			get { return m_PauseMediaPrep; }
			set
			{
				lock (this) {
					m_PauseMediaPrep = value;
				}
			}
		}
		#endregion
		#region Events
		public delegate void OnRefreshTimelineComplete (IPDNProject project);
		[field: NonSerialized] public event OnRefreshTimelineComplete TimelineUpdateCompleted;
		#endregion
		#region Properties (read-only, public)
		/// <summary>
		/// The internal setter logs and raises PropertyChanged only when the value actually
		/// changes, so repeated consolidation to the same status stays silent.
		/// </summary>
		public WELSATROMediaPreparationStatus Status
		{
			get { 
				return m_status;
			}
			internal set { 
				bool status_has_changed = false;
				lock (this) {
					if (m_status != value) {
						m_status = value;
						status_has_changed = true;
						PLogUtil.PDatedLog("Project {0} status = {1}",Name,m_status);
					}
				}
				if (status_has_changed) {
					RaisePropertyChanged ("Status");
				}
			}
		}

		/// <summary>
		/// Checks each media in every bin, then each sub-clip of its sub-tracks, stopping at the
		/// first one in Preparing. OnMediaBinPropertyChanged uses it to hold back a Ready status
		/// while any of them is still working.
		/// </summary>
		public bool IsAnyMediaPreparing
		{
			get { 
				lock (this) {
					foreach (IPDNMediaBin bin in MediaBins) {
						foreach (IPDNMedia med in bin.MediaSet) {
							if (med.Status == WELSATROMediaPreparationStatus.Preparing) {
								return true;
							}
							foreach (IPDNSubTrack st in med.SubTracks) {
								foreach (IPDNSubClip sc in st.SubClips) {
									if (sc.Status == WELSATROMediaPreparationStatus.Preparing) {
										return true;
									}
								}
							}
						}
					}
				}
				return false;
			}
		}

		/// <summary>
		/// True while a delayed PrepareProject run has been posted. A call made while it is false
		/// counts as a fresh start and sends the MediaPrepStartedMessage.
		/// </summary>
		[NonSerialized] bool m_MediaPrepCallbackPending = false;
		public bool MediaPrepCallbackPending
		{
			get { 
				return m_MediaPrepCallbackPending;
			}
		}

		/// <summary>
		/// Set by PrepareProject when it first starts a media, and left unchanged afterwards.
		/// </summary>
		[NonSerialized] Nullable<DateTime> m_MediaPrepStartTime = null;
		public Nullable<DateTime> MediaPrepStartTime
		{
			get { return this.m_MediaPrepStartTime; }
			set { this.m_MediaPrepStartTime = value; }
		}
		#endregion

		#region Helper Functions for Clien

		/// <summary>
		/// Checks that bins and clip groups agree both ways. Each grouped media in a bin must have
		/// a group that has a project and is listed here. Each media in a group must have a bin
		/// that is listed here. Returns false at the first mismatch; media without a group pass.
		/// </summary>
		public bool IsValid ()
		{
			foreach (WELSATROMediaBin bin in MediaBins) {
				foreach (WELSATROMedia media in bin.MediaSet) {
					if (media.ClipGroup != null && media.ClipGroup.Project == null) {
						return false;
					}
					if (media.ClipGroup != null && !ClipGroups.Contains (media.ClipGroup)) {
						return false;
					}
				}
			}
			foreach (WELSATROClipGroup cg in ClipGroups) {
				foreach (WELSATROMedia media in cg.MediaSet) {
					if (media.MediaBin == null) {
						return false;
					}
					if (!MediaBins.Contains (media.MediaBin)) {
						return false;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Span from the earliest bin start to the latest bin end, not a sum of media lengths. Both
		/// ends fall back to zero when no bin reports a time, so an empty project has zero
		/// duration.
		/// </summary>
		public CMTime Duration
		{
			get { return CMTime.CMTimeSubtract (this.End, this.Start); }
		}

		/// <summary>
		/// Recomputed on every read, unlike End: bins with a null start are skipped, and the
		/// smallest remaining start wins.
		/// </summary>
		public CMTime Start
		{
			get
			{
				CMTime earliestCMTime = null;
				CMTime cmt;

				lock (this) {
					foreach (WELSATROMediaBin bin in MediaBins) {
						cmt = bin.StartUsingClipGroups;
						if (cmt != null) {
							if (earliestCMTime == null || CMTime.CMTimeCompare (cmt, earliestCMTime) < 0) {
								earliestCMTime = cmt;
							}
						}
					}
				}

				if (earliestCMTime == null) {
					earliestCMTime = CMTime.kCMTimeZero;
				}

				return earliestCMTime;
			}
		}

		public void ClearCachedTimeValues ()
		{
			lock (this) {
				m_End = null;
			}
		}

		/// <summary>
		/// The latest end is found once and kept in m_End until ClearCachedTimeValues runs; bins
		/// with a null end are skipped. If no bin has an end, the cache stays null, the scan
		/// repeats on the next read, and zero is returned.
		/// </summary>
		public CMTime End
		{
			get
			{
				CMTime cmt;
				lock (this) {
					if (m_End == null) {
						foreach (IPDNMediaBin bin in MediaBins) {
							cmt = bin.EndUsingClipGroups;
							if (cmt != null) {
								if (m_End == null || CMTime.CMTimeCompare (cmt, m_End) > 0) {
									m_End = cmt;
								}
							}
						}
					}
				}
				return m_End != null ? m_End : CMTime.kCMTimeZero;
			}
		}

		public uint TotalClips ()
		{
			int total = 0;
			lock (this) {
				foreach (WELSATROMediaBin bin in MediaBins) {
					total += bin.MediaSet.Count;
				}
			}
			return (uint)total;
		}

		public CMTime FrameRateImported // supercedes FrameRate if available (reads 0 if not)
		{
			get { return m_cmtFrameRateImported; }
			set {
				lock (this) {
					m_cmtFrameRateImported = value;
				}
				RaisePropertyChanged ("FrameRate"); //invalidates caches
			}
		}

		/// <summary>
		/// An imported rate with a nonzero timescale wins: value 30000 over timescale 1001 gives
		/// 29.97. Otherwise the stored project rate is returned, so a value set here is not what
		/// the getter returns while an imported rate is present.
		/// </summary>
		public double FrameRate 
		{
			get { 
				if (FrameRateImported != null && FrameRateImported.timescale != 0) {
					return (double)FrameRateImported.value / (double)FrameRateImported.timescale;
				}
				return m_FrameRateProject;
			}
			set {
				lock (this) {
					m_FrameRateProject = value;
				}
				RaisePropertyChanged ("FrameRate"); //invalidates caches
			}
		}

		/// <summary>
		/// Inverts the imported rate by swapping its value and timescale, so 30000/1001 fps becomes
		/// a period of 1001/30000 seconds. Without an imported rate it uses the period of the first
		/// video bin holding media, and failing that, the period for the project's default rate
		/// constant.
		/// </summary>
		public CMTime FramePeriod
		{
			get
			{
				lock (this) {
					if (FrameRateImported != null && FrameRateImported.timescale != 0) {
						return new CMTime ((long)FrameRateImported.timescale, (int)FrameRateImported.value);
					}
					foreach (WELSATROMediaBin bin in MediaBins) {
						if (bin.MediaType == WELSATROMediaType.Video && bin.MediaSet.Count > 0) {
							return bin.FramePeriod;
						}
					}
				}
				return WELSATROMediaBin.FramePeriodForFrameRate (WELSATROProjectConst.kWELSATRODefaultFrameRate);
			}
		}
		#endregion

		#region Private Helper Functions and Temporary Storage
		/// <summary>
		/// Iterates the copied ClipGroups list, so removing groups inside the loop does not disturb
		/// the enumeration.
		/// </summary>
		public void RemoveEmptyClipGroups ()
		{
			lock (this) {
				foreach (IPDNClipGroup group in ClipGroups) {
					if (group.MediaSet.Count == 0) {
						RemoveClipGroup (group);
					}
				}
			}
		}
		#endregion

		public bool ClearHighlightedMedia ()
		{  // We will need to lock this because of the add
			lock (this)
			{
				if (m_MediaWithOverlayIcons.Count == 0) {
					return false; //this indicates it's already completely clear
				}
				// Resets each tracked media to the none icon before clearing the set, so the set
				// and the icons stay in step.
				foreach (WELSATROMedia media in m_MediaWithOverlayIcons) {
					media.OverlayIcon = WELSATROIcons.kWELSATROIconNone;
				}
				m_MediaWithOverlayIcons.Clear();
				return true; //we did indeed clear one or more icons
			}
		}

		/// <summary>
		/// Keeps m_MediaWithOverlayIcons in step with each media's icon: a none icon drops the
		/// media from the set, and any other icon adds it, held only once. ClearHighlightedMedia
		/// relies on this to reach every highlighted media without scanning the bins.
		/// </summary>
		public void SetOverlayIcon (WELSATROIcons icon, IPDNMedia media)
		{
			lock (this) {
				if(icon == WELSATROIcons.kWELSATROIconNone) {
					m_MediaWithOverlayIcons.Remove(media);
				} else {
					m_MediaWithOverlayIcons.Add(media);
				}
				media.OverlayIcon = icon;
			}
		}

		#region Functions for Layoutmanager
		/// <summary>
		/// Orders by group Start, breaking ties by TrackIndex; OrderBy is stable, so groups equal
		/// in both keys keep their list order.
		/// </summary>
		public ReadOnlyCollection<IPDNClipGroup> ClipGroupsSortedByTimeline
		{
			get {
				lock (this) {
					return ClipGroups.OrderBy (clipGroup => clipGroup.Start).ThenBy (clipGroup => clipGroup.TrackIndex).ToList ().AsReadOnly ();
				}
			}
		}
		public ReadOnlyCollection<IPDNClipGroup> ClipGroupsSortedByTimelineEnd
		{
			get {
				lock (this) {
					return ClipGroups.OrderBy (clipGroup => clipGroup.End).ToList ().AsReadOnly ();
				}
			}
		}

		/// <summary>
		/// CheckBeginInvokeOnUI runs the handler at once when already on the UI thread and queues
		/// it otherwise, so listeners may run after this returns. A handler exception is logged by
		/// its message and not rethrown.
		/// </summary>
		public void RaiseTimelineUpdateCompleted ()
		{
			DispatcherHelper.CheckBeginInvokeOnUI (() => { //allow callers to wait
				if (TimelineUpdateCompleted != null) {
					try {
						TimelineUpdateCompleted (this);
					} catch (Exception e) {
						PLogUtil.PDatedLog (e.Message);
					}
				}
			});
		}

		/// <summary>
		/// Under the lock it installs the log callback and sets the clip-group ordering. It then
		/// lays out with the graph algorithm when clip order is preserved, or the packing algorithm
		/// otherwise, and raises TimelineUpdateCompleted. It always returns true.
		/// </summary>
		public bool RefreshTimelineLayout ()
		{
			lock (this) {
				WELSATROLayout.LogMessageCallBackSet (new LayoutManager.LogMessageT (PLogUtil.PDatedLogMsg));
				WELSATROHydraInterface.determineClipGroupOrdering (this);
				if (PreserveClipOrder) {
					WELSATROLayout.refreshTimelineLayout_GraphAlgorithm (this);
				} else {
					WELSATROLayout.refreshTimelineLayout_PackingAlgorithm (this);
				}

				RaiseTimelineUpdateCompleted ();
				return true;
			}
		}
		#endregion

		#region Duplicate detection
		/// <summary>
		/// Compares each sub-clip path by plain string equality, so the match is exact and
		/// case-sensitive; differently written paths to the same file are not found.
		/// </summary>
		public bool ContainsMediaPath (string path)
		{
			foreach (IPDNMediaBin bin in MediaBins) {
				foreach (IPDNMedia media in bin.MediaSet) {
					foreach (IPDNSubTrack subtrack in media.SubTracks) {
						foreach (IPDNSubClip subclip in subtrack.SubClips) {
							if (subclip.Path == path)
								return true;
						}
					}
				}
			}
			return false;
		}
		#endregion

		#region Adding and removing media bins and clip groups (private)

		/// <summary>
		/// A bin already listed is ignored. After adding, the list is sorted by the numeric
		/// MediaType value, then by name for equal types. The index reported in CollectionChanged
		/// is therefore the bin's place after sorting, not the end of the list.
		/// </summary>
		public void AddMediaBin (IPDNMediaBin value)
		{
			lock (this)
			{
				if (!m_MediaBins.Contains (value))
				{
					m_MediaBins.Add (value);
					ClearCachedTimeValues ();

					// re-sort the bins
					m_MediaBins.Sort
					(
						(IPDNMediaBin a, IPDNMediaBin b) =>
						{
							int mediaTypeCompare = ((int)a.MediaType).CompareTo ((int)b.MediaType);
							int nameCompare;
							if (mediaTypeCompare == 0)
							{
								try
								{
									// Names are compared with the native logical comparison first;
									// if that call throws, ordinary String.Compare decides
									// instead.
									nameCompare = SafeNativeMethods.StrCmpLogicalW (a.Name, b.Name);
								}
								catch
								{
									nameCompare = String.Compare (a.Name, b.Name);
								}
							}
							else
							{
								return mediaTypeCompare;
							}
							return nameCompare;
						}
					);

					if (CollectionChanged != null)
					{
						CollectionChanged (this, new NotifyCollectionChangedEventArgs (NotifyCollectionChangedAction.Add, value, m_MediaBins.IndexOf (value)));
					}
				}
			}
		}

		/// <summary>
		/// Unlike AddMediaBin, this keeps the caller's position and does not re-sort; a bin already
		/// listed is ignored.
		/// </summary>
		public void InsertMediaBin(int index, IPDNMediaBin value)
		{
			lock (this)
			{
				if (!m_MediaBins.Contains (value))
				{
					m_MediaBins.Insert (index, value);
					ClearCachedTimeValues ();
					if (CollectionChanged != null)
					{
						CollectionChanged (this, new NotifyCollectionChangedEventArgs (NotifyCollectionChangedAction.Add, value, index));
					}
				}
			}
		}

		/// <summary>
		/// Clears the End cache, removes the bin at its index and reports that index. When bins
		/// remain, the project status is consolidated again from them.
		/// </summary>
		public void RemoveMediaBin (IPDNMediaBin value)
		{
			lock (this)
			{
				var idx = m_MediaBins.IndexOf (value);
				ClearCachedTimeValues ();
				m_MediaBins.RemoveAt (idx);
				if (CollectionChanged != null)
				{
					CollectionChanged (this, new NotifyCollectionChangedEventArgs (NotifyCollectionChangedAction.Remove, value, idx));
				}
				if (m_MediaBins.Count > 0) {
					OnMediaBinPropertyChanged (value, new PropertyChangedEventArgs ("Status")); // the removed bin's status no longer counts
				}
			}
		}

		/// <summary>
		/// Groups are neither sorted nor announced through CollectionChanged; duplicates are
		/// ignored.
		/// </summary>
		public void AddClipGroup (IPDNClipGroup value)
		{
			lock (this) {
				if (!m_ClipGroups.Contains (value)) {
					m_ClipGroups.Add (value);
				}
			}
		}

		public void RemoveClipGroup (IPDNClipGroup value)
		{
			lock (this) {
				m_ClipGroups.Remove (value);
			}
		}

		/// <summary>
		/// Stores the caller's list itself rather than a copy, so later changes the caller makes to
		/// that list are seen by the project.
		/// </summary>
		public void SetClipGroups (List<IPDNClipGroup> newClipGroups)
		{
			lock (this) {
				m_ClipGroups = newClipGroups;
			}
		}

		//return a list of new clip groups that were set newly
		public List<IPDNClipGroup> ReviewSyncGroupFollowingRemovalOfMediaForGroup (IPDNClipGroup group)
		{
			//when we remove a media from a sync group, we need to examine it to track the remainder.  There are cases where the media does not belong to the group.
			List<IPDNClipGroup> spawnedGroups = new List<IPDNClipGroup> ();

			// Only synced groups are examined; other groups just get the empty-group cleanup at
			// the end.
			if (group.ClipGroupType == WELSATROClipGroupType.kClipGroupTypeSynced) {
				ReadOnlyCollection<IPDNMedia> mediaSet = group.MediaSet;
				foreach (IPDNMedia media in mediaSet) {
					CMTimeRange range = media.TimeRangeUsingClipGroup;
					bool hasNeighbor = false;
					foreach (IPDNMedia other in mediaSet) {
						if (other != media) {
							// A neighbour needs a positive overlap, so two media that only touch
							// end to start are not neighbours.
							if (CMTimeRange.CMTimeRangeGetIntersection (range, other.TimeRangeUsingClipGroup).duration.value > 0) {
								hasNeighbor = true;
								break;
							}
						}
					}
					if (!hasNeighbor) {
						//we need to spawn a new clipgroup and put the media into it.
						IPDNClipGroup newlySpawnedGroup = new WELSATROClipGroup (this, WELSATROClipGroupType.kClipGroupTypeUnSynced, null);
						//the ways in which sync group gets invalid are a) by removing a media; or b) by adding a new media.
						//we need to inherit some values from the media we are removing...
						newlySpawnedGroup.Start = media.StartUsingClipGroup;

						// The new group took the media's old StartUsingClipGroup as its Start, and
						// the media's own Start becomes zero relative to that group.
						media.ClipGroup = newlySpawnedGroup;
						media.Start = CMTime.kCMTimeZero;

						spawnedGroups.Add (newlySpawnedGroup);
					}
				}
			}

			// Drops the original group if all of its media have left it.
			RemoveEmptyClipGroups ();

			return spawnedGroups;
		}

		/// <summary>
		/// Handles three property names from bins and ignores the rest. For FrameRate, the first
		/// video bin with a non-null rate gives the candidate, or 29.97 if there is none. The
		/// candidate replaces the project rate only when they differ by more than 0.005: 30 against
		/// 29.97 differs by 0.03 and is applied.
		/// </summary>
		public void OnMediaBinPropertyChanged (object sender, PropertyChangedEventArgs e)
		{
			//Monitor the FrameRate property and if it changes in any of the bins, update the project property
			if (e.PropertyName == "FrameRate") {
				double newRateFromBins = 30000.0 / 1001.0;
				foreach (WELSATROMediaBin bin in MediaBins) {
					if (bin.MediaType == WELSATROMediaType.Video) {
						double? rate = bin.FrameRate;
						if (rate != null) //this should always be the case
						{
							newRateFromBins = (double)bin.FrameRate; //at least we ought to find one element in the list of Frame Rates
							break;
						}
					}
				}
				if (Math.Abs (newRateFromBins - FrameRate) > 0.005) {
					FrameRate = newRateFromBins;
				}
			} else if (e.PropertyName == "Status") {
				//the previous statuses should have been INDETERMINATE
				lock ( this ) {
					// ConsolidateStatus merges the bin statuses into one. A Ready result is
					// downgraded to Preparing while IsAnyMediaPreparing still finds work.
					IEnumerable<WELSATROModel.Interfaces.WELSATROMediaPreparationStatus> statuses
						= MediaBins.Select (item => item.Status);
					WELSATROMediaPreparationStatus status = WELSATROModel.WELSATROMedia.ConsolidateStatus (statuses);
				
					// There are some cases where the MediaBins have COMPLETE status, but there are
					// still status updates happening, we won't view the project as having COMPLETE status
					if (status == WELSATROMediaPreparationStatus.Ready && this.IsAnyMediaPreparing) {
						this.Status = WELSATROMediaPreparationStatus.Preparing;
					} else {
						Status = status;
					}
				}
			} else if (e.PropertyName == "RefreshProgress") {
				// Forwards the bin's progress change under the project's own property name.
				RaisePropertyChanged ("RefreshProgress");
			}
		}
		#endregion

		#region Media Preparation and media state altering functions
		/// <summary>
		/// Each run starts at most one media. It calls PrepareMedia on the first NotReady media
		/// across the bins, sets the pending flag, posts itself to run again after 0.01 seconds,
		/// and returns. The chain ends on a run that finds no NotReady media, or when the project
		/// is disposed or paused. Only calls made while no run was pending send the start message,
		/// so the reposted runs do not announce again.
		/// </summary>
		public void PrepareProject ()
		{
			if (!this.m_MediaPrepCallbackPending) {
				//log an event
				PrileFen.Messages.MediaPrepStartedMessage message = new PrileFen.Messages.MediaPrepStartedMessage(true);
				GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(message, this);
			}
			// Cleared before the checks, so a paused or disposed run leaves no stale pending flag,
			// and the next outside call sends the start message again.
			m_MediaPrepCallbackPending = false; 
			if (disposed || PauseMediaPrep) {
				return;
			}

			foreach (IPDNMediaBin bin in MediaBins) {
				foreach (IPDNMedia media in bin.MediaSet) {
					if (media.Status == WELSATROMediaPreparationStatus.NotReady) //check to see if anything has been started
					{
						if (this.MediaPrepStartTime == null) {
							this.MediaPrepStartTime = DateTime.Now;
						}

						media.PrepareMedia (false);
						m_MediaPrepCallbackPending = true;
						// Prepare media periodically calls itself until all media are ready.  We want to pause those prepare callouts when the connector is active becuase otherwise we peg the CPU so it can't do what it needes to do.
						System.Threading.SynchronizationContext context = m_PrepareContext ?? System.Threading.SynchronizationContext.Current;
						context.Post (TimeSpan.FromSeconds (0.01), () => {
							PrepareProject ();
						});
						return;
					}
				}
			}
		}

		/* Utility Functions */
		public void MarkAllAsUnexamined ()
		{
			// Each media not already unexamined gets its own new unexamined group, with its start
			// reset to zero. When drift correction is off, drift-corrected media restart
			// preparation and each bin's DriftSlope is cleared. Afterwards empty groups are
			// removed and the timeline is laid out again. Preparation restarts only if some media
			// was restarted.
			bool needto_refilter = false;
			foreach (IPDNMediaBin bin in MediaBins) {
				foreach (IPDNMedia media in bin.MediaSet) {
					if (media.ClipGroup.ClipGroupType != WELSATROClipGroupType.kClipGroupTypeUnexamined) {
						media.Start = CMTime.kCMTimeZero;
						media.ClipGroup = new WELSATROClipGroup (this, WELSATROClipGroupType.kClipGroupTypeUnexamined, null);
					}
					if (!CorrectDrift && media.IsDriftCorrected) { //fixes undo of undocorrectdrift - defect DA-709
						media.RestartMediaPrepWithSubClipAction (SubClipPreparationAction.Start);
						needto_refilter = true;
					}
				}
				if (!CorrectDrift && bin.DriftSlope != null) {
					bin.DriftSlope = null;
				}
			}

			RemoveEmptyClipGroups ();
			RefreshTimelineLayout ();

			if (needto_refilter) {
				PrepareProject();
			}
		}

		/// <summary>
		/// Searches bins in list order and returns the first media with an equal UUID, or null.
		/// </summary>
		public IPDNMedia GetMediaByUUID (string UUID)
		{
			IPDNMedia mediaByUUID = null;

			foreach (IPDNMediaBin bin in MediaBins) {
				ReadOnlyCollection<IPDNMedia> mediaSet = bin.MediaSet;
				mediaByUUID = mediaSet.FirstOrDefault (m => m.UUID == UUID);
				if (mediaByUUID != null) {
					break;
				}
			}
			return mediaByUUID;
		}

		public IPDNClipGroup GetClipGroupByUUID (string UUID)
		{
			return ClipGroups.FirstOrDefault (g => g.UUID == UUID);
		}

		public IPDNMediaBin GetBinByName (string name)
		{
			if (name == null) {
				return null;
			}
			// Returns the first bin whose name matches exactly; a null name has already returned
			// null before the search.
			return MediaBins.FirstOrDefault (b => b.Name == name);
		}

		/// <summary>
		/// Out-of-range indices are ignored without an event. The move removes and then inserts, so
		/// newIndex refers to the list without the item: moving index 0 to 2 in [A,B,C] gives
		/// [B,C,A].
		/// </summary>
		public void MoveBin (int currentIndex, int newIndex)
		{
			if (currentIndex < 0 || currentIndex >= m_MediaBins.Count || newIndex < 0 || newIndex >= m_MediaBins.Count) {
				return;
			}

			IPDNMediaBin item = m_MediaBins [currentIndex];
			m_MediaBins.RemoveAt (currentIndex);
			m_MediaBins.Insert (newIndex, item);
			if (CollectionChanged != null) {
				CollectionChanged (this, new NotifyCollectionChangedEventArgs (NotifyCollectionChangedAction.Move, item, newIndex, currentIndex));
			}
		}

		/// <summary>
		/// Merges bins of the given type whose names start with "Take " into new take-set bins;
		/// with one such bin or none, nothing happens. Each outer pass fills one new bin by
		/// repeatedly moving in the earliest media that starts at or after the end of the media
		/// moved before it. Media within a new bin therefore do not overlap in time.
		/// </summary>
		public void ConsolidateTakesForMediaType (WELSATROMediaType mediaType, WELSATROProgressDelegate progressCallback)
		{
			// Find all recording bins
			List<IPDNMediaBin> takeBins = MediaBins.Where (b => b.MediaType == mediaType && b.Name.StartsWith ("Take ")).ToList ();
			if (takeBins.Count <= 1) {
				return;
			}

			// Consolidate media from the source bins into a new bin only if all the bins
			// have the same media type, frame period, and field dominance
			int totalTakeBinCount = takeBins.Count;
			while (takeBins.Count > 0) {
				// Initialize consolidation params
				WELSATROMediaBin consolidationTakeBin = null;
				IPDNMedia firstConsolidatingMedia = null;
				CMTime lastEnd = CMTime.kCMTimeZero;

				// Find the next media to consolidate in chronological order
				// with matching params with the current consolidation set
				bool foundNextMatch;
				do {
					IPDNMedia earliestMedia = null;
					CMTime earliestStart = CMTime.kCMTimeIndefinite;
					foreach (IPDNMediaBin bin in takeBins) {
						// Match params
						if (consolidationTakeBin != null) {

							// Once the new bin exists, only bins matching it are searched. They
							// must agree in media type, frame period, field dominance, pixel
							// aspect ratio (within 0.001) and audio channel count. A value that is
							// null on one side and set on the other counts as a mismatch.
							if (consolidationTakeBin.MediaType != bin.MediaType ||
								CMTime.CMTimeCompare (consolidationTakeBin.FramePeriod, bin.FramePeriod) != 0 ||
								(consolidationTakeBin.FieldDominance != null ^ bin.FieldDominance != null) ||
								(consolidationTakeBin.FieldDominance != null && bin.FieldDominance != null &&
								consolidationTakeBin.FieldDominance != bin.FieldDominance) ||
								(consolidationTakeBin.PixelAspectRatio != null ^ bin.PixelAspectRatio != null) ||
								(consolidationTakeBin.PixelAspectRatio != null && bin.PixelAspectRatio != null &&
								Math.Abs ((double)consolidationTakeBin.PixelAspectRatio - (double)bin.PixelAspectRatio) > 0.001d) ||
								consolidationTakeBin.NumberOfAudioChannels != bin.NumberOfAudioChannels) {
								continue;
							}
						}

						// Find the first remaining media in this bin
						foreach (IPDNMedia media in bin.MediaSetSortedByStart) {
							// Within each bin, only the first media in start order that begins at
							// or after lastEnd can be chosen. It wins if it starts earlier than
							// the best found so far in other bins.
							CMTime mediaStart = media.StartUsingClipGroup;
							if (CMTime.CMTimeCompare (mediaStart, lastEnd) >= 0) {
								if (earliestMedia == null || CMTime.CMTimeCompare (earliestStart, mediaStart) > 0) {
									earliestMedia = media;
									earliestStart = mediaStart;
									break;
								}
							}
						}
					}

					foundNextMatch = earliestMedia != null;

					if (foundNextMatch) {
						// Initialize consolidation model using the first consolidated media
						if (consolidationTakeBin == null) {
							// The first chosen media creates the bin. The bin copies frame rate,
							// field dominance, pixel aspect ratio, sample rate and channel count
							// from that media's current bin, and later candidates are matched
							// against these.
							consolidationTakeBin = new WELSATROMediaBin (this, mediaType,
								WELSATROMediaBin.BinNamePrefixType.TakeSet, null);
							consolidationTakeBin.SortOrder = WELSATROSortOrder.kWELSATROCustomOrder;
							firstConsolidatingMedia = earliestMedia;

							// Inherit media params from the owner bin of the first consolidated media
							IPDNMediaBin firstConsolidatingBin = earliestMedia.MediaBin;
							consolidationTakeBin.FrameRate = firstConsolidatingBin.FrameRate;
							consolidationTakeBin.FieldDominance = firstConsolidatingBin.FieldDominance;
							consolidationTakeBin.PixelAspectRatio = firstConsolidatingBin.PixelAspectRatio;
							consolidationTakeBin.AudioSampleRate = firstConsolidatingBin.AudioSampleRate;
							consolidationTakeBin.NumberOfAudioChannels = firstConsolidatingBin.NumberOfAudioChannels;
						}

						// Consolidate media into the new consolidation bin
						IPDNMediaBin originBin = earliestMedia.MediaBin;
						// Assigning MediaBin moves the media. A source bin left empty is dropped
						// from both the candidate list and the project.
						earliestMedia.MediaBin = consolidationTakeBin;

						// If the media bin is now empty, then remove it from the project
						if (originBin.MediaSet.Count == 0) {
							takeBins.Remove (originBin);
							RemoveMediaBin (originBin);
						}

						// Send the progress callback
						if (progressCallback != null) {
							// Progress is the share of take bins emptied so far: with 4 bins,
							// emptying the first gives 0.25.
							float progress = (float)(totalTakeBinCount - takeBins.Count) / (float)totalTakeBinCount;
							progressCallback (progress);
						}

						// Update the last end time to mark the end of the consolidated
						// media in the consolidation bin
						lastEnd = earliestMedia.EndUsingClipGroup;
					}
				} while (foundNextMatch);
			}
		}

		/// <summary>
		/// Adds up every media's own duration, so overlapping media count twice. Duration, by
		/// contrast, measures the timeline span.
		/// </summary>
		public CMTime TotalMediaDuration ()
		{
			CMTime duration = CMTime.kCMTimeZero;

			foreach (IPDNMediaBin bin in MediaBins) {
				foreach (IPDNMedia media in bin.MediaSet) {
					duration = CMTime.CMTimeAdd (duration, media.MediaDuration);
				}
			}

			return duration;
		}
		#endregion

	}
}
