/*
 * The updater's settings for one product, kept in AutoUpdate.xml in the program's folder as the
 * attributes of its single root element. The constructor loads them; a setting missing from the
 * file keeps its default, and a file that cannot be read leaves every default in place and is
 * logged. Save() writes the settings back and stamps LastChecked with the time of the server
 * check; Save(false) writes them as they are. ApplicationPath and DownloadPath keep their folder
 * wildcards (such as [appDir]) in the file and are given out resolved.
 *
 * The run-time values (SerialNo, ExpiryDate, ManualUpdate, IsElevated, IsSelfUpdating, Username
 * and PCName) are set by the program on each run and are never saved.
 *
 * Ignore attempts: IgnoreAttemptsRemaining is -1 (any negative) while no count is set. A count comes from the
 * settings file or, while none is set, from the "ignoreattempts" of a critical update sent by the
 * update service. Each start of the product from a plain start takes one off, down to 0; at 0 the
 * attempts have expired and a critical update must be installed before the product runs again.
 * Installing the update (or finding it installed by another PC) resets the count to unset.
 */
using System;
using System.Globalization;
using System.IO;
using System.Xml;

namespace BRAROZO.Updates.Client
{
    public class UpdateConfig
    {
        private const string _configFileName = "AutoUpdate.xml";
        private const string _rootName = "autoUpdate";
        private const int _ignoreAttemptsNotSet = -1;

        private string _productName = "";
        private string _productDescription = "";
        private string _productProcess = "";
        private string _applicationPath = "[appDir]\\";
        private string _version = "0.0.0.0";
        private string _defaultVersion = "0.0.0.0";
        private string _updateUrl = Properties.Settings.Default.Auto_Update_UpdateWebService_UpdateService;
        private string _messageUrl = Properties.Settings.Default.Auto_Update_MessageWebService_MessageService;
        private string _proxyUri = "";
        private int _timeOut = 100000;
        private bool _debug = false;
        private bool _allowUpdates = true;
        private string _downloadPath = "[appDir]\\downloads\\";
        private string _ignoreVersion = "";
        private int _ignoreAttemptsRemaining = _ignoreAttemptsNotSet;
        private DateTime _lastChecked = DateTime.MinValue;
        private DateTime _lastUpdated = DateTime.MinValue;
        private string _supportEmail = "";
        private string _supportTelephone = "";

        private string _serialNo = "";
        private DateTime _expiryDate = DateTime.MinValue;
        private bool _manualUpdate = false;
        private bool _isElevated = false;
        private bool _isSelfUpdating = false;
        private string _username = Functions.GetUsername();
        private string _pcName = Environment.MachineName;

        /// <summary>
        /// Loads the settings from AutoUpdate.xml in the program's folder.
        /// </summary>
        public UpdateConfig()
        {
            try
            {
                if (File.Exists(ConfigFile))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(ConfigFile);
                    XmlNode node = doc.DocumentElement;

                    _productName = Functions.ReadAttribute(node, "productName", _productName);
                    _productDescription = Functions.ReadAttribute(node, "productDescription", _productDescription);
                    _productProcess = Functions.ReadAttribute(node, "productProcess", _productProcess);
                    _applicationPath = Functions.ReadAttribute(node, "applicationPath", _applicationPath);
                    _version = Functions.ReadAttribute(node, "version", _version);
                    _defaultVersion = Functions.ReadAttribute(node, "defaultVersion", _defaultVersion);
                    _updateUrl = Functions.ReadAttribute(node, "updateUrl", _updateUrl);
                    _messageUrl = Functions.ReadAttribute(node, "messageUrl", _messageUrl);
                    _proxyUri = Functions.ReadAttribute(node, "proxyUri", _proxyUri);
                    _timeOut = Convert.ToInt32(Functions.ReadAttribute(node, "timeOut", _timeOut.ToString("0")));
                    _debug = Functions.ReadAttributeBool(node, "debug", "false");
                    _allowUpdates = Functions.ReadAttributeBool(node, "allowUpdates", "true");
                    _downloadPath = Functions.ReadAttribute(node, "downloadPath", _downloadPath);
                    _ignoreVersion = Functions.ReadAttribute(node, "ignoreVersion", _ignoreVersion);
                    _ignoreAttemptsRemaining = Convert.ToInt32(Functions.ReadAttribute(node, "ignoreAttemptsRemaining", _ignoreAttemptsRemaining.ToString("0")));
                    _lastChecked = ReadDate(node, "lastChecked");
                    _lastUpdated = ReadDate(node, "lastUpdated");
                    _supportEmail = Functions.ReadAttribute(node, "supportEmail", _supportEmail);
                    _supportTelephone = Functions.ReadAttribute(node, "supportTelephone", _supportTelephone);
                }
                else
                {
                    Log.LogError("Settings file not found: " + ConfigFile);
                }
            }
            catch (Exception ex)
            {
                Log.LogError("Error loading settings from " + ConfigFile + ", Exception: " + ex.Message);
            }
        }

        #region Saving

        /// <summary>
        /// Stamps LastChecked with the current time, then saves the settings.
        /// </summary>
        public void Save()
        {
            Save(true);
        }

        /// <summary>
        /// Saves the settings; LastChecked is stamped with the current time only when
        /// updateLastChecked is set.
        /// </summary>
        public void Save(bool updateLastChecked)
        {
            try
            {
                if (updateLastChecked)
                {
                    _lastChecked = DateTime.Now;
                }

                XmlDocument doc = new XmlDocument();
                if (File.Exists(ConfigFile))
                {
                    doc.Load(ConfigFile);
                }
                else
                {
                    doc.AppendChild(doc.CreateElement(_rootName));
                }
                XmlNode node = doc.DocumentElement;

                Functions.UpdateAttribute(ref doc, ref node, "productName", _productName);
                Functions.UpdateAttribute(ref doc, ref node, "productDescription", _productDescription);
                Functions.UpdateAttribute(ref doc, ref node, "productProcess", _productProcess);
                Functions.UpdateAttribute(ref doc, ref node, "applicationPath", _applicationPath);
                Functions.UpdateAttribute(ref doc, ref node, "version", _version);
                Functions.UpdateAttribute(ref doc, ref node, "defaultVersion", _defaultVersion);
                Functions.UpdateAttribute(ref doc, ref node, "updateUrl", _updateUrl);
                Functions.UpdateAttribute(ref doc, ref node, "messageUrl", _messageUrl);
                Functions.UpdateAttribute(ref doc, ref node, "proxyUri", _proxyUri);
                Functions.UpdateAttribute(ref doc, ref node, "timeOut", _timeOut.ToString("0"));
                Functions.UpdateAttributeBool(ref doc, ref node, "debug", _debug);
                Functions.UpdateAttributeBool(ref doc, ref node, "allowUpdates", _allowUpdates);
                Functions.UpdateAttribute(ref doc, ref node, "downloadPath", _downloadPath);
                Functions.UpdateAttribute(ref doc, ref node, "ignoreVersion", _ignoreVersion);
                Functions.UpdateAttribute(ref doc, ref node, "ignoreAttemptsRemaining", _ignoreAttemptsRemaining.ToString("0"));
                Functions.UpdateAttribute(ref doc, ref node, "lastChecked", _lastChecked.ToString("s", CultureInfo.InvariantCulture));
                Functions.UpdateAttribute(ref doc, ref node, "lastUpdated", _lastUpdated.ToString("s", CultureInfo.InvariantCulture));
                Functions.UpdateAttribute(ref doc, ref node, "supportEmail", _supportEmail);
                Functions.UpdateAttribute(ref doc, ref node, "supportTelephone", _supportTelephone);

                doc.Save(ConfigFile);
                Log.LogEvent("Settings saved, Version: " + _version + ", Last checked: " + _lastChecked.ToString("dd/MM/yyyy HH:mm:ss"));
            }
            catch (Exception ex)
            {
                Log.LogError("Error saving settings to " + ConfigFile + ", Exception: " + ex.Message);
            }
        }

        private static string ConfigFile
        {
            get { return Functions.GetCurrentFolder(true) + _configFileName; }
        }

        /// <summary>
        /// A date saved by Save (sortable, culture-independent form); DateTime.MinValue when the
        /// attribute is missing or blank.
        /// </summary>
        private static DateTime ReadDate(XmlNode node, string name)
        {
            string value = Functions.ReadAttribute(node, name, "").Trim();
            return (value.Length == 0) ? DateTime.MinValue : DateTime.Parse(value, CultureInfo.InvariantCulture);
        }

        #endregion

        #region Saved settings

        /// <summary>
        /// The product's name as the update, message and licence services know it (e.g. earnie32).
        /// </summary>
        public string ProductName
        {
            get { return _productName; }
        }

        /// <summary>
        /// The product's name as shown to the user.
        /// </summary>
        public string ProductDescription
        {
            get { return _productDescription; }
        }

        /// <summary>
        /// The product's process name, also its executable's name without ".exe".
        /// </summary>
        public string ProductProcess
        {
            get { return _productProcess; }
        }

        /// <summary>
        /// The product's folder, with a trailing separator and its wildcards resolved.
        /// </summary>
        public string ApplicationPath
        {
            get { return Functions.ReplaceFolderWildcards(_applicationPath); }
        }

        /// <summary>
        /// The product's installed version.
        /// </summary>
        public string Version
        {
            get { return _version; }
            set { _version = value; }
        }

        /// <summary>
        /// The version the product was installed with; an update record up to it is already
        /// installed.
        /// </summary>
        public string DefaultVersion
        {
            get { return _defaultVersion; }
        }

        /// <summary>
        /// The update service's address.
        /// </summary>
        public string UpdateUrl
        {
            get { return _updateUrl; }
        }

        /// <summary>
        /// The message service's address.
        /// </summary>
        public string MessageUrl
        {
            get { return _messageUrl; }
        }

        /// <summary>
        /// The proxy for the web services; empty to use the system's default proxy.
        /// </summary>
        public string ProxyUri
        {
            get { return _proxyUri; }
        }

        /// <summary>
        /// The web services' timeout in milliseconds.
        /// </summary>
        public int TimeOut
        {
            get { return _timeOut; }
        }

        /// <summary>
        /// Shows progress and error details to the user.
        /// </summary>
        public bool Debug
        {
            get { return _debug; }
        }

        /// <summary>
        /// Whether the update checks run at all.
        /// </summary>
        public bool AllowUpdates
        {
            get { return _allowUpdates; }
        }

        /// <summary>
        /// The folder updates are downloaded to, with a trailing separator and its wildcards
        /// resolved.
        /// </summary>
        public string DownloadPath
        {
            get { return Functions.ReplaceFolderWildcards(_downloadPath); }
        }

        /// <summary>
        /// A version the user chose not to be offered again; empty when none.
        /// </summary>
        public string IgnoreVersion
        {
            get { return _ignoreVersion; }
            set { _ignoreVersion = value; }
        }

        /// <summary>
        /// The starts of the product left before a critical update must be installed; negative
        /// when no count is set.
        /// </summary>
        public int IgnoreAttemptsRemaining
        {
            get { return _ignoreAttemptsRemaining; }
            set { _ignoreAttemptsRemaining = value; }
        }

        /// <summary>
        /// True when a count of ignore attempts is set.
        /// </summary>
        public bool IgnoreAttemptsSet
        {
            get { return (0 <= _ignoreAttemptsRemaining); }
        }

        /// <summary>
        /// True when a count is set and no attempts are left.
        /// </summary>
        public bool IgnoreAttemptsExpired
        {
            get { return (_ignoreAttemptsRemaining == 0); }
        }

        /// <summary>
        /// Takes one attempt off a set count, stopping at 0.
        /// </summary>
        public void IgnoreAttemptsDecrement()
        {
            if (0 < _ignoreAttemptsRemaining)
            {
                _ignoreAttemptsRemaining--;
            }
        }

        /// <summary>
        /// Clears the count, so none is set.
        /// </summary>
        public void IgnoreAttemptsReset()
        {
            _ignoreAttemptsRemaining = _ignoreAttemptsNotSet;
        }

        /// <summary>
        /// When the update service was last asked for updates.
        /// </summary>
        public DateTime LastChecked
        {
            get { return _lastChecked; }
            set { _lastChecked = value; }
        }

        /// <summary>
        /// When an update was last installed.
        /// </summary>
        public DateTime LastUpdated
        {
            get { return _lastUpdated; }
            set { _lastUpdated = value; }
        }

        /// <summary>
        /// The support e-mail address shown when the user is told to contact support.
        /// </summary>
        public string SupportEmail
        {
            get { return _supportEmail; }
        }

        /// <summary>
        /// The support telephone number shown when the user is told to contact support.
        /// </summary>
        public string SupportTelephone
        {
            get { return _supportTelephone; }
        }

        #endregion

        #region Run-time values

        /// <summary>
        /// The licence's serial number, read from the product's data.
        /// </summary>
        public string SerialNo
        {
            get { return _serialNo; }
            set { _serialNo = value; }
        }

        /// <summary>
        /// The licence's expiry date.
        /// </summary>
        public DateTime ExpiryDate
        {
            get { return _expiryDate; }
            set { _expiryDate = value; }
        }

        /// <summary>
        /// True for a check for updates started by hand (the "manual" command).
        /// </summary>
        public bool ManualUpdate
        {
            get { return _manualUpdate; }
            set { _manualUpdate = value; }
        }

        /// <summary>
        /// True in the elevated install pass.
        /// </summary>
        public bool IsElevated
        {
            get { return _isElevated; }
            set { _isElevated = value; }
        }

        /// <summary>
        /// True in the pass that installs the updater's own files.
        /// </summary>
        public bool IsSelfUpdating
        {
            get { return _isSelfUpdating; }
            set { _isSelfUpdating = value; }
        }

        /// <summary>
        /// The logged-in user: the current user, or the one passed on to an elevated pass.
        /// </summary>
        public string Username
        {
            get { return _username; }
            set { _username = value; }
        }

        /// <summary>
        /// This computer's name.
        /// </summary>
        public string PCName
        {
            get { return _pcName; }
        }

        #endregion
    }
}
