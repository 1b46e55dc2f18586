using IXRERAViewModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interactivity;

namespace IXRERA.Behaviours
{
	/// <summary>
	/// Sorts out keyboard shortcuts for media list box
	/// </summary>
	public class MediaListKeyboardBehaviour : Behavior<FrameworkElement>
	{
		protected override void OnAttached()
		{
			base.OnAttached();
			// PreviewKeyDown tunnels, so Ctrl+A reaches this before the focused child handles it.
			AssociatedObject.PreviewKeyDown += AssociatedObject_KeyDown;
		}

		protected override void OnDetaching()
		{
			AssociatedObject.PreviewKeyDown -= AssociatedObject_KeyDown;
			base.OnDetaching();
		}


		/// <summary>
		/// Matches plain Ctrl only, so Ctrl+Shift+A does not match. The DataContext must be a
		/// BinItemModel because the direct cast throws otherwise.
		/// </summary>
		private void AssociatedObject_KeyDown(object sender, KeyEventArgs args)
		{
			// ctrl + a
			if (Keyboard.Modifiers == ModifierKeys.Control && args.Key == Key.A)
			{
				// this is the background view model object
				var vm = (BinItemModel)AssociatedObject.DataContext;
				vm.SelectAll(true);
			}
		}
	}
}
