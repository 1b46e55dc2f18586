/*
 * Opens the start-help dialog for each start-help message on the default messenger while the
 * behaviour is attached. After the dialog closes, it stores the state of the dialog's hide-help
 * check box in the message's preferences under the message's key.
 */
using System.Windows;
using GalaSoft.MvvmLight.Messaging;
using IXRERA.Dialogs;
using System.Windows.Interactivity;
using IXRERAViewModel;
using IXRERAViewModel.Messages;

namespace IXRERA.Behaviours {
	public class StartHelpBehaviour : Behavior<FrameworkElement> {
		private IMessenger messenger = Messenger.Default;

		protected override void OnAttached () {
			base.OnAttached ();
			this.messenger.Register<StartHelpMessage>(this, DisplayDialog);
		}

		protected override void OnDetaching () {
			this.messenger.Unregister<StartHelpMessage>(this, DisplayDialog);
			base.OnDetaching ();
		}

		private void DisplayDialog(StartHelpMessage msg) {
            StartHelpDialog dlg = new StartHelpDialog(msg.Content) {Owner = Application.Current.MainWindow, WindowStartupLocation = WindowStartupLocation.CenterOwner};
		    dlg.ShowDialog();
            // The choice is saved only when both the preferences store and the key are present.
            if (msg.Content.Preferences != null && msg.Content.PreferenceKey != null)
		    {
		        msg.Content.Preferences.SetValueForKey(new BoolAsObject(dlg.HideHelpCheckBox.IsChecked.Value), msg.Content.PreferenceKey);
            }
		}
	}
}
