/*
 * Closes the window this behavior is attached to when a CloseWindowMessage arrives on the default
 * messenger under the token held in Identifier.
 */
using IXRERAViewModel;
using IXRERAViewModel.Messages;
using System.Windows;
using System.Windows.Interactivity;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Command;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace IXRERA.Behaviours
{
    /// <summary>
    /// CloseWindowBehavior is automatically triggered by a message
    /// </summary>
    class CloseWindowBehavior
		: Behavior<FrameworkElement>
    {
		IMessenger messenger = Messenger.Default;

		protected override void OnAttached()
		{
			base.OnAttached();
			// Identifier is read only here, so it must be set before attaching; later changes do
			// not re-register.
			messenger.Register<CloseWindowMessage>(this, this.Identifier, CloseWindow);
		}

		protected override void OnDetaching()
		{
			// Unregistering uses the same token, so the messenger stops calling this behavior
			// after it detaches.
			messenger.Unregister<CloseWindowMessage>(this, this.Identifier, CloseWindow);
			base.OnDetaching();
		}

		public string Identifier { get; set; }

		void CloseWindow(CloseWindowMessage msg)
		{
			(AssociatedObject as Window).Close();
		}
    }
}
