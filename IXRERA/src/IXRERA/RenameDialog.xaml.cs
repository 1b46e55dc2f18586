/*
 * Prompts for a new name whenever a RenameMessage arrives on the default messenger and returns the
 * answer through the message's callback. OnRename fills the title and text box, then blocks in
 * ShowDialog until OK or Cancel hides the window. Afterwards it copies the text into NewName only
 * if OK set accepted.
 */
using System.ComponentModel;
using System.Windows;
using GalaSoft.MvvmLight.Messaging;
using IXRERAViewModel.Messages;

namespace IXRERA
{
    /// <summary>
    /// One shared rename dialog (MainWindow.theRenameDialog): it answers RenameMessage and hides
    /// instead of closing until AllowClose is set when the main window closes.
    /// </summary>
    public partial class RenameDialog : Window
    {
        private bool accepted;

        public bool AllowClose { get; set; }

        public RenameDialog()
        {
            InitializeComponent();
            Messenger.Default.Register<RenameMessage>(this, OnRename);
        }

        private void OnRename(RenameMessage msg)
        {
            Title = msg.Title;
            textBoxName.Text = msg.OriginalName;
            textBoxName.SelectAll();
            // Reset on every message, so an OK from an earlier rename is not carried over.
            accepted = false;
            Owner = Application.Current.MainWindow;

            ShowDialog();

            if (accepted)
            {
                msg.NewName = textBoxName.Text;
            }
            // The callback runs on cancel too, with NewName left as the message had it.
            msg.Callback(msg);
        }

        private void buttonOK_Click(object sender, RoutedEventArgs e)
        {
            accepted = true;
            Hide();
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            Hide();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            if (!AllowClose)
            {
                e.Cancel = true;
                Hide();
            }
            base.OnClosing(e);
        }
    }
}
