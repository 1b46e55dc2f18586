/*
 * Moves the timeline play head to the start of a media item when the item is double-clicked in a
 * list whose data context is a bin.
 */
using IXRERAViewModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interactivity;

namespace IXRERA.Behaviours
{
	internal class DoubleClickMediaListBehaviour
		: Behavior<ListBox>
	{
		protected override void OnAttached()
		{
			base.OnAttached();
			AssociatedObject.MouseDoubleClick += AssociatedObject_DoubleClick;
		}

		private void AssociatedObject_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs args)
		{
			// Marked handled before any checks, so the double-click stops here even when no media
			// item is selected.
			args.Handled = true;
			
			var item = AssociatedObject.SelectedItem as MediaItemModel;
			if (item == null) { return; }

			var bin = AssociatedObject.DataContext as BinItemModel;
			// Goes from the bin to its parent project's timeline and sets the play head to the
			// source's StartUsingClipGroup time.
			bin.ParentProject.TimelineModel.PlayHeadPositionTime = item.Source.StartUsingClipGroup;
		}

		protected override void OnDetaching()
		{
			AssociatedObject.MouseDoubleClick -= AssociatedObject_DoubleClick;
			base.OnDetaching();
		}
	}
}
