/*
 * Builds the dialog from its XAML markup, then gives it a tool-window frame.
 */
#region

using System.Windows;

#endregion

namespace PluralEyesDialog
{
    /// <summary>
    /// Interaction logic for Window1.xaml
    /// </summary>
    public partial class Window1
    {
        #region Constructors

        public Window1()
        {
            InitializeComponent();
            // Set after InitializeComponent, so it overrides any style set in the markup.
            WindowStyle = WindowStyle.ToolWindow;
        }

        #endregion
    }
}
