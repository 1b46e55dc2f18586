using System;
using System.Windows;
using System.Windows.Interactivity;
using System.Windows.Controls;

using GalaSoft.MvvmLight.Messaging;

using PE3Export.Messages;

namespace PE3Export.Behaviours
{
    /// <summary>
	/// This Behavior shows a MessageBox when receiving a DialogMessage
	/// that has the same identifier that is set on this Behavior.
	/// The behaviour must be applied to a framework element.
	/// </summary>
	public class MessageBoxBehavior : Behavior<FrameworkElement>
	{
		IMessenger messenger = Messenger.Default;

		#region Properties

		#region Identifier

		/// <summary>
		/// Gets or sets the Identifier associated with this instance. Any dialog message that is sent with the same
		/// identifier will be received by this instance.
		/// </summary>
		public string Identifier
		{
			get;
			set;
		}

		#endregion

		#region Caption

		/// <summary>
		/// Gets or sets the text that will be displayed in the MessageBox' caption
		/// </summary>
		public string Caption
		{
			get;
			set;
		}

		#endregion

		#region Text

		/// <summary>
		/// Gets or sets the text that will be displayed in the MessageBox
		/// </summary>
		public string Text
		{
			get;
			set;
		}

		#endregion

		#region Buttons

		/// <summary>
		/// Gets or sets an enum value that indicates which buttons must be displayed by the MessageBox
		/// </summary>
		public MessageBoxButton Buttons
		{
			get;
			set;
		}

		#endregion

		#endregion

		#region Overrides

		protected override void OnAttached()
		{
			base.OnAttached();
			this.messenger.Register<DialogMessage>(this, this.Identifier, ShowDialog);
		}

		protected override void OnDetaching()
		{
			this.messenger.Unregister<DialogMessage>(this, this.Identifier, ShowDialog);
			base.OnDetaching();
		}

		#endregion

		private void ShowDialog(DialogMessage dm)
		{
            string caption = (!String.IsNullOrEmpty(dm.Caption)) ? dm.Caption : Caption;
            string message = (!String.IsNullOrEmpty(dm.Content) ? dm.Content : Text);

			// the message's own buttons and icon, where the sender set them
			MessageBoxResult result = MessageBox.Show(message, caption, dm.Button != MessageBoxButton.OK ? dm.Button : Buttons, dm.Icon);

            if (dm.Callback != null) dm.Callback(result);
		}
	}
}
