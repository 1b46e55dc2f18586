/*
 * Turns a ListBox into a drop target for files and folders dragged from the shell. DragEnter
 * decides once whether the target project will accept the dropped paths, DragOver only reports
 * that cached answer as Copy or None, and Drop rebuilds the same info and passes it to the
 * project. DroppedMediaInfo is the shared step that works out the target bin and project from the
 * pointer position and the list's DataContext.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interactivity;

using IXRERAViewModel;

namespace IXRERA.Behaviours
{
    /// <summary>
    /// Takes files and folders dropped from the desktop on the bins list or the media list: they go
    /// to the bin they are dropped on (the bin under the pointer, or the bin the media list shows),
    /// else to the project.
    /// </summary>
    public class DropMediaBehaviour : Behavior<ListBox>
    {
        /// <summary>
        /// Set in DragEnter and read by DragOver and Drop, so the acceptance test runs once per
        /// drag rather than on every mouse move.
        /// </summary>
        private bool m_willReceive;

        protected override void OnAttached()
        {
            base.OnAttached();
            AssociatedObject.AllowDrop = true;
            AssociatedObject.DragEnter += AssociatedObject_DragEnter;
            AssociatedObject.DragOver += AssociatedObject_DragOver;
            AssociatedObject.Drop += AssociatedObject_Drop;
        }

        private BinItemModel.NewMediaFilesInfo DroppedMediaInfo(DragEventArgs e, out ProjectItemModel project)
        {
            BinItemModel bin = AssociatedObject.DataContext as BinItemModel;
            // Maps the element under the pointer to its ListBoxItem. An item whose DataContext is
            // a bin overrides the bin taken from the list itself.
            ListBoxItem item = ItemsControl.ContainerFromElement(AssociatedObject, e.OriginalSource as DependencyObject) as ListBoxItem;
            if (item != null && item.DataContext is BinItemModel)
                bin = (BinItemModel)item.DataContext;
            // The project comes from the bin when there is one, otherwise from the list's
            // DataContext. With neither, or with no file paths in the data, null is returned and
            // the drop is refused.
            project = bin != null ? bin.ParentProject : AssociatedObject.DataContext as ProjectItemModel;

            string[] paths = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (project == null || paths == null)
                return null;
            return new BinItemModel.NewMediaFilesInfo(bin != null ? bin.Source.Index : -1, -1, new List<string>(paths), false);
        }

        private void AssociatedObject_DragEnter(object sender, DragEventArgs e)
        {
            ProjectItemModel project;
            BinItemModel.NewMediaFilesInfo info = DroppedMediaInfo(e, out project);
            m_willReceive = info != null && project.WillReceiveDroppedFiles(info);
            AssociatedObject_DragOver(sender, e);
        }

        private void AssociatedObject_DragOver(object sender, DragEventArgs e)
        {
            e.Effects = m_willReceive ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private void AssociatedObject_Drop(object sender, DragEventArgs e)
        {
            ProjectItemModel project;
            BinItemModel.NewMediaFilesInfo info = DroppedMediaInfo(e, out project);
            if (m_willReceive && info != null)
                project.DropMediaCommandCallback(info);
            e.Handled = true;
        }

        protected override void OnDetaching()
        {
            AssociatedObject.DragEnter -= AssociatedObject_DragEnter;
            AssociatedObject.DragOver -= AssociatedObject_DragOver;
            AssociatedObject.Drop -= AssociatedObject_Drop;
            base.OnDetaching();
        }
    }
}
