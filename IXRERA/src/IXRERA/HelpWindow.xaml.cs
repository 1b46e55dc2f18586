using System.Windows;

namespace IXRERA
{
    /// <summary>
    /// Interaction logic for HelpWindow.xaml
    /// </summary>
    public partial class HelpWindow : Window
    {
        /// <summary>
        /// Content is entirely defined in the XAML; no code-behind logic.
        /// </summary>
        public HelpWindow()
        {
            InitializeComponent();
        }
    }
}
