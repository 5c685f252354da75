/*
 * The rules of Functions: folder wildcards, XML attributes, INI (shortcut) files, which update
 * files are the updater's own and which a client PC installs, and the licence expiry.
 */
using System;
using System.IO;
using System.Xml;
using Xunit;

namespace BRAROZO.Updates.Client.Tests
{
    public class FunctionsTests
    {
        [Fact]
        public void FolderWildcardsAreReplacedInAnyCase()
        {
            // GetCurrentFolder(false) comes back without a trailing separator, since
            // "\\Payroll.exe" is appended to it. The true form used elsewhere ends in one.
            string appDir = Functions.GetCurrentFolder(false);
            Assert.Equal(appDir + "\\Payroll.exe", Functions.ReplaceFolderWildcards("[appDir]\\Payroll.exe"));
            // Wildcards match in any case: "[APPDIR]" is replaced exactly like "[appDir]".
            Assert.Equal(appDir + "\\x", Functions.ReplaceFolderWildcards("[APPDIR]\\x"));
            // A bracketed name that is not a known folder is left in the path untouched, rather
            // than emptied or rejected.
            Assert.Equal("[notAFolder]\\x", Functions.ReplaceFolderWildcards("[notAFolder]\\x"));
        }

        [Fact]
        public void AttributesAreReadWithDefaultsAndWrittenBack()
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<update version=\"1.2\"/>");
            XmlNode node = doc.DocumentElement;
            Assert.Equal("1.2", Functions.ReadAttribute(node, "version"));
            // A missing attribute reads as "" when no default is given. With a default, as on the
            // next line, it reads as that default.
            Assert.Equal("", Functions.ReadAttribute(node, "url"));
            Assert.Equal("none", Functions.ReadAttribute(node, "url", "none"));
            // The default of ReadAttributeBool is a string, here "true", and it is parsed when the
            // attribute is absent.
            Assert.True(Functions.ReadAttributeBool(node, "isCritical", "true"));

            // The text holds every XML special character (&, double and single quotes, < and >),
            // so the escaped round trip is checked for all of them.
            string text = "Tom & \"Jerry\" <b>'s</b>";
            // UpdateAttribute adds an attribute the node does not have yet. The version call below
            // overwrites one that already exists.
            Functions.UpdateAttribute(ref doc, ref node, "text", Functions.EscapeXML(text));
            Functions.UpdateAttribute(ref doc, ref node, "version", "2.0");
            Functions.UpdateAttributeBool(ref node, "isInstalled", true);
            // The document is reparsed from its serialised XML, so the asserts below read what was
            // actually written, not the in-memory nodes.
            doc.LoadXml(doc.OuterXml);
            node = doc.DocumentElement;
            // With its last argument true, ReadAttribute unescapes the value back to the original
            // text. Without it, as on the next line, the stored escaped form comes back.
            Assert.Equal(text, Functions.ReadAttribute(node, "text", "", true));
            Assert.Equal(Functions.EscapeXML(text), Functions.ReadAttribute(node, "text"));
            Assert.Equal("2.0", Functions.ReadAttribute(node, "version"));
            Assert.True(Functions.ReadAttributeBool(node, "isInstalled"));
        }

        [Fact]
        public void IniValuesAreReadFromTheirSection()
        {
            string file = Path.GetTempFileName();
            try
            {
                // Both sections hold a Path key, so a wrong section would read "wrong". The Args
                // line has spaces around the key and the value, and an "=" inside the value.
                File.WriteAllText(file, "[Other]\r\nPath=wrong\r\n[Shortcut]\r\nPath={appDir}\\Payroll.exe\r\n Args = /a=1 \r\n");
                // Section and key names match regardless of case. The value comes back raw:
                // {appDir} is not replaced here.
                Assert.Equal("{appDir}\\Payroll.exe", Functions.ReadIni(file, "shortcut", "path"));
                // Key and value are trimmed, and only the first "=" splits the line, so " Args =
                // /a=1 " gives "/a=1".
                Assert.Equal("/a=1", Functions.ReadIni(file, "Shortcut", "Args"));
                Assert.Equal("0", Functions.ReadIni(file, "Shortcut", "IconIndex", "0"));
                // A missing file gives "" instead of throwing.
                Assert.Equal("", Functions.ReadIni(file + ".missing", "Shortcut", "Path"));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void ClientAndCoreFilesAreRecognised()
        {
            // A plain file in the application folder is not a client file. A system-folder target,
            // Register, or the "run" action each makes one.
            Assert.False(Functions.IsClientFile(new UpdateFile { Name = "[appDir]\\Payroll.exe" }));
            Assert.True(Functions.IsClientFile(new UpdateFile { Name = "[system]\\payroll.dll" }));
            Assert.True(Functions.IsClientFile(new UpdateFile { Name = "[appDir]\\payroll.ocx", Register = true }));
            Assert.True(Functions.IsClientFile(new UpdateFile { Name = "[appDir]\\setup.exe", Action = "run" }));

            // Core file names match in any case, with or without the [appDir] prefix, and the
            // updater's .config file counts as core too.
            Assert.True(Functions.IsCoreAutoUpdateFile("[appDir]\\Auto Update.exe"));
            Assert.True(Functions.IsCoreAutoUpdateFile("[appDir]\\auto update updater.exe.config"));
            Assert.True(Functions.IsCoreAutoUpdateFile("AUTOUPDATE.XML"));
            Assert.False(Functions.IsCoreAutoUpdateFile("[appDir]\\Payroll.exe"));
        }

        [Fact]
        public void LicenceExpiresTheDayAfterItsExpiryDate()
        {
            UpdateConfig config = new UpdateConfig();
            // Yesterday's expiry counts as expired and today's does not: a licence still runs
            // through its expiry day.
            config.ExpiryDate = DateTime.Today.AddDays(-1);
            Assert.True(Functions.LicenceExpired(ref config));
            config.ExpiryDate = DateTime.Today;
            Assert.False(Functions.LicenceExpired(ref config));
        }
    }
}
