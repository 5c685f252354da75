/*
 * Shows the terms of an update before it is installed, read from the update's url (http, https or
 * file) into a read-only text box; when the terms cannot be read the url itself is shown. Accept
 * returns DialogResult.Yes and Decline returns DialogResult.No, and the update is installed only
 * on Yes.
 */
using System;
using System.IO;
using System.Net;
using System.Windows.Forms;

namespace BRAROZO.Updates.Client
{
    public class AutoTermsForm : System.Windows.Forms.Form
    {
        private System.Windows.Forms.Label lblTerms;
        private System.Windows.Forms.RichTextBox rtbTerms;
        private System.Windows.Forms.Button btnAccept;
        private System.Windows.Forms.Button btnDecline;

        public AutoTermsForm(string url, UpdateCollection updates, UpdateConfig config)
        {
            // Must run before the next two lines: rtbTerms is null until created here, and the
            // designer title set here would replace an earlier title.
            InitializeComponent();
            this.Text = config.ProductDescription + " " + updates.Version + " - Terms and Conditions";
            // The read runs inside the constructor, so creating the form blocks for up to
            // config.TimeOut milliseconds when the server is slow.
            rtbTerms.Text = ReadTerms(url, config);
        }

        /// <summary>
        /// Reads the terms text from the url, or gives the url itself when it cannot be read.
        /// </summary>
        private string ReadTerms(string url, UpdateConfig config)
        {
            try
            {
                Log.LogEvent("Reading update terms from: " + url);

                WebRequest request = WebRequest.Create(url);
                // In milliseconds; it limits the wait for GetResponse, not the later ReadToEnd.
                request.Timeout = config.TimeOut;

                using (WebResponse response = request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                Log.LogError("Error reading update terms from: " + url + ", Error: " + ex.Message);
                // Any failure, including a malformed url or unsupported scheme thrown by Create,
                // ends here, so the dialog still opens and the user can accept or decline.
                return url;
            }
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// The buttons' DialogResult values close the form when it is shown modally.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblTerms = new System.Windows.Forms.Label();
            this.rtbTerms = new System.Windows.Forms.RichTextBox();
            this.btnAccept = new System.Windows.Forms.Button();
            this.btnDecline = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblTerms
            // 
            this.lblTerms.AutoSize = true;
            this.lblTerms.Location = new System.Drawing.Point(12, 12);
            this.lblTerms.Name = "lblTerms";
            this.lblTerms.TabIndex = 0;
            this.lblTerms.Text = "Please read the following terms. Do you accept them and want to install the update?";
            // 
            // rtbTerms
            // 
            this.rtbTerms.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.rtbTerms.Location = new System.Drawing.Point(12, 35);
            this.rtbTerms.Name = "rtbTerms";
            this.rtbTerms.ReadOnly = true;
            this.rtbTerms.ScrollBars = System.Windows.Forms.RichTextBoxScrollBars.Vertical;
            this.rtbTerms.Size = new System.Drawing.Size(536, 300);
            this.rtbTerms.TabIndex = 1;
            this.rtbTerms.Text = "";
            // 
            // btnAccept
            // 
            this.btnAccept.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnAccept.DialogResult = System.Windows.Forms.DialogResult.Yes;
            this.btnAccept.Location = new System.Drawing.Point(388, 345);
            this.btnAccept.Name = "btnAccept";
            this.btnAccept.Size = new System.Drawing.Size(75, 23);
            this.btnAccept.TabIndex = 2;
            this.btnAccept.Text = "Accept";
            this.btnAccept.UseVisualStyleBackColor = true;
            // 
            // btnDecline
            // 
            this.btnDecline.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnDecline.DialogResult = System.Windows.Forms.DialogResult.No;
            this.btnDecline.Location = new System.Drawing.Point(473, 345);
            this.btnDecline.Name = "btnDecline";
            this.btnDecline.Size = new System.Drawing.Size(75, 23);
            this.btnDecline.TabIndex = 3;
            this.btnDecline.Text = "Decline";
            this.btnDecline.UseVisualStyleBackColor = true;
            // 
            // AutoTermsForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(560, 380);
            this.Controls.Add(this.btnDecline);
            this.Controls.Add(this.btnAccept);
            this.Controls.Add(this.rtbTerms);
            this.Controls.Add(this.lblTerms);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AutoTermsForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Terms and Conditions";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
