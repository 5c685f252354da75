/*
 * Shared helpers for the whole client. Waits that keep the windows painting; the program's own
 * folder and the folder wildcards used in update definitions ([appDir] for the program's folder,
 * any Environment.SpecialFolder name such as [desktop] or [programs], and [temp]); starting the
 * product and other programs, elevated ("runas") when asked, returning the exit code when the
 * call waits; the licence calls handed on to the product's ApplicationFunctions; the names of the
 * shared updates.xml record and the local messages file; Windows checks (UAC, administrator, user
 * name, Windows 10); bringing a window forward; attribute helpers for the XML files; path helpers
 * that accept both separators; a plain INI reader for shortcut (.lnk) definitions; and the rules
 * that mark the updater's own files and the files a client PC installs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;

namespace BRAROZO.Updates.Client
{
    public static class Functions
    {
        /// <summary>
        /// How a program is started: None as the current user, Elevate as administrator.
        /// </summary>
        public enum ElevationType
        {
            None,
            Elevate
        }

        /// <summary>
        /// Default pause, in milliseconds, of Wait().
        /// </summary>
        private const int _defaultWait = 1000;

        /// <summary>
        /// Default time, in milliseconds, a waiting RunApplication gives the program to finish.
        /// </summary>
        private const int _defaultTimeOut = 900000;

        /// <summary>
        /// The updater's own files, in lower case: the program, its copy that updates it, their
        /// .config files and the settings file.
        /// </summary>
        private static readonly string[] _coreFiles = new string[]
        {
            "auto update.exe",
            "auto update.exe.config",
            "auto update updater.exe",
            "auto update updater.exe.config",
            "autoupdate.xml"
        };

        private static readonly char[] _separators = new char[] { '\\', '/' };

        #region Wait

        /// <summary>
        /// Pauses for a second while the program's windows keep painting.
        /// </summary>
        public static void Wait()
        {
            Wait(_defaultWait);
        }

        /// <summary>
        /// Pauses for the given milliseconds while the program's windows keep painting.
        /// </summary>
        public static void Wait(int milliseconds)
        {
            Stopwatch timer = Stopwatch.StartNew();
            while (timer.ElapsedMilliseconds < milliseconds)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
        }

        #endregion Wait

        #region Folders and paths

        /// <summary>
        /// The program's folder, without or with a trailing separator.
        /// </summary>
        public static string GetCurrentFolder(bool withTrailingSeparator)
        {
            return GetFolder(AppDomain.CurrentDomain.BaseDirectory, withTrailingSeparator);
        }

        /// <summary>
        /// The folder without its trailing separators, then with one added when asked.
        /// </summary>
        public static string GetFolder(string folder, bool withTrailingSeparator)
        {
            folder = folder.TrimEnd(_separators);
            if (withTrailingSeparator)
            {
                folder += Path.DirectorySeparatorChar;
            }
            return folder;
        }

        /// <summary>
        /// The name after the last \ or /, the whole text when there is none.
        /// </summary>
        public static string GetFileFromPath(string path)
        {
            return path.Substring(path.LastIndexOfAny(_separators) + 1);
        }

        /// <summary>
        /// The folder before the last \ or /, without the separator; empty when there is none.
        /// </summary>
        public static string GetFolderFromPath(string path)
        {
            int index = path.LastIndexOfAny(_separators);
            return (index < 0) ? "" : path.Substring(0, index);
        }

        /// <summary>
        /// Creates the folder of the given file when it does not exist. Returns false on error.
        /// </summary>
        public static bool CreateFolder(string fileName)
        {
            try
            {
                string folder = GetFolderFromPath(fileName);
                if ((0 < folder.Length) && !Directory.Exists(folder))
                {
                    Log.LogEvent("Creating folder " + folder);
                    Directory.CreateDirectory(folder);
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.LogError("Error creating folder for " + fileName + ", Exception: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Replaces each [name] wildcard, in any case: [appDir] is the program's folder, [temp]
        /// the temporary folder, and any Environment.SpecialFolder name (such as [desktop],
        /// [programs], [startMenu], [system], [windows], [programFiles]) that folder, all without
        /// a trailing separator. Other bracketed text is left as it is.
        /// </summary>
        public static string ReplaceFolderWildcards(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            return Regex.Replace(text, @"\[([A-Za-z][A-Za-z0-9]*)\]", delegate (Match match)
            {
                string name = match.Groups[1].Value;
                Environment.SpecialFolder specialFolder;

                if (string.Equals(name, "appDir", StringComparison.OrdinalIgnoreCase))
                {
                    return GetCurrentFolder(false);
                }
                if (string.Equals(name, "temp", StringComparison.OrdinalIgnoreCase))
                {
                    return GetFolder(Path.GetTempPath(), false);
                }
                if (Enum.TryParse(name, true, out specialFolder))
                {
                    return GetFolder(Environment.GetFolderPath(specialFolder), false);
                }
                return match.Value;
            });
        }

        #endregion Folders and paths

        #region Running programs

        /// <summary>
        /// Starts the product, config.ProductProcess + ".exe" in config.ApplicationPath, without
        /// waiting. Returns 0 when started, -1 when it could not be started.
        /// </summary>
        public static int RunApplication(ref UpdateConfig config)
        {
            string fileName = GetFolder(ReplaceFolderWildcards(config.ApplicationPath), true) + config.ProductProcess + ".exe";
            return RunApplication(ref config, fileName, "", ElevationType.None, false);
        }

        /// <summary>
        /// Starts a program; a name without a folder that exists in the program's folder is
        /// started from there, any other is left for the system to find. Elevate starts it as
        /// administrator ("runas"). When wait is set, returns its exit code, or -1 when it does
        /// not finish within timeOut milliseconds; without waiting, returns 0 once started.
        /// Returns -1 when it could not be started (including a refused elevation).
        /// </summary>
        public static int RunApplication(ref UpdateConfig config, string fileName, string arguments, ElevationType elevation, bool wait = true, int timeOut = _defaultTimeOut, bool hidden = false)
        {
            int exitCode = -1;
            Process process = null;

            try
            {
                if (!Path.IsPathRooted(fileName) && File.Exists(GetCurrentFolder(true) + fileName))
                {
                    fileName = GetCurrentFolder(true) + fileName;
                }

                Log.LogEvent("Running application: " + fileName + " " + arguments
                    + ((elevation == ElevationType.Elevate) ? ", Elevated" : "")
                    + ((wait) ? ", Waiting" : ""));

                process = new Process();
                process.StartInfo.FileName = fileName;
                process.StartInfo.Arguments = arguments;
                process.StartInfo.WorkingDirectory = GetFolderFromPath(fileName);
                // The "runas" verb raises the UAC prompt, and needs UseShellExecute.
                process.StartInfo.UseShellExecute = true;
                if (elevation == ElevationType.Elevate)
                {
                    process.StartInfo.Verb = "runas";
                }
                if (hidden)
                {
                    process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    process.StartInfo.CreateNoWindow = true;
                }

                process.Start();

                if (wait)
                {
                    if (process.WaitForExit(timeOut))
                    {
                        exitCode = process.ExitCode;
                        Log.LogEvent("Finished application: " + fileName + ", Exit Code: " + exitCode.ToString());
                    }
                    else
                    {
                        Log.LogError("Application still running after " + timeOut.ToString() + " ms: " + fileName);
                    }
                }
                else
                {
                    exitCode = 0;
                }
            }
            catch (Exception ex)
            {
                Log.LogError("Error running application: " + fileName + ", Exception: " + ex.Message);
            }
            finally
            {
                if (process != null)
                {
                    process.Dispose();
                }
                process = null;
            }

            return exitCode;
        }

        #endregion Running programs

        #region Licence

        /// <summary>
        /// The product's serial number, read by its ApplicationFunctions; empty on error.
        /// </summary>
        public static string ReadSerialNo(ref UpdateConfig config)
        {
            try
            {
                return ApplicationFunctionManager.GetApplicationFunctions(ref config).ReadSerialNo();
            }
            catch (Exception ex)
            {
                Log.LogError("Error reading serial number, Exception: " + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// The product's licence expiry, read by its ApplicationFunctions; yesterday on error.
        /// </summary>
        public static DateTime ReadExpiryDate(ref UpdateConfig config)
        {
            try
            {
                return ApplicationFunctionManager.GetApplicationFunctions(ref config).ReadExpiryDate();
            }
            catch (Exception ex)
            {
                Log.LogError("Error reading expiry date, Exception: " + ex.Message);
                return DateTime.Now.AddDays(-1);
            }
        }

        /// <summary>
        /// Saves the licence details from the licence service into the product's data.
        /// </summary>
        public static void SaveLicenseDetails(ref UpdateConfig config, string licenseDetails)
        {
            try
            {
                ApplicationFunctionManager.GetApplicationFunctions(ref config).SaveLicenseDetails(licenseDetails);
            }
            catch (Exception ex)
            {
                Log.LogError("Error saving licence details, Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// The licence is valid up to and including its expiry day, and expired from the day
        /// after.
        /// </summary>
        public static bool LicenceExpired(ref UpdateConfig config)
        {
            return config.ExpiryDate.Date < DateTime.Today;
        }

        #endregion Licence

        #region Data files

        /// <summary>
        /// The local messages file, the same one that MessageHistoryForm opens.
        /// </summary>
        public static string GetMessagesFile(ref UpdateConfig config)
        {
            return GetCurrentFolder(false) + "\\downloads\\messages.xml";
        }

        /// <summary>
        /// The updates.xml record in the download folder, shared by the PCs that use it.
        /// </summary>
        public static string GetUpdateFile(ref UpdateConfig config)
        {
            return config.DownloadPath + "updates.xml";
        }

        /// <summary>
        /// True for the updater's own files, by the name after the last separator.
        /// </summary>
        public static bool IsCoreAutoUpdateFile(string fileName)
        {
            return Array.IndexOf(_coreFiles, GetFileFromPath(fileName).Trim().ToLower()) >= 0;
        }

        /// <summary>
        /// A PC that did not download the update still installs a file outside [appDir], a
        /// registered file, or a file it runs.
        /// </summary>
        public static bool IsClientFile(UpdateFile file)
        {
            return !file.Name.StartsWith("[appDir]") || file.Register || file.Action.StartsWith("run");
        }

        #endregion Data files

        #region Windows

        /// <summary>
        /// True when EnableLUA under HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System
        /// is set and not 0.
        /// </summary>
        public static bool IsUACEnabled()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System"))
                {
                    if (key != null)
                    {
                        object value = key.GetValue("EnableLUA");
                        return (value != null) && (Convert.ToInt32(value) != 0);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogError("Error checking UAC, Exception: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// True when the current user is in the Administrators role.
        /// </summary>
        public static bool IsAdministrator()
        {
            try
            {
                System.Security.Principal.WindowsPrincipal principal = new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent());
                return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
            }
            catch (Exception ex)
            {
                Log.LogError("Error checking administrator, Exception: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The logged-in user's name.
        /// </summary>
        public static string GetUsername()
        {
            return Environment.UserName;
        }

        /// <summary>
        /// True on Windows 10 or later. The major version is read from the registry, because
        /// Environment.OSVersion reports 6.2 to programs not marked for Windows 10.
        /// </summary>
        public static bool IsWindows10()
        {
            try
            {
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                    {
                        object major = (key == null) ? null : key.GetValue("CurrentMajorVersionNumber");
                        return (10 <= ((major == null) ? Environment.OSVersion.Version.Major : Convert.ToInt32(major)));
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogError("Error checking Windows version, Exception: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Brings forward the main window of another running process with this name.
        /// </summary>
        public static void SetApplicationWindowToFront(string processName)
        {
            SetApplicationWindowToFront(processName, null);
        }

        /// <summary>
        /// Brings forward the window with the given title, or when there is none, the main
        /// window of a running process with this name other than this one. Failures are logged.
        /// </summary>
        public static void SetApplicationWindowToFront(string processName, string windowTitle)
        {
            try
            {
                if (!string.IsNullOrEmpty(windowTitle))
                {
                    Log.LogEvent("Bringing window to front: " + windowTitle);
                    Microsoft.VisualBasic.Interaction.AppActivate(windowTitle);
                    return;
                }

                int currentId = Process.GetCurrentProcess().Id;
                foreach (Process process in Process.GetProcessesByName(processName))
                {
                    if (process.Id != currentId)
                    {
                        Log.LogEvent("Bringing window to front: " + processName + ", Process: " + process.Id.ToString());
                        Microsoft.VisualBasic.Interaction.AppActivate(process.Id);
                        return;
                    }
                }
                Log.LogEvent("No window to bring to front: " + processName);
            }
            catch (Exception ex)
            {
                Log.LogError("Error bringing window to front: " + processName + ", Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Gives the focus back to this program's newest open window, such as the progress
        /// message.
        /// </summary>
        public static void MoveFocus()
        {
            try
            {
                if (0 < Application.OpenForms.Count)
                {
                    Application.OpenForms[Application.OpenForms.Count - 1].Activate();
                }
                Application.DoEvents();
            }
            catch (Exception ex)
            {
                Log.LogError("Error moving focus, Exception: " + ex.Message);
            }
        }

        #endregion Windows

        #region XML

        /// <summary>
        /// The attribute's value, or empty when the node does not have it.
        /// </summary>
        public static string ReadAttribute(XmlNode node, string name)
        {
            return ReadAttribute(node, name, "", false);
        }

        /// <summary>
        /// The attribute's value, or defaultValue when the node does not have it.
        /// </summary>
        public static string ReadAttribute(XmlNode node, string name, string defaultValue)
        {
            return ReadAttribute(node, name, defaultValue, false);
        }

        /// <summary>
        /// The attribute's value, or defaultValue when the node does not have it. With unescape
        /// set, the value is turned back from the EscapeXML form that MessageCollection saves.
        /// </summary>
        public static string ReadAttribute(XmlNode node, string name, string defaultValue, bool unescape)
        {
            XmlAttribute attribute = node.Attributes[name];
            if (attribute == null)
            {
                return defaultValue;
            }
            return (unescape) ? UnescapeXML(attribute.Value) : attribute.Value;
        }

        /// <summary>
        /// True when the attribute reads "true" in any case; a missing attribute reads as false.
        /// </summary>
        public static bool ReadAttributeBool(XmlNode node, string name)
        {
            return ReadAttributeBool(node, name, "false");
        }

        /// <summary>
        /// True when the attribute, or defaultValue when the node does not have it, reads "true"
        /// in any case.
        /// </summary>
        public static bool ReadAttributeBool(XmlNode node, string name, string defaultValue)
        {
            return string.Equals(ReadAttribute(node, name, defaultValue).Trim(), "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Sets the attribute, adding it to the node when missing.
        /// </summary>
        public static void UpdateAttribute(ref XmlDocument doc, ref XmlNode node, string name, string value)
        {
            XmlAttribute attribute = node.Attributes[name];
            if (attribute == null)
            {
                attribute = doc.CreateAttribute(name);
                node.Attributes.Append(attribute);
            }
            attribute.Value = value;
        }

        /// <summary>
        /// Sets the attribute to "true" or "false", adding it to the node when missing.
        /// </summary>
        public static void UpdateAttributeBool(ref XmlDocument doc, ref XmlNode node, string name, bool value)
        {
            UpdateAttribute(ref doc, ref node, name, (value) ? "true" : "false");
        }

        /// <summary>
        /// Sets the attribute to "true" or "false" in the node's own document.
        /// </summary>
        public static void UpdateAttributeBool(ref XmlNode node, string name, bool value)
        {
            XmlDocument doc = node.OwnerDocument;
            UpdateAttributeBool(ref doc, ref node, name, value);
        }

        /// <summary>
        /// Replaces the five XML special characters with their entities.
        /// </summary>
        public static string EscapeXML(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }
            return text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;");
        }

        /// <summary>
        /// Turns the entities of EscapeXML back into their characters.
        /// </summary>
        private static string UnescapeXML(string text)
        {
            return text.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"").Replace("&apos;", "'").Replace("&amp;", "&");
        }

        #endregion XML

        #region INI

        /// <summary>
        /// The key's value in the section of a plain INI text file, or empty.
        /// </summary>
        public static string ReadIni(string fileName, string section, string key)
        {
            return ReadIni(fileName, section, key, "");
        }

        /// <summary>
        /// The key's value in the section of a plain INI text file (names in any case), or
        /// defaultValue when the file, section or key is missing.
        /// </summary>
        public static string ReadIni(string fileName, string section, string key, string defaultValue)
        {
            try
            {
                bool inSection = false;
                foreach (string fileLine in File.ReadAllLines(fileName))
                {
                    string line = fileLine.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        inSection = string.Equals(line.Substring(1, line.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase);
                    }
                    else if (inSection && (0 < line.IndexOf('=')))
                    {
                        int index = line.IndexOf('=');
                        if (string.Equals(line.Substring(0, index).Trim(), key, StringComparison.OrdinalIgnoreCase))
                        {
                            return line.Substring(index + 1).Trim();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogError("Error reading " + section + " " + key + " from " + fileName + ", Exception: " + ex.Message);
            }
            return defaultValue;
        }

        #endregion INI
    }
}
