/*
 * Behaviour that, while attached, shows a modal LimitedEditionDialog for each
 * LimitedEditionDialogMessage on the default messenger. The dialog is owned by and centred on the
 * main window, and it is built from the message's Content.
 */
using System.Windows.Interactivity;
using System.Windows;

namespace IXRERA.Behaviours
{
    public class LimitedEditionDialogBehaviour : Behavior<FrameworkElement>
    {
        private GalaSoft.MvvmLight.Messaging.IMessenger messenger = GalaSoft.MvvmLight.Messaging.Messenger.Default;

        protected override void OnAttached()
        {
            base.OnAttached();
            messenger.Register<IXRERAViewModel.Messages.LimitedEditionDialogMessage>(this, DisplayDialog);
        }

        protected override void OnDetaching()
        {
            // The unregister call mirrors the registration, so a detached behaviour receives no
            // further messages.
            messenger.Unregister<IXRERAViewModel.Messages.LimitedEditionDialogMessage>(this, DisplayDialog);
            base.OnDetaching();
        }

        private void DisplayDialog(IXRERAViewModel.Messages.LimitedEditionDialogMessage msg)
        {
            Dialogs.LimitedEditionDialog limitedDialog = new Dialogs.LimitedEditionDialog(msg.Content)
            {
                Owner = System.Windows.Application.Current.MainWindow,
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner
            };
            // The handler blocks until the dialog closes, and it reports no result back to the
            // sender of the message.
            limitedDialog.ShowDialog();
        }
    }
}
