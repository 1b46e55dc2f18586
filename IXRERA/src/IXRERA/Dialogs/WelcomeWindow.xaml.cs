/*
 * Shows a modal welcome window whose check box first reflects and then stores the "HideWelcome"
 * preference.
 */
using System.Windows;
using IXRERAViewModel;

namespace IXRERA.Dialogs
{
    /// <summary>
    /// Welcome window shown at start (unless "HideWelcome" is set) and from Help; its check box
    /// keeps the "HideWelcome" preference.
    /// </summary>
    public partial class WelcomeWindow : Window
    {
        private const string HideWelcomeKey = "HideWelcome";

        public WelcomeWindow()
        {
            InitializeComponent();
        }

        public static void ShowWelcomeWindow(PersistentDictionary prefs)
        {
            // A missing key gives null, which counts as not hidden.
            var hideWelcome = prefs.GetValueForKey<BoolAsObject>(HideWelcomeKey);
            var window = new WelcomeWindow();
            window.HideWelcomeCheckBox.IsChecked = hideWelcome != null && hideWelcome.Value;
            // The owner is set only when the main window exists and is visible, because WPF
            // refuses an owner window that has not been shown.
            if (Application.Current.MainWindow != null && Application.Current.MainWindow.IsVisible)
            {
                window.Owner = Application.Current.MainWindow;
            }
            window.ShowDialog();
            // The check box state is written back after the window closes, whichever way it was
            // closed. A null IsChecked counts as false.
            prefs.SetValueForKey(new BoolAsObject(window.HideWelcomeCheckBox.IsChecked == true), HideWelcomeKey);
        }

        private void buttonClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
