/*
 * Holds a visual-tree search helper and the numeric export record type codes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PE3Export
{
    public class UIHelper
    {
        /// <summary>
        /// Recurses upward from the child's parent, so the child itself is never returned; yields
        /// the nearest ancestor of type T, or null at the tree root.
        /// </summary>
        public static T FindVisualParent<T>(DependencyObject child)
            where T : DependencyObject
        {
            DependencyObject parentObject = VisualTreeHelper.GetParent(child);
            if (parentObject == null)
            {
                return null;
            }
            T parent = parentObject as T;
            if (parent != null)
            {
                return parent;
            }
            else
            {
                return FindVisualParent<T>(parentObject);
            }
        }
    }

    [Serializable]
    public enum ExportRecordType
    {
        ExportRecordMediaFiles = 1,
        ExportRecordXMLPremiere = 4,
        ExportRecordXMLAAFMC = 5,
        ExportRecordVegas = 8
    }
}
