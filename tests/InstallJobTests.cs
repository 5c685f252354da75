/*
 * The install jobs run as the user starts them, against the web-service stand-in: the update that
 * the manual check downloaded is installed by "install N" and by the plain start, an install that
 * stopped part way is undone by "rollback", an install whose file cannot be written or whose run
 * file fails is rolled back, an update holding the updater's own file goes through "Auto Update
 * Updater.exe update" and "Auto Update.exe install Y", each in its own process, and a plain start
 * whose installed-version record cannot be deleted still starts the product.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using Xunit;

namespace BRAROZO.Updates.Client.Tests
{
    [Collection("Program folder")]
    public class InstallJobTests
    {
        /// <summary>
        /// The installs write into this program folder. The messages file is read at the start of
        /// each test and written back by Clean, because the runs change it.
        /// </summary>
        private static readonly string _folder = ProgramRun.Folder;
        private static readonly string _messages = _folder + "downloads/messages.xml";

        /// <summary>
        /// The old release notes and the product stand-in in place, then the newest update of the
        /// service's data downloaded by the manual check.
        /// </summary>
        private static UpdateConfig Download(Settings settings, TempFolder product, Services services)
        {
            // Earnie32 sets up the product's config. Payroll.exe is copied into the product folder
            // because each test checks, through Started, that the product was launched.
            UpdateConfig config = UpdateJobTests.Earnie32(settings, product, services);
            File.Copy(_folder + "Payroll.exe", product.Path + "Payroll.exe");
            // The "old notes" text lets the tests tell the backup copy of the release notes from
            // the installed new ones.
            File.WriteAllText(_folder + "ReleaseNotes.txt", "old notes");
            // The string array pairs a piece of message text with the button that answers it, such
            // as "is available" with Yes. ProgramRun.Seen collects what was shown, and "manual"
            // runs the manual check.
            ProgramRun.Main(new[] { "is available", "Yes", "download complete", "OK" }, "manual");
            Assert.Contains("download complete", string.Join("|", ProgramRun.Seen));
            return config;
        }

        /// <summary>
        /// Removes what the installs put in the program folder, and puts the messages file back.
        /// </summary>
        private static void Clean(string messages)
        {
            // Directory.Exists comes first because one test leaves a folder named TaxTables.dat,
            // which File.Delete cannot remove. File.Delete does not throw for a name that is
            // absent, so every name can be tried in every test.
            foreach (string name in new[] { "ReleaseNotes.txt", "ReleaseNotes.txt.1.0.0.0", "TaxTables.dat", "Payroll.lnk",
                "Auto Update.exe.1.0.0.0", "Auto Update Updater.exe.1.2.0.0" })
            {
                if (Directory.Exists(_folder + name))
                {
                    Directory.Delete(_folder + name);
                }
                File.Delete(_folder + name);
            }
            File.WriteAllText(_messages, messages);
        }

        [Fact]
        public void InstallCommandInstallsTheDownloadedUpdate()
        {
            string messages = File.ReadAllText(_messages);
            using (Settings settings = new Settings())
            using (TempFolder product = new TempFolder())
            using (Services services = new Services(Services.SampleData))
            {
                try
                {
                    Download(settings, product, services);
                    // The install command is given "N", the "Auto Update" name and "user". Only
                    // the "update complete" box is expected, and it is answered OK.
                    ProgramRun.Main(new[] { "update complete", "OK" }, "install", "N", "Auto Update", "user");

                    Assert.Contains("You are now on version 1.1.0.0", string.Join("|", ProgramRun.Seen));
                    // Before the install, the old release notes were kept under the old version as
                    // a suffix, ReleaseNotes.txt.1.0.0.0.
                    Assert.Equal("old notes", File.ReadAllText(_folder + "ReleaseNotes.txt.1.0.0.0"));
                    Assert.Equal(File.ReadAllText(Services.SampleData + "/updates/earnie32/1.1.0.0/ReleaseNotes.txt"), File.ReadAllText(_folder + "ReleaseNotes.txt"));
                    Assert.StartsWith("TaxYear=", File.ReadAllText(_folder + "TaxTables.dat"));
                    // The shortcut's Path must carry the real program folder, so the folder
                    // wildcard was replaced when the shortcut file was written.
                    Assert.Contains("Path=" + Functions.GetCurrentFolder(false) + "\\Payroll.exe", File.ReadAllText(_folder + "Payroll.lnk"));
                    Assert.Equal("1.1.0.0", new UpdateConfig().Version);
                    Assert.StartsWith("Payroll.exe", UpdateJobTests.Started(product));
                }
                finally
                {
                    Clean(messages);
                }
            }
        }

        [Fact]
        public void PlainStartInstallsTheDownloadedUpdateOnceTheTermsAreAccepted()
        {
            string messages = File.ReadAllText(_messages);
            using (Settings settings = new Settings())
            using (TempFolder product = new TempFolder())
            using (Services services = new Services(Services.SampleData))
            {
                try
                {
                    Download(settings, product, services);
                    // A plain start, with no arguments, shows the tax-year notice, then offers the
                    // downloaded update and needs the terms accepted before it installs.
                    ProgramRun.Main(new[] { "New tax year", "OK", "ready for installation", "Yes", "Terms and Conditions", "Accept", "update complete", "OK" });

                    string seen = string.Join("|", ProgramRun.Seen);
                    Assert.Contains("Payroll 1.1.0.0 - Terms and Conditions", seen);
                    // The terms shown must include the first line of that version's terms.txt, so
                    // the form shows the file's real text.
                    Assert.Contains(File.ReadAllLines(Services.SampleData + "/updates/earnie32/1.1.0.0/terms.txt")[0], seen);
                    Assert.Contains("You are now on version 1.1.0.0", seen);
                    Assert.Equal("old notes", File.ReadAllText(_folder + "ReleaseNotes.txt.1.0.0.0"));
                    Assert.Equal("1.1.0.0", new UpdateConfig().Version);
                    Assert.StartsWith("Payroll.exe", UpdateJobTests.Started(product));
                }
                finally
                {
                    Clean(messages);
                }
            }
        }

        [Fact]
        public void RollbackMovesTheBackedUpFilesBack()
        {
            string messages = File.ReadAllText(_messages);
            using (Settings settings = new Settings())
            using (TempFolder product = new TempFolder())
            using (Services services = new Services(Services.SampleData))
            {
                try
                {
                    UpdateConfig config = Download(settings, product, services);
                    // An install that stopped once it had backed up the files
                    UpdateCollection updates = new UpdateCollection(ref config);
                    Assert.True(new Installer().BackupFiles(ref config, ref updates));
                    Assert.False(File.Exists(_folder + "ReleaseNotes.txt"));

                    // Rollback runs with no answers, so it is expected to show no box that needs a
                    // reply.
                    ProgramRun.Main(new string[0], "rollback");

                    Assert.Equal("old notes", File.ReadAllText(_folder + "ReleaseNotes.txt"));
                    // The versioned backup must be gone, because rollback moves it back rather
                    // than copying it.
                    Assert.False(File.Exists(_folder + "ReleaseNotes.txt.1.0.0.0"));
                }
                finally
                {
                    Clean(messages);
                }
            }
        }

        [Fact]
        public void InstallWhoseFileCannotBeWrittenIsRolledBack()
        {
            string messages = File.ReadAllText(_messages);
            using (Settings settings = new Settings())
            using (TempFolder product = new TempFolder())
            using (Services services = new Services(Services.SampleData))
            {
                try
                {
                    Download(settings, product, services);
                    // A folder where the tax tables file goes: the file cannot be written
                    Directory.CreateDirectory(_folder + "TaxTables.dat");
                    // Only a failure box is expected, and it is answered OK.
                    ProgramRun.Main(new[] { "Update installation failed", "OK" }, "install", "N", "Auto Update", "user");

                    string seen = string.Join("|", ProgramRun.Seen);
                    Assert.Contains("Install failed", seen);
                    // "Install failed" must be shown but "Rollback failed" must not: the failed
                    // write is followed by a successful restore of the old notes.
                    Assert.DoesNotContain("Rollback failed", seen);
                    Assert.Equal("old notes", File.ReadAllText(_folder + "ReleaseNotes.txt"));
                    Assert.False(File.Exists(_folder + "ReleaseNotes.txt.1.0.0.0"));
                    Assert.Equal("1.0.0.0", new UpdateConfig().Version);
                    Assert.StartsWith("Payroll.exe", UpdateJobTests.Started(product));
                }
                finally
                {
                    Clean(messages);
                }
            }
        }

        [Fact]
        public void SelfUpdateRunsTheUpdaterThenInstallYWhichRefreshesTheUpdater()
        {
            string messages = File.ReadAllText(_messages);
            using (Settings settings = new Settings())
            using (TempFolder product = new TempFolder())
            using (TempFolder data = new TempFolder())
            {
                // The sample data with a newer version that holds the updater's own file (the same
                // bytes, so the program folder keeps a working program)
                UpdateJobTests.CopyData(data.Path);
                string update = data.Path + "updates/earnie32/1.2.0.0/";
                Directory.CreateDirectory(update);
                // The updater's own executable is listed as an update file, which is what sends
                // the install through the updater.
                File.Copy(_folder + "Auto Update.exe", update + "Auto Update.exe");
                File.WriteAllText(update + "ReleaseNotes.txt", "Version 1.2.0.0");
                File.WriteAllText(update + "update.xml", "<update updatetype=\"0\"><file name=\"[appDir]\\Auto Update.exe\" url=\"Auto Update.exe\" />" +
                    "<file name=\"[appDir]\\ReleaseNotes.txt\" url=\"ReleaseNotes.txt\" /></update>");
                using (Services services = new Services(data.Path))
                {
                    try
                    {
                        Download(settings, product, services);
                        // No "update complete" answer is given here, because that box comes from
                        // the separate "install Y" process.
                        ProgramRun.Main(new[] { "New tax year", "OK", "ready for installation", "Yes", "Terms and Conditions", "Accept" });
                        // "install Y" runs in its own process: its "update complete" box is
                        // answered on the display, until its entries are in the log
                        for (int i = 0; i < 120 && !ProgramRun.Log().Contains("Install command line parameter found"); i++)
                        {
                            PressEnter("Update Software");
                            Thread.Sleep(500);
                        }

                        // A version without terms: the terms form shows the update's url
                        Assert.Contains("/files/earnie32/1.2.0.0/", string.Join("|", ProgramRun.Seen));
                        string log = ProgramRun.Log();
                        // The log must show each stage in turn: the self update being required,
                        // the updater started with "update", "install Y" being launched, and the
                        // updater being refreshed.
                        Assert.Contains("Self update required", log);
                        Assert.Contains("Update command line parameter found", log);
                        Assert.Contains("install Y", log);
                        Assert.Contains("Updating updater", log);
                        Assert.True(File.Exists(_folder + "Auto Update.exe.1.0.0.0"));
                        Assert.True(File.Exists(_folder + "Auto Update Updater.exe.1.2.0.0"));
                        Assert.Equal("Version 1.2.0.0", File.ReadAllText(_folder + "ReleaseNotes.txt"));
                        Assert.Equal("1.2.0.0", new UpdateConfig().Version);
                        Assert.StartsWith("Payroll.exe", UpdateJobTests.Started(product));
                    }
                    finally
                    {
                        Clean(messages);
                    }
                }
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RunFileThatCannotStartOrExitsWithAFailureCodeIsRolledBack(bool executable)
        {
            string messages = File.ReadAllText(_messages);
            using (Settings settings = new Settings())
            using (TempFolder product = new TempFolder())
            using (TempFolder data = new TempFolder())
            {
                // A run file that cannot be started (not executable), or that exits with 1 while
                // its restart code is 3010
                string update = UpdateJobTests.CopyData(data.Path);
                // Exit code 1 is not among the exitRestartCodes (3010), so it counts as a failure
                // and not as a request to restart.
                File.WriteAllText(update + "Setup.sh", "#!/bin/sh\nexit 1\n");
                // The run file is added as the last file of the update, so the files before it are
                // already installed and must be rolled back.
                File.WriteAllText(update + "update.xml", File.ReadAllText(update + "update.xml").Replace("</update>",
                    "<file name=\"[appDir]\\Setup.sh\" url=\"Setup.sh\" action=\"run\" wait=\"true\" exitRestartCodes=\"3010\" /></update>"));
                using (Services services = new Services(data.Path))
                {
                    try
                    {
                        Download(settings, product, services);
                        if (executable)
                        {
                            // The file is made executable in the product's downloads folder, where
                            // the manual check put it. The run starts it from there.
                            Process.Start("chmod", "+x \"" + product.Path + "downloads/Setup.sh\"").WaitForExit();
                        }
                        // The answers cover both the start failure and the failed installation.
                        // "Restart Required" is listed only so that, if it were shown, it would be
                        // answered; the assert below requires that it is never shown.
                        ProgramRun.Main(new[] { "Failed to start", "OK", "installation failed", "OK", "Restart Required", "No" }, "install", "N", "Auto Update", "user");

                        string seen = string.Join("|", ProgramRun.Seen);
                        Assert.Contains("Install failed", seen);
                        Assert.DoesNotContain("Restart Required", seen);
                        Assert.Equal("old notes", File.ReadAllText(_folder + "ReleaseNotes.txt"));
                        Assert.Equal("1.0.0.0", new UpdateConfig().Version);
                        Assert.StartsWith("Payroll.exe", UpdateJobTests.Started(product));
                    }
                    finally
                    {
                        // Clean's list has no Setup.sh, so it is deleted here first.
                        File.Delete(_folder + "Setup.sh");
                        Clean(messages);
                    }
                }
            }
        }

        [Fact]
        public void PlainStartWithAnInstalledUpdateRecordThatCannotBeDeletedStartsTheProduct()
        {
            string messages = File.ReadAllText(_messages);
            using (Settings settings = new Settings())
            using (TempFolder product = new TempFolder())
            using (Services services = new Services(Services.SampleData))
            {
                UpdateConfig config = UpdateJobTests.Earnie32(settings, product, services);
                File.Copy(_folder + "Payroll.exe", product.Path + "Payroll.exe");
                // A record of the installed version in a file that cannot be changed (immutable)
                string file = Functions.GetUpdateFile(ref config);
                File.WriteAllText(file, "<updates><update version=\"1.0.0.0\" url=\"\" isDownloaded=\"true\" isInstalled=\"true\" /></updates>");
                // chattr +i makes the record immutable, so deleting or changing it fails even
                // though the file is present.
                Process.Start("chattr", "+i \"" + file + "\"").WaitForExit();
                try
                {
                    ProgramRun.Main(new[] { "New tax year", "OK" });

                    // The failure is only logged as "Error cancelling update", and the product is
                    // still launched.
                    Assert.Contains("Error cancelling update", ProgramRun.Log());
                    Assert.StartsWith("Payroll.exe", UpdateJobTests.Started(product));
                }
                finally
                {
                    // The immutable flag is cleared first; otherwise the record could not be
                    // changed or removed by later tests.
                    Process.Start("chattr", "-i \"" + file + "\"").WaitForExit();
                    File.WriteAllText(_messages, messages);
                }
            }
        }

        [Fact]
        public void UpdateRecordKeepsItsDotNetVersionUnderACommaDecimalCulture()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            using (TempFolder folder = new TempFolder())
            {
                try
                {
                    // de-DE uses a comma as its decimal separator, so a culture-dependent parse or
                    // write of "3.5" would not give 3.5.
                    Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                    File.WriteAllText(folder.Path + "updates.xml", "<updates><update version=\"9.0.0.0\">" +
                        "<file name=\"[appDir]\\dotnetfx40_full_x86_x64.exe\" url=\"a\" /><file name=\"[appDir]\\b.exe\" url=\"b\" dotNetInstaller=\"3.5\" /></update></updates>");
                    UpdateConfig config = new UpdateConfig();
                    // the record as the service wrote it, then as it was saved
                    foreach (string file in new[] { "updates.xml", "saved.xml" })
                    {
                        UpdateCollection updates = new UpdateCollection();
                        updates.Load(ref config, folder.Path + file);
                        Assert.Equal(4.0M, ((UpdateFile)updates["[appDir]\\dotnetfx40_full_x86_x64.exe"]).DotNetInstaller);
                        Assert.Equal(3.5M, ((UpdateFile)updates["[appDir]\\b.exe"]).DotNetInstaller);
                        updates.Save(ref config, folder.Path + "saved.xml");
                    }
                }
                finally
                {
                    Thread.CurrentThread.CurrentCulture = culture;
                }
            }
        }

        /// <summary>
        /// Sends Enter to the windows of another process with this caption (xdotool).
        /// </summary>
        private static void PressEnter(string caption)
        {
            // xdotool search prints the id of each matching window on its own line. An empty
            // result gives no ids, and nothing is pressed.
            using (Process search = Process.Start(new ProcessStartInfo("xdotool", "search --name \"" + caption + "\"") { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                foreach (string window in search.StandardOutput.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // The key press goes to that window by id, and its error output is redirected
                    // rather than shown.
                    using (Process key = Process.Start(new ProcessStartInfo("xdotool", "key --window " + window + " Return") { UseShellExecute = false, RedirectStandardError = true }))
                    {
                        key.WaitForExit();
                    }
                }
                // The search's output was already read to the end, so waiting for it to exit
                // cannot block on a full pipe.
                search.WaitForExit();
            }
        }
    }
}
