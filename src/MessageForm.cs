/*
 * Shows a dialog with an icon, a message, an optional link and up to three buttons whose captions
 * the caller supplies, or, through the two-argument constructor, a box with no buttons whose
 * message can be changed while the caller keeps working. Setting Message fills both the label and
 * the rich text box, bolds and underlines the first "MUST", lays the form out again and pumps
 * pending window messages so the new text paints at once. When the form loads it sizes itself
 * around the label and buttons, then centres on the primary screen. Layout only changes for forms
 * built with the full constructor.
 */
using System;
using System.Drawing;
using System.Data;
using System.Windows.Forms;

namespace BRAROZO.Updates.Client
{
    public partial class MessageForm : Form
    {
        // private data
        bool _isResizable;
        /// <summary>
        /// Created the first time a message contains "MUST" and reused after that; the Disposed
        /// handler hooked at creation frees it together with the form.
        /// </summary>
        Font _boldFont;

        /// <summary>
        /// An empty string for a button text hides that button and an empty link hides the link;
        /// with no control box the dialog closes through the buttons, whose DialogResult values
        /// come from the designer.
        /// </summary>
        public MessageForm(string message, string caption, MessageBoxIcon icon, 
                           string yesText, string noText, string cancelText, 
                           string linkDesc, string link)
        {
            InitializeComponent();
            this.Text = caption;
            // _isResizable is still false here, so the RepositionControls call inside the setter
            // does nothing; the real layout happens in the Load handler.
            this.Message = message;
            SetIcon(icon);
            lnkWhatUpdate.Visible = link != string.Empty;
            if(link != string.Empty)
            {
                lnkWhatUpdate.LinkClicked += new LinkLabelLinkClickedEventHandler(lnkWhatUpdate_LinkClicked);
                // The URL is stored on the link so the click handler can read it back.
                lnkWhatUpdate.Links[0].LinkData = link;
                if(string.IsNullOrEmpty(linkDesc))
                    lnkWhatUpdate.Text = "What is in this update ?";
                else
                    lnkWhatUpdate.Text = linkDesc;
            }
            btnYes.Visible = yesText != string.Empty;
            btnYes.Text = yesText;
            btnNo.Visible = noText != string.Empty;
            btnNo.Text = noText;
            btnCancel.Visible = cancelText != string.Empty;
            btnCancel.Text = cancelText;
            ControlBox = false;
            // Marks this form for automatic sizing; the two-argument constructor leaves it false.
            _isResizable = true;
        }

        /// <summary>
        /// Builds a status box with no buttons, link, control box or taskbar entry; it is never
        /// resized, so it keeps the designer's size.
        /// </summary>
        public MessageForm(string caption, MessageBoxIcon icon)
        {
            InitializeComponent();
            this.Text = caption;
            lblMessage.Text = "";
            rtbMessage.Text = "";
            SetIcon(icon);
            lnkWhatUpdate.Visible = false;
            btnYes.Visible = false;
            btnNo.Visible = false;
            btnCancel.Visible = false;
            ControlBox = false;
            ShowInTaskbar = false;
            _isResizable = false;
        }

        private void lnkWhatUpdate_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            string link = e.Link.LinkData as string;
            // The stored text goes to the shell, which opens it with its default handler.
            System.Diagnostics.Process.Start(link);
        }

        private void MessageForm_Load(object sender, EventArgs e)
        {
            // Layout has to come first because centring uses the new width and height.
            RepositionControls();
            CentraliseWindow();
        }

        private void RepositionControls()
        {
            if (_isResizable)
            {
                int leftPos = 0;
                int messageRightPos = 0;
                int messageBottomPos = 0;
                int newWidth = 0;
                int newHeight = 0;

                // calculate the width of the window first from the label and,
                // when it is showing, the link beside it
                messageRightPos = lblMessage.Left + lblMessage.Width + 8;
                if (lnkWhatUpdate.Visible)
                {
                    messageRightPos += lnkWhatUpdate.Width + 8;
                }
                // The window is at least 400 pixels wide: a label at 65 that is 200 wide gives
                // 273, a 68-pixel link brings it to 349, and the minimum raises it to 400.
                if (messageRightPos < 400)
                {
                    messageRightPos = 400;
                }

                messageBottomPos = lblMessage.Top + lblMessage.Height + 8;
                
                // the rich text box takes the place of the label
                rtbMessage.Size = lblMessage.Size;
                rtbMessage.Location = lblMessage.Location;

                newHeight = messageBottomPos + btnYes.Height + 45;
                // With the designer's label at top 20 and height 13 the bottom is 41; adding a
                // 23-pixel button and 45 gives 109, so the 165 minimum applies.
                if (newHeight < 165) newHeight = 165;

                this.Width = messageRightPos;
                this.Height = newHeight;
                if (lnkWhatUpdate.Visible)
                {
                    lnkWhatUpdate.Top = messageBottomPos + 4;
                    lnkWhatUpdate.Left = lblMessage.Left;
                }

                // reposition all the buttons along the x axis, assume 10px spacing
                leftPos = 0;
                newWidth = 0;
                // The button row sits 10 pixels above the bottom of the client area.
                newHeight = ClientSize.Height - (btnYes.Height + 10);
                if (btnYes.Visible)
                {
                    if (leftPos == 0)
                        leftPos = btnYes.Left;

                    newWidth += btnYes.Width;
                }
                if (btnNo.Visible)
                {
                    if (leftPos == 0)
                        leftPos = btnNo.Left;

                    // The 10-pixel gap is added only between buttons, so three 75-pixel buttons
                    // need 245 pixels.
                    if (newWidth > 0)
                        newWidth += 10;
                    newWidth += btnNo.Width;
                }
                if (btnCancel.Visible)
                {
                    if (leftPos == 0)
                        leftPos = btnCancel.Left;
                    if (newWidth > 0)
                        newWidth += 10;

                    newWidth += btnCancel.Width;
                }

                // The row is centred on the outer width; with a 400-pixel form and 245 pixels of
                // buttons the first button starts at 77.
                leftPos = (this.Width - newWidth) / 2;

                if (btnYes.Visible)
                {
                    btnYes.Left = leftPos;
                    leftPos += 10 + btnYes.Width;
                    btnYes.Top = newHeight;
                }
                if (btnNo.Visible)
                {
                    btnNo.Left = leftPos;
                    leftPos += 10 + btnNo.Width;
                    btnNo.Top = newHeight;
                }
                if (btnCancel.Visible)
                {
                    btnCancel.Left = leftPos;
                    btnCancel.Top = newHeight;
                }
            }
        }

        public void SetIcon(MessageBoxIcon icon)
        {
            // IconImage creates a new bitmap on each call.
            picIcon.Image = IconImage(icon);
        }

        /// <summary>
        /// The picture shown for a message box icon; MessageFormRichText shows the same ones.
        /// </summary>
        internal static Image IconImage(MessageBoxIcon icon)
        {
            // Hand shares the Error value and Asterisk the Information value, so those map as
            // well; None falls to the default.
            switch (icon)
            {
                case MessageBoxIcon.Error: // same as stop
                    {
                        return SystemIcons.Error.ToBitmap();
                    }
                case MessageBoxIcon.Warning: // same as exclamation
                    {
                        return SystemIcons.Exclamation.ToBitmap();
                    }
                case MessageBoxIcon.Question:
                    {
                        return SystemIcons.Question.ToBitmap();
                    }
                default: // ends up just showing info
                    {
                        return SystemIcons.Information.ToBitmap();
                    }
            }
        }

        public string Message
        {
            set
            {
                lblMessage.Text = value;
                rtbMessage.Text = value;
                // Only the first, case-sensitive match is styled: Find selects those four
                // characters so the font change applies to them, and Select(0, 0) then clears the
                // selection.
                if (rtbMessage.Text.IndexOf("MUST") != -1)
                {
                    rtbMessage.SelectionStart = rtbMessage.Find("MUST");
                    if (_boldFont == null)
                    {
                        _boldFont = new Font(rtbMessage.Font,
                                            FontStyle.Bold |
                                            FontStyle.Underline);
                        Disposed += new EventHandler(MessageForm_Disposed);
                    }
                    rtbMessage.SelectionFont = _boldFont;
                    rtbMessage.Select(0, 0);
                }
                // Refresh and DoEvents paint the new text before the setter returns, even if the
                // caller keeps the thread busy afterwards.
                RepositionControls();
                this.Refresh();
                Application.DoEvents();
            }
        }

        private void MessageForm_Disposed(object sender, EventArgs e)
        {
            // This handler is attached only when _boldFont is created, so the font exists here.
            _boldFont.Dispose();
        }

        private void CentraliseWindow()
        {
            // StartPosition is Manual in the designer, so these values decide where the form
            // appears; on a 1920 by 1080 primary screen a 400 by 165 form gets Left 760 and Top
            // 458, using integer division.
            this.Top = (System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height/2) - (this.Height/2);
            this.Left = (System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width/2) - (this.Width/2);
        }
    }
}
