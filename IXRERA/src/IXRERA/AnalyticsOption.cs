/*
 * Builds a fixed-size Windows Forms dialog in code, with an explanatory label, one check box and
 * an OK button. The check box is public so the caller can read its state after ShowDialog returns.
 */
using System.Drawing;
using System.Windows.Forms;

namespace IXRERA
{
    /// <summary>
    /// Asked on first run: may anonymous usage statistics be sent? The caller reads AnalyticsEnabledCheckbox.
    /// </summary>
    public class AnalyticsOption : Form
    {
        public CheckBox AnalyticsEnabledCheckbox;

        public AnalyticsOption(bool enabled)
        {
            Text = "Usage Statistics";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(400, 130);

            var label = new Label
            {
                Text = "Help improve this program by sending anonymous usage statistics (what is synced and exported, never your media).",
                Location = new Point(12, 12),
                Size = new Size(376, 45)
            };
            // The check box starts in the state passed to the constructor.
            AnalyticsEnabledCheckbox = new CheckBox
            {
                Text = "Send anonymous usage statistics",
                Checked = enabled,
                Location = new Point(12, 62),
                Size = new Size(376, 22)
            };
            // Because DialogResult is set, a click closes the dialog with OK without needing a
            // handler.
            var okButton = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(313, 95), Size = new Size(75, 26) };

            Controls.Add(label);
            Controls.Add(AnalyticsEnabledCheckbox);
            Controls.Add(okButton);
            // AcceptButton lets the Enter key press OK as well.
            AcceptButton = okButton;
        }
    }
}
