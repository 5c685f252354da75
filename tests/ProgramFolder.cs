/*
 * Test support: the program's settings file, AutoUpdate.xml in the program's folder, set for one
 * test and put back as it was afterwards. The tests that touch the program's folder share one
 * collection, so they never run at the same time.
 */
using System;
using System.IO;
using System.Xml;

namespace BRAROZO.Updates.Client.Tests
{
    internal sealed class Settings : IDisposable
    {
        public static readonly string File = Functions.GetCurrentFolder(true) + "AutoUpdate.xml";
        private readonly string _saved = System.IO.File.ReadAllText(File);

        /// <summary>
        /// Sets the given attribute name/value pairs in the settings file and loads it.
        /// </summary>
        public UpdateConfig Load(params string[] nameValues)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(File);
            for (int i = 0; i < nameValues.Length; i += 2)
            {
                doc.DocumentElement.SetAttribute(nameValues[i], nameValues[i + 1]);
            }
            doc.Save(File);
            return new UpdateConfig();
        }

        public void Dispose()
        {
            System.IO.File.WriteAllText(File, _saved);
        }
    }

    /// <summary>
    /// A temporary folder, removed with what was put in it.
    /// </summary>
    internal sealed class TempFolder : IDisposable
    {
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "autoupdate-test-" + Guid.NewGuid().ToString("N")) + "/";

        public TempFolder()
        {
            Directory.CreateDirectory(Path);
        }

        public void Dispose()
        {
            Directory.Delete(Path, true);
        }
    }
}
