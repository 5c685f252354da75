/*
 * Runs a background update download through a Downloader and mirrors its state in a label,
 * progress bar, tray icon, window icon and balloon tips. The constructor builds the downloader
 * from the shared config and update collection, Load starts the job, and a timer then calls
 * UpdateProgress every two seconds. UpdateProgress both announces state changes and acts on the
 * end states: it finishes, fails or cancels the job and closes the form. Ordinary close requests
 * only minimise to the tray, because the closing handler refuses them until _allowClose is set.
 * _allowClose is set by finishing, cancelling, failing, a confirmed Exit, or a Windows shutdown or
 * Task Manager close. The tray context menu offers resume, pause, cancel and exit, and is enabled
 * according to the job's current state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Resources;

namespace BRAROZO.Updates.Client
{
    /// <summary>
    /// Form for downloading updates
    /// </summary>
    public class DownloadForm : System.Windows.Forms.Form
    {
        #region Private Declarations
        /// <summary>
        /// Updater configuration info
        /// </summary>
        private UpdateConfig _config;
        /// <summary>
        /// Information on the updates
        /// </summary>
        private UpdateCollection _updates;
        /// <summary>
        /// Downloader instance
        /// </summary>
        private Downloader _downloader;
        /// <summary>
        /// Current download job state
        /// </summary>
        private BitsJobState _jobState;
        /// <summary>
        /// Whether the form should be allowed to close
        /// </summary>
        private bool _allowClose = false;
        /// <summary>
        /// Icons made from imlIcons' images, by index; each is made once, on first use, so the
        /// polls make no new icon handles
        /// </summary>
        private Dictionary<int, System.Drawing.Icon> _icons = new Dictionary<int, System.Drawing.Icon>();
        #endregion

        #region Controls
        /// <summary>
        /// Owns the timer, tray icon, context menu and image list, so disposing it in Dispose
        /// releases all of them together.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Timer tmrRefresh;
        private System.Windows.Forms.ProgressBar prgDownload;
        private System.Windows.Forms.Label lblInfo;
        private System.Windows.Forms.NotifyIcon nfiStatus;
        private System.Windows.Forms.ContextMenuStrip mnuActions;
        private System.Windows.Forms.ToolStripMenuItem mnuExit;
        private System.Windows.Forms.ToolStripMenuItem mnuStart;
        private System.Windows.Forms.ToolStripMenuItem mnuStop;
        private System.Windows.Forms.ToolStripSeparator mnuActionsSeperator;
        /// <summary>
        /// The designer loads 14 images: indexes 0 to 12 are progress frames and index 13 is the
        /// error icon. UpdateProgress reaches these through Count - 2 (the last frame) and Count -
        /// 1 (the error icon), so new images must keep that order.
        /// </summary>
        private ImageList imlIcons;
        private ToolStripMenuItem mnuCancel;
        private ToolStripMenuItem mnuHighPriority;
        #endregion

        /// <summary>
        /// Prepare form for download
        /// </summary>
        /// <param name="config">Configuration data</param>
        /// <param name="updates">Update file collection</param>
        public DownloadForm(ref UpdateConfig config, ref UpdateCollection updates)
        {
            _config = config;
            _updates = updates;
            // The downloader is built from this form's fields, which were just assigned, and it
            // exists before any control does.
            _downloader = new Downloader(ref _config, ref _updates);

            // The minimise box is set after the designer setup. Mandatory updates never get one.
            // Critical updates get one only when IgnoreAttemptsExpired is false. Otherwise it is
            // shown, so the user can send the window to the tray.
            InitializeComponent();

            //Form can be minimised if updates are not mandatory
            this.MinimizeBox = (!updates.IsMandatory &&
                (!updates.IsCritical || (!config.IgnoreAttemptsExpired)));
        }

        /// <summary>
        /// On start, format form and start downloading
        /// </summary>
        /// <param name="sender">Referring object</param>
        /// <param name="e">Event arguments</param>
        private void DownloadForm_Load(object sender, System.EventArgs e)
        {
            this.Text = _config.ProductDescription + " update(s) downloading...";
            // The first UpdateProgress runs inside StartDownload, so a job that is already
            // complete or failed is handled during Load, before the window is positioned.
            StartDownload();

            //Format form
            this.WindowState = FormWindowState.Normal;
            // The designer sets StartPosition to Manual, so without this call the window would
            // open at its default location.
            this.CentraliseWindow();
        }
        
        /// <summary>
        /// On resize, allow form to be minimized to tray
        /// </summary>
        /// <param name="sender">Referring object</param>
        /// <param name="e">Event arguments</param>
        private void DownloadForm_Resize(object sender, System.EventArgs e)
        {
            // Minimising hides both the window and its taskbar button, leaving only the tray icon.
            // nfiStatus_DoubleClick is the way back. A resize while the designer code lays the
            // form out, before it has a window, must not show it.
            if (!this.IsHandleCreated) return;
            this.Visible = (this.WindowState != FormWindowState.Minimized);
            this.ShowInTaskbar = (this.WindowState != FormWindowState.Minimized);
        }

        /// <summary>
        /// On closing form, suspend downloads and exit application if required
        /// </summary>
        /// <param name="sender">Referring object</param>
        /// <param name="e">Event arguments</param>
        private void DownloadForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            //Can't delay close events due to restart (minimize instead)
            if ((e.CloseReason == CloseReason.WindowsShutDown) || (e.CloseReason == CloseReason.TaskManagerClosing))
            {
                // These close reasons proceed even though no menu action has set the flag.
                _allowClose = true;
            }

            //Minimise window rather than closing
            if (!_allowClose)
            {
                // Cancelling the close turns the window's close button into minimise-to-tray.
                // Setting WindowState then fires the Resize handler, which hides the window.
                e.Cancel = true;
                this.WindowState = FormWindowState.Minimized;
                return;
            }

            Functions.Wait(2000);

            //Pause download
            if (_downloader.GetState() == BitsJobState.TRANSFERRING)
            {
                // Only an active transfer is paused, and other states are left as they are.
                // StopDownload logs its own failures, so the close still goes ahead.
                StopDownload();
            }
        }

        /// <summary>
        /// Enable or disable form refresh timer
        /// </summary>
        /// <param name="enable">Indicates whether to enable the timer</param>
        private void EnableTimer(bool enable)
        {
            //Enable timer
            if (tmrRefresh.Enabled != enable)
            {
                // The outer check makes repeated calls with the same value do nothing, so the
                // interval is only reset when the timer actually starts.
                if (enable)
                {
                    // This overrides the designer's 1000 ms interval, so polling always runs every
                    // two seconds.
                    tmrRefresh.Interval = 2000;
                    tmrRefresh.Enabled = true;
                }
                else
                {
                    tmrRefresh.Enabled = false;
                }
            }
        }

        /// <summary>
        /// Form refresh timer
        /// </summary>
        /// <param name="sender">Referring object</param>
        /// <param name="e">Event arguments</param>
        private void tmrRefresh_Tick(object sender, System.EventArgs e)
        {
            // Each tick polls the downloader. All display changes and end-of-job handling come
            // from here.
            UpdateProgress();
        }

        /// <summary>
        /// Start background download job
        /// </summary>
        private void StartDownload()
        {
            try
            {
                // The order is start, refresh at once, then begin polling. If the start throws,
                // the exception is logged and the timer stays off, so no further polling happens.
                _downloader.StartDownload();
                UpdateProgress();
                EnableTimer(true);
            }
            catch (Exception e)
            {
                Log.LogEvent("Error starting download: " + e.Message);
            }
        }

        /// <summary>
        /// Cancel background download job
        /// </summary>
        private void StopDownload()
        {
            try
            {
                // The timer is left running, so later ticks show the paused state and its
                // percentage.
                _downloader.StopDownload();
                UpdateProgress();
            }
            catch (Exception e)
            {
                Log.LogEvent("Error stopping download: " + e.Message);
            }
        }

        /// <summary>
        /// Cancel background download job and remove downloaded files (after prompting user)
        /// </summary>
        private void CancelDownload()
        {
            try
            {
                // Answering No leaves the job and the form untouched.
                if (MessageBox.Show("Are you sure you want to cancel the " + _updates.Version + " download?",
                "Auto Update", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                {
                    // Polling stops before the job is cancelled, so no tick acts on a cancelled
                    // job.
                    EnableTimer(false);
                    _downloader.CancelDownload();
                    // UpdateProgress sees the cancelled job, tells the user and closes the form;
                    // the lines below close it should that poll fail.
                    UpdateProgress();
                    // As in FinishDownload, the tray icon is removed before the form closes.
                    nfiStatus.Dispose();
                    _allowClose = true;
                    this.Close();
                }
            }
            catch (Exception e)
            {
                Log.LogEvent("Download error: " + e.Message);
            }
        }

        /// <summary>
        /// Download complete, update version information and close form
        /// </summary>
        private void FinishDownload()
        {
            try
            {
                // FinishDownload is reached from UpdateProgress on a tick, so the timer is stopped
                // first to keep later ticks from finishing the job again.
                EnableTimer(false);
                // The downloader completes the job before the collection is flagged and saved. If
                // CompleteDownload throws, nothing is saved and the form stays open with polling
                // off.
                _downloader.CompleteDownload();
                _updates.DownloadComplete = true;
                _updates.Save(ref _config);

                //Inform user that download is complete and notify of update schedule
                //(but don't show if update is critical or mandatory)
                if ((!_updates.IsMandatory) && (!_updates.IsCritical || !_config.IgnoreAttemptsExpired))
                {
                    // The message shows under the same condition that allows the minimise box, so
                    // mandatory updates, and critical ones with IgnoreAttemptsExpired set, finish
                    // silently.
                    MessageBox.Show(_config.ProductDescription + " " + _updates.Version +
                        " download complete. " + Environment.NewLine + System.Environment.NewLine +
                        "Updates will be installed automatically next time you run " + _config.ProductDescription, 
                        "Auto Update", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }

                // Disposing the tray icon removes it from the notification area before the form
                // closes.
                nfiStatus.Dispose();

                _allowClose = true;
                this.Close();
            }
            catch (Exception e)
            {
                // On failure the timer has already been disabled, so the form remains showing its
                // last state.
                Log.LogEvent("Download error: " + e.Message);
            }
        }

        /// <summary>
        /// Update status of download
        /// </summary>
        private void UpdateProgress()
        {
            try
            {
                int progress = 0;
                System.Drawing.Icon icon;

                //Show balloon tip on job state change
                BitsJobState jobState = _downloader.GetState();
                // _jobState starts at the enum's default value, so the first poll announces the
                // initial state unless it equals that default. Each later state change is
                // announced once.
                if (_jobState != jobState)
                {
                    switch (jobState)
                    {
                        case BitsJobState.QUEUED:
                            ShowBalloonTip("Download queued", ToolTipIcon.Info);
                            break;

                        case BitsJobState.CONNECTING:
                            // The previous state decides the wording. CONNECTING reached from
                            // SUSPENDED is a resume, and from any other state it is a start.
                            if (_jobState == BitsJobState.SUSPENDED)
                            {
                                ShowBalloonTip("Download resuming", ToolTipIcon.Info);
                            }
                            else
                            {
                                ShowBalloonTip("Download starting", ToolTipIcon.Info);
                            }
                            break;

                        case BitsJobState.TRANSFERRING:
                            ShowBalloonTip("Downloading...", ToolTipIcon.Info);
                            break;

                        case BitsJobState.SUSPENDED:
                            ShowBalloonTip("Download paused", ToolTipIcon.Info);
                            break;

                        case BitsJobState.TRANSFERRED:
                            ShowBalloonTip("Download complete", ToolTipIcon.Info);
                            break;

                        case BitsJobState.CANCELLED:
                            ShowBalloonTip("Download cancelled", ToolTipIcon.Info);
                            MessageBox.Show("Download cancelled", "Auto Update", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            // The update information is discarded and the form closes, however the
                            // job was cancelled. As in FinishDownload, the tray icon is removed
                            // before the form closes, and nothing below touches it again.
                            _updates.Delete();
                            nfiStatus.Dispose();
                            _allowClose = true;
                            this.Close();
                            return;
                    }
                    // The state is recorded after the announcement so the next poll compares
                    // against it and does not repeat the balloon tip.
                    _jobState = jobState;
                }

                //Update form with job progress
                switch (jobState)
                {
                    //Job completed
                    case BitsJobState.TRANSFERRED:
                        lblInfo.Text = "Download complete";
                        // Only TRANSFERRED sets the bar to 100. The other paths cap it at 99.
                        prgDownload.Value = 100;
                        nfiStatus.Text = lblInfo.Text + Environment.NewLine + _downloader.GetTransferredMessage();
                        // Count - 2 is the last progress frame (index 12 of 14), so a completed
                        // job shows the full-progress icon rather than the error icon.
                        icon = GetIcon(imlIcons.Images.Count - 2);
                        nfiStatus.Icon = icon;
                        this.Icon = icon;
                        // The job is finished from inside UpdateProgress, so FinishDownload's
                        // Close happens during this poll.
                        FinishDownload();
                        break;

                    //Transfer paused
                    case BitsJobState.SUSPENDED:
                        progress = _downloader.GetProgress();
                        // Progress is clamped to 0..99 to stay inside the bar's range without
                        // showing completion early. For example, a reported 100 shows as 99 and -3
                        // shows as 0.
                        if (progress > 99) { progress = 99; }
                        if (progress < 0) { progress = 0; }
                        // The "##0" format prints at least one digit, so 0 shows as "0" and 7 as
                        // "7".
                        lblInfo.Text = "Download paused... " + progress.ToString("##0") + "%";
                        prgDownload.Value = progress;
                        nfiStatus.Text = lblInfo.Text + Environment.NewLine + _downloader.GetTransferredMessage();
                        icon = GetIcon(GetProgressIcon(progress));
                        nfiStatus.Icon = icon;
                        this.Icon = icon;
                        break;

                    //Error occurred
                    case BitsJobState.ERROR:
                        lblInfo.Text = "Download error: " + _downloader.GetError();
                        prgDownload.Value = 100;
                        // NotifyIcon.Text must stay under 64 characters. A message of exactly 64
                        // or more is cut to its first 60 characters plus "...", which gives 63.
                        nfiStatus.Text = (lblInfo.Text.Length < 64 ? lblInfo.Text : lblInfo.Text.Substring(0, 60) + "...");
                        // Count - 1 is the last image, the error icon.
                        icon = GetIcon(imlIcons.Images.Count - 1);
                        nfiStatus.Icon = icon;
                        this.Icon = icon;
                        // On error the order is: stop polling, cancel the job, then drop the
                        // update information before telling the user.
                        EnableTimer(false);
                        _downloader.CancelDownload();
                        _updates.Delete();

                        //Display error message
                        string errorMessage = _config.ProductDescription + " " + _updates.Version +
                                " has failed to download." + Environment.NewLine +
                                "If you require further assistance please contact support:";
                        // The dialog is modal, so the form does not close until the user dismisses
                        // the failure notice.
                        NotifyForm errorDialog = new NotifyForm(_config, "Download Failed", errorMessage, System.Drawing.SystemIcons.Error);
                        errorDialog.ShowDialog();
                        errorDialog.Dispose();
                        errorDialog = null;
                        // As in FinishDownload, the tray icon is removed before the form closes.
                        nfiStatus.Dispose();

                        _allowClose = true;
                        this.Close();
                        break;

                    default:
                        // This branch covers every other state, including QUEUED, CONNECTING,
                        // TRANSFERRING, NONE and CANCELLED, and shows a live percentage clamped
                        // the same way as the paused state.
                        progress = _downloader.GetProgress();
                        if (progress > 99) { progress = 99; }
                        if (progress < 0) { progress = 0; }
                        lblInfo.Text = "Downloading... " + progress.ToString("##0") + "%";
                        prgDownload.Value = progress;
                        nfiStatus.Text = lblInfo.Text + Environment.NewLine + _downloader.GetTransferredMessage();
                        icon = GetIcon(GetProgressIcon(progress));
                        nfiStatus.Icon = icon;
                        this.Icon = icon;
                        break;
                }

                //Let windows refresh the form (not after a poll that closed it: pumping messages
                //then would swallow the one that ends the form's message loop)
                if (!this.IsDisposed) Application.DoEvents();
                // Any exception anywhere above is swallowed, so a failed refresh leaves the
                // previous display and the timer keeps polling.
                icon = null;
            }
            catch (Exception)
            {
                //Unable to display download status
            }
        }

        /// <summary>
        /// Return index of progress icon
        /// </summary>
        /// <param name="progress"></param>
        /// <returns></returns>
        private int GetProgressIcon(int progress)
        {
            try
            {
                // Maps 0..100 onto the progress frames 0..Count-2 and rounds to the nearest index.
                // With 14 images, 50% gives 50 × 12 / 100 = 6, and 99% gives 11.88, which rounds
                // to 12.
                int index = Convert.ToInt32((Convert.ToDouble(progress * (imlIcons.Images.Count - 2)) / 100));
                if (index < 0) { index = 0; }
                // The upper clamp keeps the error icon at Count - 1 from ever being chosen as a
                // progress frame.
                if (index > imlIcons.Images.Count - 2) { index = imlIcons.Images.Count - 2; }
                return index;
            }
            catch
            {
                // If the image list cannot be read, the first frame is used.
                return 0;
            }
        }

        /// <summary>
        /// Return the icon of an image in imlIcons
        /// </summary>
        /// <param name="index">Index of the image</param>
        /// <returns></returns>
        private System.Drawing.Icon GetIcon(int index)
        {
            System.Drawing.Icon icon;
            if (!_icons.TryGetValue(index, out icon))
            {
                icon = System.Drawing.Icon.FromHandle(((Bitmap)imlIcons.Images[index]).GetHicon());
                _icons.Add(index, icon);
            }
            return icon;
        }

        /// <summary>
        /// When opening options context menu, determine which options can be used
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void mnuActions_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                // This runs each time the tray menu opens, so the enabled states follow the job at
                // that moment. Cancel and Exit are never toggled.
                BitsJobState jobState = _downloader.GetState();

                //Enable or disable start item
                mnuStart.Enabled = ((jobState == BitsJobState.NONE) ||
                    (jobState == BitsJobState.SUSPENDED));

                //Enable or disable stop item
                mnuStop.Enabled = (jobState == BitsJobState.TRANSFERRING);
            }
            catch (Exception)
            {
                //Unable to check download progress
            }
        }

        /// <summary>
        /// Start download job
        /// </summary>
        /// <param name="sender">Referring object</param>
        /// <param name="e">Event arguments></param>
        private void mnuStart_Click(object sender, System.EventArgs e)
        {
            StartDownload();
        }

        /// <summary>
        /// Stop download job
        /// </summary>
        /// <param name="sender">Referring object</param>
        /// <param name="e">Event arguments></param>
        private void mnuStop_Click(object sender, System.EventArgs e)
        {
            StopDownload();
        }

        /// <summary>
        /// Cancel download job
        /// </summary>
        /// <param name="sender">Referring object</param>
        /// <param name="e">Event arguments></param>
        private void mnuCancel_Click(object sender, System.EventArgs e)
        {
            CancelDownload();
        }

        /// <summary>
        /// Close form
        /// </summary>
        /// <param name="sender">Referring object</param>
        /// <param name="e">Event arguments></param>
        private void mnuExit_Click(object sender, System.EventArgs e)
        {
            // Exit does nothing when the job has already transferred, because FinishDownload
            // closes the form in that state.
            if (_downloader.GetState() != BitsJobState.TRANSFERRED)
            {
                if (MessageBox.Show("Are you sure you want to exit?" +
                    Environment.NewLine + Environment.NewLine +
                    "This will pause your current download until the next time you run " +
                        _config.ProductDescription,
                    "Auto Update", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    try
                    {
                        // StopDownload logs its own failures, so the flag is still set and the
                        // form closes even if pausing fails. The catch below only reports errors
                        // raised by Close.
                        StopDownload();
                        nfiStatus.Dispose();
                        _allowClose = true;
                        this.Close();
                    }
                    catch (Exception e1)
                    {
                        ShowBalloonTip("Download error: " + e1.Message, ToolTipIcon.Warning);
                    }
                }
            }
        }

        /// <summary>
        /// Restores the form from the system tray
        /// </summary>
        /// <param name="sender">Referring object</param>
        /// <param name="e">Event arguments></param>
        private void nfiStatus_DoubleClick(object sender, System.EventArgs e)
        {
            try
            {
                if (this.WindowState == FormWindowState.Minimized)
                {
                    // Restoring the window state fires the Resize handler, which shows the window
                    // and its taskbar button again. TopMost lifts the window above others and
                    // keeps it there.
                    this.WindowState = FormWindowState.Normal;
                    this.Visible = true;
                    this.TopMost = true;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Show balloon tip from tray icon
        /// </summary>
        /// <param name="message">Tip information</param>
        /// <param name="icon">Message icon</param>
        private void ShowBalloonTip(string message, ToolTipIcon icon)
        {
            try
            {
                // The tip uses a 10-second timeout, and its title is the product description.
                nfiStatus.ShowBalloonTip(10000, _config.ProductDescription, message, icon);
                // DoEvents lets the tip paint even when this is called during a long synchronous
                // step.
                Application.DoEvents();
            }
            catch (Exception)
            {
                //Unable to show tip, ignore
            }
        }

        /// <summary>
        /// Center form on screen
        /// </summary>
        private void CentraliseWindow()
        {
            this.CenterToScreen();
            // This replaces CenterToScreen's placement with the centre of the primary screen's
            // full bounds. For example, a 1080-pixel-high screen and a 114-pixel-high form give
            // Top = 540 - 57 = 483.
            this.Top = (System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height / 2) - (this.Height / 2);
            this.Left = (System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width / 2) - (this.Width / 2);
        }

        /// <summary>
        /// The designer hides this menu item, and this handler does nothing when it is clicked.
        /// </summary>
        private void mnuHighPriority_Click(object sender, EventArgs e)
        {
        }


        /// <summary>
        /// Clean up resources
        /// </summary>
        /// <param name="disposing">Dispose of resources</param>
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if(components != null)
                {
                    // Disposing the container releases the timer, tray icon, context menu and
                    // image list it owns.
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DownloadForm));
            this.tmrRefresh = new System.Windows.Forms.Timer(this.components);
            this.prgDownload = new System.Windows.Forms.ProgressBar();
            this.lblInfo = new System.Windows.Forms.Label();
            this.nfiStatus = new System.Windows.Forms.NotifyIcon(this.components);
            this.mnuActions = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.mnuStart = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuStop = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuCancel = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuActionsSeperator = new System.Windows.Forms.ToolStripSeparator();
            this.mnuExit = new System.Windows.Forms.ToolStripMenuItem();
            this.imlIcons = new System.Windows.Forms.ImageList(this.components);
            this.mnuHighPriority = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuActions.SuspendLayout();
            this.SuspendLayout();
            // 
            // tmrRefresh
            // 
            this.tmrRefresh.Interval = 1000;
            this.tmrRefresh.Tick += new System.EventHandler(this.tmrRefresh_Tick);
            // 
            // prgDownload
            // 
            this.prgDownload.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.prgDownload.Location = new System.Drawing.Point(12, 40);
            this.prgDownload.Name = "prgDownload";
            this.prgDownload.Size = new System.Drawing.Size(368, 23);
            this.prgDownload.TabIndex = 7;
            // 
            // lblInfo
            // 
            this.lblInfo.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lblInfo.Location = new System.Drawing.Point(12, 9);
            this.lblInfo.Name = "lblInfo";
            this.lblInfo.Size = new System.Drawing.Size(368, 28);
            this.lblInfo.TabIndex = 9;
            this.lblInfo.Text = "lblDownload";
            // 
            // nfiStatus
            // 
            this.nfiStatus.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
            this.nfiStatus.BalloonTipText = "Some interesting text here i suppose this is interesting";
            this.nfiStatus.BalloonTipTitle = "Download info";
            this.nfiStatus.ContextMenuStrip = this.mnuActions;
            this.nfiStatus.Icon = ((System.Drawing.Icon)(resources.GetObject("nfiStatus.Icon")));
            this.nfiStatus.Text = "Downloading..";
            this.nfiStatus.Visible = true;
            this.nfiStatus.DoubleClick += new System.EventHandler(this.nfiStatus_DoubleClick);
            // 
            // mnuActions
            // 
            this.mnuActions.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuHighPriority,
            this.mnuStart,
            this.mnuStop,
            this.mnuCancel,
            this.mnuActionsSeperator,
            this.mnuExit});
            this.mnuActions.Name = "mnuExit";
            this.mnuActions.Size = new System.Drawing.Size(153, 142);
            this.mnuActions.Text = "Exit";
            this.mnuActions.Opening += new System.ComponentModel.CancelEventHandler(this.mnuActions_Opening);
            // 
            // mnuStart
            // 
            this.mnuStart.Name = "mnuStart";
            this.mnuStart.Size = new System.Drawing.Size(152, 22);
            this.mnuStart.Text = "&Resume";
            this.mnuStart.Click += new System.EventHandler(this.mnuStart_Click);
            // 
            // mnuStop
            // 
            this.mnuStop.Name = "mnuStop";
            this.mnuStop.Size = new System.Drawing.Size(152, 22);
            this.mnuStop.Text = "&Pause";
            this.mnuStop.Click += new System.EventHandler(this.mnuStop_Click);
            // 
            // mnuCancel
            // 
            this.mnuCancel.Name = "mnuCancel";
            this.mnuCancel.Size = new System.Drawing.Size(152, 22);
            this.mnuCancel.Text = "&Cancel";
            this.mnuCancel.Click += new System.EventHandler(this.mnuCancel_Click);
            // 
            // mnuActionsSeperator
            // 
            this.mnuActionsSeperator.Name = "mnuActionsSeperator";
            this.mnuActionsSeperator.Size = new System.Drawing.Size(149, 6);
            // 
            // mnuExit
            // 
            this.mnuExit.Name = "mnuExit";
            this.mnuExit.Size = new System.Drawing.Size(152, 22);
            this.mnuExit.Text = "E&xit";
            this.mnuExit.Click += new System.EventHandler(this.mnuExit_Click);
            // 
            // imlIcons
            // 
            this.imlIcons.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imlIcons.ImageStream")));
            this.imlIcons.TransparentColor = System.Drawing.Color.Transparent;
            this.imlIcons.Images.SetKeyName(0, "icoDownloadProgress_00.ico");
            this.imlIcons.Images.SetKeyName(1, "icoDownloadProgress_01.ico");
            this.imlIcons.Images.SetKeyName(2, "icoDownloadProgress_02.ico");
            this.imlIcons.Images.SetKeyName(3, "icoDownloadProgress_03.ico");
            this.imlIcons.Images.SetKeyName(4, "icoDownloadProgress_04.ico");
            this.imlIcons.Images.SetKeyName(5, "icoDownloadProgress_05.ico");
            this.imlIcons.Images.SetKeyName(6, "icoDownloadProgress_06.ico");
            this.imlIcons.Images.SetKeyName(7, "icoDownloadProgress_07.ico");
            this.imlIcons.Images.SetKeyName(8, "icoDownloadProgress_08.ico");
            this.imlIcons.Images.SetKeyName(9, "icoDownloadProgress_09.ico");
            this.imlIcons.Images.SetKeyName(10, "icoDownloadProgress_10.ico");
            this.imlIcons.Images.SetKeyName(11, "icoDownloadProgress_11.ico");
            this.imlIcons.Images.SetKeyName(12, "icoDownloadProgress_12.ico");
            this.imlIcons.Images.SetKeyName(13, "icoDownloadProgress_Error.ico");
            // 
            // mnuHighPriority
            // 
            this.mnuHighPriority.Name = "mnuHighPriority";
            this.mnuHighPriority.Size = new System.Drawing.Size(152, 22);
            this.mnuHighPriority.Text = "&High Priority";
            this.mnuHighPriority.Visible = false;
            this.mnuHighPriority.Click += new System.EventHandler(this.mnuHighPriority_Click);
            // 
            // DownloadForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(392, 75);
            this.Controls.Add(this.prgDownload);
            this.Controls.Add(this.lblInfo);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "DownloadForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "Downloading";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.DownloadForm_FormClosing);
            this.Load += new System.EventHandler(this.DownloadForm_Load);
            this.Resize += new System.EventHandler(this.DownloadForm_Resize);
            this.mnuActions.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion


    }
}
