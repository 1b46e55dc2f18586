using System.Windows;
using System.Windows.Interactivity;
using GalaSoft.MvvmLight.Messaging;
using IXRERAViewModel.Messages;

namespace IXRERA.Behaviours
{
	/// <summary>
	/// Shows a folder browser when a BrowseDirectoryMessage is sent with the Identifier token; the chosen
	/// folder is put in SelectedDirectory (left null on cancel), which the sender reads after sending.
	/// </summary>
	public class BrowseDirectoryBehaviour : Behavior<FrameworkElement>
	{
		IMessenger messenger = Messenger.Default;

		public string Identifier { get; set; }

		protected override void OnAttached()
		{
			base.OnAttached();
			messenger.Register<BrowseDirectoryMessage>(this, this.Identifier, ShowDialog);
		}

		protected override void OnDetaching()
		{
			messenger.Unregister<BrowseDirectoryMessage>(this, this.Identifier, ShowDialog);
			base.OnDetaching();
		}

		private void ShowDialog(BrowseDirectoryMessage msg)
		{
			var dialog = new System.Windows.Forms.FolderBrowserDialog();
			dialog.Description = msg.Title;
			if (System.IO.Directory.Exists(msg.RootDirectory))
			{
				dialog.SelectedPath = msg.RootDirectory;
			}

			if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				msg.SelectedDirectory = dialog.SelectedPath;
			}
		}
	}
}
