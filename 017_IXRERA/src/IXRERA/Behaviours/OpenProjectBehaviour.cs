using System.Windows;
using System.Windows.Controls;
using System.Windows.Interactivity;

using Microsoft.Win32;

using GalaSoft.MvvmLight.Messaging;

using IXRERAViewModel.Messages;

namespace IXRERA.Behaviours
{
    public class OpenProjectBehaviour:Behavior<MenuItem>
    {

        protected override void OnAttached()
        {
            base.OnAttached();
            base.AssociatedObject.Click += new RoutedEventHandler(AssociatedObject_Click);

        }

        private void AssociatedObject_Click(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new OpenFileDialog();

            openFileDialog.Filter = "PE3 Project (*.pe3)|*.pe3|All files (*.*)|*.*";
           
            if (openFileDialog.ShowDialog() ?? false)
            {
                Messenger.Default.Send(new FileOpenMessage(openFileDialog.FileName));
            }
        }

        protected override void OnDetaching()
        {
            base.AssociatedObject.Click -= new RoutedEventHandler(AssociatedObject_Click);
            base.OnDetaching();
        }
    }
}
