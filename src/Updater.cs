/*
 * Checks a remote update service for a newer product version, asks the user whether to download it
 * and records their choice in the shared UpdateConfig. UpdatesToDownload comes first: it resumes
 * an update collection that already has entries, or else calls CheckForNewUpdates, which queries
 * the service and hands the returned XML to ReadUpdate to fill the collection. UpdatingNow then
 * builds the prompt, either from fixed text chosen by the update type or from server-supplied text
 * with placeholders, and shows it. The user's answer can set config.IgnoreVersion, which later
 * checks compare against in place of the installed version. Errors are gathered through AddError
 * rather than thrown, and connection failures show a dialog only for manual updates or in debug
 * mode.
 */
using System;
using System.Net;
using System.Windows.Forms;
using System.Xml;

namespace BRAROZO.Updates.Client
{
    /// <summary>
    /// Both config and the update collection are passed by ref through every method, so all stages
    /// read and change the same instances the caller holds.
    /// </summary>
    class Updater : UpdateBase
    {
        public Updater()
        {
            // Starts each Updater with an empty error list, so the `_errors.Count == 0` test in
            // CheckForNewUpdates only sees errors raised by this instance.
            this._errors.Clear();
        }

        /// <summary>
        /// Returns true when there are files still to fetch. With a resumed collection whose
        /// DownloadComplete is already set, it returns false even though Count is above zero.
        /// </summary>
        public bool UpdatesToDownload(
            ref UpdateConfig config,
            ref UpdateCollection updates
        )
        {
            // A non-empty collection means an earlier download was started, so the service is not
            // queried again and the saved version is resumed.
            if (updates.Count == 0)
            {
                Log.LogEvent("No in progress updates found, checking for new updates");

                // May leave updates empty if the service is unreachable, reports no newer version,
                // or the reply could not be read. Each of these failures adds an error instead of
                // throwing.
                CheckForNewUpdates(ref config, ref updates);

                Log.LogEvent(updates.Count.ToString("0") + " new updates found to download");
            }
            else
            {
                Log.LogEvent(updates.Count.ToString("0") + " in progress updates found, resuming version: " + updates.Version.ToString());
            }

            // For example, a fresh check that found 3 files gives Count 3 with DownloadComplete
            // false, so this returns true.
            return (updates.Count > 0 && !updates.DownloadComplete);
        }

        /// <summary>
        /// Returns true only for a DialogResult.Yes answer. A No or Cancel answer may also save
        /// config: No always saves, and Cancel saves only for type "0" updates that use the fixed
        /// text.
        /// </summary>
        public bool UpdatingNow(
            ref UpdateConfig config,
            ref UpdateCollection updates
        )
        {
            DialogResult result;
            MessageForm dlg;
            String message;
            bool ignore = false;

            #region Get user response

            // The server's updateText attribute takes priority over the built-in wording.
            // Whitespace-only text counts as absent and falls back to the switch on UpdateType.
            bool use_new_style_message = (updates.UpdateText.Trim().Length > 0);

            if (!use_new_style_message)
            {
                // UpdateType comes from the updatetype attribute. "1", "2" and "3" get their own
                // wording, and any other value, including empty, uses the default branch.
                switch (updates.UpdateType)
                {
                    case "1":

                        // Once the ignore attempts have run out on an automatic check, the second
                        // button becomes "No" in place of "Ask Me Later". A manual check keeps
                        // "Ask Me Later" even when the attempts are spent.
                        if (config.IgnoreAttemptsExpired && !config.ManualUpdate)
                        {
                            message = "PAYROLL CRITICAL update version " + updates.Version.ToString() + " is available for " + config.ProductDescription + ". This is a critical update as it will affect payroll calculation, reporting and may affect any information you submit to HMRC." +
                                      System.Environment.NewLine + "This update MUST be installed before proceeding." +
                                      System.Environment.NewLine + "Would you like to download this now?" +
                                      System.Environment.NewLine + "(Estimated size " + updates.DownloadSizeInMB.ToString("0.0") + " MB)" +
                                      System.Environment.NewLine + System.Environment.NewLine +
                                      "If you select 'Yes' you can continue to use " + config.ProductDescription + " while the files are being downloaded." +
                                      System.Environment.NewLine + "Once the download is complete your update files can be loaded the next time you run " + config.ProductDescription + ".";

                            dlg = new MessageForm(
                                            message,
                                            "New Version Found",
                                            MessageBoxIcon.Question,
                                            "Yes",
                                            "No",
                                            "",
                                            updates.LinkDescription,
                                            updates.LinkURL
                                            );  
                        
                        }
                        else
                        {
                            // When IgnoreAttemptsSet is true, the remaining count is spelled out
                            // with the right plural. For example, 1 gives "1 more time" and 3
                            // gives "3 more times". Otherwise a general advisory sentence is used.
                            message = "PAYROLL CRITICAL update version " + updates.Version.ToString() + " is available for " + config.ProductDescription + ". This is a critical update as it will affect payroll calculation, reporting and may affect any information you submit to HMRC." +
                                      System.Environment.NewLine +
                                      ((config.IgnoreAttemptsSet) ? "You can run " + config.ProductDescription + " " + config.IgnoreAttemptsRemaining.ToString("0") + " more " + ((config.IgnoreAttemptsRemaining == 1) ? "time" : "times") + " before this update MUST be installed." : "It is strongly advised that you install this update immediately.") +
                                      System.Environment.NewLine + "Would you like to download this now?" +
                                      System.Environment.NewLine + "(Estimated size " + updates.DownloadSizeInMB.ToString("0.0") + " MB)" +
                                      System.Environment.NewLine + System.Environment.NewLine +
                                      "If you select 'Yes' you can continue to use " + config.ProductDescription + " while the files are being downloaded." +
                                      System.Environment.NewLine + "Once the download is complete your update files can be loaded the next time you run " + config.ProductDescription + ".";

                            dlg = new MessageForm(
                                            message,
                                            "New Version Found",
                                            MessageBoxIcon.Question,
                                            "Yes",
                                            "Ask Me Later",
                                            "",
                                            updates.LinkDescription,
                                            updates.LinkURL
                                            );  
                        
                        }

                        break;

                    // Uses the same button rules as type "1", but with different wording about
                    // year-end procedures.
                    case "2":

                        if (config.IgnoreAttemptsExpired && !config.ManualUpdate)
                        { 
                            message = "LEGISLATION CRITICAL update version " + updates.Version.ToString() + " is now available for " + config.ProductDescription + "." +
                                        System.Environment.NewLine + "This update contains crucial legislative changes to allow you to complete this tax year and move into the next. " +
                                        System.Environment.NewLine + "This update MUST be installed before performing any year end procedures. " +
                                        System.Environment.NewLine + "To view release notes please follow link below. Would you like to download this now?" +
                                        System.Environment.NewLine + "(Estimated download size " + updates.DownloadSizeInMB.ToString("0.0") + " MB)" +
                                        System.Environment.NewLine + System.Environment.NewLine +
                                        "If you select 'Yes' you can continue to use " + config.ProductDescription + " while the files are being downloaded." +
                                        System.Environment.NewLine + "Once the download is complete your update files can be loaded the next time you run " + config.ProductDescription + ".";

                            dlg = new MessageForm(
                                            message,
                                            "New Version Found",
                                            MessageBoxIcon.Question,
                                            "Yes",
                                            "No",
                                            "",
                                            updates.LinkDescription,
                                            updates.LinkURL
                                            );  
                        
                        }
                        else
                        {
                            // The ignore-attempts sentence carries its own leading and trailing
                            // line breaks, so leaving it out (empty string) does not leave a blank
                            // line behind.
                            message = "LEGISLATION CRITICAL update version " + updates.Version.ToString() + " is now available for " + config.ProductDescription + "." +
                                        System.Environment.NewLine + "This update contains crucial legislative changes to allow you to complete this tax year and move into the next. " +
                                        ((config.IgnoreAttemptsSet) ? System.Environment.NewLine + "You can run " + config.ProductDescription + " " + config.IgnoreAttemptsRemaining.ToString("0") + " more " + ((config.IgnoreAttemptsRemaining == 1) ? "time" : "times") + " before this update MUST be installed." + System.Environment.NewLine : "") +
                                        System.Environment.NewLine + "This update MUST be installed before performing any year end procedures. " +
                                        System.Environment.NewLine + "To view release notes please follow link below. Would you like to download this now?" +
                                        System.Environment.NewLine + "(Estimated download size " + updates.DownloadSizeInMB.ToString("0.0") + " MB)" +
                                        System.Environment.NewLine + System.Environment.NewLine +
                                        "If you select 'Yes' you can continue to use " + config.ProductDescription + " while the files are being downloaded." +
                                        System.Environment.NewLine + "Once the download is complete your update files can be loaded the next time you run " + config.ProductDescription + ".";

                            dlg = new MessageForm(
                                            message,
                                            "New Version Found",
                                            MessageBoxIcon.Question,
                                            "Yes",
                                            "Ask Me Later",
                                            "",
                                            updates.LinkDescription,
                                            updates.LinkURL
                                            );      
                        }
                        break;

                    // Always offers only Yes and No, whatever the manual or ignore-attempt state.
                    case "3":

                        message = "MANDATORY update version " + updates.Version.ToString() + " is now available for " + config.ProductDescription + "." +
                                    System.Environment.NewLine + "This update MUST be installed before proceeding." +
                                    System.Environment.NewLine + "(Estimated download size " + updates.DownloadSizeInMB.ToString("0.0") + " MB)" +
                                    System.Environment.NewLine + "Would you like to download and install this now?";
                        
                        dlg = new MessageForm(
                                        message,
                                        "New Version Found",
                                        MessageBoxIcon.Question,
                                        "Yes",
                                        "No",
                                        "",
                                        updates.LinkDescription,
                                        updates.LinkURL
                                        );
                        break;

                    // Only an automatic check offers a third button, whose text is "No" and whose
                    // note warns that this version will not be offered again. A manual check shows
                    // a plain Yes/No prompt.
                    default:

                        if (config.ManualUpdate)
                        {
                            message = "Update version " + updates.Version.ToString() + " is available for " + config.ProductDescription + ". Would you like to download this now?" +
                                        System.Environment.NewLine + "(Estimated download size " + updates.DownloadSizeInMB.ToString("0.0") + " MB)" +
                                        System.Environment.NewLine + System.Environment.NewLine +
                                        "If you select 'Yes' you can continue to use " + config.ProductDescription + " while the files are being downloaded." +
                                        System.Environment.NewLine + "Once the download is complete your update files can be loaded the next time you run " + config.ProductDescription + ".";

                            dlg = new MessageForm(
                                            message,
                                            "New Version Found",
                                            MessageBoxIcon.Question,
                                            "Yes",
                                            "No",
                                            "",
                                            updates.LinkDescription,
                                            updates.LinkURL
                                            );  
                        }
                        else
                        {
                            message = "Update version " + updates.Version.ToString() + " is available for " + config.ProductDescription + ". Would you like to download this now?" +
                                        System.Environment.NewLine + "(Estimated download size " + updates.DownloadSizeInMB.ToString("0.0") + " MB)" +
                                        System.Environment.NewLine + System.Environment.NewLine +
                                        "Selecting 'No' means you will not be prompted again to download this version." +
                                        System.Environment.NewLine + "If you select 'Yes' you can continue to use " + config.ProductDescription + " while the files are being downloaded." +
                                        System.Environment.NewLine + "Once the download is complete your update files can be loaded the next time you run " + config.ProductDescription + ".";

                            dlg = new MessageForm(
                                            message,
                                            "New Version Found",
                                            MessageBoxIcon.Question,
                                            "Yes",
                                            "Ask me later",
                                            "No",
                                            updates.LinkDescription,
                                            updates.LinkURL
                                            );  
                        }
                        break;

                }

                // The dialog is modal, so the method blocks here until the user answers.
                result = dlg.ShowDialog();

                // Release resources
                dlg.Dispose();
            }
            else
            {
                Message updateDialogMsg;
                MessageFormRichText richDlg;

                // This Message is built only to drive the rich-text dialog. Its Hidden flag is the
                // one value read back after the dialog closes.
                updateDialogMsg = new Message();
                updateDialogMsg.Icon = "question";
                updateDialogMsg.Title = updates.UpdateTitle;
                string text = updates.UpdateText;
                // Bind our product specific text into the message text
                text = text.Replace("[ProductName]", config.ProductDescription);
                text = text.Replace("[Version]", updates.Version);
                text = text.Replace("[DownloadSize]", updates.DownloadSizeInMB.ToString("0.0"));
                updateDialogMsg.Text = text;
                updateDialogMsg.YesButtonText = updates.YesButton;
                updateDialogMsg.NoButtonText = updates.NoButton;
                updateDialogMsg.AskMeLaterButtonText = updates.AskMeLaterButton;
                // Only an exact upper-case "Y" lets the dialog offer hiding. "y", "yes" or an
                // empty attribute all give false.
                updateDialogMsg.AllowHide = ( "Y" == updates.AllowDontShowAgain );
                updateDialogMsg.Url = updates.LinkURL;
                updateDialogMsg.UrlText = updates.LinkDescription;
                // Reset before the dialog opens, so any true value read afterwards was set while
                // the dialog was showing.
                updateDialogMsg.Hidden = false;
                
                richDlg = new MessageFormRichText ( updateDialogMsg );

                result = richDlg.ShowDialog();

                // Release resources
                richDlg.Dispose();
                richDlg = null;

                // Hidden is read only on a No answer. A Yes or Cancel answer never marks the
                // version as ignored through this path.
                if ( result == DialogResult.No )
                {
                    ignore = updateDialogMsg.Hidden;
                }
            }

            #endregion

            #region Process users response

            // Cancel leads to ignoring the version only for fixed-text prompts of type "0". For
            // other types a Cancel result changes nothing and config is not saved.
            if (result == DialogResult.Cancel)
            {
                if (!use_new_style_message && (updates.UpdateType == "0"))
                {
                    config.IgnoreVersion = updates.Version;
                    config.Save();

                    Log.LogEvent("Version: " + updates.Version + " will be ignored in the future");
                }   
            }
            else if (result == DialogResult.No)
            {
                // Only the rich-text path can set ignore to true. Here the version is skipped in
                // future checks rather than offered again later.
                if (ignore && (use_new_style_message!= false) )
                {
                    config.IgnoreVersion = updates.Version;

                    Log.LogEvent("Version: " + updates.Version + " will be ignored in the future");
                }
                else
                {
                    Log.LogEvent("Version: " + updates.Version + " will be downloaded later");
                }

                // Saved on every No answer, so any IgnoreVersion set just above, or an
                // IgnoreAttemptsRemaining value read by ReadUpdate, is kept.
                config.Save();
            }

            #endregion

            // Cancel and No both return false. The caller cannot tell from this value whether the
            // version was ignored.
            return (result == DialogResult.Yes);
        }

        /// <summary>
        /// Fills updates through ReadUpdate when the service reports a version newer than the
        /// installed one, or newer than the ignored one if IgnoreVersion is set. All failures end
        /// up as AddError entries, plus an optional dialog.
        /// </summary>
        private void CheckForNewUpdates(
            ref UpdateConfig config,
            ref UpdateCollection updates
        )
        {
            // The outer catch handles failures from the connectivity check itself, outside the
            // web-service block.
            try 
            {
                // If we are connected to the internet
                if (Internet.Connected())
                {
                    // Declared outside the inner try so the finally block can dispose it whatever
                    // path the inner block takes.
                    UpdateWebService.UpdateService ws = null;

                    try
                    {
                        #region Check for updates

                        // Every setting below must be applied before the first service call,
                        // because the calls use the Url, Proxy and Timeout in force at that
                        // moment.
                        ws = new UpdateWebService.UpdateService();

                        // Set the url of update service
                        ws.Url = config.UpdateUrl;

                        Log.LogEvent("Update url: " + config.UpdateUrl);

                        // Check if proxy is set in config, if so then use it
                        if (config.ProxyUri != String.Empty)
                        {
                            Log.LogEvent("Using custom proxy: " + config.ProxyUri);

                            // The second WebProxy argument makes local addresses bypass the custom
                            // proxy. The Windows logon credentials are sent to the proxy.
                            ws.Proxy = new WebProxy(new Uri(config.ProxyUri), true);
                            ws.Proxy.Credentials = CredentialCache.DefaultCredentials;
                        }
                        else
                        {
                            // Check for a default proxy
                            System.Net.IWebProxy proxy = WebRequest.DefaultWebProxy;

                            // The system-wide default proxy is used only when no custom proxy URI
                            // is configured. When neither exists, the client is left without a
                            // proxy.
                            if (proxy != null)
                            {
                                Log.LogEvent("Default proxy found");

                                ws.Proxy = proxy;
                                ws.Proxy.Credentials = CredentialCache.DefaultCredentials;
                            }
                            else
                            {
                                Log.LogEvent("No default proxy found");
                            }
                        }

                        // Set web service timeout
                        ws.Timeout = config.TimeOut;

                        // Display connection message
                        if (config.Debug) Progress.Message = "Connecting to " + ws.Url;

                        // An ignored version replaces the installed version as the baseline. For
                        // example, installed 1.0 with ignored 1.5 means 1.5 is skipped, but a
                        // later 1.6 is still offered.
                        string ignorever = config.Version;
                        if (config.IgnoreVersion != String.Empty)
                        {
                            Log.LogEvent("Ignoring version: " + config.IgnoreVersion);

                            ignorever = config.IgnoreVersion;
                        }

                        Log.LogEvent("Getting latest version");
                        
                        // Argument order here is product, serial, version. GetUpdatesWithSerial
                        // below takes product, version, serial, so keep each call's order when
                        // editing.
                        string newest_version = ws.GetVersionSetInstalled(config.ProductName, config.SerialNo, config.Version);

                        Log.LogEvent("Found latest version: " + newest_version);
                        
                        // new Version throws on an empty or badly formed string, and that lands in
                        // the catch below rather than the connection-error handler.
                        try
                        {
                            // Compare the version with the latest version
                            if (new Version(ignorever) < new Version(newest_version))
                            {
                                // Get updates
                                Log.LogEvent("Sending request to update service, Product: " + config.ProductName + ", Version: " + config.Version);

                                Progress.Message = "Getting updates...";

                                // The reply is a single XML element whose attributes and file
                                // children ReadUpdate parses.
                                XmlNode updateNode = ws.GetUpdatesWithSerial(config.ProductName, config.Version, config.SerialNo);
                                // The client is released as soon as the updates are fetched,
                                // before the slower XML parsing. The finally block below disposes
                                // it again.
                                ws.Dispose();

                                if (updateNode != null)
                                {
                                    Log.LogEvent("Update response recieved");

                                    ReadUpdate(ref config, ref updates, updateNode);

                                    // Persists config, which ReadUpdate may have changed through
                                    // IgnoreAttemptsRemaining, but only for type "0" updates and
                                    // only if no error has been recorded.
                                    if (updates.UpdateType == "0" && _errors.Count == 0)
                                    {
                                        config.Save();
                                    }

                                    updateNode = null;
                                }
                                else
                                {
                                    AddError("No valid update response recieved");
                                }

                            }
                            else
                            {
                                // When no newer version exists, config is still saved after the
                                // version check.
                                ws.Dispose();

                                config.Save();
                            }

                        }
                        catch (Exception ex)
                        {
                            // Reached by a bad version string, a failed GetUpdatesWithSerial call,
                            // or a ReadUpdate or Save failure that escaped. The newest version is
                            // logged with the error.
                            ws.Dispose();

                            AddError("Error checking newer version: " + newest_version + ", Error: " + ex.Message);
                        }
                        #endregion
                    }
                    catch (Exception ex)
                    {
                        // Covers failures from client setup, the proxy URI, and
                        // GetVersionSetInstalled. It appends the whole exception, including the
                        // stack trace, not just its message.
                        AddError("Cannot connect to the BRAROZO web service" +
                                 System.Environment.NewLine +
                                 System.Environment.NewLine +
                                 "error: " + ex);

                        #region Connection error

                        // A dialog is shown only when the user started the check, or as a plain
                        // message box in debug mode, so automatic checks fail silently apart from
                        // the recorded error.
                        if (config.ManualUpdate)
                        {
                            ShowConnectionError(config, "BRAROZO Web Service");
                        }
                        else
                        {
                            if (config.Debug) MessageBox.Show("Cannot connect to the BRAROZO Web Service" +
                                                              System.Environment.NewLine +
                                                              "error: " + ex.Message, "Connection Failure", 
                                                              MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }

                        #endregion
                    }
                    finally
                    {
                        // Runs on every path, including after the earlier Dispose calls in the
                        // success and error branches.
                        if (ws != null) ws.Dispose();
                        ws = null;
                    }
                }
                else
                {
                    // No service call is made without connectivity, and updates is left unchanged.
                    AddError("Cannot connect to the internet");

                    #region Connection error

                    // Follows the same rule as the service-failure branch: a dialog for manual
                    // checks, a message box only in debug mode.
                    if (config.ManualUpdate)
                    {
                        ShowConnectionError(config, "internet");
                    }
                    else
                    {
                        if (config.Debug) MessageBox.Show("Cannot connect to the internet", "Connection Failure",
                                                          MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }

                    #endregion
                }

            }
            catch (Exception ex)
            {
                // This error text differs from the one in the "not connected" branch, so the log
                // shows which of the two failures happened.
                AddError("Could not connect to the Internet" +
                         System.Environment.NewLine +
                         System.Environment.NewLine +
                         "Exception: " + ex.Message);

                if (config.Debug) MessageBox.Show("Cannot connect to the internet" +
                                                  System.Environment.NewLine +
                                                  "error: " + ex.Message, "Connection Failure",
                                                  MessageBoxButtons.OK, MessageBoxIcon.Error);

            }
        }

        /// <summary>
        /// Copies the attributes of the reply element into updates, and its file children into
        /// UpdateFile entries. Files are added only when the reply's version is newer than the
        /// baseline, after a check that repeats CheckForNewUpdates.
        /// </summary>
        private void ReadUpdate(
            ref UpdateConfig config,
            ref UpdateCollection updates,
            XmlNode updateNode
        )
        {
            // Read update
            try
            {
                // Uses the same baseline rule as CheckForNewUpdates: IgnoreVersion if set,
                // otherwise the installed version.
                String ignorever = config.Version;

                if (config.IgnoreVersion != String.Empty)
                {
                    ignorever = config.IgnoreVersion;
                }

                // A missing version attribute throws here, and the outer catch records the
                // element's XML. Note that updates.Version is assigned even when the version check
                // below rejects it.
                updates.Version = updateNode.Attributes["version"].Value.Trim();

                // A reply whose version equals or is older than the baseline adds no files, and
                // only a log entry records why.
                if (new Version(ignorever) < new Version(updates.Version))
                {
                    Log.LogEvent("Allowed update found, UpdateVersion: " + updates.Version);

                    updates.Url = updateNode.Attributes["url"].Value.Trim();
                    // Optional attributes go through ReadAttribute with a default, so a missing
                    // one gives an empty string. Only version, url, and a file's name and url are
                    // required.
                    updates.UpdateType = Functions.ReadAttribute(updateNode, "updatetype", "");

                    // Try to read ignore attempts settings if it hasn't been set manually
                    if (!config.IgnoreAttemptsSet)
                    {
                        // A value set in config is never overwritten by the server. A non-numeric
                        // ignoreattempts throws here and stops the rest of the reading, so no
                        // files are added.
                        config.IgnoreAttemptsRemaining =
                            System.Convert.ToInt32(Functions.ReadAttribute(updateNode, "ignoreattempts",
                                                                           config.IgnoreAttemptsRemaining.ToString("0")));
                    }

                    updates.LinkURL = Functions.ReadAttribute(updateNode, "linkurl", "");
                    updates.LinkDescription = Functions.ReadAttribute(updateNode, "linkdescription", "");

                    updates.UpdateClassification = Functions.ReadAttribute(updateNode, "updateClassification", "");
                    updates.UpdateTitle = Functions.ReadAttribute(updateNode, "updateTitle", "");
                    updates.UpdateText = Functions.ReadAttribute(updateNode, "updateText", "");
                    updates.AllowDontShowAgain = Functions.ReadAttribute(updateNode, "allowDontShowAgain", "");
                    updates.YesButton = Functions.ReadAttribute(updateNode, "yesButton", "");
                    updates.AskMeLaterButton = Functions.ReadAttribute(updateNode, "askMeLaterButton", "");
                    updates.NoButton = Functions.ReadAttribute(updateNode, "noButton", "");

                    // SelectNodes("file") matches only direct children named "file". Each one is
                    // parsed on its own, so one bad entry does not stop the others.
                    foreach (XmlNode updateFileNode in updateNode.SelectNodes("file"))
                    {
                        UpdateFile updatefile = new UpdateFile();

                        try
                        {
                            // A file without a name or url throws here, and that single file is
                            // skipped with an error showing its XML.
                            updatefile.Name = updateFileNode.Attributes["name"].Value.Trim();
                            updatefile.Url = updateFileNode.Attributes["url"].Value.Trim();
                            // A missing size counts as 0 bytes, and a non-integer size skips the
                            // file.
                            updatefile.Size = System.Convert.ToInt32(Functions.ReadAttribute(updateFileNode, "size", "0"));
                            updatefile.Action = Functions.ReadAttribute(updateFileNode, "action", "upgrade");
                            // Flags are true only for the exact lower-case string "true". "True"
                            // or "1" reads as false.
                            updatefile.Register = (Functions.ReadAttribute(updateFileNode, "register", "false") == "true");
                            updatefile.Arguments = Functions.ReadAttribute(updateFileNode, "arguments", "");
                            updatefile.Wait = (Functions.ReadAttribute(updateFileNode, "wait", "false") == "true");
                            updatefile.Downloaded = (Functions.ReadAttribute(updateFileNode, "isDownloaded", "false") == "true");
                            updatefile.Installed = (Functions.ReadAttribute(updateFileNode, "isInstalled", "false") == "true");
                            updatefile.ExitSuccessCodes = Functions.ReadAttribute(updateFileNode, "exitSuccessCodes", "");
                            updatefile.ExitRestartCodes = Functions.ReadAttribute(updateFileNode, "exitRestartCodes", "");
                            // Parsed with the invariant culture, so "4.5" reads as 4.5 even when
                            // the system uses a comma as the decimal separator.
                            updatefile.DotNetInstaller = System.Convert.ToDecimal(Functions.ReadAttribute(updateFileNode, "dotNetInstaller", "0.0"), System.Globalization.CultureInfo.InvariantCulture);

                            updates.AddFile(updatefile);
                        }
                        catch (Exception ex)
                        {
                            // The file's XML is included in the error so the bad entry can be
                            // found in the service reply.
                            AddError("Error reading update file, Exception: " + ex.Message + ", XML: " + updateFileNode.OuterXml);
                        }
                        finally
                        {

                            updatefile = null;
                        }
                    }
                }
                else
                {
                    // Logs the baseline version rather than always the installed one, so with
                    // IgnoreVersion set the logged CurrentVersion is the ignored version.
                    Log.LogEvent("Updates not allowed, UpdateVersion: " + updates.Version + ", CurrentVersion: " + ignorever);
                }
            }
            catch (Exception ex)
            {
                // Catches failures in the reply-level attributes. Files already added before the
                // failure stay in updates.
                AddError("Error reading update, Exception: " + ex.Message + ", " + updateNode.OuterXml);
            }
        }

        /// <summary>
        /// Shows a modal notice naming which connection failed, such as "internet", and asks the
        /// user to check with their IT department or support.
        /// </summary>
        private void ShowConnectionError(UpdateConfig config, String source)
        {
            NotifyForm dlg = null;

            try
            {
                // Show error message
                dlg = new NotifyForm(config,
                                     "Connection Failure", "Cannot connect to the " + source + System.Environment.NewLine +
                                                            System.Environment.NewLine +
                                                            "Please contact your IT Department to check for any Internet connection problems. If your Internet connection is working, please contact BRAROZO Support:",
                                     System.Drawing.SystemIcons.Error);
                // The empty catch below means a failure to show this notice never reaches
                // CheckForNewUpdates or its own error handling.
                dlg.ShowDialog();
                dlg.Dispose();
            }
            catch
            {
                
            }
            finally
            {
                // Clears the local on every path. Dispose is called only after ShowDialog returns.
                dlg = null;
            }
        }
    }
}
