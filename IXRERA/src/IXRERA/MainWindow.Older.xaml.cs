/*
 * Hosts the main WPF window's startup and shutdown logic. On load it restores saved window
 * geometry, starts logging, raises the stdio open-file limit and initialises the view-model root
 * from the static input fields. It then subscribes to the root's export and release-notes events
 * and, for a lone instance, offers crash recovery from a breadcrumb file. On closing it lets the
 * view model veto exit, disposes the breadcrumb and saves geometry; OnClosed then records the
 * export path, closes the shared rename dialog and unsubscribes. A separate loader applies
 * embedded .resources data to a Windows Forms component's fields by reflection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.ComponentModel;

using PE3Export.View;
using PE3Export.ViewModel;
using IXRERAViewModel;
using IXRERAViewModel.Messages;

using PrileFen;

using LanteLin;

using GalaSoft.MvvmLight.Messaging;

using MediaPlayerControl.UI;

using MediaTimeLinePlayerControl.UI;
using WELSATROModel.Interfaces;

namespace IXRERA
{

    /// <summary>
    ///   Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Global Externals

        /// <summary>
        /// Read only once, by Window_Loaded when it calls Init, so a value set after the window has
        /// loaded has no effect on initialisation.
        /// </summary>
        public static WELSATROImportType m_ImportType = default(WELSATROImportType);           // type of import; PluralEyes XML, or image sequence
        /// <summary>
        /// Passed unchanged to Init in Window_Loaded; a null value is forwarded as null.
        /// </summary>
        public static string m_sFileInput = null;        // The original file name from windows.
        /// <summary>
        /// Assigned in OnClosed only when a current project with a non-null Source exists;
        /// otherwise it keeps whatever value it already had.
        /// </summary>
        public static string m_sFileOutput = null;       // The processed file name.
        /// <summary>
        /// Created during type initialisation and never reassigned in this class, so OnClosed's
        /// null check passes unless other code clears it; OnClosed sets AllowClose before calling
        /// Close.
        /// </summary>
        public static RenameDialog theRenameDialog = new RenameDialog();  //global handle to the shared renamedialog between mainwindow and timeline so that there is only one instance of renamedialog. Prevents changes from not beign picked up for library items
        #endregion

        /// <summary>
        /// Throws InvalidCastException if the "locator" resource is not a IXRERAViewModelLocator. The
        /// grid's DataContext binds to the same instance.
        /// </summary>
        public IXRERAViewModelLocator GetLocator()
        {
            // Locate IXRERAViewModelLocator, stored in xaml as static Resource 'locator'
            IXRERAViewModelLocator loc = (IXRERAViewModelLocator) Resources["locator"];
            return loc;
        }

        /// <summary>
        /// Runs only after Window_Closing has let the close proceed. It captures the export path
        /// first, while the project is still reachable, and then tears down the dialog and event
        /// subscriptions before the base call.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            IXRERAViewModelLocator loc = GetLocator();
            // Both the project and its Source must be non-null before ExportPath is read.
            if (loc.MainViewModel.CurrentProject != null && loc.MainViewModel.CurrentProject.Source != null)
                m_sFileOutput = loc.MainViewModel.CurrentProject.Source.ExportPath;

            // clean up rename dialog
            if (null != theRenameDialog)
            {
                // AllowClose is set before Close is called on the shared dialog.
                theRenameDialog.AllowClose = true;
                theRenameDialog.Close();
            }

            // unhook message handlers
            loc.MainViewModel.PrepareForExportNotice -= PrepareForExportNotice;
            // These removals undo the three subscriptions made in Window_Loaded, using the same
            // method groups so the delegates match and are removed.
            loc.MainViewModel.PostExportNotice -= PostExportNotice;
            loc.MainViewModel.OnShowReleaseNotes -= OnShowReleaseNotes;

            base.OnClosed(e);
        }

        /// <summary>
        /// Looks the template up through Application.Current.MainWindow, which the constructor sets
        /// to this window, so static callers need no window reference. The "as" cast yields null
        /// when the resource is missing or is not a DataTemplate.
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
            // Assigned before InitializeComponent, so code that reads
            // Application.Current.MainWindow while the XAML loads already sees this instance.
            Application.Current.MainWindow = this;

            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Set height/width/top/left/state to last values saved.

            WindowPreferences wp = new WindowPreferences();
            // When saved preferences exist, size, position and state are all restored together.
            if (wp.HasPreference)
            {
                this.Height = wp.WindowHeight;
                this.Width = wp.WindowWidth;
                this.Top = wp.WindowTop;
                this.Left = wp.WindowLeft;
                this.WindowState = wp.WindowState;
            }
            else
            {
                // if missing, set system defaults for window size.
                this.Height = 650;
                // Fixed fallback size. Top and Left are left untouched, so the window keeps its
                // default startup position.
                this.Width = 1065;
                this.WindowState = System.Windows.WindowState.Normal;
            }

            // Setup logging.

            IXRERAViewModelLocator loc = GetLocator();
            IXRERAViewModelRoot viewModelRoot = loc.MainViewModel;
            // Logging is started before the version line and the open-file limits below are
            // written, so both reach the log.
            viewModelRoot.InitLogging();

            IXRERAVersionLog();

            int max_open_file_history = global::Win32._getmaxstdio();
            int max_open_files = global::Win32._setmaxstdio(2048);
            // Logs the limit read before the change next to the value returned by the request for
            // 2048, so the log shows whether the limit actually changed.
            PLogUtil.PDatedLog("Max open files: initially = {0}; updated = {1}", new object[]{ max_open_file_history, max_open_files });

            // Init runs before the handlers below are attached, so events raised during Init do
            // not reach this window.
            viewModelRoot.Init(m_sFileInput, m_ImportType, AppInfo.Build);


            // Register message handlers

            viewModelRoot.PrepareForExportNotice += PrepareForExportNotice;
            viewModelRoot.PostExportNotice += PostExportNotice;
            viewModelRoot.OnShowReleaseNotes += OnShowReleaseNotes;

            // See if IXRERA has terminated incorrectly last time
            // but don't check this if they are launching IXRERA from the Connector or IXRERA for Avid
            // or if there are multiple instances of IXRERA already running, since one of them could have added the
            // contents of the AutoSaveDictionary
            // CHeck the instance count before the next instantiation
            if (viewModelRoot.IsNotProjectFromConnector &&
                Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location)).Length == 1)
			{
                // The breadcrumb object lives on the view-model root; Window_Closing disposes it
                // once exit is allowed.
                viewModelRoot.BreadCrumb = new BreadCrumbFile();
                // Hands the autosave dictionary to DropBreadCrumb together with a callback. The
                // callback first offers a problem report, then reads the old breadcrumb and offers
                // to restore or discard it. When the callback runs is decided by DropBreadCrumb.
                viewModelRoot.BreadCrumb.DropBreadCrumb(viewModelRoot.AutoSaveDictionary, () =>
                  {
                      // present message asking
                      // prompt to sned error report
                      var messageBoxResult = MessageBox.Show("It appears that IXRERA did not shutdown properly from a previous session.\r\n\r\nDid you wish to send a problem report to Fabrikam support?",
                          "PluralEyes 3: Problem Report", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                      // Only an explicit Yes runs ReportProblemCommand, with a null parameter, and
                      // only after the locator and MainViewModel are both found to be non-null.
                      if (messageBoxResult == MessageBoxResult.Yes)
                      {
                          IXRERAViewModelLocator theLocator = GetLocator();
                          if (null != theLocator)
                          {
                              if (null != theLocator.MainViewModel)
                              {
                                  theLocator.MainViewModel.ReportProblemCommand.Execute(null);
                              }
                          }
                      }


                      // Starts as an empty dictionary. If GetBreadCrumb throws, or its result
                      // cannot be cast, the error is logged and Count stays 0, so no restore
                      // prompt appears; a null result is skipped by the check below.
                      var savedBreadcrumb = new Dictionary<String, String>();

                      try
                      {
                          savedBreadcrumb = (Dictionary<String, String>)viewModelRoot.BreadCrumb.GetBreadCrumb();
                      }
                      catch(Exception ex1)
                      {
                          PLogUtil.PDatedLog("Error: breadcrumb file not in expected format; {0}", new object[] {ex1.Message});
                      }

                      // Prompt to recover
                      if (savedBreadcrumb != null && savedBreadcrumb.Count > 0)
                      {
                          string projText1 = null;
                          string projText2 = null;

                          // Only the wording depends on the count. One entry gives "a project …
                          // the project"; three entries give "some projects … those projects".
                          if (savedBreadcrumb.Count == 1)
                          {
                              projText1 = "a project";
                              projText2 = "the project";
                          }
                          else
                          {
                              projText1 = "some projects";
                              projText2 = "those projects";
                          }

                          string txt = string.Format("PluralEyes terminated unexpectedly while {0} had unsaved changes.\r\n\r\nWould you like to re-open {1} with the changes applied?",
                              projText1, projText2);
          
                          var result = MessageBox.Show(txt, "PluralEyes 3 : Restore Unsaved Changes", MessageBoxButton.YesNo, MessageBoxImage.Question);
                          if (result == MessageBoxResult.Yes) // Yes: restore pending saves
                          {
                              // The whole breadcrumb dictionary is passed on for restoring.
                              viewModelRoot.RestoreAutoSaves(savedBreadcrumb);
                          }
                          else // No: delete saved backups/autosaves/logs
                          {
                              string fileToDelete;
                              // Each value is treated as a file path and deleted; the keys serve
                              // only for the lookup. File.Delete does nothing when the path does
                              // not exist.
                              foreach (string key in savedBreadcrumb.Keys)
                              {
                                  if (savedBreadcrumb.TryGetValue(key, out fileToDelete))
                                  {
                                      File.Delete(fileToDelete);
                                  }
                              }
                          }
                      }
                  });

            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Save the current height/width/top/left/state

            IXRERAViewModelLocator loc = GetLocator();
            if (loc != null && loc.MainViewModel != null)
            {
                // When ProceedExit returns false, the close is cancelled and the method returns
                // early, so the breadcrumb is not disposed and window preferences are not saved.
                if (!loc.MainViewModel.ProceedExit())
                {
                    e.Cancel = true;
                    return;
                }
                if (loc.MainViewModel.BreadCrumb != null)
                    loc.MainViewModel.BreadCrumb.Dispose();
            }

            // The geometry is saved only after the view model has agreed to exit; Window_Loaded
            // reads it back on the next start.
            WindowPreferences wp = new WindowPreferences
                                    {
                                        WindowHeight = this.Height,
                                        WindowWidth = this.Width,
                                        WindowTop = this.Top,
                                        WindowLeft = this.Left,
                                        WindowState = this.WindowState
                                    };
            wp.Save();
        }

        /// <summary>
        /// ShowDialog blocks until the settings window closes. PerformExport is then called with
        /// the same view model, and no dialog result is checked before it.
        /// </summary>
        private void PrepareForExportNotice(object sender, IXRERAViewModelRoot.PrepareForExportEventArgs e)
        {
            ExportSettingViewModel evm = e.ExportSettings;

            DisplayExportSettings(evm);

            e.PerformExport(evm);
        }
        /// <summary>
        /// Forwards to DisplayExportLog, which switches to this window's dispatcher thread before
        /// building any UI.
        /// </summary>
        private void PostExportNotice(object sender, IXRERAViewModelRoot.PostExportEventArgs e)
        {
            DisplayExportLog(e.ExportLogViewModel);
        }

        /// <summary>
        /// Shows the update dialog modally. Only a result of true opens the download page through
        /// Process.Start; false or null does nothing.
        /// </summary>
        private void OnShowReleaseNotes(string releaseNotesURL, string downloadPageURL)
        {
            UpdateDialog dialog = new UpdateDialog(releaseNotesURL);

            bool? result = dialog.ShowDialog();
            if(result.HasValue && result.Value)
            {
                Process.Start(downloadPageURL);
            }

        }

        private void DisplayExportSettings(ExportSettingViewModel exportSettingViewModel)
        {
            // A plain Window hosts the export settings view with a fixed 340×560 size and no
            // resizing. No Owner is set.
            Window newWindow = new Window();
            newWindow.Title = "Export Timeline";
            newWindow.Content = new ExportCfgWindow();
            newWindow.DataContext = exportSettingViewModel;

            newWindow.Height = 340;
            newWindow.Width = 560;
            newWindow.ResizeMode = ResizeMode.NoResize;
            newWindow.ShowDialog();
        }
        private void DisplayExportLog(ExportLogViewModel exportLogViewModel)
        {
            // Dispatcher.Invoke runs the window creation synchronously on the UI thread, so the
            // caller waits until Show has returned.
            this.Dispatcher.Invoke(new System.Action(() =>
            {
                Window newWindow = new Window
                {
                    Title = "Exports",
                    Content = new ExportLogWindow(),
                    DataContext = exportLogViewModel,
                };

                newWindow.Height = 340;
                newWindow.Width = 560;
                newWindow.ResizeMode = ResizeMode.NoResize;
                // Owned by the main window and placed 30 px down and right of it. For example, a
                // main window at Left 100, Top 50 puts the log at 130, 80.
                newWindow.Owner = this;
                newWindow.Top = this.Top + 30;
                newWindow.Left = this.Left + 30;
                //No modal dialog because it is preventing rename dialog from coming up
                newWindow.Show();

            }));
        }

        private void aboutMenuItemClick(object sender, RoutedEventArgs e)
        {
            // Shown modally; the call returns when the About window closes.
            About aw = new About();
            aw.ShowDialog();
        }

        /// <summary>
        /// Sizes the player grid's first column to a 16:9 width for the height left after the
        /// player's bottom panel. For example, ActualHeight 470 and a bottom panel of 50 give (470
        /// − 50) × 16 / 9 ≈ 746.7 px. The finally block hides the loading overlay on every early
        /// return and on any exception.
        /// </summary>
        private void PlayerPanel_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var pp = (Grid)sender;

                if (pp == null) return;

                var gmpc = (GESTimeLinePlayerControl)pp.FindName("GESTimeLinePlayerControl");

                if (gmpc == null) return;

                var playerBottom = (Grid)gmpc.FindName("bottomPanel");

                if (playerBottom == null) return;

                var twidth = (pp.ActualHeight - playerBottom.ActualHeight) * 16.0 / 9.0;

                pp.ColumnDefinitions[0].Width = new GridLength(twidth, GridUnitType.Pixel);
            }
            finally
            {
                DismissLoadingOverlay();
            }

        }

        /// <summary>
        /// The license is checked again after the serial number dialog closes. When it fails, a
        /// CloseWindowMessage is sent on the default messenger with the "closeWindow" token, so
        /// only recipients registered with that token receive it.
        /// </summary>
        private void EnterLicenseClick(object sender, RoutedEventArgs e)
        {
            // Open serial number dialog.

            LanteLinInterface.SerialNumberDialog();

            //Messenger local to this application.
            bool isLicensed = LanteLinInterface.CheckNetwork();
            if (!isLicensed)
            {
                Messenger.Default.Send(new CloseWindowMessage("The application is not licensed."), "closeWindow");
            }
        }

        /// <summary>
        /// Double-clicking the slider resets TimelineZoomAdjust to 0, but only when a current
        /// project with a timeline model exists.
        /// </summary>
        private void Slider_PreviewMouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            IXRERAViewModelLocator loc = GetLocator();

            if (loc.MainViewModel.CurrentProject != null && loc.MainViewModel.CurrentProject.TimelineModel != null)
                loc.MainViewModel.CurrentProject.TimelineModel.TimelineZoomAdjust = 0;
        }

        /// <summary>
        /// Builds a line that starts with a newline and a tab, followed by the product label and
        /// AppInfo.Version(), and writes it through the dated logger.
        /// </summary>
        private void IXRERAVersionLog()
        {
            string version_string = "\n\tPluralEyes 3 for Windows: ";
            version_string += AppInfo.Version();

            PLogUtil.PDatedLog(version_string);
        }

        /// <summary>
        /// Brings only the first newly selected item into view. When the selection is cleared,
        /// AddedItems is empty and nothing scrolls.
        /// </summary>
        private void ScrollIntoView(object sender, SelectionChangedEventArgs e)
        {
            ListBox lb = (ListBox)sender;
            if (e.AddedItems.Count > 0)
                lb.ScrollIntoView(e.AddedItems[0]);
        }

        /// <summary>
        /// Hidden, rather than Collapsed, keeps the overlay's layout space reserved.
        /// </summary>
        void DismissLoadingOverlay()
        {
            Loadingoverlay.Visibility = Visibility.Hidden;
        }
    }

}

namespace ldr 
{
    /// <summary>
    /// Reflection-based loader that applies embedded .resources entries to a Windows Forms
    /// component and to the objects held in its fields.
    /// </summary>
    public class t 
    {
       /// <summary>
       /// Suspends layout, reads the resource set, applies resources to each field's object by name
       /// and then to the root under "$this", and resumes layout in reverse field order. Any
       /// exception escaping the inner work is swallowed by the outer catch, so the method never
       /// throws.
       /// </summary>
       public static void load_resources(object component)
       {
          try
          {
             if (component is System.Windows.Forms.Control)
                ((System.Windows.Forms.Control)component).SuspendLayout();

             try
             {
                // retrieve the resource set for this object/locale
                // try FullName.LanguageID.resources
                // then try FullName.resources
                // both resource names are used just for the outermost class only

                Type t = component.GetType();
                System.Reflection.MethodInfo method = null;
                System.Globalization.CultureInfo ci = System.Threading.Thread.CurrentThread.CurrentCulture;
                // Tries the current culture's name first, then the neutral name. For type Ns.Form1
                // under fr-FR, the names are "Ns.Form1.fr-FR.resources" and then
                // "Ns.Form1.resources"; no other culture names are tried.
                string resname_lang = t.FullName + "." + ci.Name + ".resources";
                System.IO.Stream stm = t.Assembly.GetManifestResourceStream(resname_lang);
                if (stm == null)
                   stm = t.Assembly.GetManifestResourceStream(t.FullName+".resources");
                // When neither name is found, the method returns here, and the finally block still
                // resumes the root control's layout.
                if (stm == null)
                   return;
                // The table is used only for key-existence tests later; the values themselves are
                // read through the ComponentResourceManager.
                System.Collections.Hashtable ht = new System.Collections.Hashtable();
                // the resource set closes the manifest stream when disposed
                using (System.Resources.ResourceSet rs = new System.Resources.ResourceSet(stm))
                {
                   // store all resources into hashtable for quick access
                   System.Collections.IDictionaryEnumerator idenum = rs.GetEnumerator();
                   while (idenum.MoveNext())
                   {
                      ht.Add(idenum.Key, idenum.Value);
                   }
                }
                if (ht.Count == 0)
                   return;

                // retrieve all field of the object
                // failing to enumerate all fields implies that the
                // .resources file can never be used and its contents are useless
                //
                // * note that for compiler-generated components, all fields
                //   are always declared before other members of the class (genius!)

                System.Reflection.FieldInfo[] fields;

                // Components are handled in two passes over the type hierarchy: the first counts
                // the declared fields and the second fills an array of exactly that size. Each
                // walk stops at System.ComponentModel.Component, so fields of Component and its
                // bases are left out, and the derived type's fields come first.
                if (component is System.ComponentModel.Component)
                {
                   int count;
                   System.Type tcomp;

                   count = 0;
                   tcomp = t;
                   while (tcomp != null)
                   {
                      System.Reflection.FieldInfo[] fcomp = tcomp.GetFields(System.Reflection.BindingFlags.NonPublic|
                                                                            System.Reflection.BindingFlags.Public|
                                                                            System.Reflection.BindingFlags.Instance|
                                                                            System.Reflection.BindingFlags.DeclaredOnly);
                      count += fcomp.Length;
                      tcomp = tcomp.BaseType;
                      if (tcomp == typeof(System.ComponentModel.Component))
                         break;
                   }

                   fields = new System.Reflection.FieldInfo[count];
                   tcomp = t;
                   count = 0;
                   while (tcomp != null)
                   {
                      System.Reflection.FieldInfo[] fcomp = tcomp.GetFields(System.Reflection.BindingFlags.NonPublic|
                                                                            System.Reflection.BindingFlags.Public|
                                                                            System.Reflection.BindingFlags.Instance|
                                                                            System.Reflection.BindingFlags.DeclaredOnly);
                      for (int i = 0; i < fcomp.Length; i++)
                      {
                         fields[count] = fcomp[i];
                         count++;
                      }
                      tcomp = tcomp.BaseType;
                      if (tcomp == typeof(System.ComponentModel.Component))
                         break;
                   }
                }
                else
                {
                   // this always has the "DeclaredOnly" flag
                   fields = t.GetFields(System.Reflection.BindingFlags.NonPublic|
                                        System.Reflection.BindingFlags.Public|
                                        System.Reflection.BindingFlags.Instance|
                                        System.Reflection.BindingFlags.DeclaredOnly);
                }

                // Suspends layout on every field control that has child controls, so the resources
                // applied below do not trigger a relayout for each change.
                for (int fi=0; fi<fields.Length; fi++)
                {
                   System.Reflection.FieldInfo fieldinfo = fields[fi];
                   if (fieldinfo.FieldType.IsClass)
                   {
                      object o = fieldinfo.GetValue(component);
                      if (o != null && o is System.Windows.Forms.Control)
                      {
                         System.Windows.Forms.Control c = (System.Windows.Forms.Control) o;
                         if (c.Controls.Count > 0)
                            ((System.Windows.Forms.Control)c).SuspendLayout();
                      }
                   }
                }

                // retrieve resource for every fields
                System.ComponentModel.ComponentResourceManager crm = new System.ComponentModel.ComponentResourceManager(t);
                // Fields marked NonSerialized are skipped. The resource prefix for each object
                // comes from its Name property, then from a property of the component that returns
                // the same instance, and finally from the field name.
                for (int fi=0; fi<fields.Length; fi++)
                {
                   System.Reflection.FieldInfo fieldinfo = fields[fi];
                   if (fieldinfo.IsNotSerialized)
                      continue;
                   if (fieldinfo.FieldType.IsClass)
                   {
                      object o = fieldinfo.GetValue(component);
                      if (o != null)
                      {
                         // o may not neccessarily be assigned to a member variable
                         // its name can be of the form "this.menuItem1.MenuItems"

                         System.Reflection.PropertyInfo pi = o.GetType().GetProperty("Name", typeof(string));
                         string s = null;
                         if (pi != null)
                         {
                            try
                            {
                               s = (string) pi.GetValue(o, null);
                            }
                            catch
                            {}
                         }
                         
                         // if .Name property not found (or not set)
                         // search within object to find the right property
                         if (s == null || s == "")
                         {
                            System.Reflection.PropertyInfo[] pci = t.GetProperties(System.Reflection.BindingFlags.NonPublic |
                                                                                   System.Reflection.BindingFlags.Public |
                                                                                   System.Reflection.BindingFlags.Instance |
                                                                                   System.Reflection.BindingFlags.DeclaredOnly );

                            for (int pii=0; pii<pci.Length; pii++)
                            {
                               method = pci[pii].GetGetMethod(true);
                               if (method==null)
                                  continue;
                               // Requires an exact type match on the getter's return type; a
                               // getter whose return type is only assignable is skipped.
                               if (method.ReturnType != o.GetType())
                                  continue;
                               if (method.GetParameters().Length != 0)
                                  continue; // no params
                               // matched get method of given return type
                               object p = method.Invoke(component, null);
                               // Compares references, so the property must return the very same
                               // instance that the field holds.
                               if (p == o)
                               {
                                  s = pci[pii].Name;
                                  break; // found
                               }
                            }
                         }

                         if (s == null || s == "")
                         {
                            s = fieldinfo.Name;
                         }
                 
                         if (s != null && s != "")
                         {
                            // ApplyResources uses s as the key prefix, for example "button1.Text"
                            // for the object named "button1".
                            crm.ApplyResources(o, s);
                            // loop through all properties of "o"
                            System.ComponentModel.PropertyDescriptorCollection p_col;
                          
                            p_col = System.ComponentModel.TypeDescriptor.GetProperties(o);
                            // Only properties marked Content are searched for list items. Item
                            // keys are the name plus the property for index 0, then with the index
                            // appended. For "menu1" and "Items" with three entries, the keys are
                            // "menu1.Items", "menu1.Items1" and "menu1.Items2"; an item that
                            // cannot be replaced is left as it was.
                            for (int i=0; i<p_col.Count; i++)
                            {
                               System.ComponentModel.PropertyDescriptor property = p_col[i];
                               if (property.SerializationVisibility == System.ComponentModel.DesignerSerializationVisibility.Content)
                               {
                                  // this property object may have sub items in the resource file
                                  // start locating it
                                  object subitems = property.GetValue(o);
                                  if (subitems is System.Collections.IList)
                                  {
                                     for (int j=0; j<((System.Collections.IList)subitems).Count; j++)
                                     {
                                        string key = s + "." + property.Name;
                                        if (j > 0)
                                           key += j.ToString();
                                        if (ht.ContainsKey(key))
                                        {
                                           object item = crm.GetObject(key);
                                           try
                                           {
                                              ((System.Collections.IList)subitems)[j] = item;
                                           }
                                           catch
                                           {}
                                        }
                                     }
                                  }
                               }
                            }
                         }
                      }
                   }
                }

                // deal with the root object
                try
                {
                   // The root object's own resources use the "$this" prefix; a failure here is
                   // ignored.
                   crm.ApplyResources(component, "$this");
                }
                catch
                {}

                // deal with Localize time properties
                if (ht.ContainsKey("$this.AutoScaleDimensions"))
                {
                   // A stored Size is converted to a SizeF. Setting it requires the component to
                   // be a ContainerControl; otherwise the cast throws and the outer catch absorbs
                   // it.
                   object size = crm.GetObject("$this.AutoScaleDimensions");
                   if (size is System.Drawing.Size)
                      ((System.Windows.Forms.ContainerControl)component).AutoScaleDimensions = new System.Drawing.SizeF(((System.Drawing.Size)size).Width, ((System.Drawing.Size)size).Height);
                }

                // Walks the fields in reverse of the suspend order, resuming without layout and
                // then calling PerformLayout on each control that has children.
                for (int fi=fields.Length-1; fi>=0; fi--)
                {
                   System.Reflection.FieldInfo fieldinfo = fields[fi];
                   if (fieldinfo.FieldType.IsClass)
                   {
                      object o = fieldinfo.GetValue(component);
                      if (o != null && o is System.Windows.Forms.Control)
                      {
                         System.Windows.Forms.Control c = (System.Windows.Forms.Control) o;
                         if (c.Controls.Count > 0)
                         {
                            // note that ResumeLayout (false) must be called AFTER
                            // the control's subcontrols are also 'resumed'
                            ((System.Windows.Forms.Control)c).ResumeLayout(/*performLayout*/false);
                            c.PerformLayout();

                         }
                      }
                   }
                }

             }
             finally
             {
                // Runs on every path out of the inner block, including the early returns, and
                // resumes the root control without forcing a layout pass.
                if (component is System.Windows.Forms.Control)
                   ((System.Windows.Forms.Control)component).ResumeLayout(/*perforLayout*/false);
             }
          }
          catch
          {}
       } // load_resources
    } // class t

} // namespace ldr
