/**
 * IXRERAViewModelRoot.cs
 * 
 * This class is the root of the PluralEyes view model and wires up all the commands
 * from the application level to the project level.
 */


using System;

using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;

using PrileFen;
using PrileFen.DotNetWrappers;
using WELSATROModel;
using WELSATROModel.Interfaces;

using PE3Export;
using PE3Export.ViewModel;
using IXRERA;
using IXRERAViewModel.Messages;

using System.IO;
using System.Threading;
using System.Xml.Serialization;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using Microsoft.Win32;
using System.Windows;



namespace IXRERAViewModel
{
    /// <summary>
    /// The root view model keeps the list of open projects and one current project, and routes each
    /// application-level command (file, edit, player, sync, export, help) to that current
    /// ProjectItemModel. The constructor creates the RelayCommands and registers one handler per
    /// import message with the MvvmLight Messenger; Dispose unregisters the same handlers. Init
    /// must be called after construction to start logging, the updater and the export log, and to
    /// open a first project, a startup file or an import. An import runs a converter on a
    /// background worker that writes an intermediate XML file; LoadProject turns that file into
    /// projects through AddNewProjectItemModel, and PostLoadProject finishes the load. Dialogs,
    /// save prompts, folder choice and problem reports go out as Messenger messages whose callbacks
    /// return the user's answers.
    /// </summary>
    public class IXRERAViewModelRoot : ViewModelBase, IDisposable
    {
        #region UI Input Commands #############################################
        /// <summary>
        /// The can-execute delegate always returns false, so any control bound to this command
        /// stays disabled.
        /// </summary>
        public RelayCommand UnimplementedCommand { get; internal set; }

        // Preference Dictionary
        public PersistentDictionary Preferences { get; internal set; }

        // Analytics preference
        public bool AnalyticsEnabled
        {
            // A missing preference entry comes back as null and counts as disabled, so analytics
            // is off until the setter has stored a value.
            get
            {
                BoolAsObject ao = Preferences.GetValueForKey<BoolAsObject>(kAnalyticsEnabled_Key);
                if (ao != null)
                    return ao.Value;
                else
                    return false;
            }
            // The value is wrapped in a BoolAsObject because the getter reads it back through
            // GetValueForKey<BoolAsObject>. Bindings are then told to re-read the property.
            set
            {
                Preferences.SetValueForKey<BoolAsObject>(new BoolAsObject(value), kAnalyticsEnabled_Key);
                RaisePropertyChanged("AnalyticsEnabled");
            }  
        }

        // File control commands
        public RelayCommand FileNewCommand { get; internal set; }
        public RelayCommand FileDefaultCommand { get; internal set; }
        public RelayCommand SelectSyncTempFolderCommand { get; internal set; }
        /// <summary>
        /// The parameter is the project to close; a null parameter makes CloseFile fall back to
        /// CurrentProject.
        /// </summary>
        public RelayCommand<ProjectItemModel> CloseCommand { get; internal set; }
        public RelayCommand CloseDeleteTempFilesCommand { get; internal set; }
        /// <summary>
        /// Like CloseCommand, a null parameter reaches SaveProject, which then saves
        /// CurrentProject.
        /// </summary>
        public RelayCommand<ProjectItemModel> SaveCommand { get; internal set; }
        public RelayCommand ExportCommand { get; internal set; }
        public RelayCommand QuickExportCommand { get; internal set; }
        public RelayCommand ExitCommand { get; set; }

        // Edit Command
        public RelayCommand UndoCommand { get; internal set; }
        public RelayCommand RedoCommand { get; internal set; }
        public RelayCommand DeleteCommand { get; internal set; }
        /// <summary>
        /// The command accepts any object, but CanExecuteDeleteItem enables it only for a
        /// BinItemModel or a MediaItemModel.
        /// </summary>
        public RelayCommand<object> DeleteItemCommand { get; internal set; }

        // Player commands & their key bindings are defined in UI/Main.xaml but they are backed by these
        // commands defined in the view model and wired to the appropriate project.
        public RelayCommand PlayPauseCommand { get; internal set; }
        /// <summary>
        /// Each navigation command below forwards a single TimelineControl action to the current
        /// project's TimelineModel, and does nothing when no project is current.
        /// </summary>
        public RelayCommand NextFrameCommand { get; internal set; }
        public RelayCommand PrevFrameCommand { get; internal set; }
        public RelayCommand NextSecondCommand { get; internal set; }
        public RelayCommand PrevSecondCommand { get; internal set; }
        public RelayCommand NextClipEdgeCommand { get; internal set; }
        public RelayCommand PrevClipEdgeCommand { get; internal set; }
        public RelayCommand NextUnsyncedClipEdgeCommand { get; internal set; }
        public RelayCommand PrevUnsyncedClipEdgeCommand { get; internal set; }
        public RelayCommand FirstFrameCommand { get; internal set; }
        public RelayCommand LastFrameCommand { get; internal set; }
        public RelayCommand TimelineZoomPlusCommand { get; internal set; }
        public RelayCommand TimelineZoomMinusCommand { get; internal set; }

        // Sync-related commands
        public RelayCommand SyncProjectCommand { get; internal set; }
        /// <summary>
        /// StopSyncCommand and PauseOrContinueSyncCommand share IsSyncRunning as their can-execute,
        /// so both are enabled only while the current project is synchronizing.
        /// </summary>
        public RelayCommand StopSyncCommand { get; internal set; }
        public RelayCommand PauseOrContinueSyncCommand { get; internal set; }

        // Tab panel commands
        public RelayCommand TabPanelButtonClickCommand { get; internal set; }
        /// <summary>
        /// The string parameter "next" moves forward. Any other value, null included, moves back.
        /// The command is enabled only when at least two projects are open.
        /// </summary>
        public RelayCommand<string> NextPrevProjectCommand { get; internal set; }

        // HELP commands
        public RelayCommand ShowExportsWindowCommand { get; internal set; }
        /// <summary>
        /// Runs the parameterless CreateProblemReport, which fills the report with a placeholder
        /// description before showing it.
        /// </summary>
        public RelayCommand ReportProblemCommand { get; internal set; }
        public RelayCommand PluralEyesHelpCommand { get; internal set; }
        public RelayCommand PluralEyesGettingStartedCommand { get; internal set; }
        /// <summary>
        /// Shows the updater's own interface. It does nothing if WinSparkleInit did not finish.
        /// </summary>
        public RelayCommand CheckForUpdatesCommand { get; internal set; }
        public RelayCommand PluralEyesTutorialVideosCommand { get; internal set; }
        #endregion ############################################################



        #region UI Events #####################################################

        /// <summary>
        /// Raised by PostLoadProject after a project file is opened or an import finishes loading,
        /// with this root as the sender.
        /// </summary>
        public delegate void ProjectLoaded(object sender);
        public event ProjectLoaded OnProjectLoaded;

        /// <summary>
        /// Raised by SyncProject just before the current project's own sync command runs, and only
        /// when CanSyncProject is true.
        /// </summary>
        public delegate void SyncStarted(IXRERAViewModelRoot viewModel);
        public event SyncStarted OnSyncStarted;

        /// <summary>
        /// Raised only through the public NotifySyncCompleted, which passes on the project and
        /// whether its sync succeeded.
        /// </summary>
        public delegate void SyncCompleted(ProjectItemModel project, bool syncSuccess);
        public event SyncCompleted OnSyncCompleted;

        /// <summary>
        /// Raised by the getting-started command (PluralEyesGettingStarted), not by the tutorial
        /// videos command, which opens a web page instead.
        /// </summary>
        public delegate void ShowTutorialVideo(IXRERAViewModelRoot viewModel);
        public event ShowTutorialVideo OnShowTutorialVideos;

        #endregion ############################################################



        #region Construction ##################################################

        /// <summary>
        /// All setup runs inside one try whose catch discards the exception, so a step that throws
        /// leaves every member set after it at its default value.
        /// </summary>
        public IXRERAViewModelRoot()
        {
            try
            {
                // This is only a starting value. Init sets it again from the import type it
                // receives.
                IsNotProjectFromConnector = true;
                Projects = new ObservableCollection<ProjectItemModel>();
                RecentFiles = new MRUViewModel(10);

                UnimplementedCommand = new RelayCommand(() => { }, () => false);

                // File commands
                FileNewCommand = new RelayCommand(AddNewProject);
                // SelectSyncTempFolder reads CurrentProject without a null check, and
                // CanSelectSyncTempFolder supplies that check. It also keeps the folder fixed
                // while the project's media are being prepared.
                SelectSyncTempFolderCommand = new RelayCommand(SelectSyncTempFolder, CanSelectSyncTempFolder);
                CloseCommand = new RelayCommand<ProjectItemModel>(CloseFile);
                // The can-execute allows closing with temp-file deletion only while the current
                // project's status is Ready or NotReady.
                CloseDeleteTempFilesCommand = new RelayCommand(CloseDeleteTempFiles, CanCloseDeleteTempFiles);
                SaveCommand = new RelayCommand<ProjectItemModel>(SaveFile);
                // CanExport and CanQuickExport both check WELSATROExport.IsRunning, so no second
                // export can start while one is in progress.
                ExportCommand = new RelayCommand(Export, CanExport);
                QuickExportCommand = new RelayCommand(QuickExport, CanQuickExport);
                ExitCommand = new RelayCommand(Exit);

                // Edit commands
                UndoCommand = new RelayCommand(ExecuteUndo, CanExecuteUndo);
                RedoCommand = new RelayCommand(ExecuteRedo, CanExecuteRedo);
                DeleteCommand = new RelayCommand(ExecuteDelete, CanExecuteDelete);
                DeleteItemCommand = new RelayCommand<object>(ExecuteDeleteItem, CanExecuteDeleteItem);

                // Player commands
                PlayPauseCommand = new RelayCommand(PlayPause);
                NextFrameCommand = new RelayCommand(NextFrame);
                PrevFrameCommand = new RelayCommand(PrevFrame);
                NextSecondCommand = new RelayCommand(NextSecond);
                PrevSecondCommand = new RelayCommand(PrevSecond);
                NextClipEdgeCommand = new RelayCommand(NextClipEdge);
                PrevClipEdgeCommand = new RelayCommand(PrevClipEdge);
                NextUnsyncedClipEdgeCommand = new RelayCommand(NextUnsyncedClipEdge);
                PrevUnsyncedClipEdgeCommand = new RelayCommand(PrevUnsyncedClipEdge);
                FirstFrameCommand = new RelayCommand(FirstFrame);
                LastFrameCommand = new RelayCommand(LastFrame);
                TimelineZoomPlusCommand = new RelayCommand(TimelineZoomPlus);
                TimelineZoomMinusCommand = new RelayCommand(TimelineZoomMinus);

                // Sync commands
                SyncProjectCommand = new RelayCommand(SyncProject, CanSyncProject);
                // The same predicate guards pause/continue, so neither command can act on a
                // project that is not synchronizing.
                StopSyncCommand = new RelayCommand(StopSync, IsSyncRunning);
                PauseOrContinueSyncCommand = new RelayCommand(PauseOrContinueSync, IsSyncRunning);

                NextPrevProjectCommand = new RelayCommand<string>(NextPrevProject, CanSwitchProjects);

                // Help commands
                ShowExportsWindowCommand = new RelayCommand(ShowExportsWindow);
                PluralEyesHelpCommand = new RelayCommand(PluralEyesHelp);
                PluralEyesGettingStartedCommand = new RelayCommand(PluralEyesGettingStarted);
                PluralEyesTutorialVideosCommand = new RelayCommand(PluralEyesTutorialVideos);
                ReportProblemCommand = new RelayCommand(CreateProblemReport);
                CheckForUpdatesCommand = new RelayCommand(CheckForUpdatesManually);

                // This is the same AddNewProject handler that FileNewCommand uses, so the tab
                // panel button opens a new empty project.
                TabPanelButtonClickCommand = new RelayCommand(AddNewProject);

                // Each import message type has exactly one handler here, and Dispose unregisters
                // the same method groups. Init also sends these messages for a file given at
                // startup.
                Messenger.Default.Register<FileOpenMessage>(this, OpenFile);
                Messenger.Default.Register<Open_PDNXML_Message>(this, Import_PDNXML);
                Messenger.Default.Register<OpenPremiereMessage>(this, ImportPremiere);
                Messenger.Default.Register<OpenMediaComposerMessage>(this, ImportMediaComposer);
                Messenger.Default.Register<OpenVegasMessage>(this, ImportVegas);
                Messenger.Default.Register<OpenEdiusMessage>(this, ImportEdius);

                // These plain labels show while no project is current. The CurrentProject setter
                // restores them when it is set to null.
                UndoDescription = "Undo";
                RedoDescription = "Redo";

                // The context of the constructing thread is kept so that the sequence-selection
                // callback, which runs on a worker thread, can post work back to it. If there is
                // no context here, OpenFile and that callback take their direct paths.
                MainThreadContext = SynchronizationContext.Current;

                // The preferences file lives in the user documents folder that IXRERAEnvironments
                // reports. Preferences is assigned last, after all commands and message handlers
                // are set up.
                string preferencesPath = IXRERAEnvironments.UserDocumentsPluralEyesFolder + Path.DirectorySeparatorChar + "IXRERA_preferences.dat";
                Preferences = new PersistentDictionary(preferencesPath);
            }
            catch (Exception)
            {
            }
        }

        #endregion ############################################################



        #region Dispose ###############################################

        /// <summary>
        /// Set once Dispose(bool) has run, so later Dispose calls and the finalizer skip the
        /// cleanup.
        /// </summary>
        private bool disposed = false;

        /// <summary>
        /// The finalizer passes false, so only the flag is set. The managed objects that the
        /// cleanup touches may already have been finalized by then.
        /// </summary>
        ~IXRERAViewModelRoot()
        {
            Dispose(false);
        }

        /// <summary>
        /// Suppressing finalization after an explicit Dispose stops the finalizer from running
        /// Dispose(false) later.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // A failure during cleanup is logged and not rethrown. disposed still becomes
                    // true, so the cleanup is never tried a second time.
                    try
                    {
                        // remove all the projects
                        // This will dispose each project and will release native resources
                        // used in those projects.  For exmaple, the preview players.
                        // If we do not remove all of these, we may leak the memory within the
                        // media players.
                        List<ProjectItemModel> projectsToRemove = new List<ProjectItemModel>(Projects);
                        // The loop runs over a copy because RemoveProjectItemModel removes each
                        // project from Projects, and changing a collection during foreach over it
                        // throws. Each removal may also move CurrentProject to a remaining
                        // project.
                        foreach (ProjectItemModel project in projectsToRemove)
                        {
                            RemoveProjectItemModel(project);
                        }
                        // From here on the root holds no project collection.
                        Projects = null;

                        
                        // The method groups match the ones registered in the constructor, so
                        // exactly those handler registrations are removed.
                        Messenger.Default.Unregister<FileOpenMessage>(this, OpenFile);
                        Messenger.Default.Unregister<Open_PDNXML_Message>(this, Import_PDNXML);
                        Messenger.Default.Unregister<OpenPremiereMessage>(this, ImportPremiere);
                        Messenger.Default.Unregister<OpenMediaComposerMessage>(this, ImportMediaComposer);
                        Messenger.Default.Unregister<OpenVegasMessage>(this, ImportVegas);
                        Messenger.Default.Unregister<OpenEdiusMessage>(this, ImportEdius);

                        // Closes the log that InitLogging opened through PLogUtil.
                        CloseLogging();

                        // The updater cleanup is called whether or not WinSparkleInit got as far
                        // as win_sparkle_init.
                        WinSparkleWrapper.win_sparkle_cleanup();
                    }
                    catch (Exception e)
                    {
                        PLogUtil.PDatedLog(e.ToString());
                    }
                }

                disposed = true;
            }
        }

        #endregion ############################################################



        #region Some state variables and public members ############################

        /// <summary>
        /// Maps a project key to the path of that project's latest autosave file. The key is the
        /// project's name while it has no SavedPath, and k_savedProjectKeyPrefix plus the saved
        /// path once it has one. For example, a project saved at D:\work\demo.proj has the key
        /// "Saved:D:\work\demo.proj".
        /// </summary>
        private Dictionary<string, string> m_AutoSaveDictionary = new Dictionary<string, string>();
        /// <summary>
        /// RestoreAutoSaves uses this prefix to tell keys of saved projects apart from bare names,
        /// and strips it to get the SavedPath back.
        /// </summary>
        const string k_savedProjectKeyPrefix = "Saved:";
        /// <summary>
        /// Used in the main window title, in the Express reminder text and in the name of the
        /// problem-report zip file.
        /// </summary>
        public const string ProductName = "PluralEyes 3.5";
        /// <summary>
        /// Preferences key for the sync temp root folder. A stored null means the media folders are
        /// used instead of a chosen folder.
        /// </summary>
        public const string SyncTempRootFolderKey = "SyncTempRootFolder";

        // analytics
        public const string kAnalyticsEnabled_Key = "Analytics_Enabled";

        /// <summary>
        /// AutoSaveProject does nothing while this is null. Otherwise it receives the whole
        /// autosave dictionary after each change.
        /// </summary>
        public IXRERA.BreadCrumbFile BreadCrumb;

        public SynchronizationContext MainThreadContext;

        /// <summary>
        /// An ObservableCollection, so bindings see each add and remove made by
        /// AddNewProjectItemModel and RemoveProjectItemModel.
        /// </summary>
        public ObservableCollection<ProjectItemModel> Projects { get; set; }

        String m_LicenseStatus;
        public String LicenseStatus
        {
            get { return m_LicenseStatus; }
            set {
                m_LicenseStatus = value;
                RaisePropertyChanged("LicenseStatus");
            }
        }

        private bool m_IsPE_Express = false;
        /// <summary>
        /// The setter also raises change notices for MainWindowTitle and
        /// LimitedEditionUpgradeIconVisibility, because both getters are computed from this flag
        /// and have no setter of their own.
        /// </summary>
        public bool IsPE_Express
        {
            get { return m_IsPE_Express; }
            set
            {
                m_IsPE_Express = value;
                RaisePropertyChanged("IsPE_Express");
                RaisePropertyChanged("MainWindowTitle");
                RaisePropertyChanged("LimitedEditionUpgradeIconVisibility");
            }
        }

        /// <summary>
        /// Example: with IsPE_Express true the title is ProductName followed by " Express";
        /// otherwise it is ProductName alone.
        /// </summary>
        public String MainWindowTitle
        {
            get
            {
                if (IsPE_Express)
                    return ProductName + " Express";
                else
                    return ProductName;
            }
        }

        /// <summary>
        /// The upgrade icon is Visible only in the Express edition. Collapsed also frees the icon's
        /// layout space.
        /// </summary>
        public Visibility LimitedEditionUpgradeIconVisibility
        {
            get
            {
                if (IsPE_Express)
                    return Visibility.Visible;
                else
                    return Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Each thread has its own copy of this flag. The guard turns away a reminder requested
        /// while the same thread is still sending one.
        /// </summary>
        [ThreadStatic]
        static bool isLimitedEditionDialogOpen = false;
        /// <summary>
        /// The prefix is the start of the sentence. For example, the prefix "Exporting is disabled"
        /// gives "Exporting is disabled in this Express edition." followed by the upgrade line. The
        /// flag is cleared in finally once Send returns, so only nested calls made during delivery
        /// are blocked.
        /// </summary>
        public static void RemindIsPE_Express(string prefix)
        {
            if (isLimitedEditionDialogOpen)
                return;

            try
            {
                isLimitedEditionDialogOpen = true;
                LimitedEditionDialogViewModel dialogViewModel = new LimitedEditionDialogViewModel();
                dialogViewModel.DialogTitle = "PluralEyes 3.5 Express";
                dialogViewModel.WarningText = string.Format(
                                "{0} in this Express edition.\n\nUpgrade to the full version of {1} to remove this limitation.",
                                    prefix, ProductName);
                dialogViewModel.LinkURL = "http://www.vendor.example/products/all/pluraleyes/";
                // The full warning text is written to the log each time the dialog is requested.
                PLogUtil.PDatedLog("Limited edition warning:\n======\n{0}\n======", dialogViewModel.WarningText);
                var message = new LimitedEditionDialogMessage(dialogViewModel);
                Messenger.Default.Send<LimitedEditionDialogMessage>(message);
            }
            finally
            {
                isLimitedEditionDialogOpen = false;
            }
        }

        /// <summary>
        /// True when the app was started with no import or with a PDNXML import. CanQuickExport and
        /// OnPDNXMLWorkerCompleted read it, the latter to set each imported project's
        /// ProjectFromConnector flag.
        /// </summary>
        private bool m_isNotProjectFromConnector = true;
        public bool IsNotProjectFromConnector
        {
            get { return m_isNotProjectFromConnector; }
            set
            {
                m_isNotProjectFromConnector = value;
                RaisePropertyChanged("IsNotProjectFromConnector");
            }
        }

        /// <summary>
        /// OpenFile adds a path here for each normal open. Autosave restores are not added.
        /// </summary>
        public MRUViewModel RecentFiles { get; set; }

        /// <summary>
        /// Holds messages such as "Opening name..." or "Importing name". PostLoadProject and the
        /// import error paths reset it to null.
        /// </summary>
        string m_statusText = "";
        public string StatusText
        {
            get { return m_statusText; }
            set { 
                m_statusText = value; 
                RaisePropertyChanged("StatusText"); 
            }
        }

        // This is used to signal UI for displaying the import progress bar.
        // Note that the project import progress at this level is different 
        // from the project synchronization progress which is part of each 
        // project.

        bool m_showImportProgess = false;
        /// <summary>
        /// ValidateProjectPath sets this to true when an import starts. PostLoadProject and the
        /// failure paths in OnPDNXMLWorkerCompleted set it back to false.
        /// </summary>
        public bool ShowImportProgress
        {
            get { return m_showImportProgess; }
            set { 
                m_showImportProgess = value; 
                RaisePropertyChanged("ShowImportProgress");
            }
        }

        public double Progress = 0.0;

        #endregion ############################################################



        #region Creation and management of projects ############################

        ProjectItemModel currentProject = null;
        /// <summary>
        /// The equality check avoids moving handlers or pausing playback when the same project is
        /// assigned again.
        /// </summary>
        public ProjectItemModel CurrentProject
        {
            get { return currentProject; }
            set
            {
                if (currentProject != value)
                {
                    if (currentProject != null)
                    {
                        // The outgoing project loses this root's handler and is paused if it was
                        // playing, so it stops playing once its tab is no longer current.
                        currentProject.PropertyChanged -= OnProjectPropertyChanged;
                        if (currentProject.MediaState == IXRERA.MPC.MediaState.Playing)
                        {
                            currentProject.TimelinePlayerViewModel.pause();
                        }        
                    }
                    
                    currentProject = value;
                    RaisePropertyChanged("CurrentProject");
                    // CanSyncProject depends on which project is current, so the sync command's
                    // enabled state is refreshed on every change.
                    SyncProjectCommand.RaiseCanExecuteChanged();

                    if (currentProject == null)
                    {
                        UndoDescription = "Undo";
                        RedoDescription = "Redo";
                    }
                    else
                    {
                        // The new project's ReadyToSync changes now reach
                        // OnProjectPropertyChanged. Its undo and redo labels are copied without
                        // the "_" prefix that OnUndoRedoContextPropertyChanged adds.
                        currentProject.PropertyChanged += OnProjectPropertyChanged;
                        UndoDescription = currentProject.UndoContext.UndoDescription;
                        RedoDescription = currentProject.UndoContext.RedoDescription;
                    }
                }
            }
        }

        /// <summary>
        /// Only ReadyToSync changes are acted on, because that is the property that CanSyncProject
        /// depends on among those raised here.
        /// </summary>
        private void OnProjectPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals("ReadyToSync"))
            {
                SyncProjectCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// No import path, no build number and no shutdown callback. The build number 0 skips the
        /// quiet update check, the empty path never exists so nothing is opened, and the type None
        /// creates one empty project.
        /// </summary>
        public void Init()
        {
            Init(String.Empty, WELSATROImportType.kWELSATROImportNone, 0, null);
        }

        private bool m_WinSparkleInitialized = false;
        /// <summary>
        /// The appcast URL comes from a value under a key in HKEY_LOCAL_MACHINE. If the key or the
        /// value is missing, or anything throws, the method logs and returns with
        /// m_WinSparkleInitialized still false, which makes CheckForUpdates do nothing. The URL,
        /// shutdown callback and build version are set before win_sparkle_init is called.
        /// </summary>
        private void WinSparkleInit(RequestShutdownDelegate onRequestShutdown, string build)
        {
            try
            {
                string registryPath = @"Software\GalveTia\PluralEyes3.5";
                RegistryKey pe3RegKey = Registry.LocalMachine.OpenSubKey(registryPath);
                if (pe3RegKey == null)
                {
                    PLogUtil.PDatedLog("Check for updates error: unable to find registry key HKEY_Local_Machine\\" +
                    registryPath);
                    return;
                }
                string appCastPathKey = "AppCastURLv2";
                object appCastPathValue = pe3RegKey.GetValue(appCastPathKey);
                if (appCastPathValue == null)
                {
                    PLogUtil.PDatedLog("Check for updates error: unable to find registry value {0} in HKEY_Local_Machine\\{1}",
                        appCastPathKey, registryPath);
                    pe3RegKey.Close();
                    return;
                }
                String appCastPath = appCastPathValue.ToString();
                PLogUtil.PDatedLog("Checking for updates via " + appCastPath);
                WinSparkleWrapper.win_sparkle_set_appcast_url(appCastPath);
                WinSparkleWrapper.win_sparkle_set_shutdown_request_callback(onRequestShutdown);
                WinSparkleWrapper.win_sparkle_set_app_build_version(build);
                WinSparkleWrapper.win_sparkle_init();
                pe3RegKey.Close();
                // The flag is set only after win_sparkle_init returned without an exception.
                m_WinSparkleInitialized = true;
            }
            catch (Exception e)
            {
                PLogUtil.PDatedLog("Exception initializing WinSparkle: " + e.Message);
            }
        }

        /// <summary>
        /// With quietly true the check runs without any updater UI; manual checks pass false so the
        /// user sees the result. Exceptions are logged, not rethrown.
        /// </summary>
        private void CheckForUpdates(bool quietly)
        {
            if (!m_WinSparkleInitialized)
                return;
            try
            {
                if (quietly)
                    WinSparkleWrapper.win_sparkle_check_update_without_ui();
                else
                    WinSparkleWrapper.win_sparkle_check_update_with_ui();
            }
            catch (Exception e)
            {
                PLogUtil.PDatedLog("Exception checking for update: " + e.Message);
            }
        }

        public void CheckForUpdatesManually()
        {
            CheckForUpdates(false);
        }

        /// <summary>
        /// Logging starts first so that each later step can write to the log. A quiet update check
        /// runs only for a positive build number. Then the connector flag is set, an empty project
        /// is created when needed, and a file that exists at the import path is routed by its
        /// import type.
        /// </summary>
        public void Init(String importPath, WELSATROImportType importType, int build, RequestShutdownDelegate onRequestShutdown)
        {
            InitLogging();
            EnvironmentLog();
            WinSparkleInit(onRequestShutdown, build.ToString());
            if (build > 0)
                CheckForUpdates(true);
            
            InitExportLog();
            
            // Only the types None and PDNXML count as not coming from a connector. Any other
            // import type makes this false.
            IsNotProjectFromConnector = importType == WELSATROImportType.kWELSATROImportNone || importType == WELSATROImportType.kWELSATROImportPDNXML;

            // With a PDNXML startup import, this empty project is replaced later:
            // AddNewProjectItemModel removes an untouched empty previous project when the imported
            // one arrives.
            if (IsNotProjectFromConnector)
                AddNewProject();

            // check for any outer quotes in import path
            string tmp = importPath;
            // Strips the \\?\ long-path prefix. For example, \\?\C:\cuts\edit.xml becomes
            // C:\cuts\edit.xml. A null importPath stays null, and File.Exists returns false for
            // null, so nothing is opened.
            if (importPath != null && importPath.StartsWith(@"\\?\"))
                tmp = importPath.Substring(@"\\?\".Length, importPath.Length - @"\\?\".Length);

            if (File.Exists(tmp))
            {
                // Each known import type sends its own message to the handlers registered in the
                // constructor and returns. Any other type, None included, falls through to
                // FileOpenMessage and is opened as a saved project file.
                if (importType == WELSATROImportType.kWELSATROImportFCP7XML)
                {
                    Messenger.Default.Send(new OpenPremiereMessage(tmp));
                    return;
                }

                if (importType == WELSATROImportType.kWELSATROImportVegas)
                {
                    Messenger.Default.Send(new OpenVegasMessage(tmp));
                    return;
                }

                if (importType == WELSATROImportType.kWELSATROImportEdius)
                {
                    Messenger.Default.Send(new OpenEdiusMessage(tmp));
                    return;
                }

                if (importType == WELSATROImportType.kWELSATROImportPDNXML)
                {
                    Messenger.Default.Send(new Open_PDNXML_Message(tmp));
                    return;
                }

                Messenger.Default.Send(new FileOpenMessage(tmp));
            }
        }

        /// <summary>
        /// Makes InitLogging run only once, however many times Init is called.
        /// </summary>
        bool loggingInited = false;
        private void CloseLogging()
        {
            PLogUtil.PLogClose();
        }

        /// <summary>
        /// Logs go to a Logs folder under the local application data folder, with the file prefix
        /// "application_log_". CreateProblemReport later searches that same folder for
        /// "application_log_*.dat".
        /// </summary>
        public void InitLogging()
        {
            if (loggingInited)
                return;

            String path = String.Format("{0}{1}Logs",IXRERAEnvironments.LocalAppDataFolder,Path.DirectorySeparatorChar);
            AppLogPath = PLogUtil.PLogInit(path, "application_log_", 50);

            loggingInited = true;
        }

        /// <summary>
        /// Holds whatever PLogUtil.PLogInit returned for the log it opened.
        /// </summary>
        public string AppLogPath { get; internal set; }

        String _undoDescription;
        /// <summary>
        /// The setter is internal, so only code in this assembly changes the label. Each assignment
        /// raises a change notice for bindings.
        /// </summary>
        public String UndoDescription
        {
            get { return _undoDescription; }
            internal set { _undoDescription = value; RaisePropertyChanged("UndoDescription"); }
        }

        String _redoDescription;
        public String RedoDescription
        {
            get { return _redoDescription; }
            internal set { _redoDescription = value; RaisePropertyChanged("RedoDescription"); }
        }

        /// <summary>
        /// In the Express edition, four source options are forced before the project is shown. The
        /// project is added, wired for sync-folder requests, made current and hooked to
        /// undo-context changes. Last, the project that was current before is removed if it is
        /// untouched and empty. For example, the empty tab created at startup disappears when the
        /// first file is opened.
        /// </summary>
        private void AddNewProjectItemModel(ProjectItemModel project)
        {
            if (IsPE_Express)
            {
                project.Source.PreserveClipOrder = true;
                project.Source.LevelAudio = true;
                project.Source.TryReallyHard = false;
                project.Source.CorrectDrift = false;
            }

            Projects.Add(project);

            // The previous project is captured before CurrentProject changes, so the empty-project
            // check below looks at the tab that was showing.
            ProjectItemModel previousProject = CurrentProject;

            // When the project's source asks for a sync temp root folder, the request goes to the
            // project's own HandleRequestSyncTempFolder.
            project.Source.RequestSyncTempRootFolder = new RequestSyncTempRootFolder(project.HandleRequestSyncTempFolder);

            CurrentProject = project;
            // wire up the undo-redo changed message to update the context menu
            CurrentProject.UndoContext.PropertyChanged += OnUndoRedoContextPropertyChanged;

            // remove existing first item if it is an 'empty' project

            if ((previousProject != null) && (!previousProject.UndoContext.Dirty) &&
                (previousProject.Source.ClipGroups.Count == 0) && (string.IsNullOrWhiteSpace(previousProject.SavedPath)))
            {
                // The new project is already current at this point, so RemoveProjectItemModel does
                // not treat the removed one as current and leaves the selection alone.
                RemoveProjectItemModel(previousProject);
            }
        }

        /// <summary>
        /// The index is taken before removal. If the removed project was current, the selection
        /// moves to the project that now has the same index, or to the last one. Example: with
        /// projects A, B and C, removing the current B selects C; removing the current C selects B.
        /// When the last project is removed, CurrentProject is not changed here.
        /// </summary>
        private void RemoveProjectItemModel(ProjectItemModel project)
        {
            int index = Projects.IndexOf(project);

            bool isCurrentProject = (CurrentProject == project);

            // The root's handler is detached before the project is disposed and removed, so the
            // root no longer listens to that project's undo context.
            project.UndoContext.PropertyChanged -= OnUndoRedoContextPropertyChanged;
            project.Dispose();
            Projects.Remove(project);

            if (isCurrentProject)
            {
                // try to select another project if possible
                if (Projects.Count > 0)
                {
                    if (index < Projects.Count)
                        CurrentProject = Projects[index];
                    else
                        CurrentProject = Projects[Projects.Count - 1];
                }
            }
        }


        /// <summary>
        /// The new empty project takes the sync temp root folder stored in Preferences. A null
        /// value there means the media folders.
        /// </summary>
        private void AddNewProject()
        {
            ProjectItemModel project = ProjectItemModel.NewEmptyProject(this);
            project.Source.SyncTempRootFolder = Preferences.GetValueForKey<String>(SyncTempRootFolderKey);
            AddNewProjectItemModel(project);
        }

        /// <summary>
        /// Every open project's undo context keeps this handler, so events from projects that are
        /// not current are ignored. The labels get a leading "_", unlike the copies made in the
        /// CurrentProject setter.
        /// </summary>
        public void OnUndoRedoContextPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            if (CurrentProject.UndoContext == sender)
            {
                if (args.PropertyName == "UndoDescription")
                    UndoDescription = "_" + CurrentProject.UndoContext.UndoDescription;
                else if (args.PropertyName == "RedoDescription")
                    RedoDescription = "_" + CurrentProject.UndoContext.RedoDescription;
            }
        }


        /// <summary>
        /// Returns null for a null or empty path. Otherwise the XML is deserialized into a
        /// WELSATRORoot and converted into a list of WELSATROProject objects, since one file may
        /// hold several. Each one is wrapped, added and made current in turn, so the last one ends
        /// up as CurrentProject. The elapsed time is measured with a stopwatch keyed by the path,
        /// copied into each item's Stats, and then removed.
        /// </summary>
        private ProjectItemModel[] LoadProject(string path, string importedPath, WELSATROImportType importType)
        {
            if (path == null || path.Length == 0)
                return null;

            PLogUtil.PDatedLog("Load project from " + importedPath);
            
            StopwatchUtil.Start(path);

            var xmlStructure = new XmlSerializer(typeof(WELSATROXml.WELSATRORoot));
            var reader = new StreamReader(path);
            var welsatroRoot = (WELSATROXml.WELSATRORoot)xmlStructure.Deserialize(reader);
            reader.Close();

            List<WELSATROProject> projects = WELSATROXml.ConvertWELSATROXmlToWELSATROModel(welsatroRoot, importType);
            List<ProjectItemModel> items = new List<ProjectItemModel>();
            foreach (WELSATROProject project in projects)
            {
                ProjectItemModel item = new ProjectItemModel(this, project);
                items.Add(item);
                // Each call makes this item current. Only the first call can remove the empty
                // startup project, because later previous projects are the items just loaded.
                AddNewProjectItemModel(item);
                // The model's ImportPath is set to the original file the user imported, not to the
                // intermediate XML being read.
                project.ImportPath = importedPath;
            }

            StopwatchUtil.Stop(path);

            // GetStopwatch can return null. In that case only a log line says the time is not
            // available, and the items' stats stay unset.
            Stopwatch stopwatch = StopwatchUtil.GetStopwatch(path);
            if (stopwatch != null)
            {
                foreach (ProjectItemModel item in items)
                {
                    item.Stats.PDNXMLToProjectItemModelTime = stopwatch.Elapsed;
                };

                PLogUtil.PDatedLog("Stats - WELSATRO XML to Project Item Model in {0} ms", stopwatch.ElapsedMilliseconds);
            }
            else
            {
                PLogUtil.PDatedLog("Stats - WELSATRO XML to Project Item Model time is not available.");
            }

            StopwatchUtil.Remove(path);
            
            return items.ToArray();
        }


        /// <summary>
        /// Works on CurrentProject, which is the last project the load added. It refreshes
        /// ReadyToSync before raising OnProjectLoaded, sets "Project loaded" unless the status is
        /// NotReady, clears the import status, and finally starts media preparation.
        /// </summary>
        private void PostLoadProject(ProjectItemModel[] projects)
        {
            CurrentProject.RefreshReadyToSync();

            // Trigger plugin load callback
            if (OnProjectLoaded != null)
                OnProjectLoaded(this);

            if (CurrentProject.Source.Status != WELSATROMediaPreparationStatus.NotReady)
                CurrentProject.ProgressText = "Project loaded";

            StatusText = null;
            ShowImportProgress = false;

            CurrentProject.Source.PrepareProject();
        }

        #endregion ############################################################


        #region Support for open/save XML project file ############################

        /// <summary>
        /// The timed overload receives only the path and discards the project that OpenFile
        /// returns. Without a main-thread context the file opens at once on the calling thread.
        /// </summary>
        private void OpenFile(FileOpenMessage message)
        {
            string path = message.FileName;
            StatusText = String.Format("Opening {0}...", System.IO.Path.GetFileName(path));

            // We need to delay the opening action and change UI on the right thread.
            // If this delay is not used, the app will crash when a native component
            // fires a callback from a non-UI thread.
            if (MainThreadContext != null)
                WELSATROUtil.DelayExecution(TimeSpan.FromMilliseconds(100), OpenFile, path);
            else
                OpenFile(path);
        }

        /// <summary>
        /// A normal open, so the file's path becomes SavedPath and goes into the recent files.
        /// </summary>
        private void OpenFile(object pathObj)
        {
            OpenFile(pathObj, false);
        }

        /// <summary>
        /// The project is read with BinaryFormatter, using ProjectFileBinder as its binder, and
        /// FileShare.None keeps other handles off the file while it is read. Any exception is
        /// logged and null is returned. For an autosave file, SavedPath and RecentFiles are left
        /// alone because the path is only a temporary file.
        /// </summary>
        private ProjectItemModel OpenFile(object pathObj, bool isAutoSaveProject)
        {
            try
            {
                string path = (string)pathObj;
                PLogUtil.PDatedLog("Open project file " + path);
                IFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter { Binder = new ProjectFileBinder() };
                Stream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None);
                WELSATROProject welsatroProject = (WELSATROProject)formatter.Deserialize(stream);
                stream.Close();

                ProjectItemModel project = new ProjectItemModel(this, welsatroProject);
                // Marks the project as loaded from a file rather than newly created.
                project.IsNewProject = false;

                AddNewProjectItemModel(project);

                ProjectItemModel[] items = new List<ProjectItemModel>() { project }.ToArray();
                PostLoadProject(items);

                // "isAutoSaveProject" indicates whether this project is from an autosave file
                if (!isAutoSaveProject)
                {
                    project.SavedPath = path;
                    RecentFiles.AddPath(path);
                }
                return project;
            }
            catch (Exception ex)
            {
                PLogUtil.PDatedLog(ex.Message);
            }
            return null;
        }

        /// <summary>
        /// The path is a fixed two-level subfolder of the user's Personal folder. If creating it
        /// fails, the error is ignored and the path is returned anyway, so the folder may not
        /// exist.
        /// </summary>
        public string DefaultSyncTempFolder()
        {
            string defaultPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + Path.DirectorySeparatorChar
                    + "PluralEyes" + Path.DirectorySeparatorChar + "Temporary Files";
            if (!Directory.Exists(defaultPath))
            {
                try
                {
                    Directory.CreateDirectory(defaultPath);
                }
                catch (Exception) { }
            }
            return defaultPath;
        }

        private bool CanSelectSyncTempFolder()
        {
            return (CurrentProject != null && CurrentProject.Source.Status != WELSATROMediaPreparationStatus.Preparing);
        }

        private void SelectSyncTempFolder()
        {
            SelectSyncTempFolder(true);
        }

        /// <summary>
        /// The caller must make sure CurrentProject is non-null. If media folders are allowed and
        /// the project has no folder, the dialog starts with UseSelectedPath false and suggests the
        /// stored or default folder. Otherwise it starts with the project's folder, then the stored
        /// one, then the default. Example: allowed, project folder null, stored folder E:\tmp gives
        /// UseSelectedPath false and the path E:\tmp.
        /// </summary>
        public void SelectSyncTempFolder(bool allowUseMediaFolders)
        {
            SyncTempFolderSelectionData msgData = new SyncTempFolderSelectionData();
            msgData.UseForNewProjects = true;
            msgData.AllowUseMediaFolders = allowUseMediaFolders;

            string persistedSyncFolder = Preferences.GetValueForKey<string>(SyncTempRootFolderKey);

            if (allowUseMediaFolders && CurrentProject.Source.SyncTempRootFolder == null)
            {
                msgData.UseSelectedPath = false;
                msgData.SyncTempFolderPath = persistedSyncFolder == null ? DefaultSyncTempFolder() : persistedSyncFolder;
            }
            else
            {
                msgData.UseSelectedPath = true;
                msgData.SyncTempFolderPath = CurrentProject.Source.SyncTempRootFolder == null ?
                        (persistedSyncFolder == null ? DefaultSyncTempFolder() : persistedSyncFolder) :
                        CurrentProject.Source.SyncTempRootFolder;
            }

            // The callback maps a choice of media folders to null, stores the result for new
            // projects when asked (a null may be stored), and marks the project dirty only if its
            // folder actually changed.
            ChooseSyncTempFolderMessage msg = new ChooseSyncTempFolderMessage(msgData, (result) =>
            {
                String temp = result.UseMediaFolders ? null : result.SyncTempFolderPath;

                if (result.UseForNewProjects)
                    Preferences.SetValueForKey<string>(temp, SyncTempRootFolderKey);

                if (CurrentProject.Source.SyncTempRootFolder != temp)
                {
                    CurrentProject.Source.SyncTempRootFolder = temp;
                    CurrentProject.UndoContext.Dirty = true;
                }

                // Preparation starts again with the new folder unless the project is already Ready
                // or a preparation callback is still pending.
                if (CurrentProject.Source.Status != WELSATROMediaPreparationStatus.Ready && !CurrentProject.Source.MediaPrepCallbackPending)
                    CurrentProject.Source.PrepareProject();
            });

            Messenger.Default.Send(msg);
        }

        /// <summary>
        /// The outcomes are: Yes with a successful save gives saved and continue; Yes with a failed
        /// or cancelled save gives neither; No gives continue without saving; Cancel gives neither.
        /// The answer is read right after Send, so it counts only if the recipient calls back
        /// before Send returns. With no answer the result stays Cancel.
        /// </summary>
        private void SaveAndClosing(ProjectItemModel project, out bool saved, out bool continueClosing)
        {
            saved = false;
            continueClosing = false;

            MessageBoxResult msgBoxResult = MessageBoxResult.Cancel;

            DialogMessage dialogMsg = new DialogMessage(
                String.Format("Save changes to project {0}?", project.Name),
                delegate(MessageBoxResult _msgBoxResult)
                {
                    msgBoxResult = _msgBoxResult;
                });

            dialogMsg.Button = MessageBoxButton.YesNoCancel;
            dialogMsg.Caption = "Save";
            // The "ixreraMessageBox" token routes the dialog only to recipients registered for
            // that token. The same token is used for every message box in this class.
            Messenger.Default.Send(dialogMsg, "ixreraMessageBox");

            // User hit cancel or closed window
            if (msgBoxResult == MessageBoxResult.Cancel)
                return;
            
            // User hit Yes, save project
            if (msgBoxResult == MessageBoxResult.Yes)
            {
                saved = SaveProject(project);
                if (!saved)
                    return;
            }

            // User hit No, or user hit Yes with a project with location set and saved successfully
            continueClosing = true;
        }

        /// <summary>
        /// The project is removed (and disposed) first. With newProjectOnLastClosed set, a new
        /// empty project replaces the last one, so at least one tab stays open.
        /// </summary>
        private void CloseFileHelper(ProjectItemModel project, bool newProjectOnLastClosed)
        {
            RemoveProjectItemModel(project);

            // create a new project if all projects are closed
            if (newProjectOnLastClosed && Projects.Count <= 0)
            {
                AddNewProject();
            }
        }

        void CloseFile(ProjectItemModel project)
        {
            bool canceled;
            CloseFile(project, true, out canceled);
        }

        /// <summary>
        /// A null project means the current one, and with nothing current the method returns
        /// without cancelling. canceled becomes true only when the save prompt does not allow
        /// closing, and then the project stays open.
        /// </summary>
        private void CloseFile(ProjectItemModel project, bool newProjectOnLastClosed, out bool canceled)
        {
            canceled = false;
            if (project == null)
            {
                if (CurrentProject == null)
                    return;

                project = CurrentProject;
            }

            if (project.IsDirty)
            {
                bool saved, continueClosing;
                SaveAndClosing(project, out saved, out continueClosing);
                if (!continueClosing)
                {
                    canceled = true;
                    return;
                }
            }
            
            CloseFileHelper(project, newProjectOnLastClosed);
        }

        private bool CanCloseDeleteTempFiles()
        {
            if (CurrentProject == null)
                return false;

            return (CurrentProject.Source.Status == WELSATROMediaPreparationStatus.Ready ||
                    CurrentProject.Source.Status == WELSATROMediaPreparationStatus.NotReady);
        }

        /// <summary>
        /// After the save prompt, the "pluraleyes" folder next to the import file is emptied and
        /// deleted, ignoring all errors. The project is then closed, and each of its media deletes
        /// its sync temp files. PluralEyesTempFolderForImportPath creates the folder if it is
        /// missing, so a missing folder is created and then deleted again.
        /// </summary>
        private void CloseDeleteTempFiles()
        {
            if (CurrentProject == null)
                return;

            if (CurrentProject.IsDirty)
            {
                bool saved, continueClosing;
                SaveAndClosing(CurrentProject, out saved, out continueClosing);
                if (!continueClosing)
                    return;
            }

            if (CurrentProject.Source.ImportPath != null)
            {
                try 
                {
                    String folder = PluralEyesTempFolderForImportPath(CurrentProject.Source.ImportPath);
                    foreach(var path in Directory.EnumerateFiles(folder))
                        File.Delete(path);
                    Directory.Delete(folder);
                }
                catch { }
            }


            {
                // The source is captured before CloseFileHelper, because that call disposes the
                // project and can move CurrentProject to another project.
                IPDNProject source = CurrentProject.Source;
                CloseFileHelper(CurrentProject, true);
                foreach (IPDNMediaBin bin in source.MediaBins)
                {
                    foreach (IPDNMedia media in bin.MediaSet)
                    {
                        media.DeleteSyncTempFiles();
                    }
                }
            }
        }

        /// <summary>
        /// A null project means the current one, and with none current the result is false. A
        /// project that was never saved sends SaveProjectMessage so the user can pick a location;
        /// otherwise it is written to SavedPath. In both cases success is judged by whether the
        /// project is still dirty afterwards.
        /// </summary>
        private bool SaveProject(ProjectItemModel project)
        {
            if (project == null)
                project = CurrentProject;

            if (project == null)
                return false;

            if (string.IsNullOrEmpty(project.SavedPath))
            {
                Messenger.Default.Send<SaveProjectMessage>(new SaveProjectMessage(project));
                return !project.IsDirty; // the user may have cancelled the file dialog
            }
            else
            {
                project.SaveAsFile(project.SavedPath);
            }

            return !project.IsDirty; // the save may have failed
        }

        /// <summary>
        /// Returns the live dictionary, not a copy, and RestoreAutoSaves replaces it with the
        /// instance it is given.
        /// </summary>
        public Dictionary<string, string> AutoSaveDictionary
        {
            get { return m_AutoSaveDictionary; }
        }

        /// <summary>
        /// Nothing happens without a BreadCrumb. GetTempFileName creates a new empty temp file, and
        /// the project is serialized into it. Only on success is the previous autosave for the same
        /// key deleted and the new path recorded. The old entry must be removed before Add, because
        /// Add throws on a duplicate key.
        /// </summary>
        public void AutoSaveProject(ProjectItemModel project)
        {
            if (BreadCrumb == null)
                return;

            PLogUtil.PDatedLogMs("Autosave start");
            string autoSaveFilePath = System.IO.Path.GetTempFileName();
            if (project.SerializeProject(autoSaveFilePath))
            {
                PLogUtil.PDatedLog("Autosave file created: {0}", autoSaveFilePath);
                // Passes false because the breadcrumb is updated once, right after the new entry
                // is added.
                string key = DeleteLastAutoSave(project, project.Name, false);
                m_AutoSaveDictionary.Add(key, autoSaveFilePath);
                BreadCrumb.UpdateBreadCrumb(m_AutoSaveDictionary);
                PLogUtil.PDatedLogMs("Autosave end");
            }
        }

        /// <summary>
        /// The key is nameForAutoSave for a project without a SavedPath, and
        /// k_savedProjectKeyPrefix plus SavedPath otherwise. The old autosave file and its entry
        /// are removed when present, and the key is returned either way so that AutoSaveProject can
        /// reuse it. Example: SavedPath D:\work\demo.proj gives "Saved:D:\work\demo.proj" whatever
        /// name is passed.
        /// </summary>
        public string DeleteLastAutoSave(ProjectItemModel project, string nameForAutoSave, bool updateBreadCrumb)
        {
            string projectKeyInAutoSaveDictionary = string.IsNullOrEmpty(project.SavedPath) ?
                                nameForAutoSave : k_savedProjectKeyPrefix + project.SavedPath;

            string oldAutoSaveFilePath = null;
            if (AutoSaveDictionary.TryGetValue(projectKeyInAutoSaveDictionary, out oldAutoSaveFilePath))
            {
                File.Delete(oldAutoSaveFilePath);
                AutoSaveDictionary.Remove(projectKeyInAutoSaveDictionary);
                PLogUtil.PDatedLog("Autosave file deleted: {0}", oldAutoSaveFilePath);

                //Update BreadCrumb only when there is an old AutoSave file
                if (updateBreadCrumb == true && BreadCrumb != null)
                    BreadCrumb.UpdateBreadCrumb(AutoSaveDictionary);
            }
            return projectKeyInAutoSaveDictionary;
        }

        /// <summary>
        /// Adopts the given dictionary as the live autosave map. An entry whose file is missing is
        /// logged and skipped but stays in the map. Each restored project is marked dirty so that
        /// closing it prompts a save. A "Saved:" key restores SavedPath and takes Name from the
        /// file name; a bare key becomes the Name. Example: "Saved:D:\work\demo.proj" gives the
        /// Name "demo".
        /// </summary>
        public void RestoreAutoSaves(Dictionary<string, string> autoSaves)
        {
            m_AutoSaveDictionary = autoSaves;
            string projectName;

            for (int i = 0; i < m_AutoSaveDictionary.Count; i++)
			{
			    projectName = m_AutoSaveDictionary.Keys.ElementAt(i);

                string autoSaveFilePath;
                if (m_AutoSaveDictionary.TryGetValue(projectName, out autoSaveFilePath))
                {
                    if (!File.Exists(autoSaveFilePath))
                    {
                        PLogUtil.PDatedLog("Error: autosave file not found: {0}", autoSaveFilePath);
                        continue;
                    }

                    try
                    {
                        ProjectItemModel project = OpenFile(autoSaveFilePath, true);
                        project.UndoContext.Dirty = true;
                        if (projectName.StartsWith(k_savedProjectKeyPrefix))
                        {
                            project.SavedPath = projectName.Substring(k_savedProjectKeyPrefix.Length);
                            project.Name = Path.GetFileNameWithoutExtension(project.SavedPath);
                        }
                        else
                        {
                            project.Name = projectName;
                        }
                    }
                    catch(Exception e)
                    {
                        PLogUtil.PDatedLog("Error: opening autosave file {0} failed with exception {1}",autoSaveFilePath,e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// The save result is discarded here; only close and exit act on it.
        /// </summary>
        private void SaveFile(ProjectItemModel project)
        {
            SaveProject(project);
        }

        #endregion ############################################################


        #region Support undo, redo, delete #####################################
        private bool CanExecuteUndo()
        {
            return (CurrentProject != null && currentProject.UndoContext.CanUndo);
        }

        /// <summary>
        /// The check runs again because Execute can be called without the binding first asking
        /// CanExecute.
        /// </summary>
        private void ExecuteUndo()
        {
            if (CanExecuteUndo())
			{
				CurrentProject.UndoContext.Undo();
			}
        }

        private bool CanExecuteRedo()
        {
            return (CurrentProject != null && currentProject.UndoContext.CanRedo);
        }

        private void ExecuteRedo()
        {
            if (CanExecuteRedo())
			{
                CurrentProject.UndoContext.Redo();
			}
        }

        /// <summary>
        /// Enabled only when a project and its current media bin exist and that bin's own delete
        /// command can execute.
        /// </summary>
        private bool CanExecuteDelete()
        {
            return (CurrentProject != null && CurrentProject.CurrentMediaBin != null &&
                    CurrentProject.CurrentMediaBin.DeleteMediaCommand.CanExecute());
        }

        private void ExecuteDelete()
        {
            if (CanExecuteDelete())
            {
                CurrentProject.CurrentMediaBin.DeleteMediaCommand.Execute();
            }
        }

        private bool CanExecuteDeleteItem(object item)
        {
             if (item is BinItemModel || item is MediaItemModel)
                return true;
             return false;
        }

        /// <summary>
        /// The item picks which command runs but is not passed on: a bin runs its parent project's
        /// DeleteBinCommand and a media item runs its parent bin's DeleteMediaCommand, each acting
        /// on whatever that command targets.
        /// </summary>
        private void ExecuteDeleteItem(object item)
        {
            if (CanExecuteDeleteItem(item))
            {
                if (item is BinItemModel)
                {
                    BinItemModel model = item as BinItemModel;
                    model.ParentProject.DeleteBinCommand.Execute();
                }
                else if (item is MediaItemModel)
                {
                    MediaItemModel model = item as MediaItemModel;
                    model.ParentBin.DeleteMediaCommand.Execute();
                }
            }
        }

        private bool CanExecuteAddMedia()
        {
            return (CurrentProject != null && CurrentProject.CurrentMediaBin != null &&
                    CurrentProject.CurrentMediaBin.AddMediaToBinCommand.CanExecute());
        }

        private void ExecuteAddMedia()
        {
            if (CanExecuteAddMedia())
            {
                CurrentProject.CurrentMediaBin.AddMediaToBinCommand.Execute();
            }
        }
        #endregion ############################################################





        #region Support for project sync and preparation of project ############

        /// <summary>
        /// With no current project the result is false; otherwise the project decides.
        /// </summary>
        private bool CanSyncProject()
        {
            return (CurrentProject != null) ? CurrentProject.CanSyncProject() : false;
        }

        /// <summary>
        /// OnSyncStarted is raised before the project's sync command runs, so listeners see the
        /// start even if the command runs synchronously to completion.
        /// </summary>
        private void SyncProject()
        {
            if (CanSyncProject())
            {
                if (null != OnSyncStarted)
                    OnSyncStarted(this);

                CurrentProject.SyncProjectCommand.Execute();
            }
        }

        /// <summary>
        /// Forwards to OnSyncCompleted when anyone is subscribed.
        /// </summary>
        public void NotifySyncCompleted(ProjectItemModel project, bool syncSuccess)
        {
            if (null != OnSyncCompleted)
                OnSyncCompleted(project, syncSuccess);
        }

        private bool IsSyncRunning()
        {
            return (CurrentProject != null) ? CurrentProject.IsSynchronizing : false;
        }

        /// <summary>
        /// Relies on the IsSyncRunning can-execute to ensure that a current project exists.
        /// </summary>
        private void StopSync()
        {
            CurrentProject.StopSync();
        }

        /// <summary>
        /// The button text follows the new state: after pausing it reads "Continue", after
        /// continuing it reads "Pause".
        /// </summary>
        private void PauseOrContinueSync()
        {
            if (CurrentProject == null)
                return;

            CurrentProject.IsSynchronizingPaused = !CurrentProject.IsSynchronizingPaused;
            CurrentProject.PauseContinueButtonText = CurrentProject.IsSynchronizingPaused ? "Continue" : "Pause";
        }


        #endregion ############################################################


        #region Support for editing frame cursors on player ####################

        /// <summary>
        /// Playback toggling is left to the project itself rather than to a timeline action.
        /// </summary>
        private void PlayPause()
        {
            if (CurrentProject == null)
                return;

            CurrentProject.PlayPause();
        }

        private void NextFrame()
        {
            if (CurrentProject == null)
                return;

            CurrentProject.TimelineModel.ApplyTimelineAction(TimelineControl.Messages.Actions.NextFrame);
        }

        private void PrevFrame()
        {
            if (CurrentProject == null)
                return;

            CurrentProject.TimelineModel.ApplyTimelineAction(TimelineControl.Messages.Actions.PreviousFrame);
        }

        private void NextSecond()
        {
            if (CurrentProject == null)
                return;

            CurrentProject.TimelineModel.ApplyTimelineAction(TimelineControl.Messages.Actions.NextSecond);
        }

        private void PrevSecond()
        {
            if (CurrentProject == null)
                return;

            CurrentProject.TimelineModel.ApplyTimelineAction(TimelineControl.Messages.Actions.PreviousSecond);
        }

        private void NextClipEdge()
        {
            if (CurrentProject == null)
                return;
 
            CurrentProject.TimelineModel.ApplyTimelineAction(TimelineControl.Messages.Actions.NextClipEdge);
        }

        private void PrevClipEdge()
        {
            if (CurrentProject == null)
                return;
 
            CurrentProject.TimelineModel.ApplyTimelineAction(TimelineControl.Messages.Actions.PreviousClipEdge);
        }

        private void NextUnsyncedClipEdge()
        {
            if (CurrentProject == null)
                return;
 
            CurrentProject.TimelineModel.ApplyTimelineAction(TimelineControl.Messages.Actions.NextUnsyncedClipEdge);
        }

        private void PrevUnsyncedClipEdge()
        {
            if (CurrentProject == null)
                return;
 
            CurrentProject.TimelineModel.ApplyTimelineAction(TimelineControl.Messages.Actions.PreviousUnsyncedClipEdge);
        }

        private void FirstFrame()
        {
            if (CurrentProject == null)
                return;

            CurrentProject.TimelineModel.ApplyTimelineAction(TimelineControl.Messages.Actions.FirstFrame);
        }

        private void LastFrame()
        {
            if (CurrentProject == null)
                return;

            CurrentProject.TimelineModel.ApplyTimelineAction(TimelineControl.Messages.Actions.LastFrame);
        }

        /// <summary>
        /// Zoom goes straight to the TimelineModel methods instead of through ApplyTimelineAction.
        /// </summary>
        private void TimelineZoomPlus()
        {
            if (CurrentProject == null)
                return;

            CurrentProject.TimelineModel.TimelineZoomPlus();
        }

        private void TimelineZoomMinus()
        {
            if (CurrentProject == null)
                return;

            CurrentProject.TimelineModel.TimelineZoomMinus();
        }

        #endregion ############################################################

        #region navigation of the tabs ##############################
        /// <summary>
        /// The option string is ignored; switching needs at least two open projects.
        /// </summary>
        private bool CanSwitchProjects(string option)
        {
            return Projects.Count > 1;
        }

        /// <summary>
        /// The index wraps at both ends. With three projects, "prev" from index 0 goes to 2 and
        /// "next" from index 2 goes to 0. If CurrentProject is not in the list, IndexOf gives -1,
        /// so "next" selects index 0 and "prev" selects the last project.
        /// </summary>
        private void NextPrevProject(string option)
        {
            var delta = option == "next" ? 1 : -1;

            var index = Projects.IndexOf(CurrentProject) + delta;

            if (index < 0)
            {
                index = Projects.Count - 1;
            }
            if (index >= Projects.Count)
            {
                index = 0;
            }
            CurrentProject = Projects[index];
        }
        #endregion ##################################################


        #region Support for help commands ######################################

        /// <summary>
        /// Runs on the UI thread through DispatcherHelper, which MvvmLight requires to be
        /// initialized on that thread first. A new ExportLogViewModel is built from the ExportLog
        /// singleton each time and passed to OnShowExportLog subscribers.
        /// </summary>
        private void ShowExportsWindow()
        {
            DispatcherHelper.CheckBeginInvokeOnUI(
                () =>
                {
                    ExportLog log = ExportLog.GetInstance();
                    ExportLogViewModel vm = new ExportLogViewModel();
                    vm.Init(log);
                    OnShowExportLog(this, new PostExportEventArgs(vm));
                });
        }

        private void PluralEyesHelp()
        {
            WELSATROUtil.ShowWebPage("http://www.vendor.example/docs", "pluraleyes");
        }        
        /// <summary>
        /// Raises OnShowTutorialVideos rather than opening a page; nothing happens without a
        /// subscriber.
        /// </summary>
        private void PluralEyesGettingStarted()
        {
            if (OnShowTutorialVideos != null)
                OnShowTutorialVideos(this);
        }

        private void PluralEyesTutorialVideos()
        {
            WELSATROUtil.ShowWebPage("http://www.vendor.example/videos/all", "pluraleyes");
        }

        private void ShowLicenseDialog()
        {
        }

        

        #endregion ############################################################

        #region Trigger problem report ########################################

        /// <summary>
        /// The handler is expected to write a screen capture to the given path; CreateProblemReport
        /// attaches that path.
        /// </summary>
        public delegate void ScreenCapture(String captureSavePath);
        public event ScreenCapture OnScreenCapture;

        public void CreateProblemReport()
        {
            CreateProblemReport("<Tell us about the problem you are experiencing>");
        }

        /// <summary>
        /// Gathers candidate attachments: the current project's saved file, the three newest
        /// application logs, the three newest sync logs, the export file, the import file and a
        /// file it names, and a screenshot. The result is sent as a Create message with
        /// CreateProblemReportCallback as the continuation. Math.Min copes with fewer logs; with
        /// five application logs only the newest three are taken.
        /// </summary>
        public void CreateProblemReport(string reason)
        {
            ProblemReportItemModel problemReport = new ProblemReportItemModel();
            problemReport.Description = reason;

            List<string> filePaths = new List<string>();

            if (CurrentProject != null && !CurrentProject.IsInMemoryProject)
            {
                string savePath = CurrentProject.SavedPath;
                // For a project never saved, savePath is null, and File.Exists returns false for
                // null, so nothing is added.
                if (File.Exists(savePath))
                    filePaths.Add(savePath);
            }

            string logFolder = String.Format("{0}{1}Logs",IXRERAEnvironments.LocalAppDataFolder,Path.DirectorySeparatorChar);

            // Files are sorted by last write time, newest first, so the loop below takes the most
            // recent ones.
            List<FileInfo> appLogFiles =
                (from f in new DirectoryInfo(logFolder).GetFiles("application_log_*.dat")
                 orderby f.LastWriteTime descending select f).ToList();

            for (int i = 0; i < Math.Min(3, appLogFiles.Count); i++)
                filePaths.Add(appLogFiles[i].FullName);

            List<FileInfo> syncLogFiles =
                (from f in new DirectoryInfo(logFolder).GetFiles("sync_log_*.dat")
                 orderby f.LastWriteTime descending select f).ToList();

            for (int i = 0; i < Math.Min(3, syncLogFiles.Count); i++)
                filePaths.Add(syncLogFiles[i].FullName);

            
            string exportPath = CurrentProject != null ? CurrentProject.Source.ExportPath : null;
            if (File.Exists(exportPath))
                filePaths.Add(exportPath);

            if (CurrentProject != null && CurrentProject.IsImported)
            {
                string importPath = CurrentProject.Source.ImportPath;
                // The import path is added without checking that the file still exists.
                filePaths.Add(importPath);

                // For a Vegas-type import the first line of the import file holds another file
                // path; ImportVegas drops that same line before converting, and here it is
                // attached when that file exists.
                if (CurrentProject.Source.ImportType == (int)WELSATROImportType.kWELSATROImportVegas)
                {
                    using (FileStream fs = File.OpenRead(importPath))
                    using (StreamReader sr = new StreamReader(fs))
                    {
                       string vegasMediaInfoPath = sr.ReadLine();
                       if (File.Exists(vegasMediaInfoPath))
                           filePaths.Add(vegasMediaInfoPath);
                    }
                }
            }

            if (OnScreenCapture != null)
            {
                // The screenshot goes into the log folder. If the handler throws, the error is
                // ignored and the path is not attached.
                string screenCapturePath = logFolder+"\\screenshot.png";
                try
                {
                    OnScreenCapture(screenCapturePath);
                    filePaths.Add(screenCapturePath);
                }
                catch (Exception) { }
            }

            problemReport.FilesIncluded = new ObservableCollection<string>(filePaths);

            var message = new ProblemReportMessage(problemReport, ProblemReportMessage.ReportActionType.Create, CreateProblemReportCallback, null);
            Messenger.Default.Send<ProblemReportMessage>(message);
        }

        /// <summary>
        /// Does nothing when the report is null or the user did not choose to proceed. Each file is
        /// copied into the temp folder, overwriting files with the same name, and a text file
        /// holding the description is added. Everything is zipped onto the Desktop; on success the
        /// report is sent, and on failure the user sees a message box.
        /// </summary>
        public void CreateProblemReportCallback(ProblemReportItemModel problemReport, object context)
        {
            if (problemReport == null)
                return;

            bool proceed = problemReport.ProceedToCreateReport;
            if (!proceed)
                return;

            List<string> attachments = new List<string>();
            foreach (var filePath in problemReport.FilesIncluded)
            {
                string fn = Path.GetFileName(filePath);
                string fp = Path.Combine(Path.GetTempPath(), fn);
                File.Copy(filePath, fp, true);
                attachments.Add(fp);
            }

            string reasonPath = Path.Combine(PLogUtil.PLogFolder(), "ProblemDescription.txt");
            // The description file is deleted first, ignoring errors; the StreamWriter opened with
            // append false starts it empty anyway.
            try { File.Delete(reasonPath); }
            catch { }
            using (StreamWriter sw = new StreamWriter(reasonPath, false))
            {
                sw.WriteLine(problemReport.Description);
                sw.Close();
            }
            attachments.Add(reasonPath);

            string user = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
            int index = user.LastIndexOf(@"\");
            if (index > 0)
                user = user.Substring(index + 1);

            // The zip name joins ProductName, the user name and the local time in the form
            // yyyy-MM-dd-HHmm.
            string zipFilename = String.Format("{0} Problem Report, {1}, {2:yyyy-MM-dd-HHmm}.zip",
                IXRERAViewModelRoot.ProductName,
                user,
                DateTime.Now);

            string zipPath_Desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            zipPath_Desktop = String.Format("{0}{1}{2}", zipPath_Desktop, Path.DirectorySeparatorChar, zipFilename);

            for (int i = 0; i < attachments.Count; i++)
            {
                string fp = attachments[i];
                // A file that is still locked is copied again under its own name into the temp
                // folder, and that copy replaces it in the attachment list.
                if (WELSATROUtil.IsFileLocked(new FileInfo(fp)))
                {
                    string dp = Path.Combine(Path.GetTempPath(), Path.GetFileName(fp));
                    File.Copy(fp, dp, true);
                    attachments[i] = dp;
                }
            }

            bool res = CompressionUtil.ZipFiles(attachments.ToArray(), zipPath_Desktop);

            if (res)
            {
                problemReport.FilesIncludedZipFilePath = zipPath_Desktop;
                SendProblemReport(problemReport);
            }
            else
            {
                DialogMessage msg = new DialogMessage(
                    "Failed to create zip file for problem report.",
                    null);
                Messenger.Default.Send(msg, "ixreraMessageBox");
            }
        }

        /// <summary>
        /// Sends the same report again, this time with the Send action and
        /// SendProblemReportCallback as the continuation.
        /// </summary>
        public void SendProblemReport(ProblemReportItemModel problemReport)
        {
            ProblemReportMessage message = new ProblemReportMessage(problemReport, ProblemReportMessage.ReportActionType.Send, SendProblemReportCallback, null);
            Messenger.Default.Send<ProblemReportMessage>(message);
        }

        public void SendProblemReportCallback(ProblemReportItemModel problemReport, object context)
        {
            if (problemReport == null)
                return;

            bool proceed = problemReport.ProceedToSendReport;
            if (!proceed)
                return;
        }

        /// <summary>
        /// Only asks the window to close, through the "closeWindow" token; prompting about unsaved
        /// work is left to ProceedExit.
        /// </summary>
        public void Exit()
        {
            CloseWindowMessage msg = new CloseWindowMessage(string.Empty);
            Messenger.Default.Send(msg, "closeWindow");
        }

        /// <summary>
        /// Each dirty project gets a save prompt in list order. The first cancel stops the exit and
        /// returns false, and projects saved before that stay saved. After all prompts pass, each
        /// project's timeline player is disposed; the projects themselves stay in Projects.
        /// </summary>
        public bool ProceedExit()
        {
            PLogUtil.PDatedLog("User requested to close the app");

            ProjectItemModel[] projectsToClose = Projects.ToArray();
            foreach (ProjectItemModel p in projectsToClose)
            {
                if (p.IsDirty)
                {
                    bool saved, continueClosing;
                    SaveAndClosing(p, out saved, out continueClosing);
                    if (!continueClosing)
                    {
                        PLogUtil.PDatedLog("User cancelled closing the app");
                        return false;
                    }
                }
            }

            //close player so it won't cause crash
            foreach (ProjectItemModel p in projectsToClose)
            { 
                if (p.TimelinePlayerViewModel != null)
                    p.TimelinePlayerViewModel.Dispose();
            }
            return true;
        }

        #endregion ############################################################





        #region Logging Environment ############################################

        /// <summary>
        /// Writes two blocks to the log: thread, process, OS, CLR, GStreamer root and PATH details
        /// first, then processor IDs and computer system details from WMI. Any exception stops the
        /// rest silently; the first block is logged before the WMI queries, so a WMI failure does
        /// not lose it.
        /// </summary>
        public void EnvironmentLog()
        {
            try
            {
                String envLog = string.Empty;
                String PATH = Environment.GetEnvironmentVariable("PATH");
                // The environment variable is chosen by process bitness: a 64-bit process reads
                // the X86_64 variable and a 32-bit process the X86 one.
                String gstreamerVarName = Environment.Is64BitProcess ? "GSTREAMER_1_0_SDK_ROOT_X86_64" : "GSTREAMER_1_0_SDK_ROOT_X86";
                String gstreamer = Environment.GetEnvironmentVariable(gstreamerVarName);

                envLog = "\n\tCulture :" + Thread.CurrentThread.CurrentUICulture.ToString();
                envLog = envLog + "\n\tApartmentState : " + Thread.CurrentThread.GetApartmentState().ToString();
                envLog = envLog + "\n\tContext ID : " + Thread.CurrentContext.ContextID.ToString();
                envLog = envLog + "\n\tThread : " + Thread.CurrentThread.ExecutionContext.ToString();
                
                envLog = envLog + "\n\tMain Module Filename: " + System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
                envLog = envLog + "\n\tMain Module Name: " + System.Diagnostics.Process.GetCurrentProcess().MainModule.ModuleName;
                envLog = envLog + "\n\tCurrent Directory: " + Directory.GetCurrentDirectory();
                envLog = envLog + "\n\tCommand Line: " + Environment.CommandLine;

                envLog = envLog + "\n\tPlatform : " + Environment.OSVersion.Platform.ToString();
                envLog = envLog + "\n\tServicePack : " + Environment.OSVersion.ServicePack.ToString();
                envLog = envLog + "\n\tVersion : " + Environment.OSVersion.Version.ToString();
                envLog = envLog + "\n\tVersion : " + Environment.OSVersion.VersionString;
                envLog = envLog + "\n\tProcessor count : " + Environment.ProcessorCount.ToString();
                envLog = envLog + "\n\tCLR version : " + Environment.Version.ToString();
                envLog = envLog + "\n\t" + gstreamerVarName + " = " + gstreamer;
                envLog = envLog + "\n\tPATH = " + PATH;

                PLogUtil.PLog(envLog);

                string cpuInfo = string.Empty;
                System.Management.ManagementClass mgt = new System.Management.ManagementClass("win32_processor");
                System.Management.ManagementObjectCollection instances = mgt.GetInstances();

                foreach (System.Management.ManagementObject mo in instances)
                {
                    // Only processors with a non-empty processorID add a line.
                    if (mo.Properties["processorID"].Value.ToString().Length != 0)
                    {
                        cpuInfo += "\n\tCPUINFO: ";
                        cpuInfo += mo.Properties["processorID"].Value.ToString();
                    }
                }
            
                System.Management.ManagementClass mod2 = new System.Management.ManagementClass("Win32_ComputerSystem");
                System.Management.ManagementObjectCollection instances2 = mod2.GetInstances();
                foreach (System.Management.ManagementObject mo in instances2)
                {
                    String manufacturer = mo.Properties["Manufacturer"].Value.ToString();
                    if (manufacturer != "")
                        cpuInfo = cpuInfo + "\n\tmanufacturer: " + manufacturer;
                    String model = mo.Properties["Model"].Value.ToString();
                    if (model != "")
                        cpuInfo = cpuInfo + "\n\tModel: "  + model;
                    String systemType = mo.Properties["SystemType"].Value.ToString();
                    if (systemType != "")
                        cpuInfo = cpuInfo + "\n\tSystemType: " + systemType;                
                }

                PLogUtil.PLog(cpuInfo);
            }
            catch{}
        }

        #endregion ############################################################



        #region export control #################################################

        public delegate void ExportCompleted(ProjectItemModel project, bool exportSuccess);

        public event ExportCompleted OnExportCompleted;

        /// <summary>
        /// Export logs go to an Export.Logs subfolder of the folder that
        /// IXRERAEnvironments.ExportLogFolder gives.
        /// </summary>
        void InitExportLog()
        {
            String exportLogFolder =  String.Format("{0}{1}Export.Logs",IXRERAEnvironments.ExportLogFolder,Path.DirectorySeparatorChar); 
            PE3Export.ExportLog.Init(exportLogFolder);
        }

        /// <summary>
        /// Needs no export already running, a current project, and that project's own approval.
        /// </summary>
        bool CanExport()
        {
            return !WELSATROExport.GetInstance().IsRunning && CurrentProject != null && CurrentProject.CanExportProject();
        }

        public void QuickExport()
        {
            Export(true);
        }

        /// <summary>
        /// Example: for a connector project (IsNotProjectFromConnector false), quick export is
        /// allowed whenever CanExport is true; for other projects it also needs export settings
        /// that are already defined.
        /// </summary>
        bool CanQuickExport()
        {
            return !WELSATROExport.GetInstance().IsRunning && CanExport() && 
                (!IsNotProjectFromConnector || CurrentProject.Source.ExportSettings.HasExportDefined);
        }

        public void Export()
        {
            Export(false);
        }

        /// <summary>
        /// Passes the result on to OnExportCompleted, then removes this handler from whichever
        /// project is current, so that the next Export adds it only once.
        /// </summary>
        private void OnProjectExportCompleted(ProjectItemModel project, bool exportSuccess)
        {
            if (null != OnExportCompleted)
                OnExportCompleted(project, exportSuccess);
            if (CurrentProject != null)
                CurrentProject.OnExportCompleted -= OnProjectExportCompleted;
        }
       

        /// <summary>
        /// Hooks the completion handler first so that the result reaches this root. Connector
        /// projects get export settings for their import type. Quick export, and any connector
        /// Vegas-type project, exports at once with PostExport as the continuation. Otherwise the
        /// settings are checkpointed and PrepareForExportNotice lets the UI edit them. Any
        /// exception is logged, the handler is removed and the exception is rethrown.
        /// </summary>
        private void Export(bool quickExport)
        {
            try
            {
                CurrentProject.OnExportCompleted += OnProjectExportCompleted;
                
                if (CurrentProject.Source.ProjectFromConnector)
                {
                    if (CurrentProject.Source.ImportType == (int)WELSATROImportType.kWELSATROImportFCP7XML)
                    {
                        CurrentProject.Source.ExportSettings.configureForPremiere();
                        // For this import type, the imported XML is set to the original import
                        // path before exporting.
                        CurrentProject.Source.ImportedXML = CurrentProject.Source.ImportPath;
                    }
                    else if (CurrentProject.Source.ImportType == (int)WELSATROImportType.kWELSATROImportVegas)
                    {
                        CurrentProject.Source.ExportSettings.configureForVegas();
                    }
                    else if (CurrentProject.Source.ImportType == (int)WELSATROImportType.kWELSATROImportEdius)
                    {
                        CurrentProject.Source.ExportSettings.configureForEdius();
                    }
                }

                if (quickExport || (CurrentProject.Source.ProjectFromConnector && (CurrentProject.Source.ImportType == (int)WELSATROImportType.kWELSATROImportVegas)))
                {
                    CurrentProject.Export( PostExport );
                }
                else
                {
                    CurrentProject.Source.ExportSettings.checkpoint();
                    PrepareForExport();
                }

            }
            catch (Exception e)
            {
                PLogUtil.PDatedLog(e.ToString());
                CurrentProject.OnExportCompleted -= OnProjectExportCompleted;
                throw (e);
            }

        }
        /// <summary>
        /// This runs as the PerformExport callback once the settings UI closes. If the user did not
        /// choose to export, the settings roll back to the checkpoint. If they changed,
        /// setDefaultsTo runs for every import type except AAF, and then the export runs with
        /// PostExport.
        /// </summary>
        private void ExportAfterPreparation(ExportSettingViewModel viewModel)
        { 
            if (viewModel.ExportSelected == false)
            {
                CurrentProject.Source.ExportSettings.restore();
                return;
            }

            if (CurrentProject.Source.ExportSettings.changedFromCheckpoint())
            {
                if (CurrentProject.Source.ImportType != (int)WELSATROImportType.kWELSATROImportAAF)
                {
                    CurrentProject.Source.ExportSettings.setDefaultsTo();
                }
            }

            if (viewModel.ExportSelected == false)
                return;

            CurrentProject.Export(PostExport);
        }

        /// <summary>
        /// The subscriber gets the validated settings view model and must call PerformExport with
        /// it for the export to continue; ExportAfterPreparation is the callback passed.
        /// </summary>
        public class PrepareForExportEventArgs : EventArgs
        {
            public PrepareForExportEventArgs(ExportSettingViewModel settings, DoExportCallback callback)
            {
                this.ExportSettings = settings;
                this.PerformExport = callback;
            }
            public ExportSettingViewModel ExportSettings { get; protected set; }
            public DoExportCallback PerformExport { get; protected set; }
        }
        public delegate void DoExportCallback(ExportSettingViewModel parameters);
        public event EventHandler<PrepareForExportEventArgs> PrepareForExportNotice;
        /// <summary>
        /// Without a subscriber to PrepareForExportNotice, nothing happens after the checkpoint and
        /// the export never runs.
        /// </summary>
        private void PrepareForExport()
        {   
            ExportSettingViewModel viewModel = new ExportSettingViewModel(CurrentProject.Source);
            viewModel.ValidateSettings();

            if (PrepareForExportNotice != null)
            {
                PrepareForExportNotice(this, new PrepareForExportEventArgs(viewModel, ExportAfterPreparation));
            }
        }
        /// <summary>
        /// Carries the export log view model that ShowExportsWindow builds to OnShowExportLog
        /// subscribers.
        /// </summary>
        public class PostExportEventArgs : EventArgs
        {
            public PostExportEventArgs(ExportLogViewModel exportLog)
            {
                this.ExportLogViewModel = exportLog;
            }
            public ExportLogViewModel ExportLogViewModel { get; protected set; }
        }

        public event EventHandler<PostExportEventArgs> OnShowExportLog;
        /// <summary>
        /// A connector project has its undo context reset and then asks the window to close with a
        /// reason string. Other projects show the exports window, but only when someone listens to
        /// OnShowExportLog.
        /// </summary>
        private void PostExport()
        {

            if (CurrentProject.Source.ProjectFromConnector)
            {
                CurrentProject.UndoContext.ResetContext(true);
                CloseWindowMessage msg = new CloseWindowMessage(
                                        "Close request by export with project connector");
                Messenger.Default.Send(msg, "closeWindow");
            }
            else if (OnShowExportLog != null)
            {
                ShowExportsWindow();
            }           
        }

        #endregion #############################################################


        #region Support for Project Connector ##################################

        /// <summary>
        /// An empty or null path sets a cancel message and returns false. Otherwise it shows the
        /// import status and progress, which later steps clear.
        /// </summary>
        bool ValidateProjectPath(String path)
        {
            if (path != null && path.Length > 0)
            {
                StatusText = String.Format("Importing {0}", System.IO.Path.GetFileName(path));
                ShowImportProgress = true;
                return true;
            }
            else 
            {
                StatusText = "Import cancelled; invalid project filename";
                return false;
            }
        }

        /// <summary>
        /// A converter takes the source file and a suggested output XML path, and returns the XML
        /// path it actually wrote. An empty or null return means the import failed or was
        /// cancelled.
        /// </summary>
        private delegate String WELSATRO2XMLConverterDelegate(String path, String PDNXMLpath);
        /// <summary>
        /// Passed through the background worker as the argument and returned as the result.
        /// WELSATRO_XMLpath goes in as the suggested path and comes back holding the converter's
        /// return value.
        /// </summary>
        private class ImportParameters
        {
            public WELSATRO2XMLConverterDelegate ImportMethod;
            public String ImportPath;
            public String WELSATRO_XMLpath;
            public WELSATROImportType ImportType;
        }
        /// <summary>
        /// Runs on the worker thread, so the converter runs off the UI thread; its exceptions
        /// surface as e.Error in the completion handler.
        /// </summary>
        void OnConvertProjectToPDNXML(object sender, DoWorkEventArgs e)
        {
            var importInfo = (ImportParameters)(e.Argument);
            importInfo.WELSATRO_XMLpath = importInfo.ImportMethod(importInfo.ImportPath, importInfo.WELSATRO_XMLpath);
            e.Result = importInfo;
        }

        /// <summary>
        /// A worker error is logged and the import UI cleared. An empty result path means failure
        /// or cancel. Otherwise each loaded project is marked with its connector origin, the
        /// imported file, the stored temp folder and a dirty flag, and gets its conversion time.
        /// PostLoadProject then finishes the load.
        /// </summary>
        void OnPDNXMLWorkerCompleted(Object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                PLogUtil.PLogException(e.Error);
                StatusText = null;
                ShowImportProgress = false;
                return;
            }
            ImportParameters importInfo = (ImportParameters)(e.Result);
            StopwatchUtil.Stop(importInfo.ImportPath);

            String path = importInfo.WELSATRO_XMLpath;

            if (string.IsNullOrEmpty(path))
            {
                PLogUtil.PDatedLog("Import failed or cancelled for {0}", importInfo.ImportPath);
                StatusText = null;
                ShowImportProgress = false;
                return;
            }

            
            ProjectItemModel[] projects = LoadProject(path, importInfo.ImportPath, importInfo.ImportType);

            foreach (ProjectItemModel project in projects)
            {
                project.Source.ProjectFromConnector = !IsNotProjectFromConnector;
                project.Source.ImportedXML = importInfo.ImportPath;
                project.Source.SyncTempRootFolder = Preferences.GetValueForKey<String>(SyncTempRootFolderKey);
                // An imported project has no saved file yet, so it is marked dirty and closing it
                // prompts a save.
                project.UndoContext.Dirty = true;

                if (StopwatchUtil.GetStopwatch(importInfo.ImportPath) != null)
                {
                    project.Stats.InputFileToPDNXMLTime = StopwatchUtil.GetStopwatch(importInfo.ImportPath).Elapsed;
                    PLogUtil.PDatedLog("Stats - Input file to WELSATRO XML in {0} ms",(long)project.Stats.InputFileToPDNXMLTime.TotalMilliseconds);
                }
                
                // Drift correction stays off in the Express edition whatever the project allows.
                project.CorrectDrift = project.EnableCorrectDrift && !IsPE_Express;
            }
            

            StopwatchUtil.Remove(importInfo.ImportPath);
            PostLoadProject(projects);
        }


        /// <summary>
        /// The folder is a "pluraleyes" subfolder next to the import file; for example,
        /// D:\edit\seq.xml gives D:\edit\pluraleyes. It is created if missing, and null is returned
        /// when creation fails.
        /// </summary>
        public static string PluralEyesTempFolderForImportPath(String importPath)
        {
            String folder = Path.GetDirectoryName(importPath) + Path.DirectorySeparatorChar +
                            "pluraleyes";
            if (!Directory.Exists(folder))
            {
                try
                {
                    Directory.CreateDirectory(folder);
                }
                catch(Exception)
                {
                    PLogUtil.PDatedLog("Error: unable to create pluraleyes temp folder "+folder);
                    return null;
                }
            }

            return folder;
        }

        /// <summary>
        /// Example: D:\edit\seq.xml gives D:\edit\pluraleyes\seq_welsatro.xml. A null folder
        /// becomes an exception here instead of a bad path.
        /// </summary>
        private static string WELSATRO_XML_Path(String importPath)
        {
            String folder = PluralEyesTempFolderForImportPath(importPath);
            if (folder == null)
                throw(new Exception("Unable to create temp folder for "+importPath));

            return folder + Path.DirectorySeparatorChar +
                                        Path.GetFileNameWithoutExtension(importPath) + "_welsatro.xml";
        }


        /// <summary>
        /// Timing starts under the import path, and OnPDNXMLWorkerCompleted stops it.
        /// WELSATRO_XML_Path runs on the calling thread, so a folder it cannot create throws before
        /// any worker starts. The worker then runs the converter and hands the result to
        /// OnPDNXMLWorkerCompleted.
        /// </summary>
        private void StartImport(WELSATRO2XMLConverterDelegate importMethod, string importPath, WELSATROImportType importType)
        {
            if (!ValidateProjectPath(importPath))
                return;

            StopwatchUtil.Start(importPath);

            ImportParameters importInfo = new ImportParameters() {
                 ImportMethod = importMethod,
                 ImportPath = importPath,
                 WELSATRO_XMLpath = WELSATRO_XML_Path(importPath),
                 ImportType = importType };

            WELSATROBackgroundWorker bgWorker = new WELSATROBackgroundWorker();
            bgWorker.DoWork += this.OnConvertProjectToPDNXML;
            bgWorker.RunWorkerCompleted += this.OnPDNXMLWorkerCompleted;
            bgWorker.RunWorkerAsync(importInfo);

        }

        private void Import_PDNXML(Open_PDNXML_Message message)
        {
            String filename = message.FileName;
            PLogUtil.PDatedLog("Importing WELSATRO XML file " + filename);
            // The converter returns the given file unchanged, so the suggested path is ignored and
            // LoadProject reads the selected XML directly. StartImport still creates the
            // "pluraleyes" folder next to it.
            StartImport((path,notUsed)=>path, filename, WELSATROImportType.kWELSATROImportPDNXML);

        }
        private void ImportPremiere(OpenPremiereMessage message)
        {
            String filename = message.FileName;
            PLogUtil.PDatedLog("Importing Premiere file " + filename);
            StartImport(ImportPremiere, filename, WELSATROImportType.kWELSATROImportFCP7XML);

        }
        private void ImportMediaComposer(OpenMediaComposerMessage message)
        {
            String filename = message.FileName;
            PLogUtil.PDatedLog("Importing Media Composer file " + filename);
            StartImport(ImportMediaComposer, filename, WELSATROImportType.kWELSATROImportAAF);
        }
        private void ImportEdius(OpenEdiusMessage message)
        {
            String filename = message.FileName;
            PLogUtil.PDatedLog("Importing Edius file " + filename);
            StartImport(ImportEdius, filename, WELSATROImportType.kWELSATROImportEdius);
        }

        /// <summary>
        /// This format goes through the same converter as ImportPremiere, including the sequence
        /// selection and the removal of an old "_synced" output.
        /// </summary>
        private String ImportEdius(String fcp7Path, String welsatroPath)
        {
            return ImportPremiere(fcp7Path, welsatroPath);
        }

        private void ImportVegas(OpenVegasMessage message)
        {
            String filename = message.FileName;
            PLogUtil.PDatedLog("Importing Vegas file " + filename);
            StartImport(ImportVegas, filename, WELSATROImportType.kWELSATROImportVegas);
        }

        /// <summary>
        /// Every line except the first is copied into a temp file and converted from there.
        /// GetTempFileName creates that file empty, so File.OpenWrite leaves no old content behind.
        /// The temp file is deleted after conversion, and welsatroPath is returned whether or not
        /// the converter wrote it.
        /// </summary>
        private String ImportVegas(String vegasPath, String welsatroPath)
        {
            String vegasTempPath = Path.GetTempFileName();

            using (FileStream insfs = File.OpenRead(vegasPath))
            using (FileStream outfs = File.OpenWrite(vegasTempPath))
            using (StreamReader insr = new StreamReader(insfs))
            using (StreamWriter outsw = new StreamWriter(outfs))
            {
                // skip the first line of the export file
                insr.ReadLine();

                String line;
                while ((line = insr.ReadLine()) != null)
                    outsw.WriteLine(line);
            }

            WELSATROVegasConverter.WELSATROVegasConverter.ConvertVegas2WELSATRO(vegasTempPath, welsatroPath);
            File.Delete(vegasTempPath);
            return welsatroPath;
        }

        /// <summary>
        /// The native converter is initialized before use and terminated in finally. An old output
        /// named name_synced.ext next to the input is deleted first; for example, D:\edit\seq.xml
        /// gives D:\edit\seq_synced.xml. While converting, the converter calls
        /// PremiereSequenceSelectionCallback. A failure shows the converter's last error in a
        /// message box and returns an empty string, which the completion handler treats as a failed
        /// import.
        /// </summary>
        private String ImportPremiere(String fcp7Path, String welsatroPath)
        {
            String importResult = String.Empty;
            WELSATROConverter.PDNFCPWrapper.PDNFCPInitialize();
            IntPtr importResultPtr = IntPtr.Zero;
            try
            {
                String outputPath = String.Format(@"{0}{1}{2}_synced{3}",
                    System.IO.Path.GetDirectoryName(fcp7Path),
                    Path.DirectorySeparatorChar,
                    System.IO.Path.GetFileNameWithoutExtension(fcp7Path),
                    System.IO.Path.GetExtension(fcp7Path));

                if (System.IO.File.Exists(outputPath))
                {
                    System.IO.File.Delete(outputPath);
                    PLogUtil.PDatedLog("Delete old sync result {0}",outputPath);
                }

                PLogUtil.PDatedLog("Convert FCP XML to WELSATRO XML");

                bool bReordered = false;

                importResultPtr = WELSATROConverter.PDNFCPWrapper.ConvertFCP72WELSATRO(fcp7Path, welsatroPath, PremiereSequenceSelectionCallback, ref bReordered);
            }
            catch (Exception e)
            {
                PLogUtil.PDatedLog(e.ToString());
                
                String msg = "Unable to import FCP 7 XML file. ";
                IntPtr lastErrorPtr = WELSATROConverter.PDNFCPWrapper.LastErrorGet();
                String lastErrorStr = Marshal.PtrToStringAuto(lastErrorPtr);
                if (lastErrorStr != null)
                    msg += lastErrorStr;
                Messenger.Default.Send(new DialogMessage(msg, null), "ixreraMessageBox");
            }
            finally
            {
                WELSATROConverter.PDNFCPWrapper.PDNFCPTerminate();
            }

            if (importResultPtr != IntPtr.Zero)
                importResult = Marshal.PtrToStringAuto(importResultPtr);

            return importResult;
        }

        /// <summary>
        /// The AAF file is copied into the temp folder under its own name, overwriting any file
        /// there with that name, and converted from the copy. A nonzero error code is logged with
        /// both codes, shown to the user, and makes the method return null. The copy is deleted and
        /// the converter terminated in finally, and welsatroPath is returned on success.
        /// </summary>
        private String ImportMediaComposer(String aafPath, String welsatroPath)
        {
            PDNAAFConverter.PDNAAFWrapper.PDNAAFInitialize();

            String tempFolder = Path.GetTempPath();
            String newAafPath = Path.Combine(tempFolder, Path.GetFileName(aafPath));

            try
            {
                File.Copy(aafPath, newAafPath, true);

                IntPtr importResultPtr = PDNAAFConverter.PDNAAFWrapper.ConvertAAF2WELSATRO(newAafPath, welsatroPath);
                String importResult = Marshal.PtrToStringAuto(importResultPtr);

                int errorCode = PDNAAFConverter.PDNAAFWrapper.GetLastErrorCode();

                if (errorCode != 0)
                {
                    IntPtr errorPtr = PDNAAFConverter.PDNAAFWrapper.GetLastErrorMessage();
                    String msg = Marshal.PtrToStringAuto(errorPtr).Trim();

                    int aafErrorCode = PDNAAFConverter.PDNAAFWrapper.GetLastErrorCodeAAF();

                    // Falls back to a generic message naming the file when the converter gives no
                    // text.
                    if (String.IsNullOrEmpty(msg))
                        msg = String.Format("Failed to import AAF file \"{0}\".",aafPath);

                    PLogUtil.PDatedLog("Failed to import AAF file \"{0}\".", aafPath);
                    PLogUtil.PLog("\tError: {0}",msg);
                    PLogUtil.PLog("\tError Code: {0}",errorCode);
                    PLogUtil.PLog("\tError Code (AAF): {0}",aafErrorCode);

                    Messenger.Default.Send(new DialogMessage(msg, null), "ixreraMessageBox");

                    return null;
                }

            }
            finally 
            { 
                // clean up work
                try { File.Delete(newAafPath); } 
                catch { }

                PDNAAFConverter.PDNAAFWrapper.PDNAAFTerminate();
            }
            return welsatroPath;
        }

        /// <summary>
        /// A SendOrPostCallback target, so it takes an object and casts it back to the selection
        /// data.
        /// </summary>
        private void PremiereSequenceSelectionSend(Object seqSelectionDataObj)
        {
            SequenceSelectionItemModel seqSelectionData = (SequenceSelectionItemModel)seqSelectionDataObj;

            var message = new SequenceSelectionMessage(seqSelectionData);
            Messenger.Default.Send(message);
        }

        /// <summary>
        /// The native side passes an array of arraySize string pointers, which is copied into
        /// managed IntPtrs and read as names. Int32.MinValue in FinalSequenceIndex means no choice
        /// yet, and SelectedSequenceIndex starts at 0. The value returned to the converter is
        /// FinalSequenceIndex. Example: for names A and B, a recipient that picks B sets it to 1,
        /// and 1 is returned.
        /// </summary>
        private int PremiereSequenceSelectionCallback(IntPtr szSequenceNames, int arraySize)
        {
            List<String> sequenceNames = new List<String>();

            IntPtr[] sequenceNamePtrs = new IntPtr[arraySize];
            Marshal.Copy(szSequenceNames, sequenceNamePtrs, 0, arraySize);
            foreach (IntPtr pSeqName in sequenceNamePtrs)
            {
                String name = WELSATROConverter.PDNFCPWrapper.GetContentAsString(pSeqName);
                sequenceNames.Add(name);
            }

            SequenceSelectionItemModel seqSelectionData = new SequenceSelectionItemModel();
            seqSelectionData.SequenceNames = sequenceNames;
            seqSelectionData.SelectedSequenceIndex = 0;
            seqSelectionData.FinalSequenceIndex = Int32.MinValue;

            if (MainThreadContext == null)
                // send the event on *this* thread, i.e. the foreground (UI) thread that called us.
                PremiereSequenceSelectionSend(seqSelectionData);
            else
            {
                // send the event from a thread that was created by .NET and is unknown to us.
                // we must not call Messenger.Default.Send here since ConvertFCP72WELSATRO *may* have
                // had a dependency on the main thread already being in the alertable state (eg:
                // by displaying an OpenFileDialog).  If we send the message now, we would 
                // deadlock.  In effect the dialog would be displayed and then set back to the
                // main thread, and that request would wait forever.  :-(
                MainThreadContext.Post(new SendOrPostCallback(PremiereSequenceSelectionSend), seqSelectionData);

                // Wait for user to select sequence
                while (seqSelectionData.FinalSequenceIndex == Int32.MinValue)
                {
                    // The worker thread polls every 100 ms and leaves the loop only after the
                    // message recipient sets FinalSequenceIndex to a value other than
                    // Int32.MinValue.
                    Thread.Sleep(100);
                }
            }

            PLogUtil.PDatedLog("Selected sequence to sync: " + seqSelectionData.SequenceNames[seqSelectionData.SelectedSequenceIndex]);
            return seqSelectionData.FinalSequenceIndex;
        }
        

        #endregion ############################################################
    }
}
