/*
 * Turns problem-report messages from the shared default messenger into modal dialogs owned by the
 * main window while the behaviour is attached. A create or send request opens the matching dialog
 * bound to the message's report. When that dialog closes, the message's callback receives the
 * report and its context. Any other action value shows nothing and skips the callback.
 */
using System.Windows;
using System.Windows.Interactivity;
using GalaSoft.MvvmLight.Messaging;
using IXRERA.Dialogs;
using IXRERAViewModel.Messages;

namespace IXRERA.Behaviours
{
    class ProblemReportBehaviour : Behavior<FrameworkElement>
    {
        private IMessenger messenger = Messenger.Default;


        protected override void OnAttached()
        {
            base.OnAttached();
            messenger.Register<ProblemReportMessage>(this, DisplayDialog);
        }

        protected override void OnDetaching()
        {
            messenger.Unregister<ProblemReportMessage>(this, DisplayDialog);
            base.OnDetaching();
        }

        private void DisplayDialog(ProblemReportMessage msg)
        {
            if (msg.ReportAction == ProblemReportMessage.ReportActionType.CreateReport)
            {
                var dlg = new CreateProblemReportDialog()
                              {
                                  Owner = Application.Current.MainWindow,
                                  WindowStartupLocation = WindowStartupLocation.CenterOwner,
                                  DataContext = msg.ProblemReport
                              };
                dlg.ShowDialog();
                // ShowDialog blocks until the dialog closes, and its result is not checked, so the
                // callback runs however the dialog was closed.
                msg.Callback.Invoke(msg.ProblemReport, msg.Context);
            }
            else if (msg.ReportAction == ProblemReportMessage.ReportActionType.SendReport)
            {
                var dlg = new SendProblemReportDialog()
                              {
                                  Owner = Application.Current.MainWindow,
                                  WindowStartupLocation = WindowStartupLocation.CenterOwner,
                                  DataContext = msg.ProblemReport
                              };
                dlg.ShowDialog();
                msg.Callback.Invoke(msg.ProblemReport, msg.Context);
            }
        }
    }
}
