/*
 * Builds a small fixed-size dialog, centred on screen and kept out of the taskbar, that shows the
 * text from Util.GetAppName and closes through its single OK button.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Brimerel.E1.TrayApplication
{
    /// <summary>
    /// The About window: the program's name and version.
    /// </summary>
    public class AboutForm : Form
    {
        public AboutForm()
        {
            Text = "About " + Properties.Resources.AppName;
            Icon = Properties.Resources.MPCU;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(260, 90);
            Controls.Add(new Label { Text = Util.GetAppName(), AutoSize = true, Location = new Point(20, 20) });
            // An x of 93 centres a button of the default 75-pixel width in the 260-pixel client
            // area: (260 - 75) / 2 ≈ 93.
            var okButton = new Button { Text = "OK", Location = new Point(93, 55) };
            okButton.Click += (sender, e) => Close();
            Controls.Add(okButton);
            // OK is both the accept and the cancel button, so Enter and Escape also close the
            // window.
            AcceptButton = okButton;
            CancelButton = okButton;
        }
    }
}
