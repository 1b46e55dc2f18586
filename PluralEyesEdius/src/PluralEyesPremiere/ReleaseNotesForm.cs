/*
 * Opens a 640 by 480 window titled as a new-version notice, filled by a single browser control
 * that starts loading the given release-notes URL during construction.
 */
using System.Windows.Forms;

namespace PluralEyesPremiere
{
    /// <summary>
    /// Shows the release notes of a newer version.
    /// </summary>
    public class ReleaseNotesForm : Form
    {
        public ReleaseNotesForm(string releaseNotesUrl)
        {
            Text = "A new version is available";
            Width = 640;
            Height = 480;
            WebBrowser browser = new WebBrowser();
            browser.Dock = DockStyle.Fill;
            Controls.Add(browser);
            browser.Navigate(releaseNotesUrl);
        }
    }
}
