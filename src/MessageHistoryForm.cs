/*
 * Lists the non-deleted messages from a local XML message file in a grid and lets the user view
 * one, delete one, delete all, or open help for the configured product. On load the form builds
 * the file path, and PopulateGrid reads a fresh MessageCollection into a DataTable bound to the
 * grid. Rows are then sorted newest first, and the help file and topic are chosen from the product
 * name. Every delete goes through DeleteMessage, which changes the collection, saves it to the
 * same file and reloads the grid. Grid selection changes decide which buttons are enabled, and
 * each action finds its message through the hidden id column.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Data;
using System.Windows.Forms;
using System.Xml;
using System.IO;
using BRAROZO.Updates.Client;

namespace BRAROZO.Updates.Client
{
	public class MessageHistoryForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Full path of the message XML file, set on Load and used by every read and write.
		/// </summary>
		private string _fileName;
		/// <summary>
		/// Rebuilt from the file on every PopulateGrid call, so it always reflects the last save.
		/// </summary>
		private MessageCollection _messages;
		private UpdateConfig _config;

		private System.ComponentModel.IContainer components;
		
		private System.Windows.Forms.DataGridView grdMessages;
		private System.Windows.Forms.Button btnDeleteMessage;
		private System.Windows.Forms.Button btnDeleteAllMessages;
		private System.Windows.Forms.Button btnClose;
		private System.Windows.Forms.Button btnViewMessage;
		private System.Data.DataSet dstMessages;
		private System.Data.DataTable tblMessages;
		private System.Data.DataColumn MessageId;
		private System.Data.DataColumn TimeStamp;
		private System.Data.DataColumn MessageType;
		private System.Data.DataColumn MessageText;
		private System.Windows.Forms.DataGridViewTextBoxColumn colTimeStamp;
		private System.Windows.Forms.DataGridViewTextBoxColumn colMessageId;
		private System.Windows.Forms.DataGridViewTextBoxColumn colMesageType;
		private System.Windows.Forms.HelpProvider hlpProvider;
		private System.Windows.Forms.Button btnHelp;
		
		#region "Constructor & dispose"

		public MessageHistoryForm(UpdateConfig config)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			_config = config;
		}

		#endregion

        #region "Form Events"

		private void MessageHistoryForm_Load(object sender, System.EventArgs e)
		{
			//Default back colour
            this.BackColor = System.Drawing.Color.White;

            //Estabish file name and populate the grid
			_fileName = Functions.ReplaceFolderWildcards(Functions.GetCurrentFolder(false) + "\\downloads\\messages.xml");
			// Must run after _fileName is set, since PopulateGrid loads from it.
			PopulateGrid();

            //Position form
            CentraliseWindow();           

			//Setup help
			switch (_config.ProductName.Trim().ToLower())
			{
				case "payemaster":
					hlpProvider.HelpNamespace = Functions.GetCurrentFolder(false) + "\\PMW_Help.chm";
					hlpProvider.SetHelpKeyword(this, "View_Old_Messages.htm");
					hlpProvider.SetHelpNavigator(this, HelpNavigator.Topic);
					break;
				case "gppayroll":
					hlpProvider.HelpNamespace = Functions.GetCurrentFolder(false) + "\\Payhelp.chm";
					hlpProvider.SetHelpKeyword(this, "View_Old_Messages.htm");
					hlpProvider.SetHelpNavigator(this, HelpNavigator.Topic);
					break;
				case "earnie32":
					hlpProvider.HelpNamespace = Functions.GetCurrentFolder(false) + "\\Helpfiles\\E32H.chm";
					hlpProvider.SetHelpNavigator(this, HelpNavigator.TopicId);
					hlpProvider.SetHelpKeyword(this, "5400");
					break;
				case "payrollprofessional":
					hlpProvider.HelpNamespace = Functions.GetCurrentFolder(false) + "\\Helpfiles\\BRAROZOPay.chm";
					hlpProvider.SetHelpKeyword(this, "5400");
					hlpProvider.SetHelpNavigator(this, HelpNavigator.TopicId);
					break;
				default:
					//Reposition buttons and hide help button
                    int shiftAmount = this.btnDeleteMessage.Left - this.btnHelp.Left;
					this.btnDeleteMessage.Left = this.btnDeleteMessage.Left - shiftAmount;
					this.btnDeleteAllMessages.Left = this.btnDeleteAllMessages.Left - shiftAmount;
					this.btnHelp.Visible = false;
					break;
			}

			//Sort grid
			grdMessages.Sort(grdMessages.Columns[0], System.ComponentModel.ListSortDirection.Descending);
		}

		#endregion

		#region "Main form functions"

		/// <summary>
		/// Detaching the DataSource first keeps the grid from reacting to each cleared or added
		/// row; it is reattached after the load.
		/// </summary>
		private void PopulateGrid()
		{
			//Detach datasource
			grdMessages.DataSource = null;

			// On failure the error is only logged and the grid shows whatever rows were added
			// before it; a duplicate message id also ends the load here, because the table's
			// primary key rejects it.
			try
			{
				Log.LogEvent("Loading messages, file " + _fileName);

				//Remove all existing rows
				this.dstMessages.Tables["tblMessages"].Clear();

				//Create new messages collection
				_messages = new MessageCollection(_fileName);

				//Cycle through messages and populate grid, ignoring deleted messages
				DataRow row;
				foreach (Message message in _messages.Values)
				{
					if (!message.Deleted)
					{
						row = this.dstMessages.Tables["tblMessages"].NewRow();
						row[0] = message.Id;
						// A zero-padded, year-first string, so the descending text sort on Load
						// gives chronological order.
						row[1] = Convert.ToDateTime(message.TimeStamp).ToString("yyyy/MM/dd HH:mm:ss");
						row[2] = message.Type;
						row[3] = message.Text;
						//Add new row
						dstMessages.Tables[0].Rows.Add(row);
					}
				}
			}
			catch (Exception e)
			{
				Log.LogError("Error loading update files, Error: " + e.Message);
			}

			//Accept any new rows
			dstMessages.AcceptChanges();

			//Repopulate grid
			grdMessages.DataSource = this.dstMessages.Tables["tblMessages"];

			//Adjust buttons available
			EnableButtons();
		}


		private void EnableButtons()
		{
			// Delete is enabled only when the grid has rows and a row is selected; delete-all
			// needs only rows.
			bool hasRows = 0 < grdMessages.Rows.Count;
			bool hasSelection = 0 < grdMessages.SelectedRows.Count;

			this.btnDeleteMessage.Enabled = !hasRows ? false : hasSelection;
			this.btnDeleteAllMessages.Enabled = hasRows;
			this.btnViewMessage.Enabled = hasSelection;
		}

		
		private void grdMessages_SelectionChanged(object sender, System.EventArgs e)
		{
			EnableButtons();
		}

		
		private void grdMessages_CellDoubleClick(object sender, System.Windows.Forms.DataGridViewCellEventArgs e)
		{		
			try
			{
				// Row index -1 is the header row, so double-clicking a header does nothing; the id
				// is then read from the selected row, which in full-row single-select mode is the
				// clicked row.
				if (-1 < e.RowIndex)
				{
					// Cell 1 is the hidden colMessageId column, which holds the collection key.
					ViewMessage(grdMessages.SelectedRows[0].Cells[1].Value.ToString());
				}
			}
			catch {}
		}

		
		private void btnDeleteMessage_Click(object sender, System.EventArgs e)
		{
			//Confirm deletion
			if (MessageBox.Show("Are you sure you want to delete this message?", "Delete Message", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
			{
				DeleteMessage(grdMessages.SelectedRows[0].Cells[1].Value.ToString());
			}
		}

		
		private void btnDeleteAllMessages_Click(object sender, System.EventArgs e)
		{
			//Confirm deletion
			if (MessageBox.Show("Are you sure you want to delete all messages?", "Delete all Messages", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
			{
				// An empty id is the sentinel that DeleteMessage treats as delete all.
				DeleteMessage("");
			}
		}
		

		private void btnViewMessage_Click(object sender, System.EventArgs e)
		{
			try
			{
				ViewMessage(grdMessages.SelectedRows[0].Cells[1].Value.ToString());
			}
			catch {}
		}

		
		private void btnClose_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}
		
		
		/// <summary>
		/// Writes the collection back only when the detail dialog returns Yes; any other close
		/// leaves the file unchanged.
		/// </summary>
		private void ViewMessage(string selectedId)
		{
			//Get the message
			Message message = _messages[selectedId] as Message;

			//Create message details form
			MessageFormRichText frm = new MessageFormRichText(message);

			//Show dialog and save messages if new read
			if(frm.ShowDialog() == DialogResult.Yes)
			{
				_messages.Save(_fileName);
			}

			//Dispose dialog
			frm.Dispose();
			frm = null;
		}
		
		
		/// <summary>
		/// Save then PopulateGrid: the grid is rebuilt from the file just written, so rows flagged
		/// as deleted drop out.
		/// </summary>
		private void DeleteMessage(string selectedId)
		{
			//Delete message
			if(selectedId == "")
			{
				_messages.DeleteAllMessages();
			}
			else
			{
				_messages.DeleteMessage(selectedId);
			}

			//Save reference data
			_messages.Save(_fileName);

			//Repopulate status grid
			PopulateGrid();
		}


		#endregion

		#region "Save and delete config files"

		/// <summary>
		/// Loads the file without resolving external resources, sets the root element's isDeleted
		/// attribute to "true", deletes the existing file and writes the document back under the
		/// same name. Any failure, including a missing attribute, is only logged.
		/// </summary>
		public void Save(bool updatelastChecked)
		{
			XmlDocument doc = null;
			try
			{
				Log.LogEvent("Deleting messages config");

				//Prepare XML doc
				doc = new XmlDocument();
				doc.XmlResolver = null;
				doc.Load(_fileName);

				//Mark item deleted
				doc.DocumentElement.Attributes["isDeleted"].Value = "true";

				//Delete file
                if (File.Exists(_fileName))
                {
                    Log.LogEvent("Deleting: " + _fileName);
                    File.Delete(_fileName);
                    Log.LogEvent("Deleted: " + _fileName);                    
                }

                //Save file
				Log.LogEvent("Saving: " + _fileName);
				doc.Save(_fileName);
                Log.LogEvent("Saved: " + _fileName);
			}
			catch (Exception e)
			{
				Log.LogError("Error saving config, Error: " + e.Message);
			}
			finally
			{
				doc = null;
			}
		}

		#endregion

		#region "Private functions"

        /// <summary>
        /// Centres on the primary screen using integer arithmetic, for example (1080 / 2) - (328 /
        /// 2) = 376 for the top.
        /// </summary>
        private void CentraliseWindow()
        {
            this.Top = Screen.PrimaryScreen.Bounds.Height / 2 - this.Height/2;
            this.Left = Screen.PrimaryScreen.Bounds.Width / 2 - this.Width/2;
        }

		private void btnHelp_Click(object sender, EventArgs e)
		{
			// These two products use numeric topic ids set on Load; the others use a topic file
			// name. Help is hidden for unknown products, so the default branch serves only the two
			// named ones.
			switch (_config.ProductName.Trim().ToLower())
			{
				case "earnie32":
				case "payrollprofessional":
					//Help with topic ID
					Help.ShowHelp(this, this.hlpProvider.HelpNamespace, HelpNavigator.TopicId, this.hlpProvider.GetHelpKeyword(this));
					break;
				default:
					//Help with topic name
					Help.ShowHelp(this, this.hlpProvider.HelpNamespace, this.hlpProvider.GetHelpKeyword(this));
					break;
			}
		}
		#endregion
		
		#region Windows Form Designer generated code

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// The grid columns bind to table columns through DataPropertyName with AutoGenerateColumns
		/// off, so MessageText is loaded but never displayed.
		/// </summary>
		private void InitializeComponent()
		{
			System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle1 = new System.Windows.Forms.DataGridViewCellStyle();
			System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle2 = new System.Windows.Forms.DataGridViewCellStyle();
			System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle3 = new System.Windows.Forms.DataGridViewCellStyle();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MessageHistoryForm));
			this.grdMessages = new System.Windows.Forms.DataGridView();
			this.colTimeStamp = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.colMessageId = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.colMesageType = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.dstMessages = new System.Data.DataSet();
			this.tblMessages = new System.Data.DataTable();
			this.MessageId = new System.Data.DataColumn();
			this.TimeStamp = new System.Data.DataColumn();
			this.MessageType = new System.Data.DataColumn();
			this.MessageText = new System.Data.DataColumn();
			this.btnDeleteMessage = new System.Windows.Forms.Button();
			this.btnDeleteAllMessages = new System.Windows.Forms.Button();
			this.btnClose = new System.Windows.Forms.Button();
			this.btnViewMessage = new System.Windows.Forms.Button();
			this.hlpProvider = new System.Windows.Forms.HelpProvider();
			this.btnHelp = new System.Windows.Forms.Button();
			((System.ComponentModel.ISupportInitialize)(this.grdMessages)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.dstMessages)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.tblMessages)).BeginInit();
			this.SuspendLayout();
			// 
			// grdMessages
			// 
			this.grdMessages.AllowUserToAddRows = false;
			this.grdMessages.AllowUserToDeleteRows = false;
			this.grdMessages.AllowUserToResizeRows = false;
			dataGridViewCellStyle1.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(224)))), ((int)(((byte)(224)))), ((int)(((byte)(224)))));
			this.grdMessages.AlternatingRowsDefaultCellStyle = dataGridViewCellStyle1;
			this.grdMessages.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.grdMessages.AutoGenerateColumns = false;
			this.grdMessages.BackgroundColor = System.Drawing.Color.White;
			this.grdMessages.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.grdMessages.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
			this.grdMessages.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.colTimeStamp,
            this.colMessageId,
            this.colMesageType});
			this.grdMessages.DataSource = this.dstMessages;
			this.grdMessages.Location = new System.Drawing.Point(12, 12);
			this.grdMessages.MultiSelect = false;
			this.grdMessages.Name = "grdMessages";
			this.grdMessages.RowHeadersVisible = false;
			this.grdMessages.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
			this.grdMessages.Size = new System.Drawing.Size(546, 269);
			this.grdMessages.TabIndex = 0;
			this.grdMessages.CellDoubleClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.grdMessages_CellDoubleClick);
			this.grdMessages.SelectionChanged += new System.EventHandler(this.grdMessages_SelectionChanged);
			// 
			// colTimeStamp
			// 
			this.colTimeStamp.DataPropertyName = "TimeStamp";
			dataGridViewCellStyle2.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
			dataGridViewCellStyle2.Padding = new System.Windows.Forms.Padding(3, 0, 0, 0);
			this.colTimeStamp.DefaultCellStyle = dataGridViewCellStyle2;
			this.colTimeStamp.HeaderText = "Date & Time Issued";
			this.colTimeStamp.Name = "colTimeStamp";
			this.colTimeStamp.ReadOnly = true;
			this.colTimeStamp.Width = 130;
			// 
			// colMessageId
			// 
			this.colMessageId.DataPropertyName = "MessageId";
			this.colMessageId.HeaderText = "MessageId";
			this.colMessageId.MinimumWidth = 2;
			this.colMessageId.Name = "colMessageId";
			this.colMessageId.ReadOnly = true;
			this.colMessageId.Resizable = System.Windows.Forms.DataGridViewTriState.False;
			this.colMessageId.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
			this.colMessageId.Visible = false;
			this.colMessageId.Width = 2;
			// 
			// colMesageType
			// 
			this.colMesageType.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
			this.colMesageType.DataPropertyName = "MessageType";
			dataGridViewCellStyle3.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
			dataGridViewCellStyle3.Padding = new System.Windows.Forms.Padding(3, 0, 0, 0);
			this.colMesageType.DefaultCellStyle = dataGridViewCellStyle3;
			this.colMesageType.HeaderText = "Message";
			this.colMesageType.Name = "colMesageType";
			this.colMesageType.ReadOnly = true;
			// 
			// dstMessages
			// 
			this.dstMessages.DataSetName = "dstMessages";
			this.dstMessages.Tables.AddRange(new System.Data.DataTable[] {
            this.tblMessages});
			// 
			// tblMessages
			// 
			this.tblMessages.Columns.AddRange(new System.Data.DataColumn[] {
            this.MessageId,
            this.TimeStamp,
            this.MessageType,
            this.MessageText});
			this.tblMessages.Constraints.AddRange(new System.Data.Constraint[] {
            new System.Data.UniqueConstraint("Constraint1", new string[] {
                        "MessageId"}, true)});
			this.tblMessages.PrimaryKey = new System.Data.DataColumn[] {
        this.MessageId};
			this.tblMessages.TableName = "tblMessages";
			// 
			// MessageId
			// 
			this.MessageId.AllowDBNull = false;
			this.MessageId.ColumnName = "MessageId";
			// 
			// TimeStamp
			// 
			this.TimeStamp.ColumnName = "TimeStamp";
			// 
			// MessageType
			// 
			this.MessageType.ColumnName = "MessageType";
			// 
			// MessageText
			// 
			this.MessageText.ColumnName = "MessageText";
			// 
			// btnDeleteMessage
			// 
			this.btnDeleteMessage.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.btnDeleteMessage.Location = new System.Drawing.Point(93, 293);
			this.btnDeleteMessage.Name = "btnDeleteMessage";
			this.btnDeleteMessage.Size = new System.Drawing.Size(124, 23);
			this.btnDeleteMessage.TabIndex = 2;
			this.btnDeleteMessage.Text = "&Delete Message";
			this.btnDeleteMessage.UseVisualStyleBackColor = true;
			this.btnDeleteMessage.Click += new System.EventHandler(this.btnDeleteMessage_Click);
			// 
			// btnDeleteAllMessages
			// 
			this.btnDeleteAllMessages.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.btnDeleteAllMessages.Location = new System.Drawing.Point(223, 293);
			this.btnDeleteAllMessages.Name = "btnDeleteAllMessages";
			this.btnDeleteAllMessages.Size = new System.Drawing.Size(124, 23);
			this.btnDeleteAllMessages.TabIndex = 3;
			this.btnDeleteAllMessages.Text = "Delete &All Messages";
			this.btnDeleteAllMessages.UseVisualStyleBackColor = true;
			this.btnDeleteAllMessages.Click += new System.EventHandler(this.btnDeleteAllMessages_Click);
			// 
			// btnClose
			// 
			this.btnClose.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btnClose.Location = new System.Drawing.Point(483, 293);
			this.btnClose.Name = "btnClose";
			this.btnClose.Size = new System.Drawing.Size(75, 23);
			this.btnClose.TabIndex = 5;
			this.btnClose.Text = "&Close";
			this.btnClose.UseVisualStyleBackColor = true;
			this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
			// 
			// btnViewMessage
			// 
			this.btnViewMessage.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btnViewMessage.Location = new System.Drawing.Point(353, 293);
			this.btnViewMessage.Name = "btnViewMessage";
			this.btnViewMessage.Size = new System.Drawing.Size(124, 23);
			this.btnViewMessage.TabIndex = 4;
			this.btnViewMessage.Text = "&View Message";
			this.btnViewMessage.UseVisualStyleBackColor = true;
			this.btnViewMessage.Click += new System.EventHandler(this.btnViewMessage_Click);
			// 
			// btnHelp
			// 
			this.btnHelp.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.btnHelp.Location = new System.Drawing.Point(12, 293);
			this.btnHelp.Name = "btnHelp";
			this.btnHelp.Size = new System.Drawing.Size(75, 23);
			this.btnHelp.TabIndex = 1;
			this.btnHelp.Text = "&Help";
			this.btnHelp.UseVisualStyleBackColor = true;
			this.btnHelp.Click += new System.EventHandler(this.btnHelp_Click);
			// 
			// MessageHistoryForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(570, 328);
			this.Controls.Add(this.btnHelp);
			this.Controls.Add(this.btnViewMessage);
			this.Controls.Add(this.btnClose);
			this.Controls.Add(this.btnDeleteAllMessages);
			this.Controls.Add(this.btnDeleteMessage);
			this.Controls.Add(this.grdMessages);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.MinimumSize = new System.Drawing.Size(578, 300);
			this.Name = "MessageHistoryForm";
			this.hlpProvider.SetShowHelp(this, true);
			this.Text = "View messages from BRAROZO";
			this.Load += new System.EventHandler(this.MessageHistoryForm_Load);
			((System.ComponentModel.ISupportInitialize)(this.grdMessages)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.dstMessages)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.tblMessages)).EndInit();
			this.ResumeLayout(false);
		}
		#endregion
    }
}
