/*
 * Runs a modal dialog for picking a folder for temporary files, bound to a
 * SyncTempFolderSelectionData object that the dialog reads and updates. Construction, browsing,
 * typing and the second radio button all pass the path through CheckFolderPath, which sets the
 * warning text and, from it, the warning icon and the Apply button. The first radio button clears
 * them instead. Apply and Cancel close the window with a true or false DialogResult.
 */
using System.Windows;
using System.Windows.Controls;
using System.IO;

using IXRERAViewModel.Messages;

using PrileFen;

namespace IXRERA.Dialogs
{
    public partial class ChooseSyncTempFolderDialog : Window
    {
        public ChooseSyncTempFolderDialog(SyncTempFolderSelectionData data)
        {
            InitializeComponent();

            this.WarningIcon.Visibility = Visibility.Hidden;
            this.ApplyButton.IsEnabled = true;

            this.DataContext = data;
            if (data.UseSelectedPath)
            {
                this.CheckFolderPath(data.SyncTempFolderPath);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            this.Close();
        }

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            this.Close();
        }

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            var folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
            folderBrowserDialog.Description = "Select a folder for temporary files";

            var data = (SyncTempFolderSelectionData)this.DataContext;

            if (Directory.Exists(data.SyncTempFolderPath))
            {
                folderBrowserDialog.SelectedPath = data.SyncTempFolderPath;
            }

            var result = folderBrowserDialog.ShowDialog(); 
            if (result == System.Windows.Forms.DialogResult.OK)
            {
                data.SyncTempFolderPath = folderBrowserDialog.SelectedPath;
                this.CheckFolderPath(data.SyncTempFolderPath);
            }
        }

        /// <summary>
        /// A missing folder is checked by climbing to its nearest existing ancestor, so a path that
        /// does not exist yet is accepted if that ancestor is writable. Example: for C:\a\b where
        /// only C:\a exists, the check repeats on C:\a and tests that folder.
        /// </summary>
        private void CheckFolderPath(string path)
        {
            var pathIsFolder = true;
            var folderIsWritable = true;

            if (string.IsNullOrEmpty(path) || File.Exists(path))
            {
                pathIsFolder = false;
            }
            else if (!Directory.Exists(path))
            {
                var containingFolder = Path.GetDirectoryName(path);
                if (containingFolder == null)
                {
                    // No parent is left, as with a missing drive root, so the path is reported as
                    // not writable.
                    folderIsWritable = false;
                }
                else
                {
                    //use recursion to find the closest path upwards
                    this.CheckFolderPath(containingFolder);
                    // The recursive call has already set the warning state, so this call must not
                    // overwrite it.
                    return;
                }
            }
            else
            {
                folderIsWritable = WELSATROUtil.IsFolderWriteable(path);
            }

            if (!pathIsFolder)
            {
                this.WarningText.Content = "This path is not a folder.";
            }
            else if (!folderIsWritable)
            {
                this.WarningText.Content = "This folder is not writeable";
            }
            else
            {
                this.WarningText.Content = null;
            }

            // The warning text is the single switch here: no text hides the icon and enables
            // Apply.
            this.WarningIcon.Visibility = (null == this.WarningText.Content) ? Visibility.Hidden : Visibility.Visible;
            this.ApplyButton.IsEnabled = (null == this.WarningText.Content);

        }

        /// <summary>
        /// Clears any warning and enables Apply, whatever the current path holds.
        /// </summary>
        private void radioButton1_Checked(object sender, RoutedEventArgs e)
        {
            this.ApplyButton.IsEnabled = true;
            this.WarningIcon.Visibility = Visibility.Hidden;
            this.WarningText.Content = null;
        }

        private void radioButton2_Checked(object sender, RoutedEventArgs e)
        {
            var data = (SyncTempFolderSelectionData)this.DataContext;
            this.CheckFolderPath(data.SyncTempFolderPath);
        }

        private void FolderPath_Changed(object sender, RoutedEventArgs e)
        {
            this.CheckFolderPath(this.FolderPathTextBox.Text);
        }
    }
}
