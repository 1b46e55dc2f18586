/*
 * Attaches to a menu item so that a click opens a file dialog limited by Filter and, if the user
 * picks a file, sends its path through the default MVVM Light messenger. Subclasses can change
 * Filter and override Send to post a different message for the same click flow.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interactivity;

using Microsoft.Win32;

using GalaSoft.MvvmLight.Messaging;

using IXRERAViewModel.Messages;

namespace IXRERA.Behaviours
{
    public class OpenPremiereBehaviour:Behavior<MenuItem>
    {
        // What the dialog offers and the message the chosen file goes in: the other open behaviours set their own.
        protected string Filter = "XML Files (*.xml)|*.xml";

        protected virtual void Send(string fileName)
        {
            Messenger.Default.Send(new OpenPremiereMessage(fileName));
        }

        protected override void OnAttached()
        {
            base.OnAttached();
            base.AssociatedObject.Click += new RoutedEventHandler(AssociatedObject_Click);

        }

        private void AssociatedObject_Click(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new OpenFileDialog();

            openFileDialog.Filter = Filter;
           
            // ShowDialog returns a nullable bool, so a null result counts as cancelled and nothing
            // is sent.
            if (openFileDialog.ShowDialog() ?? false)
            {
                Send(openFileDialog.FileName);
            }
        }

        protected override void OnDetaching()
        {
            base.AssociatedObject.Click -= new RoutedEventHandler(AssociatedObject_Click);
            base.OnDetaching();
        }
    }
}
