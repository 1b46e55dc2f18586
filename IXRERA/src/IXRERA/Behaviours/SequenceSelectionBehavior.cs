/*
 * Opens a modal SequenceSelectionDialog whenever a SequenceSelectionMessage arrives on the shared
 * MVVM Light messenger. OnAttached registers DisplayDialog and OnDetaching removes it. The dialog
 * binds to msg.Content, centered on the main window, and anything chosen in it travels back only
 * through that bound object.
 */
namespace IXRERA.Behaviours
{
    using System.Windows;
    using System.Windows.Interactivity;

    using GalaSoft.MvvmLight.Messaging;

    using IXRERA.Dialogs;
    using IXRERAViewModel.Messages;

    class SequenceSelectionBehavior : Behavior<FrameworkElement>
    {
        private readonly IMessenger messenger = Messenger.Default;

        protected override void OnAttached()
        {
            base.OnAttached();

            this.messenger.Register<SequenceSelectionMessage>(this, this.DisplayDialog);
        }

        protected override void OnDetaching()
        {
            this.messenger.Unregister<SequenceSelectionMessage>(this, this.DisplayDialog);

            base.OnDetaching();
        }

        void DisplayDialog(SequenceSelectionMessage msg)
        {
            var dlg = new SequenceSelectionDialog
            {
                Owner = Application.Current.MainWindow,
                DataContext = msg.Content,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };

            // ShowDialog blocks until the dialog closes; its result is not read.
            dlg.ShowDialog();
        }
    }
}
