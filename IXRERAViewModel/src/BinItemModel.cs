/*
 * Wraps one media bin as a view model and keeps a MediaSet of MediaItemModel wrappers in step with
 * the bin's own media collection. The constructor and OnMediaSetCollectionChanged create these
 * wrappers, and the collection handler also adds and removes the matching segments on the bin's
 * timeline track. Rename, add, delete, gain and ordering run as undoable commands in the project's
 * shared undo context. Their type parameters pair each action with its inverse: AddMedia returns
 * the indices that DeleteMedia takes, and DeleteMedia returns the creation infos that AddMedia
 * takes. Property changes on the bin feed the summary texts shown for the bin.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Media;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;

using CMTimeManaged;
using TimelineControl;
using TimelineControl.Messages;
using WELSATROModel.Interfaces;
using WELSATROModel;
using UndoRedoFramework;
using PrileFen;

using IXRERAViewModel.Messages;



namespace IXRERAViewModel
{
  public class BinItemModel : ViewModelBase, IDisposable
  {   
    /// <summary>
    /// Holds what is needed to create one media item. DeleteMedia fills every field so that
    /// AddMedia can recreate the same media on undo. A drop fills only the path and, under custom
    /// ordering, the index.
    /// </summary>
    public class MediaCreationInfo
    {
      public string   Path;
      public int?     Index;
      public string   MediaUUID;
      public string   ClipGroupUUID;
      public CMTime   ClipGroupAbsStart;
      public CMTime   MediaRelStart;
      public WELSATROClipGroupType ClipGroupType;

      public MediaCreationInfo( string path, int? index = null, string mediaUUID = null, string clipGroupUUID = null,
                                CMTime clipGroupAbsStart = null, CMTime mediaRelStart = null, 
                                WELSATROClipGroupType clipGroupType = WELSATROClipGroupType.kClipGroupTypeUnexamined )
      {
        Path = path;
        Index = index;
        MediaUUID = mediaUUID;
        ClipGroupUUID = clipGroupUUID;
        // Null times become kCMTimeZero, so ClipGroupAbsStart and MediaRelStart are never null
        // after construction.
        ClipGroupAbsStart = clipGroupAbsStart == null ? CMTime.kCMTimeZero : clipGroupAbsStart;
        MediaRelStart = mediaRelStart == null ? CMTime.kCMTimeZero : mediaRelStart;
        ClipGroupType = clipGroupType;
      }
    }

    /// <summary>
    /// Describes files dropped or picked for a bin. DroppedMediaInfoToMediaCreationInfo reads only
    /// InsertionIndex and PathList.
    /// </summary>
    public class NewMediaFilesInfo
    {
      public int?         TargetBinIndex;
      public int?         InsertionIndex;
      public List<string> PathList;
      public bool         AddAsTakes;
      public NewMediaFilesInfo( int? targetBinIndex, int? insertionIndex, List<string> pathList, bool addAsTakes = false )
      {
        this.TargetBinIndex = targetBinIndex;
        this.InsertionIndex = insertionIndex;
        this.PathList = pathList;
        this.AddAsTakes = addAsTakes;
      }
    }
    
    /// <summary>
    /// One object carries both values, so the same instance serves ChangeDbGain on execute and
    /// UndoChangeDbGain on undo.
    /// </summary>
    public class DbGainCommandArgs
    {
      public double DbGainNew { get; set; }
      public double DbGainPrev { get; set; }
    }

    /// <summary>
    /// Holds an ordering option string and the primary paths in the order OrderMedia should apply.
    /// </summary>
    public class OrderMediaCommandArgs
    {
      public string OrderingOption { get; set; }
      public List<string> MediaList { get; set; }
    }

    #region Properties

    public string Name
    {
      get { return Source.Name; }
    }
    
    private string _mediaCountText;
    public string MediaCountText
    {
      get { return _mediaCountText; }
      internal set { _mediaCountText = value; RaisePropertyChanged("MediaCountText"); }
    }

    private string _frameRateText;
    public string FrameRateText
    {
      get { return _frameRateText; }
      internal set
      {
        // The value is stored only for video bins. Other bins keep their previous text but still
        // raise the change notification.
        if (this.MediaType == WELSATROMediaType.Video)
        {
          _frameRateText = value; 
        }
        RaisePropertyChanged("FrameRateText");
      }
    }

    private string _audioSampleRateText;
    public string AudioSampleRateText
    {
      get { return _audioSampleRateText; }
      internal set
      {
        // The value is stored only for audio bins, which mirrors FrameRateText.
        if (this.MediaType == WELSATROMediaType.Audio)
        {
          _audioSampleRateText = value; 
        }
        RaisePropertyChanged("AudioSampleRateText");
      }
    }

    public bool IsNotOK
    {
      get { return m_bIsNotOK; }
      set { m_bIsNotOK = value; RaisePropertyChanged("IsNotOK"); }
    }
    protected bool m_bIsNotOK = false;

    public ProjectItemModel ParentProject { get; internal set; }
    public ObservableCollection<MediaItemModel> MediaSet { get; set; }

    public UndoableDelegateCommand<string, string>                           RenameBinCommand { get; set; }
    public RelayCommand                                                      TimelineZoomMinusCommand { get; set; }
    public RelayCommand                                                      TimelineZoomPlusCommand { get; set; }
    public UndoableDelegateCommand<List<MediaCreationInfo>, List<int>>       AddMediaToBinCommand { get; set; }
    public UndoableDelegateCommand<List<int>, List<MediaCreationInfo>>       DeleteMediaCommand { get; set; }
    public UndoableDelegateCommand<DbGainCommandArgs, DbGainCommandArgs>     ChangeDbGainCommand { get; set; }
    public UndoableDelegateCommand<OrderMediaCommandArgs, OrderMediaCommandArgs> OrderMediaCommand { get; set; }

    #endregion

    #region Constructor / Desctructor

    public BinItemModel(ProjectItemModel parent, IPDNMediaBin source)
    {
      this.ParentProject = parent;
      this.Source = source;

      this.MediaSet = new ObservableCollection<MediaItemModel>();
      this.Source.CollectionChanged += OnMediaSetCollectionChanged;

      // Any sort order other than by-name is shown as custom ordering.
      this.OrderingOption = Source.SortOrder == WELSATROSortOrder.kWELSATROOrderByName ? kOrderByFileName : kOrderByCustom;

      // The existing media are wrapped in the bin's order, so MediaSet indices match the bin's
      // indices. OnMediaSetCollectionChanged relies on this when it inserts and removes by index.
      foreach (WELSATROMedia mw in source.MediaSet)
      {
        this.MediaSet.Add(new MediaItemModel(this, mw));
      }

      source.PropertyChanged += OnMediaBinPropertyChanged;

      // Each command takes an argument-producing delegate, the action, an optional can-execute
      // check, the undo action, a label and the project's undo context. RenameBin and OrderMedia
      // act as their own undo because each returns the state it replaced.
      this.RenameBinCommand = new UndoableDelegateCommand<string, string>(RequestNewBinName, RenameBin, null, RenameBin, "Rename Bin", ParentProject.UndoContext);
      this.AddMediaToBinCommand = new UndoableDelegateCommand<List<MediaCreationInfo>, List<int>>(null, AddMedia, CanAddMedia, DeleteMedia, "Add Media", ParentProject.UndoContext);
      this.DeleteMediaCommand = new UndoableDelegateCommand<List<int>, List<MediaCreationInfo>>(GetSelectedMediaIndices, DeleteMedia, CanDeleteMedia, AddMedia, "Delete Media", ParentProject.UndoContext);      
      this.ChangeDbGainCommand = new UndoableDelegateCommand<DbGainCommandArgs, DbGainCommandArgs>(PrepareChangeDbGain, ChangeDbGain, null, UndoChangeDbGain, "Change dB Gain", ParentProject.UndoContext);
      this.OrderMediaCommand = new UndoableDelegateCommand<OrderMediaCommandArgs, OrderMediaCommandArgs>(GetMediaOrderCommandArgs, OrderMedia, CanOrderMedia, OrderMedia, "Media Ordering", ParentProject.UndoContext);

      // Fills the count, rate and channel texts from the media wrapped above.
      BuildSummarizationInfo();
    }

    ~BinItemModel()
    {
      this.Dispose(false);
    }

    public void Dispose()
    {
      this.Dispose(true);
      GC.SuppressFinalize(this);
    }

    private bool disposed = false;
    /// <summary>
    /// Unhooks both bin events, disposes every wrapper and three of the commands, and logs any
    /// exception instead of throwing. The disposed flag makes later calls do nothing.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      if (!disposed)
      {
        if (disposing)
        {
          // dispose managed state (managed objects).

          try
          {
            this.Source.CollectionChanged -= OnMediaSetCollectionChanged;
            // The loop runs over a copy, so MediaSet can change while wrappers are disposed
            // without breaking the enumeration.
            List<MediaItemModel> removeThese = new List<MediaItemModel>(this.MediaSet);
            foreach (MediaItemModel mediaModel in removeThese)
            {
              mediaModel.Dispose();
            }

            this.AddMediaToBinCommand.Dispose();
            this.DeleteMediaCommand.Dispose();
            this.ChangeDbGainCommand.Dispose();
            this.Source.PropertyChanged -= OnMediaBinPropertyChanged;
          }
          catch (Exception outerEx)
          {
            PLogUtil.PDatedLog(outerEx.ToString());
          }

        }

        disposed = true;
      }
    }
    #endregion Constructor / Desctructor

    #region Gain
    #region dB Gain property

    /// <summary>
    /// Staging field that PrepareChangeDbGain hands to ChangeDbGainCommand when the command
    /// executes without an argument.
    /// </summary>
    DbGainCommandArgs gainCommandArgs;
    
    double _gain_dB_prev = 0.0;
    bool _gain_dB_changing = false;

    /// <summary>
    /// Has two modes. While gain_dB_changing is true, each value goes straight to the bin with no
    /// undo entry. Otherwise one undoable command is recorded: at gain 0, setting 6 records {New 6,
    /// Prev 0}, and undo restores 0.
    /// </summary>
    public double gain_dB
    {
      get { return Source.Gain_dB; }
      set
      {
        double newValue = value;

        if (this.gain_dB_changing)
        {
          Source.Gain_dB = newValue;
          this.RaisePropertyChanged("gain_dB");
        }
        else
        {
          gainCommandArgs = new DbGainCommandArgs { DbGainNew = newValue, DbGainPrev = Source.Gain_dB };

          ChangeDbGainCommand.Execute();  
        }
      }
    }
    public DbGainCommandArgs PrepareChangeDbGain()
    {
      return gainCommandArgs;
    }
    public DbGainCommandArgs ChangeDbGain(DbGainCommandArgs gains)
    {
      Source.Gain_dB = gains.DbGainNew;

      this.RaisePropertyChanged("gain_dB");

      return gains;
    }
    public DbGainCommandArgs UndoChangeDbGain(DbGainCommandArgs gains)   // the same as ChangeDbGain except Prev is used instead of New
    {
      Source.Gain_dB = gains.DbGainPrev;

      this.RaisePropertyChanged("gain_dB");

      return gains;
    }

    /// <summary>
    /// Brackets a continuous adjustment into a single undo step. Setting true captures the starting
    /// gain. Setting false records the start and end values: a drag from -3 through -1 and 2 to 5
    /// yields one command {New 5, Prev -3}, which re-applies 5 harmlessly.
    /// </summary>
    public bool gain_dB_changing
    {
      get { return _gain_dB_changing; }
      set
      {
        _gain_dB_changing = value;

        if (this._gain_dB_changing)
        {
          _gain_dB_prev = this.Source.Gain_dB;
        }
        else
        {
          gainCommandArgs = new DbGainCommandArgs { DbGainNew = Source.Gain_dB, DbGainPrev = _gain_dB_prev };

          ChangeDbGainCommand.Execute();
        }
      }
    }

    /// <summary>
    /// These limits are exposed for the UI only; the gain_dB setter does not clamp to them.
    /// </summary>
    double dbGainMax = 24.0;
    public double DbGainMax
    {
      get { return (dbGainMax); }
      set { dbGainMax = value; RaisePropertyChanged("DbGainMax"); }
    }

    double dbGainMin = -40.0;
    public double DbGainMin
    {
      get { return (dbGainMin); }
      set { dbGainMin = value; RaisePropertyChanged("DbGainMin"); }
    }

    #endregion dB Gain property

    #endregion Gain

    public bool IsMultiSelected { get; set; }
    public bool IsMultiSelected2 { get; set; }

    /// <summary>
    /// These strings are both the displayed choices and the values compared with Equals in the
    /// ordering logic, so any change must keep them matching.
    /// </summary>
    private const string kOrderByFileName = "Order by file name";
    private const string kOrderByCustom = "Custom ordering";
    private static List<string> orderingOptions = new List<string>(){kOrderByFileName, kOrderByCustom};

    /// <summary>
    /// Keeps the value from before the latest set. OrderMedia uses it to build the option it
    /// restores on undo.
    /// </summary>
    private string prevSelectedOrdering;
    private string selectedOrdering;
    public string OrderingOption
    {
      get { return(selectedOrdering);}
      set
      {
        prevSelectedOrdering = selectedOrdering;
        selectedOrdering = value;
        this.RaisePropertyChanged("OrderingOption");
      }
    }

    public List<string> OrderingOptions
    {
      get { return(orderingOptions); }
    }

    public WELSATROMediaType MediaType
    {
      get { return (this.Source.MediaType); }
    }

    public bool IsAudio
    {
      get { return (WELSATROMediaType.Audio == this.MediaType); }
    }

    public bool IsVideo
    {
      get { return (WELSATROMediaType.Video == this.MediaType); }
    }

    uint m_numberOfAudioChannels = 0;
    public uint NumberOfAudioChannels
    {
      get { return m_numberOfAudioChannels; }
      set
      {
        m_numberOfAudioChannels = value;
        this.RaisePropertyChanged("NumberOfAudioChannels");
      }
    }

    public IPDNMediaBin Source { get; internal set; }

    #region Media Bin (IPDNMediaBin) Wrapping
    /// <summary>
    /// RenameMessage's callback sets newName, so the name is known only if the receiver invokes the
    /// callback before Send returns. A blank or cancelled answer gives null. A name already used by
    /// another bin plays a sound and asks again recursively, until the answer is unique or blank.
    /// </summary>
    private string RequestNewBinName()
    {
      string newName = null;
      Messenger.Default.Send<RenameMessage>(new RenameMessage("Rename Bin", this.Name, msg => { newName = msg.NewName; }));
      
      if (String.IsNullOrWhiteSpace(newName))
      {
        return null;
      }

      if (this.ParentProject.GetBinItemByName(newName) != null)
      {
        SystemSounds.Asterisk.Play();
        return RequestNewBinName();
      }

      return newName;
    }

    /// <summary>
    /// Keeps the bins of one media type sorted by name. It scans from the first bin of this type
    /// until it meets a different type or a name not less than newName. Example: video bins [A, C,
    /// E]; renaming A to D stops at E (2). Because A sits before that spot, the index drops to 1,
    /// and the move gives [C, D, E]. The result is the previous name, or null if the name is taken.
    /// </summary>
    private string RenameBin(string newName)
    {
      BinItemModel alreadyExistentBin = this.ParentProject.GetBinItemByName(newName);
      if (alreadyExistentBin != null)
      {
        return null;
      }

      string prevName = Name;

      // First() cannot fail here, because this bin itself has the matching media type.
      BinItemModel firstMatchingBin = this.ParentProject.MediaBins.Where(b => b.MediaType == this.MediaType).First();
      int insertionIdx = this.ParentProject.MediaBins.IndexOf(firstMatchingBin);
      for (; insertionIdx < ParentProject.MediaBins.Count; insertionIdx++)
      {
        if (this.MediaType != ParentProject.MediaBins[insertionIdx].MediaType)
        {
          break;
        }
        if (newName.CompareTo(this.ParentProject.MediaBins[insertionIdx].Name) <= 0)
        {
          break;
        }
      }
      // Moving this bin out of a lower position shifts every later bin down one place, so the
      // target index is reduced to match.
      insertionIdx -= insertionIdx > this.ParentProject.MediaBins.IndexOf(this) ? 1 : 0;

      if (insertionIdx != this.ParentProject.MediaBins.IndexOf(this))
      {
        this.ParentProject.Source.MoveBin(this.Source.Index, insertionIdx);
      }

      this.Source.Name = newName;
      RaisePropertyChanged("Name");

      TimelineTrack associatedTrack = ParentProject.TimelineModel.Tracks.Where(t => t.associatedBin == this.Source).FirstOrDefault();
      associatedTrack.BroadcastRename();

      // Selects the bin at its new position, which is this bin after the move.
      this.ParentProject.CurrentMediaBin = this.ParentProject.MediaBins[insertionIdx];

      return prevName;
    }

    /// <summary>
    /// Null or an empty path list gives null. Under custom ordering, the paths get consecutive
    /// indices from InsertionIndex: 3 with three paths gives 3, 4 and 5. Under by-name ordering,
    /// every index stays null so that InsertMedia finds each sorted position.
    /// </summary>
    public List<MediaCreationInfo> DroppedMediaInfoToMediaCreationInfo(NewMediaFilesInfo droppedMediaInfo)
    {
      if (droppedMediaInfo == null || droppedMediaInfo.PathList.Count == 0)
      {
        return null;
      }

      List<MediaCreationInfo> mediaCreationInfoList = new List<MediaCreationInfo>();
      
      int? idx = (this.selectedOrdering.Equals(kOrderByCustom)) ? droppedMediaInfo.InsertionIndex : (int?)null;
      foreach (var mediaUrl in droppedMediaInfo.PathList)
      {
        mediaCreationInfoList.Add( new MediaCreationInfo(path:                      mediaUrl, 
                                                         index:                     idx, 
                                                         mediaUUID:                 null,
                                                         clipGroupUUID:             null, 
                                                         clipGroupAbsStart:         null, 
                                                         mediaRelStart:             null,
                                                         clipGroupType:             WELSATROClipGroupType.kClipGroupTypeUnexamined) );
        if ( idx != null )
        {
          idx = idx + 1;
        }
      }

      return mediaCreationInfoList;
    }

    /// <summary>
    /// Builds a file-dialog filter string. If the list held .wav and .mp3, the result is "Media
    /// Files (*.wav;*.mp3)|*.wav;*.mp3|All files (*.*)|*.*"; the trailing semicolons are trimmed
    /// off. With no extensions the result is null.
    /// </summary>
    public static string BuildFilterForFileBrowsing(WELSATROMediaType? mediaType)
    {
      string filter = null;

      ReadOnlyCollection<string> supportedFileExtensions = WELSATROMediaBin.SupportedFileExtensions(mediaType);

      if (supportedFileExtensions != null && supportedFileExtensions.Count > 0)
      {
        var buildingFilterString = "Media Files (";
        var buildingExtensionString = "";

        foreach (var ext in supportedFileExtensions)
        {
          buildingFilterString += "*" + ext + ";";
          buildingExtensionString += "*" + ext + ";";
        }
        buildingFilterString = buildingFilterString.Remove(buildingFilterString.Length - 1);
        buildingExtensionString = buildingExtensionString.Remove(buildingExtensionString.Length - 1);

        filter = buildingFilterString + ")|" + buildingExtensionString +
                      "|All files (*.*)|*.*";
      }

      return filter;
    }

    private bool CanAddMedia()
    {
      return ParentProject.CanAddMediaToBin();
    }

    private bool CanDropMedia(NewMediaFilesInfo info)
    {
      return !ParentProject.IsImported;
    }

    /// <summary>
    /// Saves the timeline state and clears the selection in every bin. It makes this bin current
    /// unless two-up mode already shows it as one of the two current bins. Any path already used by
    /// a subclip in any bin is skipped. Null input returns null before any state is saved.
    /// </summary>
    public List<int> AddMedia(List<MediaCreationInfo> mediaList)
    {
      if (mediaList == null)
      {
        return null;
      }

      this.ParentProject.SaveTimelineStateCommand.Execute();

      if (!ParentProject.TwoUpMode || (this != ParentProject.CurrentMediaBin && this!=ParentProject.CurrentMediaBin2) )
      {
        this.ParentProject.CurrentMediaBin = this;
      }

      foreach (BinItemModel mediaBin in ParentProject.MediaBins)
      {
        mediaBin.SelectAll(false);
      }

      bool alreadyExists;
      List<MediaItemModel> addedMediaItemList = new List<MediaItemModel>();
      // The alreadyExists flag breaks out of all four nested loops at the first subclip whose path
      // matches.
      foreach (MediaCreationInfo newMediaInfo in mediaList)
      { 
        alreadyExists = false;
        foreach (BinItemModel mb in ParentProject.MediaBins)
        {
          foreach (MediaItemModel mediaItem in mb.MediaSet)
          {
            foreach(var subTrack in mediaItem.Source.SubTracks)
            {
              foreach (var subClip in subTrack.SubClips)
              {
                  if (subClip.Path == newMediaInfo.Path)
                  {
                    alreadyExists = true;
                    break;
                  }
              }

              if( alreadyExists )
              {
                break;
              }
            }

            if (alreadyExists )
            {
              break;
            }
          }

          if (alreadyExists)
          {
              break;
          }
        }

        if (alreadyExists == true)
        {
            continue;
        }

        // InsertMedia also returns null for a path the project already holds, so such entries are
        // left out of the result.
        MediaItemModel mediaItemModel = InsertMedia(newMediaInfo);
        if (mediaItemModel != null)
        {
          addedMediaItemList.Add(mediaItemModel);
        }

      }

      List<int> returnedMediaIndices = new List<int>();
      // Indices are read only after every insertion, because inserting a later item can shift the
      // position of an earlier one.
      foreach (MediaItemModel mi in addedMediaItemList)
      {
        returnedMediaIndices.Add(this.MediaSet.IndexOf(mi));
      }

      ParentProject.Source.RefreshTimelineLayout();
      return returnedMediaIndices;
    }

    /// <summary>
    /// Returns the positions of multi-selected items in ascending order. DeleteMediaCommand uses
    /// this list as its argument.
    /// </summary>
    public List<int> GetSelectedMediaIndices()
    {
      List<int> selectedIndices = new List<int>();

      foreach (MediaItemModel mi in MediaSet)
      {
        if (mi.IsMultiSelected)
        {
          selectedIndices.Add(MediaSet.IndexOf(mi));
        }
      }

      return selectedIndices;
    }

    /// <summary>
    /// Resolves the indices to wrappers first, because disposing a media can remove items from
    /// MediaSet and shift the remaining indices. For each item it records path, index, UUIDs,
    /// clip-group start and type, and media start, in reverse of the removal order. The removals
    /// are bracketed as one bulk change on the player.
    /// </summary>
    public List<MediaCreationInfo> DeleteMedia(List<int> selectedMedia)
    {
      this.ParentProject.SaveTimelineStateCommand.Execute();

      List<MediaCreationInfo> info = new List<MediaCreationInfo>();

      List<MediaItemModel> toRemove = new List<MediaItemModel>();
      foreach (int idx in selectedMedia)
      {
        toRemove.Add(this.MediaSet[idx]);
      }

      this.ParentProject.TimelinePlayerViewModel.StartBulkChange();

      foreach (MediaItemModel mi in toRemove)
      {
        IPDNClipGroup clipGroup = mi.Source.ClipGroup;
        info.Insert(0, new MediaCreationInfo(path: mi.Source.PrimaryPath,
                                             index: mi.Source.Index,
                                             mediaUUID: mi.Source.UUID,
                                             clipGroupUUID: clipGroup.UUID,
                                             clipGroupAbsStart: clipGroup.Start,
                                             mediaRelStart: mi.Source.Start,
                                             clipGroupType: clipGroup.ClipGroupType));
        mi.Source.Dispose();
        // After each removal, the project re-examines the clip group that the removed media
        // belonged to.
        this.ParentProject.Source.ReviewSyncGroupFollowingRemovalOfMediaForGroup(clipGroup);
      }

      this.ParentProject.TimelinePlayerViewModel.FinishBulkChange();

      this.ParentProject.Source.RaiseTimelineUpdateCompleted();
      this.ParentProject.RefreshReadyToSync();
      
      return info;
    }

    /// <summary>
    /// Deletion is refused for imported projects, in two-up mode, or when nothing is selected.
    /// </summary>
    public bool CanDeleteMedia()
    {
      return (this.ParentProject.IsImported == false && this.ParentProject.TwoUpMode == false
              && this.GetSelectedMediaIndices().Count > 0);
    }

    /// <summary>
    /// Under by-name ordering with no index given, it takes the first position whose name is not
    /// less than the new file name. With [b.wav, d.wav], c.wav goes to 1 and z.wav runs to 2, which
    /// appends. Under custom ordering, a null index is passed on unchanged.
    /// </summary>
    public MediaItemModel InsertMedia(MediaCreationInfo mediaInfo)
    {
      if (ParentProject.Source.ContainsMediaPath(mediaInfo.Path))
      {
        return null;
      }

      PLogUtil.PDatedLog("Adding " + mediaInfo.Path + " to bin: " + this.Name);

      if (mediaInfo.Index == null && selectedOrdering.Equals(kOrderByFileName))
      {  
        string mediaFileName = Path.GetFileName(mediaInfo.Path);
        for (mediaInfo.Index = 0; mediaInfo.Index < this.MediaSet.Count; mediaInfo.Index++)
        {
          if (mediaFileName.CompareTo(this.MediaSet[(int)mediaInfo.Index].Name) <= 0)
          {
            break;
          }
        }  
      }

      // No existing clip group is passed here, so the new media is created with a null clipGroup
      // argument.
      IPDNClipGroup                 laceToExactGroup = null;
      IPDNMedia                     newMedia = new WELSATROMedia(parentBin:               this.Source,
                                                            uuid:                    mediaInfo.MediaUUID,
                                                            index:                   mediaInfo.Index,
                                                            filepath:                mediaInfo.Path,
                                                            isImported:              false,
                                                            clipGroup:               laceToExactGroup,
                                                            start:                   mediaInfo.MediaRelStart);

      // The project is prepared only when no media-prep callback is already pending.
      if (Source.Project.MediaPrepCallbackPending == false)
      {
        Source.Project.PrepareProject();
      }

      // Returns the wrapper in MediaSet whose Source is the new media, or null if none is there.
      MediaItemModel      newMediaWrapper = this.MediaSet.FirstOrDefault<MediaItemModel>(m => m.Source == newMedia);

      this.ParentProject.RefreshReadyToSync();
      return (newMediaWrapper);
    }

    #endregion Media Bin (IPDNMediaBin) Wrapping

    #region BinItemModel Notification Update Handlers
    /// <summary>
    /// Turns bin property changes into display text: a frame rate of 29.97 gives "29.97 fps", and a
    /// sample rate of 48000 gives "48.00 KHz". A gain change only re-raises gain_dB, because its
    /// getter reads the bin directly.
    /// </summary>
    private void OnMediaBinPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (!(sender is IPDNMediaBin))
      {
        return;
      }

      IPDNMediaBin mediaBin = (IPDNMediaBin)sender;

      switch (e.PropertyName)
      {
        case "FrameRate":
          this.FrameRateText = mediaBin.FrameRate == null ? null : mediaBin.FrameRate.Value.ToString("F2") + " fps";
          break;
        case "AudioSampleRate":
          this.AudioSampleRateText = mediaBin.AudioSampleRate == null ? null : ((mediaBin.AudioSampleRate.Value / 1000.0).ToString("F2")) + " KHz";
          break;
        case "Gain_dB":
          this.RaisePropertyChanged("gain_dB");
          break;
        case "NumberOfAudioChannels":
          this.NumberOfAudioChannels = mediaBin.NumberOfAudioChannels;
          break;
        default:
          break;
      }
    }

    /// <summary>
    /// On Add, each new media gets a wrapper at its own Index and a segment on the bin's track. On
    /// Remove, every old item is removed at OldStartingIndex; after each RemoveAt the next item
    /// moves into that slot, so a contiguous block comes out in order. Other actions only rebuild
    /// the summary.
    /// </summary>
    private void OnMediaSetCollectionChanged(Object sender, NotifyCollectionChangedEventArgs e)
    {
      if (e.Action == NotifyCollectionChangedAction.Add)
      {
        TimelineTrack overlyingTrack = this.ParentProject.TimelineModel.Tracks.Where(t => t.associatedBin == this.Source).FirstOrDefault();
        for (int i = 0; i < e.NewItems.Count; i++)
        {
          IPDNMedia newMedia = (IPDNMedia)e.NewItems[i];
          MediaItemModel wrap = new MediaItemModel(this, newMedia);
          // Inserting at the media's own index keeps MediaSet in bin order; the index must lie
          // between 0 and the current count.
          this.MediaSet.Insert(newMedia.Index, wrap);

          overlyingTrack.Segments.Add(new TimelineSegment(overlyingTrack, newMedia));
        }
      }
      else if (e.Action == NotifyCollectionChangedAction.Remove)
      {
        TimelineTrack overlyingTrack = this.ParentProject.TimelineModel.Tracks.Where(t => t.associatedBin == this.Source).FirstOrDefault();
        for (int i = 0; i < e.OldItems.Count; i++)
        {
          IPDNMedia oldMedia = (IPDNMedia)e.OldItems[i];
          int        oldIndex = e.OldStartingIndex; 
          MediaItemModel oldWrapper = this.MediaSet[oldIndex];
          this.MediaSet.RemoveAt(oldIndex);
          oldWrapper.Dispose();

          // The segment is found by its associated media, not by its position.
          TimelineSegment associatedSegment = overlyingTrack.Segments.Where(s => s.AssociatedMedia == oldMedia).FirstOrDefault();
          overlyingTrack.Segments.Remove(associatedSegment);
        }
      }

      BuildSummarizationInfo();
    }

    /// <summary>
    /// An empty bin gets blank texts and zero channels. Otherwise the count reads "1 clip" or "N
    /// clips", and the rates are formatted as in OnMediaBinPropertyChanged. Each item's info text
    /// is then refreshed.
    /// </summary>
    private void BuildSummarizationInfo()
    {
      int totalBinMedia = this.MediaSet.Count;


      if (totalBinMedia <= 0)
      {
        MediaCountText = string.Empty;
        FrameRateText = string.Empty;
        AudioSampleRateText = string.Empty;
        NumberOfAudioChannels = 0;
      }
      else
      {
        MediaCountText = totalBinMedia == 1 ? "1 clip" : string.Format("{0} clips", totalBinMedia);
        FrameRateText = Source.FrameRate == null ? null : Source.FrameRate.Value.ToString("F2") + " fps";
        AudioSampleRateText = Source.AudioSampleRate == null ? null : ((Source.AudioSampleRate.Value / 1000.0).ToString("F2")) + " KHz";
        NumberOfAudioChannels = Source.NumberOfAudioChannels;
      }

      this.IsNotOK = false; // just being affirmative
      foreach (MediaItemModel mediaModel in this.MediaSet)
      {
        mediaModel.RefreshMediaInfoText();
      }
    }
    #endregion BinItemModel Notification Update Handlers

    #region Media Ordering

    private bool IsOrderingMedia { get; set; }

    /// <summary>
    /// Returns null while the project's bin is changing or an ordering is running. Otherwise the
    /// path list follows the current OrderingOption: sorted by item Name for by-name, or the
    /// current MediaSet order for custom.
    /// </summary>
    private OrderMediaCommandArgs GetMediaOrderCommandArgs()
    {
      if (this.ParentProject.IsMediaBinChanging || this.IsOrderingMedia == true)
      {
        return null;
      }
      
      OrderMediaCommandArgs args = new OrderMediaCommandArgs();
      args.OrderingOption = this.OrderingOption;
      args.MediaList = args.OrderingOption.Equals(kOrderByFileName) ? MediaSet.OrderBy(m => m.Name).Select(m => m.Path).ToList() : MediaSet.Select(m => m.Path).ToList();

      return args;
    }

    /// <summary>
    /// Does nothing and returns null when the bin already has the requested sort order. The
    /// restoration args hold the prior option and the current path order, so running OrderMedia on
    /// them reverses the change. Each listed path is removed and reinserted at position i: [c, a,
    /// b] with list [a, b, c] becomes [a, c, b], then [a, b, c].
    /// </summary>
    private OrderMediaCommandArgs OrderMedia(OrderMediaCommandArgs commandArgs)
    {
      WELSATROSortOrder newOrder = commandArgs.OrderingOption.Equals(kOrderByFileName) ? WELSATROSortOrder.kWELSATROOrderByName : WELSATROSortOrder.kWELSATROCustomOrder;

      if (newOrder == Source.SortOrder)
      {
        return null;
      }

      OrderMediaCommandArgs restorationInfo = new OrderMediaCommandArgs();

      this.IsOrderingMedia = true;

      Messenger.Default.Send<BinOrderingStateMessage>(new BinOrderingStateMessage(true), this.ParentProject.Source);
      try
      {
        // When the option was already set to the requested value before the command ran, the
        // option to restore is the one it replaced; otherwise it is the current one.
        restorationInfo.OrderingOption = commandArgs.OrderingOption.Equals(OrderingOption) ? prevSelectedOrdering : selectedOrdering;
        restorationInfo.MediaList = MediaSet.Select(m => m.Path).ToList();

        Source.SortOrder = newOrder;
        OrderingOption = commandArgs.OrderingOption;
        if (commandArgs.MediaList.Count > 1)
        { 
          for (int i = 0; i < commandArgs.MediaList.Count; i++)
          {
            string path = commandArgs.MediaList[i];
              // First() throws if a listed path is no longer in the bin; the finally block still
              // clears the ordering state and sends the false message.
              IPDNMedia m = Source.MediaSet.Where(x => x.PrimaryPath.Equals(path)).First();
              Source.RemoveMediaObject(m);
              Source.InsertMediaObject(i, m);
          }
        }
      }
      finally
      {
        this.IsOrderingMedia = false;
        Messenger.Default.Send<BinOrderingStateMessage>(new BinOrderingStateMessage(false), this.ParentProject.Source);
      }

      return restorationInfo;
    }

    /// <summary>
    /// Ordering is refused without a parent project, in two-up mode, when sync clip-order changes
    /// are allowed, when the project has no bins, or when any media here is in an expert clip
    /// group.
    /// </summary>
    public bool CanOrderMedia()
    {
      if (this.ParentProject == null)
      {
        return(false);
      }
      if(this.ParentProject.TwoUpMode == true)
      {
        return(false);
      }
      if(this.ParentProject.AllowSyncChangeClipOrder == true)
      {
        return(false);
      }
      if(this.ParentProject.MediaBins.Count == 0)
      {
        return(false);
      }

      if(this.Source.MediaSet.Where(m => m.ClipGroup.ClipGroupType == WELSATROClipGroupType.kWELSATROClipGroupType_Expert).Count() > 0)
      {
        return(false);
      }

      return(true);
    }

    #endregion Media Ordering

    /// <summary>
    /// Reads the bin's end as computed from its clip groups.
    /// </summary>
    public CMTime End
    {
      get
      {
        return (this.Source.EndUsingClipGroups);
      }
    }

    /// <summary>
    /// Sets or clears the multi-selection flag on every item in this bin; AddMedia calls it with
    /// false on every bin.
    /// </summary>
    public void SelectAll(bool newState)
    {
      foreach (MediaItemModel media in MediaSet)
      {
        media.IsMultiSelected = newState;
      }
    }
  }
}
