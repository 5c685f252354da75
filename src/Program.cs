/*
 * Runs the launcher's whole start-up and update flow, chosen by the command line. With no
 * arguments it runs a helper from its own folder and shows a loading message. It then reads the
 * serial number and expiry, shows vendor messages and refreshes the licence. Next it calls
 * UpdatesAvailable in a loop until that returns false, and finally starts the product unless an
 * update path has already taken that over. With arguments, or when another copy is already
 * running, ProcessArguments handles commands: elevated install and self-update relaunches,
 * rollback, clearing downloads, manual checks and message settings. Under UAC, installs work by
 * relaunching this executable or a separate updater elevated with those commands, so one Main
 * serves both the user-level side and the elevated side, and a restart flag passed by reference is
 * acted on after the log is written.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Management;

namespace BRAROZO.Updates.Client
{
    /// <summary>
    /// Holds no fields; state moves between steps only through the UpdateConfig, the update
    /// collections and the flags that the methods pass to each other by reference.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Returns the process exit code, which stays -1 unless a command sets it: "update" returns
        /// the result of launching the install pass, and "messagesenabled" and "enablemessages"
        /// return 1 or 0 for the message setting.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            // Stays -1 for a plain start and for every command that does not assign it.
            int returnCode = -1;
            UpdateConfig config;
            bool restartRequired = false;

            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                config = new UpdateConfig();
                // Any run with arguments pauses two seconds before logging or checking for other
                // copies; "install" and "update" wait a further two seconds inside
                // ProcessArguments.
                if (0 < args.Length) 
                {
                    Functions.Wait(2000); 
                }
                Log.LogEvent("Starting auto update in " + Functions.GetCurrentFolder(false));

                // "update" and "install" are never counted as duplicates. Any other duplicate
                // still reaches ProcessArguments, with alreadyRunning set, so each command can
                // refuse or bring the existing window forward.
                if (!IsAlreadyRunning(args))
                {
                    if (args.Length == 0)
                    {
                        // Runs only on a plain start. The helper is started from this executable's
                        // own folder with no elevation, before the loading message appears.
                        Functions.RunApplication(ref config, Functions.GetCurrentFolder(true) + "EnvironmentSettings.exe", "", Functions.ElevationType.None, true);
                        Progress.ShowMessage("Loading " + config.ProductDescription, "Loading " + config.ProductDescription + ", Please Wait...");
                    }
                    Application.DoEvents();
                    // Serial number and expiry are read for every run that gets this far, because
                    // both the plain path and the command path log them; the "text" command can
                    // later replace SerialNo from its own argument.
                    config.SerialNo = Functions.ReadSerialNo(ref config);
                    config.ExpiryDate = Functions.ReadExpiryDate(ref config);

                    Log.LogEvent("Auto Update Starting, Serial number: " + config.SerialNo + ", Expires: " + config.ExpiryDate.ToString("dd/MM/yyyy"));
                    Application.DoEvents();

                    if (args.Length == 0)
                    {
                        // Only a plain start calls DeleteLog; runs started with a command leave
                        // the existing log in place.
                        Log.DeleteLog();

                        // Without a serial number there is no message, licence or update check;
                        // the product is simply started.
                        if (config.SerialNo == string.Empty)
                        {
                            Log.LogEvent("Serial number not found, aborting");
                            Functions.RunApplication(ref config);
                        }
                        else
                        {
                            // The order matters: the licence is refreshed before LicenceExpired is
                            // tested, so an expiry extended on the server takes effect on this
                            // same start instead of blocking updates.
                            CheckMessages(ref config);

                            CheckLicence(ref config);
                            Log.LogEvent("License checked, Serial number: " + config.SerialNo + ", Expires: " + config.ExpiryDate.ToString("dd/MM/yyyy"));

                            // An expired licence only skips updates; the product still starts.
                            if (Functions.LicenceExpired(ref config))
                            {
                                Log.LogEvent("Updates not allowed, Licence expired");
                                Functions.RunApplication(ref config);
                            }
                            else
                            {
                                // Starts as the inverse of the saved ManualUpdate flag. The update
                                // helpers clear it when they have already started the product
                                // themselves, when an elevated process will start it, or when a
                                // mandatory or critical update must block launch, so the product
                                // is never started twice here.
                                bool runApplication = !config.ManualUpdate;
                                // UpdatesAvailable returns true only after deleting an update
                                // record that is already installed, or after an install that
                                // finished without needing a restart, so the loop checks again for
                                // a further version. For example, a stale record equal to
                                // DefaultVersion is cancelled (true), then the next pass finds
                                // nothing and returns false.
                                while (UpdatesAvailable(ref config, ref runApplication, ref restartRequired))
                                {
                                    Log.LogEvent("Checking updates, " + config.Version);
                                }
                                if (runApplication)
                                {
                                    // Every launch from here counts down the remaining ignore
                                    // attempts and saves them before the product starts, so a
                                    // critical update eventually blocks the launch (see
                                    // IgnoreAttemptsExpired in UpdatesInstall).
                                    config.IgnoreAttemptsDecrement();
                                    config.Save(false);
                                    Functions.RunApplication(ref config);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Runs a command when no other copy is counted as running.
                        returnCode = ProcessArguments(ref config, ref restartRequired, args, false);
                    }
                }
                else
                {
                    Log.LogEvent("Already running");
                    // Another copy is running. The command is still processed, but with
                    // alreadyRunning true; with no arguments this offers to resume a paused
                    // download and then starts the product.
                    returnCode = ProcessArguments(ref config, ref restartRequired, args, true);
                }
            }
            catch (Exception ex) 
            {
                // Any exception that escapes is shown with its full text; the finally block still
                // closes the progress message and writes the log.
                MessageBox.Show("Unknown error : " + ex.ToString(), "Auto Update", MessageBoxButtons.OK, MessageBoxIcon.Stop);
            }
            finally 
            {
                // The progress window is closed and the log is written in every outcome, before
                // the restart prompt, so the log is saved even if the user chooses to restart.
                Progress.CloseMessage();
                try { Log.WriteLog(); }
                catch (Exception ex) { MessageBox.Show("Error writing log: " + ex.ToString(), "Auto Update", MessageBoxButtons.OK, MessageBoxIcon.Stop); }
            }


            // restartRequired is set by the install paths, either from updates.RequiresRestart or
            // from an elevated install that returned 2. The user is asked only after everything
            // else is closed.
            if (restartRequired && MessageBox.Show("A computer restart is required in order to complete the install." + Environment.NewLine + Environment.NewLine + "Do you want to restart now?", "Restart Required", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
            {
                RestartMachine();
            }

            return returnCode;
        }

        /// <summary>
        /// "install" is started by this same executable while the launching copy is still waiting
        /// on it, so a count by process name would always find that copy. "update" is handled in
        /// the same way. Both are therefore reported as not running before any count is made.
        /// </summary>
        private static bool IsAlreadyRunning(String[] args)
        {
            bool isRunning = false;

            try
            {
                Log.LogError("Checking if program running, " + System.Diagnostics.Process.GetCurrentProcess().ProcessName);
                if (0 < args.Length)
                {
                    if (args[0].Trim().ToLower() == "update")
                    {
                        return false;
                    }
                    if (args[0].Trim().ToLower() == "install")
                    {
                        return false;
                    }
                }
                // The allowed count is 1 because GetProcessesByName includes this process itself;
                // a second copy with the same name makes the count 2, which is more than 1.
                isRunning = (IsAlreadyRunning(System.Diagnostics.Process.GetCurrentProcess().ProcessName, 1));
            }
            catch (System.Security.SecurityException ex)
            {
                // A failed check is logged and treated as not running, so an error here never
                // blocks start-up.
                Log.LogError("Error checking if program running, security error: " + ex.Message);
            }
            catch (Exception ex)
            {
                Log.LogError("Error checking if program running, error: " + ex.Message);
            }
            return isRunning;
        }

        /// <summary>
        /// Returns true when more processes with exactly this name exist than allowedCount. An
        /// empty name always gives false. InstallUpdates passes 0, so a single running product
        /// process blocks the install.
        /// </summary>
        private static bool IsAlreadyRunning(String name, int allowedCount) 
        {
            bool isRunning = false;

            try
            {
                if (name != String.Empty)
                {
                    isRunning = (System.Diagnostics.Process.GetProcessesByName(name).Length > allowedCount);
                }
            }
            catch (System.Security.SecurityException ex)
            {
                Log.LogError("Error checking " + name + " is already running, security error: " + ex.Message);
            }
            catch (Exception ex)
            {
                Log.LogError("Error checking " + name + " is already running, error: " + ex.Message);
            }
            return isRunning;
        }

        /// <summary>
        /// Dispatches on the first argument, trimmed and lower-cased; unknown commands are only
        /// logged. Each case sets config flags such as IsElevated, IsSelfUpdating and ManualUpdate
        /// before calling the same helpers used by the plain start. The no-argument branch is
        /// reached only from Main's already-running path.
        /// </summary>
        private static int ProcessArguments(ref UpdateConfig config, ref bool restartRequired, String[] args, bool alreadyRunning) 
        {
            int returnCode = -1;

            if (0 < args.Length)
            {
                Log.LogEvent("Processing argument: " + args[0].Trim().ToLower());
                switch (args[0].Trim().ToLower()) 
                {
                    case "clear":
                        Log.LogEvent("Clearing downloads");
                        // Asks for confirmation, then cancels the BITS download with a visible
                        // "Downloads cleared" message.
                        if (MessageBox.Show("Are you sure you want to clear all current downloads?", "Auto Update", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                        {
                            CancelDownload(ref config, false);
                        }
                        break;
                    case "manual":
                        Log.LogEvent("Starting manual check for downloads");
                        // The licence is refreshed even when the check then stops because another
                        // copy is running.
                        CheckLicence(ref config);
                        if (alreadyRunning)
                        {
                            Log.LogEvent("Download already in progress, manual check aborted");
                            MessageBox.Show("Download already in progress.", "Manual Update", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                        else
                        {
                            Log.LogEvent("Manual check for updates");
                            if (config.Debug)
                            {
                                Progress.ShowMessage("Checking for Updates", "Checking for Updates...");
                            }
                            // ManualUpdate makes UpdatesAvailable skip the once-a-day limit and
                            // report its result. It also makes UpdatesInstall stop at a "download
                            // complete" message rather than install. runManual is false so nothing
                            // in this chain starts the product, and restartRequired is reset so
                            // this run does not prompt for a restart.
                            config.ManualUpdate = true;
                            bool runManual = false;
                            restartRequired = false;
                            UpdatesAvailable(ref config, ref runManual, ref restartRequired);
                        }
                        break;
                    case "install":
                        // Arguments are "install", the Y/N flag, the launching process name and
                        // the username, as built by the "update" case and by UpdatesInstall. The
                        // username is taken only when a fourth argument exists.
                        Functions.Wait(2000);
                        Log.LogEvent("Install command line parameter found");
                        // Marks this pass as the elevated product install rather than a
                        // self-update of the updater; Installer receives both flags through
                        // config.
                        config.IsElevated = true;
                        if (args.Length > 3)
                        {
                            config.Username = args[3];
                        }
                        config.IsSelfUpdating = false;
                        UpdateCollection updates = new UpdateCollection(ref config);
                        Installer installer = new Installer();
                        if (InstallUpdates(ref config, ref updates, ref installer) == true)
                        {
                            // The restart flag and the updater refresh apply only when the install
                            // succeeded. "Y" means the separate updater started this pass after
                            // updating itself.
                            restartRequired = updates.RequiresRestart;
                            if (args[1] == "Y")
                            {
                                installer.UpdateUpdater(ref config);
                            }
                        }
                        installer = null;
                        updates = null;
                        // The product is started whether or not the install succeeded; this is why
                        // the user-level caller clears runApplication after launching this pass.
                        Functions.RunApplication(ref config);
                        break;
                    // Arguments are "update", the launching process name and an optional username.
                    // The administrator path in UpdatesInstall passes only "update", so Username
                    // then stays as loaded.
                    case "update":
                        Functions.Wait(2000);
                        Log.LogEvent("Update command line parameter found");
                        config.IsElevated = true;
                        config.IsSelfUpdating = true;
                        if (args.Length > 2)
                        {
                            config.Username = args[2];
                        }
                        UpdateCollection upd = new UpdateCollection(ref config);
                        Installer ins = new Installer();
                        if (InstallUpdates(ref config, ref upd, ref ins) == true)
                        {
                            if (config.Debug)
                            {
                                MessageBox.Show("Update Complete, Launching Install");
                            }
                            // After the self-update succeeds, the main executable is launched with
                            // "install Y" and the same username, with no further elevation.
                            // Whatever RunApplication returns becomes this process's exit code.
                            returnCode = Functions.RunApplication(ref config, "Auto Update.exe", "install Y \"" + System.Diagnostics.Process.GetCurrentProcess().ProcessName + "\" \"" + config.Username + "\"", Functions.ElevationType.None, false);
                        }
                        ins = null;
                        upd = null;
                        break;
                    case "rollback":
                        // For a rollback, IsElevated follows whether UAC is enabled, not how this
                        // process was started.
                        config.IsElevated = Functions.IsUACEnabled();
                        UpdateCollection rupdates = new UpdateCollection(ref config);
                        // A loaded record marks no file as backed up, so every file is marked and
                        // each one with a backup of the current version is moved back.
                        rupdates.BackupComplete = true;
                        Installer rinstaller = new Installer();
                        rinstaller.RollBackFiles(ref config, ref rupdates);
                        rinstaller= null;
                        rupdates = null;
                        break;
                    // args[1] chooses whether hidden messages are shown ("1" or "true", in any
                    // case). A non-blank args[2] replaces the serial number read from config.
                    case "text":
                        Log.LogEvent("Message command line parameter found");
                        if (alreadyRunning)
                        {
                            Log.LogEvent("already running, re-showing existing instance");
                            // Only brings the running copy's window forward; no messages are
                            // checked here.
                            Functions.SetApplicationWindowToFront(System.Diagnostics.Process.GetCurrentProcess().ProcessName);
                        }
                        else
                        {
                            bool hidden = false;
                            if (1 < args.Length)
                            {
                                hidden = ((args[1].Trim() == "1") || (args[1].Trim().ToLower() == "true"));
                            }
                            if (2 < args.Length)
                            {
                                if (0 < args[2].Trim().Length)
                                {
                                    config.SerialNo = args[2].Trim();
                                }
                            }
                            CheckMessages(ref config, hidden);
                        }
                        break;
                    case "messages":
                        Log.LogEvent("Messages command line parameter found");
                        if (alreadyRunning)
                        {
                            Log.LogEvent("already running, re-showing existing instance");
                            Functions.SetApplicationWindowToFront(System.Diagnostics.Process.GetCurrentProcess().ProcessName);
                        }
                        else
                        {
                            // Shows the message history modally; errors are logged and nothing
                            // else happens.
                            MessageHistoryForm frmMessageHistory = null;

                            try
                            {
                                frmMessageHistory = new MessageHistoryForm(config);
                                frmMessageHistory.ShowDialog();
                            }
                            catch (Exception ex)
                            {
                                Log.LogEvent("Error showing messages form: " + ex.Message);
                            }
                            finally
                            {
                                frmMessageHistory = null;
                            }
                        }
                        break;
                    // The answer is given through the exit code: 1 when messages are enabled, 0
                    // when disabled, and -1 if the messages file could not be loaded.
                    case "messagesenabled":
                        Log.LogEvent("Messages enabled line parameter found");
                        MessageCollection messagesM=null;

                        try
                        {
                            messagesM = new MessageCollection(Functions.GetMessagesFile(ref config));
                            returnCode = ((messagesM.IsEnabled) ? 1 : 0);
                            Log.LogEvent("Returning " + returnCode.ToString());
                        }
                        catch (Exception ex)
                        {
                            Log.LogEvent("Error checking if messages enabled: " + ex.Message);
                        }
                        finally
                        {
                            messagesM = null;
                        }
                        break;
                    // Enables messages unless args[1] is "0" or "false". The file is saved only
                    // when the setting actually changes, and the exit code reports the resulting
                    // state: 1, 0, or -1 on error.
                    case "enablemessages":
                        Log.LogEvent("Enable messages enabled line parameter found");
                        bool enable = true;
                        if (1 < args.Length)
                        {
                            if ((args[1].Trim() == "0") || (args[1].Trim().ToLower() == "false"))
                            {
                                enable = false;
                            }
                        }
                        MessageCollection messagesE = null;

                        try
                        {
                            messagesE = new MessageCollection(Functions.GetMessagesFile(ref config));
                            if (messagesE.IsEnabled != enable)
                            {
                                messagesE.IsEnabled = enable;
                                messagesE.Save(Functions.GetMessagesFile(ref config));
                            }
                            returnCode = ((messagesE.IsEnabled) ? 1 : 0);
                        }
                        catch (Exception ex)
                        {
                            Log.LogEvent("Error " + ((enable) ? "enabling" : "disabling") + "messages: " + ex.Message);
                        }
                        finally
                        {
                            messagesE = null;
                        }
                        break;
                    default:
                        Log.LogEvent("Unknown argument " + args[0].Trim().ToLower());
                        break;
                }
            }
            else
            {
                Log.LogEvent("no arguments supplied");
                ResumePausedDownload(ref config);
                Functions.RunApplication(ref config);
            }
            return returnCode;
        }

        /// <summary>
        /// Closes the progress message so it does not sit over the form, then runs the download
        /// form in its own message loop. After the form closes it returns updates.DownloadComplete;
        /// any exception gives false.
        /// </summary>
        private static bool RunDownloadForm(ref UpdateConfig config, ref UpdateCollection updates)
        {
            bool retValue = false;
            DownloadForm frm = null;

            try
            {
                Log.LogEvent("Running download form");

                Progress.CloseMessage();
                frm = new DownloadForm(ref config, ref updates);
                Application.Run(frm);
                
                retValue = updates.DownloadComplete;
                frm.Dispose();
            }
            catch (Exception ex)
            {
                Log.LogError("Error running download form, Exception: " + ex.Message);
            }
            finally 
            {
                frm = null;
            }
            return retValue;
        }

        /// <summary>
        /// Asks the server for the current licence details. On success the reply holds an expiry
        /// date, optionally followed by '|' and more text; only the part before the first '|' is
        /// parsed, but the whole reply is passed to SaveLicenseDetails. If the date fails to parse,
        /// the exception is caught before anything is saved, so the stored expiry stays unchanged.
        /// </summary>
        private static void CheckLicence(ref UpdateConfig config)
        {
            Log.LogEvent("Checking licence details", true);

            Licencer licencer = null;

            try 
            {
                if (config.Debug)
                {
                    Progress.Message = "Checking licence details...";
                }
                licencer = new Licencer();

                string expiryDate = licencer.CheckForNewLicenseDetails(config);
                if (licencer.Errors.Count == 0)
                {
                    Log.LogEvent("Received licence details: " + expiryDate);
                    if (expiryDate.Contains("|"))
                    {
                        config.ExpiryDate = Convert.ToDateTime(expiryDate.Substring(0, expiryDate.IndexOf('|')));
                    }
                    else
                    {
                        config.ExpiryDate = Convert.ToDateTime(expiryDate);
                    }

                    Functions.SaveLicenseDetails(ref config, expiryDate);
                }
                else
                {
                    Log.LogError("Error checking license, Error: " + licencer.GetErrorString());
                    if (config.Debug)
                    {
                        MessageBox.Show("Error checking license, Error: " + licencer.GetErrorString(), "Auto Update", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
            }
            catch (Exception ex) 
            {
                Log.LogError("Error checking license, Exception: " + ex.ToString());    
            }
            finally 
            {
                licencer = null;
            }
        }

        /// <summary>
        /// Returns true only when the caller should check again. The checks run in this order: an
        /// already-installed update record is cancelled; downloaded updates are installed; another
        /// computer's install or download state is respected; a paused or running download is
        /// offered for resuming; and finally the server is asked for new updates, at most once per
        /// day unless the check is manual. Any exception is logged and gives false.
        /// </summary>
        private static bool UpdatesAvailable(ref UpdateConfig config, ref bool runApplication, ref bool restartRequired)
        {
            Log.LogEvent("Checking if updates available", true);

            if (config.AllowUpdates)
            {
                if (config.Debug)
                {
                    Progress.Message = "Checking for updates...";
                }

                UpdateCollection updates = null;
                Installer installer = null;

                try
                {
                    updates = new UpdateCollection(ref config);
                    installer = new Installer();

                    // Compares the recorded update version with config.DefaultVersion; see
                    // UpdateAlreadyInstalled.
                    if (UpdateAlreadyInstalled(ref config, ref updates))
                    {
                        Log.LogEvent("Cancelling update as already installed");
                        return CancelUpdate(ref config, ref updates);
                    }

                    // Updates that are already downloaded and ready take priority over any new
                    // server check.
                    if (installer.UpdatesToInstall(ref updates))
                    {
                        return UpdatesInstall(ref config, ref updates, ref installer, ref runApplication, ref restartRequired);

                    }
                    else
                    {
                        Log.LogEvent("No updates to install found");

                        // Another computer has already installed a higher version. This machine
                        // only records that version, clears any ignored version and resets the
                        // ignore attempts, then returns false.
                        if (updates.IsInstalledOnMasterPC)
                        {
                            Log.LogEvent("Higher version found, " + updates.Version + ", so just updating version no");
                            config.Version = updates.Version;
                            config.IgnoreVersion = string.Empty;
                            config.LastUpdated = DateTime.Now;
                            config.IgnoreAttemptsReset();
                            config.Save(false);
                        }
                        else
                        {
                            // Another computer is downloading. Only a manual check tells the user;
                            // the method then ends with false.
                            if (updates.IsInstallingOnMasterPC)
                            {
                                Log.LogEvent("Downloading on another pc");

                                if (config.ManualUpdate)
                                {
                                    MessageBox.Show("A newer version of the software is already being downloaded on another computer", "Check for updates", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                }
                                
                            }
                            else
                            {
                                Log.LogEvent("No updates to install found");

                                // A queued, transferring or suspended BITS job counts as in
                                // progress. The download is resumed only if the user agrees and
                                // UAC is on or the user is an administrator.
                                if (DownloadInProgress(ref config))
                                {
                                    Log.LogEvent("In progress download found");
                                    if (MessageBox.Show("The last time you logged in you chose to download a software update then paused the download." + Environment.NewLine + Environment.NewLine + "Do you want to continue downloading the update now?", "Download Software Update", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                                    {
                                        if (Functions.IsUACEnabled() || Functions.IsAdministrator())
                                        {
                                            // The product is started before the download form, so
                                            // the user can work while it downloads; clearing
                                            // runApplication stops Main from starting it again.
                                            if (runApplication)
                                            {
                                                Functions.RunApplication(ref config);
                                                runApplication = false;
                                            }
                                            if (RunDownloadForm(ref config, ref updates))
                                            {
                                                // A completed download is installed at once only
                                                // when it is mandatory, or critical with no ignore
                                                // attempts left; otherwise it is installed on a
                                                // later start through UpdatesToInstall.
                                                if (updates.IsMandatory || (updates.IsCritical && config.IgnoreAttemptsExpired))
                                                {
                                                    return UpdatesInstall(ref config, ref updates, ref installer, ref runApplication, ref restartRequired);
                                                }
                                            }
                                            return false;
                                        }
                                        else
                                        {
                                            MessageBox.Show("Failed to Download!" + Environment.NewLine + Environment.NewLine + "You do not have sufficient permissions to install new software." + Environment.NewLine + Environment.NewLine + "You need to run this software as an Administrator user.", "Auto Update", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                            return false;
                                        }
                                    }
                                    else
                                    {
                                        return false;
                                    }
                                }

                                // The server is asked only if the last check was before midnight
                                // today, or on a manual check. For example, a check at any time
                                // yesterday passes the test, while one earlier today does not.
                                // Install paths set LastChecked to yesterday to force the next
                                // check.
                                if(config.LastChecked < new DateTime(DateTime.Now.Year,DateTime.Now.Month,DateTime.Now.Day)|| config.ManualUpdate)
                                {
                                    Updater updater = new Updater();

                                    try
                                    {
                                        if (updater.UpdatesToDownload(ref config, ref updates))
                                        {
                                            return UpdatesDownload(ref config, ref updates, ref updater, ref installer, ref runApplication, ref restartRequired);
                                        }
                                        else
                                        {
                                            Log.LogEvent("No new updates found, version: " + updates.Version);

                                            if (config.ManualUpdate)
                                            {
                                                MessageBox.Show("A newer version of the software is not available at this time", "Check for updates", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                            }
                                            return false;
                                        }
                                    }
                                    catch (Exception ex) 
                                    {
                                        // An error from the updater is logged here, and control
                                        // falls through to the final return false.
                                        Log.LogEvent("Error checking for updates: " + ex.Message);
                                    }
                                    finally 
                                    {
                                        updater = null;
                                    }
                                }
                                else
                                {
                                    Log.LogEvent("Already checked for updates today");
                                    return false;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.LogEvent("Error checking for updates, Exception: " + ex.Message);
                }
                finally 
                {
                    installer = null;
                    updates = null;
                }
            }
            else
            {
                Log.LogEvent("Updates not allowed");
                return false;
            }
            return false;
        }

        /// <summary>
        /// Returns true only when an install finished with no restart needed, so the loop in Main
        /// looks for a further version. A manual check ends here with a message, and the downloaded
        /// update is installed on the next normal start.
        /// </summary>
        private static bool UpdatesInstall(ref UpdateConfig config, ref UpdateCollection updates, ref Installer installer, ref bool runApplication, ref bool restartRequired)
        {
            int returnCode = 0;

            Log.LogEvent("Updates to install found, version: " + updates.Version);

            if (config.Debug)
            {
                Progress.Message = "Updates to install found, version: " + updates.Version;
            }

            if (config.ManualUpdate)
            {
                MessageBox.Show(config.ProductDescription + " " + updates.Version + " download complete. " + Environment.NewLine + Environment.NewLine + "Updates will be installed automatically next time you run " + config.ProductDescription, "Auto Update", MessageBoxButtons.OK, MessageBoxIcon.Information);                
                return false;
            }

            // InstallNow decides, possibly by asking the user, whether to install now; a refusal
            // goes to the ignore-attempts branch below.
            if (installer.InstallNow(ref updates, ref config))
            {
                // Under UAC the install cannot run in this process, so a copy is launched elevated
                // with a command instead.
                if (Functions.IsUACEnabled())
                {
                    // A self-update is needed and this run is not already the self-updating one:
                    // the separate updater is launched elevated with "update", this process name
                    // and the user. It installs the updater and then starts the "install Y" pass,
                    // which starts the product, so runApplication is cleared.
                    if ((!config.IsSelfUpdating) && updates.RequiresSelfUpdate)
                    {
                        if (config.Debug)
                        {
                            MessageBox.Show("Launching Update Updater");
                        }

                        
                        Log.LogEvent("Self update required, trying to elevate for update");

                        returnCode = Functions.RunApplication(ref config, "Auto Update Updater.exe", "update \"" + System.Diagnostics.Process.GetCurrentProcess().ProcessName + "\" \"" + Functions.GetUsername() + "\"", Functions.ElevationType.Elevate);

                        runApplication = false;

                        return false;
                    }
                    else
                    {
                        if (config.Debug)
                        {
                            MessageBox.Show("Launching Update");
                        }

                        Log.LogEvent("No Self update required, trying to elevate for install");

                        String fileName = System.IO.Path.GetFileName(System.Reflection.Assembly.GetEntryAssembly().Location);
                        // The command is passed to this program's own executable, found from the
                        // entry assembly. The current username is passed so the elevated pass
                        // knows the logged-in user.
                        returnCode = Functions.RunApplication(ref config, fileName, "install N \"" + System.Diagnostics.Process.GetCurrentProcess().ProcessName + "\" \"" + Functions.GetUsername() + "\"", Functions.ElevationType.Elevate);

                        runApplication = false;

                        // A positive result counts as success. The version is recorded, the ignore
                        // settings are cleared and LastChecked is moved to yesterday so the next
                        // pass asks the server again. A result of 2 also flags a restart and stops
                        // the loop.
                        if (0 < returnCode)
                        {
                            config.Version = updates.Version;
                            config.IgnoreVersion = string.Empty;
                            config.LastChecked = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day).AddDays(-1);
                            config.IgnoreAttemptsReset();
                            config.Save(false);

                            if (returnCode == 2)
                            {
                                restartRequired = true;
                                return false;
                            }
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
                else if (Functions.IsAdministrator())
                {
                    Log.LogEvent("Running as administrator");
                    if ((!config.IsSelfUpdating) && updates.RequiresSelfUpdate)
                    {
                        Log.LogEvent("Self update required");
                        returnCode = Functions.RunApplication(ref config, "Auto Update Updater.exe", "update", Functions.ElevationType.None);

                        runApplication = false;

                        return false;
                    }
                    else
                    {
                        // InstallUpdates refuses while the product process is running. LastChecked
                        // is moved to yesterday so the loop's next pass goes to the server.
                        if (InstallUpdates(ref config, ref updates, ref installer))
                        {
                            config.LastChecked = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day).AddDays(-1);
                            // A restart stops the loop and keeps the product closed; Main offers
                            // the restart.
                            if (updates.RequiresRestart)
                            {
                                restartRequired = true;
                                runApplication = false;
                                return false;
                            }
                            else
                            {
                                return true;
                            }
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
                else 
                {
                    // Neither UAC nor administrator rights are available, so nothing can be
                    // installed.
                    Log.LogEvent("User isn't administrator");
                    MessageBox.Show("Failed to install!" + Environment.NewLine + Environment.NewLine + "You do not have sufficient permissions to install new software." + Environment.NewLine + Environment.NewLine + "You need to run this software as an Administrator user.", "Auto Update", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
            }
            else
            {
                // The log shows the remaining ignore attempts as a whole number when they are set.
                Log.LogEvent("User doesnt want to install updates now" + ((config.IgnoreAttemptsSet) ? ", " + config.IgnoreAttemptsRemaining.ToString("0") + " attempts remaining" : "") + ".");

                // A declined update that is mandatory, or critical with no ignore attempts left,
                // keeps the product from starting on this run.
                if (updates.IsMandatory || (updates.IsCritical && config.IgnoreAttemptsExpired))
                {
                    runApplication = false;
                }
                return false;
            }
        }

        /// <summary>
        /// Asks through UpdatingNow whether to start downloading. If accepted, it saves the update
        /// record and may start the product first. It then runs the download form and installs at
        /// once only for mandatory updates, or critical ones whose ignore attempts have run out. It
        /// always returns false except when that immediate install returns true.
        /// </summary>
        private static bool UpdatesDownload(ref UpdateConfig config, ref UpdateCollection updates, ref Updater updater, ref Installer installer, ref bool runApplication, ref bool restartRequired)
        {
            Log.LogEvent("Updates to download found, version: " + updates.Version.ToString());

            if (updater.UpdatingNow(ref config, ref updates))
            {
                if (Functions.IsUACEnabled() || Functions.IsAdministrator())
                {
                    Log.LogEvent("Update download started, version: " + updates.Version.ToString());
                    // The update record is saved before downloading, so later runs can find the
                    // download through UpdateCollection.
                    updates.Save(ref config);

                    // The product is started first unless the update is mandatory, or critical
                    // with no ignores left; in those cases the user waits for the download and
                    // install.
                    if (runApplication && !updates.IsMandatory)
                    {
                        if (!(updates.IsCritical && config.IgnoreAttemptsExpired))
                        {
                            Functions.RunApplication(ref config);
                            runApplication = false;
                        }
                    }

                    if (RunDownloadForm(ref config, ref updates))
                    {
                        if (updates.IsMandatory || (updates.IsCritical && config.IgnoreAttemptsExpired))
                        {
                            return UpdatesInstall(ref config, ref updates, ref installer, ref runApplication, ref restartRequired);
                        }
                    }
                    return false;
                }
                else 
                {
                    MessageBox.Show("Failed to download!" + Environment.NewLine + Environment.NewLine + "You do not have sufficient permissions to install new software." + Environment.NewLine + Environment.NewLine + "You need to run this software as an Administrator user.", "Auto Update", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // LastChecked becomes exactly one day ago and is saved. That is always before
                    // today's midnight, so the next start asks the server again.
                    config.LastChecked = DateTime.Now.AddDays(-1);
                    config.Save(false);
                    return false;
                }
            }
            else
            {
                Log.LogEvent("User doesnt want to download version: " + updates.Version.ToString());

                if (updates.IsMandatory || (updates.IsCritical && config.IgnoreAttemptsExpired))
                {
                    runApplication = false;
                }
                return false;
            }
        }

        /// <summary>
        /// Works only when the local messages file has messages enabled. It fetches one message
        /// from the server and adds it to the collection; the two branches differ only in their
        /// debug log text. It shows the message unless it is hidden, marks it read only when shown,
        /// and then saves the collection. Errors at either level are logged and never stop
        /// start-up.
        /// </summary>
        private static void CheckMessages(ref UpdateConfig config, bool showHidden = false)
        {
            Log.LogEvent("Checking for messages", true);
            MessageCollection messages = null;

            try 
            {
                messages = new MessageCollection(Functions.GetMessagesFile(ref config));

                if (messages.IsEnabled)
                {
                    Messager messager = null;

                    try 
                    {
                        if (config.Debug)
                        {
                            Progress.Message = "Checking for messages...";
                        }
                        messager = new Messager();


                        System.Xml.XmlNode messageNode = messager.CheckForMessage(config);
                        if (messager.Errors.Count == 0)
                        {
                            Message message = messages.LoadMessage(messageNode);
                            if (messages.ContainsKey(message.Id))
                            {
                                if (config.Debug)
                                {
                                    Log.LogEvent("Message already exists, id: " + message.Id);
                                }
                                messages.AddMessage(message);
                            }
                            else
                            {
                                if (config.Debug)
                                {
                                    Log.LogEvent("Message doesn't exist, id: " + message.Id);
                                }
                                messages.AddMessage(message);
                            }

                            // Hidden messages appear only through the "text" command with its
                            // hidden flag set.
                            if (!message.Hidden || showHidden)
                            {
                                MessageFormRichText frm = new MessageFormRichText(message);
                                frm.ShowDialog();
                                frm.Dispose();
                                frm = null;
                                message.Read = true;
                            }
                            else
                            {
                                Log.LogEvent("Message already hidden: " + message.Id);
                            }

                            // The collection is saved after Read is set, so the read state
                            // persists.
                            messages.Save();                            
                        }
                        else
                        {
                            if (config.Debug)
                            {
                                MessageBox.Show("Error checking messages, Error: " + messager.GetErrorString(), "Auto Update", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            }
                            Log.LogError("Error checking for messages, Error: " + messager.GetErrorString());
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.LogError("Error checking for messages, Exception: " + ex.ToString());
                    }
                    finally 
                    {
                        messager = null;
                    }
                }
                else
                {
                    Log.LogEvent("Messages not enabled");
                }
            }
            catch (Exception ex) 
            {
                Log.LogEvent("Error loading messages, Exception: " + ex.ToString());    
            }
            finally 
            {
                messages = null;
            }                
        }

        /// <summary>
        /// Installs only while no process named config.ProductProcess is running; an allowed count
        /// of 0 means one copy is enough to block. Returns true only when Installer.InstallUpdate
        /// succeeds.
        /// </summary>
        private static bool InstallUpdates(ref UpdateConfig config, ref UpdateCollection updates, ref Installer installer)
        {
            bool retValue = false;
            if (!IsAlreadyRunning(config.ProductProcess, 0))
            {
                Log.LogEvent("Installing, Version: " + updates.Version.ToString() + ", Elevated: " + ((config.IsElevated) ? "True" : "False") + ", Self Updating: " + ((config.IsSelfUpdating) ? "True" : "False"), true);
                if (config.Debug)
                {
                    Progress.Message = "Updates installing, version: " + updates.Version.ToString();
                }
                if (installer.InstallUpdate(ref config, ref updates))
                {
                    Log.LogError("Installed");
                    retValue = true;
                }
                else
                {
                    Log.LogError("Failed to install");
                }
            }
            else
            {
                Log.LogError("Failed to install updates, process " + config.ProductProcess + " running");
            }
            return retValue;
        }

        /// <summary>
        /// Offers to resume only a SUSPENDED BITS job; queued or transferring jobs are left alone.
        /// This runs when a plain start finds another copy already running, just before the product
        /// is started.
        /// </summary>
        private static void ResumePausedDownload(ref UpdateConfig config) 
        {
            Downloader downloader = null;

            try 
            {
                Log.LogEvent("Resuming paused download");
                downloader = new Downloader(ref config);
                if (downloader.GetState() == BitsJobState.SUSPENDED)
                {
                    if (MessageBox.Show("The last time you logged in you chose to download a software update then paused the download." + Environment.NewLine + Environment.NewLine + "Do you want to continue downloading the update now?", "Download Software Update", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        Log.LogEvent("Resuming");
                        downloader.StartDownload();
                        Log.LogEvent("Resumed");
                    }
                    else
                    {
                        Log.LogEvent("User chose not to resume paused download");
                    }
                }
                else 
                {
                    Log.LogEvent("Download not in paused state");
                }
            }
            catch (Exception ex) 
            {
                Log.LogError("Error resuming download, Exception: " + ex.Message);
            }
            finally 
            {
                downloader = null;
            }
        }

        /// <summary>
        /// Queued, transferring and suspended jobs all count as in progress; any error gives false.
        /// </summary>
        private static bool DownloadInProgress(ref UpdateConfig config)
        {
            bool retValue = false;
            Downloader downloader = null;

            try 
            {
                Log.LogEvent("Checking if download in progress");
                downloader = new Downloader(ref config);
                BitsJobState state = downloader.GetState();
                retValue = ((state == BitsJobState.QUEUED) || (state == BitsJobState.TRANSFERRING) || (state == BitsJobState.SUSPENDED));
            }
            catch (Exception ex) 
            {
                Log.LogError("Error checking if download in progress, Exception: " + ex.Message);
            }
            finally 
            {
                downloader = null;
            }

            return retValue;
        }
        
        /// <summary>
        /// An empty recorded version is never treated as installed. Otherwise both strings are
        /// compared as System.Version values, and equality counts as installed. For example, a
        /// record of 3.0.1 against a default of 3.0.2 gives true. A malformed version throws, and
        /// UpdatesAvailable's outer catch turns that into false.
        /// </summary>
        private static bool UpdateAlreadyInstalled(ref UpdateConfig config, ref UpdateCollection updates) 
        {
            return ((0 < updates.Version.Trim().Length) && (new Version(updates.Version) <= new Version(config.DefaultVersion)));
        }

        /// <summary>
        /// isSilent only suppresses the confirmation box; errors are logged either way.
        /// </summary>
        private static void CancelDownload(ref UpdateConfig config, bool isSilent)
        {
            Downloader downloader = null;

            try 
            {
                Log.LogEvent("Cancelling download", true);
                downloader = new Downloader(ref config);
                downloader.CancelDownload();

                Log.LogEvent("Download cancelled");
                if (!isSilent)
                {
                    MessageBox.Show("Downloads cleared");
                }
            }
            catch (Exception ex)
            {
                Log.LogError("Error cancelling download, Exception: " + ex.Message);
            }
            finally 
            {
                downloader = null;
            }
        }

        /// <summary>
        /// Cancels the BITS job silently and then deletes the update record. Returns true only when
        /// both steps complete without an exception and the record is gone.
        /// </summary>
        private static bool CancelUpdate(ref UpdateConfig config, ref UpdateCollection updates)
        {
            bool retValue = false;

            try 
            {
                Log.LogEvent("Cancelling update, version: " + updates.Version.ToString());
                CancelDownload(ref config, true);
                if (!updates.Delete())
                {
                    throw new Exception("the update record could not be deleted");
                }

                Log.LogEvent("Update Cancelled");
                retValue = true;
            }
            catch (Exception ex) 
            {
                Log.LogError("Error cancelling update, Exception: " + ex.Message);
            }
            return retValue;
        }

        /// <summary>
        /// Restarts the machine through the WMI Win32Shutdown method. Setting EnablePrivileges lets
        /// the call use the shutdown privilege. Any failure is only logged, and no restart happens.
        /// </summary>
        private static void RestartMachine()
        {
            try
            {
                ManagementClass MgmtClass = new ManagementClass("Win32_OperatingSystem");
                MgmtClass.Get();
                MgmtClass.Scope.Options.EnablePrivileges = true;
                ManagementBaseObject mboShutdownParams = MgmtClass.GetMethodParameters("Win32Shutdown");

                /*
                 * Flag: 0 (Log Off), 4 (Forced Log Off), 1 (Shutdown), 5 (Forced Shutdown), 
                 * 2 (Reboot), 6 (Forced Reboot), 8 (Power Off), 12 (Forced Power Off)
                */
                mboShutdownParams["Flags"] = "2";
                mboShutdownParams["Reserved"] = "0";

                // The method is invoked once on each Win32_OperatingSystem instance that is
                // returned.
                foreach (ManagementObject manObj in MgmtClass.GetInstances())
                {
                    manObj.InvokeMethod("Win32Shutdown", mboShutdownParams, null);
                }
            }
            catch (Exception ex)
            {
                Log.LogError("Error restarting: " + ex.Message);
            }
        }
    }
}
