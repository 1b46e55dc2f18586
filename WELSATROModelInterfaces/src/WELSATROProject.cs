/*
 * Declares the model's project-level contract: enums for how a project was imported and for a sort
 * order, a parameterless callback delegate, and the IPDNProject interface. IPDNProject gathers a
 * project's import source (XML text, AAF bytes, sequence name, paths), its export and sync
 * options, and its media bins and clip groups. It hands those collections out only as read-only
 * views and declares separate methods to add, insert, move, remove or replace their members. Times
 * such as Start, End, Duration and FramePeriod are CMTime values, and listeners follow changes
 * through the property- and collection-changed events the interface inherits.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

using CMTimeManaged;

using PrileFen;

namespace WELSATROModel.Interfaces
{
    //------------------------------------------------------------------------------------------

    public enum WELSATROImportType
    {
        /// <summary>
        /// Members after this one count up from 0 in declaration order (FCP7XML is 1, Vegas 6,
        /// Edius 7, AUTO 8, kBulletProof 9), and ProjectImportType copies these numbers, so
        /// inserting or reordering members here silently changes its values too.
        /// </summary>
        kWELSATROImportNone = 0,
        kWELSATROImportFCP7XML,
        kWELSATROImportFCPXXML,
        kWELSATROImportAAF,
        kWELSATROImportDEXML,
        kWELSATROImportPDNXML,
        kWELSATROImportVegas,
        kWELSATROImportEdius,
        AUTO,                       // auto detect PEXML or XMLIN from the file
        kBulletProof
    }

    // The import type of a project as the view models and exporters compare it (IPDNProject.ImportType),
    // numbered as WELSATROImportType.
    public enum ProjectImportType
    {
        kProjectImportTypeNone = (int)WELSATROImportType.kWELSATROImportNone,
        kProjectImportTypeXML = (int)WELSATROImportType.kWELSATROImportFCP7XML,
        /// <summary>
        /// Vegas is 6 in WELSATROImportType, so this member is 6 as well, and a cast between the
        /// two enums keeps the Vegas meaning.
        /// </summary>
        kProjectImportTypeVegasPro = (int)WELSATROImportType.kWELSATROImportVegas,
        /// <summary>
        /// kBulletProof is 9, so this is 10, one past the last WELSATROImportType member: it
        /// matches none of them, and casting it to WELSATROImportType gives an unnamed value.
        /// </summary>
        kProjectImportTypeTranxition = (int)WELSATROImportType.kBulletProof + 1
    }

    /// <summary>
    /// kWELSATROOrderByName is 0, so it is the value a field of this type holds until something
    /// else is assigned.
    /// </summary>
    public enum WELSATROSortOrder
    {
        kWELSATROOrderByName,        // current default, for video scrubbing
        kWELSATROCustomOrder
    }
    
    public delegate void RequestSyncTempRootFolder();

    public interface IPDNProject : INotifyPropertyChanged, INotifyCollectionChanged, IDisposable
	{
       	long SavedByBuild 
        { 
            get; 
            set; 
        }

        string Name
        {
            get; 
            set;
        }

        /// <summary>
        /// This is an int, not either enum, so it can hold a ProjectImportType value such as 10
        /// (kProjectImportTypeTranxition) that WELSATROImportType has no member for. Callers cast
        /// it to whichever enum they compare against.
        /// </summary>
        int ImportType
        {
            get;
            set;
        }

        string ImportedXML
        {
            get;
            set;
        }

        string ImportedSequenceName
        {
            get;
            set;
        }

        byte[] ImportedAAF
        {
            get;
            set;
        }

        string ImportPath
        {
            get;
            set;
        }

        string ExportPath
        {
            get;
            set;
        }

        string ExportFolderPath
        {
            get;
            set;
        }

        bool MixAudioManually
        {
            get;
            set;
        }

        bool CorrectDrift
        {
            get;
            set;
        }

        bool LevelAudio
        {
            get;
            set;
        }

        bool TryReallyHard
        {
            get;
            set;
        }

        bool PreserveClipOrder
        {
            get;
            set;
        }

        String SyncTempRootFolder
        {
            get;
            set;
        }

        /// <summary>
        /// Dictionary raises no change events of its own. Editing its entries in place therefore
        /// passes through no project member, and only assigning a whole new dictionary goes through
        /// this setter.
        /// </summary>
        Dictionary<string, string> SyncTempFolderDictionary
        {
            get;
            set;
        }

        /// <summary>
        /// A ReadOnlyCollection has no usable Add or Remove, so callers cannot change the bins
        /// through it. Changes go through AddMediaBin, InsertMediaBin, RemoveMediaBin and MoveBin
        /// instead; the same holds for ClipGroups below.
        /// </summary>
        ReadOnlyCollection<IPDNMediaBin> MediaBins
        {
            get;
        }

        ReadOnlyCollection<IPDNClipGroup> ClipGroups
        {
            get;
        }

	    IPDNExportSettings ExportSettings { get; set; }
	
        WELSATROMediaPreparationStatus Status { get; }

        bool IsAnyMediaPreparing { get; }

        bool MediaPrepCallbackPending { get; }

        /// <summary>
        /// The value is nullable, so a project can have no preparation start time recorded. Readers
        /// must check HasValue before using it.
        /// </summary>
        DateTime? MediaPrepStartTime { get; set; }

        bool ProjectFromConnector { get; set; }

        ulong AudioDecimationFactor
        {
            get;
            set;
        }

        bool EnableMultiprocessing
        {
            get;
            set;
        }

        bool EnableReturnBestMatch
        {
            get;
            set;
        }

        bool UseEagleRims
        {
            get;
            set;
        }

        bool UseGreenDay
        {
            get;
            set;
        }

        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "long")]
        CMTime Duration { get; }

        CMTime Start { get; }

        CMTime End { get; }

        uint TotalClips();

        CMTime TotalMediaDuration();

        RequestSyncTempRootFolder RequestSyncTempRootFolder { get; set; }

        bool SyncTempFolderSelectionRequested { get; set; }

        Dictionary<string, bool> IsFolderWriteable { get; set; }

        void MoveBin(int currentIndex, int newIndex);

        bool ContainsMediaPath(string path);

        double FrameRate 
        { 
            get; 
            set; 
        }

        CMTime FramePeriod { get; }

        void PrepareProject();

        bool RefreshTimelineLayout();

        void RemoveEmptyClipGroups();

        bool ClearHighlightedMedia();

        void SetOverlayIcon(WELSATROIcons icon, IPDNMedia media);

        ReadOnlyCollection<IPDNClipGroup> ClipGroupsSortedByTimeline { get; }

        ReadOnlyCollection<IPDNClipGroup> ClipGroupsSortedByTimelineEnd { get; }

        /// <summary>
        /// Adds media bin.
        /// </summary>
        void AddMediaBin(IPDNMediaBin value);

        void InsertMediaBin(int index, IPDNMediaBin value);

        void RemoveMediaBin(IPDNMediaBin value);

        void AddClipGroup(IPDNClipGroup value);

        void RemoveClipGroup(IPDNClipGroup value);

        void SetClipGroups(List<IPDNClipGroup> newClipGroups);

        bool IsValid();

        void ClearCachedTimeValues();

        List<IPDNClipGroup> ReviewSyncGroupFollowingRemovalOfMediaForGroup(IPDNClipGroup group);

        /// <summary>
        /// The signature matches PropertyChangedEventHandler, so this method can be attached
        /// directly as a handler to any PropertyChanged event.
        /// </summary>
        void OnMediaBinPropertyChanged(object sender, PropertyChangedEventArgs e);

        SyncContext SyncContext { get; set; }

        void MarkAllAsUnexamined();

        void RaiseTimelineUpdateCompleted();

        IPDNMedia GetMediaByUUID(string UUID);
	
        IPDNClipGroup GetClipGroupByUUID(string UUID);

        IPDNMediaBin GetBinByName(string name);

        bool PauseMediaPrep { get; set; }

        /// <summary>
        /// The default of null applies only when the call is made through an IPDNProject reference.
        /// A call through the implementing class's own type uses whatever default, if any, that
        /// class declares.
        /// </summary>
        void ConsolidateTakesForMediaType(WELSATROMediaType mediaType, WELSATROProgressDelegate progressCallback = null);
	}
}
