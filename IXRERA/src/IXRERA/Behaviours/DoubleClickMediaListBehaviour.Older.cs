/*
 * Behaviour for a media ListBox that, on a double-click, moves the project timeline's play head to
 * the start of the selected media item's source. The ListBox's DataContext must be a BinItemModel
 * whose ParentProject owns that timeline.
 */
using System.Windows.Interactivity;
using System.Windows;
using System.Windows.Controls;

using IXRERA.TempClasses;

namespace IXRERA.Behaviours
{
    class DoubleClickMediaListBehaviour : Behavior<ListBox>
    {
        protected override void OnAttached()
        {
            base.OnAttached();
            AssociatedObject.MouseDoubleClick += AssociatedObject_DoubleClick;
        }

        void AssociatedObject_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs args)
        {
            // The event is marked handled before any check, so the double-click goes no further
            // even when nothing is selected.
            args.Handled = true;
            IXRERAViewModel.MediaItemModel mediaItem = AssociatedObject.SelectedItem as IXRERAViewModel.MediaItemModel;
            // No selection, or a selection that is not a MediaItemModel, leaves the play head
            // where it is.
            if (mediaItem == null)
            {
                 return;
            }
            
            IXRERAViewModel.BinItemModel binItem = (AssociatedObject.DataContext as IXRERAViewModel.BinItemModel);
            // The play head jumps to the source's StartUsingClipGroup time.
            binItem.ParentProject.TimelineModel.PlayHeadPositionTime = mediaItem.Source.StartUsingClipGroup;
        }

        protected override void OnDetaching()
        {
            AssociatedObject.MouseDoubleClick -= AssociatedObject_DoubleClick;
            base.OnDetaching();
        }
    }
}
