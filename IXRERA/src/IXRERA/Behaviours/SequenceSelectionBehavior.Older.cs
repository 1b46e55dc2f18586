/*
 * Shows a modal sequence-selection dialog, centred over the main window, whenever a
 * sequence-selection message arrives on the default messenger. The message content becomes the
 * dialog's data context. Registration begins on attach and is removed on detach, so a detached
 * behaviour opens no more dialogs.
 */
using System.Windows;
using System.Windows.Interactivity;
using GalaSoft.MvvmLight.Messaging;
using IXRERA.Dialogs;
using IXRERAViewModel;
using IXRERAViewModel.Messages;

namespace IXRERA.Behaviours
{
    class SequenceSelectionBehavior : Behavior<FrameworkElement>
    {
        private IMessenger messenger = Messenger.Default;

        protected override void OnAttached()
        {
            base.OnAttached();
            messenger.Register<SequenceSelectionMessage>(this, DisplayDialog);
        }

        protected override void OnDetaching()
        {
            messenger.Unregister<SequenceSelectionMessage>(this, DisplayDialog);
            base.OnDetaching();
        }

        private void DisplayDialog(SequenceSelectionMessage msg)
        {
            SequenceSelectionDialog dlg = new SequenceSelectionDialog {Owner = Application.Current.MainWindow, DataContext = msg.Content, WindowStartupLocation = WindowStartupLocation.CenterOwner};
            dlg.ShowDialog();
        }
    }
}
