/*
 * The update jobs run as the user starts them, against the web-service stand-in: manual check and
 * download, install, rollback, clear, a second copy resuming a paused download, self-update and
 * the plain start.
 */
using System;
using System.IO;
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
            LicenceDataTests.CreateDatabase(product.Path + "E32-sys.mdb", LicenceDataTests.Licensee +
                "INSERT INTO Licensee (LicenceCode, ExpiryDate) VALUES ('E32-1234', '2030-06-30 00:00:00');");
            return settings.Load(services.Settings(new[] { "productName", "earnie32", "applicationPath", product.Path,
                "downloadPath", product.Path + "downloads/", "version", "1.0.0.0", "defaultVersion", "1.0.0.0", "lastChecked", "" }));
        }

        [Fact]
        public void ManualCheckDownloadsTheNewerVersion()
        {
            using (Settings settings = new Settings())
            using (TempFolder product = new TempFolder())
            using (Services services = new Services(Services.SampleData))
            {
                UpdateConfig config = Earnie32(settings, product, services);
                ProgramRun.Main(new[] { "is available", "Yes", "download complete", "OK" }, "manual");

                Assert.Contains("download complete", string.Join("|", ProgramRun.Seen));
                UpdateCollection updates = new UpdateCollection(ref config);
                Assert.Equal("1.1.0.0", updates.Version);
                Assert.True(updates.DownloadComplete);
                Assert.True(File.Exists(product.Path + "downloads/TaxTables.dat.zip"));
            }
        }
    }
}
