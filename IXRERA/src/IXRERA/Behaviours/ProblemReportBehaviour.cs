/*
 * Turns a ProblemReportMessage from the shared MVVM Light messenger into a modal dialog for
 * creating or sending a problem report. OnAttached registers DisplayDialog for the message type
 * and OnDetaching removes it. DisplayDialog picks the dialog from ReportAction, binds it to the
 * message's report, and calls the message's callback once the dialog closes.
 */
namespace IXRERA.Behaviours
{
    using System.Windows;
    using System.Windows.Interactivity;

    using GalaSoft.MvvmLight.Messaging;

    using IXRERA.Dialogs;
    using IXRERAViewModel.Messages;

    class ProblemReportBehaviour : Behavior<FrameworkElement>
    {
        /// <summary>
        /// Messenger.Default is one process-wide instance, so any view model sending a
        /// ProblemReportMessage reaches every attached instance of this behaviour.
        /// </summary>
        private readonly IMessenger messenger = Messenger.Default;

        protected override void OnAttached()
        {
            base.OnAttached();

            this.messenger.Register<ProblemReportMessage>(this, this.DisplayDialog);
        }

        protected override void OnDetaching()
        {
            // Unregistering stops the shared messenger from calling into a behaviour that has been
            // removed.
            this.messenger.Unregister<ProblemReportMessage>(this, this.DisplayDialog);

            base.OnDetaching();
        }

        /// <summary>
        /// Any ReportAction other than Create or Send shows no dialog and never invokes the
        /// callback.
        /// </summary>
        private void DisplayDialog(ProblemReportMessage msg)
        {
            // Create the Dialogue Box
            if (msg.ReportAction == ProblemReportMessage.ReportActionType.Create)
            {
                // The dialog binds directly to msg.ProblemReport, so edits made in it land in the
                // same object later handed to the callback.
                var dlg = new CreateProblemReportDialog
                {
                    Owner = Application.Current.MainWindow,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    DataContext = msg.ProblemReport,
                };

                // Display dialog
                dlg.ShowDialog();

                // Call call back function
                msg.Callback(msg.ProblemReport, msg.Context);
            }
            else if (msg.ReportAction == ProblemReportMessage.ReportActionType.Send)
            {
                // Create the Dialogue Box
                var dlg = new SendProblemReportDialog
                {
                    Owner = Application.Current.MainWindow,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    DataContext = msg.ProblemReport,
                };

                // Display dialog
                dlg.ShowDialog();

                // Call call back function
                msg.Callback(msg.ProblemReport, msg.Context);    
            }
        }
    }
}
