using System.Diagnostics;
using System.Windows;
using IXRERAViewModel;

namespace IXRERA.Dialogs
{
    /// <summary>
    /// Tells the user of an Express edition limit, with a link to the full version.
    /// </summary>
    public partial class LimitedEditionDialog : Window
    {
        public LimitedEditionDialog(LimitedEditionDialogViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = (LimitedEditionDialogViewModel)DataContext;
            Process.Start(viewModel.LinkURL);
            Close();
        }

        private void buttonOK_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
