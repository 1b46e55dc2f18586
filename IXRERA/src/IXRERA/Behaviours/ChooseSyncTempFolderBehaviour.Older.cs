/*
 * Behaviour that, while attached, listens on the default MVVM Light messenger for
 * ChooseSyncTempFolderMessage and answers each one with a modal folder dialog owned by and centred
 * on the main window. The message carries both the content given to the dialog and the callback
 * that is run afterwards.
 */
using System.Windows.Interactivity;
using System.Windows;

namespace IXRERA.Behaviours
{
    class ChooseSyncTempFolderBehaviour : Behavior<FrameworkElement>
    {
        private GalaSoft.MvvmLight.Messaging.IMessenger messenger = GalaSoft.MvvmLight.Messaging.Messenger.Default;

        protected override void OnAttached()
        {
            base.OnAttached();
            messenger.Register<IXRERAViewModel.Messages.ChooseSyncTempFolderMessage>(this, DisplayDialog);
        }

        protected override void OnDetaching()
        {
            // Unregistering with the same recipient and handler used in OnAttached stops the
            // messenger from calling into a detached behaviour.
            messenger.Unregister<IXRERAViewModel.Messages.ChooseSyncTempFolderMessage>(this, DisplayDialog);
            base.OnDetaching();
        }

        private void DisplayDialog(IXRERAViewModel.Messages.ChooseSyncTempFolderMessage msg)
        {
            Dialogs.ChooseSyncTempFolderDialog dialog = new Dialogs.ChooseSyncTempFolderDialog(msg.Content)
            {
                Owner = System.Windows.Application.Current.MainWindow,
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner
            };
            bool? results = dialog.ShowDialog();
            // ShowDialog yields null or false when the dialog is cancelled, so the callback runs
            // only on an explicit true.
            if (results.HasValue && results.Value == true)
            {
                // The callback receives the same Content object that was passed to the dialog's
                // constructor.
                msg.Callback.Invoke(msg.Content);
            }
        }
    }
}
