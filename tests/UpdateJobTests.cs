/*
 * The update jobs run as the user starts them, against the web-service stand-in: the plain start,
 * the manual check and its branches, the download and its failure, the download window's tray
 * menu, clear, and a second copy resuming a paused download.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace BRAROZO.Updates.Client.Tests
{
    [Collection("Program folder")]
    public class UpdateJobTests
    {
        /// <summary>
        /// An earnie32 product folder with its licence data, and the settings pointed at it.
        /// </summary>
        internal static UpdateConfig Earnie32(Settings settings, TempFolder product, Services services, params string[] more)
        {
            // The licence database for the product folder, with one licensee row.
            LicenceDataTests.CreateDatabase(product.Path + "E32-sys.mdb", LicenceDataTests.Licensee +
                "INSERT INTO Licensee (LicenceCode, ExpiryDate) VALUES ('E32-1234', '2030-06-30 00:00:00');");
            // The downloads folder must exist, because the settings use it as the download path.
            Directory.CreateDirectory(product.Path + "downloads");
            // The service addresses come first, then the product settings. An empty lastChecked is
            // also written.
            return settings.Load(services.Settings(new[] { "productName", "earnie32", "applicationPath", product.Path,
                "downloadPath", product.Path + "downloads/", "version", "1.0.0.0", "defaultVersion", "1.0.0.0", "lastChecked", "" }));
        }

        /// <summary>
        /// A copy of the sample service data in folder; returns its earnie32 update's folder.
        /// </summary>
        internal static string CopyData(string folder)
        {
            foreach (string file in Directory.GetFiles(Services.SampleData, "*", SearchOption.AllDirectories))
            {
                // Removing the data folder's length plus one separator leaves the relative path.
                // For example, SampleData + "/updates/x" becomes "updates/x" under folder, which
                // ends in "/".
                string copy = folder + file.Substring(Services.SampleData.Length + 1);
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            return folder + "updates/earnie32/1.1.0.0/";
        }

        /// <summary>
        /// Puts the product stand-in in the product folder; Started then gives its started.log.
        /// </summary>
        private static void Product(TempFolder product)
        {
            File.Copy(ProgramRun.Folder + "Payroll.exe", product.Path + "Payroll.exe");
        }

        internal static string Started(TempFolder product)
        {
            // The product starts in its own process, so this waits up to 100 × 100 ms, about ten
            // seconds, for its log. It returns an empty string if the log never appears.
            for (int i = 0; i < 100 && !File.Exists(product.Path + "started.log"); i++)
            {
                Thread.Sleep(100);
            }
            return File.Exists(product.Path + "started.log") ? File.ReadAllText(product.Path + "started.log") : "";
        }

        /// <summary>
        /// A download job of the sample update's file (or of the file at url), paused as the user
        /// left it.
        /// </summary>
        private static void PausedDownload(UpdateConfig config, string url = null)
        {
            UpdateCollection updates = new UpdateCollection();
            // By default the job downloads from a file: URI of the sample update folder, so no
            // service is needed.
            updates.Url = url ?? new Uri(Services.SampleData + "/updates/earnie32/1.1.0.0/").AbsoluteUri;
            updates.AddFile(new UpdateFile { Name = "[appDir]\\TaxTables.dat", Url = "TaxTables.dat.zip" });
            // Constructing a Downloader with the updates creates the job. The instance is not
            // kept.
            new Downloader(ref config, ref updates);
            // A Downloader built from the config alone finds the same job, which must be
            // suspended.
            Assert.Equal(BitsJobState.SUSPENDED, new Downloader(ref config).GetState());
        }

        [Fact]
        public void PlainStartShowsTheMessageRefreshesTheLicenceAndStartsTheProduct()
        {
            // This run marks the message read in the program folder's own messages file, so the
            // file is saved here and written back in finally.
            string messages = File.ReadAllText(ProgramRun.Folder + "downloads/messages.xml");
            using (Settings settings = new Settings())
            using (TempFolder product = new TempFolder())
            using (Services services = new Services(Services.SampleData))
            {
                try
                {
                    Earnie32(settings, product, services);
                    Product(product);
                    // "No" on the plain start's prompt means the version is not offered again
                    ProgramRun.Main(new[] { "New tax year", "OK", "is available", "No" });

                    // The message is the first window, before the update prompt.
                    Assert.Contains("New tax year", ProgramRun.Seen[0]);
                    Assert.True(((Message)new MessageCollection(ProgramRun.Folder + "downloads/messages.xml")["1001"]).Read);
                    Assert.Contains("Error checking license", ProgramRun.Log());
                    Assert.Contains("Updates to download found, version: 1.1.0.0", ProgramRun.Log());
                    // Answering "No" saved the offered version as ignored.
                    Assert.Equal("1.1.0.0", new UpdateConfig().IgnoreVersion);
                    Assert.StartsWith("Payroll.exe", Started(product));
                    // The program also started another executable, recorded in the program
                    // folder's started.log.
                    Assert.StartsWith("EnvironmentSettings.exe", ProgramRun.Started());
                }
                finally
                {
                    File.WriteAllText(ProgramRun.Folder + "downloads/messages.xml", messages);
                }
            }
        }

        [Fact]
        public void PlainStartWithoutSerialNumberOnlyStartsTheProduct()
        {
            using (Settings settings = new Settings())
            using (TempFolder product = new TempFolder())
            {
                settings.Load("productName", "earnie32", "applicationPath", product.Path, "updateUrl", "", "messageUrl", "");
                Product(product);
                // No answers are given, so any window would be closed and recorded, and Seen must
                // stay empty.
                ProgramRun.Main(new string[0]);

                Assert.Empty(ProgramRun.Seen);
                Assert.Contains("Serial number not found", ProgramRun.Log());
                Assert.DoesNotContain("Checking if updates available", ProgramRun.Log());
                Assert.StartsWith("Payroll.exe", Started(product));
            }
        }

        [Fact]
        public void ManualCheckDownloadsTheNewerVersion()
        {
            using (Settings settings = new Settings())
            using (TempFolder product = new TempFolder())
            using (Services services = new Services(Services.SampleData))
            {
                UpdateConfig config = Earnie32(settings, product, services);
                // "Yes" accepts the update, and "OK" closes the completion notice.
                ProgramRun.Main(new[] { "is available", "Yes", "download complete", "OK" }, "manual");

                Assert.Contains("download complete", string.Join("|", ProgramRun.Seen));
                // The update record is reloaded through the config, to check what the run saved.
                UpdateCollection updates = new UpdateCollection(ref config);
                Assert.Equal("1.1.0.0", updates.Version);
                Assert.True(updates.DownloadComplete);
                Assert.True(File.Exists(product.Path + "downloads/TaxTables.dat.zip"));

                // The next manual check only announces the download for the next start
                ProgramRun.Main(new[] { "download complete", "OK" }, "manual");
                // With the download already complete, the second check only says it will be
                // installed.
                Assert.Contains("installed automatically next time", string.Join("|", ProgramRun.Seen));
                Assert.Contains("Updates to install found, version: 1.1.0.0", ProgramRun.Log());
            }
        }

        [Fact]
        public void ManualCheckWithNoNewerVersionSaysSo()
        {
            using (Settings settings = new Settings())
            using (TempFolder product = new TempFolder())
            using (Services services = new Services(Services.SampleData))
            {
                Earnie32(settings, product, services);
                settings.Load("version", "1.1.0.0", "defaultVersion", "1.1.0.0");
                ProgramRun.Main(new[] { "not available at this time", "OK" }, "manual");

                Assert.Contains("not available at this time", string.Join("|", ProgramRun.Seen));
            }
        }

        [Theory]
        [InlineData("false")]
        [InlineData("true")]
        public void ManualCheckRespectsAnotherPCsUpdate(string installed)
        {
            using (Settings settings = new Settings())
            using (TempFolder product = new TempFolder())
            using (Services services = new Services(Services.SampleData))
            {
                UpdateConfig config = Earnie32(settings, product, services);
                // An update record owned by another PC. Its downloaded and installed flags both
                // follow the theory parameter.
                File.WriteAllText(Functions.GetUpdateFile(ref config), "<updates><update pcName=\"OTHER-PC\" version=\"1.1.0.0\" url=\"\" isDownloaded=\"" + installed +
                    "\" isInstalled=\"" + installed + "\"><file name=\"[appDir]\\TaxTables.dat\" url=\"TaxTables.dat.zip\" /></update></updates>");
                ProgramRun.Main(new[] { "another computer", "OK" }, "manual");

                if (installed == "true")
                {
                    // Installed there: this PC only records the version
                    Assert.Empty(ProgramRun.Seen);
                    Assert.Equal("1.1.0.0", new UpdateConfig().Version);
                }
                else
                {
                    // Not installed there: the user is told, and the version stays as it was.
                    Assert.Contains("already being downloaded on another computer", string.Join("|", ProgramRun.Seen));
                    Assert.Equal("1.0.0.0", new UpdateConfig().Version);
                }
                // In both cases the program does not go on to fetch the latest version.
                Assert.DoesNotContain("Getting latest version", ProgramRun.Log());
                // In both cases, no download job is left for this config; the Downloader reports
                // ERROR.
                Assert.Equal(BitsJobState.ERROR, new Downloader(ref config).GetState());
            }
        }

        [Fact]
        public void ManualCheckDontShowAgainIgnoresTheVersion()
        {
            using (Settings settings = new Settings())
            using (TempFolder product = new TempFolder())
            using (TempFolder data = new TempFolder())
            {
                // The copy lets this test change the update without touching the shared sample
                // data.
                string update = CopyData(data.Path);
                // Adds a custom title and text with placeholders, plus the don't-show-again
                // option, to the update element.
                File.WriteAllText(update + "update.xml", File.ReadAllText(update + "update.xml").Replace("<update ",
                    "<update updateTitle=\"Tax year\" updateText=\"[ProductName] [Version] is ready.\" allowDontShowAgain=\"Y\" yesButton=\"Yes\" noButton=\"No\" "));
                using (Services services = new Services(data.Path))
                {
                    Earnie32(settings, product, services);
                    // Both pairs use the same key. The first ticks the box named by the answer and
                    // goes on, so the second pair's "No" closes the prompt.
                    ProgramRun.Main(new[] { "Payroll 1.1.0.0 is ready.", "Don't show this message again", "Payroll 1.1.0.0 is ready.", "No" }, "manual");

                    Assert.Equal("1.1.0.0", new UpdateConfig().IgnoreVersion);
                }
            }
        }

        [Fact]
        public void ManualCheckWithoutUpdateServiceShowsTheConnectionFailure()
        {
            using (Settings settings = new Settings())
            using (TempFolder product = new TempFolder())
            {
                using (Services services = new Services(Services.SampleData))
                {
                    Earnie32(settings, product, services);
                }
                ProgramRun.Main(new[] { "Connection Failure", "OK" }, "manual");

                string seen = string.Join("|", ProgramRun.Seen);
                Assert.Contains("Cannot connect to the BRAROZO Web Service", seen);
                Assert.Contains("support@example.com", seen);
            }
        }

        [Fact]
        public void FailedDownloadIsReportedAndItsRecordDeleted()
        {
            using (Settings settings = new Settings())
            using (TempFolder product = new TempFolder())
            using (TempFolder data = new TempFolder())
            {
                // Removing the zip from the copied data makes the download fail.
                File.Delete(CopyData(data.Path) + "TaxTables.dat.zip");
                using (Services services = new Services(data.Path))
                {
                    UpdateConfig config = Earnie32(settings, product, services);
                    ProgramRun.Main(new[] { "is available", "Yes", "has failed to download", "OK" }, "manual");

                    string seen = string.Join("|", ProgramRun.Seen);
                    Assert.Contains("Download Failed", seen);
                    Assert.Contains("support@example.com", seen);
                    // The failed download's update record is gone, so the version reads empty.
                    Assert.Equal("", new UpdateCollection(ref config).Version);
                    Assert.Equal(BitsJobState.ERROR, new Downloader(ref config).GetState());
                }
            }
        }

        [Fact]
        public void ClearCancelsThePausedDownload()
        {
            using (Settings settings = new Settings())
            using (TempFolder product = new TempFolder())
            {
                // No service is needed, because clear works only on the local job.
                UpdateConfig config = settings.Load("productName", "earnie32", "applicationPath", product.Path, "downloadPath", product.Path + "downloads/");
                PausedDownload(config);
                try
                {
                    ProgramRun.Main(new[] { "clear all current downloads", "Yes", "Downloads cleared", "OK" }, "clear");

                    Assert.Contains("Downloads cleared", string.Join("|", ProgramRun.Seen));
                    // After clearing, no job is found, and the state reads ERROR.
                    Assert.Equal(BitsJobState.ERROR, new Downloader(ref config).GetState());
                }
                finally
                {
                    // Cancels any job still left, so an assert that fails does not leave a
                    // download behind.
                    new Downloader(ref config).CancelDownload();
                }
            }
        }

        /// <summary>
        /// Runs "manual", which offers to resume the paused download, and clicks the download
        /// window's tray menu items in turn; returns whether the tray icon was gone when the
        /// window closed.
        /// </summary>
        private static bool RunWithTrayMenu(string[] answers, params string[] items)
        {
            // Set by the FormClosed handler on the program's thread, and read only after the
            // clicker has been joined.
            bool iconGoneAtClose = false;
            Thread clicker = new Thread(() =>
            {
                DownloadForm form = null;
                // Waits up to 300 × 100 ms, about thirty seconds, for the download window to have
                // a handle.
                for (int i = 0; i < 300 && form == null; i++)
                {
                    Thread.Sleep(100);
                    try
                    {
                        form = Application.OpenForms.OfType<DownloadForm>().FirstOrDefault(f => f.IsHandleCreated);
                    }
                    catch (InvalidOperationException)
                    {
                        // A window opened or closed meanwhile
                    }
                }
                if (form == null)
                {
                    // No window appeared, so the method returns false.
                    return;
                }
                // The tray icon is a private field of the form, read through reflection.
                NotifyIcon icon = (NotifyIcon)typeof(DownloadForm).GetField("nfiStatus", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
                bool iconGone = false;
                // The handlers are attached on the form's own thread.
                form.Invoke((MethodInvoker)(() =>
                {
                    icon.Disposed += (sender, e) => iconGone = true;
                    // True only if the icon was disposed before the form closed.
                    form.FormClosed += (sender, e) => iconGoneAtClose = iconGone;
                }));
                foreach (string item in items)
                {
                    // Each menu click waits a second, so the window can act on the previous click.
                    Thread.Sleep(1000);
                    // The click runs on the form's thread. Menu text is matched with mnemonic
                    // ampersands removed.
                    form.BeginInvoke((MethodInvoker)(() => icon.ContextMenuStrip.Items.Cast<ToolStripItem>().First(m => m.Text.Replace("&", "") == item).PerformClick()));
                }
            });
            // The clicker starts first and waits for the window, while Main blocks until the
            // program ends.
            clicker.Start();
            ProgramRun.Main(answers, "manual");
            clicker.Join();
            return iconGoneAtClose;
        }

        [Fact]
        public void TrayMenuExitPausesAndCancelEndsTheDownloadBothRemovingTheTrayIcon()
        {
            using (Settings settings = new Settings())
            using (TempFolder product = new TempFolder())
            using (SlowServer server = new SlowServer())
            {
                UpdateConfig config = settings.Load("productName", "earnie32", "applicationPath", product.Path, "downloadPath", product.Path + "downloads/");
                // The slow server keeps the download in progress, so the tray menu can act on a
                // live job.
                PausedDownload(config, server.Url);
                try
                {
                    // Pause and then Exit, confirming the resume offer and the exit.
                    Assert.True(RunWithTrayMenu(new[] { "continue downloading", "Yes", "want to exit", "Yes" }, "Pause", "Exit"));
                    // Exit after pausing leaves the job suspended, ready to resume.
                    Assert.Equal(BitsJobState.SUSPENDED, new Downloader(ref config).GetState());

                    // A second run resumes the job, and Cancel ends it after confirmation.
                    Assert.True(RunWithTrayMenu(new[] { "continue downloading", "Yes", "want to cancel", "Yes", "Download cancelled", "OK" }, "Cancel"));
                    Assert.Contains("Download cancelled", string.Join("|", ProgramRun.Seen));
                    // After cancelling, no job is found, and the state reads ERROR.
                    Assert.Equal(BitsJobState.ERROR, new Downloader(ref config).GetState());
                }
                finally
                {
                    new Downloader(ref config).CancelDownload();
                }
            }
        }

        [Fact]
        public void SecondCopyResumesThePausedDownloadAndStartsTheProduct()
        {
            using (Settings settings = new Settings())
            using (TempFolder product = new TempFolder())
            {
                UpdateConfig config = settings.Load("productName", "earnie32", "applicationPath", product.Path, "downloadPath", product.Path + "downloads/");
                Product(product);
                PausedDownload(config);
                // Program counts the processes named as itself; under Mono another process's name
                // is its executable's file name, so this is the copy already running.
                string firstCopy = product.Path + Process.GetCurrentProcess().ProcessName;
                // A copy of /bin/sleep is given the current process's name, so a process with that
                // name already exists.
                File.Copy("/bin/sleep", firstCopy);
                // Sleeps for 120 seconds, longer than the program's run.
                using (Process first = Process.Start(firstCopy, "120"))
                {
                    try
                    {
                        // "Yes" accepts the offer to resume the paused download.
                        ProgramRun.Main(new[] { "continue downloading", "Yes" });
                    }
                    finally
                    {
                        first.Kill();
                    }
                }
                Downloader downloader = new Downloader(ref config);
                // Waits up to about ten seconds for the resumed job to finish transferring.
                for (int i = 0; i < 100 && downloader.GetState() != BitsJobState.TRANSFERRED; i++)
                {
                    Thread.Sleep(100);
                }
                // The state is read before the job is cancelled, so the assert below sees the
                // transfer and no job is left behind.
                BitsJobState state = downloader.GetState();
                downloader.CancelDownload();

                Assert.Contains("Already running", ProgramRun.Log());
                Assert.Equal(BitsJobState.TRANSFERRED, state);
                Assert.StartsWith("Payroll.exe", Started(product));
            }
        }

        [Fact]
        public void DownloadWindowPollsWithoutMakingANewIconEachTime()
        {
            using (Settings settings = new Settings())
            using (TempFolder product = new TempFolder())
            {
                UpdateConfig config = settings.Load("productName", "earnie32", "applicationPath", product.Path, "downloadPath", product.Path + "downloads/");
                PausedDownload(config);
                try
                {
                    // An empty collection: the form finds the paused job through the config.
                    UpdateCollection updates = new UpdateCollection();
                    // The tray icon is disposed explicitly, so it does not outlive the test.
                    using (DownloadForm form = new DownloadForm(ref config, ref updates))
                    using ((NotifyIcon)typeof(DownloadForm).GetField("nfiStatus", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form))
                    {
                        // UpdateProgress is private, so it is reached through reflection and
                        // called twice with nothing changed in between.
                        MethodInfo poll = typeof(DownloadForm).GetMethod("UpdateProgress", BindingFlags.Instance | BindingFlags.NonPublic);
                        poll.Invoke(form, null);
                        System.Drawing.Icon icon = form.Icon;
                        poll.Invoke(form, null);
                        // The same progress shows the same icon, not one made from a new handle
                        Assert.Same(icon, form.Icon);
                    }
                }
                finally
                {
                    new Downloader(ref config).CancelDownload();
                }
            }
        }
    }
}
