/*
 * Runs the update client. Started with no arguments, it reads the serial number and expiry date,
 * fetches any pending message and new licence details, then calls UpdatesAvailable in a loop to
 * install, download or skip updates before starting the product. Started with a command-line verb,
 * it performs that one action through ProcessArguments and returns its result as the process exit
 * code. A single UpdateConfig created in Main is passed by ref through every helper, which read
 * and change its fields (Version, LastChecked, ManualUpdate, ExpiryDate, IsElevated). When UAC is
 * enabled, the install step starts an elevated copy of this same executable with the "install"
 * verb and reads its exit code: 1 means installed, 2 means installed and a restart is needed. That
 * result flows back through UpdatesAvailable into Main's restart prompt.
 */
using System;
using System.Windows.Forms;
using System.Security.Principal;
using System.Management;
using System.Reflection;
using System.Diagnostics;

namespace BRAROZO.Updates.Client
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            // Only the two ProcessArguments calls assign exitCode. The no-argument update path
            // therefore always returns -1, and so does any start that ends in the outer catch.
            int exitCode = -1;
            UpdateConfig config;
            // Set only by UpdatesAvailable in the no-argument loop, and read after the finally
            // block so the restart prompt comes after the splash has closed and the log has been
            // written.
            bool restartRequired = false;
            
            try
            {
                try
                {
                    Log.LogEvent("Starting auto update in " + Functions.GetCurrentFolder(false));
                    
                    // Building the config inside the try means a failure to load it is reported by
                    // the error box below, and the finally block still closes the splash and
                    // writes the log.
                    config = new UpdateConfig();
                    
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);

                    // A second copy of this executable does not run the update flow. It only
                    // handles its arguments, with alreadyRunning set so that verbs such as
                    // "manual" and "messages" can react to the first copy.
                    if (!IsAlreadyRunning(args))
                    {
                        // The loading splash appears only for a plain start; verbs start without
                        // it, and "manual" shows its own progress text only in Debug mode.
                        if (args.Length == 0)
                        {
                            Progress.ShowMessage("Loading " + config.ProductDescription, "Loading " + config.ProductDescription + ", Please Wait...");
                        }

                        // Pumps pending window messages so the splash is painted before the serial
                        // number and expiry date are read.
                        Application.DoEvents();
                        
                        // SerialNo is assigned before the expiry date is read, so ReadExpiryDate
                        // already sees it in the config it is given.
                        config.SerialNo = Functions.ReadSerialNo(ref config);                        
                        config.ExpiryDate = Functions.ReadExpiryDate(ref config);

                        Log.LogEvent("Auto Update Starting, Serial number: " + config.SerialNo + ", Expires: " + config.ExpiryDate.ToString("dd/MM/yyyy"));

                        Application.DoEvents();

                        if (args.Length == 0)
                        {
                            Log.DeleteLog();

                            // With no serial number, messages, licence and updates are all skipped
                            // and the product is started at once.
                            if (config.SerialNo == String.Empty)
                            {
                                Log.LogEvent("Serial number not found");
                                Functions.RunApplication(ref config);
                            }
                            else
                            {
                                // Messages are fetched first. CheckLicence can then move
                                // ExpiryDate forward from the server, so a renewed licence is
                                // already in place when LicenceExpired is tested below.
                                CheckMessages(ref config);
                                CheckLicence(ref config);

                                Log.LogEvent("License checked, Serial number: " + config.SerialNo + ", Expires: " + config.ExpiryDate.ToString("dd/MM/yyyy"));

                                if (Functions.LicenceExpired(ref config))
                                {
                                    Log.LogEvent("Updates not allowed, Licence expired");
                                    Functions.RunApplication(ref config);
                                }
                                else
                                {
                                    bool runApplication = true;
                                    
                                    // UpdatesAvailable returns true after an install that needs no
                                    // restart, or after a stale download has been discarded, so
                                    // the check repeats until nothing more can be done; the loop
                                    // body only logs the version reached.
                                    while (UpdatesAvailable(ref config, ref runApplication, ref restartRequired))
                                    {
                                        Log.LogEvent("Checking updates, " + config.Version);
                                    }

                                    // UpdatesAvailable clears runApplication when it has already
                                    // started the product before showing the download form, when a
                                    // restart is pending, or for a manual check, so the product is
                                    // never started twice.
                                    if (runApplication)
                                    {
                                        Functions.RunApplication(ref config);
                                    }
                                }
                            }
                        }
                        else
                        {
                            exitCode = ProcessArguments(ref config, args, false);
                        }
                    }
                    else
                    {
                        Log.LogEvent("Already running");
                        // A plain start while another copy runs also goes here; ProcessArguments
                        // then offers to resume a suspended download and starts the product.
                        exitCode = ProcessArguments(ref config, args, true);
                    }
                }
                catch (Exception ex)
                {
                    // Shows the full exception text, stack trace included; exitCode keeps whatever
                    // value it had.
                    MessageBox.Show("Unknown error : " + ex.ToString(), "Auto Update", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            finally
            {
                // Runs on every exit path, so the splash is always closed and the collected log
                // written even after an unexpected error.
                Progress.CloseMessage();

                try
                {
                    Log.WriteLog();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error writing log: " + ex.ToString(), "Auto Update", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }

            // Reached only after the log is written; answering Yes reboots through WMI in
            // RestartMachine.
            if (restartRequired)
            {
                if (MessageBox.Show("A computer restart is required in order to complete the install." + Environment.NewLine + Environment.NewLine + "Do you want to restart now?", "Restart Required", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                {
                    RestartMachine();
                }
            }

            return exitCode;
        }

        /// <summary>
        /// Checks whether another copy of this executable is running. Errors are logged and
        /// answered with false, so the caller carries on as if this were the only copy.
        /// </summary>
        private static bool IsAlreadyRunning(string[] args)
        {
            bool inUse = false;

            try
            {
                // The "install" verb is started by UpdatesAvailable while the parent copy is still
                // waiting for it, so two processes with this name exist; without this exemption
                // the elevated child would count as a duplicate and never install.
                if (0 < args.Length && args[0].Trim().ToLower() == "install")
                {
                    return false;
                }

                // allowedCount is 1 because GetProcessesByName includes the current process; two
                // copies give 2 > 1, which means already running.
                inUse = IsAlreadyRunning(Process.GetCurrentProcess().ProcessName, 1);
            }
            catch (System.Security.SecurityException ex)
            {
                Log.LogError("Error checking if program running, security error: " + ex.Message);
            }
            catch (Exception ex)
            {
                Log.LogError("Error checking if program running, error: " + ex.Message);
            }

            return inUse;
        }

        /// <summary>
        /// Returns true when more than allowedCount processes named name exist. With allowedCount
        /// 0, a single running copy is enough; with 1, two are needed. An empty name, or any error,
        /// gives false.
        /// </summary>
        private static bool IsAlreadyRunning(string name, int allowedCount)
        {
            bool inUse = false;

            try
            {
                if (name != string.Empty)
                {
                    inUse = Process.GetProcessesByName(name).Length > allowedCount;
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

            return inUse;
        }

        /// <summary>
        /// Handles one verb from args[0] and returns the exit code the caller passes back to
        /// Windows: -1 unless the verb sets 0, 1 or 2. With no arguments, which happens only when
        /// another copy is already running, it resumes a paused download and starts the product.
        /// </summary>
        private static int ProcessArguments(ref UpdateConfig config, string[] args, bool alreadyRunning)
        {
            int exitCode = -1;

            if (0 < args.Length)
            {
                Log.LogEvent("Processing arguments");
                Log.LogEvent("Processing argument: " + args[0].Trim().ToLower());

                // The verb is trimmed and lower-cased, so " Install " and "INSTALL" both match
                // "install"; any extra arguments are read only by "enablemessages".
                switch (args[0].Trim().ToLower())
                {
                    case "clear":
                        Log.LogEvent("Clearing downloads");
                        // Cancels the download only after the user confirms, and reports the
                        // result in a message box because silent is false.
                        if (MessageBox.Show("Clear downloads", "Auto Update", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                        {
                            CancelDownload(ref config, false);
                        }
                        break;
                    case "manual":
                        Log.LogEvent("Starting manual check for downloads");

                        // When another copy is running, its own update check is treated as the
                        // download already in progress, and nothing new is started.
                        if (alreadyRunning)
                        {
                            Log.LogEvent("Download already in progress");
                            MessageBox.Show("Download already in progress.", "Manual Update", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                        else
                        {
                            Log.LogEvent("Checking for Updates");

                            if (config.Debug)
                            {
                                Progress.ShowMessage("Checking for Updates", "Checking for Updates...");
                            }

                            // ManualUpdate makes UpdatesAvailable skip the once-a-day check, show
                            // result boxes, and for a ready download announce it rather than
                            // install it.
                            config.ManualUpdate = true;

                            // runApplication starts false so the product is not started, and the
                            // result is ignored, so this is a single pass instead of Main's loop.
                            bool runApplication = false;
                            bool restartRequired = false;

                            UpdatesAvailable(ref config, ref runApplication, ref restartRequired);
                        }
                        break;
                    case "install":
                        // This branch runs in the elevated child started by UpdatesAvailable.
                        // IsElevated is taken from whether UAC is enabled before the update
                        // records are loaded.
                        config.IsElevated = Functions.IsUACEnabled();

                        UpdateCollection updates = new UpdateCollection(ref config);
                        Installer installer = new Installer();

                        // Exit code 2 means installed and a restart is needed, 1 means installed,
                        // and -1 (unchanged) means failed; UpdatesAvailable in the parent treats
                        // any value above zero as success.
                        if (InstallUpdates(ref config, ref updates, ref installer))
                        {
                            if (updates.RequiresRestart)
                            {
                                exitCode = 2;
                            }
                            else
                            {
                                exitCode = 1;
                            }
                        }

                        installer = null;
                        updates = null;
                        break;
                    case "rollback":
                        // Rollback sets IsElevated the same way as install, but leaves the exit
                        // code at -1 whatever the outcome.
                        config.IsElevated = Functions.IsUACEnabled();

                        UpdateCollection rollbackUpdates = new UpdateCollection(ref config);
                        Installer rollbackInstaller = new Installer();

                        rollbackInstaller.RollBackFiles(ref config, ref rollbackUpdates);
                        rollbackInstaller = null;
                        rollbackUpdates = null;
                        break;
                    case "messages":
                        if (alreadyRunning)
                        {
                            // The open copy already owns the message window, so this copy only
                            // brings the window of the process with this name to the front.
                            Functions.SetApplicationWindowToFront(Process.GetCurrentProcess().ProcessName);
                        }
                        else
                        {
                            MessageHistoryForm frmMessageHisory = null;

                            try
                            {
                                // ShowDialog blocks until the history window is closed; failures
                                // are only logged and the exit code stays -1.
                                frmMessageHisory = new MessageHistoryForm(config);

                                frmMessageHisory.ShowDialog();
                            }  
                            catch (Exception ex)
                            {
                                Log.LogEvent("Error showing messages form: " + ex.Message);
                            }
                            finally
                            {
                                frmMessageHisory = null;
                            }
                        }
                        break;
                    case "messagesenabled":
                        MessageCollection messagesChecker = null;

                        try
                        {
                            messagesChecker = new MessageCollection(Functions.GetMessagesFile(ref config));

                            // Reports the stored setting as exit code 1 (enabled) or 0 (disabled);
                            // a load failure leaves -1.
                            exitCode = (messagesChecker.IsEnabled ? 1 : 0);
                        }
                        catch (Exception ex)
                        {
                            Log.LogEvent("Error checking if messages enabled: " + ex.Message);
                        }
                        finally
                        {
                            messagesChecker = null;
                        }
                        break;
                    case "enablemessages":

                        bool enable = true;
                        
                        // A second argument of "0" or "false" (any case, trimmed) disables
                        // messages; any other value, or none, enables them.
                        if (1 < args.Length)
                        {
                            if (args[1].Trim() == "0" || args[1].Trim().ToLower() == "false")
                            {
                                enable = false;
                            }
                        }

                        MessageCollection messages = null;

                        try
                        {
                            messages = new MessageCollection(Functions.GetMessagesFile(ref config));

                            // The messages file is written only when the setting actually changes.
                            if (messages.IsEnabled != enable)
                            {
                                messages.IsEnabled = enable;
                                messages.Save(Functions.GetMessagesFile(ref config));
                            }
                            
                            // The exit code reports the state after any change: for example
                            // "enablemessages 0" returns 0 once saved.
                            exitCode = (messages.IsEnabled ? 1 : 0);
                        }
                        catch (Exception ex)
                        {
                            Log.LogEvent("Error " + (enable ? "enabling" : "disabling") + "messages: " + ex.Message);
                        }
                        finally
                        {
                            messages = null;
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
                // Offers to resume a suspended download before the product is started.
                ResumePausedDownload(ref config);
                Functions.RunApplication(ref config);
            }

            return exitCode;
        }

        /// <summary>
        /// Shows the download window on its own message loop. Errors are logged and swallowed, so
        /// callers carry on as if the window had been closed normally.
        /// </summary>
        private static void RunDownloadForm(ref UpdateConfig config, ref UpdateCollection updates)
        {
            DownloadForm frmDownload = null;

            try
            {
                Log.LogEvent("Running download form");

                // Closes the loading splash first so it does not stay on screen over the download
                // window.
                Progress.CloseMessage();

                frmDownload = new DownloadForm(ref config, ref updates);
                // Application.Run blocks until the download window closes; Dispose runs only on
                // that normal return.
                Application.Run(frmDownload);
                frmDownload.Dispose();
            }
            catch (Exception ex)
            {
                Log.LogError("Error running download form: " + ex.Message);
            }
            finally
            {
                frmDownload = null;
            }
        }

        /// <summary>
        /// Asks the licence server for new details only when Functions.WithinExpiryPeriod allows
        /// it. On success it stores the new expiry date in config and saves the details; on any
        /// failure ExpiryDate keeps its old value.
        /// </summary>
        private static void CheckLicence(ref UpdateConfig config)
        {
            Log.LogEvent("Checking licence details");

            if (Functions.WithinExpiryPeriod(ref config))
            {
                Licencer checker = null;

                try
                {
                    if (config.Debug)
                    {
                        Progress.Message = "Checking licence details...";
                    }

                    Log.LogEvent("Expiry within expiry period, expires " + config.ExpiryDate.ToString("dd/MM/yyyy"));
                                      
                    checker = new Licencer();

                    // Reply problems are reported through checker.Errors rather than exceptions;
                    // only an empty list counts as success.
                    string licenseDetails = checker.CheckForNewLicenseDetails(config);

                    if (checker.Errors.Count == 0)
                    {
                        string licenceDate;

                        // The expiry date is the text before the first '|': a reply "A|B" gives
                        // "A", and a reply with no '|' is used whole. The full reply is still what
                        // gets saved.
                        if (licenseDetails.Contains("|"))
                        {
                            licenceDate = licenseDetails.Substring(0, licenseDetails.IndexOf('|'));
                        }
                        else
                        {
                            licenceDate = licenseDetails;
                        }

                        // Convert.ToDateTime parses using the current culture and throws on text
                        // it cannot read. The exception is caught below, so the old ExpiryDate
                        // stays and nothing is saved.
                        config.ExpiryDate = Convert.ToDateTime(licenceDate);

                        // Saved only after ExpiryDate has been updated, so the stored details and
                        // the config agree.
                        Functions.SaveLicenseDetails(ref config, licenseDetails);
                    }
                    else
                    {
                        // The error box appears only in Debug mode and only once the licence has
                        // already expired; otherwise the failure is only logged.
                        if (Functions.LicenceExpired(ref config) && config.Debug)
                        {
                            MessageBox.Show("Error updating expiry, Error: " + checker.GetErrorString(), "Auto Update", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }

                        Log.LogEvent("Error updating expiry, Error: " + checker.GetErrorString());
                    }
                }
                catch (Exception ex)
                {
                    Log.LogEvent("Error updating expiry, Error: " + ex.ToString());
                }
                finally
                {
                    checker = null;
                }
            }
            else
            {
                Log.LogEvent("Expiry not within expiry period, Expires: " + config.ExpiryDate.ToString("dd/MM/yyyy"));
            }
        }

        /// <summary>
        /// Decides one update step and returns true only when Main should call it again: after an
        /// install with no restart, or after a stale download has been discarded. runApplication is
        /// cleared once this method has started the product itself, or when a restart is pending;
        /// restartRequired is set when an install needs a reboot. Any exception ends at the final
        /// return false.
        /// </summary>
        private static bool UpdatesAvailable(ref UpdateConfig config, ref bool runApplication, ref bool restartRequired)
        {
            Log.LogEvent("Checking for updates");

            // runApplication is only ever cleared here, never set; a manual check turns it off so
            // the product is not started.
            if (runApplication)
            {
                runApplication = !config.ManualUpdate;
            }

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

                    // True when a downloaded update is ready to install; the following branches
                    // decide whether it is announced, discarded or installed.
                    if (installer.UpdatesToInstall(ref updates))
                    {
                        Log.LogEvent("Updates to install found, version: " + updates.Version);

                        if (config.Debug)
                        {
                            Progress.Message = "Updates to install found, version: " + updates.Version.ToString();
                        }

                        // A manual check never installs. It reports that the download is done and
                        // leaves the install to the next normal start.
                        if (config.ManualUpdate)
                        {
                            MessageBox.Show(config.ProductDescription + " " + updates.Version + " download complete. " + Environment.NewLine + Environment.NewLine + "Updates will be installed automatically next time you run " + config.ProductDescription, "Auto Update", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            return false;
                        }
                        else if (UpdateAlreadyInstalled(ref config, ref updates))
                        {
                            // The downloaded version is not newer than config.DefaultVersion. The
                            // download and update records are discarded, and true is returned so
                            // the loop checks again, false when they could not be.
                            return CancelUpdate(ref config, ref updates);
                        }
                        else if (installer.InstallNow(ref updates, ref config))
                        {
                            // With UAC on, this process cannot install directly, so it starts an
                            // elevated copy of itself with the "install" verb and waits for its
                            // exit code.
                            if (Functions.IsUACEnabled())
                            {
                                string exeName = System.IO.Path.GetFileName(Assembly.GetEntryAssembly().Location);
                                int processExitCode = 0;
                                Process process = null;

                                try
                                {
                                    // Writes the log collected so far before the child starts.
                                    Log.WriteLog();

                                    process = new Process();
                                    // The "runas" verb with UseShellExecute asks Windows for
                                    // elevation through the UAC prompt. If the user refuses, Start
                                    // throws, the catch shows the error, and processExitCode stays
                                    // 0.
                                    process.StartInfo.Verb = "runas";
                                    process.StartInfo.FileName = Assembly.GetEntryAssembly().Location;
                                    process.StartInfo.Arguments = "install";
                                    process.StartInfo.UseShellExecute = true;
                                    
                                    process.Start();

                                    Log.LogEvent(exeName + " launched");

                                    // Waits up to 900000 ms, which is 15 minutes. If the child is
                                    // still running, reading ExitCode throws, so the catch runs
                                    // and processExitCode stays 0, which counts as not installed.
                                    process.WaitForExit(900000);

                                    processExitCode = process.ExitCode;

                                    Log.LogEvent(exeName + " launched, exit code: " + process.ExitCode);
                                }
                                catch (Exception ex)
                                {
                                    Log.LogError("Error running file: " + exeName + ", error: " + ex.Message);
                                    MessageBox.Show("Error running file: " + exeName + ", error: " + ex.Message, "Auto Update", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                }
                                finally
                                {
                                    if (process != null)
                                    {
                                        process.Dispose();
                                    }
                                    process = null;
                                }

                                // The child returns 1 or 2 only after a successful install; 0, or
                                // -1 from a failure, both mean nothing was installed.
                                if (0 < processExitCode)
                                {
                                    config.Version = updates.Version;
                                    config.IgnoreVersion = string.Empty;
                                    // LastChecked becomes midnight at the start of yesterday,
                                    // which is earlier than today's midnight, so the next loop
                                    // pass passes the once-a-day test and looks for further
                                    // updates straight away.
                                    config.LastChecked = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day).AddDays(-1);
                                    config.Save(false);

                                    // Exit code 2 stops the loop and leaves the reboot to Main;
                                    // code 1 returns true so the loop checks again.
                                    if (processExitCode == 2)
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
                            else if (Functions.IsAdministrator())
                            {
                                // Without UAC, an administrator installs in this process;
                                // InstallUpdates refuses while the product itself is running.
                                if (InstallUpdates(ref config, ref updates, ref installer))
                                {
                                    // Set in memory so the next pass of Main's loop passes the
                                    // once-a-day test, as in the UAC branch.
                                    config.LastChecked = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day).AddDays(-1);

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
                            else
                            {
                                // Neither UAC nor administrator rights are available, so the
                                // install is refused and the product still starts unless a manual
                                // check is running.
                                Log.LogEvent("User isn't administrator");
                                MessageBox.Show("Failed to install!" + Environment.NewLine + Environment.NewLine + "You do not have sufficient permissions to install new software." + Environment.NewLine + Environment.NewLine + "You need to run this software as an Administrator user.", "Auto Update", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                return false;
                            }
                        }
                        else
                        {
                            Log.LogEvent("User doesnt want to install updates now");
                            return false;
                        }
                    }
                    else if (updates.IsInstalledOnAnotherPC)
                    {
                        // Nothing is waiting here, but a newer version is recorded as installed on
                        // another computer, so only the local version number and date are brought
                        // up to date.
                        Log.LogEvent("No updates found to install found, but higher version found, " + updates.Version + ", updating version no");

                        config.Version = updates.Version;
                        config.IgnoreVersion = string.Empty;
                        config.LastUpdated = System.DateTime.Now;
                        config.Save(false);

                        return false;
                    }
                    else
                    {
                        Log.LogEvent("No updates to install found");

                        // Another computer is downloading, so this one does not start a download
                        // of its own.
                        if (updates.IsDownloadingOnAnotherPC)
                        {
                            Log.LogEvent("Downloading on another pc");
                            
                            if(config.ManualUpdate)
                            {
                                MessageBox.Show("A newer version of the software is already being downloading on another computer", "Check for updates", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            }

                            return false;
                        }
                        else if (DownloadInProgress(ref config))
                        {
                            // A BITS job in the Transferring or Suspended state exists for this
                            // config.
                            Log.LogEvent("In progress download found");

                            // A download that is not newer than DefaultVersion is thrown away
                            // instead of being resumed.
                            if (UpdateAlreadyInstalled(ref config, ref updates))
                            {
                                return CancelUpdate(ref config, ref updates);
                            }
                            else if (MessageBox.Show("The last time you logged in you chose to download a software update then paused the download." + Environment.NewLine + Environment.NewLine + "Do you want to continue downloading the update now?", "Download Software Update", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                            {
                                // Resuming the download is allowed only when UAC is enabled or the
                                // user is an administrator, the same rule used before a new
                                // download.
                                if (Functions.IsUACEnabled() || Functions.IsAdministrator())
                                {
                                    // The product is started before the download window opens so
                                    // it can be used during the transfer; clearing the flag stops
                                    // Main from starting it again.
                                    if (runApplication)
                                    {
                                        Functions.RunApplication(ref config);
                                        runApplication = false;
                                    }

                                    RunDownloadForm(ref config, ref updates);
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
                        else if (config.LastChecked < new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day) || config.ManualUpdate || OverrideDateCheck(ref config))
                        {
                            // Checks the server only when LastChecked is before today's midnight,
                            // the check is manual, or OverrideDateCheck applies. For example, a
                            // LastChecked of 08:00 today fails the first test, while 08:00
                            // yesterday passes it.
                            Updater updater = new Updater();

                            try
                            {
                                // True when the server offers a version to download; UpdatingNow
                                // then decides whether the download starts now.
                                if (updater.UpdatesToDownload(ref config, ref updates))
                                {
                                    Log.LogEvent("Updates to download found, version: " + updates.Version.ToString());

                                    if (UpdateAlreadyInstalled(ref config, ref updates))
                                    {
                                        return CancelUpdate(ref config, ref updates);
                                    }
                                    else if (updater.UpdatingNow(ref config, ref updates))
                                    {
                                        if (Functions.IsUACEnabled() || Functions.IsAdministrator())
                                        {
                                            Log.LogEvent("Update download started, version: " + updates.Version.ToString());

                                            // The update record is saved before the download
                                            // window opens, so later starts can find it.
                                            updates.Save();

                                            if (runApplication)
                                            {
                                                Functions.RunApplication(ref config);
                                                runApplication = false;
                                            }

                                            RunDownloadForm(ref config, ref updates);
                                            return false;
                                        }
                                        else
                                        {
                                            MessageBox.Show("Failed to download!" + Environment.NewLine + Environment.NewLine + "You do not have sufficient permissions to install new software." + Environment.NewLine + Environment.NewLine + "You need to run this software as an Administrator user.", "Auto Update", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                            // Now minus one day is still earlier than today's
                                            // midnight, so the next start will check the server
                                            // again instead of waiting until tomorrow.
                                            config.LastChecked = DateTime.Now.AddDays(-1);
                                            config.Save(false);
                                            return false;
                                        }
                                    }
                                    else
                                    {
                                        Log.LogEvent("User doesnt want to download version: " + updates.Version.ToString());
                                        return false;
                                    }
                                }
                                else
                                {
                                    Log.LogEvent("No new updates found, version: " + updates.Version);

                                    if(config.ManualUpdate)
                                    {
                                        MessageBox.Show("A newer version of the software is not available at this time", "Check for updates", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                    }

                                    return false;
                                }
                            }
                            catch (Exception ex)
                            {
                                // Errors from the update server are logged, then control reaches
                                // the final return false.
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
                catch (Exception ex)
                {
                    Log.LogEvent("Error checking for updates: " + ex.Message);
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

            // Reached only after an exception was caught in one of the try blocks above.
            return false;
        }

        /// <summary>
        /// Fetches at most one message from the server when messages are enabled, adds it to the
        /// stored collection, shows it unless it is hidden, then saves the file. Failures are
        /// logged, and shown in a box in Debug mode only.
        /// </summary>
        private static void CheckMessages(ref UpdateConfig config)
        {
            Log.LogEvent("Checking message details");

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

                        // Server problems come back in messager.Errors; only an empty list leads
                        // to loading and saving a message.
                        if (messager.Errors.Count == 0)
                        {
                            // The message is built from the returned XML node and added to the
                            // stored collection; both branches add it and differ only in the log
                            // line.
                            Message message = messages.LoadMessage(messageNode);

                            if (messages.ContainsKey(message.Id))
                            {
                                Log.LogEvent("Message already exists, id: " + message.Id);

                                messages.AddMessage(message);
                            }
                            else
                            {
                                Log.LogEvent("Message doesn't exist, id: " + message.Id);                                

                                messages.AddMessage(message);
                            }

                            // A visible message is shown modally, then marked Read before the
                            // collection is saved.
                            if (!message.Hidden)
                            {
                                MessageFormRichText frmMessage = new MessageFormRichText(message);
                                frmMessage.ShowDialog();
                                frmMessage.Dispose();
                                frmMessage = null;

                                message.Read = true;
                            }
                            else
                            {
                                Log.LogEvent("Message already hidden: " + message.Id);                                
                            }

                            // The collection is saved whether or not the message was shown.
                            messages.Save();
                        }
                        else
                        {
                            if (config.Debug)
                            {
                                MessageBox.Show("Error checking messages, Error: " + messager.GetErrorString(), "Auto Update", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            }

                            Log.LogEvent("Error checking messages, Error: " + messager.GetErrorString());
                        }

                    }
                    catch (Exception ex)
                    {
                        Log.LogEvent("Error checking messages, Error: " + ex.ToString());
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
                Log.LogEvent("Error loading messages, Error: " + ex.ToString());
            }
            finally
            {
                messages = null;
            }
        }

        /// <summary>
        /// Installs the ready update in this process, but only when no process named
        /// config.ProductProcess is running (allowedCount 0). Returns true only when
        /// Installer.InstallUpdate reports success.
        /// </summary>
        private static bool InstallUpdates(ref UpdateConfig config, ref UpdateCollection updates, ref Installer installer)
        {            
            bool installed = false;

            if (!IsAlreadyRunning(config.ProductProcess, 0))
            {
                Log.LogEvent("Updates installing, version: " + updates.Version.ToString());

                if (config.Debug)
                {
                    Progress.Message = "Updates installing, version: " + updates.Version.ToString();
                }

                if (installer.InstallUpdate(ref config, ref updates))
                {
                    Log.LogError("Installed updates, " + updates.Version);
                    installed = true;
                }
                else
                {
                    Log.LogError("Failed to install updates");
                }
            }
            else
            {
                Log.LogError("Failed to install updates, process " + config.ProductProcess + " running");
            }

            return installed;
        }

        /// <summary>
        /// Looks up the BITS job for this config and, only in the Suspended state and after the
        /// user agrees, restarts the transfer. Errors are only logged.
        /// </summary>
        private static void ResumePausedDownload(ref UpdateConfig config)
        {
            Downloader downloader = null;

            try
            {
                downloader = new Downloader(ref config);

                if (downloader.GetState() == Microsoft.Msdn.Samples.BITS.JobState.Suspended)
                {
                    if (MessageBox.Show("The last time you logged in you chose to download a software update then paused the download." + Environment.NewLine + Environment.NewLine + "Do you want to continue downloading the update now?", "Download Software Update", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        downloader.StartDownload();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogError("Error resuming download: " + ex.Message);
            }
            finally
            {
                downloader = null;
            }
        }

        /// <summary>
        /// Returns true when the BITS job is Transferring or Suspended; any other state, or an
        /// error while reading it, gives false.
        /// </summary>
        private static bool DownloadInProgress(ref UpdateConfig config)
        {
            bool downloading = false;

            Downloader downloader = null;

            try
            {
                downloader = new Downloader(ref config);

                Microsoft.Msdn.Samples.BITS.JobState state = downloader.GetState();

                downloading = (state == Microsoft.Msdn.Samples.BITS.JobState.Transferring || state == Microsoft.Msdn.Samples.BITS.JobState.Suspended);
            }
            catch (Exception ex)
            {
                Log.LogError("Error resuming download: " + ex.Message);
            }
            finally
            {
                downloader = null;
            }

            return downloading;
        }

        /// <summary>
        /// Compares the versions as System.Version values, field by field as numbers: "5.10" is
        /// newer than "5.9", and an equal version also counts as already installed. A malformed
        /// string makes the Version constructor throw, which UpdatesAvailable catches.
        /// </summary>
        private static bool UpdateAlreadyInstalled(ref UpdateConfig config, ref UpdateCollection updates)
        {
            if (new Version(updates.Version) <= new Version(config.DefaultVersion))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true for two specific ProductName values when config.Version is below a fixed
        /// threshold for that product, which lets UpdatesAvailable skip the once-a-day limit. Any
        /// other product gives false.
        /// </summary>
        private static bool OverrideDateCheck(ref UpdateConfig config)
        {
            bool check = false;

            check |= (config.ProductName == "payemaster" && new Version(config.Version) < new Version("5.14.0.0"));
            check |= (config.ProductName == "gppayroll" && new Version(config.Version) < new Version("2013.2.0"));
            check |= (config.ProductName == "payemaster" && new Version(config.Version) < new Version("5.15.0.0"));
            check |= (config.ProductName == "gppayroll" && new Version(config.Version) < new Version("2014.1.0"));

            return check;
        }

        /// <summary>
        /// Cancels the BITS download for this config. silent only controls the confirmation box;
        /// errors are logged and never thrown.
        /// </summary>
        private static void CancelDownload(ref UpdateConfig config, bool silent)
        {
            Downloader downloader = null;

            try
            {
                Log.LogEvent("Clearing download");

                downloader = new Downloader(ref config);
                downloader.CancelDownload();

                Log.LogEvent("Downloads cleared");

                if (!silent)
                {
                    MessageBox.Show("Downloads cleared");
                }
            }
            catch (Exception ex)
            {
                Log.LogError("Error clearing downloads: " + ex.Message);
            }
            finally
            {
                downloader = null;
            }
        }

        /// <summary>
        /// Removes both the download and the saved update record. Returns false only when the
        /// record cannot be deleted, because CancelDownload logs and swallows its own errors.
        /// </summary>
        private static bool CancelUpdate(ref UpdateConfig config, ref UpdateCollection updates)
        {
            try
            {
                Log.LogEvent("Cancelling update, version: " + updates.Version.ToString());

                CancelDownload(ref config, true);
                // A failed delete is turned into an exception so it goes through the same logging
                // and false result as other errors.
                if (!updates.Delete())
                {
                    throw new Exception("the update record could not be deleted");
                }

                Log.LogEvent("Update Cancelled");
            }
            catch (Exception ex)
            {
                Log.LogError("Error clearing downloads: " + ex.Message);
                return false;
            }

            // A failure above gives false, so Main's loop does not find the same record again
            return true;
        }

        /// <summary>
        /// Asks Windows through WMI to reboot. Errors are only logged, so a refused restart leaves
        /// the machine running.
        /// </summary>
        private static void RestartMachine()
        {
            try
            {
                ManagementClass os = new ManagementClass("Win32_OperatingSystem");
                os.Get();
                // Enables the privileges held by the process token on the WMI connection, since
                // Win32Shutdown needs the shutdown privilege.
                os.Scope.Options.EnablePrivileges = true;
                ManagementBaseObject outParams;
                ManagementBaseObject inParams = os.GetMethodParameters("Win32Shutdown");
                inParams["Flags"] = "2"; // Reboot

                inParams["Reserved"] = "0"; // Not used

                // Win32Shutdown is an instance method, so it is invoked on each
                // Win32_OperatingSystem instance returned.
                foreach (ManagementObject instance in os.GetInstances())
                {
                    outParams = instance.InvokeMethod("Win32Shutdown", inParams, null);
                }  


            }
            catch (Exception ex)
            {
                Log.LogError("Error restarting: " + ex.Message);
            }
        }
    }
}
