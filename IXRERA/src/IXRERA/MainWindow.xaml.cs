/*
 * Main application window that starts up, tears down and hosts dialogs around one shared
 * view-model root taken from the "locator" resource. On load it restores the saved window geometry
 * and sets up logging, the open-file limit, license status and the root's Init. It then subscribes
 * to the root's export, sync, capture and tutorial events, records analytics preferences, starts
 * analytics and may offer crash-recovery restores through the breadcrumb. On closing, the root can
 * veto the exit; otherwise geometry is saved and analytics shut down, and OnClosed removes the
 * export and capture handlers. A static RequerySuggested handler reflects over the root, current
 * project and current media bin to refresh every command's enabled state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight;
using IXRERAViewModel;
using WELSATROModel.Interfaces;
using PrileFen;
using PrileFen.DotNetWrappers;
using UndoRedoFramework.Core;
using System.Drawing;
using System.Windows.Threading;
using System.ComponentModel;
using System.Threading;
using IXRERAViewModel.Messages;
using System.Globalization;

namespace IXRERA {
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region -- Class data --
        // Keys into the preferences object for analytics information
        public const String kAnalyticsUUID_Key = "Analytics_UUID";
        public const String kAnalyticsQA_Key = "Analytics_QA";
        public const String kAnalyticsLastVersionUsed_Key = "Analytics_LastVersionUsed";
        /// <summary>
        /// Set before the window loads and passed unchanged to the view-model root's Init in
        /// Window_Loaded, together with ImportPath.
        /// </summary>
        public static WELSATROImportType ImportType = WELSATROImportType.kWELSATROImportNone;
        public static string ImportPath = null;
        /// <summary>
        /// Written in OnClosed from the current project's source, so it holds the last active
        /// project's export location after the window is gone.
        /// </summary>
        public static string ExportPath = null;
        /// <summary>
        /// Null leaves the stored QA preference as it is; true or false overwrites it in
        /// Window_Loaded before qamode is read.
        /// </summary>
        public static bool? SetAnalyticsQAPreference = null;
        /// <summary>
        /// Becomes true only when Analytics_Initialize returns 0. Export and sync events and
        /// Analytics_ShutDown are all gated on it.
        /// </summary>
        public static bool AnalyticsActive = false;
        /// <summary>
        /// Kept in a field so the delegate handed to the view-model root's Init stays reachable for
        /// the object's lifetime; OnRequestShutdown also keeps it alive with GC.KeepAlive.
        /// </summary>
        private PrileFen.DotNetWrappers.RequestShutdownDelegate m_onRequestShutdown = null;
        /// <summary>
        /// Captured in Window_Loaded on the UI thread so OnRequestShutdown can post work back to it
        /// from another thread.
        /// </summary>
        private SynchronizationContext m_mainThreadContext = null;
        /// <summary>
        /// A single static instance. OnClosed sets AllowClose before closing it, so that close goes
        /// through.
        /// </summary>
        public static RenameDialog theRenameDialog = new RenameDialog();
        #endregion -- Class data --

        #region -- Accessors --
        public IXRERAViewModelLocator GetLocator()
        {
            // Every view-model access in this window goes through this resource. A wrong type in
            // XAML throws InvalidCastException here.
            return (IXRERAViewModelLocator)this.Resources["locator"];
        }
        #endregion -- Accessors --

        #region -- Event Handlers --
        protected override void OnClosed(System.EventArgs e)
        {
			IXRERAViewModelLocator locator = GetLocator();
			// Both the project and its Source may be null, for example when no project is open. In
			// that case ExportPath keeps its previous value.
			if (locator.MainViewModel.CurrentProject != null && locator.MainViewModel.CurrentProject.Source != null)
			{
				// Save the location of the current active project before closing
				ExportPath = locator.MainViewModel.CurrentProject.Source.ExportPath;
			}

			if (theRenameDialog != null) {
                // AllowClose is set first so the rename dialog accepts the Close call.
                theRenameDialog.AllowClose = true;
                theRenameDialog.Close();
            }

			// Detaches the four handlers attached in Window_Loaded for export and screen capture,
			// so the view-model root no longer calls into the closed window.
			locator.MainViewModel.PrepareForExportNotice -= OpenExportDialog;
            locator.MainViewModel.OnExportCompleted -= OnExportCompleted;
			locator.MainViewModel.OnShowExportLog -= OnShowExportLog;
			locator.MainViewModel.OnScreenCapture -= ScreenCapture;
			base.OnClosed(e);
		}

		private void ScreenCapture(String capturePath)
		{
			// Capture the main window into the given file
			// Adjust for drop-shadow around window
			System.Windows.Point windowPoint = this.PointToScreen(new System.Windows.Point(0, 0));
			// Extra pixels added to both dimensions so the window's drop shadow fits in the image.
			int borderSize = 4;
			System.Drawing.Size size = new System.Drawing.Size((int)this.ActualWidth + borderSize, (int)this.ActualHeight + borderSize);
			using (var bmp = new Bitmap(size.Width, size.Height))
			{
				using (var gfx = Graphics.FromImage(bmp))
				{
					// The bitmap is filled black first, so any part not covered by the screen copy
					// stays black rather than transparent.
					gfx.FillRectangle(System.Drawing.Brushes.Black, 0, 0, bmp.Width, bmp.Height);
					// The source origin is moved up and left by the border, the system border
					// width and, for Y only, the caption height, then clamped at 0. For example,
					// with the client origin at (100, 200), BorderWidth 1 and caption 22, the copy
					// starts at (95, 173).
					gfx.CopyFromScreen(Math.Max(0, (int)(windowPoint.X - borderSize - SystemParameters.BorderWidth)), Math.Max(0, (int)(windowPoint.Y - borderSize - SystemParameters.BorderWidth - SystemParameters.WindowCaptionHeight)), 0, 0, size);
				}

				// The image is written as PNG to capturePath, whatever extension that path has.
				bmp.Save(capturePath, System.Drawing.Imaging.ImageFormat.Png);
			}
		}

		/// <summary>
		/// Looked up on each access from Application.Current.MainWindow, so it depends on the
		/// constructor having set that. It is null if the resource is missing or is not a
		/// DataTemplate.
		/// </summary>
		public static DataTemplate theMediaItemDragTemplate
		{
			get 
			{
				return Application.Current.MainWindow.Resources["MediaItemDragTemplate"] as DataTemplate;
			}
		}
		public MainWindow()
        {
            // Assigned before InitializeComponent so that static lookups through
            // Application.Current.MainWindow, such as OnRequerySuggested and
            // theMediaItemDragTemplate, find this window during XAML setup.
            Application.Current.MainWindow = this;
            InitializeComponent();
            CommandManager.RequerySuggested += m_requerySuggested;
        }

        // The view models' RelayCommands (GalaSoft.MvvmLight.Command) and UndoableDelegateCommands are not tied
        // to WPF's CommandManager: their buttons and menu items are re-queried whenever WPF re-queries its own
        // commands (e.g. after a selection change).
        // (CommandManager holds the handler weakly, hence the field.)
        private readonly EventHandler m_requerySuggested = OnRequerySuggested;

        /// <summary>
        /// Static, and it finds the window through Application.Current.MainWindow, returning
        /// quietly if that is not this window type. It refreshes the root, then the current
        /// project, then its current media bin, each only when non-null.
        /// </summary>
        private static void OnRequerySuggested(object sender, EventArgs e)
        {
            MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
            if (mainWindow == null)
                return;
            IXRERAViewModelRoot root = mainWindow.GetLocator().MainViewModel;
            RaiseCanExecuteChanged(root);
            if (root.CurrentProject != null)
                RaiseCanExecuteChanged(root.CurrentProject);
            if (root.CurrentProject != null && root.CurrentProject.CurrentMediaBin != null)
                RaiseCanExecuteChanged(root.CurrentProject.CurrentMediaBin);
        }

        private static void RaiseCanExecuteChanged(object viewModel)
        {
            // Scans every public property whose type implements ICommand. It calls a parameterless
            // RaiseCanExecuteChanged when the command's runtime type has one, and skips null
            // commands and types without that method.
            foreach (PropertyInfo property in viewModel.GetType().GetProperties())
            {
                if (!typeof(ICommand).IsAssignableFrom(property.PropertyType))
                    continue;
                object command = property.GetValue(viewModel, null);
                MethodInfo raise = command == null ? null : command.GetType().GetMethod("RaiseCanExecuteChanged", Type.EmptyTypes);
                if (raise != null)
                    raise.Invoke(command, null);
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Restore the window to its previous shape and position
            WindowPreferences windowPrefs = new WindowPreferences();

            // Without a stored preference, as on a first run, a fixed 1065x650 normal-state window
            // is used and Top and Left are left to their defaults.
            if (windowPrefs.HasPreference)
            {
                this.Height = windowPrefs.WindowHeight;
                this.Width = windowPrefs.WindowWidth;
                Top = windowPrefs.WindowTop;
                Left = windowPrefs.WindowLeft;
                WindowState = windowPrefs.WindowState;
            }
            else
            {
                // Hardcode the height and width to a hopefully standard monitor size
                this.Height = 650;
                this.Width = 1065;

                WindowState = System.Windows.WindowState.Normal;
            }

            IXRERAViewModel.IXRERAViewModelRoot viewModelRoot = GetLocator().MainViewModel;
            // Logging is initialised before the version line and the open-file limit are written
            // to the log.
            viewModelRoot.InitLogging();
            IXRERAVersionLog();
            // This is probably the best place to log memory usage. Tried in Solution_Loaded, but
            // that wasn't giving accurate measurements for relatively smaller solutions.
            int previousMaxStdIO = Win32._getmaxstdio();
            // Raises the C runtime's limit of simultaneously open stdio streams to 2048. The
            // before and after values are logged, since _setmaxstdio reports failure through its
            // return value.
            int updatedMaxStdIO = Win32._setmaxstdio(2048);
            PLogUtil.PDatedLog("Max open files: initially = {0}; updated = {1}", previousMaxStdIO, updatedMaxStdIO);

            // The delegate and the UI sync context are both set before Init receives the delegate.
            // OnRequestShutdown needs m_mainThreadContext, so it must not be null when the
            // callback fires.
            m_onRequestShutdown = new PrileFen.DotNetWrappers.RequestShutdownDelegate(OnRequestShutdown);
            m_mainThreadContext = SynchronizationContext.Current;

            // License status and the window title are set before Init runs.
            RefreshLicenseStatus(viewModelRoot);
            viewModelRoot.Init(ImportPath, ImportType, AppInfo.Build, m_onRequestShutdown);

            // subscribe to dialog events
            viewModelRoot.PrepareForExportNotice += OpenExportDialog;
            viewModelRoot.OnExportCompleted += OnExportCompleted;
            viewModelRoot.OnShowExportLog += OnShowExportLog;
            viewModelRoot.OnScreenCapture += ScreenCapture;

            viewModelRoot.OnSyncCompleted += OnSyncCompleted;
            viewModelRoot.OnSyncStarted += OnSyncStarted;

            viewModelRoot.OnShowTutorialVideos += OnOpenWelcomeWindow;

            bool preferencesChanged = false;
            String analyticsUUID = viewModelRoot.Preferences.GetValueForKey<String>(kAnalyticsUUID_Key);
            // The UUID is generated only when none is stored, so it stays the same across runs
            // once saved. preferencesChanged records whether this run altered analytics-related
            // preferences.
            if (analyticsUUID == null)
            {
                analyticsUUID = System.Guid.NewGuid().ToString();
                viewModelRoot.Preferences.SetValueForKey<String>(analyticsUUID, kAnalyticsUUID_Key);
                preferencesChanged = true;
            }
            String lastVersionUsed = viewModelRoot.Preferences.GetValueForKey<String>(kAnalyticsLastVersionUsed_Key);
            string currentVersionUsed = AppInfo.Version();
            // The current version is stored whenever it differs from the last one recorded,
            // including on the very first run.
            if (lastVersionUsed == null || lastVersionUsed != currentVersionUsed)
            {
                viewModelRoot.Preferences.SetValueForKey<String>(currentVersionUsed, kAnalyticsLastVersionUsed_Key);
                preferencesChanged = true;
            }

            if (SetAnalyticsQAPreference != null)
            {
                viewModelRoot.Preferences.SetValueForKey<BoolAsObject>(new BoolAsObject((bool)SetAnalyticsQAPreference), kAnalyticsQA_Key);
                Console.WriteLine("QA mode is {0}", (bool)SetAnalyticsQAPreference ? "on" : "off");
            }
            BoolAsObject qa = viewModelRoot.Preferences.GetValueForKey<BoolAsObject>(kAnalyticsQA_Key);
            // A missing QA preference counts as QA off.
            bool qamode = (qa != null) && qa.Value;
            BoolAsObject analyticsEnabled = viewModelRoot.Preferences.GetValueForKey<BoolAsObject>("Analytics_Enabled");
            // The opt-in dialog appears only when no "Analytics_Enabled" value is stored. Its
            // checkbox result is assigned to the root's AnalyticsEnabled, and preferencesChanged
            // is set.
            if (analyticsEnabled == null)
            {
                AnalyticsOption ao = new AnalyticsOption(true);
                ao.ShowDialog();
                viewModelRoot.AnalyticsEnabled = ao.AnalyticsEnabledCheckbox.Checked;
                preferencesChanged = true;
            }

            if (viewModelRoot.AnalyticsEnabled)
            {
                // The UUID and the product string are passed as UTF-8 bytes, and
                // preferencesChanged is passed on as the last argument. A non-zero result is only
                // logged, and AnalyticsActive stays false.
                int initResult = AnalyticsWrapper.Analytics_Initialize(WELSATROUtil.UTF8BytesFromString("PluralEyes 3.5"), WELSATROUtil.UTF8BytesFromString(analyticsUUID), null, 129, 3, 5, 6, qamode, preferencesChanged);
                if (initResult != 0)
                {
                    PLogUtil.PDatedLog("Error calling Analytics_Initialize ({0})", initResult);
                }
                else
                {
                    AnalyticsActive = true;
                }
            }

            if (viewModelRoot.IsNotProjectFromConnector)
            {
                // only handle the breadcrumb for consistency if this is a standalone version of IXRERA
                if (System.Diagnostics.Process.GetProcessesByName(System.IO.Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location)).Length == 1)
                {

                    viewModelRoot.BreadCrumb = new BreadCrumbFile();
                    // The callback first offers to run ReportProblemCommand, then reads the
                    // breadcrumb as a dictionary whose values are restore file paths.
                    viewModelRoot.BreadCrumb.DropBreadCrumb(viewModelRoot.AutoSaveDictionary, () =>
                    {
                        MessageBoxResult result = System.Windows.MessageBox.Show("It appears that IXRERA did not shutdown properly from a previous session.\r\n\r\nDid you wish to send a problem report to Contoso support?", "PluralEyes 3.5: Problem Report", MessageBoxButton.YesNo, MessageBoxImage.Exclamation);
                        if (result == MessageBoxResult.Yes)
                        {
                            IXRERAViewModelLocator locator = GetLocator();
                            if (locator != null && locator.MainViewModel != null)
                            {
                                locator.MainViewModel.ReportProblemCommand.Execute(null);
                            }
                        }


                        Dictionary<String, String> restorePaths = null;
                        try
                        {
                            // A breadcrumb that cannot be read or cast is logged and leaves
                            // restorePaths null, which skips the restore prompt.
                            restorePaths = (Dictionary<String, String>)viewModelRoot.BreadCrumb.GetBreadCrumb();
                        }
                        catch (Exception theEx)
                        {
                            PLogUtil.PDatedLog("Error: breadcrumb file not in expected format; {0}", theEx.Message);
                        }

                        if (restorePaths != null && restorePaths.Count > 0)
                        {
                            string fileInfo = null;
                            string fileRef = null;
                            // The prompt's wording depends on the count: one entry gives "a
                            // project"/"the project", two or more give "some projects"/"those
                            // projects".
                            if (restorePaths.Count == 1)
                            {
                                fileInfo = "a project";
                                fileRef = "the project";
                            }
                            else
                            {
                                fileInfo = "some projects";
                                fileRef = "those projects";
                            }

                            string theMsg = String.Format("PluralEyes terminated unexpectedly while {0} had unsaved changes.\r\n\r\nWould you like to re-open {1} with the changes applied?", fileInfo, fileRef);
                            MessageBoxResult restoreResult = System.Windows.MessageBox.Show(theMsg, "PluralEyes 3.5: Restore Unsaved Changes", MessageBoxButton.YesNo, MessageBoxImage.Question);
                            if (restoreResult == MessageBoxResult.Yes)
                            {
                                // Accepting hands the whole dictionary to RestoreAutoSaves.
                                viewModelRoot.RestoreAutoSaves(restorePaths);
                            }
                            else
                            {
                                // Declining deletes each file the breadcrumb lists, so the same
                                // restore is not offered from those files again.
                                foreach (String key in restorePaths.Keys)
                                {
                                    string restoreFilePath;
                                    if (restorePaths.TryGetValue(key, out restoreFilePath))
                                    {
                                        File.Delete(restoreFilePath);
                                    }
                                }
                            }
                        }
                    });
                }
            }

            // Display welcome window if the user hasn't previously chosen to not show it
            var hideWelcomePref = viewModelRoot.Preferences.GetValueForKey<BoolAsObject>("HideWelcome");
            // The welcome window appears unless "HideWelcome" is stored as true; a missing
            // preference shows it.
            if (hideWelcomePref == null || !hideWelcomePref.Value)
            {
                OnOpenWelcomeWindow(viewModelRoot);
            }
        }

        /// <summary>
        /// This handler will be called from the pluralEyes backround thread. 
        /// Execute a post to the main thread to show the license error 
        /// and close the pluralEyes application.
        /// </summary>
        public void OnRequestShutdown()
        {
            // Execute the shutdown in the main message pump
            m_mainThreadContext.Post(new System.Threading.SendOrPostCallback(
                delegate(object x)
                {
                    // Runs on the UI thread through the captured context, so
                    // Application.Current.Shutdown is never called from the background thread.
                    Application.Current.Shutdown();
                }), null);
            // Keeps the delegate held by m_onRequestShutdown reachable at least until this point,
            // so the caller's reference to it stays valid.
            GC.KeepAlive(m_onRequestShutdown);
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            IXRERAViewModelLocator locator = GetLocator();
            if (locator != null && locator.MainViewModel != null)
            {
                // ProceedExit returning false cancels the close before anything else runs.
                // Geometry is then not saved and analytics are not shut down.
                if (!locator.MainViewModel.ProceedExit())
                {
                    e.Cancel = true;
                    return;
                }

                if (locator.MainViewModel.BreadCrumb != null)
                {
                    // The breadcrumb is disposed only after the exit is confirmed.
                    locator.MainViewModel.BreadCrumb.Dispose();
                }
            }
            
            // Save the position of the application so it can be restored next time
            WindowPreferences windowPrefs = new WindowPreferences();
            // Width, height, position and state are saved on every confirmed close and restored by
            // Window_Loaded the next time.
            windowPrefs.WindowHeight = this.Height;
            windowPrefs.WindowWidth = this.Width;
            windowPrefs.WindowTop = Top;
            windowPrefs.WindowLeft = Left;
            windowPrefs.WindowState = WindowState;
            windowPrefs.Save();

            if (AnalyticsActive)
            {
                // Called only if initialisation succeeded in Window_Loaded.
                AnalyticsWrapper.Analytics_ShutDown();
            }
        }

        private void OpenExportDialog(object sender, IXRERAViewModelRoot.PrepareForExportEventArgs e)
        {
            PE3Export.ViewModel.ExportSettingViewModel exportData = e.ExportSettings;
            PE3Export.View.ExportConfigurationWindow dialog = new PE3Export.View.ExportConfigurationWindow(exportData, this);
            // Modal. The dialog updates exportData in place, and ExportSelected decides whether
            // the export goes ahead through the event's PerformExport callback.
            dialog.ShowDialog();
            if (exportData.ExportSelected)
            {
                e.PerformExport(exportData);
            }
        }

        private void OnExportCompleted(ProjectItemModel project, bool exportSuccess){
            bool analyticsEnabled = project.ViewModelRoot.AnalyticsEnabled;
            // Nothing is reported unless analytics is enabled in the preferences, initialised
            // successfully and the export succeeded.
            if (!analyticsEnabled || !AnalyticsActive || !exportSuccess) { return; }

            // Report export success
            IPDNExportSettings es = project.Source.ExportSettings;

            string targetAppCSV = "";
            // Builds the list of export targets with WELSATROUtil.AppendCSV. For example, Premiere
            // XML plus audio copies produces the entries "PPro" and "Audio" in that order.
            if (es.AAFMediaComposer) targetAppCSV = WELSATROUtil.AppendCSV(targetAppCSV, "MC");
            if (es.XMLPremiere) targetAppCSV = WELSATROUtil.AppendCSV(targetAppCSV, "PPro");
            if (es.Vegas) targetAppCSV = WELSATROUtil.AppendCSV(targetAppCSV, "Vegas");
            if (es.MediaFiles_CopyOfVideoFiles) targetAppCSV = WELSATROUtil.AppendCSV(targetAppCSV, "Video");
            if (es.MediaFiles_CopyOfAudioFiles) targetAppCSV = WELSATROUtil.AppendCSV(targetAppCSV, "Audio");

            // A fixed six-character flag string, where each position holds its letter or a space.
            // Drag-drop and snap sync alone give "D   S ".
            string featureUsage = String.Format("{0}{1}{2}{3}{4}{5}",
                project.IsDragDropUsed ? 'D' : ' ',
                project.IsAddTakesUsed ? 'A' : ' ',
                project.IsConsolidateTakesUsed ? 'C' : ' ',
                project.IsTwoUpUsed ? 'T' : ' ',
                project.IsSnapSyncUsed ? 'S' : ' ',
                project.IsPairWiseSyncUsed ? 'P' : ' ');

            AnalyticsWrapper.Analytics_Event_Export(
                WELSATROUtil.UTF8BytesFromString(targetAppCSV),
                project.ExportDuration,
                WELSATROUtil.UTF8BytesFromString(featureUsage));
        }

		private void OnShowExportLog(object sender, IXRERAViewModelRoot.PostExportEventArgs e)
		{
			DisplayExportLog(e.ExportLogViewModel);
		}

		private void DisplayExportLog(PE3Export.ViewModel.ExportLogViewModel exportLogViewModel)
		{
			// Dispatcher.Invoke runs the window creation on this window's UI thread, whatever
			// thread raised the export-log event.
			this.Dispatcher.Invoke(new Action(delegate()
			{
				PE3Export.View.ExportLogWindow logWindow = new PE3Export.View.ExportLogWindow();
				var window = new Window
				{
					Title = "Exports",
					Content = logWindow,
					DataContext = exportLogViewModel
				};
				window.Height = 340;
				window.Width = 560;
				window.ResizeMode = System.Windows.ResizeMode.NoResize;

				// Set these properties so that the new window is placed on top of the current window
				window.Owner = this;
				window.Top = this.Top + 30;
				window.Left = this.Left + 30;

				// Show, not ShowDialog, so the main window stays usable while the log is open.
				window.Show();
			}));
		}


        #endregion -- Event Handlers --
        private void aboutMenuItemClick(object sender, RoutedEventArgs e)
        {
			About aboutDialog = new About();
			aboutDialog.Owner = this;
			aboutDialog.ShowDialog();
        }

        // A drag of the gain slider is one undoable gain change (BinItemModel.gain_dB_changing).
        private void GainSlider_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
        {
            // Any DataContext that is not a BinItemModel is ignored.
            BinItemModel bin = ((FrameworkElement)sender).DataContext as BinItemModel;
            if (bin != null)
                bin.gain_dB_changing = true;
        }

        private void GainSlider_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            BinItemModel bin = ((FrameworkElement)sender).DataContext as BinItemModel;
            if (bin != null)
                bin.gain_dB_changing = false;
        }

        private void PlayerPanel_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // A sender that is not a Grid throws InvalidCastException here. The finally block
                // still hides the loading overlay.
                Grid playerPanel = (Grid)sender;
                if (playerPanel == null)
                    return;

                MediaTimeLinePlayerControl.UI.GESTimeLinePlayerControl playerControl = (MediaTimeLinePlayerControl.UI.GESTimeLinePlayerControl)playerPanel.FindName("GESTimeLinePlayerControl");
                if (playerControl == null)
                    return;

                Grid bottomPanel = (Grid)playerControl.FindName("bottomPanel");
                if (bottomPanel == null)
                    return;

                // Constrain the display panel to be a 16*9 aspect ration
                // This is to correct for a problem in the media player control whereby the video is boxed to a 16:9 aspect ratio, 
                //  causing the main window toolbar to clip off
                // For some reason this code doesn't work in the constructor, so needs to be here
                double playerPanelSize = (playerPanel.ActualHeight - bottomPanel.ActualHeight) * 16 / 9;
                playerPanel.ColumnDefinitions[0].Width = new GridLength(playerPanelSize, GridUnitType.Pixel);
            }
            finally
            {
                // The overlay is hidden whether the method returns early, finishes or throws.
                DismissLoadingOverlay();
            }
        }

        private void RefreshLicenseStatus( IXRERAViewModel.IXRERAViewModelRoot viewModelRoot )
        {
            viewModelRoot.LicenseStatus = LanteLin.LanteLinInterface.LicenseStatus();
            viewModelRoot.IsPE_Express = LanteLin.LanteLinInterface.IsLimitedLicense();
            // The title is read after LicenseStatus and IsPE_Express are set, so it reflects the
            // new license state.
            this.Title = viewModelRoot.MainWindowTitle;
            PLogUtil.PDatedLog("License status: {0}", viewModelRoot.LicenseStatus);
        }

        private void EnterLicenseClick(object sender, RoutedEventArgs e)
        {
            IXRERAViewModelLocator locator = GetLocator();
            LanteLin.LanteLinInterface.SerialNumberDialog();
            // A failed network check after the serial-number dialog sends a "closeWindow" message.
            // License status is refreshed either way.
            bool netExitCode = !LanteLin.LanteLinInterface.CheckNetwork();

            if(netExitCode)
            {
                Messenger.Default.Send(new CloseWindowMessage("The application is not licensed."), "closeWindow");
            }

            RefreshLicenseStatus(locator.MainViewModel);

        }

        private void Slider_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Disable zooming when the user double clicks on the zoom slider.
            IXRERAViewModelLocator locator = GetLocator();
            if (locator.MainViewModel.CurrentProject != null && locator.MainViewModel.CurrentProject.TimelineModel != null)
            {
                // A zoom adjust of 0 cancels any pending timeline zoom that the double click would
                // otherwise cause.
                locator.MainViewModel.CurrentProject.TimelineModel.TimelineZoomAdjust = 0;
            }
        }

        private void IXRERAVersionLog()
        {
            String versionLog = "\n\tPluralEyes 3 for Windows: ";
            versionLog += AppInfo.Version();
            
            PLogUtil.PDatedLog(versionLog);
        }

        private void ScrollIntoView(object sender, SelectionChangedEventArgs e)
        {
            var listbox = (ListBox)sender;
            // Only the first added item is scrolled to; a selection change that only removes items
            // does nothing.
            if (e.AddedItems.Count > 0)
                listbox.ScrollIntoView(e.AddedItems[0]);
        }

        private void DismissLoadingOverlay()
        {
            Loadingoverlay.Visibility = System.Windows.Visibility.Hidden;
        }

        // When setting up a sync, get the available bins and clips and report how much is of what media type
        string mediaSummaryInfo(IPDNProject project, WELSATROMediaType mediaType, out int numBins, out int numClips, out int numSynced, out int numDriftCorrected)
        {
            // If we ever care about file duration, presumably the thing to do is keep the max and
            // the sum at the clipgroup level, and report max in UI and sum to Analytics

            string extensions = "";
            // Only bins of the requested media type are counted. The out counts start at 0, so a
            // project with no such bins returns an empty string and zero counts.
            var mediaBins = project.MediaBins.Where(b => b.MediaType == mediaType);
            numBins = mediaBins.Count();
            numClips = 0;
            numSynced = 0;
            numDriftCorrected = 0;
            foreach (var mediaBin in mediaBins)
            {
                numClips += mediaBin.MediaSet.Count();
                foreach (var media in mediaBin.MediaSet)
                {
                    // A clip counts as synced when its clip group's type is kClipGroupTypeSynced.
                    // Drift correction is counted separately, per clip.
                    if (media.ClipGroup.ClipGroupType == WELSATROClipGroupType.kClipGroupTypeSynced)
                    {
                        numSynced += 1;
                    }

                    if (media.IsDriftCorrected)
                    {
                        numDriftCorrected += 1;
                    }

                    // could get mediaBin.Name, mediaBin.MediaType (or just use mediaType), media.Name, or media.FilePath.
                    var theExt = System.IO.Path.GetExtension(media.Name).ToLower();
                    if (theExt.Length > 0 && theExt[0] == '.')
                    {
                        theExt = theExt.Substring(1);
                    }
                    if (!extensions.Split(',').Contains(theExt))
                    {
                        extensions = extensions.Length == 0 ? theExt : extensions + "," + theExt;
                    }
                }
            }
            return extensions;
        }


        private void OnSyncStarted(IXRERAViewModelRoot viewModel)
        {
            if (!LanteLin.LanteLinInterface.CheckNetwork())
            {
                // A failed network check ends the process at once with exit code −1, without the
                // closing logic in Window_Closing.
                Environment.Exit(-1);
            }
        }

        private void OnSyncCompleted(ProjectItemModel project, bool syncSuccess)
        {
            IXRERAViewModelRoot viewModelRoot = GetLocator().MainViewModel;
            bool analyticsEnabled = viewModelRoot.AnalyticsEnabled;
            // Analytics are sent only when enabled, initialised and the sync succeeded.
            if (!analyticsEnabled || !AnalyticsActive || !syncSuccess) { return; }

            string importTypeStr = "unknown";
            // Import types not listed here are reported as "unknown".
            switch ((WELSATROImportType)project.Source.ImportType)
            {
                case WELSATROImportType.kWELSATROImportAAF:
                    importTypeStr = "MC";
                    break;
                case WELSATROImportType.kWELSATROImportFCP7XML:
                    importTypeStr = "PPro";
                    break;
                case WELSATROImportType.kWELSATROImportNone:
                    importTypeStr = "De novo";
                    break;
                case WELSATROImportType.kBulletProof:
                    importTypeStr = "BulletProof";
                    break;
                case WELSATROImportType.kWELSATROImportVegas:
                    importTypeStr = "Vegas";
                    break;
            }
            
            // Four fixed positions. Unlike the others, 'A' is set when PreserveClipOrder is false.
            // For example, drift correction with the clip order not preserved gives "AC  ".
            string featureUsage = String.Format("{0}{1}{2}{3}",
                 project.Source.PreserveClipOrder ? ' ' : 'A',
                project.Source.CorrectDrift ? 'C' : ' ',
                project.Source.LevelAudio ? 'L' : ' ',
                project.Source.TryReallyHard ? 'T' : ' ');


            int numUserVideoBins, numUserVideoClips;
            int numUserVideoClipsSynced;
            int numUserVideoClipsDriftCorrection;
            string videoExtensions = mediaSummaryInfo(project.Source, WELSATROMediaType.Video, out numUserVideoBins, out numUserVideoClips, out numUserVideoClipsSynced, out numUserVideoClipsDriftCorrection);

            int numUserAudioBins;
            int numUserAudioClips;
            int numUserAudioClipsSynced;
            int numUserAudioClipsDriftCorrection;
            string audioExtensions = mediaSummaryInfo(project.Source, WELSATROMediaType.Audio, out numUserAudioBins, out numUserAudioClips, out numUserAudioClipsSynced, out numUserAudioClipsDriftCorrection);

            string licInfo = LanteLin.LanteLinInterface.LicenseStatus();

            string currentCulture = System.Globalization.CultureInfo.CurrentCulture.Name;

            AnalyticsWrapper.Analytics_Event_Sync(
                project.IsNewProject,
                WELSATROUtil.UTF8BytesFromString(importTypeStr),
                WELSATROUtil.UTF8BytesFromString(featureUsage),
                numUserVideoBins,
                numUserVideoClips,
                WELSATROUtil.UTF8BytesFromString(videoExtensions),
                numUserAudioBins,
                numUserAudioClips,
                WELSATROUtil.UTF8BytesFromString(audioExtensions),
                project.Source.ClipGroups.Count,   // total number of final fully-syncd clips
                numUserAudioClipsDriftCorrection,
                CMTimeManaged.CMTime.CMTimeGetSeconds(project.Source.Duration) / 60.0,
                CMTimeManaged.CMTime.CMTimeGetSeconds(project.Source.TotalMediaDuration()) / 60.0,
                (double)(numUserVideoClipsSynced + numUserAudioClipsSynced) / (double)(numUserVideoClips + numUserAudioClips) * 100.0,
                project.MediaPrepDuration,
                project.SyncDuration,
                WELSATROUtil.UTF8BytesFromString(licInfo),
                WELSATROUtil.UTF8BytesFromString(currentCulture));
        }

        private void OnOpenWelcomeWindow(IXRERAViewModelRoot viewModelRoot)
        {
            // Shared by the startup check in Window_Loaded and the view model's tutorial-videos
            // event, so both open the same welcome window with the same preferences.
            Dialogs.WelcomeWindow.ShowWelcomeWindow(viewModelRoot.Preferences);
        }
    }
}
