/*
 * Lets a view model ask for a temporary sync folder by sending a message. While attached, the
 * behaviour listens on the default messenger and shows a dialog centred on the main window. It
 * calls back with the message content only when the dialog is confirmed.
 */
using GalaSoft.MvvmLight.Messaging;
using IXRERA.Dialogs;
using System.Windows;
using System.Windows.Interactivity;

namespace IXRERA.Behaviours
{
	internal class ChooseSyncTempFolderBehaviour 
		: Behavior<FrameworkElement>
	{
		private IMessenger messenger = Messenger.Default;

		protected override void OnAttached()
		{
			base.OnAttached();

			messenger.Register<IXRERAViewModel.Messages.ChooseSyncTempFolderMessage>(this, DisplayDialog);
		}

		protected override void OnDetaching()
		{
			// Unregistering pairs with the registration in OnAttached, so a detached behaviour
			// stops opening dialogs.
			messenger.Unregister<IXRERAViewModel.Messages.ChooseSyncTempFolderMessage>(this, DisplayDialog);

			base.OnDetaching();
		}

		private void DisplayDialog(IXRERAViewModel.Messages.ChooseSyncTempFolderMessage msg)
		{
			var dlg = new ChooseSyncTempFolderDialog(msg.Content)
			{
				Owner = Application.Current.MainWindow,
				WindowStartupLocation = WindowStartupLocation.CenterOwner
			};

			var result = dlg.ShowDialog();

			// ShowDialog returns a nullable bool, so a cancelled or closed dialog gives false or
			// null and the callback is skipped.
			if (result.HasValue && result.Value)
			{
				msg.Callback(msg.Content);
			}
		}
	}
}
