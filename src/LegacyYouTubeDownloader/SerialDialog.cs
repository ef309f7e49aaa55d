/*
 * Modal prompt for the serial code, shown by MainWindow_Load when no matching code is stored.
 * Every keystroke updates the button caption by comparing the upper-cased text with "VENTURE".
 * Clicking the button stores the code only on a match and closes the dialog either way.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace YouTubeDownloader
{
    public class SerialDialog : Form
    {
        private System.ComponentModel.IContainer components = null;
        private RichTextBox richTextBox1;
        private Button lazyButton;
        private TextBox serialCodeEntry;
        private Label serialBoxLabel;

        public SerialDialog()
        {
            InitializeComponent();
        }

        private void lazyButton_Click(object sender, EventArgs e)
        {
            // The value stored is always the upper-case form, which MainWindow_Load matches after
            // upper-casing its own read.
            if (serialCodeEntry.Text.ToUpper().Equals("VENTURE"))
            {
                RegControl.setValue("SerialCode", "VENTURE");
            }

            this.Close();
        }

        private void updateButton(object sender, KeyEventArgs e)
        {
            updateButton();
        }

        private void updateButton(object sender, KeyPressEventArgs e)
        {
            updateButton();
        }

        /// <summary>
        /// KeyDown, KeyUp and KeyPress all call this, so the caption follows each keystroke; by
        /// KeyUp the Text includes the key. Empty text leaves the last caption in place.
        /// </summary>
        private void updateButton()
        {
            if (serialCodeEntry.Text.Length > 0)
            {
                if (serialCodeEntry.Text.ToUpper().Equals("VENTURE"))
                {
                    this.lazyButton.Text = "Great, Thanks So Much.";
                }
                else
                {
                    this.lazyButton.Text = "It's good but it's not right.";
                }
            }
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SerialDialog));
            this.richTextBox1 = new System.Windows.Forms.RichTextBox();
            this.lazyButton = new System.Windows.Forms.Button();
            this.serialCodeEntry = new System.Windows.Forms.TextBox();
            this.serialBoxLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // richTextBox1
            // 
            this.richTextBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.richTextBox1.BackColor = System.Drawing.SystemColors.Control;
            this.richTextBox1.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.richTextBox1.Location = new System.Drawing.Point(12, 12);
            this.richTextBox1.Name = "richTextBox1";
            this.richTextBox1.Size = new System.Drawing.Size(268, 98);
            this.richTextBox1.TabIndex = 0;
            this.richTextBox1.Text = resources.GetString("richTextBox1.Text");
            // 
            // lazyButton
            // 
            this.lazyButton.Location = new System.Drawing.Point(15, 142);
            this.lazyButton.Name = "lazyButton";
            this.lazyButton.Size = new System.Drawing.Size(267, 23);
            this.lazyButton.TabIndex = 1;
            this.lazyButton.Text = "I'm too lazy to get my FREE serial code";
            this.lazyButton.UseVisualStyleBackColor = true;
            this.lazyButton.Click += new System.EventHandler(this.lazyButton_Click);
            // 
            // serialCodeEntry
            // 
            this.serialCodeEntry.Location = new System.Drawing.Point(82, 116);
            this.serialCodeEntry.Name = "serialCodeEntry";
            this.serialCodeEntry.Size = new System.Drawing.Size(198, 20);
            this.serialCodeEntry.TabIndex = 2;
            this.serialCodeEntry.KeyDown += new System.Windows.Forms.KeyEventHandler(this.updateButton);
            this.serialCodeEntry.KeyUp += new System.Windows.Forms.KeyEventHandler(this.updateButton);
            this.serialCodeEntry.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.updateButton);
            // 
            // serialBoxLabel
            // 
            this.serialBoxLabel.AutoSize = true;
            this.serialBoxLabel.Location = new System.Drawing.Point(12, 119);
            this.serialBoxLabel.Name = "serialBoxLabel";
            this.serialBoxLabel.Size = new System.Drawing.Size(64, 13);
            this.serialBoxLabel.TabIndex = 3;
            this.serialBoxLabel.Text = "Serial Code:";
            // 
            // SerialDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(292, 175);
            this.ControlBox = false;
            this.Controls.Add(this.serialBoxLabel);
            this.Controls.Add(this.serialCodeEntry);
            this.Controls.Add(this.lazyButton);
            this.Controls.Add(this.richTextBox1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "SerialDialog";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "SerialBox";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

    }
}
