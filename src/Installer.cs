/*
 * Installs a downloaded update set once the user agrees through InstallNow and a terms dialog.
 * InstallUpdate first moves each existing target aside under a name ending in the current version,
 * then copies, unzips, builds shortcuts or deletes files, and finally launches the files marked to
 * run. Each step mostly records trouble in the error list inherited from UpdateBase rather than
 * throwing. A failed backup or install triggers a rollback that moves the version-suffixed copies
 * back into place. A finished install saves the collection and the config at the new version, and
 * all recorded errors are shown together in one dialog.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.IO;
using Microsoft.Win32;
using System.Runtime.InteropServices.ComTypes;
using System.Diagnostics;
using System.IO.Compression;
using BRAROZO.Updates.Client;

namespace BRAROZO.Updates.Client
{
    /// <summary>
    /// Drives backup, install, run and rollback for the files in an UpdateCollection. Callers learn
    /// the outcome from the Errors list or from the collection's completion flags, not from
    /// exceptions.
    /// </summary>
    internal class Installer:UpdateBase
    {
        /// <summary>
        /// Upper bound for the retry loops in BackupFile and DeleteFile. If the file stays locked
        /// for all 100 tries, the last attempt rethrows and the failure ends up as a recorded
        /// error.
        /// </summary>
        private const int _maxFileAttempts = 100;
        public Installer()
            : base()
        {
            // Each installer starts with an empty error list, because InstallFiles and
            // InstallUpdate judge success by whether any error has been added.
            _errors.Clear();
        }
        public bool UpdatesToInstall(ref UpdateCollection updates)
        {
            // Nothing is installable until the download has finished. An empty collection returns
            // false even when it is marked as downloaded.
            return updates.Count > 0 && updates.DownloadComplete;
        }
        public bool InstallNow(ref UpdateCollection updates, ref UpdateConfig config)
        {
            DialogResult result;

            // The wording depends on the kind of update. UpdateType "0" gets the plain question.
            // Mandatory updates, and critical updates whose ignore attempts have run out, warn
            // that the product cannot run until the update is installed. Other critical updates
            // get a short or spaced prompt depending on whether ignore attempts are set. Every
            // branch asks the same Yes/No question.
            if (updates.UpdateType == "0")
                result = MessageBox.Show("A new version of the software is ready for installation." +
                    " Do you want to install version " + updates.Version.ToString() + " now ?", "Update ready for installation",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            else if (updates.IsMandatory)
                result = MessageBox.Show("A mandatory update is ready for installation." +
                    " You cannot run " + config.ProductDescription + " until it is installed." +
                    System.Environment.NewLine + System.Environment.NewLine +
                    "Do you want to install version " + updates.Version.ToString() + " now ?", "Mandatory update ready for installation",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            else if (!(config.IgnoreAttemptsSet))
                result = MessageBox.Show("A critical update is ready for installation." +
                    " Do you want to install version " + updates.Version.ToString() + " now ?", "Critical update ready for installation",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            else if (config.IgnoreAttemptsExpired)
                result = MessageBox.Show("A critical update is ready for installation." +
                    " You cannot run " + config.ProductDescription + " until it is installed." +
                    System.Environment.NewLine + System.Environment.NewLine +
                    "Do you want to install version " + updates.Version.ToString() + " now ?", "Critical update ready for installation",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            else
                result = MessageBox.Show("A critical update is ready for installation." + System.Environment.NewLine + System.Environment.NewLine +
                    "Do you want to install version " + updates.Version.ToString() + " now ?", "Critical update ready for installation",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            
            // The terms form appears only after a Yes, and its result replaces the first answer.
            // Installation goes ahead only when both dialogs return Yes; No on either, or any
            // other close result from the form, gives false.
            if (result == DialogResult.Yes)
            {
                result = new AutoTermsForm(updates.Url, updates, config).ShowDialog();
            }
            
            return result == DialogResult.Yes;
        }
        public bool InstallUpdate(ref UpdateConfig config, ref UpdateCollection updates)
        {
            // Set when backup or install fails, so that the rollback below runs. An exception
            // escaping the try goes to the catch instead, which records the message and skips the
            // rollback.
            bool hasErrors = false;

            try
            {
                Progress.ShowMessage("Update Software", "Updating software Please Wait….");

                // Existing files are moved aside before anything is written. This gives
                // RollBackFiles version-suffixed copies to restore if InstallFiles fails.
                if (BackupFiles(ref config, ref updates))
                {
                    if (InstallFiles(ref config, ref updates))
                    {
                        // For a self-updating run, only the collection is saved. InstallComplete
                        // is not set here and the config keeps its old version, so the return
                        // value reflects whatever the collection already holds.
                        if (config.IsSelfUpdating)
                        {
                            updates.Save(ref config);
                        }
                        else
                        {
                            // InstallComplete is set before the save so the stored collection
                            // records the finished install. The config then moves to the new
                            // version, with the ignored version, ignore attempts and last-updated
                            // time reset before it is saved.
                            updates.InstallComplete = true;
                            updates.Save(ref config);

                            config.Version = updates.Version;
                            config.IgnoreVersion = String.Empty;
                            config.LastUpdated = DateTime.Now;
                            config.IgnoreAttemptsReset();
                            config.Save(false);

                            MessageBox.Show(config.ProductDescription + " update complete." +
                                 " You are now on version " + config.Version + ".",
                                 "Update Software", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    }
                    else
                    {
                        AddError("Install failed");
                        hasErrors = true;
                    }
                }
                else
                {
                    AddError("Backup failed");
                    hasErrors = true;
                }

                // Rollback runs after either failure and restores every file whose BackedUp flag
                // is still true.
                if (hasErrors)
                {
                    if (!RollBackFiles(ref config, ref updates))
                    {
                        AddError("Rollback failed");
                    }
                }
            }
            catch (Exception ex)
            {
                AddError("Error installing update, Exception " + ex.Message);
            }
            finally
            {
                // Closing in finally removes the progress message even when an exception was
                // caught.
                Progress.CloseMessage();
            }

            // Errors from every stage, rollback included, are shown together once the progress
            // message has closed.
            if (0 < Errors.Count)
            {
                ShowErrors();
            }

            // The result comes from the collection's flag, not from hasErrors. A failed backup or
            // install therefore reports false only because this call does not set InstallComplete
            // on that path.
            return updates.InstallComplete;
        }
        private void ShowErrors()
        {
            // Builds one message: a heading followed by each recorded error on its own line. For
            // example, "Backup failed" and then "Rollback failed" appear under the heading.
            StringBuilder errors = new StringBuilder();

            errors.Append("Update installation failed" + System.Environment.NewLine + System.Environment.NewLine);

            foreach (string error in Errors)
            {
                errors.Append(error + System.Environment.NewLine);
            }

            MessageBox.Show(errors.ToString(),"Install Error(s)", MessageBoxButtons.OK, MessageBoxIcon.Error);

            errors = null;
        }
        public bool BackupFiles(ref UpdateConfig config, ref UpdateCollection updates)
        {
            if (config.Debug)
                Progress.Message = "Backing up files...";
            Log.LogEvent("Backing up files");
            // Only "delete" and unlisted actions such as "update" move an existing file aside.
            // "add", "run" and "runnocopy" are marked as backed up without touching the disk, so
            // rollback later only clears their flag.
            foreach (UpdateFile file in updates.Values)
            {
                try
                {
                    Log.LogDebug("Backing up file, " + file.ToString());
                    switch (file.Action)
                    {
                        case "add":
                            file.BackedUp = true;
                            break;
                        case "delete":
                            file.BackedUp = BackupFile(ref config, file);
                            break;
                        case "run":
                            file.BackedUp = true;
                            break;
                        case "runnocopy":
                            file.BackedUp = true;
                            break;
                        default:
                            file.BackedUp = BackupFile(ref config, file);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    AddError("Error backing up file " + file.ToString() + System.Environment.NewLine + ex.Message);
                    // The break stops the loop at the failing file, and the files after it are not
                    // visited.
                    break;
                }
            }

            // The loop returns no verdict of its own. The answer is read from the collection after
            // the BackedUp flags have been set.
            return updates.BackupComplete;
        }
        /// <summary>
        /// Moves the current file to a sibling named with the current version; for example,
        /// C:\App\tool.dll at version 2.1 becomes C:\App\tool.dll.2.1. A missing name, a missing
        /// file or Install false all count as success, because there is nothing to keep. Only a
        /// failed move, or an old backup that cannot be deleted, returns false.
        /// </summary>
        private bool BackupFile(ref UpdateConfig config, UpdateFile file)
        {
            bool result = false;
            string fileError = "";

            if (0 < file.FileName.Length)
            {
                string ifFile = Functions.ReplaceFolderWildcards(file.FileName);

                if (File.Exists(ifFile))
                {
                    if (file.Install)
                    {
                        try
                        {
                            string bfFile = ifFile + "." + config.Version;

                            Log.LogEvent("Backing up file " + ifFile + " to " + bfFile);
                            if (config.Debug)
                                Progress.Message = "Backing up file..." + Environment.NewLine + ifFile;

                            // An old backup with the same name is removed first, because File.Move
                            // throws when its target already exists. If that backup cannot be
                            // removed, this backup is abandoned with an error.
                            if (DeleteFile(ref config, bfFile))
                            {
                                // A registered COM file is unregistered while it is still at its
                                // registered path, before it moves. RollBackFile registers it
                                // again after restoring it.
                                if (file.Register)
                                {
                                    RegisterFile(ref config, ifFile, false);
                                }

                                // Attempts 1 to 5 retry at once. From attempt 6 on, Functions.Wait
                                // runs before and after each move. A failure on attempt 100
                                // rethrows into the outer catch, which records the error and
                                // leaves result false.
                                for (int fileAttempt = 1; fileAttempt <= _maxFileAttempts; fileAttempt++)
                                {
                                    try
                                    {
                                        if (5 < fileAttempt)
                                        {
                                            Functions.Wait();
                                        }

                                        Log.LogDebug("Backing up file " + ifFile + " to " + bfFile + " attempt " + fileAttempt.ToString());
                                        if (config.Debug)
                                            Progress.Message = "Backing up file..." + Environment.NewLine + ifFile + Environment.NewLine + "Attempt " + fileAttempt.ToString();
                                        // This is a move, not a copy, so the original path is
                                        // empty afterwards. A later "delete" then finds no file
                                        // and succeeds, and an update writes a fresh file instead
                                        // of overwriting one.
                                        File.Move(ifFile, bfFile);

                                        if (5 < fileAttempt)
                                        {
                                            Functions.Wait();
                                        }
                                        break;
                                    }
                                    catch (Exception ex)
                                    {
                                        // Each failed attempt except the last logs the error and
                                        // keeps its message for the final report, then calls
                                        // Functions.MoveFocus before trying again.
                                        fileError = ex.Message;

                                        Log.LogEvent("Error backing up file: " + ifFile + ", Exception: " + ex.Message);

                                        if (fileAttempt == _maxFileAttempts)
                                        {
                                            throw (ex);
                                        }

                                        if (config.Debug)
                                            Progress.Message = "Backing up file..." + Environment.NewLine + ifFile + Environment.NewLine + "Attempt " + fileAttempt.ToString() + ", Error: " + ex.Message;
                                        Functions.MoveFocus();
                                    }
                                }

                                // Success is judged by whether the backup exists on disk, not by
                                // how the loop ended. fileError carries the last exception message
                                // into the report.
                                if (!(File.Exists(bfFile)))
                                {
                                    AddError("Error backing up file: " + bfFile + (0 < fileError.Length ? ", Error: " + fileError : ""));
                                }
                                else
                                {
                                    result = true;
                                }
                            }
                            else
                            {
                                AddError("Error deleting backing up file: " + bfFile + ", Error: backup already exists that cannot be deleted");
                            }
                        }
                        catch (Exception ex)
                        {
                            AddError("Error backing up file: " + ifFile + Environment.NewLine + ex.Message);
                        }
                    }
                    else
                    {
                        Log.LogEvent("Not installing " + ifFile + ", so no backup required");
                        result = true;
                    }
                }
                else
                {
                    // A file that does not exist yet has nothing to save, so it is logged and
                    // treated as backed up.
                    Log.LogEvent("Error backing up file " + ifFile + ", Error: no existing file found");
                    result = true;
                }
            }
            else
            {
                Log.LogEvent("Backing up file, Error: No file name supplied");
                result = true;
            }

            return result;
        }
        public bool RollBackFiles(ref UpdateConfig config, ref UpdateCollection updates)
        {
            if (config.Debug)
                Progress.Message = "Rolling back files...";
            Log.LogEvent("Rolling back files");
            // Only files still flagged BackedUp are visited. A successful restore clears the flag,
            // so a second call skips files that were already restored.
            foreach (UpdateFile file in updates.Values)
            {
                Log.LogDebug("Rolling back file, " + file.ToString());
                if (file.BackedUp)
                {
                    try
                    {
                        switch (file.Action)
                        {
                            case "add":
                                file.BackedUp = false;
                                break;
                            case "delete":
                                file.BackedUp = !(RollBackFile(ref config, file));
                                break;
                            case "run":
                                file.BackedUp = false;
                                break;
                            case "runnocopy":
                                file.BackedUp = false;
                                break;
                            default:
                                file.BackedUp = !(RollBackFile(ref config, file));
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        AddError("Error rolling back file " + file.ToString() + System.Environment.NewLine + ex.Message);
                        // The first exception ends the rollback, and the files after it keep their
                        // BackedUp flag.
                        break;
                    }
                }
            }

            // As with backup, the verdict is read from the collection once the flags are updated.
            return updates.RollBackComplete;
        }
        /// <summary>
        /// Reverses BackupFile using the same naming rule, so config.Version must still hold the
        /// version used at backup time; InstallUpdate changes it only after a successful install.
        /// When no backup exists, the current file stays in place and the call succeeds.
        /// </summary>
        private bool RollBackFile(ref UpdateConfig config, UpdateFile file)
        {
            bool result = false;
            if (file.FileName != String.Empty)
            {
                string ifFile = Functions.ReplaceFolderWildcards(file.FileName);
                string bfFile = ifFile + "." + config.Version;
                if (File.Exists(bfFile))
                {
                    try
                    {
                        Log.LogEvent("Rolling back file " + bfFile + " to " + ifFile);
                        if (config.Debug)
                            Progress.Message = "Rolling back files..." + Environment.NewLine + bfFile;
                        // Whatever the install wrote is deleted before the move, because File.Move
                        // fails if its target exists.
                        DeleteFile(ref config, ifFile);
                        File.Move(bfFile, ifFile);
                        Functions.Wait();

                        if (file.Register)
                        {
                            RegisterFile(ref config, ifFile, true);
                        }

                        // Success means the backup name no longer exists, because the move
                        // consumed it.
                        result = !File.Exists(bfFile);
                    }
                    catch (Exception ex)
                    {
                        AddError("Error rolling back file : " + ifFile + Environment.NewLine + ex.Message);
                    }
                }
                else
                {
                    Log.LogEvent("Rolling back file " + ifFile + ", nothing to roll back");
                    result = true;
                }
            }
            else
            {
                result = true;
            }

            return result;
        }
        /// <summary>
        /// Works in two passes. The first adds, copies or deletes every file, so that all payload
        /// is in place. The second launches the "run" and "runnocopy" entries, so a launched
        /// program can rely on files listed after it.
        /// </summary>
        public bool InstallFiles(ref UpdateConfig config, ref UpdateCollection updates)
        {
            string sourceFile = "";
            string destinationFile = "";
            string arguments;
            
            if (config.Debug)
                Progress.Message = "Installing files...";

            int numOfFiles = updates.Values.Count;
            int fileCount = 0;
            
            //Run through and copy/delete all files
            foreach (UpdateFile file in updates.Values)
            {
                // Progress shows a position counted from 1; the third of seven entries shows "File
                // 3 of 7".
                fileCount += 1;
                Progress.Message = "Updating software Please Wait..." +
                    Environment.NewLine + "File " + fileCount + " of " + numOfFiles;

                try
                {
                    // The download path and download file name are joined without a separator, so
                    // DownloadPath must end with one unless the file name begins with one.
                    sourceFile = Functions.ReplaceFolderWildcards(config.DownloadPath + file.DownloadFileName);
                    destinationFile = Functions.ReplaceFolderWildcards(file.FileName);

                    switch (file.Action)
                    {
                        case "add":
                            file.Installed = AddFile(ref config, sourceFile, destinationFile, file.Install, file.Register);
                            break;
                        case "delete":
                            file.Installed = DeleteFile(ref config, destinationFile);
                            break;
                        case "run":
                            // "run" copies its file like an update so the second pass can launch
                            // it from the destination. "runnocopy" expects the file to be there
                            // already and only checks that it exists.
                            file.Installed = this.UpdateFile(ref config, sourceFile, destinationFile, file.Install, file.Register);
                            break;
                        case "runnocopy":
                            file.Installed = File.Exists(destinationFile);
                            break;
                        default:
                            file.Installed = this.UpdateFile(ref config, sourceFile, destinationFile, file.Install, file.Register);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // A failure is recorded and the loop moves on, so one bad file does not stop
                    // the others. The recorded error still makes the method return false.
                    AddError("Error installing file " + sourceFile + System.Environment.NewLine + ex.Message);
                }
            }
            
            //Run through and run all files
            foreach (UpdateFile file in updates.Values)
            {
                try
                {
                    switch (file.Action)
                    {
                        case "run":
                        case "runnocopy":
                            //Is dot Net already installed
                            if ((file.DotNetVersion != DotNetFunctions.DotNetVersion.NoDotNet) && DotNetFunctions.IsDotNetInstalled(file.DotNetVersion))
                            {
                                Log.LogEvent(".Net " + DotNetFunctions.GetDotNetDescription(file.DotNetVersion) + " already installed");
                            }
                            else
                            {
                                // An entry whose .NET requirement is not met, or that has none,
                                // runs only if the first pass installed it. The run result
                                // replaces Installed, so a program that fails clears its flag.
                                if (file.Installed)
                                {
                                    //Now run file
                                    sourceFile = Functions.ReplaceFolderWildcards(config.DownloadPath + file.DownloadFileName);
                                    destinationFile = Functions.ReplaceFolderWildcards(file.FileName);
                                    arguments = Functions.ReplaceFolderWildcards(file.Arguments);

                                    // The destination path is launched, not the downloaded source.
                                    // sourceFile is refreshed here only so that an error message
                                    // names this entry.
                                    file.Installed = RunFile(ref config, ref updates, destinationFile, arguments, file.Wait, file.ExitSuccessCodes, file.ExitRestartCodes);
                                }
                            }
                            break;
                    }
                }
                catch (Exception ex)
                {
                    AddError("Error running file " + sourceFile + System.Environment.NewLine + ex.Message);
                }
            }

            // Success is judged by the shared error list, not by the Installed flags. Any error
            // recorded on this instance makes the result false.
            return (0 == Errors.Count);
        }
        /// <summary>
        /// An existing destination is left untouched and counted as installed, so "add" only
        /// supplies files that are missing. That is why BackupFiles has nothing to save for it.
        /// </summary>
        private bool AddFile(ref UpdateConfig config, string sourceFile, string destinationFile, bool install, bool register)
        {
            bool result = false;

            if (File.Exists(destinationFile))
            {
                result = true;
            }
            else
            {
                Log.LogEvent("Adding file " + destinationFile);
                if (config.Debug)
                    Progress.Message = "Adding file(s)..." + Environment.NewLine + destinationFile;

                result = UpdateFile(ref config, sourceFile, destinationFile, install, register);
            }

            return result;
        }
        /// <summary>
        /// Writes one payload file according to the source's extension, compared case-insensitively
        /// through ToLower. A .zip source is decompressed, a .lnk source is read as shortcut
        /// settings and turned into a shortcut, and anything else is copied with overwrite.
        /// </summary>
        private bool UpdateFile(ref UpdateConfig config, string sourceFile, string destinationFile, bool install, bool register)
        {
            bool result = false;
            bool isShortcut = false;

            Log.LogEvent("Updating file: " + sourceFile + " to " + destinationFile
                + ", Install: " + (install ? "True" : "False")
                + ", Register: " + (register ? "True" : "False"));

            // The destination folder must be created or already present. If CreateFolder returns
            // false, nothing is written and the method returns false.
            if (Functions.CreateFolder(destinationFile))
            {
                try
                {
                    if (install)
                    {
                        if (config.Debug)
                            Progress.Message = "Updating file(s)..." + Environment.NewLine + destinationFile;
                        if (sourceFile.ToLower().EndsWith(".zip"))
                        {
                            Log.LogEvent("Unzipping file");
                            UnzipFile(sourceFile, destinationFile);
                        }
                        else if (sourceFile.ToLower().EndsWith(".lnk"))
                        {
                            Log.LogEvent("Creating shortcut");
                            CreateShortcut(ref config, sourceFile, destinationFile);
                            isShortcut = true;
                        }
                        else
                        {
                            Log.LogEvent("Copying file");
                            File.Copy(sourceFile, destinationFile, true);
                        }
                        Functions.Wait();
                    }
                    else
                    {
                        // With Install false the file is not written. Registration and the
                        // existence check still run, so an existing file is registered again and
                        // counts as updated.
                        Log.LogEvent("Not updating file");
                    }

                    if (register)
                    {
                        RegisterFile(ref config, destinationFile, true);
                    }

                    // Only existence is checked, so a destination left from before still counts as
                    // copied.
                    result = FileCopied(sourceFile, destinationFile);
                }
                catch (Exception ex)
                {
                    AddError("Error updating file: " + sourceFile + " to " + destinationFile + ", Exception: " + ex.Message);
                }
            }

            // isShortcut is set only after CreateShortcut returns without throwing, so the desktop
            // refresh follows a shortcut that was actually saved.
            if (isShortcut)
            {
                RefreshDesktop(ref config);
            }

            return result;
        }
        private bool FileCopied(string sourceFile, string destinationFile)
        {
            bool result = false;

            if (File.Exists(destinationFile))
            {
                result = true;
            }

            return result;
        }
        /// <summary>
        /// Returns true when the file is gone afterwards, including when it never existed. It uses
        /// the same retry rule as BackupFile. A failure on the hundredth attempt rethrows into the
        /// outer catch, which records it and returns false.
        /// </summary>
        private bool DeleteFile(ref UpdateConfig config, string fileName)
        {
            bool result = false;
            string fileError = "";
            
            if (File.Exists(fileName))
            {
                try
                {
                    Log.LogEvent("Deleting file " + fileName);
                    if (config.Debug)
                        Progress.Message = "Deleting file..." + Environment.NewLine + fileName;

                    for (int fileAttempt = 1; fileAttempt <= _maxFileAttempts; fileAttempt++)
                    {
                        try
                        {
                            if (5 < fileAttempt)
                            {
                                Functions.Wait();
                            }

                            if (config.Debug)
                                Progress.Message = "Deleting file..." + Environment.NewLine + fileName + Environment.NewLine + "Attempt " + fileAttempt.ToString();
                            File.Delete(fileName);

                            if (5 < fileAttempt)
                            {
                                Functions.Wait();
                            }
                            break;
                        }
                        catch (Exception ex)
                        {
                            fileError = ex.Message;

                            Log.LogError("Error deleting file: " + fileName + ", Exception: " + ex.Message);

                            if (fileAttempt == _maxFileAttempts)
                            {
                                throw (ex);
                            }

                            if (config.Debug)
                                Progress.Message = "Deleting file..." + Environment.NewLine + fileName + Environment.NewLine + "Attempt " + fileAttempt.ToString() + ", Error: " + ex.Message;
                            Functions.MoveFocus();
                        }
                    }

                    // The disk is checked rather than the loop's outcome, and the last exception
                    // message is added to the report when there was one.
                    if (File.Exists(fileName))
                    {
                        AddError("Error deleting file: " + fileName + (0 < fileError.Length ? ", Error: " + fileError : ""));
                    }
                    else
                    {
                        result = true;
                    }
                }
                catch (Exception ex)
                {
                    AddError("Error deleting file: " + fileName + Environment.NewLine + "Exception: " + ex.Message);
                }
            }
            else
            {
                result = true;
            }

            return result;
        }
        /// <summary>
        /// Runs regsvr32 on the file and records an error for any non-zero exit code. When
        /// unregistering, it first finds the path the COM registry holds for a file of the same
        /// name and unregisters that one. The command line is the quoted path, plus /s outside
        /// debug mode and /u when unregistering, e.g. "C:\App\x.dll" /s /u.
        /// </summary>
        private void RegisterFile(ref UpdateConfig config, string fileName, bool register)
        {
            try
            {
                if (File.Exists(fileName))
                {
                    if (!(register))
                    {
                        fileName = GetRegisteredDLLFileName(fileName);
                    }

                    Log.LogEvent((register ? "Registering" : "Unregistering") + " file " + fileName);

                    string parameters = "\"" + fileName + "\"";
                    if (!config.Debug)
                    {
                        parameters += " /s";
                    }
                    if (!register)
                    {
                        parameters += " /u";
                    }

                    int exitCode = Functions.RunApplication(ref config, "regsvr32.exe", parameters
                        , Functions.ElevationType.None
                        , true, 60000, true);

                    if (0 != exitCode)
                    {
                        if (config.Debug)
                            MessageBox.Show("Error " + (register ? "Registering" : "Unregistering") + fileName
                                + System.Environment.NewLine + System.Environment.NewLine + "Exit code: " + exitCode.ToString("0"));

                        AddError("Error " +
                            (register ? "registering" : "unregistering") +
                            ", Exit code: " + exitCode.ToString("0"));
                    }
                    else
                    {
                        Log.LogEvent((register ? "Registered" : "Unregistered") + " file: " + fileName);
                    }

                    Functions.Wait();
                }
                else
                {
                    // A missing file is only logged, and shown in debug mode; it is not recorded
                    // as an error.
                    Log.LogEvent("File not found to " + (register ? "register" : "unregister") + ": " + fileName);
                    if (config.Debug)
                        MessageBox.Show("File not found to " + (register ? "register" : "unregister") + ": " + fileName);
                }
            }
            catch (Exception ex)
            {
                // The error is recorded and then rethrown. Callers such as BackupFile,
                // RollBackFile and UpdateFile catch it in their own handlers and record it a
                // second time.
                AddError("Error " + (register ? "registering" : "unregistering") + " file: " + fileName + ", Exception: " + ex.Message);
                throw (ex);
            }
        }
        /// <summary>
        /// Scans every CLSID entry under HKEY_CLASSES_ROOT for an InProcServer32 default value
        /// whose file name matches case-insensitively and whose path exists, and returns that full
        /// path. If C:\New\x.dll is registered as C:\Old\x.dll, it returns C:\Old\x.dll; with no
        /// match, the input comes back unchanged.
        /// </summary>
        public static string GetRegisteredDLLFileName(string fileName)
        {
            string name = Path.GetFileName(fileName).Trim().ToLower();
            RegistryKey key = Registry.ClassesRoot.OpenSubKey(@"CLSID");
            foreach (string subKey in key.GetSubKeyNames())
            {
                RegistryKey regKey = Registry.ClassesRoot.OpenSubKey(@"CLSID\" + subKey + @"\InProcServer32");
                if (regKey != null)
                {
                    try
                    {
                        // A key without a default value makes ToString throw. The empty catch
                        // skips that entry, and the key is still closed below.
                        string regName = regKey.GetValue(null).ToString();
                        if (Path.GetFileName(regName.Trim()).ToLower() == name && File.Exists(regName))
                        {
                            regKey.Close();
                            key.Close();
                            return regName;
                        }
                    }
                    catch { }

                    regKey.Close();
                }
            }

            key.Close();
            return fileName;
        }
        /// <summary>
        /// Starts the file through the shell. When wait is true, it blocks until the program exits
        /// and classifies the exit code; without waiting, a successful start counts as success.
        /// Restart codes set RequiresRestart on the collection, and any other code must appear in
        /// the success list.
        /// </summary>
        private bool RunFile(ref UpdateConfig config, ref UpdateCollection updates, string fileName, string arguments, bool wait, string exitSuccessCodes, string exitRestartCodes)
        {
            bool result = false;

            try
            {
                Log.LogEvent("Running file " + fileName);
                if (config.Debug)
                    Progress.Message = "Running file(s)..." + Environment.NewLine + fileName;
                Functions.Wait();
                if (File.Exists(fileName))
                {
                    try
                    {
                        Log.LogEvent("Running application: " + fileName);

                        Process process = new Process();
                        try
                        {
                            process.StartInfo.FileName = fileName;
                            process.StartInfo.Arguments = arguments;
                            // Shell execute lets a document or installer package open in its
                            // associated program instead of being started directly as an
                            // executable.
                            process.StartInfo.UseShellExecute = true;

                            process.Start();

                            try
                            {
                                Functions.SetApplicationWindowToFront(process.ProcessName, null);
                            }
                            catch (InvalidOperationException)
                            {
                                // The program has already exited, or the shell opened the file in
                                // a program that was running: there is no window of its own
                            }

                            if (wait)
                            {
                                string exitCode = "";
                                process.WaitForExit();
                                exitCode = process.ExitCode.ToString();
                                Log.LogEvent("Finished application: " + fileName + ", Exit Code: " + exitCode);
                                // The codes are comma lists, e.g. "3010,1641"; a restart code is a
                                // success too, and with no success codes only 0 is
                                if (Array.IndexOf(exitRestartCodes.Replace(" ", "").Split(','), exitCode) >= 0)
                                {
                                    Log.LogEvent("Finished application: " + fileName + ", Restart Required");
                                    updates.RequiresRestart = true;
                                }
                                else if (Array.IndexOf((0 < exitSuccessCodes.Length ? exitSuccessCodes : "0").Replace(" ", "").Split(','), exitCode) < 0)
                                {
                                    // With empty success codes and exit code 1, the list is just
                                    // "0", so the code is not found; the error is recorded and
                                    // false is returned, and the finally block still disposes the
                                    // process. An empty restart list splits into one empty entry,
                                    // which no exit code matches.
                                    AddError("Error running file: " + fileName + ", Exit code: " + exitCode);
                                    return false;
                                }
                            }

                            result = true;
                        }
                        catch (Exception ex)
                        {
                            AddError("Error running file: " + fileName + ", Exception: " + ex.Message);
                            MessageBox.Show("Failed to start " + fileName + Environment.NewLine + Environment.NewLine + "Error: " + ex.Message,
                                "Auto Update", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                        finally
                        {
                            process.Dispose();
                            process = null;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Catches failures from creating the Process itself. It shows a warning
                        // but adds nothing to the error list.
                        MessageBox.Show("Failed RunFile, Exception: " + ex.Message,
                                "Auto Update", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
                else
                {
                    AddError("Error running file: " + fileName + ", Error: File not found");
                }
            }
            catch (Exception ex)
            {
                AddError("Error running file: " + fileName + ", Exception: " + ex.Message);
            }

            return result;
        }
        /// <summary>
        /// Reads the source as a single gzip stream and writes its contents to the destination in 4
        /// KB chunks. The download must therefore be gzip data for one file.
        /// </summary>
        private void UnzipFile(string zipFileName, string fileName)
        {
            try
            {
                // Get the source and destination streams
                using (FileStream inStream = new FileStream(zipFileName, FileMode.Open, FileAccess.Read))
                using (GZipStream gzStream = new GZipStream(inStream, CompressionMode.Decompress))
                using (FileStream outStream = new FileStream(fileName, FileMode.Create, FileAccess.Write))
                {
                    // Uncompress and read data
                    byte[] buffer = new byte[4096];
                    int bytesRead;

                    // Read returns 0 only at the end of the stream. Each pass writes exactly the
                    // bytes read, which can be fewer than the buffer holds.
                    while ((bytesRead = gzStream.Read(buffer, 0, buffer.Length)) != 0)
                    {
                        // Copy to the destination file
                        outStream.Write(buffer, 0, bytesRead);
                    }
                }
            }
            catch (Exception ex)
            {
                // Throw the error to the parent
                throw ex;
            }
        }
        /// <summary>
        /// Reads an INI file whose Shortcut section gives Path, Icon, IconIndex, Args and
        /// Description, then saves a .lnk built from them at destinationFile. Description defaults
        /// to the target's file name and IconIndex to 0. A non-numeric IconIndex makes
        /// Convert.ToInt32 throw to the caller.
        /// </summary>
        public void CreateShortcut(ref UpdateConfig config, string sourceFile, string destinationFile)
        {
            IShellLink link;

            try
            {
                string sFile = Functions.ReadIni(sourceFile, "Shortcut", "Path");
                // Curly braces and parentheses become square brackets. A path written as
                // {appDir}\x.exe or (appDir)\x.exe then gets the same wildcard replacement as
                // [appDir]\x.exe.
                sFile = sFile.Replace("{", "[").Replace("}", "]");
                sFile = sFile.Replace("(", "[").Replace(")", "]");
                string dFile = Functions.ReplaceFolderWildcards(sFile);
                string file = Functions.GetFileFromPath(dFile);
                // The working directory is the shortcut target's own folder.
                string folder = Functions.GetFolder(Functions.GetFolderFromPath(dFile), false);
                string icon = Functions.ReadIni(sourceFile, "Shortcut", "Icon");
                icon = Functions.ReplaceFolderWildcards(icon);
                int iconIndex = Convert.ToInt32(Functions.ReadIni(sourceFile, "Shortcut", "IconIndex", "0"));
                string args = Functions.ReadIni(sourceFile, "Shortcut", "Args");
                args = Functions.ReplaceFolderWildcards(args);

                link = (IShellLink)new ShellLink();
                link.SetDescription(Functions.ReadIni(sourceFile, "Shortcut", "Description", file));
                link.SetPath(dFile);
                link.SetWorkingDirectory(folder);
                if (0 < args.Length)
                {
                    link.SetArguments(args);
                }
                if (0 < icon.Length)
                {
                    link.SetIconLocation(icon, iconIndex);
                }
                // The shortcut's folder is created if it is missing, so that saving the .lnk has a
                // folder to write into.
                string folderName = Functions.GetFolder(Functions.GetFolderFromPath(destinationFile), false);
                if (!(System.IO.Directory.Exists(folderName)))
                {
                    System.IO.Directory.CreateDirectory(folderName);
                }
                IPersistFile pFile = (IPersistFile)link;

                pFile.Save(destinationFile, false);
                pFile = null;

                // Removes any backup left beside the shortcut under the current version suffix.
                // DeleteFile succeeds when there is none.
                DeleteFile(ref config, destinationFile + "." + config.Version);
            }
            catch (Exception ex)
            {
                // Throw the error to the parent
                throw ex;
            }
        }
        /// <summary>
        /// Runs ie4uinit without waiting, with -show on Windows 10 and -ClearIconCache otherwise,
        /// so the shell picks up the new shortcut's icon.
        /// </summary>
        private void RefreshDesktop(ref UpdateConfig config)
        {
            Functions.RunApplication(ref config, "ie4uinit.exe", Functions.IsWindows10() ? "-show" : "-ClearIconCache"
                , Functions.ElevationType.None, false);
        }
        /// <summary>
        /// Replaces the updater executable in the application folder with a copy of the main update
        /// executable. Failures are recorded rather than thrown, and the result is true only when
        /// the copy exists at the destination.
        /// </summary>
        public bool UpdateUpdater(ref UpdateConfig config)
        {
            bool result = false;

            try
            {
                if (config.Debug)
                    MessageBox.Show("Updating Updater");
                Log.LogEvent("Updating updater", true);

                UpdateFile file = new UpdateFile();
                file.Name = @"[appDir]\Auto Update Updater.exe";
                file.Action = "update";
                file.Register = false;
                // The copy happens only when BackupFile reports success and the old file can then
                // be deleted.
                if (BackupFile(ref config, file))
                {
                    string sourceFile = Functions.ReplaceFolderWildcards(@"[appDir]\Auto Update.exe");
                    string destinationFile = Functions.ReplaceFolderWildcards(file.Name);
                    if (DeleteFile(ref config, destinationFile))
                    {
                        result = UpdateFile(ref config, sourceFile, destinationFile, true, false);
                    }
                }

                if (config.Debug)
                    MessageBox.Show("Updated Updater!");
            }
            catch (Exception ex)
            {
                AddError("Error updating updater, Exception: " + ex.Message);
            }

            return result;
        }
    }
}
