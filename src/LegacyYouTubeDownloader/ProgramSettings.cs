/*
 * Modal dialog that edits the two shared settings, the download folder and the high-quality flag.
 * Load copies MainWindow.OUTPUT_DIR and DOWNLOAD_HQ into the controls. OK writes both back to the
 * static fields and to the registry, storing "1" or "0" as MainWindow_Load expects. Cancel closes
 * through CancelButton without writing anything. Because the path box is disabled, the folder can
 * change only through the browse button.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace YouTubeDownloader
{
    public class ProgramSettings : Form
    {
        private System.ComponentModel.IContainer components = null;
        private Button bCancel;
        private Label lblDownloadLocation;
        private TextBox tbDownloadLocation;
        private Button btDownloadLocation;
        private Button btOK;
        private CheckBox cbDLHQ;

        public ProgramSettings()
        {
            InitializeComponent();
        }

        private void ProgramSettings_Load(object sender, EventArgs e)
        {
            tbDownloadLocation.Text = MainWindow.OUTPUT_DIR;
            cbDLHQ.Checked = MainWindow.DOWNLOAD_HQ;
        }

        private void btDownloadLocation_Click(object sender, EventArgs e)
        {
            FolderBrowserDialog fbd = new FolderBrowserDialog();
            // The browser opens at the current folder. Cancelling it leaves the text unchanged.
            fbd.SelectedPath = tbDownloadLocation.Text;
            fbd.Description = "Select the download directory...";
            DialogResult result = fbd.ShowDialog();

            if (result == DialogResult.OK)
            {
                tbDownloadLocation.Text = fbd.SelectedPath;
            }
        }

        private void btOK_Click(object sender, EventArgs e)
        {
            // Updating the static field as well as the registry means downloads started later use
            // the new folder without a restart.
            MainWindow.OUTPUT_DIR = tbDownloadLocation.Text;
            RegControl.setValue("Download Location", tbDownloadLocation.Text);

            MainWindow.DOWNLOAD_HQ = cbDLHQ.Checked;

            //Write the setting to the registry
            String dlHQ;
            if (cbDLHQ.Checked)
                dlHQ = "1";
            else
                dlHQ = "0";
            RegControl.setValue("Download HQ", dlHQ);

            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.bCancel = new System.Windows.Forms.Button();
            this.lblDownloadLocation = new System.Windows.Forms.Label();
            this.tbDownloadLocation = new System.Windows.Forms.TextBox();
            this.btDownloadLocation = new System.Windows.Forms.Button();
            this.btOK = new System.Windows.Forms.Button();
            this.cbDLHQ = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // bCancel
            // 
            this.bCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.bCancel.Location = new System.Drawing.Point(14, 229);
            this.bCancel.Name = "bCancel";
            this.bCancel.Size = new System.Drawing.Size(73, 25);
            this.bCancel.TabIndex = 4;
            this.bCancel.Text = "Cancel";
            this.bCancel.UseVisualStyleBackColor = true;
            // 
            // lblDownloadLocation
            // 
            this.lblDownloadLocation.AutoSize = true;
            this.lblDownloadLocation.Location = new System.Drawing.Point(11, 9);
            this.lblDownloadLocation.Name = "lblDownloadLocation";
            this.lblDownloadLocation.Size = new System.Drawing.Size(102, 13);
            this.lblDownloadLocation.TabIndex = 1;
            this.lblDownloadLocation.Text = "Download Location:";
            // 
            // tbDownloadLocation
            // 
            this.tbDownloadLocation.Enabled = false;
            this.tbDownloadLocation.Location = new System.Drawing.Point(14, 25);
            this.tbDownloadLocation.Name = "tbDownloadLocation";
            this.tbDownloadLocation.Size = new System.Drawing.Size(387, 20);
            this.tbDownloadLocation.TabIndex = 2;
            // 
            // btDownloadLocation
            // 
            this.btDownloadLocation.AccessibleDescription = "Click Here to Select A Download Location";
            this.btDownloadLocation.Location = new System.Drawing.Point(416, 25);
            this.btDownloadLocation.Name = "btDownloadLocation";
            this.btDownloadLocation.Size = new System.Drawing.Size(29, 20);
            this.btDownloadLocation.TabIndex = 3;
            this.btDownloadLocation.Text = "...";
            this.btDownloadLocation.UseVisualStyleBackColor = true;
            this.btDownloadLocation.Click += new System.EventHandler(this.btDownloadLocation_Click);
            // 
            // btOK
            // 
            this.btOK.Location = new System.Drawing.Point(391, 229);
            this.btOK.Name = "btOK";
            this.btOK.Size = new System.Drawing.Size(57, 25);
            this.btOK.TabIndex = 1;
            this.btOK.Text = "OK";
            this.btOK.UseVisualStyleBackColor = true;
            this.btOK.Click += new System.EventHandler(this.btOK_Click);
            // 
            // cbDLHQ
            // 
            this.cbDLHQ.AutoSize = true;
            this.cbDLHQ.Location = new System.Drawing.Point(14, 63);
            this.cbDLHQ.Name = "cbDLHQ";
            this.cbDLHQ.Size = new System.Drawing.Size(225, 17);
            this.cbDLHQ.TabIndex = 6;
            this.cbDLHQ.Text = "Download High Quality Version if available";
            this.cbDLHQ.UseVisualStyleBackColor = true;
            // 
            // ProgramSettings
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.bCancel;
            this.ClientSize = new System.Drawing.Size(460, 263);
            this.ControlBox = false;
            this.Controls.Add(this.cbDLHQ);
            this.Controls.Add(this.btOK);
            this.Controls.Add(this.btDownloadLocation);
            this.Controls.Add(this.tbDownloadLocation);
            this.Controls.Add(this.lblDownloadLocation);
            this.Controls.Add(this.bCancel);
            this.Name = "ProgramSettings";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "ProgramSettings";
            this.Load += new System.EventHandler(this.ProgramSettings_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

    }
}
