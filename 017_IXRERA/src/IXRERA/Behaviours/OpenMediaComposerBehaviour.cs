using System.Windows;
using System.Windows.Controls;
using System.Windows.Interactivity;

using Microsoft.Win32;

using GalaSoft.MvvmLight.Messaging;

using IXRERAViewModel.Messages;

namespace IXRERA.Behaviours
{
    /// <summary>
    /// The attached menu item asks for a Media Composer AAF file and sends it to the view model for import.
    /// </summary>
    public class OpenMediaComposerBehaviour : Behavior<MenuItem>
    {
        protected override void OnAttached()
        {
            base.OnAttached();
            base.AssociatedObject.Click += new RoutedEventHandler(AssociatedObject_Click);
        }

        private void AssociatedObject_Click(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new OpenFileDialog();

            openFileDialog.Filter = "AAF Files (*.aaf)|*.aaf";

            if (openFileDialog.ShowDialog() ?? false)
            {
                Messenger.Default.Send(new OpenMediaComposerMessage(openFileDialog.FileName));
            }
        }

        protected override void OnDetaching()
        {
            base.AssociatedObject.Click -= new RoutedEventHandler(AssociatedObject_Click);
            base.OnDetaching();
        }
    }
}
