/*
 * Shows the application version in a window that closes on any mouse press, or after opening a
 * clicked hyperlink's address.
 */
using System.Windows;
using System.Windows.Input;
using System.Diagnostics;
using System.Windows.Documents;

namespace IXRERA
{
    /// <summary>
    /// Interaction logic for About.xaml
    /// </summary>
    public partial class About : Window
    {
        public About()
        {
            InitializeComponent();
            var version = "Version ";
            version += AppInfo.Version();
            labelVersion.Content = version;
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            Close();
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            // The sender is taken as the clicked Hyperlink, and its absolute URI is handed to the
            // shell before the window closes.
            Process.Start((sender as Hyperlink).NavigateUri.AbsoluteUri);
            Close();
        }
    }
}
