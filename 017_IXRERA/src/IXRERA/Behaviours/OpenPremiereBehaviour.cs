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

        protected override void OnAttached()
        {
            base.OnAttached();
            base.AssociatedObject.Click += new RoutedEventHandler(AssociatedObject_Click);

        }

        private void AssociatedObject_Click(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new OpenFileDialog();

            openFileDialog.Filter = "XML Files (*.xml)|*.xml";
           
            if (openFileDialog.ShowDialog() ?? false)
            {
                Messenger.Default.Send(new OpenPremiereMessage(openFileDialog.FileName));
            }
        }

        protected override void OnDetaching()
        {
            base.AssociatedObject.Click -= new RoutedEventHandler(AssociatedObject_Click);
            base.OnDetaching();
        }
    }
}
