/*
 * Attaches to a button so that a click first broadcasts its two selection flags on the default
 * messenger and then closes the window containing the button. The click handler is hooked in
 * OnAttached and unhooked in OnDetaching.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interactivity;
using GalaSoft.MvvmLight.Messaging;
using PE3Export.Messages;

namespace PE3Export.Behaviours
{
    class ClosingBehavior : Behavior<Button>
    {
        protected IMessenger messenger = Messenger.Default;

        public bool ExportSelected { get; set; }
        public bool CancelSelected { get; set; }

        protected override void OnAttached()
        {
            base.OnAttached();

            AssociatedObject.Click += new RoutedEventHandler(AssociatedObject_Click);
        }

        private void AssociatedObject_Click(object sender, RoutedEventArgs e)
        {
            // The flags are packed by position, export first, then cancel.
            ClosingMessage closingMessage = new ClosingMessage(new bool[] { ExportSelected, CancelSelected });
            // Sent before Close, so listeners receive the choice while the window still exists.
            messenger.Send<ClosingMessage>(closingMessage, ClosingMessage.Identifier );

            Window window = UIHelper.FindVisualParent<Window>(sender as Button);

            window.Close();
        }

        protected override void OnDetaching()
        {
            AssociatedObject.Click -= AssociatedObject_Click;
            base.OnDetaching();
        }
    }
}
