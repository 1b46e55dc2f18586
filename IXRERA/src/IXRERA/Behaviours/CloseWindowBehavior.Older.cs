/*
 * Behaviour that closes the window it is attached to when a CloseWindowMessage arrives on the
 * default messenger under the token held in Identifier.
 */
using System.Windows.Interactivity;
using System.Windows;

namespace IXRERA.Behaviours
{
    class CloseWindowBehavior : Behavior<FrameworkElement>
    {
        /// <summary>
        /// Used as the messenger token, so it must be set before attachment, because OnAttached
        /// registers with its value at that moment.
        /// </summary>
        public string Identifier { get; set; }

        private GalaSoft.MvvmLight.Messaging.IMessenger messenger = GalaSoft.MvvmLight.Messaging.Messenger.Default;

        protected override void OnAttached()
        {
            base.OnAttached();
            messenger.Register<IXRERAViewModel.Messages.CloseWindowMessage>(this, Identifier, CloseWindow);
        }

        protected override void OnDetaching()
        {
            messenger.Unregister<IXRERAViewModel.Messages.CloseWindowMessage>(this, Identifier, CloseWindow);
            base.OnDetaching();
        }

        /// <summary>
        /// AssociatedObject is cast to Window, so the behaviour is meant to sit on a Window itself.
        /// </summary>
        private void CloseWindow(IXRERAViewModel.Messages.CloseWindowMessage msg)
        {
            (this.AssociatedObject as Window).Close();
        }
    }
}
