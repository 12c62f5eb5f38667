/*
 * A read-only multiline text box without word wrap fills the window and resizes with it. Close,
 * which Escape also triggers as CancelButton, closes the form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace GUI
{
    /// <summary>
    /// Shows a log entry's message and its extra data in a window of its own. The constructor
    /// shows the window (not modal, so the log viewer keeps updating); closing it disposes it.
    /// </summary>
    public class LogViewerExtraDataDialog : Form
    {
        private TextBox mTxtData;
        private Button mButtonClose;

        public LogViewerExtraDataDialog(string text)
        {
            InitializeComponent();
            mTxtData.Text = text;
            // Puts the caret at the start with nothing selected, so the text does not show
            // highlighted.
            mTxtData.Select(0, 0);
            Show();
            Activate();
        }

        private void mButtonClose_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void InitializeComponent()
        {
            this.mTxtData = new System.Windows.Forms.TextBox();
            this.mButtonClose = new System.Windows.Forms.Button();
            this.SuspendLayout();
            //
            // mTxtData
            //
            this.mTxtData.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.mTxtData.BackColor = System.Drawing.SystemColors.Window;
            this.mTxtData.Location = new System.Drawing.Point(12, 12);
            this.mTxtData.Multiline = true;
            this.mTxtData.Name = "mTxtData";
            this.mTxtData.ReadOnly = true;
            this.mTxtData.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.mTxtData.Size = new System.Drawing.Size(468, 300);
            this.mTxtData.TabIndex = 0;
            this.mTxtData.WordWrap = false;
            //
            // mButtonClose
            //
            this.mButtonClose.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.mButtonClose.Location = new System.Drawing.Point(405, 322);
            this.mButtonClose.Name = "mButtonClose";
            this.mButtonClose.Size = new System.Drawing.Size(75, 23);
            this.mButtonClose.TabIndex = 1;
            this.mButtonClose.Text = "Clos&e";
            this.mButtonClose.UseVisualStyleBackColor = true;
            this.mButtonClose.Click += new System.EventHandler(this.mButtonClose_Click);
            //
            // LogViewerExtraDataDialog
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.CancelButton = this.mButtonClose;
            this.ClientSize = new System.Drawing.Size(492, 357);
            this.Controls.Add(this.mTxtData);
            this.Controls.Add(this.mButtonClose);
            this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Icon = MainResources.application;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(300, 200);
            this.Name = "LogViewerExtraDataDialog";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Log Entry Details";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
