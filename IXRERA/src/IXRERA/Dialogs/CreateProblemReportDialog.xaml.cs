/*
 * Shows a problem report description for editing. Save sets ProceedToCreateReport on the bound
 * ProblemReportItemModel, while Cancel closes and leaves that flag unchanged.
 */
using System;
using System.Windows;
using IXRERAViewModel;

namespace IXRERA.Dialogs
{
    /// <summary>
    /// Interaction logic for CreateProblemReportDialog.xaml
    /// </summary>
    public partial class CreateProblemReportDialog : Window {
        public CreateProblemReportDialog() {
            InitializeComponent();
        }

        private void Window_ContentRendered(object sender, EventArgs e) {
            // Once the dialog is rendered, select the text up to and including the first '>' so
            // that typing replaces it. For "<describe> rest" the '>' is at index 9, so the first
            // 10 characters are selected; a '>' at index 0, or none at all, selects nothing.
            int index = textBoxDescription.Text.IndexOf('>');
            if (index > 0) {
                textBoxDescription.Select(0, index + 1);
            }
        }
        private void buttonSave_Click(object sender, RoutedEventArgs e) {
            ProblemReportItemModel context = this.DataContext as ProblemReportItemModel;
            if (context != null) {
                context.ProceedToCreateReport = true;
            }
            Close();
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e) {
            Close();
        }
    }
}
