/*
 * About window that labels itself with the application version and closes on any mouse press in
 * the window or after a hyperlink in it is followed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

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

            // The label reads "Version " followed by whatever AppInfo.Version() returns.
            string versionString = "Version ";
            versionString += AppInfo.Version();
            labelVersion.Content = versionString;
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
                this.Close();
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            // The hyperlink's absolute URI is handed to the shell, which opens it with its default
            // handler, and then the window closes.
            System.Diagnostics.Process.Start((sender as Hyperlink).NavigateUri.AbsoluteUri);
          Close();
        }
    }
}
