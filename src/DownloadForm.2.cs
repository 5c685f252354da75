/*
 * Shows and drives the download of pending updates through a Downloader job, with a small progress
 * window and a tray icon that has a Resume/Pause/Cancel/Exit menu. Loading the form starts the
 * job. A timer then calls UpdateProgress, which reads the job state, shows a balloon tip when the
 * state changes, and sets the label, progress bar, tooltip and icon on every tick. When the job is
 * transferred, fails or is cancelled, the form finishes, deletes or closes the update set. Closing
 * is refused, and the window only minimised to the tray, until _allowClose is set or Windows
 * itself ends the program.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

using System.Threading;
using Microsoft.Msdn.Samples.BITS;

namespace BRAROZO.Updates.Client
{
    public class DownloadForm : System.Windows.Forms.Form
    {

        #region " Windows Form Designer generated code"

        /// <summary>
        /// The Downloader is built from the form's own _config and _updates fields. It must exist
        /// before Load, because DownloadForm_Load starts the job through it.
        /// </summary>
        public DownloadForm(ref UpdateConfig config, ref UpdateCollection updates)
        {
            InitializeComponent();
            _config = config;
            _updates = updates;
            _downloader = new Downloader(ref _config, ref _updates);
        }

        /// <summary>
        /// The components container owns the timer, tray icon, menu and image list, so disposing it
        /// releases all of them.
        /// </summary>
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
            components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DownloadForm));
            tmrRefresh = new System.Windows.Forms.Timer(components);
            prgDownload = new System.Windows.Forms.ProgressBar();
            lblInfo = new System.Windows.Forms.Label();
            nfiStatus = new System.Windows.Forms.NotifyIcon(components);
            mnuActions = new System.Windows.Forms.ContextMenuStrip(components);
            mnuStart = new System.Windows.Forms.ToolStripMenuItem();
            mnuStop = new System.Windows.Forms.ToolStripMenuItem();
            mnuCancel = new System.Windows.Forms.ToolStripMenuItem();
            mnuActionsSeperator = new System.Windows.Forms.ToolStripSeparator();
            mnuExit = new System.Windows.Forms.ToolStripMenuItem();
            imlIcons = new System.Windows.Forms.ImageList(components);
            mnuActions.SuspendLayout();
            SuspendLayout();
            // 
            // tmrRefresh
            // 
            tmrRefresh.Interval = 1000;
            tmrRefresh.Tick += new System.EventHandler(tmrRefresh_Tick);
            // 
            // prgDownload
            // 
            prgDownload.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            prgDownload.Location = new System.Drawing.Point(12, 40);
            prgDownload.Name = "prgDownload";
            prgDownload.Size = new System.Drawing.Size(368, 23);
            prgDownload.TabIndex = 7;
            // 
            // lblInfo
            // 
            lblInfo.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            lblInfo.Location = new System.Drawing.Point(12, 9);
            lblInfo.Name = "lblInfo";
            lblInfo.Size = new System.Drawing.Size(368, 28);
            lblInfo.TabIndex = 9;
            lblInfo.Text = "lblDownload";
            // 
            // nfiStatus
            // 
            nfiStatus.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
            nfiStatus.BalloonTipText = "Some interesting text here i suppose this is interesting";
            nfiStatus.BalloonTipTitle = "Download info";
            nfiStatus.ContextMenuStrip = mnuActions;
            nfiStatus.Icon = (System.Drawing.Icon)resources.GetObject("nfiStatus.Icon");
            nfiStatus.Text = "Downloading..";
            nfiStatus.Visible = true;
            nfiStatus.DoubleClick += new System.EventHandler(nfiStatus_DoubleClick);
            // 
            // mnuActions
            // 
            mnuActions.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
                mnuStart,
                mnuStop,
                mnuCancel,
                mnuActionsSeperator,
                mnuExit});
            mnuActions.Name = "mnuExit";
            mnuActions.Size = new System.Drawing.Size(124, 98);
            mnuActions.Text = "Exit";
            mnuActions.Opening += new System.ComponentModel.CancelEventHandler(mnuActions_Opening);
            // 
            // mnuStart
            // 
            mnuStart.Name = "mnuStart";
            mnuStart.Size = new System.Drawing.Size(123, 22);
            mnuStart.Text = "&Resume";
            mnuStart.Click += new System.EventHandler(mnuStart_Click);
            // 
            // mnuStop
            // 
            mnuStop.Name = "mnuStop";
            mnuStop.Size = new System.Drawing.Size(123, 22);
            mnuStop.Text = "&Pause";
            mnuStop.Click += new System.EventHandler(mnuStop_Click);
            // 
            // mnuCancel
            // 
            mnuCancel.Name = "mnuCancel";
            mnuCancel.Size = new System.Drawing.Size(123, 22);
            mnuCancel.Text = "&Cancel";
            mnuCancel.Click += new System.EventHandler(mnuCancel_Click);
            // 
            // mnuActionsSeperator
            // 
            mnuActionsSeperator.Name = "mnuActionsSeperator";
            mnuActionsSeperator.Size = new System.Drawing.Size(120, 6);
            // 
            // mnuExit
            // 
            mnuExit.Name = "mnuExit";
            mnuExit.Size = new System.Drawing.Size(123, 22);
            mnuExit.Text = "E&xit";
            mnuExit.Click += new System.EventHandler(mnuExit_Click);
            // 
            // imlIcons
            // 
            imlIcons.ImageStream = (System.Windows.Forms.ImageListStreamer)resources.GetObject("imlIcons.ImageStream");
            imlIcons.TransparentColor = System.Drawing.Color.Transparent;
            imlIcons.Images.SetKeyName(0, "icoDownloadProgress_00.ico");
            imlIcons.Images.SetKeyName(1, "icoDownloadProgress_01.ico");
            imlIcons.Images.SetKeyName(2, "icoDownloadProgress_02.ico");
            imlIcons.Images.SetKeyName(3, "icoDownloadProgress_03.ico");
            imlIcons.Images.SetKeyName(4, "icoDownloadProgress_04.ico");
            imlIcons.Images.SetKeyName(5, "icoDownloadProgress_05.ico");
            imlIcons.Images.SetKeyName(6, "icoDownloadProgress_06.ico");
            imlIcons.Images.SetKeyName(7, "icoDownloadProgress_07.ico");
            imlIcons.Images.SetKeyName(8, "icoDownloadProgress_08.ico");
            imlIcons.Images.SetKeyName(9, "icoDownloadProgress_09.ico");
            imlIcons.Images.SetKeyName(10, "icoDownloadProgress_10.ico");
            imlIcons.Images.SetKeyName(11, "icoDownloadProgress_11.ico");
            imlIcons.Images.SetKeyName(12, "icoDownloadProgress_12.ico");
            imlIcons.Images.SetKeyName(13, "icoDownloadProgress_Error.ico");
            // 
            // DownloadForm
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(392, 75);
            Controls.Add(prgDownload);
            Controls.Add(lblInfo);
            Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            MaximizeBox = false;
            Name = "DownloadForm";
            StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            Text = "Downloading";
            Load += new System.EventHandler(DownloadForm_Load);
            FormClosing += new System.Windows.Forms.FormClosingEventHandler(DownloadForm_FormClosing);
            Resize += new System.EventHandler(DownloadForm_Resize);
            mnuActions.ResumeLayout(false);
            ResumeLayout(false);
        }
        /// <summary>
        /// The download starts before the window is centred, and StartDownload refreshes the
        /// display at once rather than waiting for the first tick.
        /// </summary>
        private void DownloadForm_Load(object sender, EventArgs e)
        {
            Text = _config.ProductDescription + " update(s) downloading...";
            StartDownload();
            WindowState = FormWindowState.Normal;
            CentraliseWindow();
        }
        /// <summary>
        /// A minimised window is hidden from both the screen and the taskbar, leaving only the tray
        /// icon; double-clicking that icon brings the window back.
        /// </summary>
        private void DownloadForm_Resize(object sender, EventArgs e)
        {
            Visible = !(WindowState == FormWindowState.Minimized);
            ShowInTaskbar = !(WindowState == FormWindowState.Minimized);
        }
        /// <summary>
        /// Any close not flagged by _allowClose is turned into a minimise, so the job keeps running
        /// in the tray. Windows shutdown and Task Manager closes always go through. An allowed
        /// close waits 2 s while still pumping messages, then pauses the job if it is still
        /// transferring.
        /// </summary>
        private void DownloadForm_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.WindowsShutDown || e.CloseReason == CloseReason.TaskManagerClosing)
                _allowClose = true;

            if (!_allowClose)
            {
                e.Cancel = true;
                WindowState = FormWindowState.Minimized;
            }
            else
            {
                Wait(2000);
                if (_downloader.GetState() == JobState.Transferring)
                    StopDownload();
            }
        }
        /// <summary>
        /// This acts only when the requested state differs from the current one. Enabling also sets
        /// the interval to 2000 ms, replacing the 1000 ms set in InitializeComponent.
        /// </summary>
        private void EnableTimer(bool enable)
        {
            if (tmrRefresh.Enabled != enable)
            {
                if (enable == true)
                {
                    tmrRefresh.Interval = 2000;
                    tmrRefresh.Enabled = true;
                }
                else
                    tmrRefresh.Enabled = false;
            }
        }
        private void tmrRefresh_Tick(System.Object sender, System.EventArgs e)
        {
            UpdateProgress();
        }

        #endregion

        #region Member Variables

        private UpdateConfig _config;
        private UpdateCollection _updates;
        private Downloader _downloader;
        private JobState _jobState;
        /// <summary>
        /// Set just before each Close() that must really end the form; DownloadForm_FormClosing
        /// reads it to decide between closing and minimising.
        /// </summary>
        private bool _allowClose;
        // Icons made from imlIcons' images, by index; each is made once, on first use, so the
        // refreshes make no new icon handles
        private System.Collections.Generic.Dictionary<int, Icon> _icons = new System.Collections.Generic.Dictionary<int, Icon>();

        #endregion

        #region Private Methods

        /// <summary>
        /// If starting the job throws, the error is only logged and the timer stays off, so the
        /// display is not refreshed again until the next menu action.
        /// </summary>
        private void StartDownload()
        {
            try
            {
                _downloader.StartDownload();
                UpdateProgress();
                EnableTimer(true);
            }
            catch (Exception ex)
            {
                Log.LogEvent("Error starting download: " + ex.Message);
            }
        }
        /// <summary>
        /// The timer is left running, so later ticks keep showing the paused percentage.
        /// </summary>
        private void StopDownload()
        {
            try
            {
                _downloader.StopDownload();
                UpdateProgress();
            }
            catch (Exception ex)
            {
               Log.LogEvent("Error stopping download: " + ex.Message);
            }
        }
        /// <summary>
        /// The timer is stopped before cancelling so that no further tick can refresh a form that
        /// is about to close. The single refresh after cancelling runs UpdateProgress's Cancelled
        /// case if the job now reports Cancelled, and that case deletes the pending updates.
        /// </summary>
        private void CancelDownload()
        {
            try
            {
                if (MessageBox.Show("Are you sure you want to cancel the " + _updates.Version + " download?", "Auto Update", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                {
                    EnableTimer(false);
                    _downloader.CancelDownload();
                    UpdateProgress();
                    _allowClose = true;
                    Close();
                }
            }
            catch (Exception ex)
            {
                Log.LogEvent("Download error: " + ex.Message);
            }
        }
        /// <summary>
        /// The order matters: the job is completed and DownloadComplete is saved before the message
        /// appears. The tray icon is disposed before Close so that it does not stay in the
        /// notification area.
        /// </summary>
        private void FinishDownload()
        {
            try
            {
                EnableTimer(false);
                _downloader.CompleteDownload();
                _updates.DownloadComplete = true;
                _updates.Save();
                MessageBox.Show( _config.ProductDescription + " " + _updates.Version + " download complete. " + Environment.NewLine + Environment.NewLine + "Updates will be installed automatically next time you run " +    _config.ProductDescription, "Auto Update", MessageBoxButtons.OK, MessageBoxIcon.Information);
                nfiStatus.Dispose();
                _allowClose = true;
                Close();
            }
            catch (Exception ex)
            {
                Log.LogEvent("Download error: " + ex.Message);
            }
        }
        /// <summary>
        /// The first switch reacts only to a change from _jobState, so each balloon appears once
        /// per transition. The second switch runs on every call and redraws the display. Every
        /// exception is swallowed, so a failed refresh leaves the previous display in place.
        /// </summary>
        private void UpdateProgress()
        {
            try
            {
                JobState state = _downloader.GetState();

                #region Notification icon handling

                if (!_jobState.Equals(state))
                {
                    switch (state)
                    {
                        case JobState.Queued:
                            ShowBalloonTip("Download queued", ToolTipIcon.Info);
                            break;
                        case JobState.Connecting:
                            // Coming from Suspended, Connecting means the Resume menu item was
                            // used, so the tip says resuming rather than starting.
                            if (_jobState == JobState.Suspended)
                                ShowBalloonTip("Download resuming", ToolTipIcon.Info);
                            else
                                ShowBalloonTip("Download starting", ToolTipIcon.Info);
                            break;
                        case JobState.Transferring:
                            ShowBalloonTip("Downloading...", ToolTipIcon.Info);
                            break;
                        case JobState.Suspended:
                            ShowBalloonTip("Download paused", ToolTipIcon.Info);
                            break;
                        case JobState.Transferred:
                            ShowBalloonTip("Download complete", ToolTipIcon.Info);
                            break;
                        case JobState.Cancelled:
                            ShowBalloonTip("Download cancelled", ToolTipIcon.Info);
                            MessageBox.Show("Download cancelled", "Auto Update", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            // A cancelled download discards its pending updates and closes the
                            // form, however the job was cancelled.
                            _updates.Delete();
                            _allowClose = true;
                            Close();
                            break;
                    }
                    _jobState = state;
                }

                #endregion

                // Progress is clamped to 0..99, so the bar stays inside ProgressBar's default
                // 0..100 range and reaches 100 only in the Transferred and Error cases.
                int progress = 0;
                switch (state)
                {
                    #region Job state handling

                    case JobState.Transferred:
                        lblInfo.Text = "Download complete";
                        prgDownload.Value = 100;
                        nfiStatus.Text = lblInfo.Text + Environment.NewLine + _downloader.GetTransferredMessage();
                        // Count - 2 is the last progress frame; with the fourteen keyed images
                        // that is index 12, and Count - 1 (13) is the error icon.
                        Icon icon = GetIcon(imlIcons.Images.Count - 2);
                        nfiStatus.Icon = icon;
                        Icon = icon;
                        FinishDownload();
                        break;

                    case JobState.Suspended:
                        progress = _downloader.GetProgress();
                        if (progress > 99)
                            progress = 99;
                        if (progress < 0)
                            progress = 0;
                        lblInfo.Text = "Download paused... " + progress.ToString("##0") + "%";
                        prgDownload.Value = progress;
                        nfiStatus.Text = lblInfo.Text + Environment.NewLine + _downloader.GetTransferredMessage();
                        icon = GetIcon(GetProgressIcon(progress));
                        nfiStatus.Icon = icon;
                        Icon = icon;
                        break;

                    case JobState.Error:
                        lblInfo.Text = "Download error: " + _downloader.GetError();
                        prgDownload.Value = 100;
                        // NotifyIcon text must be shorter than 64 characters. A longer message is
                        // cut to 60 characters plus "...", which gives 63.
                        nfiStatus.Text = (lblInfo.Text.Length < 64 ? lblInfo.Text : lblInfo.Text.Substring(0,60) + "...");
                        icon = GetIcon(imlIcons.Images.Count - 1);
                        nfiStatus.Icon = icon;
                        Icon = icon;
                        // On error the job is cancelled and its updates deleted before the support
                        // dialog is shown. ShowDialog blocks until the user closes that dialog,
                        // and the form closes afterwards.
                        EnableTimer(false);
                        _downloader.CancelDownload();
                        _updates.Delete();
                        string message = _config.ProductDescription + " " + _updates.Version + " has failed to download." + Environment.NewLine + "If you require further assistance please contact support:";
                        NotifyForm Notify = new NotifyForm("Download Failed", message, _config.SupportEmail, _config.SupportTelephone, SystemIcons.Error, _config);
                        Notify.ShowDialog();
                        Notify.Dispose();
                        Notify = null;
                        _allowClose = true;
                        Close();
                        break;

                    default:
                        progress = _downloader.GetProgress();
                        if (progress > 99)
                            progress = 99;
                        if (progress < 0)
                            progress = 0;
                        lblInfo.Text = "Downloading... " + progress.ToString("##0") + "%";
                        prgDownload.Value = progress;
                        nfiStatus.Text = lblInfo.Text + Environment.NewLine + _downloader.GetTransferredMessage();
                        icon = GetIcon(GetProgressIcon(progress));
                        nfiStatus.Icon = icon;
                        Icon = icon;
                        break;

                        #endregion
                }
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Maps a 0..100 percentage onto the progress frames 0..Count-2, rounding to the nearest
        /// frame. With 14 images: 50% gives 600/100 = 6, 99% gives 11.88, which rounds to 12, and
        /// 4% gives 0.48, which rounds to 0. Any exception falls back to frame 0.
        /// </summary>
        private int GetProgressIcon(int progress)
        {
            try
            {
                int iconNumber = System.Convert.ToInt32(System.Convert.ToDouble(progress * (imlIcons.Images.Count - 2)) / 100);
                if (iconNumber < 0) iconNumber = 0;
                if (iconNumber > imlIcons.Images.Count - 2) iconNumber = imlIcons.Images.Count - 2;
                return iconNumber;
            }
            catch
            {
                return 0;
            }
        }
        /// <summary>
        /// GetHicon creates a new icon handle for each call, so each index is converted once and
        /// then reused from _icons on every later refresh.
        /// </summary>
        private Icon GetIcon(int index)
        {
            Icon icon;
            if (!_icons.TryGetValue(index, out icon))
            {
                icon = Icon.FromHandle(((Bitmap)imlIcons.Images[index]).GetHicon());
                _icons.Add(index, icon);
            }
            return icon;
        }
        /// <summary>
        /// Pumping messages before and after the sleep lets pending paints and events run around a
        /// pause that otherwise blocks the UI thread.
        /// </summary>
        private void Wait(int sleepTime)
        {
            System.Windows.Forms.Application.DoEvents();
            System.Threading.Thread.Sleep(sleepTime);
            System.Windows.Forms.Application.DoEvents();
        }

        #endregion

        #region Menu item handlers

        /// <summary>
        /// Menu items are enabled from the live job state each time the menu opens: Resume only
        /// when the job is Queued or Suspended, and Pause only while it is Transferring.
        /// </summary>
        private void mnuActions_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                JobState state = _downloader.GetState();
                mnuStart.Enabled = (state == JobState.Queued || state == JobState.Suspended);
                mnuStop.Enabled = (state == JobState.Transferring);
            }
            catch (Exception) { }
        }
        private void mnuStart_Click(object sender, System.EventArgs e)
        {
            StartDownload();
        }
        private void mnuStop_Click(object sender, System.EventArgs e)
        {
            StopDownload();
        }
        private void mnuCancel_Click(object sender, System.EventArgs e)
        {
            CancelDownload();
        }
        /// <summary>
        /// Once the job is Transferred, Exit does nothing, because FinishDownload is the path that
        /// closes the form. Otherwise the job is paused, not cancelled, so it can continue on a
        /// later run.
        /// </summary>
        private void mnuExit_Click(object sender, System.EventArgs e)
        {
            if (_downloader.GetState() != JobState.Transferred)
            {
                if (MessageBox.Show("Are you sure you want to exit?" + Environment.NewLine + Environment.NewLine + "This will pause your current download until the next time you run " + _config.ProductDescription, "Auto Update", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    try
                    {
                        StopDownload();
                        _allowClose = true;
                        Close();
                    }
                    catch (Exception ex)
                    {
                        ShowBalloonTip("Download error: " + ex.Message, ToolTipIcon.Warning);
                    }
                }
            }
        }
        #endregion

        #region Miscellaneous event handlers

        /// <summary>
        /// TopMost keeps the restored window in front of other windows. It is never cleared in the
        /// code shown.
        /// </summary>
        private void nfiStatus_DoubleClick(object sender, System.EventArgs e)
        {
            try
            {
                if (WindowState == FormWindowState.Minimized)
                {
                    WindowState = FormWindowState.Normal;
                    Visible = true;
                    TopMost = true;
                }
            }
            catch (Exception) { }
        }
        private void ShowBalloonTip(string message, ToolTipIcon icon)
        {
            try
            {
                // The balloon is requested for 10000 ms and always titled with the product
                // description.
                nfiStatus.ShowBalloonTip(10000, _config.ProductDescription,message,icon);
            }
            catch (Exception)
            { }
        }
        /// <summary>
        /// CenterToScreen's placement is then overridden to the centre of the primary screen. For a
        /// 1920x1080 screen and a 400x114 window, Top = 540 - 57 = 483 and Left = 960 - 200 = 760.
        /// </summary>
        private void CentraliseWindow()
        {
            CenterToScreen();
            Top = (System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height / 2) - (this.Height / 2);
            Left = (System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width / 2) - (this.Width / 2);
        }
        #endregion

        private System.Windows.Forms.ProgressBar prgDownload;
        private System.Windows.Forms.Label lblInfo;
        private System.Windows.Forms.ContextMenuStrip mnuActions;
        private System.Windows.Forms.ToolStripMenuItem mnuStart;
        private System.Windows.Forms.ToolStripMenuItem mnuStop;
        private System.Windows.Forms.ToolStripMenuItem mnuExit;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ImageList imlIcons;
        private System.Windows.Forms.ToolStripSeparator mnuActionsSeperator;
        private System.Windows.Forms.ToolStripMenuItem mnuCancel;
        private System.Windows.Forms.Timer tmrRefresh;
        private System.Windows.Forms.NotifyIcon nfiStatus;
    }
}
