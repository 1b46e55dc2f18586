/*
 * Ties a handler to the attached list box's SelectionChanged event from attach until detach.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interactivity;

namespace IXRERA.Behaviours {
	class SelectionChangedMediaListBehaviour : Behavior<ListBox> {
		protected override void OnAttached () {
			base.OnAttached ();
			AssociatedObject.SelectionChanged += new SelectionChangedEventHandler (AssociatedObject_SelectionChanged);
		}

		void AssociatedObject_SelectionChanged (object sender, SelectionChangedEventArgs e) {

		}

		protected override void OnDetaching () {
			// A fresh delegate still removes the earlier one, because delegates compare equal by
			// target and method.
			AssociatedObject.SelectionChanged -= new SelectionChangedEventHandler (AssociatedObject_SelectionChanged);
			base.OnDetaching ();
		}
	}
}
