/*
 * Shows one message: its title as the caption, its icon ("question", "information", "warning",
 * "error" and the other MessageBoxIcon names), its text, which may be rich text or plain text, and
 * a link to its Url. Only the buttons whose text is set are shown: Yes returns DialogResult.Yes,
 * No returns DialogResult.No and Ask me later returns DialogResult.Cancel; a message with no button
 * text gets an OK button that returns Yes. When the message allows it, a "don't show again" box
 * sets the message's Hidden flag.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BRAROZO.Updates.Client
{
    public class MessageFormRichText : System.Windows.Forms.Form
    {
        /// <summary>
        /// The message being shown; the link handler reads its Url and the hide box handler writes
        /// its Hidden flag.
        /// </summary>
        private Message _message;

        private System.Windows.Forms.PictureBox picIcon;
        private System.Windows.Forms.RichTextBox rtbMessage;
        private System.Windows.Forms.LinkLabel lnkUrl;
        private System.Windows.Forms.CheckBox chkHide;
        private System.Windows.Forms.Button btnYes;
        private System.Windows.Forms.Button btnNo;
        private System.Windows.Forms.Button btnAskMeLater;

        public MessageFormRichText(Message message)
        {
            InitializeComponent();
            _message = message;

            this.Text = message.Title;
            SetIcon(message.Icon);

            // Only text that begins with the rich-text header is parsed as RTF. Any other text
            // goes through Text, so braces or backslashes in a plain message are shown as typed.
            if (message.Text.StartsWith(@"{\rtf"))
            {
                rtbMessage.Rtf = message.Text;
            }
            else
            {
                rtbMessage.Text = message.Text;
            }

            lnkUrl.Visible = message.Url != string.Empty;
            lnkUrl.Text = message.UrlText != string.Empty ? message.UrlText : message.Url;

            chkHide.Visible = message.AllowHide;
            // The CheckedChanged handler is attached in InitializeComponent, so this line fires it
            // when Hidden is true. The handler then writes the same value back.
            chkHide.Checked = message.Hidden;

            btnYes.Text = message.YesButtonText;
            btnNo.Text = message.NoButtonText;
            btnAskMeLater.Text = message.AskMeLaterButtonText;
            // For example, a message with all three button texts empty gets a single visible
            // button reading OK. It keeps its DialogResult.Yes.
            if (btnYes.Text == string.Empty && btnNo.Text == string.Empty && btnAskMeLater.Text == string.Empty)
            {
                btnYes.Text = "OK";
            }
            // Load places only the buttons that have text, and it tests the same condition used
            // here for visibility.
            btnYes.Visible = btnYes.Text != string.Empty;
            btnNo.Visible = btnNo.Text != string.Empty;
            btnAskMeLater.Visible = btnAskMeLater.Text != string.Empty;
        }

        /// <summary>
        /// Lines the buttons that have text up from the right-hand edge, in the order Yes, No, Ask
        /// me later.
        /// </summary>
        private void MessageFormRichText_Load(object sender, EventArgs e)
        {
            // Each button takes its width, then a 10-pixel gap, starting 12 pixels from the right
            // edge. With ClientSize width 480 and buttons 75 wide, Ask me later goes at 393, No at
            // 308 and Yes at 223. Top is left at the designer's 236.
            int left = this.ClientSize.Width - 12;

            foreach (Button button in new Button[] { btnAskMeLater, btnNo, btnYes })
            {
                if (button.Text != string.Empty)
                {
                    left -= button.Width;
                    button.Left = left;
                    left -= 10;
                }
            }
        }

        private void SetIcon(string iconName)
        {
            MessageBoxIcon icon;

            // The name is matched ignoring case, so "Warning" and "warning" both parse. An empty
            // or unknown name falls back to Information.
            if (!Enum.TryParse(iconName, true, out icon))
            {
                icon = MessageBoxIcon.Information;
            }

            picIcon.Image = MessageForm.IconImage(icon);
        }

        private void lnkUrl_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            try
            {
                // A failure to open the link is logged instead of thrown, so the dialog stays
                // open.
                System.Diagnostics.Process.Start(_message.Url);
            }
            catch (Exception ex)
            {
                Log.LogError("Error opening link: " + _message.Url + ", Error: " + ex.Message);
            }
        }

        private void chkHide_CheckedChanged(object sender, EventArgs e)
        {
            // Hidden changes on every toggle, not only when the form closes. Whichever button
            // closes the form, the last state of the box stays on the message.
            _message.Hidden = chkHide.Checked;
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// The DialogResult set on each button here closes a modal showing of the form with that
        /// result.
        /// </summary>
        private void InitializeComponent()
        {
            this.picIcon = new System.Windows.Forms.PictureBox();
            this.rtbMessage = new System.Windows.Forms.RichTextBox();
            this.lnkUrl = new System.Windows.Forms.LinkLabel();
            this.chkHide = new System.Windows.Forms.CheckBox();
            this.btnYes = new System.Windows.Forms.Button();
            this.btnNo = new System.Windows.Forms.Button();
            this.btnAskMeLater = new System.Windows.Forms.Button();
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
            // rtbMessage
            // 
            this.rtbMessage.BackColor = System.Drawing.SystemColors.Control;
            this.rtbMessage.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.rtbMessage.Location = new System.Drawing.Point(65, 15);
            this.rtbMessage.Name = "rtbMessage";
            this.rtbMessage.ReadOnly = true;
            this.rtbMessage.ScrollBars = System.Windows.Forms.RichTextBoxScrollBars.Vertical;
            this.rtbMessage.Size = new System.Drawing.Size(400, 180);
            this.rtbMessage.TabIndex = 1;
            this.rtbMessage.TabStop = false;
            this.rtbMessage.Text = "";
            // 
            // lnkUrl
            // 
            this.lnkUrl.AutoSize = true;
            this.lnkUrl.Location = new System.Drawing.Point(65, 205);
            this.lnkUrl.Name = "lnkUrl";
            this.lnkUrl.TabIndex = 2;
            this.lnkUrl.TabStop = true;
            this.lnkUrl.Text = "Link";
            this.lnkUrl.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkUrl_LinkClicked);
            // 
            // chkHide
            // 
            this.chkHide.AutoSize = true;
            this.chkHide.Location = new System.Drawing.Point(15, 240);
            this.chkHide.Name = "chkHide";
            this.chkHide.TabIndex = 3;
            this.chkHide.Text = "Don't show this message again";
            this.chkHide.UseVisualStyleBackColor = true;
            this.chkHide.CheckedChanged += new System.EventHandler(this.chkHide_CheckedChanged);
            // 
            // btnYes
            // 
            this.btnYes.AutoSize = true;
            this.btnYes.DialogResult = System.Windows.Forms.DialogResult.Yes;
            this.btnYes.Location = new System.Drawing.Point(200, 236);
            this.btnYes.Name = "btnYes";
            this.btnYes.Size = new System.Drawing.Size(75, 23);
            this.btnYes.TabIndex = 4;
            this.btnYes.Text = "Yes";
            this.btnYes.UseVisualStyleBackColor = true;
            // 
            // btnNo
            // 
            this.btnNo.AutoSize = true;
            this.btnNo.DialogResult = System.Windows.Forms.DialogResult.No;
            this.btnNo.Location = new System.Drawing.Point(285, 236);
            this.btnNo.Name = "btnNo";
            this.btnNo.Size = new System.Drawing.Size(75, 23);
            this.btnNo.TabIndex = 5;
            this.btnNo.Text = "No";
            this.btnNo.UseVisualStyleBackColor = true;
            // 
            // btnAskMeLater
            // 
            this.btnAskMeLater.AutoSize = true;
            this.btnAskMeLater.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnAskMeLater.Location = new System.Drawing.Point(370, 236);
            this.btnAskMeLater.Name = "btnAskMeLater";
            this.btnAskMeLater.Size = new System.Drawing.Size(75, 23);
            this.btnAskMeLater.TabIndex = 6;
            this.btnAskMeLater.Text = "Ask me later";
            this.btnAskMeLater.UseVisualStyleBackColor = true;
            // 
            // MessageFormRichText
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(480, 272);
            this.Controls.Add(this.btnAskMeLater);
            this.Controls.Add(this.btnNo);
            this.Controls.Add(this.btnYes);
            this.Controls.Add(this.chkHide);
            this.Controls.Add(this.lnkUrl);
            this.Controls.Add(this.rtbMessage);
            this.Controls.Add(this.picIcon);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MessageFormRichText";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Message";
            this.Load += new System.EventHandler(this.MessageFormRichText_Load);
            ((System.ComponentModel.ISupportInitialize)(this.picIcon)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
