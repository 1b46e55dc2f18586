using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interactivity;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Command;
using Microsoft.Win32;

namespace IXRERA.Behaviours
{
	public class MultiFilesBrowseBehavior 
		: Behavior<FrameworkElement>
	{
		protected override void OnAttached()
		{
			base.OnAttached();
			Messenger.Default.Register<IXRERAViewModel.Messages.BrowseMultiFilesMessage>(this, ShowDialog);
			// the view models ask for media under this message
			Messenger.Default.Register<IXRERAViewModel.Messages.BrowseFilesFoldersMessage>(this, ShowDialog);
		}

		private void ShowDialog(IXRERAViewModel.Messages.BrowseFilesFoldersMessage msg)
		{
			var dlg = new OpenFileDialog();
			dlg.Multiselect = true;
			dlg.Title = msg.Title;
			string patterns = string.Join(";", System.Linq.Enumerable.Select(msg.AllowedExtensions, ext => "*" + ext));
			dlg.Filter = "Media Files (" + patterns + ")|" + patterns + "|All files (*.*)|*.*";

			if (dlg.ShowDialog() == true)
			{
				var paths = new List<string>(dlg.FileNames);
				// the sender's check that the selection holds media it can add
				if (msg.ValidateSelection != null && !msg.ValidateSelection(paths)) { return; }
				if (msg.Callback != null)
				{
					msg.Callback(paths, msg.Context);
				}
			}
		}

		private void ShowDialog(IXRERAViewModel.Messages.BrowseMultiFilesMessage msg)
		{
			// Configure open file dialog box.
			var dlg = new OpenFileDialog();
			dlg.Multiselect = true;
			// A null filter keeps the dialog's default filter.
			if (msg.Filter != null) { dlg.Filter = msg.Filter; }

			var result = dlg.ShowDialog(); // Show open file dialog box

			// Process open file dialog box results 
			if (result == true)
			{
				// Invoke callback
				if (msg.Callback != null)
				{
					// The paths are copied into a new list. msg.Context is passed back unchanged
					// so the sender can match the reply to its request.
					msg.Callback(new List<string>(dlg.FileNames), msg.Context);
				}
			}
		}
	}
}
