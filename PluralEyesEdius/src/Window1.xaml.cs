/*
 * Runs a one-window sync front end. On first activation it starts an update check in the
 * background and checks the license, then loads an XML file named on the command line or one the
 * user browses for. Loading reads the file into an MGXmeml, takes its first project, and flattens
 * that project's sequences into a combo box and an index-aligned list. Sync starts the
 * asynchronous sync of the chosen sequence with a progress delegate. Its progress reports are
 * passed to the UI thread, where they update the label, the progress bar and the buttons. On
 * completion the sequence is renamed, the document is saved beside the input, and the window
 * closes, which ends the process with an exit code that depends on the save.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;
using System.Diagnostics;
using System.Threading;
using System.Runtime.InteropServices;
using System.Reflection;
using System.IO;
using System.Management;

using System.Collections.Generic;
using System.Net; 
 
using PluralEyesEdius;

namespace PluralEyesEdius
{
    /// <summary>
    /// Interaction logic for Window1.xaml
    /// </summary>
    public partial class Window1 : Window 
    {
        /// CLASS MEMBER VARIABLEs

        private MGDFCPOM.MGXmeml m_Xmeml;
        /// <summary>
        /// First project of the loaded document; it is replaced on every load and null when the
        /// file holds no project.
        /// </summary>
        private MGDFCPOM.MGProject m_Project;
        /// <summary>
        /// The delegate handed to SyncAsynchronous is kept in a field so it stays reachable for the
        /// window's lifetime, because the sync keeps calling it after btnSync_Click has returned.
        /// </summary>
        private MGDFCPOM.MGprogressCallback m_progressCallback;
        /// <summary>
        /// Set only by a successful Save and cleared when a new sync starts; Window_Closed turns it
        /// into the process exit code.
        /// </summary>
        private bool hasBeenSynced = false;


        /// <summary>
        /// True from the Sync click until an error, failure or completion status arrives;
        /// ButtonsState uses it to choose between Cancel and Browse/Sync.
        /// </summary>
        private bool m_bSyncInProgress = false;
        /// <summary>
        /// True only after a complete status; the next Sync click reloads the file first so the
        /// sync runs on an unmodified document.
        /// </summary>
        private bool m_bSynced = false;
        /// <summary>
        /// Starts false, is set true at the start of LicenseKeyCheck and cleared only when
        /// CheckLicense returns true; while true, ButtonsState disables every action button.
        /// </summary>
        private bool m_bDemoExpire = false;

        /// <summary>
        /// Path of the loaded input; Save derives the default output path from it and re-sync
        /// reloads it.
        /// </summary>
        private string m_sFileInput;
        /// <summary>
        /// Set by Cancel and cleared by Sync; while set, stage reports no longer overwrite the
        /// "Cancelling..." label.
        /// </summary>
        private bool m_bCanceled;
        /// <summary>
        /// Makes the startup checks in OnActivated run on the first activation only, although the
        /// window can be activated many times.
        /// </summary>
        private bool m_bLicenseChecked = false;
        /// <summary>
        /// Guards the queued command-line load so it happens at most once.
        /// </summary>
        private bool m_bFcpXmlFileFromCommandLingArgsLoaded = false;

        // progress status bits reported by the sync callback
        private const int MSK_PROGRESS_TYPE = 0x0FFF0000;
        /// <summary>
        /// The error-code mask and the stage mask are the same low 20 bits; which one applies
        /// depends on the type bits. Example: status 0x00100031 has type 0x00100000 (error) and
        /// code 0x31 = 49, which is the cancel code.
        /// </summary>
        private const int MSK_PROGRESS_ERRCODE = 0x000FFFFF;
        private const int MSK_PROGRESS_STAGE = 0x000FFFFF;
        /// <summary>
        /// The type values are compared whole after masking, not tested as single bits, so
        /// FLAG_FAILED (0x003…) is its own case even though its bits are the error and complete
        /// bits together.
        /// </summary>
        private const int FLAG_ERROR = 0x00100000;
        private const int FLAG_COMPLETE = 0x00200000;
        private const int FLAG_FAILED = 0x00300000;
        private const int FLAG_STAGE = 0x00400000;
        private const int FLAG_PROCESSING_AUDIO = 0x00500000;
        /// <summary>
        /// Error code that means the sync stopped because of a cancel request; the label then shows
        /// "Cancelled" rather than "Error".
        /// </summary>
        private const int HYDERR_CANCEL = 49;
        private const int STAGE_ANALYZE = 1;
        private const int STAGE_LEVEL_AUDIO = 2;
        private const int STAGE_PROCESSING = 3;

        /// <summary>
        /// This override and the ones below follow one pattern: trace the call, forward it to the
        /// base Window, and log any exception before rethrowing it.
        /// </summary>
        override protected void OnClosed(EventArgs e) 
        { 
            // The trace name is built from the runtime type and the current method, for example
            // "Window1.OnClosed".
            string sFcnName = this.GetType().Name + "." + MethodBase.GetCurrentMethod().Name;
            DebugLogger.Trace(sFcnName);

            try
            {
                base.OnClosed(e); 
            }
            catch (Exception exc)
            {
                DebugLogger.TraceException(sFcnName, exc);
                throw exc;
            }
        }


        override protected void OnClosing(System.ComponentModel.CancelEventArgs e) 
        { 
            string sFcnName = this.GetType().Name + "." + MethodBase.GetCurrentMethod().Name;
            DebugLogger.Trace(sFcnName);

            try
            {
                base.OnClosing(e); 
            }
            catch (Exception exc)
            {
                DebugLogger.TraceException(sFcnName, exc);
                throw exc;
            }
        }


        override protected void OnContentChanged(object oldContent, object newContent) 
        { 
            string sFcnName = this.GetType().Name + "." + MethodBase.GetCurrentMethod().Name;
            DebugLogger.Trace(sFcnName);

            try
            {
                base.OnContentChanged(oldContent, newContent); 
            }
            catch (Exception exc)
            {
                DebugLogger.TraceException(sFcnName, exc);
                throw exc;
            }
        }

        override protected void OnContentRendered(EventArgs e) 
        { 
            string sFcnName = this.GetType().Name + "." + MethodBase.GetCurrentMethod().Name;
            DebugLogger.Trace(sFcnName);

            try
            {
                base.OnContentRendered(e); 
            }
            catch (Exception exc)
            {
                DebugLogger.TraceException(sFcnName, exc);
                throw exc;
            }
        }

        override protected System.Windows.Automation.Peers.AutomationPeer OnCreateAutomationPeer() 
        { 
            string sFcnName = this.GetType().Name + "." + MethodBase.GetCurrentMethod().Name;
            DebugLogger.Trace(sFcnName);

            try
            {
                return base.OnCreateAutomationPeer(); 
            }
            catch (Exception exc)
            {
                DebugLogger.TraceException(sFcnName, exc);
                throw exc;
            }
        }

        override protected void OnDeactivated(EventArgs e) 
        { 
            string sFcnName = this.GetType().Name + "." + MethodBase.GetCurrentMethod().Name;
            DebugLogger.Trace(sFcnName);

            try
            {
                base.OnDeactivated(e); 
            }
            catch (Exception exc)
            {
                DebugLogger.TraceException(sFcnName, exc);
                throw exc;
            }
        }

        override protected void OnLocationChanged(EventArgs e) 
        { 
            string sFcnName = this.GetType().Name + "." + MethodBase.GetCurrentMethod().Name;
            DebugLogger.Trace(sFcnName);

            try
            {
                base.OnLocationChanged(e); 
            }
            catch (Exception exc)
            {
                DebugLogger.TraceException(sFcnName, exc);
                throw exc;
            }
        }

        override protected void OnSourceInitialized(EventArgs e) 
        { 
            string sFcnName = this.GetType().Name + "." + MethodBase.GetCurrentMethod().Name;
            DebugLogger.Trace(sFcnName);

            try
            {
                base.OnSourceInitialized(e); 
            }
            catch (Exception exc)
            {
                DebugLogger.TraceException(sFcnName, exc);
                throw exc;
            }
        }

        override protected void OnStateChanged(EventArgs e) 
        { 
            string sFcnName = this.GetType().Name + "." + MethodBase.GetCurrentMethod().Name;
            DebugLogger.Trace(sFcnName);

            try
            {
                base.OnStateChanged(e); 
            }
            catch (Exception exc)
            {
                DebugLogger.TraceException(sFcnName, exc);
                throw exc;
            }
        }




        /// <summary>
        /// Appends a non-empty message to the error box after a blank line and scrolls to it; null
        /// or empty messages are dropped.
        /// </summary>
        private void DisplayMessage(string sMsg)
        {
            if (sMsg != null && sMsg.Length != 0)
            {
                textBoxError.Text += "\n\n" + sMsg;
                textBoxError.ScrollToEnd();
            }
        }

        /// <summary>
        /// Every entry gets the same prefix and goes through the static logger on MGXmeml, so
        /// logging works before any file is loaded.
        /// </summary>
        private void LogMessage(string sMsg)
        {
            string toLog = "PEPPWin " + sMsg;
            MGDFCPOM.MGXmeml.LogMessage(toLog);
        }

        /// <summary>
        /// Recomputes the enabled state of the buttons from the flags and the loaded sequences;
        /// every change of state is followed by a call to this.
        /// </summary>
        private void ButtonsState()
        {
            // An expired or failed license disables every action, including Browse, so nothing can
            // be loaded or synced.
            if (m_bDemoExpire)
            {
                btnBrowseFile.IsEnabled = false;
                btnCancel.IsEnabled = false;
                btnBrowseFile.IsEnabled = false;
                btnSync.IsEnabled = false;

            }else
            {
                // Cancel and Browse are always opposite while a license is valid, so the user
                // cannot load a new file in the middle of a sync.
                btnCancel.IsEnabled = m_bSyncInProgress;
                btnBrowseFile.IsEnabled = !m_bSyncInProgress;
                // Sync needs a loaded file with a sequence and no run in progress.
                btnSync.IsEnabled = !m_bSyncInProgress && !(null == m_Xmeml) && m_lSequences.Count > 0;
            }
        }



        /// <summary>
        /// Progress delegate called by the sync. It converts the native message and the fraction
        /// into managed values and queues ProgressUpdate on the window's dispatcher, because only
        /// ProgressUpdate touches controls.
        /// </summary>
        private int ShowProgressAsync(float p, int q, IntPtr szMsg)
        {
                //char *  ->  string
                string sMessage = null;
                // A null pointer means there is no message, and sMessage stays null, which
                // DisplayMessage then ignores.
                if (IntPtr.Zero != szMsg)
                {
                    // The message is NUL-terminated UTF-8: its bytes up to the NUL are copied and
                    // decoded as UTF-8.
                    int nLength = 0;
                    while (System.Runtime.InteropServices.Marshal.ReadByte(szMsg, nLength) != 0) nLength++;
                    // convert char * to byte[]
                    if (nLength != 0)
                    {
                        // A zero-length string is also left as null rather than an empty string.
                        byte[] bTemp = new byte[nLength];
                        System.Runtime.InteropServices.Marshal.Copy(szMsg, bTemp, 0, nLength);
                        // bytes to utf-8
                        sMessage = System.Text.Encoding.UTF8.GetString(bTemp);
                    }
                }
                //float->integer
                int nProgressValue = -1; // negative value indicates progress scale is invalid
                // Negative fractions keep -1 so that ProgressUpdate leaves the bar as it is.
                if (0.0f <= p)
                {
                    // The fraction is rounded to a percentage and clamped. Example: 0.456 gives
                    // floor(45.6 + 0.5) = 46, and 1.2 gives 120, which is clamped to 100.
                    nProgressValue = (int)Math.Floor((double)p * 100.0d + 0.5);
                    if (nProgressValue > 100) nProgressValue = 100;
                    if (nProgressValue < 0) nProgressValue = 0;
                }

                // The argument array must match DelegateProgressUpdate's order: value, raw status,
                // message.
                object[] param = new object[3];

                param[0] = nProgressValue;
                param[1] = q;
                param[2] = sMessage;

                // BeginInvoke queues the update without waiting, so the sync is not blocked by the
                // UI, and the reports are handled in the order they were queued.
                Dispatcher.BeginInvoke(
                    new DelegateProgressUpdate(ProgressUpdate),
                    param
                );
            //let the sync run
            return 0;
        }
        private delegate void DelegateProgressUpdate(int nProgressValue, int nProgressStatus, string sMessage);
        /// <summary>
        /// Runs on the UI thread. It applies the percentage and message, then acts on the type bits
        /// of the status: the three end states reset the flags and buttons, and stage reports only
        /// change the label.
        /// </summary>
        private void ProgressUpdate(int nProgressValue, int nProgressStatus, string sMessage)
        {

            // display the progress information

                if (0 <= nProgressValue)
                {
                    // The -1 produced for a negative fraction skips the bar update.
                    progressBar1.Value = nProgressValue;
                }

                DisplayMessage(sMessage);

                //suss out the finished bits of information directly
                int nType = nProgressStatus & MSK_PROGRESS_TYPE;
                // Example: 0x00400003 masks to type 0x00400000 (stage), and its low bits 3 select
                // the processing stage.
                switch (nType)
                {
                    case FLAG_ERROR:
                        {
                            // For example, 0x00100031 gives error code 49, so the label reads
                            // "Cancelled"; any other code reads "Error".
                            int nErr = nProgressStatus & MSK_PROGRESS_ERRCODE;
                            //error signalled by progress callback
                            if (HYDERR_CANCEL == nErr)
                            {
                                labelStage.Content = "Cancelled";
                            }
                            else
                            {
                                labelStage.Content = "Error";
                            }
                            // All three end cases hide the bar, clear the in-progress flag and
                            // refresh the buttons, which re-enables Browse and Sync.
                            progressBar1.Visibility = Visibility.Hidden;
                            m_bSyncInProgress = false;
                            m_bSynced = false;
                            ButtonsState();
                            break;
                        }
                    // Completion renames the selected sequence, saves the document and closes the
                    // window, so a successful sync ends the process through Window_Closed.
                    case FLAG_COMPLETE:
                        {
                            labelStage.Content = "Finished";
                            progressBar1.Visibility = Visibility.Hidden;
                            m_bSyncInProgress = false;
                            m_bSynced = true;
                            ButtonsState();

                            // Focus moves to Browse because Cancel has just been disabled.
                            btnBrowseFile.Focus();
                            //rename selected sequences
                            int i = cbSequence.SelectedIndex;
                            // The combo index is also the index into m_lSequences, because
                            // SequencesAdd fills both lists together.
                            MGDFCPOM.MGSequence thisSeq = m_lSequences[i];
                            string sName = thisSeq.Name();
                            // The suffix is appended to the name in the in-memory document before
                            // Save writes it out.
                            thisSeq.Name(sName + " Synced");
                            // Save may show a dialog and may fail; only a successful write sets
                            // hasBeenSynced, which decides the exit code when the window closes
                            // next.
                            Save();

                            if (m_bSynced)
                            {
                                // m_bSynced was set just above, so this branch is taken every time
                                // a complete status arrives.
                                btnDone_Click(this, null);
                            }

                            break;
                        }
                    // Failed ends the run like an error but always shows "Error", whatever the low
                    // bits hold.
                    case FLAG_FAILED:
                        {
                            labelStage.Content = "Error";
                            progressBar1.Visibility = Visibility.Hidden;
                            m_bSyncInProgress = false;
                            m_bSynced = false;
                            ButtonsState();
                            break;
                        }

                    // Stage values outside 1 to 3 are ignored.
                    case FLAG_STAGE:
                        {
                            switch (nProgressStatus & MSK_PROGRESS_STAGE)
                            {
                                case STAGE_ANALYZE:
                                    // Once cancel is requested the stage labels stop changing, so
                                    // "Cancelling..." stays until the error status with the cancel
                                    // code arrives.
                                    if (!m_bCanceled)
                                    { labelStage.Content = "Analyzing..."; }
                                    break;
                                case STAGE_LEVEL_AUDIO:
                                    if (!m_bCanceled)
                                    { labelStage.Content = "Leveling Audio..."; }
                                    break;
                                case STAGE_PROCESSING:
                                    if (!m_bCanceled)
                                    { labelStage.Content = "Processing..."; }
                                    // From this stage on the sync can no longer be cancelled;
                                    // Browse and Sync come back only when it completes or fails.
                                    btnCancel.IsEnabled = false;
                                    break;
                                default:
                                    break;
                            }
                            break;
                        }
                    // Audio-processing reports only change the label and leave the buttons as they
                    // are.
                    case FLAG_PROCESSING_AUDIO:
                    {
                        if (!m_bCanceled)
                        { labelStage.Content = "Audio Processing..."; }
                        break;
                    }
                    default:
                        {
                            break;
                        }
                }
        }


        //GLOBAL CLASS
        //MEMBERS

        private List<MGDFCPOM.MGSequence> m_lSequences = new List<MGDFCPOM.MGSequence>();

        /// <summary>
        /// The progress bar stays hidden until a sync starts, and every end state hides it again.
        /// </summary>
        public Window1()
        {
            InitializeComponent();

            progressBar1.Visibility = Visibility.Hidden;
        }


        /// <summary>
        /// Writes the assembly version, thread, process and OS details, then processor IDs and
        /// system details read through WMI. Any exception, such as a WMI query failing or a
        /// property being null, silently ends logging at that point.
        /// </summary>
        public void EnvironmentLog()
        {
            try
            {
                string str = "PluralEyes for EDIUS: ";
                str += Assembly.GetExecutingAssembly().GetName().Version.Major.ToString();
                str += ".";
                str += Assembly.GetExecutingAssembly().GetName().Version.Minor.ToString();
                str += ".";
                str += Assembly.GetExecutingAssembly().GetName().Version.Revision.ToString();
                str +=  " (" + Assembly.GetExecutingAssembly().GetName().Version.Build.ToString() + ")\n";
                LogMessage(str);
                string debugLogStr = string.Empty;
                {
                    debugLogStr = "\nCulture :" + Thread.CurrentThread.CurrentUICulture.ToString();
                    debugLogStr += "\nApartmentState : " + Thread.CurrentThread.ApartmentState.ToString();
                    debugLogStr += "\nContext ID : " + Thread.CurrentContext.ContextID.ToString();
                    debugLogStr += "\nThread : " + Thread.CurrentThread.ExecutionContext.ToString();
                    debugLogStr += "\nMain Module Filename: " + Process.GetCurrentProcess().MainModule.FileName;
                    debugLogStr += "\nMain Module Name: " + Process.GetCurrentProcess().MainModule.ModuleName;
                    debugLogStr += "\nCurrent Directory: " + Directory.GetCurrentDirectory();
                    debugLogStr += "\nCommand Line: " + System.Environment.CommandLine;

                    debugLogStr += "\nPlatform : " + Environment.OSVersion.Platform.ToString();
                    debugLogStr += "\nServicePack : " + Environment.OSVersion.ServicePack.ToString();
                    debugLogStr += "\nVersion : " + Environment.OSVersion.Version.ToString();
                    debugLogStr += "\nVersion : " + Environment.OSVersion.VersionString;
                    debugLogStr += "\nProcessor count : " + Environment.ProcessorCount.ToString();
                    debugLogStr += "\nCLR version : " + Environment.Version.ToString();
                    LogMessage(debugLogStr);
                }
                string hardwareLogStr = string.Empty;
                // Each processor instance with a non-empty processorID adds one CPUINFO line.
                ManagementClass mc = new ManagementClass("win32_processor");
                ManagementObjectCollection moc = mc.GetInstances();
                foreach (ManagementObject mo in moc)
                {
                    if (mo.Properties["processorID"].Value.ToString().Length != 0)
                    {
                        hardwareLogStr += "\nCPUINFO: ";
                        hardwareLogStr += mo.Properties["processorID"].Value.ToString();
                    }
                }
                {
                    // Manufacturer, Model and SystemType are each added only when non-empty, for
                    // each computer-system instance.
                    ManagementClass mcSystem = new ManagementClass("Win32_ComputerSystem");

                    ManagementObjectCollection mocSystem = mcSystem.GetInstances();
                    foreach (ManagementObject mo in mocSystem)
                    {
                        string manufacturer = mo.Properties["Manufacturer"].Value.ToString();
                        if (manufacturer != "")
                        {
                            hardwareLogStr += "\nmanufacturer: " + manufacturer;
                        }
                        string model = mo.Properties["Model"].Value.ToString();
                        if (model != "")
                        {
                            hardwareLogStr += "\nModel: " + model;
                        }
                        string systemType = mo.Properties["SystemType"].Value.ToString();
                        if (systemType != "")
                        {
                            hardwareLogStr += "\nSystemType: " + systemType;
                        }
                    }

                    LogMessage(hardwareLogStr);
                }
            }
            catch { }

        }


        /// <summary>
        /// Responds Window.Activated
        /// </summary>
        /// <param name="e"></param>
        override protected void OnActivated(EventArgs e)
        {
            string sFcnName = this.GetType().Name + "." + MethodBase.GetCurrentMethod().Name;
            DebugLogger.Trace(sFcnName);

            try
            {
                // The base call comes first so the Activated event fires before the one-time
                // startup work.
                base.OnActivated(e);

                // Later activations, for example after returning from another window, only trace
                // and forward.
                if (m_bLicenseChecked)
                {
                    return;
                }
                // The flag is set before the checks run, so a check that throws is not retried on
                // the next activation.
                m_bLicenseChecked = true;
                try
                {
                    // Order matters: the update check only starts a download, the license check
                    // sets m_bDemoExpire before ButtonsState reads it, and the command-line load
                    // is only queued, so it runs after this method returns.
                    AppCastCheck();
                    LicenseKeyCheck();
                    RunLoadFcpXmlFileFromCommandLingArgs();
                }
                catch (Exception ex)
                {
                    // Both check methods catch their own exceptions, so this handler sees only
                    // what escapes them, such as a failure while queuing the load.
                    labelStage.Content = "Error checking license";
                    DisplayMessage(ex.Message);
                }

                //Hydra is ready, enable browse
                ButtonsState();
                // With an expired license Browse is disabled, so focus goes to Done, which stays
                // usable.
                if (btnBrowseFile.IsEnabled)
                {
                    btnBrowseFile.Focus();
                }
                else
                {
                    btnDone.Focus();
                }
            }
            catch (Exception exc)
            {
                DebugLogger.TraceException(sFcnName, exc);
                throw exc;
            }

        }


        void RunLoadFcpXmlFileFromCommandLingArgs()
        {
            textBoxError.Text += " \n\nLoading ...";
            // The load is queued at Background priority so it runs after the window has finished
            // activating and rendering, and the "Loading ..." text is visible while the file is
            // read.
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                // The guard keeps the load to once even if the queued action were to run more than
                // once.
                if (!m_bFcpXmlFileFromCommandLingArgsLoaded)
                {
                    m_bFcpXmlFileFromCommandLingArgsLoaded = true;
                    LoadFcpXmlFileFromCommandLingArgs();
                }
            }));
        }


        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Looks for any argument containing "/FCPXML" and loads the argument that follows it when
        /// that file exists. A switch in last position, or a path that does not exist, is skipped
        /// silently. Each matching switch loads its file in turn, so the last valid one stays
        /// loaded.
        /// </summary>
        void LoadFcpXmlFileFromCommandLingArgs()
        {
            string[] args = System.Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length; i++)
            {
                String arg = args[i];
                if (arg.Contains("/FCPXML"))
                {
                    if (i + 1 < args.Length)
                    {
                        String fcpxmlpath = args[i + 1];
                        if (File.Exists(fcpxmlpath))
                        {
                            loadFcpXmlFile(fcpxmlpath);
                        }
                    }
                }

            }
        }


        /// <summary>
        /// The dialog is filtered to .xml files; if the user cancels, nothing is reset and the
        /// loaded file stays as it was.
        /// </summary>
        private void btnBrowseFile_Click(object sender, RoutedEventArgs e)
        {
            LogMessage("Browse Button Clicked\n");
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();

            // Set filter for file extension
            dlg.Filter = "Supported Types (*.xml)|*.xml";

            // Display OpenFileDialog by calling ShowDialog method 
            Nullable<bool> result = dlg.ShowDialog();

            // Load the selected file
            if (result == true)
            {
                loadFcpXmlFile(dlg.FileName);
            }

            return;
        }

        /// <summary>
        /// Clears every piece of state from the previous file before loading, so a failed load
        /// leaves no stale sequences or project and Sync stays disabled.
        /// </summary>
        private void loadFcpXmlFile(string fcpXmlFile)
        {
            labelProject.Text = "";
            cbSequence.Items.Clear();
            m_lSequences.Clear();
            m_Xmeml = null;
            m_Project = null;

            labelStage.Content = "";
            progressBar1.Value = 0;
            progressBar1.Visibility = Visibility.Hidden;

            m_bSynced = false;
            m_bSyncInProgress = false;

            DisplayMessage("");

            m_sFileInput = fcpXmlFile;
            tbFileSelection.Text = m_sFileInput;

            // FCPXMLFileLoad reports its own errors in the message box and does not throw, so the
            // steps below always run.
            FCPXMLFileLoad(m_sFileInput);

            // After a fresh load the first sequence is preselected.
            cbSequence.SelectedIndex = 0;

            // Sync becomes enabled only if at least one sequence with a path was found.
            ButtonsState();
        }

        /// <summary>
        /// Also called at the end of a completed sync; closing leads to Window_Closed, which exits
        /// the process.
        /// </summary>
        private void btnDone_Click(object sender, RoutedEventArgs e)
        {
            LogMessage("Done Button Clicked\n");
            // Saves the application settings before the window closes, because Window_Closed calls
            // Environment.Exit straight away.
            PluralEyesEdius.Properties.Settings.Default.Save();
            this.Close();
        }

        /// <summary>
        /// Builds the 0/1 options from the check boxes and starts the asynchronous sync of the
        /// selected sequence. The end of the run is reported only through ProgressUpdate, so this
        /// method returns while the sync is still running.
        /// </summary>
        private void btnSync_Click(object sender, RoutedEventArgs e)
        {
            LogMessage("Sync Button Clicked\n");
            m_bCanceled = false;
            hasBeenSynced = false; // In case we are re-syncing the same file
            // need to reload file if we have synced previously
            if (m_bSynced) { FCPXMLFileLoad(m_sFileInput); }

            //calculate sync sparams
            #region sparams
            //sequence
            int i = cbSequence.SelectedIndex;
            // After a reload for re-sync this index refers to the matching entry in the freshly
            // rebuilt list, because FCPXMLFileLoad keeps the combo selection when the index is
            // within range.
            MGDFCPOM.MGSequence thisSeq = m_lSequences[i];

            //chronological
            int uChro = cbChronological.IsChecked == true ? 1 : 0;
            //lavel
            int uLeve = cbLevelAudio.IsChecked == true ? 1 : 0;
            //marker
            int uMark = cbUseMarkers.IsChecked == true ? 1 : 0;
            //high
            int uHigh = cbTryReallyHard.IsChecked == true ? 1 : 0;
            //replace audio
            int uPlac = cbReplaceAudio.IsChecked == true ? 1 : 0;
            //add "synced" suffix
            int uRenm = 1; //always rename to clarify cutting order
            #endregion


            //initial progress bar
            progressBar1.Value = 0;
            // The bar is shown and reset before the sync begins, so early progress reports have a
            // visible bar.
            progressBar1.Visibility = Visibility.Visible;
            labelStage.Content = "Begin...";
            // Cancel is enabled here and again in ButtonsState; the processing stage later
            // disables it.
            btnCancel.IsEnabled = true;

            // re-enable HYDRA sync
            m_Xmeml.HydraCancel(false);



            //each time a new callback created, then started
            m_progressCallback = new MGDFCPOM.MGprogressCallback(ShowProgressAsync);
            // A cancel request left over from an earlier run is cleared first, otherwise the new
            // sync could stop as soon as it starts.
            try
            {
                // The flags are set before the call because the first progress reports can arrive
                // as soon as the sync starts.
                m_bSyncInProgress = true;
                m_bSynced = false;
                ButtonsState();

                // pass time-line suffix as an argument
                string strTimelineSuffix = string.Empty;
                bool addTimeStamp = false;

                // A failed network check is turned into an exception so it goes through the same
                // recovery path as a failure to start.
                if (!LanteLin.LanteLinInterface.CheckNetwork())
                {
                    throw new Exception("License network check failed.");
                }

                // The options are passed as integers 0 or 1; renaming is always requested, with no
                // timestamp and an empty suffix.
                thisSeq.SyncAsynchronous(uChro, uLeve, uMark, uHigh, uPlac, uRenm, m_progressCallback,
                                    addTimeStamp, strTimelineSuffix);
            }
            catch (Exception exc)
            {
                // Resetting the flags re-enables Browse and Sync, because no progress report will
                // come for a sync that never started.
                m_bSyncInProgress = false;
                m_bSynced = false;
                ButtonsState();
                DisplayMessage(exc.Message);
                labelStage.Content = "Error";
            }
        }

        private void btnHelp_Click(object sender, RoutedEventArgs e)
        {
            LogMessage("Help Button Clicked\n");
            Utils.Web.ShowWebPage("http://www.vendor-site.example/help/edius", "howto_pluraleyes_edius.html");
        }

        /// <summary>
        /// Only requests a stop and updates the label; the flags and buttons are reset when the
        /// sync reports the cancel error.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            LogMessage("Cancel Button Clicked\n");
            try
            {
                // Set before the request so that stage reports already queued no longer overwrite
                // the "Cancelling..." label.
                m_bCanceled = true;
                // If no file is loaded, m_Xmeml is null and the call throws, which shows the
                // "unable to cancel" message.
                m_Xmeml.HydraCancel(true);
                labelStage.Content = "Cancelling...";
            }
            catch (Exception)
            {
                labelStage.Content = "Error unable to cancel the operation";
            }
            
        }

        private void buttonAbout_Click(object sender, RoutedEventArgs e)
        {
            LogMessage("About Button Clicked\n");
            // ShowDialog blocks this handler until the About window closes.
            Window2 about = new Window2();
            about.Owner = this;  //so child can be centered right over the main window
            about.ShowDialog();  //blocks until close, so gettingg reference to main window to disable it is a bit gratuitous
        }



        /// <summary>
        /// Writes the document next to the input, named with "_synced" added, for example clip.xml
        /// in a folder becomes clip_synced.xml in the same folder. If that file exists, the user
        /// can overwrite it or choose another path; cancelling that dialog returns without writing,
        /// and hasBeenSynced stays false.
        /// </summary>
        private void Save()
        {
            // GetDirectoryName keeps the input's folder, and GetFileNameWithoutExtension drops its
            // .xml before the suffix is added.
            string path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(m_sFileInput), System.IO.Path.GetFileNameWithoutExtension(m_sFileInput) + @"_synced.xml");

            if (System.IO.File.Exists(path))
            {
                string text = "Default output file " + path + " exists. Do you want to overwrite it?";
                string caption = "PluralEyes 1.0 for EDIUS";
                MessageBoxResult result = System.Windows.MessageBox.Show(text, caption, MessageBoxButton.YesNo);

                // Yes keeps the default path and overwrites it.
                if (result == MessageBoxResult.No)
                {
                    Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();

                    // Set filter for file extension
                    dlg.Filter = "FCP export file (.xml)|*.xml";

                    // Display SaveFileDialog by calling ShowDialog method 
                    Nullable<bool> saveResult = dlg.ShowDialog();
                    // Get the selected file name
                    if (saveResult == false) { return; }
                    path = dlg.FileName;
                }
            }

            try
            {
                // CleanDelete runs on the document before it is written.
                m_Xmeml.CleanDelete();
                m_Xmeml.Write(path);
                labelStage.Content = "File saved";
                DisplayMessage("Output file name: '" + path + "'");
                // Setting this only after Write succeeds makes the exit code 0 only when an output
                // file was really produced.
                hasBeenSynced = true;
            }
            catch (Exception exc)
            {
                labelStage.Content = "Error file not saved";
                DisplayMessage(exc.Message);
            }
        }

        /// <summary>
        /// Reads the file into m_Xmeml and, when it holds a project, takes the first one and
        /// rebuilds the sequence list, top-level sequences first and then those found in bins. Any
        /// exception is shown in the message box and not rethrown.
        /// </summary>
        private void FCPXMLFileLoad(string sInFileName)
        {

            try
            {

                labelStage.Content = "Opening...";

                // read, parse, and display information
                m_Xmeml = MGDFCPOM.MGXmeml.Read(sInFileName);
                // The environment is logged on every load, including the reload before a re-sync.
                EnvironmentLog();

                //get the projects from the Xmeml object
                MGDFCPOM.MGProjects Projects = m_Xmeml.Projects();

                //if the file contained at least one project object...
                if (0 < Projects.Size())
                {
                    //select the first project in the file
                    int nProject = 0;
                    // Only the first project is used; any other projects in the file are ignored.
                    m_Project = (MGDFCPOM.MGProject)Projects.Project(nProject);
                    labelProject.Text = m_Project.Name();

                    //capture current sequence selection
                    int sel = cbSequence.SelectedIndex;
                    //prime the UI's list of sequences and bins
                    //in the project object
                    cbSequence.Items.Clear();
                    // Both lists are cleared together so that combo index and list index keep
                    // pointing at the same sequence.
                    m_lSequences.Clear();

                    // Top-level sequences are added before the bin tree, so they come first in the
                    // combo box.
                    MGDFCPOM.MGSequences Sequences = (MGDFCPOM.MGSequences)m_Project.Sequences();
                    SequencesAdd(Sequences);

                    MGDFCPOM.MGBins Bins = (MGDFCPOM.MGBins)m_Project.Bins();
                    BinsAdd(Bins);

                    //restore selection
                    int min = Math.Min(sel, cbSequence.Items.Count);
                    // When loading from loadFcpXmlFile the combo was cleared beforehand, so the
                    // saved index is -1 and loadFcpXmlFile sets 0 afterwards. When re-syncing, the
                    // earlier index is kept.
                    cbSequence.SelectedIndex = min;

                    // refocus on control
                    if (cbSequence.Items.Count > 1)
                    {
                        cbSequence.Focus();
                    }
                    else
                    {
                        btnSync.Focus();
                    }

                }
                else
                {

                    DisplayMessage("The selected file does not contain a project.");

                }

                labelStage.Content = "Open";
                DisplayMessage("File: '" + sInFileName + "' loaded.");

            }
            catch (Exception exc)
            {
                DisplayMessage(exc.Message);
                labelStage.Content = "Error";

            }
        }

        /// <summary>
        /// Adds each sequence whose Path() succeeds to both the combo box and m_lSequences at the
        /// same position. A sequence whose Path() throws or returns null is left out of both, so
        /// the two lists stay aligned.
        /// </summary>
        private void SequencesAdd(MGDFCPOM.MGSequences Sequences)
        {
            //walk through sequence array contained in the Sequences object
            for (int nSequence = 0; nSequence < Sequences.Size(); nSequence++)
            {
                //get a seq from the project
                MGDFCPOM.MGSequence Sequence = (MGDFCPOM.MGSequence)Sequences.Sequence(nSequence);
                // Stays null when Path() throws, which is how an unnamed sequence is skipped.
                string sSequencePath = null;

                try
                {
                    //most sequence will have a name
                    sSequencePath = Sequence.Path();
                }
                catch (Exception)
                {
                    //unamed sequences will not
                }

                //if the sequence has a path... it is a valid sequence
                if (null != sSequencePath)
                {
                    //prime the combo box with the sequence name
                    cbSequence.Items.Add(sSequencePath);

                    //prime the demorator's listof sequence objects
                    m_lSequences.Add(Sequence);
                }

            }
        }

        /// <summary>
        /// Visits the bins in order; each one adds its own sequences and then recurses into its
        /// sub-bins.
        /// </summary>
        private void BinsAdd(MGDFCPOM.MGBins Bins)
        {
            //walk through bins array contained in the Bins object
            for (int nBins = 0; nBins < Bins.Size(); nBins++)
            {
                MGDFCPOM.MGBin Bin = (MGDFCPOM.MGBin)Bins.Bin(nBins);
                BinAdd(Bin);
            }
        }

        /// <summary>
        /// Depth first: a bin's direct sequences are listed before those of any bin nested inside
        /// it.
        /// </summary>
        private void BinAdd(MGDFCPOM.MGBin Bin)
        {
            //add the bin's direct sequences to the linear array
            MGDFCPOM.MGSequences SeqSequences = (MGDFCPOM.MGSequences)Bin.Sequences();
            SequencesAdd(SeqSequences);

            //add the bin's subordinate bins to the linear array, recursively
            MGDFCPOM.MGBins SeqBins = (MGDFCPOM.MGBins)Bin.Bins();
            BinsAdd(SeqBins);
        }

        /// <summary>
        /// Decides m_bDemoExpire. The flag is set true first and cleared only when CheckLicense
        /// returns true, so any exception leaves the buttons disabled.
        /// </summary>
        private void LicenseKeyCheck()
        {



            #region licenseKeycheck

            try
            {
                // set/reset flag
                m_bDemoExpire = true;

                //initilize variables for license check
                int major = Assembly.GetExecutingAssembly().GetName().Version.Major;
                int minor = Assembly.GetExecutingAssembly().GetName().Version.Minor;

                // Licensing is initialised with the assembly's major and minor version and a null
                // window handle.
                LanteLin.LanteLinInterface.InitLicensing(LanteLin.AldaNoWindowsProductSelector.PE2_Edius, major, minor, IntPtr.Zero);
                if (LanteLin.LanteLinInterface.CheckLicense())
                {
                    // adjust flag
                    m_bDemoExpire = false;
                }
            }
            catch (Exception Exc)
            {
                // The error is logged and shown, but the method does not throw, so OnActivated
                // goes on to queue the file load.
                LogMessage("PluralEyes EDIUS: Error checking for license\n");
                labelStage.Content = "Error checking license";
                DisplayMessage(Exc.Message);
            }
            

            #endregion

        }

        /// <summary>
        /// Starts downloading the update feed and returns at once; OnAppCastDownloaded handles the
        /// result later. Only a failure to start the download is caught here.
        /// </summary>
        private void AppCastCheck()
        {

            try
            {
                // The client is kept alive only by the pending download and its event handler.
                WebClient wc = new WebClient();
                Uri uri = new Uri("http://www.vendor-site.example/pluraleyes/edius/EdiusAppcast.xml");
                wc.DownloadStringCompleted += new DownloadStringCompletedEventHandler(OnAppCastDownloaded);
                wc.DownloadStringAsync(uri);
                LogMessage("PluralEyes EDIUS: Checking for updates: start\n");
            }
            catch (Exception Exc)
            {
                LogMessage("PluralEyes EDIUS: Error checking for updates\n");
                labelStage.Content = "Error checking for update";
                DisplayMessage(Exc.Message);
            }
        }
        
        /// <summary>
        /// Compares the version number in the feed's enclosure with the assembly's Build number and
        /// shows the release notes when the feed is newer. A cancelled or failed download, or any
        /// parse error, is only logged.
        /// </summary>
        private void OnAppCastDownloaded(object sender, DownloadStringCompletedEventArgs args)
        {
            if (args.Cancelled)
                return;
            // A failed download ends here without the "finish" entry, because the finally block
            // below has not been entered yet.
            if (args.Error != null)
            {
                LogMessage("PluralEyes EDIUS: Check for updates error: " + args.Error.ToString());
                return;
            }
            try
            {
                try
                {
                    System.Xml.XmlDocument xmlDocument = new System.Xml.XmlDocument();
                    // A null resolver stops the XML parser from fetching external DTDs or entities
                    // named in the downloaded text.
                    xmlDocument.XmlResolver = null;
                    xmlDocument.LoadXml(args.Result);
                    // A missing element leaves this null, and the next line throws into the catch
                    // below, which only logs the error.
                    System.Xml.XmlElement latestVersion = (System.Xml.XmlElement)xmlDocument.SelectSingleNode(".//enclosure");
                    string versionStr = latestVersion.GetAttribute("appcast:version");
                    LogMessage("PluralEyes EDIUS: AppCast version: " + latestVersion.GetAttribute("appcast:version") + "\n");
                    // The attribute must be a plain integer; a value such as "1.2" makes Convert
                    // throw and is logged as an appcast error.
                    int version = Convert.ToInt32(versionStr);
                    int currentVersion = Assembly.GetExecutingAssembly().GetName().Version.Build;
                    // Example: a feed version of 120 against Build 115 shows the notes, while 115
                    // or lower shows nothing.
                    if (version > currentVersion)
                    {
                        System.Xml.XmlElement releaseNotes = (System.Xml.XmlElement)xmlDocument.SelectSingleNode(".//releaseNotesLink");
                        string releaseNotesStr = releaseNotes.InnerText;
                        // The form receives the text of the releaseNotesLink element and is shown
                        // without blocking the main window.
                        PluralEyesPremiere.ReleaseNotesForm notes = new PluralEyesPremiere.ReleaseNotesForm(releaseNotesStr);
                        notes.Show();
                    }
                }
                catch (Exception e)
                {
                    LogMessage("*****************\n");
                    LogMessage("* PluralEyes EDIUS: AppCast Error *\n");
                    LogMessage(e.ToString() + "\n");
                    LogMessage("*****************\n");
                }
            }
            finally
            {
                // Logged whether or not the feed could be parsed.
                LogMessage("PluralEyes EDIUS: Checking for updates: finish\n");
            }

        }

        /// <summary>
        /// Ends the whole process with an exit code, so the caller can tell whether an output file
        /// was written.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            if (this.hasBeenSynced)
            {
                Environment.Exit(0); //return 0 satisfies FCP
            }
            else
            {
                // Closing without a successful save, including after a cancelled save dialog or a
                // failed write, returns -1.
                Environment.Exit(-1); //return an error if the GUIs was closed without syncing
            }
        }
    }
}
