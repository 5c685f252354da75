using System;
using System.Xml;
using System.Collections;
using System.IO;
using System.Management;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace BRAROZO.Updates.Client {
    /// <summary>
    /// Hashtable keyed by UpdateFile.FileName with UpdateFile values, plus the update-level
    /// attributes read from the XML. Load must run, directly or through the config constructor,
    /// before Save(ref config) or Delete(), because both reuse the path Load stored.
    /// </summary>
    public class UpdateCollection : Hashtable {
        private bool _isExpired;
        private bool _isDownloaded;
        private bool _isInstalled;
        /// <summary>
        /// Set by Load when another PC is master and has not yet marked the update installed. In
        /// that case no files are loaded.
        /// </summary>
        private bool _isInstallingOnMasterPC;
        /// <summary>
        /// Load reassigns this for each file processed: true on the client path, false on the
        /// master path. It reflects the last branch taken.
        /// </summary>
        private bool _isInstalledOnMasterPC;
        /// <summary>
        /// Set by Load when this PC is master and not itself self-updating, and a core file that is
        /// not yet installed gets added.
        /// </summary>
        private bool _requiresSelfUpdate;
        private bool _requiresRestart;

        /// <summary>
        /// Name of the PC that owns the update entry, taken from the pcName attribute. Load
        /// compares it with config.PCName to choose master or client handling.
        /// </summary>
        private string _masterPCName = "";
        private string _url = "";
        private string _version = "";
        /// <summary>
        /// Expanded path of the update XML, kept so Save(ref config) and Delete() target the same
        /// file Load read.
        /// </summary>
        private string _updateFile = "";
        private string _linkDesc = "";
        private string _linkURL = "";
        /// <summary>
        /// Update type code held as text. "0" is the only value that is not critical, and "3" is
        /// the only value that is mandatory.
        /// </summary>
        private string _updateType = "0";
        private string _updateClassification = "";
        private string _updateTitle = "";
        private string _updateText = "";
        private string _allowDontShowAgain = "";
        private string _yesButton = "";
        private string _askMeLaterButton = "";
        private string _noButton = "";

        public UpdateCollection() {
        }

        /// <summary>
        /// Resolves the update file path from the configuration and loads it straight away, so a
        /// collection built this way is ready to query.
        /// </summary>
        public UpdateCollection(ref UpdateConfig config) {
            string updateFile = Functions.GetUpdateFile(ref config);
            Load(ref config, updateFile);
        }

        /// <summary>
        /// Each &lt;update&gt; whose version is newer than config.Version contributes its
        /// attributes and files; older or equal versions are only logged. All exceptions are caught
        /// and logged, so a missing or malformed file leaves the collection partly filled instead
        /// of throwing. Entries already in the hashtable are not cleared here; AddFile replaces any
        /// entry with the same file name.
        /// </summary>
        public void Load(ref UpdateConfig config, string updateFile) {
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            try {
                // Reset the status flags so a repeated Load does not carry over results from an
                // earlier file.
                this._requiresSelfUpdate = false;
                this.IsDownloaded = false;
                this.IsInstalled = false;
                this.IsInstalledOnMasterPC = false;

                // Wildcards are expanded before logging and loading, so the log shows the real
                // path.
                this._updateFile = Functions.ReplaceFolderWildcards(updateFile);

                Log.LogEvent("Loading update file " + this._updateFile
                            + ", PC Name: " + config.PCName, true);
                doc.Load(this._updateFile);
                Log.LogDebug("Loaded update file");
                // Scalar fields such as Version and Url are overwritten by each <update> element
                // processed. With several newer updates, the last one's values win while files
                // from all of them accumulate.
                foreach (XmlNode updateNode in doc.DocumentElement.SelectNodes("update")) {
                    this.Version = Functions.ReadAttribute(updateNode, "version");
                    // A missing pcName attribute falls back to this PC's name, which makes this PC
                    // the master for that entry.
                    this._masterPCName = Functions.ReadAttribute(updateNode, "pcName", config.PCName);
                    this.IsDownloaded = Functions.ReadAttributeBool(updateNode, "isDownloaded");
                    this.IsInstalled = Functions.ReadAttributeBool(updateNode, "isInstalled");
                    Log.LogEvent("Update version:" + this._updateFile
                                + " found, Installed: " + (this.IsInstalled ? "true" : "false") 
                                + ", Master PC: " + this._masterPCName);
                    // System.Version compares component by component. For example, "2.1" is newer
                    // than "2.0.5" because minor 1 beats minor 0. A string System.Version cannot
                    // parse throws into the outer catch, which ends processing of the remaining
                    // updates.
                    if(new Version(this.Version) <= new Version(config.Version)) {
                        Log.LogEvent("Update version: " + this.Version + ", Current Version: " + config.Version + ", already installed");
                    } else {
                        bool bAddFiles = false;
                        this.IsInstallingOnMasterPC = false;
                        this.IsInstalledOnMasterPC = false;
                        // Three cases. Another PC is master and has not finished, so this PC waits
                        // and takes no files. Another PC is master and has finished, so this PC
                        // follows as a client. Otherwise pcName equals this PC, and it adds server
                        // files itself.
                        if (!this.IsInstalled && this._masterPCName != config.PCName) {
                            this.IsInstallingOnMasterPC = true;
                            Log.LogEvent("Update still " + (this.IsDownloaded ? "installing" : "downloading") + " on master PC: " + this._masterPCName);
                        } else {
                            if (this.IsInstalled && this._masterPCName != config.PCName) {
                                this.IsInstalledOnMasterPC = true;
                                Log.LogEvent("Update installed on master PC: " + this._masterPCName + ", now installing on this PC: " + config.PCName);
                            } else {
                                bAddFiles = true;
                                Log.LogEvent("Update not installed, installing on master PC: " + config.PCName);
                            }
                            // Optional attributes default to the field's current value, so a later
                            // <update> missing an attribute keeps the value an earlier one set.
                            this.Url = Functions.ReadAttribute(updateNode, "url");
                            this._linkDesc = Functions.ReadAttribute(updateNode, "linkdescription", this._linkDesc);
                            this._linkURL = Functions.ReadAttribute(updateNode, "linkurl", this._linkURL);
                            this._updateType = Functions.ReadAttribute(updateNode, "updatetype", this._updateType);
                            this._updateClassification = Functions.ReadAttribute(updateNode, "updateClassification", this._updateClassification);
                            this._updateTitle = Functions.ReadAttribute(updateNode, "updateTitle", this._updateTitle);
                            this._updateText = Functions.ReadAttribute(updateNode, "updateText", this._updateText);
                            this._allowDontShowAgain = Functions.ReadAttribute(updateNode, "allowDontShowAgain", this._allowDontShowAgain);
                            this._yesButton = Functions.ReadAttribute(updateNode, "yesButton", this._yesButton);
                            this._askMeLaterButton = Functions.ReadAttribute(updateNode, "askMeLaterButton", this._askMeLaterButton);
                            this._noButton = Functions.ReadAttribute(updateNode, "noButton", this._noButton);

                            foreach (XmlNode fileNode in updateNode.SelectNodes("file")) {
                                UpdateFile aUpdateFile = new UpdateFile();
                                try {
                                    // Name must be set first, because FileName simply returns it
                                    // and the core-file default and installer checks below depend
                                    // on it.
                                    aUpdateFile.Name = Functions.ReadAttribute(fileNode, "name");
                                    aUpdateFile.Url = Functions.ReadAttribute(fileNode, "url");
                                    aUpdateFile.Size = Convert.ToInt32(Functions.ReadAttribute(fileNode, "size", "0"));
                                    aUpdateFile.Action = Functions.ReadAttribute(fileNode, "action", "update");
                                    aUpdateFile.Register = Functions.ReadAttributeBool(fileNode, "register");
                                    aUpdateFile.Arguments = Functions.ReadAttribute(fileNode, "arguments", "");
                                    aUpdateFile.ExitSuccessCodes = Functions.ReadAttribute(fileNode, "exitSuccessCodes");
                                    aUpdateFile.ExitRestartCodes = Functions.ReadAttribute(fileNode, "exitRestartCodes");
                                    // Parsed with the invariant culture, so "3.5" reads as 3.5
                                    // whatever the PC's decimal separator is.
                                    aUpdateFile.DotNetInstaller = Convert.ToDecimal(Functions.ReadAttribute(fileNode, "dotNetInstaller", "0.0"), CultureInfo.InvariantCulture);
                                    // When isCoreFile is absent, the default comes from
                                    // Functions.IsCoreAutoUpdateFile applied to the file name.
                                    aUpdateFile.IsCoreFile = Functions.ReadAttributeBool(fileNode, "isCoreFile", (Functions.IsCoreAutoUpdateFile(aUpdateFile.FileName) ? "true" : "false"));
                                    aUpdateFile.Wait = Functions.ReadAttributeBool(fileNode, "wait");
                                    // Known installers with no arguments attribute get built-in
                                    // argument strings. The .NET 4.0 installer gets a
                                    // pipe-separated string that the parser below turns into its
                                    // arguments, restart codes, .NET version and wait flag.
                                    if(aUpdateFile.FileName.ToLower().Contains("dotnetfx40_full_x86_x64.exe") && aUpdateFile.Arguments == "") {
                                        aUpdateFile.Arguments = "args:/q /norestart|xrcd:3010,1641|.net:4.0|wait:true";
                                    } else if(aUpdateFile.FileName.ToLower().Contains("permedit.exe") && aUpdateFile.Arguments == "") {
                                        // An OS major version above 5 selects the first argument
                                        // form; 5 or below selects the second. Neither string
                                        // contains "|", so the parser below leaves both as they
                                        // are.
                                        if (5 < Environment.OSVersion.Version.Major) {
                                            aUpdateFile.Arguments = "ltn:\"\\\"[appDir]\\.\\\"\" args:\"/grant Everyone:F /T\"";
                                        }else{
                                            aUpdateFile.Arguments = "ltn:\"\\\"[appDir]\\.\\\"\" args:\"/T /E /G Everyone:F\"";
                                        }
                                    }
                                    // A pipe-separated Arguments value is read as key:value
                                    // settings. Tracing "args:/q
                                    // /norestart|xrcd:3010,1641|.net:4.0|wait:true" gives
                                    // Arguments "/q /norestart", ExitRestartCodes "3010,1641",
                                    // DotNetInstaller 4.0 and Wait true. Unrecognised keys are
                                    // ignored.
                                    if(aUpdateFile.Arguments.Contains("|")) {
                                        foreach (string arg in aUpdateFile.Arguments.Split('|')) {
                                            // Splits on the first colon only, so a value may
                                            // itself contain colons.
                                            string[] args = arg.Split(new char[] { ':' }, 2);
                                            switch (args[0].Trim().ToLower()) {
                                                case "args":
                                                    aUpdateFile.Arguments = args[1].Trim();
                                                    break;
                                                case "xscd":
                                                    aUpdateFile.ExitSuccessCodes = args[1].Trim();
                                                    break;
                                                case "xrcd":
                                                    aUpdateFile.ExitRestartCodes = args[1].Trim();
                                                    break;
                                                case ".net":
                                                    aUpdateFile.DotNetInstaller = Convert.ToDecimal(args[1].Trim(), CultureInfo.InvariantCulture);
                                                    break;
                                                case "wait":
                                                    aUpdateFile.Wait = Convert.ToBoolean(args[1].Trim());
                                                    break;
                                            }
                                        }
                                    }
                                    // Progress flags come from the file element, so a file a
                                    // previous Save marked installed is skipped on the master path
                                    // below.
                                    aUpdateFile.Downloaded = Functions.ReadAttributeBool(fileNode, "isDownloaded", "false");
                                    aUpdateFile.Installed = Functions.ReadAttributeBool(fileNode, "isInstalled", "false");
                                    // Master path: the file is added unless this run is a
                                    // self-update and the file is not core, or the file is already
                                    // marked installed.
                                    if (bAddFiles) {
                                        this.IsInstalledOnMasterPC = false;
                                        if (config.IsSelfUpdating && !aUpdateFile.IsCoreFile) {
                                            Log.LogEvent("Not adding server file as self updating and not core file, File: " + aUpdateFile.ToString());
                                        } else {
                                            if (aUpdateFile.Installed) {
                                                Log.LogEvent("Not adding server file as already installed, File: " + aUpdateFile.ToString());
                                            } else {
                                                // A pending core file seen during a normal run means
                                                // the updater has to update itself first.
                                                if (!config.IsSelfUpdating && aUpdateFile.IsCoreFile) {
                                                    this._requiresSelfUpdate = true;
                                                }
                                                Log.LogEvent("Adding server File: " + aUpdateFile.ToString());
                                                this.AddFile(aUpdateFile);
                                            }
                                        }
                                    } else {
                                        // Client path: only files accepted by
                                        // Functions.IsClientFile are added. Files whose name
                                        // starts with "[appDir]" get Install set to false; all
                                        // others get true.
                                        this.IsInstalledOnMasterPC = true;
                                        if (Functions.IsClientFile(aUpdateFile)) {
                                            aUpdateFile.Install = (!aUpdateFile.Name.StartsWith("[appDir]"));
                                            Log.LogEvent("Adding client File: " + aUpdateFile.ToString());
                                            this.AddFile(aUpdateFile);
                                        } else {
                                            Log.LogEvent("Not adding client file as self updating and not client file, File: " + aUpdateFile.ToString());
                                        }
                                    }
                                } catch (Exception ex) {
                                    Log.LogError("Error loading update file, Exception: " + ex.Message);
                                } finally {
                                    aUpdateFile = null;
                                }
                            }
                            // Count is the running total across every update processed so far, not
                            // only this one.
                            Log.LogEvent("Update loaded, Files: " + this.Count.ToString());
                        }
                    }
                }
            } catch (Exception ex) {
                Log.LogError("Error loading update files, Error: " + ex.Message);
            } finally {
                doc = null;
            }
        }

        /// <summary>
        /// Writes back to the path remembered by Load.
        /// </summary>
        public void Save(ref UpdateConfig config) {
            this.Save(ref config, this._updateFile);
        }

        /// <summary>
        /// If the file is missing, a new &lt;updates&gt; root is created. With no &lt;update&gt;
        /// for this Version, a full element holding every file is written, stamped with this PC as
        /// master. If one exists and its pcName, defaulting to this PC, matches, only pcName and
        /// the progress flags are patched. If it belongs to another PC, nothing is written. Errors
        /// are logged and not returned.
        /// </summary>
        public void Save(ref UpdateConfig config, string fileName) {
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            bool bSave = true;
            try {
                Log.LogEvent("Saving update file: " + fileName, true);
                fileName = fileName.Trim();
                if (!File.Exists(fileName)) {
                    Log.LogEvent("File not found creating");
                    doc.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><updates></updates>");
                } else {
                    Log.LogDebug("File found, loading");
                    doc.Load(fileName);
                    Log.LogDebug("Loaded");
                }
                Log.LogDebug("Loading update, version: " + this._version);
                // Matching is by the exact trimmed Version text.
                XmlNode updateNode = doc.DocumentElement.SelectSingleNode("update[@version='" + this._version + "']");
                if (updateNode == null) {
                    Log.LogEvent("Update version: " + this._version + " not found, adding as running as server, PC: " + config.PCName);
                    updateNode = doc.CreateElement("update");
                    Functions.UpdateAttribute(ref doc, ref updateNode, "pcName", config.PCName);
                    Functions.UpdateAttribute(ref doc, ref updateNode, "url", this._url);
                    Functions.UpdateAttribute(ref doc, ref updateNode, "version", this.Version);
                    Functions.UpdateAttribute(ref doc, ref updateNode, "updatetype", this._updateType);
                    // isCritical is derived from the update type, so any type other than "0" is
                    // saved as true.
                    Functions.UpdateAttributeBool(ref doc, ref updateNode, "isCritical", this.IsCritical);
                    // With no files held, DownloadComplete and InstallComplete both return true,
                    // so an empty entry is saved as downloaded and installed.
                    Functions.UpdateAttributeBool(ref doc, ref updateNode, "isDownloaded", this.DownloadComplete);
                    Functions.UpdateAttributeBool(ref doc, ref updateNode, "isInstalled", this.InstallComplete);
                    Functions.UpdateAttribute(ref doc, ref updateNode, "linkdescription", this.LinkDescription);
                    Functions.UpdateAttribute(ref doc, ref updateNode, "linkurl", this.LinkURL);
                    Functions.UpdateAttribute(ref doc, ref updateNode, "updateClassification", this._updateClassification);
                    Functions.UpdateAttribute(ref doc, ref updateNode, "updateTitle", this._updateTitle);
                    Functions.UpdateAttribute(ref doc, ref updateNode, "updateText", this._updateText);
                    Functions.UpdateAttribute(ref doc, ref updateNode, "allowDontShowAgain", this._allowDontShowAgain);
                    Functions.UpdateAttribute(ref doc, ref updateNode, "yesButton", this._yesButton);
                    Functions.UpdateAttribute(ref doc, ref updateNode, "askMeLaterButton", this._askMeLaterButton);
                    Functions.UpdateAttribute(ref doc, ref updateNode, "noButton", this._noButton);
                    foreach (UpdateFile updateFile in this.Values) {
                        Log.LogDebug("Adding update file, " + updateFile.ToString());
                        XmlNode fileNode = doc.CreateElement("file");
                        Functions.UpdateAttribute(ref doc, ref fileNode, "name", updateFile.Name);
                        Functions.UpdateAttribute(ref doc, ref fileNode, "url", updateFile.Url);
                        Functions.UpdateAttribute(ref doc, ref fileNode, "size", updateFile.Size.ToString("0"));
                        Functions.UpdateAttribute(ref doc, ref fileNode, "action", updateFile.Action);
                        Functions.UpdateAttributeBool(ref doc, ref fileNode, "register", updateFile.Register);
                        Functions.UpdateAttribute(ref doc, ref fileNode, "arguments", updateFile.Arguments);
                        Functions.UpdateAttributeBool(ref doc, ref fileNode, "wait", updateFile.Wait);
                        Functions.UpdateAttributeBool(ref doc, ref fileNode, "isDownloaded", updateFile.Downloaded);
                        Functions.UpdateAttributeBool(ref doc, ref fileNode, "isInstalled", updateFile.Installed);
                        Functions.UpdateAttribute(ref doc, ref fileNode, "exitSuccessCodes", updateFile.ExitSuccessCodes);
                        Functions.UpdateAttribute(ref doc, ref fileNode, "exitRestartCodes", updateFile.ExitRestartCodes);
                        // Written with the "##0.0" pattern and invariant culture, so 4M becomes
                        // "4.0" and reloads to the same value.
                        Functions.UpdateAttribute(ref doc, ref fileNode, "dotNetInstaller", updateFile.DotNetInstaller.ToString("##0.0", CultureInfo.InvariantCulture));
                        updateNode.AppendChild(fileNode);
                        fileNode = null;
                        Log.LogDebug("Added");
                    }
                    doc.DocumentElement.AppendChild(updateNode);
                    Log.LogDebug("Update file added");
                } else {
                    Log.LogDebug("Loaded update, version: " + this._version);
                    // A missing pcName defaults to this PC, so such an entry counts as owned here.
                    if (Functions.ReadAttribute(updateNode, "pcName", config.PCName) == config.PCName) {
                        Log.LogDebug("Update version " + this._version + " found, updating as running as server, PC: " + config.PCName + ", Downloaded: " + (this.DownloadComplete ? "Yes" : "No") + ", Installed: " + (this.InstallComplete ? "Yes" : "No"));
                        Functions.UpdateAttribute(ref doc, ref updateNode, "pcName", config.PCName);
                        // During a self-update run the update-level flags are left unchanged; only
                        // the per-file flags are refreshed.
                        if (!config.IsSelfUpdating) {
                            Functions.UpdateAttributeBool(ref updateNode, "isDownloaded", this.DownloadComplete);
                            Functions.UpdateAttributeBool(ref updateNode, "isInstalled", this.InstallComplete);
                        }
                        foreach (UpdateFile updateFile in this.Values) {
                            try {
                                Log.LogDebug("Updating update file, " + updateFile.ToString());
                                // Existing file elements are found by their url attribute, so each
                                // held file must keep the URL it was loaded with. A failure for
                                // one file is logged and the loop continues.
                                XmlNode fileNode = updateNode.SelectSingleNode("file[@url='" + updateFile.Url + "']");
                                Functions.UpdateAttributeBool(ref fileNode, "isDownloaded", updateFile.Downloaded);
                                Functions.UpdateAttributeBool(ref fileNode, "isInstalled", updateFile.Installed);
                                fileNode = null;
                                Log.LogDebug("Updated");
                            } catch (Exception ex) {
                                Log.LogError("Error updating file: " + updateFile.Name + ", Exception: " + ex.Message);
                            }
                        }
                        Log.LogEvent("Update File: " + fileName + " updated");
                    } else {
                        // Running as client and should not be saving...
                        bSave = false;
                        Log.LogDebug("Update version " + this._version + " not updated as running as client, PC: " + config.PCName);
                    }
                }
                updateNode = null;
                if (bSave) {
                    this.Save(ref doc, fileName);
                }
            } catch (Exception ex) {
                Log.LogError("Error saving update file, Exception: " + ex.Message);
            } finally {
                doc = null;
            }
        }

        /// <summary>
        /// Deletes from the path remembered by Load.
        /// </summary>
        public bool Delete() {
            return this.Delete(this._updateFile);
        }

        /// <summary>
        /// Removes the &lt;update&gt; element matching Version, rewrites the file, and clears the
        /// collection whether or not the file existed. The file is rewritten even when no matching
        /// element was found. A missing file is logged but still returns true; false comes from a
        /// failed rewrite or an exception.
        /// </summary>
        public bool Delete(string fileName) {
            bool deleted = true;
            try {
                fileName = fileName.Trim();
                Log.LogEvent("Deleting update, Version: " + this.Version + ", File: " + fileName);
                if (File.Exists(fileName)) {
                    System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                    Log.LogDebug("Loading");
                    doc.Load(fileName);
                    Log.LogDebug("Loaded");
                    XmlNode updateNode = doc.DocumentElement.SelectSingleNode("update[@version='" + this.Version + "']");
                    if (updateNode != null) {
                        Log.LogEvent("Update removing");
                        doc.DocumentElement.RemoveChild(updateNode);
                        Log.LogEvent("Update removed");
                        updateNode = null;
                    } else {
                        Log.LogEvent("No update found");
                    }
                    deleted = this.Save(ref doc, fileName);
                    doc = null;
                } else {
                    Log.LogError("File not found");
                }
                // Only the held files are cleared; Version and the other update fields keep their
                // values.
                this.Clear();
            } catch (Exception ex) {
                Log.LogError("Error deleting update, Exception: " + ex.Message);
                deleted = false;
            }
            return deleted;
        }

        /// <summary>
        /// Writes the document to fileName + ".new", deletes the old file, then moves the new one
        /// into place, so a failed write leaves the original untouched. Between the delete and the
        /// move only the ".new" file exists. Any exception is logged and returns false. Used by
        /// both Save overloads and Delete.
        /// </summary>
        public bool Save(ref System.Xml.XmlDocument updatesDocument, string fileName) {
            try {
                Log.LogEvent("Saving update, File: " + fileName);
                Log.LogDebug("Saving");
                updatesDocument.Save(fileName + ".new");
                if (File.Exists(fileName)) {
                    Log.LogDebug("Deleting");
                    File.Delete(fileName);
                    Log.LogDebug("Deleted");
                }
                File.Move(fileName + ".new", fileName);
                Log.LogEvent("Saved");
                return true;
            } catch (Exception ex) {
                Log.LogError("Error saving update, Exception: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Hashtable.Add throws on a duplicate key, so an existing entry with the same file name is
        /// removed first. The last file added under a name wins.
        /// </summary>
        public void AddFile(UpdateFile file) {
            if (this.ContainsKey(file.FileName)) {
                this.Remove(file.FileName);
            }
            this.Add(file.FileName, file);
        }

        /// <summary>
        /// The setter trims the value and ensures a trailing slash, e.g. "updates/v2" becomes
        /// "updates/v2/".
        /// </summary>
        public string Url {
            get {
                return _url;
            }
            set {
                this._url = value.Trim();
                if (!this._url.EndsWith("/")) {
                    this._url += "/";
                }
            }
        }

        /// <summary>
        /// Trimmed on set because the value is used both for the System.Version comparison in Load
        /// and for exact text matching in Save and Delete.
        /// </summary>
        public string Version {
            get {
                return _version;
            }
            set {
                this._version = value.Trim();
            }
        }

        public bool IsInstalled {
            get {
                return this._isInstalled;
            }
            set {
                this._isInstalled = value;
            }
        }

        public bool IsDownloaded {
            get {
                return this._isDownloaded;
            }
            set {
                this._isDownloaded = value;
            }
        }

        public bool IsInstalledOnMasterPC {
            get {
                return this._isInstalledOnMasterPC;
            }
            set {
                this._isInstalledOnMasterPC = value;                
            }
        }

        public bool IsInstallingOnMasterPC {
            get {
                return this._isInstallingOnMasterPC;
            }
            set {
                this._isInstallingOnMasterPC = value;
            }
        }

        public string UpdateType {
            get {
                return this._updateType;
            }
            set {
                this._updateType = value;
            }
        }

        public string UpdateClassification {
            get {
                return this._updateClassification;
            }
            set {
                this._updateClassification = value;
            }
        }

        public string UpdateTitle {
            get {
                return this._updateTitle;
            }
            set {
                this._updateTitle = value;
            }
        }

        public string UpdateText {
            get {
                return this._updateText;
            }
            set {
                this._updateText = value;
            }
        }

        public string AllowDontShowAgain {
            get {
                return this._allowDontShowAgain;
            }
            set {
                this._allowDontShowAgain = value;
            }
        }

        public string YesButton {
            get {
                return this._yesButton;
            }
            set {
                this._yesButton = value;
            }
        }

        public string AskMeLaterButton {
            get {
                return this._askMeLaterButton;
            }
            set {
                this._askMeLaterButton = value;
            }
        }

        public string NoButton {
            get {
                return this._noButton;
            }
            set {
                this._noButton = value;
            }
        }

        /// <summary>
        /// Any update type other than "0" counts as critical, so the mandatory type "3" is also
        /// critical.
        /// </summary>
        public bool IsCritical {
            get {
                return (this._updateType != "0");
            }
        }

        /// <summary>
        /// Only type "3" is mandatory.
        /// </summary>
        public bool IsMandatory {
            get {
                return (this._updateType == "3");
            }
        }

        public bool IsExpired {
            get {
                return this._isExpired;
            }
            set {
                this._isExpired = value;
            }
        }

        public string LinkDescription {
            get {
                return this._linkDesc;
            }
            set {
                this._linkDesc = value.Trim();
            }
        }

        public string LinkURL {
            get {
                return this._linkURL;
            }
            set {
                this._linkURL = value.Trim();
            }
        }

        /// <summary>
        /// True when every held file is downloaded; with no files, the count 0 equals Count 0, so
        /// the result is true. The setter marks every held file as downloaded.
        /// </summary>
        public bool DownloadComplete {
            get {
                int iDownloadedFiles = 0;
                foreach (UpdateFile updateFile in this.Values) {
                    if (updateFile.Downloaded) {
                        iDownloadedFiles++;
                    }
                }
                return (this.Count == iDownloadedFiles);
            }
            set {
                foreach (UpdateFile updateFile in this.Values) {
                    if (!updateFile.Downloaded) {
                        updateFile.Downloaded = true;
                    }
                }
            }
        }

        /// <summary>
        /// Same counting as DownloadComplete, applied to BackedUp; the setter marks every file
        /// backed up.
        /// </summary>
        public bool BackupComplete {
            get {
                int iBackedupFiles = 0;
                foreach (UpdateFile updateFile in this.Values) {
                    if (updateFile.BackedUp) {
                        iBackedupFiles++;
                    }
                }
                return (this.Count == iBackedupFiles);
            }
            set {
                foreach (UpdateFile updateFile in this.Values) {
                    if (!updateFile.BackedUp) {
                        updateFile.BackedUp = true;
                    }
                }
            }
        }

        /// <summary>
        /// True when no held file is still backed up, meaning the count of files with BackedUp
        /// false equals Count. The setter clears BackedUp on every file, so afterwards
        /// BackupComplete reads false unless the collection is empty.
        /// </summary>
        public bool RollBackComplete {
            get {
                int iRolledBackFiles = 0;
                foreach (UpdateFile updateFile in this.Values) {
                    if (!updateFile.BackedUp) {
                        iRolledBackFiles++;
                    }
                }
                return (this.Count == iRolledBackFiles);
            }
            set {
                foreach (UpdateFile updateFile in this.Values) {
                    if (updateFile.BackedUp) {
                        updateFile.BackedUp = false;
                    }
                }
            }
        }

        /// <summary>
        /// Same pattern applied to Installed; Save writes this value as the update's isInstalled
        /// attribute.
        /// </summary>
        public bool InstallComplete {
            get {
                int iInstalledFiles = 0;
                foreach (UpdateFile updateFile in this.Values) {
                    if (updateFile.Installed) {
                        iInstalledFiles++;
                    }
                }
                return (this.Count == iInstalledFiles);
            }
            set {
                foreach (UpdateFile updateFile in this.Values) {
                    if (!updateFile.Installed) {
                        updateFile.Installed = true;
                    }
                }
            }
        }

        /// <summary>
        /// Same pattern applied to Deleted; an empty collection reads true.
        /// </summary>
        public bool DeleteComplete {
            get {
                int iDeletedFiles = 0;
                foreach (UpdateFile updateFile in this.Values) {
                    if (updateFile.Deleted) {
                        iDeletedFiles++;
                    }
                }
                return (this.Count == iDeletedFiles);
            }
            set {
                foreach (UpdateFile updateFile in this.Values) {
                    if (!updateFile.Deleted) {
                        updateFile.Deleted = true;
                    }
                }
            }
        }

        /// <summary>
        /// Sum of the size attributes of all held files, in whatever unit they were written.
        /// </summary>
        public int DownloadSize {
            get {
                int iSize = 0;
                foreach (UpdateFile updateFile in this.Values) {
                    iSize += updateFile.Size;
                }
                return iSize;
            }
        }

        /// <summary>
        /// Divides the total by 1024 and floors the result at 0.1. A total of 512 gives 0.5, and a
        /// total of 50, or an empty collection, gives 0.1, so zero is never returned.
        /// </summary>
        public double DownloadSizeInMB {
            get {
                double dbSize = 0;
                try {
                    dbSize = (Convert.ToDouble(this.DownloadSize) / 1024);
                } catch {
                    dbSize = 0;
                }
                if (dbSize < 0.1) {
                    dbSize = 0.1;
                }
                return dbSize;
            }
        }

        public bool RequiresRestart {
            get {
                return this._requiresRestart;
            }
            set {
                this._requiresRestart = value;
            }
        }

        /// <summary>
        /// Set by Load; callers read it after loading to see whether a core file is pending.
        /// </summary>
        public bool RequiresSelfUpdate {
            get {
                return this._requiresSelfUpdate;
            }
            set{
                this._requiresSelfUpdate = value;
            }
        }
    }

    /// <summary>
    /// One file entry from an &lt;update&gt;: where to fetch it, how to run or register it, and its
    /// progress flags. Its FileName is the key in UpdateCollection.
    /// </summary>
    public class UpdateFile {
        private bool _register;
        private int _size;
        private bool _downloaded;
        private bool _backedUp;
        private bool _installed;
        private bool _deleted;
        private bool _isCoreFile;

        private string _name = "";
        private string _path = "";
        private string _url = "";
        private string _action = "update";
        private bool _install = true;
        private string _arguments = "";
        private bool _wait = true;
        private string _exitSuccessCodes = "";
        private string _exitRestartCodes = "";
        /// <summary>
        /// 0.0 matches no case in DotNetVersion, so a file without an installer version maps to
        /// NoDotNet.
        /// </summary>
        private decimal _dotNetInstaller = 0.0M;

        public UpdateFile() {
        }

        /// <summary>
        /// Summary used in the log lines Load and Save write.
        /// </summary>
        public override string ToString() {
            return "Name: " + this._name 
                    + ", Path: " + this._path
                    + ", Url: " + this._url
                    + ", Action: " + this._action
                    + ", Downloaded: " + (this._downloaded ? "Yes" : "No")
                    + ", Installed: " + (this._installed ? "Yes" : "No");
        }

        public string Name {
            get {
                return this._name;
            }
            set {
                this._name = value.Trim();
            }
        }

        /// <summary>
        /// The setter trims the value and ensures a trailing backslash, e.g. "C:\App" becomes
        /// "C:\App\".
        /// </summary>
        public string Path {
            get {
                return this._path;
            }
            set {
                this._path = value.Trim();
                if (!this._path.EndsWith("\\")) {
                    this._path += "\\";
                }
            }
        }

        public string Url {
            get{
                return this._url;
            }
            set {
                this._url = value.Trim();
            }
        }

        public string Action {
            get {
                return this._action;
            }
            set {
                this._action = value.Trim();
            }
        }

        /// <summary>
        /// Defaults to true; Load sets it to false for client files whose name starts with
        /// "[appDir]".
        /// </summary>
        public bool Install {
            get {
                return this._install;
            }
            set {
                this._install = value;
            }
        }

        public bool Register {
            get {
                return this._register;
            }
            set {
                this._register = value;
            }
        }

        /// <summary>
        /// Holds either plain arguments or a pipe-separated settings string, which Load splits and
        /// replaces with the args part.
        /// </summary>
        public string Arguments {
            get {
                return this._arguments;
            }
            set {
                this._arguments = value;
            }
        }

        public bool Wait {
            get {
                return this._wait;
            }
            set {
                this._wait = value;
            }
        }

        /// <summary>
        /// Read from the size attribute, defaulting to 0; DownloadSize sums these values.
        /// </summary>
        public int Size {
            get {
                return this._size;
            }
            set {
                this._size = value;
            }
        }

        public bool Downloaded {
            get {
                return this._downloaded;
            }
            set {
                this._downloaded = value;
            }
        }

        public bool BackedUp {
            get {
                return this._backedUp;
            }
            set {
                this._backedUp = value;
            }
        }

        public bool Installed {
            get {
                return this._installed;
            }
            set {
                this._installed = value;
            }
        }

        public bool Deleted {
            get {
                return this._deleted;
            }
            set {
                this._deleted = value;
            }
        }

        /// <summary>
        /// Same as Name; used as the hashtable key and for the installer name checks in Load.
        /// </summary>
        public string FileName {
            get {
                return this._name;
            }
        }

        /// <summary>
        /// Flattens the URL into one name by replacing every "/" with "_", e.g. "v2/bin/app.dll"
        /// gives "v2_bin_app.dll".
        /// </summary>
        public string DownloadFileName {
            get {
                return (this._url.Replace("/","_")).Trim();
            }
        }

        /// <summary>
        /// Trimmed text list of codes, read from the XML attribute or from the xscd key in a
        /// pipe-separated Arguments string.
        /// </summary>
        public string ExitSuccessCodes {
            get {
                return this._exitSuccessCodes;
            }
            set {
                this._exitSuccessCodes = value.Trim();
            }
        }

        /// <summary>
        /// Filled the same way from exitRestartCodes or the xrcd key.
        /// </summary>
        public string ExitRestartCodes {
            get {
                return this._exitRestartCodes;
            }
            set {
                this._exitRestartCodes = value.Trim();
            }
        }

        public decimal DotNetInstaller {
            get {
                return this._dotNetInstaller;
            }
            set {
                this._dotNetInstaller = value;
            }
        }

        /// <summary>
        /// Maps the exact installer version to an enum value. Decimal equality ignores scale, so
        /// "4" and "4.0" both map to DotNet_4_0. Any other value, including the default 0.0, gives
        /// NoDotNet.
        /// </summary>
        public DotNetFunctions.DotNetVersion DotNetVersion {
            get {
                if (this._dotNetInstaller == 1.1M) {
                    return DotNetFunctions.DotNetVersion.DotNet_1_1;
                } else if (this._dotNetInstaller == 2.0M) {
                    return DotNetFunctions.DotNetVersion.DotNet_2_0;
                } else if (this._dotNetInstaller == 3.0M) {
                    return DotNetFunctions.DotNetVersion.DotNet_3_0;
                } else if (this._dotNetInstaller == 3.5M) {
                    return DotNetFunctions.DotNetVersion.DotNet_3_5;
                } else if (this._dotNetInstaller == 4.0M) {
                    return DotNetFunctions.DotNetVersion.DotNet_4_0;
                } else if (this._dotNetInstaller == 4.5M) {
                    return DotNetFunctions.DotNetVersion.DotNet_4_5;
                } else {
                    return DotNetFunctions.DotNetVersion.NoDotNet;
                }
            }
        }

        /// <summary>
        /// Load uses this to drop non-core files during a self-update and to raise
        /// RequiresSelfUpdate for pending core files in a normal run.
        /// </summary>
        public bool IsCoreFile {
            get {
                return this._isCoreFile;
            }
            set {
                this._isCoreFile = value;
            }
        }
    }
}
