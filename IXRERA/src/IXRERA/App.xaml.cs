using System.Windows;
using GalaSoft.MvvmLight.Threading;
using LanteLin;
using System.Threading;
using IXRERAViewModel;
using System;
using PrileFen;
using WELSATROModel.Interfaces;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using PrileFen.Messages;
using GalaSoft.MvvmLight.Messaging;
using System.IO;
using System.Reflection;
using System.Diagnostics;

namespace IXRERA
{
    public partial class App : Application
    {
        public bool DoHandle { get; set; }

        static App() 
        {
            //Creates the dispatcher for the main UI thread so that other non-UI thread invokation can
            //be done through the dispatcher. This must be done at application launch.
            DispatcherHelper.Initialize();  
        }

        public App()
        {
            // Point GStreamer at the copy shipped beside the executable.
            string appDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string path = Environment.GetEnvironmentVariable("PATH");
            string sdkRootVar = Environment.Is64BitProcess ? "GSTREAMER_1_0_SDK_ROOT_X86_64" : "GSTREAMER_1_0_SDK_ROOT_X86";
            Environment.SetEnvironmentVariable(sdkRootVar, appDir + "\\gstreamer");
            Environment.SetEnvironmentVariable("PATH", appDir + "\\gstreamer\\bin;" + path);
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            //create a window just for getting the W32 window handle for licensing
            Window cWindow = new Window {WindowState = WindowState.Minimized, ShowInTaskbar = false };

            LanteLinInterface.InitLicensing(AldaNoWindowsProductSelector.PE3_5,3,5, new System.Windows.Interop.WindowInteropHelper(cWindow).EnsureHandle());
            bool check = LanteLinInterface.CheckLicense();

            if(check == false)
            {
                Application.Current.Shutdown();
            }
            

            /* Thread stuff...  Things start slow and the timeline task always seems to be the
             * last one to finish.  Since it's dispatched via calls to Task.Factory.StartNew(),
             * it uses the default scheduler of the ThreadPool.  In reading some forums, an important
             * thing to do before creating new Tasks is to set the max threads of the ThreadPool.
             * 
             * Hopefully this will make things faster.  There is a balance as well to not have too 
             * many threads where the context switching causes a bog-down.  It was already sitting
             * at 512 threads (worker and IOC) and I don't think that's all that helpful if the
             * machine doesn't have 512 cores (duh).  Now it's at 2*CPUs.  Hopefully that makes
             * a difference.
             */
            int workers;
            int ioc;
            ThreadPool.GetMaxThreads(out workers, out ioc);
            ThreadPool.SetMaxThreads(Environment.ProcessorCount * 2, ioc);

            IXRERA.MainWindow.ImportPath = null;

            if(e.Args.Length == 2)
            {
                if(e.Args[0] == "-XMLIn")
                {
                    IXRERA.MainWindow.ImportType = WELSATROImportType.kWELSATROImportFCP7XML;
                    IXRERA.MainWindow.ImportPath = e.Args[1];
                }
                else if(e.Args[0] == "-Vegas")
                {
                    IXRERA.MainWindow.ImportType = WELSATROImportType.kWELSATROImportVegas;
                    IXRERA.MainWindow.ImportPath = e.Args[1];
                }
                else if (e.Args[0] == "-Edius")
                {
                    IXRERA.MainWindow.ImportType = WELSATROImportType.kWELSATROImportEdius;
                    IXRERA.MainWindow.ImportPath = e.Args[1];
                }
                else if (e.Args[0] == "-PEXML")
                {
                    IXRERA.MainWindow.ImportType = WELSATROImportType.kWELSATROImportPDNXML;
                    IXRERA.MainWindow.ImportPath = e.Args[1];
                }
                else if(e.Args[0] == "-QA")
                {
                    if (e.Args[1] == "on")
                    {
                        IXRERA.MainWindow.SetAnalyticsQAPreference = true;
                    }
                    else if(e.Args[1] == "off")
                    {
                        IXRERA.MainWindow.SetAnalyticsQAPreference = false;
                    }
                }
            }
            else if (e.Args.Length == 1)    // Auto Detect PEXML or XMLIN
            {
                IXRERA.MainWindow.ImportType = WELSATROImportType.AUTO;
                IXRERA.MainWindow.ImportPath = e.Args[0];
            }

            if (IXRERA.MainWindow.ImportType == WELSATROImportType.AUTO)
            {
                IXRERA.MainWindow.ImportType = ImportTypeOfFile(IXRERA.MainWindow.ImportPath);
            }

            System.AppDomain currentDomain = System.AppDomain.CurrentDomain;
            currentDomain.UnhandledException += new UnhandledExceptionEventHandler(UnhandledExceptionHandler);

            Messenger.Default.Register<ProblemReportMessage>(this, HandleProblemReport);

            // the licensing window has served its purpose; left open it would keep the program running after the main window closes
            cWindow.Close();
        }

        // A PE (welsatro) XML file has the root element <welsatro>, an FCP/Premiere XML file <xmeml>.
        // Anything else (a saved project) is opened as a project file.
        private static WELSATROImportType ImportTypeOfFile(string path)
        {
            try
            {
                using (var reader = System.Xml.XmlReader.Create(path, new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Ignore }))
                {
                    if (reader.MoveToContent() == System.Xml.XmlNodeType.Element)
                    {
                        if (reader.LocalName == "welsatro")
                            return WELSATROImportType.kWELSATROImportPDNXML;
                        if (reader.LocalName == "xmeml")
                            return WELSATROImportType.kWELSATROImportFCP7XML;
                    }
                }
            }
            catch (Exception)
            {
            }
            return WELSATROImportType.kWELSATROImportNone;
        }

        private void HandleProblemReport(ProblemReportMessage msg)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                IXRERAViewModelRoot mainViewModel = null;
                try
                {
                    MainWindow mainWindow = (MainWindow)this.MainWindow;
                    IXRERAViewModelLocator locator = mainWindow.GetLocator();
                    mainViewModel = locator.MainViewModel;
                }
                catch
                {
                    PLogUtil.PLog("Can't create problem report");
                    return;
                }
                PLogUtil.PLog("Creating problem report");
                mainViewModel.CreateProblemReport(msg.Message);
            });
        }

        [HandleProcessCorruptedStateExceptions]
        private void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs ex)
        {
            // raised on the thread that threw: the main window and its resources are read on the UI thread
            MainWindow mainWindow = (MainWindow)Dispatcher.Invoke(() => this.MainWindow);
            IXRERAViewModelLocator locator = Dispatcher.Invoke(() => mainWindow.GetLocator());
            IXRERAViewModelRoot mainViewModel = locator.MainViewModel;
            if (ex.IsTerminating)
            {
                PLogUtil.PLog("IXRERA is terminating due to an unhandled exception: " + ex.ExceptionObject.ToString());
                ExceptionAlertDialog eDialog = new ExceptionAlertDialog(
                    mainViewModel,
                    "PluralEyes needs to quit due to an unhandled exception:",
                    ((Exception)ex.ExceptionObject).Message);
                eDialog.ShowDialog();
                System.Diagnostics.Process currentprocess = System.Diagnostics.Process.GetCurrentProcess();
                currentprocess.Kill();
            }
            else
            {
                PLogUtil.PLog("Unhandled exception: " + ex.ExceptionObject.ToString());
                ExceptionAlertDialog eDialog = new ExceptionAlertDialog(
                    mainViewModel,
                    "PluralEyes encountered an unhandled exception:",
                   ((Exception)ex.ExceptionObject).Message);
                eDialog.ShowDialog();
            }
        }

        private void Application_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs args)
        {
            PLogUtil.PLog("Unhandled exception: " + args.Exception.ToString());
            MainWindow mainWindow = (MainWindow)this.MainWindow;
            IXRERAViewModelLocator locator = mainWindow.GetLocator();
            IXRERAViewModelRoot mainViewModel = locator.MainViewModel;
            ExceptionAlertDialog eDialog = new ExceptionAlertDialog(
                mainViewModel,
                "PluralEyes encountered an unexpected error:",
                args.Exception.Message);
            System.Windows.Forms.DialogResult result = eDialog.ShowDialog();
            if (result == System.Windows.Forms.DialogResult.Yes)
            {
                PLogUtil.PLog("Creating problem report...");
                mainViewModel.CreateProblemReport(args.Exception.Message);
            }

            // Set the configuration to Handled otherwise we still get a pop-up stating something went wrong.
            args.Handled = true;
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // We know the AE started this if we have a set Import and Export path.
            if(IXRERA.MainWindow.ImportPath != null)
            {
                if(IXRERA.MainWindow.ExportPath != null)
                {
                    string msg = IXRERA.MainWindow.ExportPath;

                    if (IXRERA.MainWindow.ImportType == WELSATROImportType.kWELSATROImportVegas)
                    {
                        msg = "-Vegas \"" + IXRERA.MainWindow.ExportPath + "\"";
                    }
                    else if (IXRERA.MainWindow.ImportType == WELSATROImportType.kWELSATROImportEdius)
                    {
                        Environment.Exit(0);    // Has to just exit since the Import isn't occuring at the bottom section anymore
                    }
                    
                    PrileFen.PLogUtil.PDatedLog(msg);

                    System.Console.WriteLine(msg);
                }
                else
                {
                    if (IXRERA.MainWindow.ImportType == WELSATROImportType.kWELSATROImportEdius)
                    {
                        Environment.Exit(-1);
                    }
                }
            }

            PlayerMKIVHost.TwoUpPlayer.finished(); // PluralEyes - 4182 - Make sure memory is freed up on exiting.
            base.OnExit(e);
        }

    }
}

public class Win32
{
    [DllImport("msvcrt.dll", EntryPoint = "_getmaxstdio")]
    public static extern int _getmaxstdio();

    [DllImport("msvcrt.dll", EntryPoint = "_setmaxstdio")]
    public static extern int _setmaxstdio(int maxOpenFiles);
}
