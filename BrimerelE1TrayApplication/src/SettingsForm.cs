/*
 * Lets the user turn launch at login on or off and pick a cloud region. Launch at login is
 * represented by a shortcut file in either the all-users or the current-user startup folder.
 * Enabling it copies the shortcut kept beside the executable into the current-user folder, and
 * disabling it deletes the shortcut from both folders. The region is read through SettingsManager
 * when the form opens. On OK it is written back only if it changed, after which a message is shown
 * and RestartScheduled is raised on a thread-pool thread.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Brimerel.E1.TrayApplication
{
    public class SettingsForm : Form
    {
        #region Variables

        /// <summary>
        /// Region as loaded at construction, lowercased, so OK can tell whether the user changed
        /// it.
        /// </summary>
        private string _originalRegion;

        #endregion

        #region Windows Form Designer Generated Components

        private System.Windows.Forms.RadioButton radioButtonSelectRegionUS;
        private System.Windows.Forms.Label labelSelectRegion;
        private System.Windows.Forms.RadioButton radioButtonSelectRegionCN;
        private System.Windows.Forms.CheckBox runOnStartupCheckBox;
        private System.Windows.Forms.Button okButton;
        private System.ComponentModel.IContainer components;

        #endregion

        #region Constructor

        public SettingsForm()
        {
            InitializeComponent();

            // A shortcut in either startup folder counts as enabled.
            runOnStartupCheckBox.Checked = File.Exists(LinkPathCommon) || File.Exists(LinkPathCurrentUser);
            
            var settingsManager = new SettingsManager();

            // Lowercasing makes "US" and "us" select the same button; any other stored value
            // leaves both radio buttons unchecked.
            _originalRegion = settingsManager.Region.ToLowerInvariant();

            if (_originalRegion.ToLowerInvariant() == "us")
            {
                radioButtonSelectRegionUS.Checked = true;
            }
            else if (_originalRegion.ToLowerInvariant() == "cn")
            {
                radioButtonSelectRegionCN.Checked = true;
            }
        }

        #endregion

        #region Event Handler Delegates

        public event EventHandler RestartScheduled;

        #endregion

        #region Public Methods

        /// <summary>
        /// Moves an all-users startup shortcut to the current user: deletes the common copy and
        /// copies the app-side shortcut into the user folder unless one is already there. Nothing
        /// happens when the app-side shortcut does not exist.
        /// </summary>
        public static void SwitchToUserStartUpSettings()
        {
            try
            {
                if (File.Exists(LinkPathCommon) && File.Exists(AppLinkPath))
                {
                    File.Delete(LinkPathCommon);
                    if (!File.Exists(LinkPathCurrentUser))
                    {
                        File.Copy(AppLinkPath, LinkPathCurrentUser);
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        #endregion

        #region Private Methods
        private void OkButton_Click(object sender, EventArgs e)
        {
            if (runOnStartupCheckBox.Checked)
            {
                // Copies only when neither folder already holds a shortcut, so pressing OK again
                // with the box checked does not copy onto an existing file.
                if (!File.Exists(LinkPathCommon) && !File.Exists(LinkPathCurrentUser) && File.Exists(AppLinkPath))
                {
                    try
                    {
                        File.Copy(AppLinkPath, LinkPathCurrentUser);
                    }
                    catch (Exception)
                    {

                    }
                }
            }
            else
            {
                try
                {
                    if (File.Exists(LinkPathCurrentUser))
                    {
                        File.Delete(LinkPathCurrentUser);
                    }
                }
                catch (Exception)
                {

                }
                // Deleting from the all-users folder can fail when the process lacks rights to
                // that folder; the catch then shows the RestartAdminBody message instead.
                try
                {
                    if (File.Exists(LinkPathCommon))
                    {
                        File.Delete(LinkPathCommon);
                    }
                }
                catch (Exception)
                {
                    MessageBox.Show(Properties.Resources.RestartAdminBody, Properties.Resources.AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);

                }
            }

            var regionSelection = string.Empty;

            if (radioButtonSelectRegionUS.Checked)
            {
                regionSelection = "us";
            }
            else if (radioButtonSelectRegionCN.Checked)
            {
                regionSelection = "cn";
            }


            // Compared against the lowercased original. For example, a stored "US" becomes "us",
            // so keeping Rest of the World selected neither saves nor raises RestartScheduled.
            if (regionSelection != _originalRegion)
            {
                var settingsManager = new SettingsManager();

                settingsManager.Region = regionSelection;

                MessageBox.Show(Properties.Resources.RestartBody, Properties.Resources.AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);

                // Raised off the UI thread, so Close runs without waiting for the event's
                // handlers.
                Task.Factory.StartNew(() =>
                {
                    RestartScheduled?.Invoke(this, new EventArgs());
                });
            }

            Close();
        }
        #endregion

        #region Settings Designer Generated Code
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SettingsForm));
            this.runOnStartupCheckBox = new System.Windows.Forms.CheckBox();
            this.okButton = new System.Windows.Forms.Button();
            this.radioButtonSelectRegionUS = new System.Windows.Forms.RadioButton();
            this.labelSelectRegion = new System.Windows.Forms.Label();
            this.radioButtonSelectRegionCN = new System.Windows.Forms.RadioButton();
            this.SuspendLayout();
            // 
            // runOnStartupCheckBox
            // 
            this.runOnStartupCheckBox.AutoSize = true;
            this.runOnStartupCheckBox.Location = new System.Drawing.Point(21, 21);
            this.runOnStartupCheckBox.Name = "runOnStartupCheckBox";
            this.runOnStartupCheckBox.Size = new System.Drawing.Size(222, 17);
            this.runOnStartupCheckBox.TabIndex = 0;
            this.runOnStartupCheckBox.Text = "Start My Pipette Connect Utility on startup";
            this.runOnStartupCheckBox.UseVisualStyleBackColor = true;
            // 
            // okButton
            // 
            this.okButton.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.okButton.Location = new System.Drawing.Point(93, 128);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(75, 23);
            this.okButton.TabIndex = 1;
            this.okButton.Text = "OK";
            this.okButton.UseVisualStyleBackColor = true;
            this.okButton.Click += new System.EventHandler(this.OkButton_Click);
            // 
            // radioButtonSelectRegionUS
            // 
            this.radioButtonSelectRegionUS.AutoSize = true;
            this.radioButtonSelectRegionUS.Location = new System.Drawing.Point(21, 76);
            this.radioButtonSelectRegionUS.Name = "radioButtonSelectRegionUS";
            this.radioButtonSelectRegionUS.Size = new System.Drawing.Size(108, 17);
            this.radioButtonSelectRegionUS.TabIndex = 2;
            this.radioButtonSelectRegionUS.TabStop = true;
            this.radioButtonSelectRegionUS.Text = "Rest of the World";
            this.radioButtonSelectRegionUS.UseVisualStyleBackColor = true;
            // 
            // labelSelectRegion
            // 
            this.labelSelectRegion.AutoSize = true;
            this.labelSelectRegion.Location = new System.Drawing.Point(18, 60);
            this.labelSelectRegion.Name = "labelSelectRegion";
            this.labelSelectRegion.Size = new System.Drawing.Size(72, 13);
            this.labelSelectRegion.TabIndex = 3;
            this.labelSelectRegion.Text = "Select region:";
            // 
            // radioButtonSelectRegionCN
            // 
            this.radioButtonSelectRegionCN.AutoSize = true;
            this.radioButtonSelectRegionCN.Location = new System.Drawing.Point(21, 99);
            this.radioButtonSelectRegionCN.Name = "radioButtonSelectRegionCN";
            this.radioButtonSelectRegionCN.Size = new System.Drawing.Size(52, 17);
            this.radioButtonSelectRegionCN.TabIndex = 4;
            this.radioButtonSelectRegionCN.TabStop = true;
            this.radioButtonSelectRegionCN.Text = "China";
            this.radioButtonSelectRegionCN.UseVisualStyleBackColor = true;
            // 
            // SettingsForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(258, 163);
            this.Controls.Add(this.radioButtonSelectRegionCN);
            this.Controls.Add(this.labelSelectRegion);
            this.Controls.Add(this.radioButtonSelectRegionUS);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.runOnStartupCheckBox);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SettingsForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Settings";
            this.TopMost = true;
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        /// <summary>
        /// LinkFileName starts with a backslash, so it is appended straight onto each folder path.
        /// </summary>
        static readonly string AppLinkPath = Path.GetDirectoryName(Application.ExecutablePath) + LinkFileName;
        static readonly string LinkPathCommon = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup) + LinkFileName;
        static readonly string LinkPathCurrentUser = Environment.GetFolderPath(Environment.SpecialFolder.Startup) + LinkFileName;
        const string LinkFileName = "\\My Pipette Connect Utility.lnk";
    }
}
