/*
 * Stand-in for the Windows shell link COM object (IShellLink, ShellLink, saved through
 * IPersistFile), as Installer.CreateShortcut calls it. Save writes the shortcut as a small INI text
 * file with one [Shortcut] section, in the same keys that the update's own .lnk files use (Path,
 * Args, Icon, IconIndex, Description) plus WorkingDirectory, so Functions.ReadIni reads it back.
 */
using System;
using System.IO;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace BRAROZO.Updates.Client
{
    /// <summary>
    /// The shell link members the installer sets
    /// </summary>
    internal interface IShellLink
    {
        void SetDescription(string description);
        void SetPath(string file);
        void SetWorkingDirectory(string folder);
        void SetArguments(string args);
        void SetIconLocation(string iconPath, int iconIndex);
    }

    /// <summary>
    /// A shortcut, written as INI text by IPersistFile.Save
    /// </summary>
    internal class ShellLink : IShellLink, IPersistFile
    {
        private string _description = string.Empty;
        private string _path = string.Empty;
        private string _workingDirectory = string.Empty;
        private string _arguments = string.Empty;
        private string _iconPath = string.Empty;
        private int _iconIndex;

        public void SetDescription(string description)
        {
            _description = description;
        }

        public void SetPath(string file)
        {
            _path = file;
        }

        public void SetWorkingDirectory(string folder)
        {
            _workingDirectory = folder;
        }

        public void SetArguments(string args)
        {
            _arguments = args;
        }

        public void SetIconLocation(string iconPath, int iconIndex)
        {
            _iconPath = iconPath;
            _iconIndex = iconIndex;
        }

        /// <summary>
        /// Writes the shortcut file
        /// </summary>
        public void Save(string pszFileName, bool fRemember)
        {
            StringBuilder text = new StringBuilder();
            text.AppendLine("[Shortcut]");
            text.AppendLine("Path=" + _path);
            text.AppendLine("Args=" + _arguments);
            text.AppendLine("WorkingDirectory=" + _workingDirectory);
            text.AppendLine("Icon=" + _iconPath);
            text.AppendLine("IconIndex=" + _iconIndex.ToString());
            text.AppendLine("Description=" + _description);
            File.WriteAllText(pszFileName, text.ToString(), new UTF8Encoding(false));
        }

        // The other IPersistFile members are not called by the program.
        public void GetClassID(out Guid pClassID)
        {
            throw new NotSupportedException();
        }

        public int IsDirty()
        {
            throw new NotSupportedException();
        }

        public void Load(string pszFileName, int dwMode)
        {
            throw new NotSupportedException();
        }

        public void SaveCompleted(string pszFileName)
        {
            throw new NotSupportedException();
        }

        public void GetCurFile(out string ppszFileName)
        {
            throw new NotSupportedException();
        }
    }
}
