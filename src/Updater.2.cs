/*
 * Works out whether a product update is waiting and asks the user whether to download it.
 * UpdatesToDownload either resumes a collection that already holds files, or calls
 * CheckForNewUpdates. CheckForNewUpdates asks the update web service for the latest version,
 * compares it with the installed or ignored version and, when the remote one is newer, passes the
 * returned XML to ReadUpdate to fill the collection with file entries. UpdatingNow then shows a
 * dialog worded by update type and by whether the check was manual, and stores the answer in the
 * configuration. Failures are recorded with AddError, not thrown, and connection-failure dialogs
 * appear only for manual checks or in debug mode.
 */
using System;
using System.Net;
using System.Diagnostics;
using System.Windows.Forms;
using System.Xml;
using System.Threading;


using Microsoft.VisualBasic;
using System.Management;

using System.Drawing;
using BRAROZO.Updates.Client.LicenceWebService;

namespace BRAROZO.Updates.Client
{
	internal class Updater : UpdateBase
	{
        /// <summary>
        /// Clears the inherited error list so each Updater starts clean; CheckForNewUpdates saves
        /// the configuration only while that list is still empty.
        /// </summary>
        public Updater() 
		{
			_errors.Clear();
		}

        public bool UpdatesToDownload(ref UpdateConfig config, ref UpdateCollection updates)
        {
            // An empty collection means nothing is in progress, so the service is queried; a
            // non-empty one is resumed as it stands without contacting the service.
            if (updates.Count == 0)
            {
				Log.LogEvent("No in progress updates found");
				
                // get a list of updates to install
				Log.LogEvent("Checking for new updates");
                this.CheckForNewUpdates(ref config, ref updates);
                Log.LogEvent(updates.Count.ToString("0") + " new updates found to download");
            }
            else
            {
                Log.LogEvent(updates.Count.ToString("0") + " in progress updates found, resuming, version: " + updates.Version.ToString());
            }
			
            // Downloading is needed only when there are files and they are not all fetched yet.
            // For example, a resumed collection of 3 files with DownloadComplete set returns
            // false, and an empty collection after a failed check also returns false.
            return (updates.Count > 0 && !updates.DownloadComplete);
        }

        public bool UpdatingNow(ref UpdateConfig config, ref UpdateCollection updates)
        {
            DialogResult result;
            MessageForm UpdateNowForm;
            string str = null;

            // UpdateType comes from the "updatetype" attribute read in ReadUpdate, which defaults
            // to an empty string, so updates without that attribute get the default wording.
            switch (updates.UpdateType)
            {
                case "1":

                    str = "PAYROLL CRITICAL update version " + updates.Version.ToString() + " is available for " + config.ProductDescription +
                        ". This is a critical update as it will affect payroll calculation, reporting and may affect any information you submit to HMRC." + System.Environment.NewLine +
                        "It is strongly advised that you install this update immediately." + System.Environment.NewLine +
                        "Would you like to download this now?" + System.Environment.NewLine +
                        "(Estimated size " + updates.DownloadSizeInMB.ToString("0.0") + " MB)" + System.Environment.NewLine + System.Environment.NewLine +
                        "If you select 'Yes' you can continue to use " + config.ProductDescription + " while the files are being downloaded." + System.Environment.NewLine +
                        "Once the download is complete your update files can be loaded the next time you run " + config.ProductDescription + ".";

                    UpdateNowForm = new MessageForm(str,
                        "New Version Found", MessageBoxIcon.Question, "Yes", "Ask Me Later", "", updates.LinkDescription, updates.LinkURL);
                    break;

                case "2":

                    str = "LEGISLATION CRITICAL update version " + updates.Version.ToString() + " is now available for " + config.ProductDescription + "." + System.Environment.NewLine +
                        "This update contains crucial legislative changes to allow you to complete this tax year and move into the next. " + System.Environment.NewLine +
                        "This update MUST be installed before performing any year end procedures. " + System.Environment.NewLine +
                        "To view release notes please follow link below. Would you like to download this now?" + System.Environment.NewLine +
                        "(Estimated download size " + updates.DownloadSizeInMB.ToString("0.0") + " MB)" + System.Environment.NewLine + System.Environment.NewLine +
                        "If you select 'Yes' you can continue to use " + config.ProductDescription + " while the files are being downloaded." + System.Environment.NewLine +
                        "Once the download is complete your update files can be loaded the next time you run " + config.ProductDescription + ". To request this update on a CD contact Support.";

                    UpdateNowForm = new MessageForm(str,
                        "New Version Found", MessageBoxIcon.Question, "Yes", "Ask Me Later", "", updates.LinkDescription, updates.LinkURL);
                    break;

                default:

                    // A manual check offers only Yes and No, while an automatic check adds a third
                    // choice that lets this version be skipped for good.
                    if (config.ManualUpdate)
                    {
                        str = "Update version " + updates.Version.ToString() + " is available for " + config.ProductDescription + ". Would you like to download this now?" +
                            System.Environment.NewLine +
                            "(Estimated download size " + updates.DownloadSizeInMB.ToString("0.0") + " MB)" + System.Environment.NewLine + System.Environment.NewLine +
                            "If you select 'Yes' you can continue to use " + config.ProductDescription + " while the files are being downloaded." + System.Environment.NewLine +
                            "Once the download is complete your update files can be loaded the next time you run " + config.ProductDescription + ".";

                        UpdateNowForm = new MessageForm(str,
                            "New Version Found", MessageBoxIcon.Question, "Yes", "No", "", updates.LinkDescription, updates.LinkURL);
                    }
                    else
                    {
                        //prompt user
                        str = "Update version " + updates.Version.ToString() + " is available for " + config.ProductDescription + ". Would you like to download this now?" +
                            System.Environment.NewLine +
                            "(Estimated download size " + updates.DownloadSizeInMB.ToString("0.0") + " MB)" + System.Environment.NewLine + System.Environment.NewLine +
                            "Selecting 'No' means you will not be prompted again to download this version." + System.Environment.NewLine +
                            "If you select 'Yes' you can continue to use " + config.ProductDescription + " while the files are being downloaded." + System.Environment.NewLine +
                            "Once the download is complete your update files can be loaded the next time you run " + config.ProductDescription + ".";

                        UpdateNowForm = new MessageForm(str,
                            "New Version Found", MessageBoxIcon.Question, "Yes", "Ask me later", "No", updates.LinkDescription, updates.LinkURL);
                    }
                    break;
            }

            // Blocks until the user closes the form; the result is read before the form is
            // disposed on the next line.
            result = UpdateNowForm.ShowDialog();
            UpdateNowForm.Dispose();

            // Only update type "0" can be skipped: saving its version as IgnoreVersion makes
            // CheckForNewUpdates compare the remote version with it. With IgnoreVersion "3.2", a
            // remote "3.2" is not offered again, but a remote "3.3" is.
            if (result == DialogResult.Cancel)
            {
                // Cancel = Do not download
                if (updates.UpdateType == "0")
                {
                    // ignore this version, dont download
                    config.IgnoreVersion = updates.Version;
                    config.Save();
                    Log.LogEvent("Version: " + updates.Version + " will be ignored in the future");
                }
            }
            else if (result == DialogResult.No)
            {
                // For type "0" the configuration is saved so the answer carries into the next
                // check; other types are only logged and will be offered again.
                if (updates.UpdateType == "0")
                {
                    // save config, dont ask again when checking for updates next time
                    config.Save();
                }
                Log.LogEvent("Version: " + updates.Version + " will be downloaded later");
            }

            // Any result other than Yes, including closing the form, means no download now.
            return (result == DialogResult.Yes);
        }

		private void CheckForNewUpdates(ref UpdateConfig config, ref UpdateCollection updates)
		{
            try
            {
                // Only when a connection is reported is the web service contacted; otherwise an
                // error is recorded and a dialog is shown only for manual checks or in debug mode.
                if (Internet.Connected())
                {
                    BRAROZO.Updates.Client.UpdateWebService.UpdateService objUpdateService = null;

                    try
                    {
                        // create update web service
                        objUpdateService = new BRAROZO.Updates.Client.UpdateWebService.UpdateService();
                        // The configured URL replaces the default endpoint the generated proxy
                        // class starts with.
                        objUpdateService.Url = config.UpdateUrl;

                        Log.LogEvent("Update url: " + config.UpdateUrl);

                        // check if we are using a custom proxy
                        if (config.ProxyUri != String.Empty)
                        {
                            Log.LogEvent("Using custom proxy: " + config.ProxyUri);

                            // The second argument tells WebProxy to bypass the proxy for local
                            // addresses; the current Windows credentials are sent to it.
                            objUpdateService.Proxy = new WebProxy(new Uri(config.ProxyUri), true);
                            objUpdateService.Proxy.Credentials = CredentialCache.DefaultCredentials;
                        }
                        else
                        {
                            // check if there is a default proxy configured in machine settings
                            IWebProxy DefaultProxy = WebRequest.DefaultWebProxy;
                            // DefaultWebProxy can be null when no system proxy is set, in which
                            // case the request goes out directly.
                            if (DefaultProxy != null)
                            {
                                Log.LogEvent("Default proxy found");
                                objUpdateService.Proxy = DefaultProxy;
                                objUpdateService.Proxy.Credentials = CredentialCache.DefaultCredentials;
                            }
                            else
                            {
                                Log.LogEvent("No Default proxy found");
                            }
                        }

                        // SoapHttpClientProtocol.Timeout is in milliseconds, so config.TimeOut
                        // must be given in that unit.
                        objUpdateService.Timeout = config.TimeOut;


                        if (config.Debug)
                        {
                            Progress.Message = "Connecting to " + objUpdateService.Url;
                        }

                        // An ignored version replaces the installed one only for the local
                        // comparison; the service still receives config.Version in both calls.
                        string currentVersion = config.Version;
                        if (config.IgnoreVersion != String.Empty)
                        {
                            Log.LogEvent("Ignoring version: " + config.IgnoreVersion);
                            currentVersion = config.IgnoreVersion;
                        }

                        // call update web service with details of the product whos
                        // version needs checking against latest available                  
                        Log.LogEvent("Getting latest version");
                        // A failure here, such as an unreachable service, falls to the outer catch
                        // and is reported as a connection failure.
                        string remoteversion = objUpdateService.GetVersionSetInstalled(config.ProductName, config.SerialNo, config.Version);
                        Log.LogEvent("Found latest version: " + remoteversion);

                        // new Version throws on strings such as an empty value or "abc"; that is
                        // caught below and recorded together with the remote version text.
                        try
                        {
                            // has version changed
                            if (new Version(currentVersion) < new Version(remoteversion))
                            {
                                // request updates
                                Log.LogEvent("Sending request to update service, Product: " + config.ProductName + ", Version: " + config.Version);
                                Progress.Message = "Getting updates...";

                                // The arguments here are product, version, serial, which is not
                                // the order used in the version call above.
                                XmlNode updateNode = objUpdateService.GetUpdatesWithSerial(config.ProductName, config.Version, config.SerialNo);
                                objUpdateService.Dispose();

                                if (updateNode != null)
                                {
                                    // we have updates
                                    Log.LogEvent("Update response recieved");
                                    // ReadUpdate compares the node's own version attribute again
                                    // before adding any files, so a response can still yield an
                                    // empty collection.
                                    this.ReadUpdate(ref config, ref updates, updateNode);

                                    // save updates information to local configuration
                                    if (updates.UpdateType == "0" && this._errors.Count == 0)
                                    {
                                        config.Save();
                                    }
                                    updateNode = null;
                                }
                                else
                                {
                                    // A null node is recorded as an error, which leaves the
                                    // collection empty, so UpdatesToDownload returns false.
                                    this.AddError("No valid update response recieved");
                                }
                            }
                            else
                            {
                                objUpdateService.Dispose();
                                // no changes, just save current version
                                config.Save();
                            }
                        }
                        catch (Exception ex)
                        {
                            objUpdateService.Dispose();
                            this.AddError("Error checking newer version: " + remoteversion + ", Error: " + ex.Message);
                        }
                    }
                    catch (Exception ex)
                    {
                        // The full exception text, including its stack trace, goes to the error
                        // list, while the debug dialog below shows only the message.
                        this.AddError("Cannot connect to the BRAROZO web service" + System.Environment.NewLine + System.Environment.NewLine + "error: " + ex);

                        // A manual check shows a support contact dialog; an automatic check stays
                        // silent unless debug is on, and the recorded error is its only trace.
                        if (config.ManualUpdate)
                        {
                            this.ShowConnectionError(config, "BRAROZO Web Service");
                        }
                        else if (config.Debug)
                        {
                            MessageBox.Show("Cannot connect to the BRAROZO Web Service" + System.Environment.NewLine + "error: " + ex.Message,
                                "Connection Failure", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                    finally
                    {
                        // Runs on every path, so the service object is released even when the
                        // version call throws.
                        if (objUpdateService != null)
                        {
                            objUpdateService.Dispose();
                        }
                        objUpdateService = null;
                    }
                }
                else
                {
                    this.AddError("Cannot connect to the internet");

                    if (config.ManualUpdate)
                    {
                        this.ShowConnectionError(config, "internet");
                    }
                    else if (config.Debug)
                    {
                        MessageBox.Show("Cannot connect to the internet", "Connection Failure", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the inner handlers, such as in the connection check
                // itself; only debug mode shows them.
                this.AddError("Could not connect to the Internet" + System.Environment.NewLine + System.Environment.NewLine + "error: " + ex.Message);

                if (config.Debug)
                {
                    MessageBox.Show("Cannot connect to the internet" + System.Environment.NewLine + "error: " + ex.Message,
                        "Connection Failure", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }

            }
		}

		private void ReadUpdate(ref UpdateConfig config, ref UpdateCollection updates, XmlNode updateNode)
		{
			try
			{
                // The same installed-or-ignored rule as in CheckForNewUpdates, repeated so this
                // method can also be used on its own.
                string CurrentVersion = config.Version;
                if (config.IgnoreVersion != String.Empty)
                {
                    CurrentVersion = config.IgnoreVersion;
                }
                // A missing version or url attribute makes Attributes[...] return null, and the
                // resulting exception is caught at the end and recorded with the node's XML.
                updates.Version = updateNode.Attributes["version"].Value.Trim();
				// Files are added only when the node's version is newer. With IgnoreVersion "4.0"
				// and node version "4.0" nothing is read and the collection stays empty.
				if (new Version(CurrentVersion) < new Version(updates.Version))
				{
                    Log.LogEvent("Allowed updates newer than current/ignore version");
					// url for the path that consists the version update
					updates.Url = updateNode.Attributes["url"].Value.Trim();
					// Only the exact lowercase text "true" sets the flag; "True" or "1" read as
					// false.
					updates.IsCritical = Functions.ReadAttribute(updateNode, "critical", "false") == "true";
					updates.UpdateType = Functions.ReadAttribute(updateNode, "updatetype", "");
					updates.LinkURL = Functions.ReadAttribute(updateNode, "linkurl", "");
					updates.LinkDescription = Functions.ReadAttribute(updateNode, "linkdescription", "");

					// get update files
					XmlNodeList fileNodes = updateNode.SelectNodes("file");
					// Each file is parsed on its own, so one bad entry is recorded and skipped
					// while the remaining files are still added.
					foreach (XmlNode fileNode in fileNodes)
					{
                        UpdateFile file = new UpdateFile();
						try
						{
							file.Name = fileNode.Attributes["name"].Value.Trim();
							file.Url = fileNode.Attributes["url"].Value.Trim();
							// A missing size counts as 0; a size that is not a whole number or is
							// larger than Int32 throws, and that file is skipped.
							file.Size = Convert.ToInt32(Functions.ReadAttribute(fileNode, "size", "0"));
							file.Action = Functions.ReadAttribute(fileNode, "action", "upgrade");

							file.Register = Functions.ReadAttribute(fileNode, "register", "false") == "true";
							file.Arguments = Functions.ReadAttribute(fileNode, "arguments", "");
							file.Wait = Functions.ReadAttribute(fileNode, "wait", "false") == "true";
							// isDownloaded and isInstalled read as false on a fresh response, so
							// every file starts out as not downloaded and not installed.
							file.Downloaded = Functions.ReadAttribute(fileNode, "isDownloaded", "false") == "true";
							file.Installed = Functions.ReadAttribute(fileNode, "isInstalled", "false") == "true";
							file.ExitSuccessCodes = Functions.ReadAttribute(fileNode, "exitSuccessCodes", "");
							file.ExitRestartCodes = Functions.ReadAttribute(fileNode, "exitRestartCodes", "");
							// Parsing with the invariant culture means "4.5" always reads as four
							// and a half, even where a comma is the decimal separator.
							file.DotNetInstaller = Convert.ToDecimal(Functions.ReadAttribute(fileNode, "dotNetInstaller", "0.0"), System.Globalization.CultureInfo.InvariantCulture);
							updates.AddFile(file);
						}
						catch (Exception ex)
						{
							this.AddError("Error reading update file: " + ex.Message + ", " + fileNode.OuterXml);
						}
						finally
						{
							file = null;
						}
					}
				}
                else
                {
                    Log.LogEvent("Allowed updates not newer than current/ignore version");
                }
			
			}
			catch (Exception ex)
			{
				this.AddError("Error reading update: " + ex.Message + ", " + updateNode.OuterXml);
			}
		}

		private void ShowConnectionError(UpdateConfig config, string source)
		{
			// The source word fills the first sentence, so "internet" yields "Cannot connect to
			// the internet", followed by a blank line and the advice text.
			string txt = "Cannot connect to the " + source + System.Environment.NewLine + System.Environment.NewLine;
			txt += "Please contact your IT Department to check for any Internet connection problems."
					+ " If your Internet connection is working, please contact BRAROZO Support:";
				
			// The dialog takes the support email and telephone from the configuration; it blocks
			// until closed and is then disposed.
			NotifyForm noteDialog = new NotifyForm("Connection Failure", txt,
				config.SupportEmail, config.SupportTelephone, SystemIcons.Error, config);
			
			noteDialog.ShowDialog();
			noteDialog.Dispose();
			noteDialog = null;
		}
	}
}
