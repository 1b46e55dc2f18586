/*
 * Behaviour that answers each BrowseMultiFilesMessage on the default messenger with a multi-select
 * open-file dialog. It hands the chosen paths back through the message's callback.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Interactivity;

using Microsoft.Win32;

using GalaSoft.MvvmLight.Messaging;

using IXRERAViewModel.Messages;

namespace IXRERA.Behaviours
{
    public class MultiFilesBrowseBehavior : Behavior<FrameworkElement>
    {
        protected override void OnAttached()
        {
            base.OnAttached();
            Messenger.Default.Register<BrowseMultiFilesMessage>(this, ShowDialog);
        }

        private void ShowDialog(BrowseMultiFilesMessage msg)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Multiselect = true;
            // A null Filter leaves the dialog's default filter in place.
            if (msg.Filter != null)
            {
                dlg.Filter = msg.Filter;
            }

            Nullable<bool> result = dlg.ShowDialog();
            // Comparing the nullable result with true treats both null and false as a cancel.
            if (result == true)
            {
                if (msg.Callback != null)
                {
                    // FileNames is copied into a new List, and the message's Context is passed
                    // back unchanged alongside it.
                    msg.Callback(new List<string>(dlg.FileNames), msg.Context);
                }
            }
        }

        
    }
}
