using System.Diagnostics;
using System.Windows;
using IXRERAViewModel;

namespace IXRERA.Dialogs
{
    /// <summary>
    /// Help shown after media prep or sync (short or unsynced clips); StartHelpBehaviour stores
    /// HideHelpCheckBox under the view model's preference key.
    /// </summary>
    public partial class StartHelpDialog : Window
    {
        public StartHelpDialog(StartHelpViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = (StartHelpViewModel)DataContext;
            Process.Start(viewModel.LinkURL);
        }

        private void buttonOK_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
