using System.Drawing;
using System.Windows.Forms;
using IXRERAViewModel;

namespace IXRERA
{
    /// <summary>
    /// Tells the user of an unhandled exception and asks whether to create a problem report:
    /// ShowDialog answers Yes (create one) or No. The caller creates the report through the view model it passes.
    /// </summary>
    public class ExceptionAlertDialog : Form
    {
        public ExceptionAlertDialog(IXRERAViewModelRoot viewModelRoot, string caption, string message)
        {
            Text = IXRERAViewModelRoot.ProductName;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(420, 170);

            var label = new Label
            {
                Text = caption + "\r\n\r\n" + message + "\r\n\r\nWould you like to create a problem report?",
                Location = new Point(12, 12),
                Size = new Size(396, 110)
            };
            var yesButton = new Button { Text = "Yes", DialogResult = DialogResult.Yes, Location = new Point(252, 132), Size = new Size(75, 26) };
            var noButton = new Button { Text = "No", DialogResult = DialogResult.No, Location = new Point(333, 132), Size = new Size(75, 26) };

            Controls.Add(label);
            Controls.Add(yesButton);
            Controls.Add(noButton);
            AcceptButton = yesButton;
            CancelButton = noButton;
        }
    }
}
