/*
 * Small modal notice with an icon, a message and an OK button. The callers' messages end by
 * asking the user to contact support, so the support e-mail address and telephone number from the
 * configuration are shown under the message.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BRAROZO.Updates.Client
{
    public class NotifyForm : System.Windows.Forms.Form
    {
        private System.Windows.Forms.PictureBox picIcon;
        private System.Windows.Forms.Label lblMessage;
        private System.Windows.Forms.Label lblEmail;
        private System.Windows.Forms.Label lblTelephone;
        private System.Windows.Forms.Button btnOK;

        /// <summary>
        /// The icon is converted to a bitmap for the picture box. Only the two support fields are
        /// read from the config.
        /// </summary>
        public NotifyForm(UpdateConfig config, string title, string text, Icon icon)
        {
            InitializeComponent();
            this.Text = title;
            lblMessage.Text = text;
            lblEmail.Text = "Email: " + config.SupportEmail;
            lblTelephone.Text = "Telephone: " + config.SupportTelephone;
            picIcon.Image = icon.ToBitmap();
        }

        private void NotifyForm_Load(object sender, EventArgs e)
        {
            // the message wraps at 420 pixels, the support contacts go under it and the OK button
            // under them, centred
            lblMessage.Size = TextRenderer.MeasureText(lblMessage.Text, lblMessage.Font, new Size(420, 0), TextFormatFlags.WordBreak);
            // Each label is placed below the bottom of the one before, so the message must be
            // sized first. For example, a message at top 20 measured 39 high puts Email at 71.
            lblEmail.Top = lblMessage.Bottom + 12;
            lblTelephone.Top = lblEmail.Bottom + 4;
            btnOK.Top = lblTelephone.Bottom + 16;

            // The width is the right edge of the widest label plus 20, with a minimum of 300. A
            // message 420 wide at left 65 gives 505.
            int width = Math.Max(lblMessage.Right, Math.Max(lblEmail.Right, lblTelephone.Right)) + 20;
            if (width < 300)
            {
                width = 300;
            }
            this.ClientSize = new Size(width, btnOK.Bottom + 12);
            // The button is centred only after ClientSize is set, so it uses the final width: (505
            // − 75) / 2 = 215.
            btnOK.Left = (this.ClientSize.Width - btnOK.Width) / 2;
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.picIcon = new System.Windows.Forms.PictureBox();
            this.lblMessage = new System.Windows.Forms.Label();
            this.lblEmail = new System.Windows.Forms.Label();
            this.lblTelephone = new System.Windows.Forms.Label();
            this.btnOK = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.picIcon)).BeginInit();
            this.SuspendLayout();
            // 
            // picIcon
            // 
            this.picIcon.Location = new System.Drawing.Point(15, 15);
            this.picIcon.Name = "picIcon";
            this.picIcon.Size = new System.Drawing.Size(32, 32);
            this.picIcon.TabIndex = 0;
            this.picIcon.TabStop = false;
            // 
            // lblMessage
            // 
            this.lblMessage.Location = new System.Drawing.Point(65, 20);
            this.lblMessage.Size = new System.Drawing.Size(200, 13);
            this.lblMessage.Name = "lblMessage";
            this.lblMessage.TabIndex = 1;
            this.lblMessage.Text = "Message";
            // 
            // lblEmail
            // 
            this.lblEmail.AutoSize = true;
            this.lblEmail.Location = new System.Drawing.Point(65, 50);
            this.lblEmail.Name = "lblEmail";
            this.lblEmail.TabIndex = 2;
            this.lblEmail.Text = "Email:";
            // 
            // lblTelephone
            // 
            this.lblTelephone.AutoSize = true;
            this.lblTelephone.Location = new System.Drawing.Point(65, 70);
            this.lblTelephone.Name = "lblTelephone";
            this.lblTelephone.TabIndex = 3;
            this.lblTelephone.Text = "Telephone:";
            // 
            // btnOK
            // 
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.Location = new System.Drawing.Point(110, 100);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(75, 23);
            this.btnOK.TabIndex = 4;
            this.btnOK.Text = "OK";
            this.btnOK.UseVisualStyleBackColor = true;
            // 
            // NotifyForm
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(300, 135);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.lblTelephone);
            this.Controls.Add(this.lblEmail);
            this.Controls.Add(this.lblMessage);
            this.Controls.Add(this.picIcon);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "NotifyForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Caption";
            this.Load += new System.EventHandler(this.NotifyForm_Load);
            ((System.ComponentModel.ISupportInitialize)(this.picIcon)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
