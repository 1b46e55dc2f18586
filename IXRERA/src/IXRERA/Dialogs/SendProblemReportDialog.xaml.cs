/*
 * Asks whether to send a problem report. The confirm button opens a support web page with
 * Process.Start and sets ProceedToSendReport on the bound model, while the other button only
 * closes.
 */
using System.Diagnostics;
using System.Windows;
using IXRERAViewModel;

namespace IXRERA.Dialogs
{
    /// <summary>
    /// Interaction logic for SendProblemReportDialog.xaml
    /// </summary>
    public partial class SendProblemReportDialog : Window
    {
        public SendProblemReportDialog()
        {
            this.InitializeComponent();
        }
       
        private void Button_Click(object sender, RoutedEventArgs e) {
            ProblemReportItemModel context = this.DataContext as ProblemReportItemModel;
            // Without a ProblemReportItemModel as DataContext, no page opens and the dialog simply
            // closes.
            if (context != null) {
                Process.Start("https://www.vendor.example/store/support/submitTicket");
                context.ProceedToSendReport = true;
            }
            Close();
        }

        private void Button_Click_1(object sender, RoutedEventArgs e) {
            Close();
        }
    }
}
