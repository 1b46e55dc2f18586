/*
 * Acts as the view model for one project: wraps the IPDNProject in Source, mirrors its bins as
 * BinItemModel objects and timeline tracks, and keeps both aligned through the project's
 * collection-changed event. Bin, media, sync-state, fit and nudge actions are
 * UndoableDelegateCommands sharing one UndoRedoContext, most saving a TimelineState snapshot that
 * RestoreTimelineState can reapply. Full sync and export run on background workers and report
 * through progress properties. Views and the timeline are reached through the MvvmLight Messenger,
 * mostly with Source as token, so the constructor must build MediaBins and tracks before handing
 * out commands or refreshing status.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Management;
using System.Threading;
using System.Windows;
using WELSATROModel;
using WELSATROModel.Interfaces;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Threading;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using IXRERAViewModel.Messages;
using TimelineControl.Messages;
using UndoRedoFramework;
using System.IO;
using UndoRedoFramework.ObjectModel;
using TimelineControl;
using PE3Hydra;
using PE3Export;
using PrileFen;
using TimeLinePlayerViewModelBaseClass;
using CMTimeManaged;
using GalveTia;

namespace IXRERAViewModel
{
    /// <summary>
    /// Implements IPDNStatusMonitor itself, so the export and sync engines are handed this instance
    /// through StatusMonitor and report back into it while they run.
    /// </summary>
    public class ProjectItemModel : ViewModelBase, IDisposable, IPDNStatusMonitor
    {
        public WELSATROModel.Interfaces.IPDNProject Source { get; internal set; }
        /// <summary>
        /// Always returns this object; passed to WELSATROExport.export, Sync and SyncPair so
        /// progress reporting lands on the same instance the view is bound to.
        /// </summary>
        public IPDNStatusMonitor StatusMonitor
        {
            get { return this; }
        }
        /// <summary>
        /// Shared by every undoable command built in the constructor and by the timeline view
        /// model; its Dirty property is re-raised as IsDirty, and ResetContext is called after
        /// operations that cannot be undone (confirmed bin deletes, take consolidation, saving).
        /// </summary>
        public UndoRedoContext UndoContext { get; internal set; }

        /// <summary>
        /// Kept in the same order as Source.MediaBins, so a bin's Source.Index is also its position
        /// here; many methods rely on this and index MediaBins with Source indices.
        /// </summary>
        public ObservableCollection<BinItemModel> MediaBins { get; set; }
        /// <summary>
        /// Stays null unless the process executable name matches one of two names checked in the
        /// constructor, so every use of it checks for null first.
        /// </summary>
        public TimeLinePlayerBase TimelinePlayerViewModel { get; set; }
        
        /// <summary>
        /// Executes SaveTimelineState and registers it as an undo step whose reverse is
        /// RestoreTimelineState; it is run before multi-step edits (vertical add, add media,
        /// deleting an empty bin) so one undo returns the timeline to that snapshot.
        /// </summary>
        public UndoableDelegateCommand<bool?, TimelineState> SaveTimelineStateCommand { get; internal set; }
        /// <summary>
        /// Describes a bin to create: AddMediaBin turns it into a new bin, and the delete methods
        /// return it so the reverse action can recreate a bin of the same media type and name. A
        /// null MediaType makes AddMediaBin do nothing and return null.
        /// </summary>
        public class BinCreationInfo
        {
            public WELSATROMediaType? MediaType;
            public WELSATROMediaBin.BinNamePrefixType PrefixType;
            public string Name;
            public BinCreationInfo(WELSATROMediaType? mediaType, WELSATROMediaBin.BinNamePrefixType prefixType = WELSATROMediaBin.BinNamePrefixType.Auto, string name = null)
            {
                MediaType = mediaType;
                PrefixType = prefixType;
                Name = name;
            }
        };
        /// <summary>
        /// Maps a media type string to a BinCreationInfo, creates the bin and returns its index;
        /// the reverse action is DeleteMediaBin on that index.
        /// </summary>
        public UndoableDelegateCommand<string, BinCreationInfo, int?> AddBinCommand { get; internal set; }
        /// <summary>
        /// Takes the indices of multi-selected bins and returns their creation infos, which
        /// AddMultiSelectMediaBin uses to recreate them; returns null when the user confirmed
        /// deleting non-empty bins, leaving nothing to recreate.
        /// </summary>
        public UndoableDelegateCommand<List<int>, List<BinCreationInfo>> DeleteBinCommand { get; internal set; }
        public UndoableDelegateCommand<BinItemModel.NewMediaFilesInfo, List<int>> VerticalAddMediaCommand { get; set; }
        public RelayCommand ConsolidateTakesCommand { get; internal set; }
        /// <summary>
        /// Names bins rather than holding references so the info stays valid after bins are
        /// recreated or reindexed. Indices are positions inside the bins; a null DestinationIndices
        /// list means MoveMedia places clips by name instead of at a drop position.
        /// </summary>
        public class MoveMediaItemsInfo
        {
            public string SourceBinName;
            public string TargetBinName;
            public List<int> SourceIndices;
            public List<int> DestinationIndices;
            public MoveMediaItemsInfo(string sourceBinName, string targetBinName, List<int> sourceIndices, List<int> destinationIndices)
            {
                SourceBinName = sourceBinName;
                TargetBinName = targetBinName;
                SourceIndices = sourceIndices;
                DestinationIndices = destinationIndices;
            }
        };
        /// <summary>
        /// Uses MoveMedia for both directions: MoveMedia returns an info with source and target
        /// bins swapped and the original positions, so running it again moves the clips back.
        /// </summary>
        public UndoableDelegateCommand<MoveMediaItemsInfo, MoveMediaItemsInfo> MoveMediaCommand { get; set; }
        /// <summary>
        /// The reverse delegate, UndoAddMediaToProject, returns its argument unchanged; the nested
        /// commands run inside AddMediaToProject carry their own undo steps.
        /// </summary>
        public UndoableDelegateCommand<string, BinItemModel.NewMediaFilesInfo, BinItemModel.NewMediaFilesInfo> AddMediaToProjectCommand { get; set; }
        public UndoableDelegateCommand<BinItemModel.NewMediaFilesInfo, BinItemModel.NewMediaFilesInfo> AddMediaToBinCommand { get; set; }
        public UndoableDelegateCommand<List<int>, List<BinItemModel.MediaCreationInfo>> DeleteMediaFromBinCommand { get; set; }
        public UndoableDelegateCommand<string, string> RenameProjectCommand { get; set; }
        public RelayCommand TurnOnOneUpModeCommand { get; internal set; }
        public RelayCommand TurnOnTwoUpModeCommand { get; internal set; }
        public UndoableDelegateCommand<bool?, double?> TimelineFitCommand { get; internal set; }
        public UndoableDelegateCommand<bool?, TimelineState> RefreshTimelineCommand { get; internal set; }
        public UndoableDelegateCommand<bool?, TimelineState> SyncProjectCommand { get; internal set; }
        public UndoableDelegateCommand<List<string>, TimelineState> SnapSyncPairCommand { get; internal set; }
        public UndoableDelegateCommand<List<string>, TimelineState> SyncPairCommand { get; internal set; }
        public UndoableDelegateCommand<List<string>, TimelineState> MarkSelectedClipsSyncedCommand { get; internal set; }
        public UndoableDelegateCommand<List<string>, TimelineState> MarkSelectedClipsUnsyncedCommand { get; internal set; }
        public UndoableDelegateCommand<List<string>, TimelineState> ResetStateSelectedClipsCommand { get; internal set; }
        public UndoableDelegateCommand<bool?, TimelineState> ResetStateAllClipsCommand { get; internal set; }
        /// <summary>
        /// Frames is a signed frame count (negative moves left) measured in FramePeriod units.
        /// ClipGroupStartTimes is null for a fresh nudge; when filled, NudgeClips sets group starts
        /// to those exact times instead of computing a move.
        /// </summary>
        public class ClipMoveInfo : IActionDataID
        {
            public List<string> MediaUUIDs;
            public CMTime FramePeriod;
            public int Frames;
            public List<CMTime> ClipGroupStartTimes;
            /// <summary>
            /// MediaUUIDs must not be null, because ActionID reads its Count.
            /// </summary>
            public ClipMoveInfo(List<string> mediaUUIDs, CMTime framePeriod, int frames, List<CMTime> clipGroupStartTimes = null)
            {
                MediaUUIDs = mediaUUIDs;
                FramePeriod = framePeriod;
                Frames = frames;
                ClipGroupStartTimes = clipGroupStartTimes;
            }
            /// <summary>
            /// Joins all UUIDs into one string, for example ["a1", "b2"] gives "a1b2"; an empty
            /// list yields null.
            /// </summary>
            public string ActionID()
            {
                if (MediaUUIDs.Count > 0)
                    return MediaUUIDs.Aggregate((a,b) => a + b);
                else
                    return null;
            }
        };
        /// <summary>
        /// The only command built with true as its last constructor argument; PrepareNudge turns
        /// the direction string into a ClipMoveInfo, and NudgeClips serves as both the action and
        /// its reverse.
        /// </summary>
        public UndoableDelegateCommand<string, ClipMoveInfo, ClipMoveInfo> NudgeCommand { get; internal set; }
        public RelayCommand NextUnsyncedClipCommand { get; set; }
        public RelayCommand PreviousUnsyncedClipCommand { get; set; }
        public RelayCommand StopExportCommand { get; internal set; }

        /// <summary>
        /// Holds timings exposed with change notification; only ProjectItemModelToMediaReadyTime is
        /// written in this class, when the project first reaches the Ready status.
        /// </summary>
        public class Statistics : ViewModelBase
        {
            private TimeSpan m_InputFileToPDNXMLTime;
            public TimeSpan InputFileToPDNXMLTime
            {
                get { return m_InputFileToPDNXMLTime; }
                set { m_InputFileToPDNXMLTime = value; RaisePropertyChanged("InputFileToPDNXMLTime"); }
            }
            private TimeSpan m_PDNXMLToProjectItemModelTime;
            public TimeSpan PDNXMLToProjectItemModelTime
            {
                get { return m_PDNXMLToProjectItemModelTime; }
                set { m_PDNXMLToProjectItemModelTime = value; RaisePropertyChanged("PDNXMLToProjectItemModelTime"); }
            }
            private TimeSpan m_ProjectItemModelToMediaReadyTime;
            public TimeSpan ProjectItemModelToMediaReadyTime
            {
                get { return m_ProjectItemModelToMediaReadyTime; }
                set { m_ProjectItemModelToMediaReadyTime = value; RaisePropertyChanged("ProjectItemModelToMediaReadyTime"); }
            }
        }
        /// <summary>
        /// Created once in the constructor and never replaced, so bindings to its properties stay
        /// valid.
        /// </summary>
        public Statistics Stats { get; internal set; }

        /// <summary>
        /// Preference keys read with GetValueForKey&lt;BoolAsObject&gt;; a stored true suppresses
        /// the matching help popup, and a missing value counts as false. StartHelpViewModel is
        /// given the key so its checkbox can write it.
        /// </summary>
        public const string kPreferenceHideShortClipsHelp = "Help-ShortClips";
        public const string kPreferenceHideUnsyncedClipsHelp = "Help-UnsyncedClips";

        public delegate void ProjectEventHandler(ProjectItemModel sender);
        public delegate void ExportCompleted(ProjectItemModel project, bool exportSuccess);
        /// <summary>
        /// Raised from the finally block of OnExport, on the export worker thread, with true only
        /// when no error was recorded.
        /// </summary>
        public event ExportCompleted OnExportCompleted;

        public class ExportContext
        {
            public Action PostExportCallback { get; set; }
        }

        /// <summary>
        /// Static, so shared by all instances; NewEmptyProject pre-increments it, giving "Untitled
        /// 1", "Untitled 2" and so on across the process.
        /// </summary>
        private static int untitledCounter = 0;

        /// <summary>
        /// Usage flags and durations filled in as features are used; durations are in seconds and
        /// MediaPrepDuration accumulates across preparation runs rather than being overwritten.
        /// </summary>
        public bool IsNewProject;
        public double MediaPrepDuration;
        public double SyncDuration;
        public double ExportDuration;
        public bool IsDragDropUsed;
        public bool IsAddTakesUsed;
        public bool IsConsolidateTakesUsed;
        public bool IsTwoUpUsed;
        public bool IsSnapSyncUsed;
        public bool IsPairWiseSyncUsed;
        public string DefaultProjectSaveDirectory;
        public bool MixAllAudioTracks;

        /// <summary>
        /// Key object for StopwatchUtil: the stopwatch started in the constructor is stopped, read
        /// into Stats and removed when Source reports Ready, so only the first time to ready is
        /// recorded.
        /// </summary>
        public object ProjectItemModelToMediaReadyToken { get; set; }
        /// <summary>
        /// Set to true while the CurrentMediaBin setter sends its selection message, and reset in a
        /// finally block so an exception cannot leave it set.
        /// </summary>
        public bool IsMediaBinChanging { get; set; }

        public IXRERAViewModelRoot ViewModelRoot { get; internal set; }

        /// <summary>
        /// The order below matters: bins are mirrored before the commands, the timeline is built
        /// from Source before commands are handed to it, and the current bins are set only once
        /// both lists exist, because their setters send messages carrying list indices.
        /// </summary>
        public ProjectItemModel(IXRERAViewModelRoot viewModelRoot, WELSATROProject source)
        {
            // need this to figure out when to ask the user for a name and location when the first folder is dropped onto this project
            IsNewProject = true;

            Stats = new Statistics();

            ViewModelRoot = viewModelRoot;
            // The collection-changed subscription that follows keeps MediaBins and the timeline
            // tracks in step with bins later added, removed or moved in Source.
            Source = source;

            ((INotifyCollectionChanged)Source).CollectionChanged += OnBinCollectionChanged;

            // A fresh object is used as the stopwatch key, so each instance times its own route to
            // the Ready status.
            ProjectItemModelToMediaReadyToken = new object();
            StopwatchUtil.Start(ProjectItemModelToMediaReadyToken);

            // Built directly from source.MediaBins so positions match Source indices from the
            // start.
            MediaBins = new ObservableCollection<BinItemModel>();
            // Handlers are attached before any command exists, so every action recorded by this
            // context raises IsDirty and can trigger an autosave.
            UndoContext = new UndoRedoContext();
            UndoContext.PropertyChanged += OnUndoRedoContextPropertyChanged;
            UndoContext.OnUndoableActionCompleted += OnUndoableActionCompleted;
            foreach (var bin in source.MediaBins)
            {
                MediaBins.Add(new BinItemModel(this, bin));
            }

            ConsolidateTakesCommand = new RelayCommand(ConsolidateTakes, CanConsolidateTakes);
            // Each command takes a delegate that builds the action data (or null), the action, a
            // can-execute check (or null), a delegate whose parameter type matches what the action
            // returns, a description and the shared UndoContext; for example AddMediaBin returns
            // the int? bin index that DeleteMediaBin accepts.
            MoveMediaCommand = new UndoableDelegateCommand<MoveMediaItemsInfo, MoveMediaItemsInfo>(null, MoveMedia, CanMoveMedia, MoveMedia, "Move Media", UndoContext, false);
            AddMediaToProjectCommand = new UndoableDelegateCommand<string, BinItemModel.NewMediaFilesInfo, BinItemModel.NewMediaFilesInfo>(BrowseForVideoAndAudioFiles, AddMediaToProject, CanAddMediaToProject, UndoAddMediaToProject, "Add Media", UndoContext, false);
            AddMediaToBinCommand = new UndoableDelegateCommand<BinItemModel.NewMediaFilesInfo, BinItemModel.NewMediaFilesInfo>(BrowseForMediaForSelectedBin, AddMediaToProject, CanAddMediaToBin, UndoAddMediaToProject, "Add Media", UndoContext, false);
            DeleteMediaFromBinCommand = new UndoableDelegateCommand<List<int>, List<BinItemModel.MediaCreationInfo>>(GetSelectedMediaIndices, DeleteMediaFromBin, CanDeleteMedia, AddMediaToBin, "Delete Media", UndoContext, false);
            RenameProjectCommand = new UndoableDelegateCommand<string, string>(null, RenameProject, null, RenameProject, "Rename Project", UndoContext, false);

            TimelineFitCommand = new UndoableDelegateCommand<bool?, double?>(null, TimelineFit, CanTimelineFit, RestoreTimelineScaling, "Timeline Fit", UndoContext, false);
            TurnOnOneUpModeCommand = new RelayCommand(ExecuteTurnOnOneUpMode, IsInTwoUpMode);
            TurnOnTwoUpModeCommand = new RelayCommand(ExecuteTurnOnTwoUpMode, CanExecuteTwoUpMode);
            RefreshTimelineCommand = new UndoableDelegateCommand<bool?, TimelineState>(null, RefreshTimeline, null, RestoreTimelineState, "Refresh Timeline", UndoContext, false);
            SaveTimelineStateCommand = new UndoableDelegateCommand<bool?, TimelineState>(null, SaveTimelineState, null, RestoreTimelineState, "Save timeline state", UndoContext, false);
            SyncProjectCommand = new UndoableDelegateCommand<bool?, TimelineState>(null, SyncProject, CanSyncProject, RestoreTimelineState, "Sync Project", UndoContext, false);
            SnapSyncPairCommand = new UndoableDelegateCommand<List<string>, TimelineState>(GetSelectedClipsUUIDs, SnapSyncPair, CanSyncPair, RestoreTimelineStateReturningSelectedMedia, "Sync Pair of Clips", UndoContext, false);
            SyncPairCommand = new UndoableDelegateCommand<List<string>, TimelineState>(GetSelectedClipsUUIDs, SyncPair, CanSyncPair, RestoreTimelineStateReturningSelectedMedia, "Sync Pair of Clips", UndoContext, false);
            StopExportCommand = new RelayCommand(StopExport);
            ResetStateAllClipsCommand = new UndoableDelegateCommand<bool?, TimelineState>(null, ResetStateAllClips, CanResetStateAllClips, RestoreTimelineState, "Reset State of All Clips", UndoContext, false);
            ResetStateSelectedClipsCommand = new UndoableDelegateCommand<List<string>, TimelineState>(GetSelectedClipsUUIDs, ResetStateSelectedClips, CanResetStateSelectedClips, RestoreTimelineStateReturningSelectedMedia, "Reset State of Selected Clips", UndoContext, false);
            MarkSelectedClipsSyncedCommand = new UndoableDelegateCommand<List<string>, TimelineState>(GetSelectedClipsUUIDs, MarkSelectedClipsSynced, CanMarkSelectedClipsSynced, RestoreTimelineStateReturningSelectedMedia, "Mark Selected Clips as Synchronized", UndoContext, false);
            MarkSelectedClipsUnsyncedCommand = new UndoableDelegateCommand<List<string>, TimelineState>(GetSelectedClipsUUIDs, MarkSelectedClipsUnsynced, CanMarkSelectedClipsUnsynced, RestoreTimelineStateReturningSelectedMedia, "Mark Selected Clips as Unsynchronized", UndoContext, false);
            // Nudging is passed true here, unlike all other commands.
            NudgeCommand = new UndoableDelegateCommand<string, ClipMoveInfo, ClipMoveInfo>(PrepareNudge, NudgeClips, CanNudgeClips, NudgeClips, "Move Clips", UndoContext, true);

            // Lets a change of IsPE_Express on the root immediately recompute ReadyToSync.
            ViewModelRoot.PropertyChanged += OnViewModelRootPropertyChanged;

            // UpdateTimelineModel refreshes the timeline layout and the unsynced-clip count each
            // time Source raises TimelineUpdateCompleted, which the restore, mark and nudge
            // methods trigger explicitly.
            source.TimelineUpdateCompleted += UpdateTimelineModel;

            Source.PropertyChanged += OnSourceProjectPropertyChanged;

            // Both commands are enabled only while at least one clip group has the unsynced type.
            NextUnsyncedClipCommand = new RelayCommand(NextUnsyncedClip, ProjectContainsUnsyncedClips);
            PreviousUnsyncedClipCommand = new RelayCommand(PreviousUnsyncedClip, ProjectContainsUnsyncedClips);

            // Created after the other commands but before the timeline; MediaTypeStringToBinInfo
            // converts the command parameter into a BinCreationInfo before AddMediaBin runs.
            AddBinCommand = new UndoableDelegateCommand<string, BinCreationInfo, int?>(MediaTypeStringToBinInfo, AddMediaBin, CanAddMediaBin, DeleteMediaBin, "Add Bin", UndoContext, false);
            VerticalAddMediaCommand = new UndoableDelegateCommand<BinItemModel.NewMediaFilesInfo, List<int>>(null, VerticalAddMedia, CanVerticalAddMedia, VerticalDelMedia, "Vertical Add Media", UndoContext, false);
            DeleteBinCommand = new UndoableDelegateCommand<List<int>, List<BinCreationInfo>>(GetMultiSelectedBinIndices, DeleteMultiSelectedMediaBin, CanDeleteMultiSelectedMediaBin, AddMultiSelectMediaBin, "Delete Bin", UndoContext, false);

            // The main module file name is lower-cased before comparing, so the check ignores
            // case; for any other executable name no player is created.
            string exeName = System.IO.Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName.ToLower());
            if (exeName.CompareTo("ixrera.exe") == 0 || exeName.CompareTo("ixrera.vshost.exe") == 0)
                TimelinePlayerViewModel = new GESTimeLinePlayerMKIV.MKIVPlayerViewModel(Source, Path.GetTempPath());
            else
                TimelinePlayerViewModel = null;
            
            // The timeline shares UndoContext, so its own edits and this class's commands form one
            // undo history.
            m_timelineModel = new TimelineViewModel(Source, UndoContext);
            m_timelineModel.PropertyChanged += OnTimelinePropertyChanged;

            // One track per bin and one segment per media item, in Source order, so track
            // positions line up with MediaBins positions, which OnBinCollectionChanged relies on
            // later.
            foreach (var bin in Source.MediaBins)
            {
                var track = new TimelineTrack(bin, m_timelineModel);
                m_timelineModel.Tracks.Add(track);
                foreach (var media in bin.MediaSet)
                    track.Segments.Add(new TimelineSegment(track, media));
            }

            // The timeline receives the same command instances, so sync, mark, reset and nudge
            // actions started from the timeline go through this class's undo steps and can-execute
            // checks.
            m_timelineModel.SyncPairCommand = SyncPairCommand;
            m_timelineModel.SnapSyncPairCommand = SnapSyncPairCommand;
            m_timelineModel.MarkSelectedClipsSyncedCommand = MarkSelectedClipsSyncedCommand;
            m_timelineModel.MarkSelectedClipsUnsyncedCommand = MarkSelectedClipsUnsyncedCommand;
            m_timelineModel.ResetStateSelectedClipsCommand = ResetStateSelectedClipsCommand;
            m_timelineModel.ResetStateAllClipsCommand = ResetStateAllClipsCommand;
            m_timelineModel.NudgeCommand = NudgeCommand;
            // Hands the timeline a direct delegate to NudgeCommand.Execute for nudges it starts
            // itself.
            m_timelineModel.NudgeExecute = NudgeCommand.Execute;

            // Assigned only after MediaBins and the tracks exist, because the setter sends a
            // TrackSelectMessage with the bin's index; an empty project sends no message since the
            // value stays null.
            CurrentMediaBin = (MediaBins.Count > 0 ? MediaBins[0] : null);
            CurrentMediaBin2 = (MediaBins.Count > 0 ? MediaBins[0] : null);

            // Runs once up front so ReadyToSync, progress visibility and text are right for a
            // project that is already preparing or ready when wrapped.
            RefreshOnSourceProjectStatusChange();

            // Registered with Source as token, so only selection messages for this project arrive;
            // the track handler also ignores messages this instance sent itself.
            Messenger.Default.Register<TrackSelectMessage>(this, Source, HandleTrackSelectMessage);
            Messenger.Default.Register<MediaSelectMessage>(this, Source, HandleMediaSelectMessage);
        }

        /// <summary>
        /// Can-execute check for NextUnsyncedClipCommand and PreviousUnsyncedClipCommand; stops at
        /// the first clip group of the unsynced type.
        /// </summary>
        private bool ProjectContainsUnsyncedClips()
        {
            foreach (IPDNClipGroup group in Source.ClipGroups)
                if (WELSATROClipGroupType.kClipGroupTypeUnSynced == group.ClipGroupType)
                    return true;
            return false;
        }

        /// <summary>
        /// Captures what RestoreTimelineState needs: selected clip UUIDs, multi-selected bin
        /// indices, every clip group with its clips' start times, and each bin's drift slope. The
        /// argument is ignored and exists only to fit the command's parameter type.
        /// </summary>
        private TimelineState SaveTimelineState(bool? unused)
        {
            return new TimelineState()
            {
                SelectedMediaUUIDs = GetSelectedClipsUUIDs(),
                SelectedBinIndices = GetMultiSelectedBinIndices(),
                ClipGroupStates = GetCurrentClipGroupStates(),
                DriftSlopes = GetDriftSlopes()
            };
        }

        /// <summary>
        /// Snapshot of one clip group; UUID lets RestoreTimelineState reuse the same group object
        /// when it still exists.
        /// </summary>
        public class ClipGroupState
        {
            public ClipState[] ClipStates { get; set; }
            public CMTime Start { get; set; }
            public WELSATROClipGroupType ClipGroupType { get; set; }
            public string UUID { get; set; }
        }

        /// <summary>
        /// Start is copied from the media's Start, which MarkMediaAs and MarkSelectedClipsSynced
        /// treat as an offset from the owning group's start.
        /// </summary>
        public class ClipState
        {
            public string MediaUUID { get; set; }
            public CMTime Start { get; set; }
        }

        /// <summary>
        /// DriftSlopes pairs a bin index with that bin's slope, null meaning none; bin and
        /// selection indices are only meaningful for the bin layout that existed when the snapshot
        /// was taken.
        /// </summary>
        public class TimelineState
        {
            public List<ClipGroupState> ClipGroupStates { get; set; }
            public List<string> SelectedMediaUUIDs { get; set; }
            public List<int> SelectedBinIndices { get; set; }
            public List<Tuple<int, double?>> DriftSlopes { get; set; }
        }
        
        /// <summary>
        /// Puts the project back into a saved snapshot: removes every clip group, clears all
        /// multi-selection, rebuilds groups and clip starts from the snapshot, reselects bins and
        /// clips, and reapplies drift slopes. The state must come from the current bin layout,
        /// since bin indices and clip UUIDs are looked up directly. Always returns true so it fits
        /// the reverse-action signature of commands whose action returns a TimelineState.
        /// </summary>
        private bool? RestoreTimelineState(TimelineState state)
        {
            // The false update message sent first and the true one sent at the end bracket the
            // rebuild, so listeners can hold off redrawing while groups are torn down and
            // recreated.
            var clearMsg = new TimelineUpdate(this, false);
            Messenger.Default.Send<TimelineUpdate>(clearMsg, Source);

            // first clear out current clip groups and labels
            foreach (var group in Source.ClipGroups)
                Source.RemoveClipGroup(group);
            // Selection is cleared on both clips and bins so only what the snapshot lists ends up
            // selected.
            foreach (var bin in MediaBins)
            {
                foreach (var media in bin.MediaSet)
                    media.IsMultiSelected = false;
                bin.IsMultiSelected = false;
            }

            // then restore clipgroup assignments and clip start times
            foreach (var clipGroupState in state.ClipGroupStates)
            {
                // The group object is reused when a group with the saved UUID still exists;
                // otherwise a new group of the saved type is created, which then gets a new
                // identity.
                var group = Source.GetClipGroupByUUID(clipGroupState.UUID);
                if (group == null)
                {
                    group = new WELSATROClipGroup(Source, clipGroupState.ClipGroupType);
                }
                // The group start is set before clips are reattached, so each clip's saved Start
                // is again an offset from the right group start.
                group.Start = clipGroupState.Start;
                foreach (var clipState in clipGroupState.ClipStates)
                {
                    var media = Source.GetMediaByUUID(clipState.MediaUUID);
                    media.Start = clipState.Start;
                    media.ClipGroup = group;
                }
            }
            // Relies on the snapshot's bin indices still being valid positions in MediaBins.
            foreach (int index in state.SelectedBinIndices)
            {
                MediaBins[index].IsMultiSelected = true;
            }
            foreach (string uuid in state.SelectedMediaUUIDs)
            {
                var m = GetMediaItemModelByUUID(uuid);
                m.IsMultiSelected = true;
            }
            // Tracks whether any slope changed so PrepareProject runs once after all bins are
            // updated rather than once per bin.
            bool driftSlopeChanged = false;
            foreach (var tuple in state.DriftSlopes)
            {
                // A bin whose slope differs from the saved one has its clips restarted from the
                // Start sub-clip step before the slope is written back, so prepared media matches
                // the restored slope; bins with an unchanged slope are left alone.
                if (Source.MediaBins[tuple.Item1].DriftSlope != tuple.Item2)
                {
                    // drift correction is occurring - we need to invalidate media preparation 
                    foreach (var mm in Source.MediaBins[tuple.Item1].MediaSet)
                    {
                        mm.RestartMediaPrepWithSubClipAction(SubClipPreparationAction.Start);
                    }
                    Source.MediaBins[tuple.Item1].DriftSlope = tuple.Item2;
                    driftSlopeChanged = true;
                }
            }
            if (driftSlopeChanged)
                Source.PrepareProject();
            // Fires the project's TimelineUpdateCompleted, which reaches UpdateTimelineModel
            // through the constructor's subscription and re-lays out the timeline.
            Source.RaiseTimelineUpdateCompleted();

            var refreshMsg = new TimelineUpdate(this, true);
            Messenger.Default.Send<TimelineUpdate>(refreshMsg, Source);

            // A Completed sync state is announced after the rebuild so views leave any
            // running-sync display.
            var stateMsg = new SyncStateChanged(TimelineControl.Messages.SyncState.Completed);
            Messenger.Default.Send<SyncStateChanged>(stateMsg, Source);

            return true;
        }

        /// <summary>
        /// Reverse action for commands whose data is the selected clip UUID list: restores the
        /// snapshot and hands back the selection it contained.
        /// </summary>
        private List<string> RestoreTimelineStateReturningSelectedMedia(TimelineState state)
        {
            RestoreTimelineState(state);
            return state.SelectedMediaUUIDs;
        }

        /// <summary>
        /// Linear search through every bin and clip; returns null when no clip matches, including
        /// when uuid is null and no clip has a null UUID.
        /// </summary>
        public MediaItemModel GetMediaItemModelByUUID(string uuid)
        {
            foreach (var binItem in MediaBins)
                foreach (var media in binItem.MediaSet)
                    if (media.Source.UUID == uuid)
                        return media;
            return null;
        }

        /// <summary>
        /// Creates the bin info with the default Auto name prefix and no explicit name.
        /// </summary>
        private BinCreationInfo MediaTypeStringToBinInfo(string typeString)
        {
            return new BinCreationInfo(WELSATROMediaBin.MediaTypeStringToMediaType(typeString));
        }

        /// <summary>
        /// Returns the first bin with that name, or null for a null name or no match; bins are
        /// looked up by name so MoveMediaItemsInfo stays usable after reindexing.
        /// </summary>
        public BinItemModel GetBinItemByName(string name)
        {
            if (name == null)
                return null;
            return MediaBins.Where(b => b.Name == name).FirstOrDefault();
        }

        /// <summary>
        /// Estimates preparation progress as done work over total work, in rough seconds. Each
        /// clip's main budget is 5 + duration/5 for audio extraction, plus duration/100 when
        /// LevelAudio is set; each sub-clip adds 6 plus 10% of its duration when a proxy is needed.
        /// For a 100 s clip with levelling the main budget is 5 + 20 + 1 = 26; a 30 s sub-clip
        /// needing a proxy adds 6 + 3 = 9. Ready or Error clips count fully done.
        /// </summary>
        private void RefreshMediaPreparationProgress()
        {
            // Both totals start at zero; an empty project leaves totalWork at zero, which the
            // final division treats as complete.
            double totalWork = 0;
            double doneWork = 0;

            // factors to adjust the budget to the reality of the media preparation activities
            double subClipBudget = 6.0;         // sec
            // Proxy cost is a fraction of clip duration, so longer sub-clips weigh more in the
            // total.
            double proxyBudget = 0.1;           // ratio of clip duration

            foreach (var bin in Source.MediaBins)
            {
                foreach (var media in bin.MediaSet)
                {
                    // budget for top-level media preparation tasks

                    double mediaDuration = media.ClipDurationSeconds;

                    // Extraction is budgeted at one fifth of the clip's length and levelling at
                    // one hundredth; for a 60 s clip that is 12 s and 0.6 s.
                    double extractAudioDuration = mediaDuration / 5.0;
                    double levelAudioDuration = mediaDuration / 100.0;
                    // The constant 5 covers the steps before extraction, so even a zero-length
                    // clip adds work to the total.
                    double mediumDuration = 5.0 + extractAudioDuration;

                    if (Source.LevelAudio)
                        mediumDuration += levelAudioDuration;

                    // Added to the total for every clip, including errored ones, which are also
                    // counted fully done below.
                    totalWork += mediumDuration;

                    // Finished clips, whether Ready or Error, count their whole main budget as
                    // done, so errors do not stall the bar.
                    if (WELSATROMediaPreparationStatus.Error == media.Status ||
                        WELSATROMediaPreparationStatus.Ready == media.Status)
                    {
                        doneWork += mediumDuration;
                    }
                    else
                    {
                        // Adds the numeric enum value of the next step, so each step further along
                        // gives one more unit of credit; the extraction and levelling shares below
                        // are then added as partial or complete.
                        doneWork += (double)media.NextPrepAction;
                        // When extraction is the current step, only its measured fraction counts
                        // (progress 0.5 on a 20 s budget adds 10); once a later step is next, the
                        // whole extraction share counts.
                        if (MediaPreparationAction.Decimate == media.NextPrepAction)
                            doneWork += media.ExtractAudioProgress * extractAudioDuration;
                        else if (MediaPreparationAction.Decimate < media.NextPrepAction)
                            doneWork += extractAudioDuration;
                        // Levelling is only credited when LevelAudio is on, matching how it was
                        // added to the budget.
                        if (Source.LevelAudio)
                        {
                            if (MediaPreparationAction.Level == media.NextPrepAction)
                                doneWork += media.LevelAudioProgress * levelAudioDuration;
                            else if (MediaPreparationAction.Level < media.NextPrepAction)
                                doneWork += levelAudioDuration;
                        }
                    }

                    // budget for subclip preparation tasks

                    if (WELSATROMediaPreparationStatus.Error != media.Status)
                    {
                        // Sub-clip budgets are skipped for clips in the Error state, so they
                        // neither add work nor block progress.
                        foreach (var track in media.SubTracks)
                        {
                            foreach (var subClip in track.SubClips)
                            {
                                // Sub-clip durations are read from CMTime values and converted to
                                // seconds for the budget.
                                double subClipDuration = CMTimeManaged.CMTime.CMTimeGetSeconds(subClip.Duration);
                                // Sub-clips whose proxy status is NotRequired get no proxy budget,
                                // so only the fixed 6 s share applies.
                                double proxyDuration = ProxyStatus.NotRequired == subClip.ProxyStatus ? 0.0 : subClipDuration * proxyBudget;
                                totalWork += subClipBudget;
                                totalWork += proxyDuration;
                                if (WELSATROMediaPreparationStatus.Error == subClip.Status ||
                                    WELSATROMediaPreparationStatus.Ready == subClip.Status)
                                {
                                    doneWork += subClipBudget + proxyDuration;
                                }
                                else
                                {
                                    doneWork += (double)subClip.NextPrepAction;
                                    if (SubClipPreparationAction.Transcode == subClip.NextPrepAction)
                                        doneWork += subClip.TranscodeProgress * proxyDuration;
                                }
                            }
                        }
                    }
                }
            }
            // Marks that a sync is waiting behind preparation when IsProcessing is set.
            ProgressText = "Preparing media" + (IsProcessing ? " (sync queued)" : "");
            // do not update progress value if there is no change
            // wpf will aggressively redraw progressbar even if value is not changed
            float newProgressValue = (float)Math.Round(totalWork == 0 ? 1 : doneWork / totalWork, 3);
            // Also limits logging to real changes, each logged as a percentage with one decimal.
            if (newProgressValue != this.ProgressValue)
            {
                ProgressValue = newProgressValue;
                PLogUtil.PDatedLog("Media prep progress {0:F1}%", ProgressValue * 100.0);
            }
        }

        /// <summary>
        /// Shown while a sync or export is running or while Source is preparing media;
        /// RefreshProgressVisible derives it, but ConsolidateTakes also sets it directly.
        /// </summary>
        private bool m_ProgressBarVisible;
        public bool ProgressBarVisible
        {
            get
            {
                return m_ProgressBarVisible;
            }
            set
            {
                m_ProgressBarVisible = value;
                RaisePropertyChanged("ProgressBarVisible");
            }
        }

        /// <summary>
        /// Recomputed when IsProcessing changes and on every status change of Source.
        /// </summary>
        private void RefreshProgressVisible()
        {
            ProgressBarVisible = (IsProcessing || Source.Status == WELSATROMediaPreparationStatus.Preparing);
        }

        /// <summary>
        /// Runs on every Status change of Source and once in the constructor. Updates sync
        /// readiness, bar visibility and text, records time to first ready, adds the preparation
        /// run's duration, and, for a project with clips, announces completion and shows warnings.
        /// </summary>
        private void RefreshOnSourceProjectStatusChange()
        {
            RefreshReadyToSync();
            RefreshProgressVisible();
            if (ProgressBarVisible)
                RefreshMediaPreparationProgress();
            // ProgressText stays empty for a ready project with no clip groups, and reads "Media
            // ready" otherwise.
            if (Source.Status == WELSATROMediaPreparationStatus.Ready)
            {
                ProgressText = (Source.ClipGroups.Count != 0 ? "Media ready" : "");
                // The token is removed after the first Ready, so later Ready transitions find no
                // stopwatch and the null check below skips the statistic.
                StopwatchUtil.Stop(ProjectItemModelToMediaReadyToken);
                Stopwatch stopwatch = StopwatchUtil.GetStopwatch(ProjectItemModelToMediaReadyToken);
                if (null != stopwatch)
                {
                    Stats.ProjectItemModelToMediaReadyTime = stopwatch.Elapsed;
                    PrileFen.PLogUtil.PDatedLog("Stats - project item model building to media ready state in {0:0} ms", Stats.ProjectItemModelToMediaReadyTime.TotalMilliseconds);
                }
                StopwatchUtil.Remove(ProjectItemModelToMediaReadyToken);
            }
            else if (Source.Status == WELSATROMediaPreparationStatus.Error)
                ProgressText = "Media error";
            // Both Ready and Error end a preparation run, so either closes the timing and triggers
            // the follow-up checks.
            if (Source.Status == WELSATROMediaPreparationStatus.Ready || Source.Status == WELSATROMediaPreparationStatus.Error)
            {
                // MediaPrepStartTime is cleared after being added, so each run's duration counts
                // once even though this method runs on every status change.
                if (Source.MediaPrepStartTime != null)
                {
                    MediaPrepDuration += (DateTime.Now - Source.MediaPrepStartTime.Value).TotalSeconds;
                    Source.MediaPrepStartTime = null;
                }
                // With no clips there is nothing to report, so no completion message, short-clip
                // check or edition warning is produced.
                if (Source.TotalClips() > 0)
                {
                    var msg = new MediaPrepCompletedMessage(Source.Status);
                    Messenger.Default.Send<MediaPrepCompletedMessage>(msg, Source);
                    CheckForShortClips();
                    WarnIfUsingFullEditionOnlyFeature();
                }
            }
        }

        /// <summary>
        /// Makes the short-clip help appear at most once per project instance, even across several
        /// preparation runs.
        /// </summary>
        private bool m_ShortClipsHelpShown = false;
        /// <summary>
        /// Counts clips shorter than WELSATROConstants.kShortClipDurationSecs that are Ready, and
        /// shows a help popup unless the user has turned it off through
        /// kPreferenceHideShortClipsHelp.
        /// </summary>
        private void CheckForShortClips()
        {
            if (m_ShortClipsHelpShown)
                return;
            // Only Ready clips count, so clips still preparing or in error never trigger the
            // warning.
            int shortClipCount = MediaBins.Sum(bin => bin.MediaSet.Sum(m => (m.Source.ClipDurationSeconds < WELSATROConstants.kShortClipDurationSecs && m.Source.Status == WELSATROMediaPreparationStatus.Ready) ? 1 : 0));
            var hideHelp = ViewModelRoot.Preferences.GetValueForKey<BoolAsObject>(kPreferenceHideShortClipsHelp);
            if (shortClipCount > 0 && (hideHelp == null || !hideHelp.Value))
            {
                // Singular and plural wording: one clip gives "One clip in your project has",
                // three give "3 clips in your project have".
                var shortMsg = shortClipCount == 1 ? "One clip in your project has" : string.Format("{0} clips in your project have", shortClipCount);
                var helpText = shortMsg + string.Format(" a duration of less than {0} seconds, which may cause problems for the sync", WELSATROConstants.kShortClipDurationSecs);
                PLogUtil.PDatedLog("Showing short clips help: " + helpText);

                var helpViewModel = new StartHelpViewModel
                {
                    HelpTitle = "Short Clips Warning",
                    HelpText = helpText,
                    LinkText = "Learn more about potential sync issues",
                    LinkURL = "http://www.galvetia.com/docs/doc-on/pluraleyes/tune_trouble.php",
                    CheckBoxText = "Don't warn me about short clips again",
                    PreferenceKey = kPreferenceHideShortClipsHelp,
                    Preferences = ViewModelRoot.Preferences,
                };
                var msg = new IXRERAViewModel.Messages.StartHelpMessage(helpViewModel);
                Messenger.Default.Send<IXRERAViewModel.Messages.StartHelpMessage>(msg);
                m_ShortClipsHelpShown = true;
            }
        }

        private bool m_UnsyncedClipsHelpShown = false;
        /// <summary>
        /// Shows the unsynced-clip help at most once per instance after a sync, unless disabled
        /// through kPreferenceHideUnsyncedClipsHelp.
        /// </summary>
        private void CheckForUnsyncedClips()
        {
            if (m_UnsyncedClipsHelpShown)
                return;
            // NumberOfUnsyncedClips counts clip groups of the unsynced type, and that group count
            // is what the message reports as clips.
            int unsyncedClipCount = NumberOfUnsyncedClips;
            var hideHelp = ViewModelRoot.Preferences.GetValueForKey<BoolAsObject>(kPreferenceHideUnsyncedClipsHelp);
            if (unsyncedClipCount > 0 && (hideHelp == null || !hideHelp.Value))
            {
                var unsyncedMsg = unsyncedClipCount == 1 ? "One clip" : string.Format("{0} clips", unsyncedClipCount);
                var helpText = string.Format("{0} in your project did not sync", unsyncedMsg);
                PLogUtil.PDatedLog("Showing unsynced clips help: " + helpText);

                var helpViewModel = new StartHelpViewModel
                {
                    HelpTitle = "Unsynced Clips Help",
                    HelpText = helpText,
                    LinkText = "Learn more about troubleshooting the sync",
                    LinkURL = "http://www.galvetia.com/docs/doc-on/pluraleyes/tune_trouble.php",
                    CheckBoxText = "Don't warn me about unsynced clips again",
                    PreferenceKey = kPreferenceHideUnsyncedClipsHelp,
                    Preferences = ViewModelRoot.Preferences,
                };
                var msg = new IXRERAViewModel.Messages.StartHelpMessage(helpViewModel);
                Messenger.Default.Send<IXRERAViewModel.Messages.StartHelpMessage>(msg);
                m_UnsyncedClipsHelpShown = true;
            }
        }

        /// <summary>
        /// True only when IsPE_Express is set and the project either exceeds the media limits or
        /// was imported with the Vegas Pro import type.
        /// </summary>
        private bool IsUsingFullEditionOnlyFeature()
        {
            return ViewModelRoot.IsPE_Express && (IsExceedingMediaLimits() || (int)ProjectImportType.kProjectImportTypeVegasPro == Source.ImportType);
        }

        /// <summary>
        /// The limits are more than 10 clips or more than 1800 seconds of total media; exactly 10
        /// clips and exactly 1800 s still pass. Always false when IsPE_Express is not set.
        /// </summary>
        private bool IsExceedingMediaLimits()
        {
            if (ViewModelRoot.IsPE_Express)
            {
                CMTime totalDuration = Source.TotalMediaDuration();
                // Total duration is converted to seconds before comparing with 1800, which the
                // warning text states as 30 minutes.
                if (Source.TotalClips() > 10 || CMTime.CMTimeGetSeconds(totalDuration) > 1800)
                    return true;
                else
                    return false;
            }
            return false;
        }

        /// <summary>
        /// Shows at most one reminder: the import-type case is checked first, so an imported
        /// project over the limits only gets the import-type text.
        /// </summary>
        private void WarnIfUsingFullEditionOnlyFeature()
        {
            if (!ViewModelRoot.IsPE_Express)
                return;
            // The import type is stored as an int on Source, hence the cast of the enum before
            // comparing.
            if ((int)ProjectImportType.kProjectImportTypeVegasPro == Source.ImportType)
                IXRERAViewModelRoot.RemindIsPE_Express("Vegas Pro is not supported");
            else if (IsExceedingMediaLimits())
                IXRERAViewModelRoot.RemindIsPE_Express("You cannot sync a project with more than 10 clips or with a total media length of more than 30 minutes");
        }

        /// <summary>
        /// Only IsPE_Express matters here, because it changes whether sync is allowed.
        /// </summary>
        private void OnViewModelRootPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals("IsPE_Express"))
            {
                RefreshReadyToSync();
            }
        }

        /// <summary>
        /// Status changes run the full refresh; RefreshProgress only recomputes the percentage, and
        /// only while the bar is shown, to avoid work when nothing is displayed.
        /// </summary>
        private void OnSourceProjectPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals("Status"))
            {
                RefreshOnSourceProjectStatusChange();
            }
            else if (e.PropertyName.Equals("RefreshProgress") && ProgressBarVisible)
                RefreshMediaPreparationProgress();
        }

        /// <summary>
        /// Re-raises DisplayFrameNumber so bindings to this class's forwarding property update when
        /// the timeline changes the value.
        /// </summary>
        private void OnTimelinePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals("DisplayFrameNumber"))
            {
                RaisePropertyChanged("DisplayFrameNumber");
            }
        }

        /// <summary>
        /// The finalizer passes false, so only the disposed flag is set and no managed objects are
        /// touched.
        /// </summary>
        ~ProjectItemModel()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private bool disposed;
        /// <summary>
        /// Disposes the player and bins, detaches every handler attached in the constructor,
        /// disposes Source and three commands, unregisters messages and removes the last autosave.
        /// Any exception is logged and swallowed, and the flag is set either way, so a second call
        /// does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    try
                    {
                        if (null != TimelinePlayerViewModel)
                            TimelinePlayerViewModel.Dispose();
                        // Iterates a copy so the loop does not depend on MediaBins staying
                        // unchanged while its bins are disposed.
                        List<BinItemModel> l = new List<BinItemModel>(MediaBins);
                        foreach (var bin in l)
                        {
                            bin.Dispose();
                        }
                        ViewModelRoot.PropertyChanged -= OnViewModelRootPropertyChanged;
                        // Source is typed as the interface; only a concrete WELSATROProject has
                        // its handlers removed and is disposed here.
                        if (Source is WELSATROProject)
                        {
                            var src = Source as WELSATROProject;
                            src.PropertyChanged -= OnSourceProjectPropertyChanged;
                            src.TimelineUpdateCompleted -= UpdateTimelineModel;
                            src.Dispose();
                        }
                        if (m_timelineModel != null)
                        {
                            m_timelineModel.PropertyChanged -= OnTimelinePropertyChanged;
                        }
                        // Only these three commands are disposed here.
                        AddBinCommand.Dispose();
                        DeleteBinCommand.Dispose();
                        VerticalAddMediaCommand.Dispose();
                        UndoContext.PropertyChanged -= OnUndoRedoContextPropertyChanged;
                        UndoContext.OnUndoableActionCompleted -= OnUndoableActionCompleted;
                        Messenger.Default.Unregister<TrackSelectMessage>(this, Source, HandleTrackSelectMessage);
                        Messenger.Default.Unregister<MediaSelectMessage>(this, Source, HandleMediaSelectMessage);
                        // Removes the autosave stored under the project's current name.
                        ViewModelRoot.DeleteLastAutoSave(this, Name, true);
                        IsMediaBinChanging = true;
                    }
                    catch (Exception e)
                    {
                        PrileFen.PLogUtil.PDatedLog(e.ToString());
                    }
                }
                // Set outside the disposing branch so the finalizer path also marks the object
                // disposed.
                disposed = true;
            }
        }

        /// <summary>
        /// Turns the context's Dirty change into IsDirty, which reads UndoContext.Dirty.
        /// </summary>
        public void OnUndoRedoContextPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName == "Dirty")
            {
                this.RaisePropertyChanged("IsDirty");
            }
        }

        /// <summary>
        /// Primary bin selection. Setting a different bin raises the change and sends a
        /// TrackSelectMessage with the bin's index in MediaBins, or -1 when the value is null or
        /// not in the list.
        /// </summary>
        private BinItemModel currentMediaBin = null;
        public BinItemModel CurrentMediaBin
        {
            get
            {
                return currentMediaBin;
            }
            set
            {
                // Assigning the same bin again does nothing, so no message is repeated.
                if (currentMediaBin != value)
                {
                    try
                    {
                        // Lets observers tell that a bin change is in progress while the selection
                        // message is handled.
                        IsMediaBinChanging = true;

                        currentMediaBin = value;
                        RaisePropertyChanged("CurrentMediaBin");
                        // This instance is passed as the local sender, so HandleTrackSelectMessage
                        // ignores the echo when it comes back.
                        var msg = new TrackSelectMessage(TrackSelectMessage.TrackDisplayID.PrimaryTracks, MediaBins.IndexOf(currentMediaBin), this);
                        Messenger.Default.Send<TrackSelectMessage>(msg, Source);
                    }
                    finally
                    {
                        IsMediaBinChanging = false;
                    }
                }
            }
        }

        /// <summary>
        /// Secondary bin for two-up mode; works like CurrentMediaBin but uses the secondary track
        /// display and does not set IsMediaBinChanging.
        /// </summary>
        private BinItemModel currentMediaBin2 = null;
        public BinItemModel CurrentMediaBin2
        {
            get
            {
                return currentMediaBin2;
            }
            set
            {
                if (currentMediaBin2 != value)
                {
                    currentMediaBin2 = value;
                    RaisePropertyChanged("CurrentMediaBin2");
                    var msg = new TrackSelectMessage(TrackSelectMessage.TrackDisplayID.SecondaryTracks, MediaBins.IndexOf(currentMediaBin2), this);
                    Messenger.Default.Send<TrackSelectMessage>(msg, Source);
                }
            }
        }

        /// <summary>
        /// Creates a project around a new, empty WELSATROProject named "Untitled N", where N
        /// increases with every call in the process.
        /// </summary>
        public static ProjectItemModel NewEmptyProject(IXRERAViewModelRoot viewModelRoot)
        {
            // The nested initializer Source = { Name = ... } sets the Name of the Source created
            // by the constructor rather than replacing it.
            return new ProjectItemModel(viewModelRoot, new WELSATROProject())
            {
                MediaBins = new ObservableCollection<BinItemModel>(),
                Source = { Name = string.Format("Untitled {0}", ++untitledCounter) }
            };
        }

        /// <summary>
        /// Reads and writes the name on Source; RenameProject and SaveAsFile change the project
        /// name through this property.
        /// </summary>
        public string Name
        {
            get
            {
                return Source.Name;
            }
            set
            {
                Source.Name = value;
                RaisePropertyChanged("Name");
            }
        }

        /// <summary>
        /// Inverse view of Source.PreserveClipOrder. With IsPE_Express set, turning it on shows a
        /// reminder and returns without changing anything or raising a change.
        /// </summary>
        public bool AllowSyncChangeClipOrder
        {
            get
            {
                return !Source.PreserveClipOrder;
            }
            set
            {
                var v = !Source.PreserveClipOrder;
                if (v != value)
                {
                    // Only enabling is blocked; disabling is always allowed.
                    if (ViewModelRoot.IsPE_Express && value)
                    {
                        IXRERAViewModelRoot.RemindIsPE_Express("The \"Allow Sync to Change Clip Order\" option cannot be enabled");
                        return;
                    }
                    Source.PreserveClipOrder = !value;
                    RaisePropertyChanged("AllowSyncChangeClipOrder");
                }
            }
        }

        /// <summary>
        /// With IsPE_Express set, enabling drift correction is refused with a reminder; setting the
        /// current value does nothing.
        /// </summary>
        public bool CorrectDrift
        {
            get { return Source.CorrectDrift; }

            set
            {
                if (value != Source.CorrectDrift)
                {
                    if (ViewModelRoot.IsPE_Express && value)
                    {
                        IXRERAViewModelRoot.RemindIsPE_Express("Drift correction cannot be enabled");
                        return;
                    }
                    Source.CorrectDrift = value;
                    RaisePropertyChanged("CorrectDrift");
                }
            }
        }

        /// <summary>
        /// True only for projects with the XML import type or no import; false when Source is null.
        /// </summary>
        public bool EnableCorrectDrift
        {
            get { return (Source != null && ((int)ProjectImportType.kProjectImportTypeXML == Source.ImportType || (int)ProjectImportType.kProjectImportTypeNone == Source.ImportType)); }
        }

        /// <summary>
        /// With IsPE_Express set, the check is reversed: turning levelling off is refused, turning
        /// it on is allowed.
        /// </summary>
        public bool LevelAudio
        {
            get { return Source.LevelAudio; }

            set
            {
                if (value != Source.LevelAudio)
                {
                    if (ViewModelRoot.IsPE_Express && !value)
                    {
                        IXRERAViewModelRoot.RemindIsPE_Express("Audio levelling cannot be disabled");
                        return;
                    }
                    Source.LevelAudio = value;
                    RaisePropertyChanged("LevelAudio");
                }
            }
        }

        /// <summary>
        /// With IsPE_Express set, enabling is refused with a reminder and Source is left unchanged.
        /// </summary>
        public bool TryReallyHard
        {
            get
            {
                return Source.TryReallyHard;
            }
            set
            {
                if (value != Source.TryReallyHard)
                {
                    if (ViewModelRoot.IsPE_Express && value)
                    {
                        IXRERAViewModelRoot.RemindIsPE_Express("The \"Try Really Hard\" option cannot be enabled");
                        return;
                    }
                    Source.TryReallyHard = value;
                    RaisePropertyChanged("TryReallyHard");
                }
            }
        }

        /// <summary>
        /// The getter gives false when Source is null; the setter writes through to Source without
        /// raising a change.
        /// </summary>
        public bool UseGreenDay
        {
            get { return (Source != null && Source.UseGreenDay); }
            set
            {
                Source.UseGreenDay = value;
            }
        }
        
        /// <summary>
        /// Holds a fraction from 0 to 1. Preparation progress, export and take consolidation all
        /// write it, so the last writer wins.
        /// </summary>
        private double m_ProgressValue;
        public double ProgressValue
        {
            get
            {
                return m_ProgressValue;
            }
            set
            {
                m_ProgressValue = value;
                RaisePropertyChanged("ProgressValue");
            }
        }

        /// <summary>
        /// Setting it recomputes ReadyToSync and bar visibility before raising its own change, so
        /// anything reacting to IsProcessing sees those values already updated.
        /// </summary>
        private bool m_IsProcessing = false;
        public bool IsProcessing
        {
            get
            {
                return m_IsProcessing;
            }
            internal set
            {
                m_IsProcessing = value;
                RefreshReadyToSync();
                RefreshProgressVisible();
                RaisePropertyChanged("IsProcessing");
            }
        }

        /// <summary>
        /// Also drives IsProcessing, so starting a sync clears ReadyToSync. It is reset from the
        /// sync worker thread in OnSyncProject.
        /// </summary>
        private bool m_IsSynchronizing = false;
        public bool IsSynchronizing
        {
            get
            {
                return m_IsSynchronizing;
            }
            internal set
            {
                m_IsSynchronizing = value;
                RaisePropertyChanged("IsSynchronizing");
                IsProcessing = value;
            }
        }
        
        private bool m_IsSynchronizingPaused = false;
        public bool IsSynchronizingPaused
        {
            get
            {
                return m_IsSynchronizingPaused;
            }
            set
            {
                m_IsSynchronizingPaused = value;
                RaisePropertyChanged("IsSynchronizingPaused");
            }
        }

        private string m_PauseContinueButtonText = "Pause";
        public string PauseContinueButtonText
        {
            get
            {
                return m_PauseContinueButtonText;
            }
            set
            {
                m_PauseContinueButtonText = value;
                RaisePropertyChanged("PauseContinueButtonText");
            }
        }

        /// <summary>
        /// Derived by RefreshReadyToSync; the public setter only stores and notifies.
        /// </summary>
        private bool m_ReadyToSync;
        public bool ReadyToSync
        {
            get
            {
                return m_ReadyToSync;
            }
            set
            {
                m_ReadyToSync = value;
                RaisePropertyChanged("ReadyToSync");
            }
        }

        private string m_ProgressText;
        public string ProgressText
        {
            get
            {
                return m_ProgressText;
            }
            set
            {
                m_ProgressText = value;
                RaisePropertyChanged("ProgressText");
            }
        }

        /// <summary>
        /// Switching on with bins present picks a pair of bins to show side by side; the
        /// getter-backed row height and the two radio-button properties are re-raised on every real
        /// change.
        /// </summary>
        private bool m_twoUpMode = false;
        public bool TwoUpMode
        {
            get
            {
                return m_twoUpMode;
            }
            set
            {
                if (m_twoUpMode != value)
                {
                    m_twoUpMode = value;
                    TimelineModel.TwoUpMode = value;
                    // CurrentMediaBin must be non-null whenever MediaBins is non-empty, since its
                    // index is read here.
                    if (m_twoUpMode && MediaBins.Count > 0)
                    {
                        // When the primary bin is the last one it moves to the secondary view and
                        // the one before it becomes primary: with 4 bins and primary 3, secondary
                        // becomes 3 and primary 2. Otherwise the next bin is secondary: primary 1
                        // gives secondary 2. With one bin both show bin 0.
                        IsTwoUpUsed = true;
                        // the second track is by definition the one currently on the left - ideally we stick to the current default if no secondary track is to us
                        if (CurrentMediaBin.Source.Index == MediaBins.Count - 1)
                        {
                            //    current track is to display - new default
                            CurrentMediaBin2 = CurrentMediaBin;
                            //    default is the one on the left
                            CurrentMediaBin = MediaBins[Math.Max(0, MediaBins.Count - 2)];
                        }
                        else
                        {
                            // default is keep as is
                            CurrentMediaBin2 = MediaBins[CurrentMediaBin.Source.Index + 1];
                        }
                    }
                    // OneUpPressed and TwoUpPressed are read-only in effect, so these
                    // notifications are what keeps the radio buttons matching the mode.
                    RaisePropertyChanged("TwoUpMode");
                    RaisePropertyChanged("TwoUpModeRowHeight");
                    RaisePropertyChanged("OneUpPressed");
                    RaisePropertyChanged("TwoUpPressed");
                }
            }
        }
        /// <summary>
        /// The second row takes a star share of space in two-up mode and collapses to zero pixels
        /// otherwise.
        /// </summary>
        public GridLength TwoUpModeRowHeight
        {
            get
            {
                if (TwoUpMode)
                    return new GridLength(1, GridUnitType.Star);
                else
                    return new GridLength(0, GridUnitType.Pixel);
            }
        }

        /// <summary>
        /// Two-up needs at least one bin and is only offered while in one-up mode.
        /// </summary>
        private bool CanExecuteTwoUpMode()
        {
            return (MediaBins.Count > 0 && IsInOneUpMode());
        }

        private bool IsInOneUpMode()
        {
            return !TwoUpMode;
        }
        private bool IsInTwoUpMode()
        {
            return TwoUpMode;
        }

        // flip one-up/two-up radiobuttons when corresponding command is executed
        private void ExecuteTurnOnOneUpMode()
        {
            // The log line is written only on a real switch, but the message below is sent even
            // when the mode was already one-up.
            if (TwoUpMode)
            {
                PrileFen.PLogUtil.PDatedLog("Switching to one-up mode");
            }
            TwoUpMode = false;
            // The message carries the new mode, after the setter has already adjusted the current
            // bins.
            Messenger.Default.Send<TwoUpModeChangingMessage>(new TwoUpModeChangingMessage(TwoUpMode), Source);
        }
        private void ExecuteTurnOnTwoUpMode()
        {
            if(!TwoUpMode)
            {
                PrileFen.PLogUtil.PDatedLog("Switching to two-up mode");
            }
            TwoUpMode = true;
            Messenger.Default.Send<TwoUpModeChangingMessage>(new TwoUpModeChangingMessage(TwoUpMode), Source);
        }
        /// <summary>
        /// The empty setter lets a two-way binding write without effect; the commands change the
        /// mode and notify this property.
        /// </summary>
        public bool OneUpPressed
        {
            get
            {
                return !TwoUpMode;
            }
            set
            {
                // don't do anything
            }
        }
        public bool TwoUpPressed
        {
            get
            {
                return TwoUpMode;
            }
            set
            {
                // don't do anything
            }
        }

        public bool SyncInProgress
        { get; internal set; }

        /// <summary>
        /// Stored and notified only; this class does not read it.
        /// </summary>
        private bool m_HideMediaErrorMessages;
        public bool HideMediaErrorMessages
        {
            get
            {
                return m_HideMediaErrorMessages;
            }
            set
            {
                m_HideMediaErrorMessages = value;
                RaisePropertyChanged("HideMediaErrorMessages");
            }
        }

        /// <summary>
        /// Forwards to the timeline model and gives false or ignores writes while it is null.
        /// </summary>
        public bool DisplayFrameNumber
        {
            get
            {
                if (null != m_timelineModel)
                {
                    return m_timelineModel.DisplayFrameNumber;
                }
                return false;
            }
            set
            {
                if (null != m_timelineModel)
                {
                    m_timelineModel.DisplayFrameNumber = value;
                }
            }
        }

        /// <summary>
        /// Sync is possible only when no sync or export runs, at least two bins hold media and
        /// Source is not in Error. With IsPE_Express set, preparation must also be finished and no
        /// full-edition-only feature used. Example: two non-empty bins while preparing give true
        /// normally but false with IsPE_Express until Ready.
        /// </summary>
        public void RefreshReadyToSync()
        {
            if (IsProcessing)
            {
                ReadyToSync = false;
            }
            else
            {
                // Counts bins holding media; empty bins do not count towards the two required.
                int count = 0;
                foreach (var bin in MediaBins)
                    if (bin.MediaSet.Count > 0)
                        count++;
                // Without IsPE_Express, sync may be requested while preparation still runs;
                // OnSyncProject then waits for Ready.
                bool isAvailable = true;
                if (ViewModelRoot.IsPE_Express)
                {
                    isAvailable = ((Source.Status == WELSATROMediaPreparationStatus.Error ||
                                    Source.Status == WELSATROMediaPreparationStatus.Ready) &&
                                   !IsUsingFullEditionOnlyFeature());
                }
                // The Error check here overrides isAvailable, so a project in Error is never ready
                // even though the express branch accepts it.
                ReadyToSync = (count > 1 && Source.Status != WELSATROMediaPreparationStatus.Error ? isAvailable : false);
            }
        }


        /// <summary>
        /// Setting it also sets IsProcessing, which recomputes ReadyToSync and bar visibility.
        /// </summary>
        private bool m_IsExporting;
        public bool IsExporting
        {
            get
            {
                return m_IsExporting;
            }
            internal set
            {
                m_IsExporting = value;
                IsProcessing = value;
                RaisePropertyChanged("IsExporting");
            }
        }
        /// <summary>
        /// Written when an export starts and read in OnExport to compute ExportDuration.
        /// </summary>
        public DateTime ExportStartTime { get; set; }
        public DateTime SyncStartTime { get; set; }
        private string m_PauseContinueExportButtonText = "Pause";
        public string PauseContinueExportButtonText
        {
            get
            {
                return m_PauseContinueExportButtonText;
            }
            set
            {
                m_PauseContinueExportButtonText = value;
                RaisePropertyChanged("PauseContinueExportButtonText");
            }
        }

        /// <summary>
        /// Asks the shared export instance to stop and clears IsExporting on the UI thread.
        /// OnExport calls it in its finally block, so every export ends through this path.
        /// </summary>
        public void StopExport()
        {
            PE3Export.WELSATROExport.GetInstance().Stop();
            // CheckBeginInvokeOnUI runs the assignment on the UI thread, so bound properties
            // change there even when called from the export worker.
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                IsExporting = false;
            });
        }


        /// <summary>
        /// Export needs at least one bin, no export already running and no full-edition-only
        /// feature in use.
        /// </summary>
        public bool CanExportProject()
        {
            return MediaBins.Count > 0 && !IsExporting && !IsUsingFullEditionOnlyFeature();
        }

        /// <summary>
        /// Picks the export root folder and starts the export on a background worker. Order of
        /// choice: the folder of the imported file when it exists, then the folder of the saved
        /// project, else a folder the user picks, starting from the last folder remembered for this
        /// export type.
        /// </summary>
        public void Export(Action postExportCallback)
        {
            if (Source.ExportSettings.XMLPremiere)
            {
                foreach (var bin in Source.MediaBins)
                {
                    if (bin.NumberOfAudioChannels == 6)
                    {
                        break;
                    }
                }
            }

            // The environment's default root is used only when none of the branches below replaces
            // it.
            string exportRootFolder = IXRERAEnvironments.ExportRootFolder;
            // An imported project with a path whose folder exists exports next to the imported
            // file.
            if (Source.ImportType != (int)ProjectImportType.kProjectImportTypeNone
                && !string.IsNullOrEmpty(Source.ImportPath) && Directory.Exists(Path.GetDirectoryName(Source.ImportPath)))
                exportRootFolder = Path.GetDirectoryName(Source.ImportPath);
            else if (!IsInMemoryProject)
                exportRootFolder = Path.GetDirectoryName(SavedPath);
            else
            {
                // The remembered folder is stored per export type, so each type opens the picker
                // where it was last used.
                string exportDirectoryKey = GenerateDefaultExportDirectorySettingKey(Source.ExportSettings);
                string selectedDirectory = PrileFen.UserSettingsUtil.GetUserSetting(WELSATROExportSettings.ExportSectionName, exportDirectoryKey);
                ExportContext context = new ExportContext()
                {
                    PostExportCallback = postExportCallback,
                };
                BrowseDirectoryMessage msg = new BrowseDirectoryMessage("Select Export Directory", selectedDirectory);
                // Messenger.Send runs the registered handler before returning, so the dialog's
                // answer is read from msg right after the call.
                Messenger.Default.Send<BrowseDirectoryMessage>(msg, "browseDirectory");
                exportRootFolder = msg.SelectedDirectory;
                // An empty or null answer means the dialog was cancelled; the export is not
                // started and the user is told.
                if (String.IsNullOrEmpty(exportRootFolder))
                {
                    // canceled
                    ProgressText = "Export cancelled";
                    return;
                }
                else if (!String.IsNullOrEmpty(exportRootFolder) && true == System.IO.Directory.Exists(exportRootFolder))
                {
                    PrileFen.UserSettingsUtil.SetUserSetting(WELSATROExportSettings.ExportSectionName, exportDirectoryKey, msg.SelectedDirectory);
                }
            }


            // Export runs on a worker so the UI stays responsive; OnExport receives the root
            // folder and callback packed in a tuple.
            PrileFen.WELSATROBackgroundWorker worker = new PrileFen.WELSATROBackgroundWorker();
            worker.DoWork += OnExport;

            worker.RunWorkerAsync(new Tuple<string, Action>(exportRootFolder, postExportCallback));
        }

        /// <summary>
        /// Runs on the worker thread. Checks the destination, creates the export folder on Source
        /// and hands Source to the shared exporter. Success or failure is reported through
        /// ProgressText and OnExportCompleted, and the finally block always ends the export through
        /// StopExport.
        /// </summary>
        public void OnExport(object obj, DoWorkEventArgs args)
        {
            var exportArguments = (Tuple<string, Action>)args.Argument;
            string destination = exportArguments.Item1;
            // Set at the start of the work so IsProcessing, and through it ReadyToSync, change for
            // the duration of the export.
            IsExporting = true;
            ProgressValue = 0.0;
            ProgressText = string.Format("Exporting");
            ExportStartTime = DateTime.Now;
            var callback = exportArguments.Item2;
            bool hasError = false;
            try
            {
                try
                {
                    // A missing destination is reported as an error; the return still runs the
                    // finally block below, so the completion event fires with false.
                    if (!Directory.Exists(destination))
                    {
                        var msg = string.Format("Export directory '{0}' does not exist.", destination);
                        ProgressText = msg;
                        PLogUtil.PLog(msg);
                        hasError = true;
                        return;
                    }

                    // The export folder is generated inside the chosen root and stored on Source
                    // before the exporter reads Source.
                    Source.ExportFolderPath = IXRERAEnvironments.GenerateExportFolder(destination, this);
                    WELSATROExport.GetInstance().export(Source, callback, StatusMonitor);
                }
                catch (Exception e)
                {
                    PLogUtil.PLogException(e);
                    // Keeps the more specific message already shown when an error was recorded
                    // earlier; otherwise shows a generic failure text.
                    if (!hasError)
                        ProgressText = "Export failed";
                    hasError = true;
                }
            }
            finally
            {
                // StopExport also clears IsExporting, so the UI leaves the exporting state even
                // after a failure.
                StopExport();
                // ExportDuration is only computed when something is subscribed to
                // OnExportCompleted.
                if (OnExportCompleted != null)
                {
                    ExportDuration = (DateTime.Now - ExportStartTime).TotalSeconds;
                    OnExportCompleted(this, !hasError);
                }
            }        
        }

        /// <summary>
        /// Builds the user-setting key for the last export folder, choosing the first matching
        /// export type in a fixed order: AAF, Premiere, Vegas, then media copies. AAF export gives
        /// "DefaultExportDirectoryExportTypeAAF"; with no type flag set the suffix is empty.
        /// </summary>
        private static string GenerateDefaultExportDirectorySettingKey(IPDNExportSettings exportSettings)
        {
            string exportTypeSuffix = string.Empty;

            if (exportSettings.AAFMediaComposer)
                exportTypeSuffix = "AAF";
            else if (exportSettings.XMLPremiere)
                exportTypeSuffix = "Premiere";
            else if (exportSettings.Vegas)
                exportTypeSuffix = "Vegas";
            else if (exportSettings.MediaFiles_CopyOfVideoFiles || exportSettings.MediaFiles_CopyOfAudioFiles)
                exportTypeSuffix = "MediaExport";

            return string.Format("DefaultExportDirectoryExportType{0}", exportTypeSuffix);
        }

        /// <summary>
        /// Mirrors changes of Source's bin collection into MediaBins and the timeline tracks so
        /// both stay index-aligned with Source. Add and Remove handle any number of items; Move
        /// handles the single item at the reported indices.
        /// </summary>
        private void OnBinCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                // Each new bin is inserted at its own Index, so MediaBins and the tracks match
                // Source's order even when bins are added in the middle.
                for (int index = 0; index < e.NewItems.Count; index++)
                {
                    var bin = (WELSATROModel.Interfaces.IPDNMediaBin)e.NewItems[index];
                    var newItem = new BinItemModel(this, bin);
                    // The view model and track are created from the bin as it is at this moment,
                    // with a segment for every media item it already holds.
                    MediaBins.Insert(bin.Index, newItem);
                    var track = new TimelineTrack(bin, TimelineModel);
                    TimelineModel.Tracks.Insert(bin.Index, track);
                    foreach (var media in bin.MediaSet)
                        track.Segments.Add(new TimelineSegment(track, media));
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                // Removals take the bin view model at OldStartingIndex on every pass; after each
                // RemoveAt the next removed item has shifted into that position, so a block of
                // consecutive removals is handled.
                for (int index = 0; index < e.OldItems.Count; index++)
                {
                    var oldBin = (WELSATROModel.Interfaces.IPDNMediaBin)e.OldItems[index];
                    // The removed bin view model is disposed after leaving the list, so nothing
                    // bound to MediaBins still sees a disposed object.
                    int i = e.OldStartingIndex;
                    var specificBin = MediaBins[i];
                    MediaBins.RemoveAt(i);
                    specificBin.Dispose();
                    // Tracks are matched by their associated bin rather than by position.
                    var track = TimelineModel.Tracks.Where(t => t.associatedBin == oldBin).FirstOrDefault();
                    TimelineModel.Tracks.Remove(track);
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Move)
            {
                // Both lists move the same item from the old to the new index, keeping their
                // orders identical.
                var specificBin = MediaBins[e.OldStartingIndex];
                MediaBins.RemoveAt(e.OldStartingIndex);
                MediaBins.Insert(e.NewStartingIndex, specificBin);
                var track = TimelineModel.Tracks[e.OldStartingIndex];
                TimelineModel.Tracks.RemoveAt(e.OldStartingIndex);
                TimelineModel.Tracks.Insert(e.NewStartingIndex, track);
            }
        }

        /// <summary>
        /// Applies track selections sent by other senders for this project, ignoring echoes of this
        /// instance's own messages and indices outside MediaBins; the assignment then goes through
        /// the setters, which announce the change again.
        /// </summary>
        private void HandleTrackSelectMessage(TrackSelectMessage msg)
        {
            // Without this check, the setter's own message would come back here and be handled a
            // second time.
            if (msg.LocalSender == this)
                return;

            PrileFen.PLogUtil.PDatedLogMs("Begin handling track select message\n");
            int trackSelected = msg.TrackSelected;
            if (MediaBins == null)
                return;
            // Out-of-range indices, such as the -1 sent for an unlisted bin, are ignored.
            if (0 > trackSelected || trackSelected >= MediaBins.Count)
                return;
            PrileFen.PLogUtil.PDatedLogMs("Checked if bin is valid\n");
            switch (msg.Display)
            {
                case TrackSelectMessage.TrackDisplayID.PrimaryTracks:
                    CurrentMediaBin = MediaBins[trackSelected];
                    break;
                case TrackSelectMessage.TrackDisplayID.SecondaryTracks:
                    CurrentMediaBin2 = MediaBins[trackSelected];
                    break;
            }
            PrileFen.PLogUtil.PDatedLogMs("End handling track select message\n");
        }

        private string m_LastMediaItemSelectedUUID;
        /// <summary>
        /// Updates clip multi-selection for a select, delete or range-add message. A range is only
        /// used when the previous single selection exists and is in the same bin. Example: last
        /// selected clip at index 2, range-add to index 5 in that bin selects indices 2 to 5 there
        /// and leaves other clips unchanged.
        /// </summary>
        private void HandleMediaSelectMessage(MediaSelectMessage msg)
        {
            var mediaItem = GetMediaItemModelByUUID(msg.UUID);
            // The previous clip is looked up first; for a null or unknown UUID the lookup returns
            // null and no range is formed.
            var oldMediaItem = GetMediaItemModelByUUID(m_LastMediaItemSelectedUUID);

            if (mediaItem == null)
                return;

            var parentBin = mediaItem.ParentBin;
            int minSelectionIndex = mediaItem.Source.Index;
            int maxSelectionIndex = minSelectionIndex;

            // The range is taken from the Source indices of both clips, whatever the order in
            // which they were clicked.
            if (MediaSelectMessage.ActionType.kMediaAddRangeToSelection == msg.Action && oldMediaItem != null && parentBin == oldMediaItem.ParentBin)
            {
                minSelectionIndex = Math.Min(oldMediaItem.Source.Index, minSelectionIndex);
                maxSelectionIndex = Math.Max(oldMediaItem.Source.Index, maxSelectionIndex);
            }

            // Walks every clip of every bin so a plain select can clear selection everywhere in
            // one pass.
            foreach (BinItemModel bin in MediaBins)
            {
                foreach (MediaItemModel medium in bin.MediaSet)
                {
                    if (medium == mediaItem)
                    {
                        // A delete action only deselects the target clip and leaves all other
                        // selections unchanged.
                        if (MediaSelectMessage.ActionType.Delete == msg.Action)
                            medium.IsMultiSelected = false;
                        else
                        {
                            // The anchor for later range selections is only updated when the
                            // selection is a single clip, so repeated range-adds extend from the
                            // same clip.
                            medium.IsMultiSelected = true;
                            // only remember selection if selection isn't a range
                            if (minSelectionIndex == maxSelectionIndex)
                                m_LastMediaItemSelectedUUID = medium.Source.UUID;
                        }
                    }
                    else if (MediaSelectMessage.ActionType.kMediaSelect == msg.Action)
                        medium.IsMultiSelected = false;
                    else if (MediaSelectMessage.ActionType.kMediaAddRangeToSelection == msg.Action)
                    {
                        // Clips are added to a range only inside the same bin as the target, using
                        // their position within that bin.
                        int binIndex = medium.Source.Index;
                        if (medium.ParentBin == parentBin && minSelectionIndex <= binIndex && binIndex <= maxSelectionIndex)
                            medium.IsMultiSelected = true;
                    }
                }
            }
        }

        /// <summary>
        /// A project counts as in memory until SaveAsFile stores a path.
        /// </summary>
        public bool IsInMemoryProject
        {
            get
            {
                return string.IsNullOrEmpty(SavedPath);
            }
        }

        /// <summary>
        /// Reads the undo context directly; OnUndoRedoContextPropertyChanged is what raises the
        /// change.
        /// </summary>
        public bool IsDirty
        {
            get
            {
                return UndoContext.Dirty;
            }
        }

        /// <summary>
        /// Set only after a successful save in SaveAsFile, and then used as the default export
        /// folder location.
        /// </summary>
        public string SavedPath
        { get; internal set; }


        /// <summary>
        /// Built once in the constructor and never replaced; exposed read-only through
        /// TimelineModel.
        /// </summary>
        private TimelineViewModel m_timelineModel;
        public TimelineViewModel TimelineModel
        {
            get
            {
                return m_timelineModel;
            }
        }

        /// <summary>
        /// Handler for Source.TimelineUpdateCompleted; refreshes the layout and tells the view the
        /// unsynced-group count may have changed.
        /// </summary>
        private void UpdateTimelineModel(IPDNProject project)
        {
            if (m_timelineModel != null)
                m_timelineModel.RefreshLayout();
            RaisePropertyChanged("NumberOfUnsyncedClips");
        }

        /// <summary>
        /// Sends a timeline action for this project only; the timeline moves to the previous or
        /// next edge of an unsynced clip.
        /// </summary>
        private void PreviousUnsyncedClip()
        {
            var msg = new TimelineActionMessage(Actions.PreviousUnsyncedClipEdge);
            Messenger.Default.Send<TimelineActionMessage>(msg, Source);
        }

        private void NextUnsyncedClip()
        {
            var msg = new TimelineActionMessage(Actions.NextUnsyncedClipEdge);
            Messenger.Default.Send<TimelineActionMessage>(msg, Source);
        }

        /// <summary>
        /// The type string is ignored; bins can be added only in one-up mode and only to projects
        /// that are not imported.
        /// </summary>
        private bool CanAddMediaBin(string mediaType)
        {
            return (!IsImported && !TwoUpMode);
        }

        /// <summary>
        /// Creates a bin of the given type in Source and selects it. The code relies on the new bin
        /// already being in Source.MediaBins, with OnBinCollectionChanged having inserted its view
        /// model at the same index, when MediaBins[idx] is read. Returns that index, or null for a
        /// missing media type.
        /// </summary>
        public int? AddMediaBin(BinCreationInfo binInfo)
        {
            // A BinCreationInfo without a media type yields null, so the reverse action receives
            // no index.
            if (!binInfo.MediaType.HasValue)
                return null;

            var newBin = new WELSATROMediaBin(Source, binInfo.MediaType.Value, binInfo.PrefixType, binInfo.Name);
            int idx = Source.MediaBins.IndexOf(newBin);
            CurrentMediaBin = MediaBins[idx];
            // Sortability depends on the current bin, which has just changed.
            RaisePropertyChanged("IsMediaSortable");
            return idx;
        }

        private bool CanDeleteMediaBin()
        {
            return (!IsImported && !TwoUpMode && null != CurrentMediaBin);
        }

        /// <summary>
        /// Deletes one bin. A non-empty bin needs confirmation; once confirmed the undo history is
        /// cleared and null is returned, so nothing can be undone. An empty bin returns its
        /// creation info so the reverse action can recreate it. Returns null for a null index or a
        /// cancelled dialog.
        /// </summary>
        public BinCreationInfo DeleteMediaBin(int? binIndex)
        {
            if (!binIndex.HasValue)
                return null;

            var binItem = MediaBins[binIndex.Value];

            // Only a confirmed deletion of a non-empty bin makes this true.
            bool canUndo = false;
            // Messenger.Send shows the dialog and runs the callback before returning, so
            // msgBoxResult holds the answer right after the call; it starts at Cancel, so an
            // unhandled message counts as cancelled.
            if (binItem.MediaSet.Count > 0)
            {
                var msgBoxResult = MessageBoxResult.Cancel;
                var msg = new DialogMessage(string.Format("This operation cannot be undone.\n\nAre you sure you want to delete the bin {0}?", binItem.Name), _msgBoxResult => msgBoxResult = _msgBoxResult)
                {
                    Button = MessageBoxButton.OKCancel,
                    Caption = "PluralEyes 3.5",
                    Icon = MessageBoxImage.Exclamation
                };
                Messenger.Default.Send<DialogMessage>(msg, "ixreraMessageBox");
                if (msgBoxResult == MessageBoxResult.Cancel)
                    return null;
                else
                    canUndo = true;
            }

            // Selection moves to the bin on the right if there is one, else to the bin on the
            // left: deleting bin 3 of 4 selects bin 2. Deleting the only bin leaves the selection
            // unchanged.
            if (binIndex.Value + 1 < MediaBins.Count)
                CurrentMediaBin = MediaBins[binIndex.Value + 1];
            else if (binIndex > 0)
                CurrentMediaBin = MediaBins[binIndex.Value - 1];

            // Collects every position in the bin so all its clips are removed through the bin's
            // own delete command before the bin goes.
            var mediaIndices = new List<int>();
            for (int idx = 0; idx < binItem.MediaSet.Count; ++idx)
                mediaIndices.Add(idx);
            // An empty bin has no media step to record, so a timeline snapshot is saved instead to
            // give the deletion a matching undo point.
            if (mediaIndices.Count > 0)
                binItem.DeleteMediaCommand.ExecuteWithActionData(mediaIndices);
            else
                SaveTimelineStateCommand.Execute();

            // The creation info is taken before Dispose, while the bin's type and name are still
            // readable.
            var creationInfo = new BinCreationInfo(binItem.Source.MediaType, WELSATROMediaBin.BinNamePrefixType.Auto, binItem.Source.Name);
            // Disposing the bin's source is what takes it out of the project; the view model and
            // track are then removed by OnBinCollectionChanged.
            binItem.Source.Dispose();

            Source.RefreshTimelineLayout();

            // After a confirmed delete the whole undo history is cleared, since earlier steps may
            // refer to the removed bin and media.
            if (canUndo)
            {
                UndoContext.ResetContext();
                return null;
            }

            return creationInfo;
        }
        /// <summary>
        /// Recreates each bin in list order and returns the new indices, which
        /// DeleteMultiSelectedMediaBin accepts for the next reversal. Every info must have a media
        /// type, since the result of AddMediaBin is read with Value.
        /// </summary>
        public List<int> AddMultiSelectMediaBin(List<BinCreationInfo> binInfo)
        {
            List<int> binIndices = new List<int>();
            foreach(BinCreationInfo b in binInfo)
            {
                    int index = AddMediaBin(b).Value;
                    binIndices.Add(index);
            }
            return binIndices;
        }
     
        /// <summary>
        /// Needs at least one multi-selected bin, a project that is not imported, and one-up mode.
        /// </summary>
        private bool CanDeleteMultiSelectedMediaBin()
        {
            return !IsImported && !TwoUpMode && GetMultiSelectedBinIndices().Count != 0;
        }

        /// <summary>
        /// Returns Source indices in MediaBins order, which is ascending because the two orders
        /// match.
        /// </summary>
        public List<int> GetMultiSelectedBinIndices()
        {
            List<int> indices = new List<int>();
            foreach (var bin in MediaBins)
            {
                if (bin.IsMultiSelected)
                    indices.Add(bin.Source.Index);
            }
            return indices;
        }

        /// <summary>
        /// Deletes several bins at once. One confirmation dialog is shown if any selected bin holds
        /// media; confirming clears the undo history and returns null. Otherwise returns the bins'
        /// creation infos for AddMultiSelectMediaBin.
        /// </summary>
        public List<BinCreationInfo> DeleteMultiSelectedMediaBin(List<int> binIndices)
        {
            List<BinCreationInfo> binInfoList = new List<BinCreationInfo>();
            // An empty index list does nothing and returns null.
            if (binIndices.Count == 0)
                return null;
            bool canUndo = false;
            // Only the first non-empty bin triggers the dialog, because the loop stops after it,
            // so the user answers once for the whole selection.
            foreach (var binIndex in binIndices)
            {
                BinItemModel bin = MediaBins[binIndex];
                if (bin.MediaSet.Count > 0)
                {
                    var msgBoxResult = MessageBoxResult.Cancel;
                    var msg = new DialogMessage(string.Format("This operation cannot be undone.\n\nAre you sure you want to delete the selected bins?"), _msgBoxResult => msgBoxResult = _msgBoxResult)
                    {
                        Button = MessageBoxButton.OKCancel,
                        Caption = "PluralEyes 3.5",
                        Icon = MessageBoxImage.Exclamation
                    };
                    Messenger.Default.Send<DialogMessage>(msg, "ixreraMessageBox");
                    if (msgBoxResult == MessageBoxResult.Cancel)
                        return null;
                    else
                        canUndo = true;
                    break;
                }
            }

            // Bin view models are collected by index before any deletion, because deleting shifts
            // the positions of later bins.
            List<BinItemModel> binItems = new List<BinItemModel>();
            int nextIndex = 0;
            foreach (var binIndex in binIndices)
            {
                BinItemModel binItem = MediaBins[binIndex];
                // Each selected bin proposes an unselected neighbour, right first then left, and
                // the last proposal wins; nextIndex stays 0 when none is found. Example: deleting
                // bins 1 and 2 of 4 proposes 0 for bin 1 and 3 for bin 2, so bin 3 is selected
                // before the deletions.
                if (binIndex + 1 < MediaBins.Count && !binIndices.Contains(binIndex + 1))
                    nextIndex = binIndex + 1;
                else if (binIndex - 1 >= 0 && !binIndices.Contains(binIndex - 1))
                    nextIndex = binIndex - 1;
                binItems.Add(binItem);
            }
            CurrentMediaBin = MediaBins[nextIndex];

            // Each bin first has its clips deleted through its own command, then its source
            // disposed, which removes it from the project.
            foreach (BinItemModel binItem in binItems)
            {
                // Creation infos are only kept when the deletion stays undoable.
                if (!canUndo)
                    binInfoList.Add(new BinCreationInfo(binItem.Source.MediaType, WELSATROMediaBin.BinNamePrefixType.Auto, binItem.Source.Name));
                if (binItem.MediaSet.Count > 0)
                {
                    var mediaIndices = new List<int>();
                    for (int idx = 0; idx < binItem.MediaSet.Count; ++idx)
                        mediaIndices.Add(idx);
                    if (mediaIndices.Count > 0)
                        binItem.DeleteMediaCommand.ExecuteWithActionData(mediaIndices);
                }
                binItem.Source.Dispose();
            }
            Source.RefreshTimelineLayout();

            // A confirmed deletion clears the undo history and leaves nothing to recreate.
            if (canUndo)
            {
                UndoContext.ResetContext();
                return null;
            }
            else
                return binInfoList;
        }

        /// <summary>
        /// Shows a file and folder picker limited to the current bin's media type and returns the
        /// picked paths targeted at that bin, appended at the end with insertion index -1. Returns
        /// null when there is no current bin or nothing was picked.
        /// </summary>
        private BinItemModel.NewMediaFilesInfo BrowseForMediaForSelectedBin()
        {
            if (CurrentMediaBin != null)
            {
                List<string> selectedPaths = null;
                var supportedExtensions = WELSATROMediaBin.SupportedFileExtensions(CurrentMediaBin.Source.MediaType);
                // The first callback stores the picked paths synchronously during Send; the second
                // lets the picker test candidate paths with WillReceiveDroppedFiles against the
                // current bin.
                Messenger.Default.Send<BrowseFilesFoldersMessage>(new BrowseFilesFoldersMessage("Select Media Files and/or Folders to Add to the Bin", null, supportedExtensions, null,
                    (filenames, context) => selectedPaths = filenames,
                    (pathnames) => WillReceiveDroppedFiles(new BinItemModel.NewMediaFilesInfo(CurrentMediaBin.Source.Index, -1, pathnames, false))));
                // A cancelled or empty selection returns null as the action data.
                if (null != selectedPaths && selectedPaths.Count > 0)
                {
                    return new BinItemModel.NewMediaFilesInfo(CurrentMediaBin.Source.Index, -1, selectedPaths, false);
                }
                return null;
            }
            else
                return null;
        }

        /// <summary>
        /// Adding to a bin needs a current bin, a project that is not imported, and one-up mode.
        /// </summary>
        public bool CanAddMediaToBin()
        {
            return CurrentMediaBin != null && !IsImported && !TwoUpMode;
        }

        /// <summary>
        /// Reverse action for deleting media: re-adds the saved creation infos to whichever bin is
        /// current at that moment, and returns null without one.
        /// </summary>
        private List<int> AddMediaToBin(List<BinItemModel.MediaCreationInfo> mediaList)
        {
            if (null != CurrentMediaBin)
                return CurrentMediaBin.AddMedia(mediaList);
            else
                return null;
        }

        /// <summary>
        /// Builds the delete command's data from the current bin's selection, or null when no bin
        /// is current.
        /// </summary>
        private List<int> GetSelectedMediaIndices()
        {
            if (null == CurrentMediaBin)
                return null;
            else
                return CurrentMediaBin.GetSelectedMediaIndices();
        }

        /// <summary>
        /// Deletes from the current bin and returns the creation infos that AddMediaToBin needs to
        /// put the clips back.
        /// </summary>
        private List<BinItemModel.MediaCreationInfo> DeleteMediaFromBin(List<int> mediaIndices)
        {
            if (null != CurrentMediaBin)
                return CurrentMediaBin.DeleteMedia(mediaIndices);
            else
                return null;
        }

        /// <summary>
        /// Needs a current bin whose own check allows deleting.
        /// </summary>
        private bool CanDeleteMedia()
        {
            return (null != CurrentMediaBin && CurrentMediaBin.CanDeleteMedia());
        }

        /// <summary>
        /// Shows a project-wide picker for all supported media and returns the picked paths without
        /// a target bin, so AddMediaToProject creates new bins. A null result from the picker
        /// passes a null list, which AddMediaToProject rejects.
        /// </summary>
        private BinItemModel.NewMediaFilesInfo BrowseForVideoAndAudioFiles(string addAsTakesParam)
        {
            // Only the exact lower-case string "true" turns on adding as takes; any other value,
            // including null, means false.
            bool addAsTakes = ((addAsTakesParam != null) && "true" == addAsTakesParam);

            List<string> selectedFilenames = null;
            var supportedExtensions = WELSATROMediaBin.SupportedFileExtensions();
            Messenger.Default.Send<BrowseFilesFoldersMessage>(new BrowseFilesFoldersMessage("Select Media Files and/or Folders to Add to the Project", null, supportedExtensions, null,
                (filenames, context) => selectedFilenames = filenames,
                (pathnames) => WillReceiveDroppedFiles(new BinItemModel.NewMediaFilesInfo(-1, -1, pathnames, false))));
            // The picker's filter callback targets index -1, which WillReceiveDroppedFiles treats
            // as no bin.
            return new BinItemModel.NewMediaFilesInfo(null, null, selectedFilenames, addAsTakes);
        }

        /// <summary>
        /// Same rule as adding bins: not imported and one-up mode.
        /// </summary>
        public bool CanVerticalAddMedia()
        {
            return !IsImported && !TwoUpMode;
        }

        /// <summary>
        /// Adds each file as a take in its own new bin, then selects the first new bin. Empty bins
        /// are deleted first so they do not sit between the takes. A file with a supported audio
        /// extension gets an audio bin, anything else a video bin. Returns the new bin indices for
        /// VerticalDelMedia; returns null for no paths.
        /// </summary>
        private List<int> VerticalAddMedia(BinItemModel.NewMediaFilesInfo newMediaInfo)
        {
            // A null info, null list or empty list returns null before any snapshot or change.
            if (newMediaInfo == null || newMediaInfo.PathList == null || newMediaInfo.PathList.Count == 0)
                return null;

            // The snapshot comes first so the timeline before the takes were added is recorded as
            // its own undo step.
            SaveTimelineStateCommand.Execute();

            // Empty bins are collected by Source index and deleted in one command before new bins
            // are added.
            List<int> emptyBinIndices = new List<int>();
            foreach (var bin in MediaBins)
            {
                if (bin.MediaSet.Count == 0)
                    emptyBinIndices.Add(bin.Source.Index);
            }
            if (emptyBinIndices.Count > 0)
                DeleteBinCommand.ExecuteWithActionData(emptyBinIndices);

            List<int> ret = new List<int>();
            WELSATROMediaType mediaType;
            WELSATROMediaBin.BinNamePrefixType prefixType = WELSATROMediaBin.BinNamePrefixType.Auto;
            int? newFileMediaBinIndex = null;
            int? firstIndexBin = null;
            // Only audio extensions are looked up; the extension is lower-cased first, so ".WAV"
            // matches like ".wav".
            ReadOnlyCollection<string> supportedAudioExtensions = WELSATROMediaBin.SupportedFileExtensions(WELSATROMediaType.Audio);

            foreach (var path in newMediaInfo.PathList)
            {
                string ext = System.IO.Path.GetExtension(path).ToLower();
                mediaType = supportedAudioExtensions.Contains(ext) ? WELSATROMediaType.Audio : WELSATROMediaType.Video;

                prefixType = WELSATROMediaBin.BinNamePrefixType.Take;
                // The Take prefix is used for every bin created here, which is what
                // CanConsolidateTakes later looks for.
                newFileMediaBinIndex = AddMediaBin(new BinCreationInfo(mediaType, prefixType));
                if (newFileMediaBinIndex != null)
                {
                    MediaBins[newFileMediaBinIndex.Value].InsertMedia(new BinItemModel.MediaCreationInfo(path, clipGroupType: WELSATROClipGroupType.kClipGroupTypeUnexamined));
                    ret.Add((int)newFileMediaBinIndex);
                    if (!firstIndexBin.HasValue)
                        firstIndexBin = newFileMediaBinIndex;
                }
            }

            // Selecting happens once after all bins are added, rather than on each addition.
            if (firstIndexBin.HasValue)
                CurrentMediaBin = MediaBins[firstIndexBin.Value];

            Source.RefreshTimelineLayout();
            return ret;
        }

        /// <summary>
        /// Reverse of VerticalAddMedia: takes the first clip's path from each listed bin, deletes
        /// that clip and the bin, and returns the paths as takes so the action can add them again.
        /// Each listed bin is expected to hold at least one clip.
        /// </summary>
        private BinItemModel.NewMediaFilesInfo VerticalDelMedia(List<int> selectedBins)
        {
            // Bin view models are gathered first because deleting bins shifts indices; each bin's
            // current index is looked up again before its deletion.
            List<BinItemModel> deleteList = new List<BinItemModel>();
            foreach (int index in selectedBins)
                deleteList.Add(MediaBins[index]);
            List<string> pathList = new List<string>();
            foreach (BinItemModel b in deleteList)
            {
                pathList.Add(b.MediaSet[0].Path);
                b.DeleteMedia(new List<int> { 0 });
                DeleteMediaBin(MediaBins.IndexOf(b));
            }
            // AddAsTakes is true and no target bin is given, matching what VerticalAddMedia
            // accepts.
            return new BinItemModel.NewMediaFilesInfo(null, null, pathList, true);
        }

        /// <summary>
        /// Needs more than one bin whose name starts with "Take ", so there is something to merge.
        /// </summary>
        public bool CanConsolidateTakes()
        {
            return (Source.MediaBins.Count(b => b.Name.StartsWith("Take ")) > 1);
        }

        /// <summary>
        /// Raised around the consolidation so subscribers can pause work while bins are rearranged;
        /// the end event fires even if consolidation throws.
        /// </summary>
        public event ProjectEventHandler OnBeginProjectReorganization;
        public event ProjectEventHandler OnEndProjectReorganization;
        /// <summary>
        /// Merges take bins after confirmation, video first then audio. The operation is not
        /// undoable, so the undo history is cleared after a normal finish. Messages bracket the
        /// operation so the timeline can react to tracks being consolidated.
        /// </summary>
        private void ConsolidateTakes()
        {
            // The consolidating message is sent before the dialog and undone with a false message
            // on cancel, so every true message is paired with a false one.
            var msg = new ConsolidatingTracksMessage(true);
            Messenger.Default.Send<ConsolidatingTracksMessage>(msg, Source);
            var msgBoxResult = MessageBoxResult.Cancel;
            var dialogMsg = new DialogMessage(string.Format("This operation cannot be undone.\n\nAre you sure you want to consolidate takes?"), _msgBoxResult => msgBoxResult = _msgBoxResult)
            {
                Button = MessageBoxButton.OKCancel,
                Caption = "PluralEyes 3.5",
                Icon = MessageBoxImage.Exclamation
            };
            Messenger.Default.Send<DialogMessage>(dialogMsg, "ixreraMessageBox");
            // Cancel leaves the project untouched and sends the closing message before returning.
            if (msgBoxResult == MessageBoxResult.Cancel)
            {
                Messenger.Default.Send<ConsolidatingTracksMessage>(new ConsolidatingTracksMessage(false), Source);
                return;
            }

            IsConsolidateTakesUsed = true;

            if (OnBeginProjectReorganization != null)
                OnBeginProjectReorganization(this);
            try
            {
                ProgressBarVisible = true;
                ProgressText = "Consolidating video takes...";
                // Both passes report through ProgressCallback, so the bar restarts for the audio
                // pass.
                Source.ConsolidateTakesForMediaType(WELSATROMediaType.Video, ProgressCallback);
                ProgressText = "Consolidating audio takes...";
                Source.ConsolidateTakesForMediaType(WELSATROMediaType.Audio, ProgressCallback);
            }
            finally
            {
                // The finally block hides the bar, refreshes layout, closes the consolidation
                // message and selects the first bin even after an exception; MediaBins must not be
                // empty here.
                ProgressBarVisible = false;
                ProgressText = "Consolidating takes completed";
                if (OnEndProjectReorganization != null)
                    OnEndProjectReorganization(this);
                Source.RefreshTimelineLayout();
                msg = new ConsolidatingTracksMessage(false);
                Messenger.Default.Send<ConsolidatingTracksMessage>(msg, Source);
                CurrentMediaBin = MediaBins[0];
            }
            // Reached only when consolidation did not throw, so the history is cleared only after
            // a completed merge.
            UndoContext.ResetContext();
        }

        /// <summary>
        /// Receives consolidation progress, expected as a fraction like ProgressValue elsewhere.
        /// </summary>
        private void ProgressCallback(float progress)
        {
            ProgressValue = progress;
        }

        /// <summary>
        /// True for any import type other than none or the Tranxition type; such projects cannot
        /// have bins or media added or removed.
        /// </summary>
        public bool IsImported
        {
            get { return (int)ProjectImportType.kProjectImportTypeNone != Source.ImportType && (int)ProjectImportType.kProjectImportTypeTranxition != Source.ImportType; }
        }

        /// <summary>
        /// Autosaves after each finished undoable action, except the "Sync Project" action, which
        /// OnSyncWorkerCompleted saves once the sync ends, and actions that report they can merge.
        /// </summary>
        private void OnUndoableActionCompleted(UndoRedoFramework.ObjectModel.IUndoRedoContext sender, UndoRedoFramework.ObjectModel.IUndoableAction action)
        {
            if (action.Description() != "Sync Project" && action.CanMerge() == false)
            {
                ViewModelRoot.AutoSaveProject(this);
            }
        }

        /// <summary>
        /// Used by both full sync and pair sync.
        /// </summary>
        public bool CanSyncProject()
        {
            return ReadyToSync && !IsSynchronizing;
        }

        /// <summary>
        /// Starts a full sync in the background and returns a snapshot taken before anything
        /// changes, so the command can restore it on undo. Setting IsSynchronizing clears
        /// ReadyToSync, so CanSyncProject rejects a second start until the sync ends. Returns null
        /// when a sync is not allowed.
        /// </summary>
        private TimelineState SyncProject(bool? unused)
        {
            if (!CanSyncProject())
                return null;
            // The snapshot must come before OnSyncProject marks all clips unexamined.
            var state = SaveTimelineState(true);
            IsSynchronizing = true;
            var syncMsg = new SyncStateChanged(TimelineControl.Messages.SyncState.Running);
            Messenger.Default.Send<SyncStateChanged>(syncMsg, Source);
            // OnSyncProject runs the sync on the worker and OnSyncWorkerCompleted reports the
            // result.
            var worker = new PrileFen.WELSATROBackgroundWorker();
            worker.DoWork += OnSyncProject;
            worker.RunWorkerCompleted += OnSyncWorkerCompleted;
            worker.RunWorkerAsync();
            return state;
        }

        /// <summary>
        /// Both flags are written and read on different threads: the worker polls them while
        /// waiting for media preparation, and StopSync sets the cancel flag.
        /// </summary>
        private bool m_WaitingForSyncStart;
        private bool m_UserCancelledWaitingSync;

        /// <summary>
        /// Cancels in two ways: while the worker still waits for preparation it sets a flag the
        /// wait loop checks, otherwise it sets the engine's cancel flag, which OnSyncProject later
        /// reads to report a cancellation.
        /// </summary>
        public void StopSync()
        {
            if (m_WaitingForSyncStart)
            {
                m_UserCancelledWaitingSync = true;
            }
            else
            {
                PrileFen.DotNetWrappers.HydraNativeMethods.SetHydraCancelled(1);
            }
        }

        /// <summary>
        /// Outcome reported from OnSyncProject to OnSyncWorkerCompleted through the worker's
        /// Result.
        /// </summary>
        private enum SyncResultType
        {
            MediaError,
            SyncError,
            SyncCancelled,
            SyncSucceeded
        };

        /// <summary>
        /// Carries the outcome and, for SyncError, the message from the engine or the exception.
        /// </summary>
        private class SyncResult
        {
            public SyncResultType syncResult;
            public string syncErrorMsg;
        }

        /// <summary>
        /// Runs the full sync on the worker thread. It waits until preparation is Ready, then calls
        /// the engine. When the engine asks for a retry, the changed bin's preparation is restarted
        /// and the loop waits and syncs again. An Error status, user cancellation or exception ends
        /// the loop with the matching result. The finally block always clears the sync flags and
        /// notifies the root.
        /// </summary>
        private void OnSyncProject(object obj, DoWorkEventArgs args)
        {
            try
            {
                // A thread's name can be set only once, so a name already present is kept.
                if (Thread.CurrentThread.Name == null) Thread.CurrentThread.Name = "Sync " + Name; // a pooled thread can be named once only
                m_UserCancelledWaitingSync = false;
                // All clips are marked unexamined before the first sync pass, so the result
                // reflects this sync only.
                Source.MarkAllAsUnexamined();
                string syncErrorMsg = null;
                bool retry = false;
                int indexChangedMediaBin = 0;
                // in the case we moved clips around to make them fit within file boundaries, we need to restart media prep, which will cache the sync result as it goes, using the guessed sync input
                // then redo the sync, which will be faster using the updated guess
                do
                {
                    // wait until media preparation is completed
                    m_WaitingForSyncStart = true;
                    // Polls every 100 ms; the wait ends only on Ready, with Error and a user
                    // cancel checked on each pass.
                    while (Source.Status != WELSATROMediaPreparationStatus.Ready)
                    {
                        if (Source.Status == WELSATROMediaPreparationStatus.Error)
                        {
                            args.Result = new SyncResult
                            {
                                syncResult = SyncResultType.MediaError
                            };
                            return;
                        }
                        if (m_UserCancelledWaitingSync)
                        {
                            args.Result = new SyncResult
                            {
                                syncResult = SyncResultType.SyncCancelled
                            };
                            return;
                        }
                        Thread.Sleep(100);
                    }
                    m_WaitingForSyncStart = false;

                    // The engine returns an error message, empty on success, and reports through
                    // out parameters whether a retry is needed and which bin changed.
                    syncErrorMsg = PE3Hydra.WELSATROHydraInterface.GetInstance().Sync(Source, StatusMonitor, out retry, out indexChangedMediaBin);
                    // The engine's cancel flag is reset before preparation is restarted, so the
                    // next pass can run.
                    if (retry)
                    {
                        // reset sync HALT flag
                        PrileFen.DotNetWrappers.HydraNativeMethods.SetHydraCancelled(0);
                        // MediaBins is indexed with the index reported by the engine, which relies
                        // on MediaBins matching Source order.
                        var bin = MediaBins[indexChangedMediaBin].Source;
                        bin.RestartMediaPrepWithSubClipAction(SubClipPreparationAction.Start);

                        // Preparation restarts here, and the next loop pass waits again for Ready
                        // before syncing.
                        Source.PrepareProject();
                    }

                } while (String.IsNullOrEmpty(syncErrorMsg) && false != retry);

                // A run without error message still counts as cancelled when the engine's cancel
                // flag is set.
                if (String.IsNullOrEmpty(syncErrorMsg))
                {
                    if (PrileFen.DotNetWrappers.HydraNativeMethods.IsHydraCancelled())
                        args.Result = new SyncResult
                        {
                            syncResult = SyncResultType.SyncCancelled
                        };
                    else
                        args.Result = new SyncResult
                        {
                            syncResult = SyncResultType.SyncSucceeded
                        };
                }
                else
                {
                    args.Result = new SyncResult
                    {
                        syncResult = SyncResultType.SyncError,
                        syncErrorMsg = syncErrorMsg
                    };
                }
            }
            catch (Exception e)
            {
                PrileFen.PLogUtil.PLogException(e);
                args.Result = new SyncResult
                {
                    syncResult = SyncResultType.SyncError,
                    syncErrorMsg = e.Message
                };
            }
            finally
            {
                // Runs on every path, including early returns, so the project always leaves the
                // synchronizing state.
                IsSynchronizing = false;
                m_WaitingForSyncStart = false;
                // Only a successful sync counts as finished; SyncDuration is measured from
                // SyncStartTime in that case alone.
                Boolean syncFinished = args.Result != null && ((SyncResult)args.Result).syncResult == SyncResultType.SyncSucceeded;
                if (syncFinished)
                {
                    SyncDuration = (DateTime.Now - SyncStartTime).TotalSeconds;
                }
                // The root is notified on every path, with false for errors and cancellations.
                ViewModelRoot.NotifySyncCompleted(this, syncFinished);
            }
        }


        /// <summary>
        /// Turns the worker's result into text and a final sync state, then autosaves and may show
        /// the unsynced-clip help. A sync error, cancellation or media error all end in the Error
        /// state.
        /// </summary>
        private void OnSyncWorkerCompleted(object sender, RunWorkerCompletedEventArgs args)
        {
            var syncResult = (SyncResult)args.Result;
            SyncState state = SyncState.Completed;
            // The Result is always set by OnSyncProject, since every exit path assigns it.
            switch (syncResult.syncResult)
            {
                case SyncResultType.MediaError:
                    ProgressText = "Sync aborted due to media preparation error";
                    state = SyncState.Error;
                    break;
                case SyncResultType.SyncCancelled:
                    ProgressText = "Sync cancelled";
                    state = SyncState.Error;
                    break;
                case SyncResultType.SyncError:
                    ProgressText = "Sync encountered an error";
                    state = SyncState.Error;
                    break;
                case SyncResultType.SyncSucceeded:
                    ProgressText = "Sync completed";
                    break;
            }

            var msg = new SyncStateChanged(state);
            Messenger.Default.Send<SyncStateChanged>(msg, Source);
            // Full syncs are saved here because OnUndoableActionCompleted skips the "Sync Project"
            // action.
            ViewModelRoot.AutoSaveProject(this);
            // The help shows only if unsynced groups remain and it was not already shown or turned
            // off.
            CheckForUnsyncedClips();
        }

        /// <summary>
        /// Checks the current multi-selection through the overload that takes media objects.
        /// </summary>
        public bool CanSyncPair()
        {
            return CanSyncPair(GetSelectedClips().Select(c => c.Source).ToList());
        }

        /// <summary>
        /// Pair sync needs a full sync to be allowed, media to be Ready, exactly two clips, and the
        /// two in different clip groups.
        /// </summary>
        public bool CanSyncPair(List<IPDNMedia> selectedClips)
        {
            // Clips already in the same group are refused, since syncing them to each other would
            // change nothing.
            return CanSyncProject() && (Source.Status == WELSATROMediaPreparationStatus.Ready) && selectedClips.Count == 2 && selectedClips[0].ClipGroup != selectedClips[1].ClipGroup;
        }

        private TimelineState SnapSyncPair(List<string> selectedClipUUIDs)
        {
            return SyncPair(true, selectedClipUUIDs);
        }

        private TimelineState SyncPair(List<string> selectedClipUUIDs)
        {
            return SyncPair(false, selectedClipUUIDs);
        }

        /// <summary>
        /// Syncs the two clips named by UUID, directly or as a snap sync, and records which kind
        /// was used. The snapshot is returned only on success; on failure null is returned, so the
        /// command has no state to restore.
        /// </summary>
        private TimelineState SyncPair(bool snap, List<string> selectedClipUUIDs)
        {
            // UUIDs are resolved against Source so the check sees the clips as they are now.
            var selectedClips = selectedClipUUIDs.Select(uuid => Source.GetMediaByUUID(uuid)).ToList();
            if (!CanSyncPair(selectedClips))
                return null;

            // track a user interaction with sync
            if (snap)
            {
                IsSnapSyncUsed = true;
            }
            else
            {
                IsPairWiseSyncUsed = true;
            }

            // Saved before calling the engine so a successful pair sync can be undone.
            var state = SaveTimelineState(true);
            string syncErrorMsg = null;
            // The engine's error text is received but only success or failure is shown.
            bool success = PE3Hydra.WELSATROHydraInterface.GetInstance().SyncPair(Source, StatusMonitor, selectedClips[0], selectedClips[1], out syncErrorMsg, snap);
            ProgressText = (success ? "Sync pair completed" : "Sync error");
            return (success ? state : null);
        }

        /// <summary>
        /// Reports Stopped when there is no player, otherwise the player's playing state.
        /// </summary>
        public IXRERA.MPC.MediaState MediaState 
        {
            get
            {
                if (null == TimelinePlayerViewModel)
                {
                    return IXRERA.MPC.MediaState.Stopped;
                }
                return TimelinePlayerViewModel.IsPlaying ? 
                    IXRERA.MPC.MediaState.Playing : IXRERA.MPC.MediaState.Stopped;
            }
        }

        /// <summary>
        /// Stored and notified only; this class does not read it.
        /// </summary>
        private TimeSpan timelinePosition = new TimeSpan();
        public TimeSpan TimelinePosition
        {
            get
            {
                return timelinePosition;
            }
            set
            {
                timelinePosition = value;
                RaisePropertyChanged("TimelinePosition");
            }
        }

        /// <summary>
        /// Does nothing when no player was created.
        /// </summary>
        public void PlayPause()
        {
            if (null != TimelinePlayerViewModel)
            {
                TimelinePlayerViewModel.playPause();
            }
        }

        /// <summary>
        /// Marks every clip unexamined between a clear and a refresh message, returning the
        /// snapshot taken before the change so it can be undone. A Completed state is then
        /// announced.
        /// </summary>
        private TimelineState ResetStateAllClips(bool? unused)
        {
            var clearMsg = new TimelineUpdate(this, false);
            Messenger.Default.Send<TimelineUpdate>(clearMsg, Source);
            // The snapshot is taken after the clear message but before the project changes.
            var state = SaveTimelineState(true);
            Source.MarkAllAsUnexamined();
            var refreshMsg = new TimelineUpdate(this, true);
            Messenger.Default.Send<TimelineUpdate>(refreshMsg, Source);
            var syncMsg = new SyncStateChanged(TimelineControl.Messages.SyncState.Completed);
            Messenger.Default.Send<SyncStateChanged>(syncMsg, Source);
            return state;
        }

        /// <summary>
        /// Enabled once any clip in any bin is in a group other than unexamined, stopping at the
        /// first one found.
        /// </summary>
        private bool CanResetStateAllClips()
        {
            foreach (var bin in MediaBins)
                foreach (var media in bin.MediaSet)
                    if (media.Source.ClipGroup.ClipGroupType != WELSATROClipGroupType.kClipGroupTypeUnexamined)
                        return true;
            return false;
        }

        /// <summary>
        /// Enabled when at least one selected clip is not unexamined; no selection gives false.
        /// </summary>
        private bool CanResetStateSelectedClips()
        {
            var selectedClips = GetSelectedClips();
            foreach (var media in selectedClips)
                if (media.Source.ClipGroup.ClipGroupType != WELSATROClipGroupType.kClipGroupTypeUnexamined)
                    return true;
            return false;
        }

        /// <summary>
        /// Moves each selected clip into its own new unexamined group via MarkMediaAs.
        /// </summary>
        private TimelineState ResetStateSelectedClips(List<string> selectedMediaUUIDs)
        {
            return MarkMediaAs(selectedMediaUUIDs, WELSATROClipGroupType.kClipGroupTypeUnexamined);
        }

        /// <summary>
        /// Enabled when at least one selected clip is not already unsynced.
        /// </summary>
        private bool CanMarkSelectedClipsUnsynced()
        {
            var selectedClips = GetSelectedClips();
            foreach (var media in selectedClips)
                if (media.Source.ClipGroup.ClipGroupType != WELSATROClipGroupType.kClipGroupTypeUnSynced)
                    return true;
            return false;
        }

        private TimelineState MarkSelectedClipsUnsynced(List<string> selectedMediaUUIDs)
        {
            return MarkMediaAs(selectedMediaUUIDs, WELSATROClipGroupType.kClipGroupTypeUnSynced);
        }

        /// <summary>
        /// Enabled unless every selected clip is already synced; with no selection 0 equals 0, so
        /// it is disabled.
        /// </summary>
        private bool CanMarkSelectedClipsSynced()
        {
            var selectedClips = GetSelectedClips();
            var syncGroupCount = selectedClips.Count(m => m.Source.ClipGroup.ClipGroupType == WELSATROClipGroupType.kClipGroupTypeSynced);
            return !(syncGroupCount == selectedClips.Count);
        }

        /// <summary>
        /// Puts the selected clips into one synced group. It refuses with a dialog and returns null
        /// when fewer than two clips are selected, they sit on one track, they span several synced
        /// groups, all are already synced, or a clip overlaps no selected clip on another track.
        /// The validation order below decides which message is shown. Success returns the earlier
        /// snapshot.
        /// </summary>
        private TimelineState MarkSelectedClipsSynced(List<string> selectedMediaUUIDs)
        {
            // Taken first, so both the failure path and the command's undo can restore it.
            var state = SaveTimelineState(true);
            // The query is lazy and resolved again each time it is enumerated; it stays consistent
            // because UUID lookups return the same objects.
            var selectedClips = selectedMediaUUIDs.Select(uuid => Source.GetMediaByUUID(uuid));
            var bins = new HashSet<IPDNMediaBin>();
            var clipGroups = new HashSet<IPDNClipGroup>();
            uint syncedClipCount = 0;
            // Collects the tracks involved and the synced groups already present among the
            // selection.
            foreach (var clip in selectedClips)
            {
                bins.Add(clip.MediaBin);
                if (clip.ClipGroup.ClipGroupType == WELSATROClipGroupType.kClipGroupTypeSynced)
                {
                    syncedClipCount++;
                    clipGroups.Add(clip.ClipGroup);
                }
            }

            // When several checks fail, only the first failing condition in this order is
            // reported.
            string msg = null;
            if (selectedClips.Count() <= 1)
                msg = "You must select at least two clips to mark as synchronized";
            else if (bins.Count <= 1)
                msg = "The selected clips must be on two or more different tracks";
            else if (clipGroups.Count > 1)
                msg = "The selected clips can only include one sync group";
            else if (syncedClipCount == selectedClips.Count())
                msg = "All the selected clips are already synced";
            else
            {
                // at this point it is known that the set of selected clip do no contain a sync group  
                // check that each selected clip intersect another selected clip on another track

                foreach (var clip in selectedClips)
                {
                    bool found = false;
                    // Ranges are taken with clip groups applied, so overlap is tested at the
                    // clips' positions on the timeline.
                    var clipRange = clip.TimeRangeUsingClipGroup;

                    foreach (var otherClip in selectedClips)
                        if (clip != otherClip && clip.MediaBin != otherClip.MediaBin && 
                            0 < CMTimeRange.CMTimeRangeGetIntersection(clipRange, otherClip.TimeRangeUsingClipGroup).duration.value)
                        {
                            found = true;
                            break;
                        }

                    // If several clips fail this test, the message names the last one found.
                    if (! found)
                        msg = string.Format("The clip {0} does not overlap with any of the other selected clips on other tracks", clip.Name);
                }
            }

            if (null != msg)
            {
                var dialogMsg = new DialogMessage(msg, null);
                dialogMsg.Caption = "PluralEyes 3.5";
                dialogMsg.Icon = MessageBoxImage.Exclamation;
                Messenger.Default.Send<DialogMessage>(dialogMsg, "ixreraMessageBox");
                return null;
            }

            // One existing synced group is reused; otherwise a new group starts at the earliest
            // selected clip's timeline position, and that clip joins at offset zero.
            IPDNClipGroup clipGroup = null;
            if (clipGroups.Count == 1)
            {
                // re-synced - use the existing group
                clipGroup = clipGroups.First();
            }
            else
            {
                // synced first time - create the new group
                clipGroup = new WELSATROClipGroup(Source, WELSATROClipGroupType.kClipGroupTypeSynced);
                // Clips are ordered by start in seconds using their groups, so the group begins
                // where the earliest clip sits on the timeline.
                var firstClip = selectedClips.OrderBy(m => m.StartSecondsUsingClipGroup).First();
                clipGroup.Start = firstClip.StartUsingClipGroup;
                firstClip.Start = CMTime.kCMTimeZero;
                firstClip.ClipGroup = clipGroup;
            }
            // add all selected clips to nascent group or existing group  
            IPDNMedia otherClipToFix;
            // Each pass moves one overlapping, not yet synced clip into the group and sets its
            // offset to its timeline start minus the group start: a clip at 12.5 s in a group
            // starting at 10 s gets 2.5 s. Since a moved clip becomes synced, the loop ends, and a
            // clip overlapping only a newly added one can join on a later pass.
            while ((otherClipToFix = selectedClips.Where(m => m.ClipGroup.ClipGroupType != WELSATROClipGroupType.kClipGroupTypeSynced && clipGroup.Overlaps(m)).FirstOrDefault()) != null)
            {
                otherClipToFix.Start = CMTime.CMTimeSubtract(otherClipToFix.StartUsingClipGroup, clipGroup.Start);
                otherClipToFix.ClipGroup = clipGroup;
            }

            // Clips still not synced overlapped neither the group nor anything added to it.
            IEnumerable<IPDNMedia> failed = selectedClips.Where(m => m.ClipGroup.ClipGroupType != WELSATROClipGroupType.kClipGroupTypeSynced);
            if (failed.Count() > 0)
            {
                string str = failed.Count().ToString() + (failed.Count() == 1 ? " item" : " items") + " did not overlap with the sync group:";
                foreach (var c in failed)
                {
                    str += "\n  " + c.Name;
                }
                var dialogMsg = new DialogMessage(str, null);
                dialogMsg.Caption = "PluralEyes 3.5";
                dialogMsg.Icon = MessageBoxImage.Exclamation;
                Messenger.Default.Send<DialogMessage>(dialogMsg, "ixreraMessageBox");
                // Any failure undoes all regrouping through the snapshot, so either all selected
                // clips join or none do.
                RestoreTimelineState(state);
                return null;
            }

            // Groups left without clips after the move are removed before the layout is refreshed.
            Source.RemoveEmptyClipGroups();
            Source.RefreshTimelineLayout();
            return state;
        }

        /// <summary>
        /// Collects multi-selected clips bin by bin in MediaBins order.
        /// </summary>
        public List<MediaItemModel> GetSelectedClips()
        {
            var selectedClips = new List<MediaItemModel>();
            foreach (var bin in MediaBins)
            {
                foreach (var media in bin.MediaSet)
                {
                    if (media.IsMultiSelected)
                        selectedClips.Add(media);
                }
            }
            return selectedClips;
        }

        /// <summary>
        /// Same walk as GetSelectedClips but returning UUIDs, which stay valid across the undo and
        /// redo of timeline changes.
        /// </summary>
        public List<string> GetSelectedClipsUUIDs()
        {
            var selectedClips = new List<string>();
            foreach (var bin in MediaBins)
            {
                foreach (var media in bin.MediaSet)
                {
                    if (media.IsMultiSelected)
                        selectedClips.Add(media.Source.UUID);
                }
            }
            return selectedClips;
        }

        /// <summary>
        /// Records every clip group of Source with its type, start and UUID, and each member clip's
        /// UUID and start, for RestoreTimelineState.
        /// </summary>
        private List<ClipGroupState> GetCurrentClipGroupStates()
        {
            var clipGroupsState = new List<ClipGroupState>();
            var clipGroups = Source.ClipGroups;
            foreach (var cg in clipGroups)
            {
                var clipgroup = new ClipGroupState();
                clipgroup.ClipGroupType = cg.ClipGroupType;
                clipgroup.Start = cg.Start;
                clipgroup.UUID = cg.UUID;
                var clipStates = new List<ClipState>();
                var mediaSet = cg.MediaSet;
                foreach (var medium in mediaSet)
                {
                    var media = new ClipState();
                    media.MediaUUID = medium.UUID;
                    media.Start = medium.Start;
                    clipStates.Add(media);
                }
                clipgroup.ClipStates = clipStates.ToArray();
                clipGroupsState.Add(clipgroup);
            }
            return clipGroupsState;
        }

        /// <summary>
        /// Records each bin's index and drift slope, null meaning no slope.
        /// </summary>
        private List<Tuple<int, double?>> GetDriftSlopes()
        {
            var list = new List<Tuple<int, double?>>();
            foreach (var bin in Source.MediaBins)
            {
                list.Add(new Tuple<int, double?>(bin.Index, bin.DriftSlope));
            }
            return list;
        }

        /// <summary>
        /// Moves each listed clip that is not yet of the given type into its own new group of that
        /// type, keeping its timeline position, and returns the earlier snapshot.
        /// </summary>
        private TimelineState MarkMediaAs(List<string> mediaUUIDList, WELSATROClipGroupType clipGroupType)
        {
            var state = SaveTimelineState(true);
            // UUIDs are resolved lazily, each once, while the loop runs.
            var items = mediaUUIDList.Select(UUID => Source.GetMediaByUUID(UUID));
            foreach (var item in items)
            {
                // Clips already of the target type are skipped, so they keep their current group.
                if (item.ClipGroup.ClipGroupType == clipGroupType)
                    continue;
                // A separate group per clip places it at its timeline start with offset zero, so
                // it does not move on screen.
                var group = new WELSATROClipGroup(Source, clipGroupType);
                group.Start = item.StartUsingClipGroup;
                var oldGroup = item.ClipGroup;
                item.Start = CMTime.kCMTimeZero;
                item.ClipGroup = group;
                // The old group is reviewed after the clip leaves, since it may no longer form a
                // valid sync group.
                Source.ReviewSyncGroupFollowingRemovalOfMediaForGroup(oldGroup);
            }
            // Raised once after all clips so the layout refresh happens a single time.
            Source.RaiseTimelineUpdateCompleted();
            return state;
        }

        /// <summary>
        /// The direction is ignored; nudging just needs at least one selected clip.
        /// </summary>
        private bool CanNudgeClips(string direction)
        {
            var selectedClips = GetSelectedClips();
            if (selectedClips.Count == 0)
                return false;
            return true;
        }

        /// <summary>
        /// Turns the command parameter into a ClipMoveInfo: the direction string is parsed as a
        /// signed frame count, such as "-1", and the frame period is taken from the bin of the
        /// first selected clip. Returns null with nothing selected.
        /// </summary>
        private ClipMoveInfo PrepareNudge(string direction)
        {
            var selectedClips = GetSelectedClips();
            if (selectedClips.Count == 0)
                return null;
            var bin = selectedClips[0].Source.MediaBin;
            return new ClipMoveInfo(GetSelectedClipsUUIDs(), bin.FramePeriod, Convert.ToInt32(direction));
        }

        /// <summary>
        /// Moves every clip group containing a selected clip, either by a computed amount or to
        /// recorded start times. Returns a ClipMoveInfo holding the previous starts, so running it
        /// again puts the groups back.
        /// </summary>
        private ClipMoveInfo NudgeClips(ClipMoveInfo moveInfo)
        {
            if (moveInfo == null)
                return null;
            // Receives each group's start before the change; these become the recorded times of
            // the returned info.
            var clipGroupStartTimes = new List<CMTime>();
            var selectedClips = moveInfo.MediaUUIDs.Select(uuid => Source.GetMediaByUUID(uuid));
            // A group with several selected clips appears only once, so it is moved only once.
            var clipGroupSet = new HashSet<IPDNClipGroup>();
            foreach (var medium in selectedClips)
                clipGroupSet.Add(medium.ClipGroup);

            // The replay path assigns recorded times in the set's enumeration order, so it depends
            // on the same groups being enumerated in the same order as when the times were
            // recorded.
            if (moveInfo.ClipGroupStartTimes != null)
            {
                int index = 0;
                foreach (var group in clipGroupSet)
                {
                    clipGroupStartTimes.Add(group.Start);
                    group.Start = moveInfo.ClipGroupStartTimes[index++];
                }
            }
            else
            {
                // The requested move is the frame period times the frame count, held as a positive
                // duration: a period of 1/25 s and -3 frames give 3/25 s.
                var nudgeFrameDuration = new CMTime(Math.Abs(moveInfo.FramePeriod.value * moveInfo.Frames), moveInfo.FramePeriod.timescale);
                foreach (var group in clipGroupSet)
                {
                    // Each group's free space in the move direction, not counting the moving
                    // groups, can shrink the move: a left gap of 2/25 s cuts 3/25 s down to 2/25
                    // s, so no group runs into a neighbour.
                    var gap = moveInfo.Frames > 0 ? group.MinGapToRight(clipGroupSet) : group.MinGapToLeft(clipGroupSet);
                    if (CMTime.CMTimeCompare(gap, nudgeFrameDuration) < 0)
                        nudgeFrameDuration = gap;
                }
                // A zero move leaves everything in place and returns null, so no undo data is
                // produced.
                if (nudgeFrameDuration.value == 0)
                {
                    // should not be possible - NudgeClips is disabled if null push
                    return null;
                }
                // The sign of the frame count is put back, so the example moves every group by
                // -2/25 s.
                var nudge = new CMTime(nudgeFrameDuration.value * Math.Sign(moveInfo.Frames), nudgeFrameDuration.timescale);
                foreach (var group in clipGroupSet)
                {
                    clipGroupStartTimes.Add(group.Start);
                    group.Start = CMTime.CMTimeAdd(group.Start, nudge);
                }
            }
            // Layout is refreshed before the per-clip messages so listeners see the new positions.
            Source.RaiseTimelineUpdateCompleted();
            // One move message per selected clip, tokened by Source.
            foreach (var medium in selectedClips)
            {
                var msg = new ClipMoveMessage(ClipMoveMessage.MoveTypes.clipMove, medium);
                Messenger.Default.Send<ClipMoveMessage>(msg, Source);
            }
            return new ClipMoveInfo(moveInfo.MediaUUIDs, moveInfo.FramePeriod, moveInfo.Frames, clipGroupStartTimes);
        }

        /// <summary>
        /// Fills in the target bin and, for a drop position, one destination index per moved clip,
        /// then runs MoveMediaCommand. Within one bin, clips taken out before the drop point shift
        /// it left: moving indices 1 and 3 to position 5 removes two items before it, giving
        /// destinations 3 and 4.
        /// </summary>
        public void MoveMediaToBin(MoveMediaItemsInfo moveInfo, BinItemModel targetBin, int? insertionIndex)
        {
            // Without a target bin the existing TargetBinName is kept, and a null name makes
            // MoveMedia create a bin.
            if (targetBin != null)
                moveInfo.TargetBinName = targetBin.Name;
            if (targetBin != null && insertionIndex != null)
            {
                moveInfo.DestinationIndices = new List<int>();
                // Source and target are compared by name, which identifies a bin here.
                if (moveInfo.SourceBinName == moveInfo.TargetBinName)
                {
                    int removedBefore = 0;
                    for (int i = 0; i < moveInfo.SourceIndices.Count; i++)
                    {
                        int sourcePosition = moveInfo.SourceIndices[i];
                        if (sourcePosition < insertionIndex)
                            removedBefore++;
                    }
                    // Only source positions before the drop point count, since removing them
                    // shifts the drop point left.
                    insertionIndex -= removedBefore;
                }
                // Moved clips land at consecutive positions starting at the adjusted drop point,
                // in the order of SourceIndices.
                foreach (var source in moveInfo.SourceIndices)
                {
                    moveInfo.DestinationIndices.Add((int)insertionIndex);
                    insertionIndex++;
                }
            }
            // Runs through the command so the move is recorded for undo.
            MoveMediaCommand.ExecuteWithActionData(moveInfo);
        }

        /// <summary>
        /// Moving is allowed only for projects with no import or an XML import, and only when no
        /// clip group holds more than one clip, so no sync group can be split.
        /// </summary>
        public bool CanMoveMedia()
        {
            if(((int)ProjectImportType.kProjectImportTypeNone == Source.ImportType) 
                || ((int)ProjectImportType.kProjectImportTypeXML == Source.ImportType))
            {
                //Check to make sure we do not have multiple clips in a sync group
                foreach (IPDNClipGroup group in Source.ClipGroups)
                {
                    // A single group with two or more clips blocks moving for the whole project.
                    if (group.MediaSet.Count > 1)
                    {
                        return false;
                    }
                }
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Depends on the current bin, which is why AddMediaBin re-raises it after changing that
        /// bin.
        /// </summary>
        public bool IsMediaSortable
        {
            get
            {
                return ((CurrentMediaBin != null) && (CurrentMediaBin.CanOrderMedia()));
            }
        }

        /// <summary>
        /// Moves clips between bins, or within one, and returns the reverse move. The source bin
        /// must exist by name, and SourceIndices and DestinationIndices must have equal length;
        /// otherwise it throws. A missing target bin is created with the source's media type. Clips
        /// are removed from the highest index down, then inserted at the given positions or sorted
        /// by name.
        /// </summary>
        private MoveMediaItemsInfo MoveMedia(MoveMediaItemsInfo moveInfo)
        {
            // A destination list of a different length could not pair every clip with a position,
            // so the move is refused.
            if (moveInfo.DestinationIndices != null)
            {
                if (moveInfo.SourceIndices.Count != moveInfo.DestinationIndices.Count)
                    throw new Exception("Internal error: source and destination lists are not the same length");
            }
            if (moveInfo.SourceBinName == null)
                throw new Exception("Internal error: source bin not specified for MoveMedia");
            BinItemModel sourceBin = GetBinItemByName(moveInfo.SourceBinName);
            if (sourceBin == null)
                throw new Exception(string.Format("Internal error: source bin {0} not found", moveInfo.SourceBinName));

            // The same message object is sent again later with Ordering false, bracketing the
            // move.
            var msg = new BinOrderingMoveOperationMessage(true);
            Messenger.Default.Send<BinOrderingMoveOperationMessage>(msg, Source);
            
            BinItemModel destBin = null;
            if (moveInfo.TargetBinName != null)
                destBin = GetBinItemByName(moveInfo.TargetBinName);
            // AddBinCommand goes through AddMediaBin, which makes the new bin current, so
            // CurrentMediaBin is the new bin afterwards.
            if (destBin == null)
            {
                AddBinCommand.ExecuteWithActionData(new BinCreationInfo(sourceBin.MediaType));
                destBin = CurrentMediaBin;
            }

            var sourceIndices = new List<int>();
            var destinationIndices = new List<int>();
            var movingMedia = new List<IPDNMedia>();
            // Clip objects are collected before any removal, while the indices still point at the
            // right clips.
            foreach (var index in moveInfo.SourceIndices)
                movingMedia.Add(sourceBin.Source.MediaSet[index]);
            // first we remove the media from the source bin
            for (int i = moveInfo.SourceIndices.Count - 1; i >= 0; i--) // NB: remove from largest index to smallest to preserve index
            {
                var clip = movingMedia[i];
                // Each clip's position is recorded just before it is removed, highest first; the
                // list is reversed afterwards so it matches the order of the moving clips.
                destinationIndices.Add(clip.Index);
                sourceBin.Source.RemoveMediaObject(clip);
            }
            // These original positions become the destinations of the returned reverse move.
            destinationIndices.Reverse();
            // then insert it
            if (moveInfo.DestinationIndices != null)
            {
                // as indicated by drop location
                for (int i = 0; i < moveInfo.DestinationIndices.Count; i++)
                {
                    // The clip and its destination are paired by position in the lists, inserting
                    // in order.
                    var clip = movingMedia[i];
                    var destinationIndex = moveInfo.DestinationIndices[i];
                    destBin.Source.InsertMediaObject(destinationIndex, clip);
                }
            }
            else
            {
                // by name
                foreach (var clip in movingMedia)
                {
                    // Make sure just our source name, and not the whole source path is used for ordering
                    string clipName = Path.GetFileName(clip.Name);           
                    // A clip goes before the first existing item whose name sorts at or after its
                    // file name: "b.mov" into "a.mov", "c.mov" lands at index 1; if none sorts
                    // after it, it goes last.
                    int insertIndex = 0;
                    for (; insertIndex < destBin.MediaSet.Count; insertIndex++)
                        if (clipName.CompareTo(destBin.MediaSet[insertIndex].Name) <= 0)
                            break;
                    destBin.Source.InsertMediaObject(insertIndex, clip);
                }
            }
            // New positions are read after all insertions, becoming the source indices of the
            // reverse move.
            foreach (var clip in movingMedia)
                sourceIndices.Add(clip.Index);

            // Layout is refreshed before the closing message is sent.
            Source.RefreshTimelineLayout();

            msg.Ordering = false;
            Messenger.Default.Send<BinOrderingMoveOperationMessage>(msg, Source);

            // When the target is another bin, the view follows the clips: in one-up mode, or when
            // the source was the secondary bin, the target becomes primary; when the source was
            // primary in two-up mode, the target becomes secondary.
            if (destBin != sourceBin)
            {
                // N.B.: the destination bin has to end up to the left
                if (!this.TwoUpMode || sourceBin == this.CurrentMediaBin2 )
                {
                    CurrentMediaBin = destBin;
                }
                else if( this.TwoUpMode && sourceBin == this.CurrentMediaBin)
                {
                    this.CurrentMediaBin2 = destBin;
                }
            }

            // Only the moved clips end up selected in the target bin.
            foreach (MediaItemModel item in destBin.MediaSet)
            {
                item.IsMultiSelected = movingMedia.Contains(item.Source);
            }
            RefreshReadyToSync();

            // Source and target are swapped so running MoveMedia on the result moves the clips
            // back.
            return new MoveMediaItemsInfo(destBin.Name, sourceBin.Name, sourceIndices, destinationIndices);
        }

        /// <summary>
        /// The takes parameter is ignored; only imported projects are refused.
        /// </summary>
        private bool CanAddMediaToProject(string addAsTakesParam)
        {
            return !IsImported;
        }

        /// <summary>
        /// Adds dropped or picked paths. Paths are split into ignored files and kept paths; the
        /// kept paths are added as takes, into the target bin, or into new or empty bins, one per
        /// media folder. Empty bins are then removed, and an untitled project may take the dropped
        /// folder's name. Ignored files are listed afterwards. Returns the info with its path list
        /// filtered.
        /// </summary>
        public BinItemModel.NewMediaFilesInfo AddMediaToProject(BinItemModel.NewMediaFilesInfo newMediaInfo)
        {
            // Imported projects and empty path lists return null before anything changes.
            if (IsImported || newMediaInfo.PathList == null || newMediaInfo.PathList.Count == 0)
                return null;

            // A snapshot is recorded first so the timeline before the addition is an undo point.
            SaveTimelineStateCommand.Execute();

            BinItemModel targetBin = null;
            WELSATROMediaType? targetMediaType = null;
            // A target bin is used only when not adding takes and the index is within MediaBins;
            // then only its media type is accepted.
            if (!newMediaInfo.AddAsTakes && null != newMediaInfo.TargetBinIndex && 0 <= newMediaInfo.TargetBinIndex && newMediaInfo.TargetBinIndex < MediaBins.Count)
            {
                targetBin = MediaBins[newMediaInfo.TargetBinIndex.Value];
                targetMediaType = targetBin.MediaType;
            }

            // A null type gives all supported extensions.
            var supportedExtensions = WELSATROMediaBin.SupportedFileExtensions(targetMediaType);
            List<string> ignoredFiles = new List<string>();
            List<string> pathList = new List<string>();
            foreach (var path in newMediaInfo.PathList)
            {
                var ext = System.IO.Path.GetExtension(path).ToLower();
                // Only existing files with unsupported extensions are ignored; folders and paths
                // that do not exist as files are kept and left to the folder scan.
                if (File.Exists(path) && !supportedExtensions.Contains(ext))
                    ignoredFiles.Add(path);
                else
                    pathList.Add(path);
            }
            // The filtered list is written back, so the returned info reflects what was actually
            // considered.
            newMediaInfo.PathList = pathList;

            // Scans the paths as a project-root drop when there is no target bin; the last
            // argument asks for a full scan, not a probe.
            MediaFolderManaged mediaFolder = getMediaFolder(newMediaInfo.PathList, targetMediaType, null != targetBin, false);

            if (!mediaFolder.IsEmpty())
            {
                // Takes go through VerticalAddMediaCommand, one bin per media file the scan found.
                if (newMediaInfo.AddAsTakes)
                {
                    var newMediaFilesInfo = new BinItemModel.NewMediaFilesInfo(null, null, mediaFolder.mediaPaths(), true);
                    IsAddTakesUsed = true;
                    VerticalAddMediaCommand.ExecuteWithActionData(newMediaFilesInfo);
                }
                else
                {
                    string folderPath = mediaFolder.folderPath();
                    if (targetBin != null)
                    {
                        // An empty target bin is renamed after the dropped folder only for folder
                        // drops, and only when no bin already has that name.
                        if (targetBin.MediaSet.Count == 0 && (mediaFolder.folderType() & (EnumMediaFolderType.kFolderIsVideoDir | EnumMediaFolderType.kFolderIsAudioDir)) != 0)
                        {
                            // rename target bin only if we drop a folder on it, and it is empty
                            var newBinName = Path.GetFileNameWithoutExtension(folderPath);
                            // The bin is looked up again by its new name after the rename.
                            if (false == String.IsNullOrEmpty(newBinName) && GetBinItemByName(newBinName) == null)
                            {
                                targetBin.RenameBinCommand.ExecuteWithActionData(newBinName);
                                targetBin = GetBinItemByName(newBinName);
                            }
                        }
                        // The bin's index and insertion point are passed so the bin can place the
                        // files where they were dropped.
                        var newMediaFilesInfo = new BinItemModel.NewMediaFilesInfo(targetBin.Source.Index, newMediaInfo.InsertionIndex, mediaFolder.mediaPaths(), false);
                        var mediaCreationInfos = targetBin.DroppedMediaInfoToMediaCreationInfo(newMediaFilesInfo);
                        targetBin.AddMediaToBinCommand.ExecuteWithActionData(mediaCreationInfos);
                    }
                    else
                    {
                        // A drop that is itself media, or a folder directly holding media, forms
                        // one group; otherwise each media folder found inside is handled
                        // separately.
                        var dirList = new List<MediaFolderManaged>();
                        // The flags tested come from the folder scan, so this depends on how
                        // MediaFolderManaged classifies the drop.
                        if ((mediaFolder.folderType() & (EnumMediaFolderType.kFolderIsVideoFile | EnumMediaFolderType.kFolderIsAudioFile | EnumMediaFolderType.kFolderContainsMediaFiles)) != 0)
                            dirList.Add(mediaFolder);
                        else
                            dirList = mediaFolder.mediaFolders();
                        bool hadSubFolder = false;
                        foreach (var folder in dirList)
                        {
                            string binName = null;
                            // Only subfolders are named after themselves; the dropped root does
                            // not name a bin here.
                            if ((folder.folderType() & (EnumMediaFolderType.kFolderIsVideoDir | EnumMediaFolderType.kFolderIsAudioDir)) != 0 &&
                                mediaFolder.folderPath() != folder.folderPath())
                            {
                                // match exact folder name
                                binName = Path.GetFileNameWithoutExtension(folder.folderPath());
                            }

                            // Records whether a folder held both video and audio, but only the
                            // result for the last folder remains afterwards.
                            hadSubFolder = AddMediaPathsToNewOrEmptyBins(folder.mediaPaths(), binName);

                        }
                        // Empty bins left over, including ones that existed before the drop, are
                        // deleted in one command.
                        var deleteEmptyIndices = new List<int>();
                        foreach (var bin in MediaBins)
                        {
                            if (bin.MediaSet.Count == 0)
                                deleteEmptyIndices.Add(bin.Source.Index);
                        }
                        if (deleteEmptyIndices.Count > 0)
                            DeleteBinCommand.ExecuteWithActionData(deleteEmptyIndices);

                        // The drop counts as one drill-down folder when it holds only subfolders
                        // and no direct media, or when it holds only subfolders with media
                        // somewhere and the last folder held both video and audio.
                        string drillDownFolder = null;
                        //change project name to folder if the user drags a single non-empty folder
                        if (((mediaFolder.folderType() & EnumMediaFolderType.kFolderHasOnlySubFolders) != 0) && ((mediaFolder.folderType() & (EnumMediaFolderType.kFolderIsVideoFile | EnumMediaFolderType.kFolderIsAudioFile | EnumMediaFolderType.kFolderContainsMediaFiles)) == 0)
                            || (((mediaFolder.folderType() & (EnumMediaFolderType.kFolderHasOnlySubFolders | EnumMediaFolderType.kFolderHasNoMediaInDepth)) == EnumMediaFolderType.kFolderHasOnlySubFolders) && true == hadSubFolder))
                            drillDownFolder = folderPath;
                        // The invariant culture's prefix check keeps the "Untitled" test
                        // independent of the user's locale.
                        var cultureInfo = System.Globalization.CultureInfo.InvariantCulture;
                        // Only projects still named "Untitled ..." are renamed, so a name chosen
                        // by the user is kept.
                        if (null != drillDownFolder && cultureInfo.CompareInfo.IsPrefix(Name, "Untitled"))
                        {
                            // new folder selection - let's use the directory name as a project name
                            var newProjectName = Path.GetFileNameWithoutExtension(drillDownFolder);
                            if (false == String.IsNullOrEmpty(newProjectName))
                            {
                                RenameProjectCommand.ExecuteWithActionData(newProjectName);
                            }
                            // The drill-down folder also becomes the suggested save location.
                            DefaultProjectSaveDirectory = drillDownFolder;
                        }
                    }
                }
            }

            // The warning is shown after the addition, with wording for a bin when one was
            // targeted.
            if (ignoredFiles.Count > 0)
                WarnAboutIgnoredFiles(ignoredFiles, null != targetBin);
            
            // Returned unchanged by UndoAddMediaToProject.
            return newMediaInfo;
        }

        /// <summary>
        /// Serves as both action and reverse action: it returns the previous name, which the next
        /// call restores.
        /// </summary>
        private string RenameProject(string newName)
        {
            string oldName = Name;
            Name = newName;
            return oldName;
        }

        /// <summary>
        /// Splits paths into video and audio by extension, skipping paths already in the project
        /// and unsupported ones. Each kind goes into an empty bin of that type or a new one. With a
        /// folder name and both kinds present, the video bin name gets " video" appended. Returns
        /// true only when both kinds were found.
        /// </summary>
        private bool AddMediaPathsToNewOrEmptyBins(List<string> pathList, string binName)
        {
            List<string> videoPathList = new List<string>();
            List<string> audioPathList = new List<string>();
            var supportedVideoExtensions = WELSATROMediaBin.SupportedFileExtensions(WELSATROMediaType.Video);
            var supportedAudioExtensions = WELSATROMediaBin.SupportedFileExtensions(WELSATROMediaType.Audio);
            foreach (var path in pathList)
            {
                // Paths already in the project are skipped, so dropping the same files again adds
                // nothing.
                if (Source.ContainsMediaPath(path))
                    continue;

                var ext = System.IO.Path.GetExtension(path).ToLower();
                if (supportedVideoExtensions.Contains(ext))
                    videoPathList.Add(path);
                else if (supportedAudioExtensions.Contains(ext))
                    audioPathList.Add(path);
            }
            // Video is added before audio, each through its bin's own command so each step can be
            // undone.
            if (videoPathList.Count > 0)
            {
                if (!String.IsNullOrEmpty(binName))
                {
                    // The suffix is added only when audio is also present, so a folder holding
                    // just video gives a bin named exactly after the folder.
                    var suffix = (audioPathList.Count > 0 ? " video" : "");
                    binName += suffix;
                }
                // FindEmptyBinOrCreate may rename an existing empty bin to this name or create a
                // bin with it.
                var videoBin = FindEmptyBinOrCreate(WELSATROMediaType.Video, binName);
                var newVideoMediaFilesInfo = new BinItemModel.NewMediaFilesInfo(videoBin.Source.Index, null, videoPathList, false);
                var videoMediaInfo = videoBin.DroppedMediaInfoToMediaCreationInfo(newVideoMediaFilesInfo);
                videoBin.AddMediaToBinCommand.ExecuteWithActionData(videoMediaInfo);
            }
            if (audioPathList.Count > 0)
            {
                if (!String.IsNullOrEmpty(binName))
                {
                    var suffix = (videoPathList.Count > 0 ? " audio" : "");
                    binName += suffix;
                }
                var audioBin = FindEmptyBinOrCreate(WELSATROMediaType.Audio, binName);
                var newAudioMediaFilesInfo = new BinItemModel.NewMediaFilesInfo(audioBin.Source.Index, null, audioPathList, false);
                var audioMediaInfo = audioBin.DroppedMediaInfoToMediaCreationInfo(newAudioMediaFilesInfo);
                audioBin.AddMediaToBinCommand.ExecuteWithActionData(audioMediaInfo);
            }

            // Used by AddMediaToProject to decide whether a folder counts for renaming the
            // project.
            return (videoPathList.Count > 0 && audioPathList.Count > 0);
        }

        /// <summary>
        /// Returns its input; AddMediaToProject records the nested commands that actually change
        /// the project.
        /// </summary>
        private BinItemModel.NewMediaFilesInfo UndoAddMediaToProject(BinItemModel.NewMediaFilesInfo newMediaInfo)
        {
            return newMediaInfo;
        }

        /// <summary>
        /// Fitting needs a project duration with a positive value.
        /// </summary>
        public bool CanTimelineFit()
        {
            return Source.Duration.value > 0;
        }

        /// <summary>
        /// Returns the scale before fitting so the reverse action can restore it; the timeline
        /// performs the fit on receiving the message.
        /// </summary>
        private double? TimelineFit(bool? unused)
        {
            if (!CanTimelineFit())
                return null;
            // Read before the message is sent, because the timeline changes PixelsPerSecond while
            // handling it.
            double scale = TimelineModel.PixelsPerSecond;
            var msg = new TimelineActionMessage(Actions.Fit);
            Messenger.Default.Send<TimelineActionMessage>(msg, Source);
            return scale;
        }

        /// <summary>
        /// Puts back the saved pixels-per-second value; null means there is nothing to restore.
        /// </summary>
        private bool? RestoreTimelineScaling(double? scale)
        {
            if (!scale.HasValue)
                return null;

            TimelineModel.PixelsPerSecond = scale.Value;
            return true;
        }

        /// <summary>
        /// Records a snapshot, then refreshes the layout, so the refresh becomes an undoable step.
        /// </summary>
        private TimelineState RefreshTimeline(bool? unused)
        {
            var state = SaveTimelineState(true);
            Source.RefreshTimelineLayout();
            return state;
        }
        
        /// <summary>
        /// The step and default are constants exposed through read-only properties for the view.
        /// </summary>
        private const double kWaveformZoomStep = 0.3;
        public double WaveformZoomStep
        {
            get
            {
                return kWaveformZoomStep;
            }
        }

        private const double kWaveformZoomDefault = -1.0;
        public double WaveformZoomDefault
        {
            get
            {
                return kWaveformZoomDefault;
            }
        }

        /// <summary>
        /// The setter does not clamp the value to WaveformZoomMin or WaveformZoomMax.
        /// </summary>
        private double waveformZoom = kWaveformZoomDefault;
        public double WaveformZoom
        {
            get
            {
                return waveformZoom;
            }
            set
            {
                waveformZoom = value;

                RaisePropertyChanged("WaveformZoom");
            }
        }

        /// <summary>
        /// Bounds are stored and notified only; this class does not enforce them.
        /// </summary>
        private double waveformZoomMax = 0.8;
        public double WaveformZoomMax
        {
            get
            {
                return this.waveformZoomMax;
            }
            set
            {
                this.waveformZoomMax = value;
                RaisePropertyChanged("WaveformZoomMax");
            }
        }

        private double waveformZoomMin = -4.0;
        public double WaveformZoomMin
        {
            get
            {
                return this.waveformZoomMin;
            }
            set
            {
                this.waveformZoomMin = value;
                RaisePropertyChanged("WaveformZoomMin");
            }
        }

        /// <summary>
        /// Always false, so the timeline player is always used and the column widths below never
        /// change.
        /// </summary>
        public bool UseMediaPlayer
        {
            get
            {
                return false;
            }
        }

        public bool UseMediaTimelinePlayer
        {
            get
            {
                return !UseMediaPlayer;
            }
        }

        /// <summary>
        /// Auto-sized column while the plain player is unused, a star share otherwise;
        /// MediaTimelinePlayerColumnWidth is the mirror image.
        /// </summary>
        public System.Windows.GridLength MediaPlayerColumnWidth
        {
            get
            {
                var width = new System.Windows.GridLength(0, System.Windows.GridUnitType.Auto);
                if (this.UseMediaPlayer)
                {
                    width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star);
                }
                return width;
            }
        }

        public System.Windows.GridLength MediaTimelinePlayerColumnWidth
        {
            get
            {
                var width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star);
                if (this.UseMediaPlayer)
                {
                    width = new System.Windows.GridLength(0, System.Windows.GridUnitType.Auto);
                }
                return width;
            }
        }

        /// <summary>
        /// Reads the project's end time from Source on each access.
        /// </summary>
        public CMTime End
        {
            get
            {
                return Source.End;
            }
        }

        /// <summary>
        /// Delegates to the root with false as the argument.
        /// </summary>
        public void HandleRequestSyncTempFolder()
        {
            ViewModelRoot.SelectSyncTempFolder(false);
        }

        /// <summary>
        /// Builds a MediaFolderManaged for the given paths with flags for the allowed media types.
        /// A single folder and nothing else is scanned as that folder; any other mix is scanned as
        /// a list of paths. onlyProbe is passed through for a quick check instead of a full scan.
        /// </summary>
        private MediaFolderManaged getMediaFolder(List<string> paths, WELSATROMediaType? mediaType, bool addToBin, bool onlyProbe)
        {
            // Any path that is not an existing folder counts as a file, including paths that do
            // not exist.
            int files = 0; // # non directories
            int dirs = 0; // # directories
            foreach (var p in paths)
            {
                if (Directory.Exists(p))
                    dirs++;
                else
                    files++;
            }
            // With no media type both video and audio flags are set; a type restricts them to that
            // kind.
            var extensions = WELSATROMediaBin.SupportedFileExtensions(mediaType);
            // The no-cache flag is always set and the type flags are added to it.
            EnumMediaFolderType folderType = EnumMediaFolderType.kFolderHasNoCacheDir;
            if (!mediaType.HasValue || mediaType == WELSATROMediaType.Video)
                folderType = folderType | EnumMediaFolderType.kFolderIsVideoDir | EnumMediaFolderType.kFolderIsVideoFile;
            if (!mediaType.HasValue || mediaType == WELSATROMediaType.Audio)
                folderType = folderType | EnumMediaFolderType.kFolderIsAudioDir | EnumMediaFolderType.kFolderIsAudioFile;
            // The project-root flag is added only when the drop does not target a bin.
            if (!addToBin)
                folderType = folderType | EnumMediaFolderType.kFolderIsProjectRoot;

            // One folder alone gives the folder constructor; two folders, or a folder with files,
            // go as a list.
            if (dirs == 1 && files == 0)
                return new MediaFolderManaged(paths[0], extensions, folderType, onlyProbe);
            else
                return new MediaFolderManaged(paths.AsReadOnly(), extensions, folderType, onlyProbe);
        }

        /// <summary>
        /// Quick check whether a drop or picker selection would add anything: probes the paths
        /// against the target bin's type when the index is in range, else against all types, and
        /// accepts when media is found.
        /// </summary>
        public bool WillReceiveDroppedFiles(BinItemModel.NewMediaFilesInfo droppedMediaInfo)
        {
            // Imported projects refuse only an empty list here; other imported drops are refused
            // later by AddMediaToProject.
            if (IsImported && droppedMediaInfo.PathList.Count == 0)
                return false;

            WELSATROMediaType? targetMediaType = null;
            // Indices outside MediaBins, such as the -1 used by pickers, mean no target bin.
            bool addToBin = null != droppedMediaInfo.TargetBinIndex && 0 <= droppedMediaInfo.TargetBinIndex.Value && droppedMediaInfo.TargetBinIndex < MediaBins.Count;
            if (addToBin)
            {
                targetMediaType = MediaBins[droppedMediaInfo.TargetBinIndex.Value].MediaType;
            }
            // Passes true for onlyProbe so the check stays light.
            var mediaFolder = getMediaFolder(droppedMediaInfo.PathList, targetMediaType, addToBin, true);
            return !mediaFolder.IsEmpty();
        }

        /// <summary>
        /// Drop handler for the view: runs the add through AddMediaToProjectCommand so it is
        /// recorded for undo. The argument must be a NewMediaFilesInfo.
        /// </summary>
        public void DropMediaCommandCallback(object arg)
        {
            BinItemModel.NewMediaFilesInfo info = (BinItemModel.NewMediaFilesInfo)arg; 
            AddMediaToProjectCommand.ExecuteWithActionData(info);
        }

        /// <summary>
        /// Lists up to five ignored file names and adds "..." when more remain: seven files give
        /// five names and an ellipsis. The wording is singular for one file, and " for this bin" is
        /// appended when adding to a bin.
        /// </summary>
        private void WarnAboutIgnoredFiles(List<string> ignoredFiles, bool addedToBin)
        {
            string msg = "\n";
            int i = 0;
            // Only file names are shown, not full paths.
            for (; i < ignoredFiles.Count && i < 5; i++)
                msg += "\n  " + System.IO.Path.GetFileName(ignoredFiles[i]);
            if (i < ignoredFiles.Count)
                msg += "\n  ...";
            string ignoreMsg = null;
            if (ignoredFiles.Count == 1)
                ignoreMsg = "A file was ignored because it is not a supported type";
            else
                ignoreMsg = "Some files were ignored because they are not a supported type";
            if (addedToBin)
                ignoreMsg += " for this bin";
            ignoreMsg = string.Format("{0}:{1}", ignoreMsg, msg);
            var dialogMsg = new DialogMessage(ignoreMsg, null);
            dialogMsg.Caption = "PluralEyes 3.5";
            dialogMsg.Icon = MessageBoxImage.Exclamation;
            Messenger.Default.Send<DialogMessage>(dialogMsg, "ixreraMessageBox");
        }

        /// <summary>
        /// Returns the first empty bin of the given type, renaming it when a name is given and no
        /// bin has it yet; otherwise creates a bin through AddBinCommand and returns
        /// CurrentMediaBin, which AddMediaBin has just set to the new bin.
        /// </summary>
        private BinItemModel FindEmptyBinOrCreate(WELSATROMediaType binType, string binName)
        {
            foreach (var bin in MediaBins)
            {
                if (bin.MediaSet.Count == 0 && bin.MediaType == binType)
                {
                    // A name already taken by another bin is skipped and the empty bin keeps its
                    // name.
                    if (false == String.IsNullOrEmpty(binName) && GetBinItemByName(binName) == null)
                    {
                        bin.RenameBinCommand.ExecuteWithActionData(binName);
                    }
                    return bin;
                }
            }
            // If a bin with that name already exists, the new bin is still created with the given
            // name.
            AddBinCommand.ExecuteWithActionData(new BinCreationInfo(binType, WELSATROMediaBin.BinNamePrefixType.Auto, binName));
            return CurrentMediaBin;
        }

        /// <summary>
        /// Names the project after the file, serializes it and, on success, drops the old autosave,
        /// records the path and resets the undo context, which clears the dirty state. On failure
        /// the old name comes back and nothing else changes.
        /// </summary>
        public void SaveAsFile(string savedPath)
        {
            var oldName = Name;
            // The name is set before serializing so the saved file holds the new name.
            Name = Path.GetFileNameWithoutExtension(savedPath);
            if (!SerializeProject(savedPath))
            {
                Name = oldName;
                return;
            }
            // The autosave is removed under the old name, which is the name it was stored with.
            ViewModelRoot.DeleteLastAutoSave(this, oldName, true);
            SavedPath = savedPath;
            ViewModelRoot.RecentFiles.AddPath(savedPath);
            // The history is reset after saving, so the saved state counts as clean.
            UndoContext.ResetContext(true);
        }

        /// <summary>
        /// Writes Source to the file with BinaryFormatter, replacing any existing file, and returns
        /// true on success; any exception is logged and gives false.
        /// </summary>
        public bool SerializeProject(string fileName)
        {
            try
            {
                System.Runtime.Serialization.IFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                System.IO.Stream stream = new System.IO.FileStream(fileName, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None);

                // Locks on Source during serialization so other code locking on Source cannot
                // change it while it is written.
                lock (Source)
                {
                    formatter.Serialize(stream, Source);
                }

                stream.Close();
                return true;
            }
            catch (Exception e)
            {
                // Errors such as an unwritable path or a type that cannot be serialized end up
                // here.
                PrileFen.PLogUtil.PDatedLog(e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Counts clip groups of the unsynced type rather than clips; MarkMediaAs gives each marked
        /// clip its own group, so these counts match for clips marked that way.
        /// </summary>
        public int NumberOfUnsyncedClips
        {
            get
            {
                int count = 0;
                var clipGroups = Source.ClipGroups;
                foreach (var clipGroup in clipGroups)
                {
                    if (WELSATROClipGroupType.kClipGroupTypeUnSynced == clipGroup.ClipGroupType)
                        count++;
                }
                return count;
            }
        }

        /// <summary>
        /// These tooltips explain the restriction for imported projects and otherwise give the
        /// normal hint; AddRemoveToolTip gives null for projects that are not imported.
        /// </summary>
        public string AddRemoveToolTip
        {
            get
            {
                if (IsImported)
                    return "Adding or removing bins or media is not supported for an imported project.\nMake any necessary changes prior to importing.";
                return null;
            }
        }

        public string AddMediaToProjectToolTip
        {
            get
            {
                if (IsImported)
                    return "Adding media to an imported project is not supported.\nMake any necessary changes prior to importing.";
                else
                    return "Add media files to project in new bin(s)";
            }
        }

        public string AddMediaToBinToolTip
        {
            get
            {
                if (IsImported)
                    return "Adding media to an imported project is not supported.\nMake any necessary changes prior to importing.";
                else
                    return "Add files to selected media bin";
            }
        }

        public string AddTakesToolTip
        {
            get
            {
                if (IsImported)
                    return "Adding takes to an imported project is not supported.\nMake any necessary changes prior to importing.";
                else
                    return "Add takes in new bins (one file per bin)";
            }
        }

        public string DeleteMediaFromBinToolTip
        {
            get
            {
                if (IsImported)
                    return "Removing media from an imported project is not supported.\nMake any necessary changes prior to importing.";
                else
                    return "Remove selected item(s) from media bin";
            }
        }

        public string AddCameraBinToolTip
        {
            get
            {
                if (IsImported)
                    return "Adding bins to an imported project is not supported.\nMake any necessary changes prior to importing.";
                else
                    return "Add a new camera bin";
            }
        }

        public string AddAudioBinToolTip
        {
            get
            {
                if (IsImported)
                    return "Adding bins to an imported project is not supported.\nMake any necessary changes prior to importing.";
                else
                    return "Add a new audio bin";
            }
        }

        public string DeleteBinToolTip
        {
            get
            {
                if (IsImported)
                    return "Removing bins from an imported project is not supported.\nMake any necessary changes prior to importing.";
                else
                    return "Delete selected bin(s)";
            }
        }
    }
}
