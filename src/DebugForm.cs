/*
 * Debug window that fills three text boxes from the shared UpdateConfig on load and, when Download
 * is clicked, asks Updater which updates are waiting and opens one DownloadForm per update in
 * turn. The config field is handed by ref to both Updater and DownloadForm, so either may replace
 * it. Errors raised while running the forms are written into the output box, while errors from the
 * update check itself only go to the log.
 */
using System;
using System.Windows.Forms;


namespace BRAROZO.Updates.Client
{
	public class DebugForm : Form
	{
		/// <summary>
		/// Set once in the constructor, read by DebugForm_Load and passed on by ref on every
		/// Download click.
		/// </summary>
		private UpdateConfig _config;
		
		public DebugForm(ref UpdateConfig config)
		{
			_config = config;
			InitializeComponent();
		}

		private System.ComponentModel.IContainer components;
		private Button btnDownload;
		private TextBox txtOutput;
		private TextBox txtProduct;
		private TextBox txtVersion;
		private TextBox txtLicence;
		private Label lblProduct;
		private Label lblVersion;
		private Label lblLicence;
		
		private void DebugForm_Load(object sender, EventArgs e)
		{
			txtProduct.Text = _config.ProductName;
			txtVersion.Text = _config.Version;
			txtLicence.Text = _config.SerialNo;
			txtOutput.Text = "";
		}
		
		private void btnDownload_Click(object sender, EventArgs e)
		{
			
			txtOutput.Text = "";
			Updater u= new Updater();
			UpdateCollection updates = new UpdateCollection();
			try
			{
				if (u.UpdatesToDownload(ref _config,ref updates))
				{
					try
					{
						foreach (UpdateFile updateFile in updates)
						{
							// Each update gets its own one-item collection, so every DownloadForm
							// handles exactly one file.
							UpdateCollection tempUpdates = new UpdateCollection();
							tempUpdates.AddFile(updateFile);
							Log.LogEvent("Running download form");
							DownloadForm frm = new DownloadForm(ref _config,ref tempUpdates);
							frm.ShowDialog();
							if (tempUpdates.DownloadComplete == false)
								frm.Dispose();
						}
					}
					catch (Exception ex)
					{
						txtOutput.Text += Environment.NewLine + "Error running download form, Exception: " + ex.Message;
					}
				}
				else
				{
					txtOutput.Text += Environment.NewLine + "No new updates found, version: " + updates.Version;
				}
			}
			catch (Exception ex)
			{
				Log.LogEvent("Error checking for updates: " + ex.Message);
			}
			finally
			{
				u =null;
			}

		}
	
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
			this.btnDownload = new System.Windows.Forms.Button();
			this.txtOutput = new System.Windows.Forms.TextBox();
			this.txtProduct = new System.Windows.Forms.TextBox();
			this.txtVersion = new System.Windows.Forms.TextBox();
			this.txtLicence = new System.Windows.Forms.TextBox();
			this.lblProduct = new System.Windows.Forms.Label();
			this.lblVersion = new System.Windows.Forms.Label();
			this.lblLicence = new System.Windows.Forms.Label();
			this.SuspendLayout();
			//
			//btnDownload
			//
			this.btnDownload.Location = new System.Drawing.Point(358, 14);
			this.btnDownload.Name = "btnDownload";
			this.btnDownload.Size = new System.Drawing.Size(75, 31);
			this.btnDownload.TabIndex = 0;
			this.btnDownload.Text = "Download";
			this.btnDownload.UseVisualStyleBackColor = true;
			this.btnDownload.Click += new System.EventHandler(this.btnDownload_Click);
			//
			//txtOutput
			//
			this.txtOutput.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom) 
						| AnchorStyles.Left) 
						| AnchorStyles.Right)));
			this.txtOutput.Location = new System.Drawing.Point(13, 62);
			this.txtOutput.Multiline = true;
			this.txtOutput.Name = "txtOutput";
			this.txtOutput.Size = new System.Drawing.Size(420, 278);
			this.txtOutput.TabIndex = 1;
			//
			//txtProduct
			//
			this.txtProduct.Location = new System.Drawing.Point(13, 25);
			this.txtProduct.Name = "txtProduct";
			this.txtProduct.Size = new System.Drawing.Size(100, 20);
			this.txtProduct.TabIndex = 2;
			//
			//txtVersion
			//
			this.txtVersion.Location = new System.Drawing.Point(132, 23);
			this.txtVersion.Name = "txtVersion";
			this.txtVersion.Size = new System.Drawing.Size(100, 20);
			this.txtVersion.TabIndex = 3;
			//
			//txtLicence
			//
			this.txtLicence.Location = new System.Drawing.Point(244, 23);
			this.txtLicence.Name = "txtLicence";
			this.txtLicence.Size = new System.Drawing.Size(100, 20);
			this.txtLicence.TabIndex = 4;
			//
			//lblProduct
			//
			this.lblProduct.AutoSize = true;
			this.lblProduct.Location = new System.Drawing.Point(12, 9);
			this.lblProduct.Name = "lblProduct";
			this.lblProduct.Size = new System.Drawing.Size(44, 13);
			this.lblProduct.TabIndex = 5;
			this.lblProduct.Text = "Product";
			//
			//lblVersion
			//
			this.lblVersion.AutoSize = true;
			this.lblVersion.Location = new System.Drawing.Point(129, 7);
			this.lblVersion.Name = "lblVersion";
			this.lblVersion.Size = new System.Drawing.Size(42, 13);
			this.lblVersion.TabIndex = 6;
			this.lblVersion.Text = "Version";
			//
			//lblLicence
			//
			this.lblLicence.AutoSize = true;
			this.lblLicence.Location = new System.Drawing.Point(241, 7);
			this.lblLicence.Name = "lblLicence";
			this.lblLicence.Size = new System.Drawing.Size(45, 13);
			this.lblLicence.TabIndex = 7;
			this.lblLicence.Text = "Licence";
			//
			//DebugForm
			//
			this.AutoScaleDimensions = new System.Drawing.SizeF(6f, 13f);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(445, 352);
			this.Controls.Add(this.lblLicence);
			this.Controls.Add(this.lblVersion);
			this.Controls.Add(this.lblProduct);
			this.Controls.Add(this.txtLicence);
			this.Controls.Add(this.txtVersion);
			this.Controls.Add(this.txtProduct);
			this.Controls.Add(this.txtOutput);
			this.Controls.Add(this.btnDownload);
			this.Name = "DebugForm";
			this.Text = "Debug";
			this.Load += new System.EventHandler(this.DebugForm_Load);
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
	
}
