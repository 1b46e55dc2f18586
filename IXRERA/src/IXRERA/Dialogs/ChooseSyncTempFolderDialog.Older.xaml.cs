/*
 * Lets the user pick a folder for temporary files and checks it before Apply can be used. The
 * SyncTempFolderSelectionData passed in becomes the DataContext, and Browse writes the chosen path
 * back into it. The constructor, the second radio button and text edits all go through
 * CheckFolderPath, which sets the warning text, warning icon and Apply button together. The first
 * radio button clears the warning and enables Apply without checking anything. Apply closes with a
 * true dialog result, Cancel with false.
 */
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.WindowsAPICodePack.Shell;
using PrileFen;
using IXRERA;
using IXRERAViewModel.Messages;
using ShellLibrary = Microsoft.WindowsAPICodePack.Shell.ShellLibrary;

namespace IXRERA.Dialogs
{
    /// <summary>
    /// Interaction logic for ChooseSyncTempFolderDialog.xaml
    /// </summary>
    public partial class ChooseSyncTempFolderDialog : Window
    {
        public ChooseSyncTempFolderDialog(SyncTempFolderSelectionData data)
        {
            InitializeComponent();

            // hide warning icon
            WarningIcon.Visibility = Visibility.Hidden;
            ApplyButton.IsEnabled = true;
            
            // bind data model
            DataContext = data;

            // Only check the path on open when the selected path is in use; otherwise Apply stays
            // enabled as set above.
            if (data.UseSelectedPath)
            {
                CheckFolderPath(data.SyncTempFolderPath);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            // open folder browser from winforms
            System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
            dialog.Description = "Select a folder for temporary files";

            SyncTempFolderSelectionData ctx = (SyncTempFolderSelectionData)DataContext;

            // Preselect the current path only if it exists as a folder, so the browser never
            // starts at a missing location.
            if (System.IO.Directory.Exists(ctx.SyncTempFolderPath))
            {
                dialog.SelectedPath = ctx.SyncTempFolderPath;
            }
            System.Windows.Forms.DialogResult result = dialog.ShowDialog();
            if (result == System.Windows.Forms.DialogResult.OK)
            {
                ctx.SyncTempFolderPath = dialog.SelectedPath;
                CheckFolderPath(ctx.SyncTempFolderPath);
            }
        }

        private void CheckFolderPath(string path)
        {
            bool isDir = true;
            bool isWriteable = true;
            // A null or empty path, or one naming an existing file, is reported as not a folder.
            if (string.IsNullOrEmpty(path) || System.IO.File.Exists(path))
            {
                isDir = false;
            }
            else if (!System.IO.Directory.Exists(path))
            {
                // A path that does not exist yet is judged by its nearest existing ancestor. For
                // C:\a\b where only C:\ exists, this recurses to C:\a and then to C:\, and the
                // writeability of C:\ sets the UI; the return keeps that deeper call's result.
                string parent = System.IO.Path.GetDirectoryName(path);
                if (parent == null)
                {
                    // A missing path with no parent, such as an absent drive root, counts as not
                    // writeable.
                    isWriteable = false;
                }
                else
                {
                    CheckFolderPath(parent);
                    return;
                }
            }
            else
            {
                isWriteable = WELSATROUtil.IsFolderWriteable(path);
            }

			if (!isDir)
            {
                WarningText.Content = "This path is not a folder.";
            }
            else if (!isWriteable)
            {
                WarningText.Content = "This folder is not writeable";
            }
            else
            {
                WarningText.Content = null;
            }

            // The warning text doubles as the validity flag: Apply is enabled exactly when no
            // warning is shown.
            WarningIcon.Visibility = (WarningText.Content == null) ? Visibility.Hidden : Visibility.Visible;
            ApplyButton.IsEnabled = (null == WarningText.Content);
        }

        private void radioButton1_Checked(object sender, RoutedEventArgs e)
        {
            // reset warning text
            ApplyButton.IsEnabled = true;
            WarningIcon.Visibility = Visibility.Hidden;
            WarningText.Content = null;
        }

        private void radioButton2_Checked(object sender, RoutedEventArgs e)
        {
            // validate
            SyncTempFolderSelectionData ctx = (SyncTempFolderSelectionData)DataContext;
            CheckFolderPath(ctx.SyncTempFolderPath);
        }

        private void FolderPath_Changed(object sender, RoutedEventArgs e)
        {
            // Checks the text box contents directly rather than the path held on the data object.
            CheckFolderPath(FolderPathTextBox.Text);
        }
    }
}
