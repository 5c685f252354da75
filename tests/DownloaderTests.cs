/*
 * Downloader through the BITS stand-in: a file:// update is started, paused, found paused by a
 * second Downloader (as by the next run), resumed, transferred and completed into the download
 * folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace BRAROZO.Updates.Client.Tests
{
    /// <summary>
    /// Every class in the "Program folder" collection writes into the shared program folder, and
    /// xUnit never runs tests of the same collection in parallel, so these writes cannot interleave
    /// with those of the install and licence tests.
    /// </summary>
    [Collection("Program folder")]
    public class DownloaderTests
    {
        [Fact]
        public void PausedDownloadIsResumedByTheNextDownloader()
        {
            // GetCurrentFolder(true) ends in a separator here, because "bits" is appended
            // directly. Whether the folder already existed is noted first, so that the finally
            // block removes it only when this test made it and left it empty.
            string jobFolder = Functions.GetCurrentFolder(true) + "bits";
            bool hadJobFolder = Directory.Exists(jobFolder);
            using (TempFolder temp = new TempFolder())
            using (Settings settings = new Settings())
            {
                // The product name gets a fresh GUID in "N" form on each run, so the job that this
                // Downloader creates and the later ones look up belongs to this run alone.
                // Downloads go to the temporary folder's "downloads/" subfolder.
                UpdateConfig config = settings.Load("productName", "dltest" + Guid.NewGuid().ToString("N"), "downloadPath", temp.Path + "downloads/");
                try
                {
                    // The payload is 32 MiB of bytes from a Random seeded with 1, so every run
                    // writes the same content. The final byte comparison checks the whole
                    // transfer.
                    byte[] content = new byte[32 * 1024 * 1024];
                    new Random(1).NextBytes(content);
                    Directory.CreateDirectory(temp.Path + "server/2.0");
                    File.WriteAllBytes(temp.Path + "server/2.0/Payroll.exe", content);

                    UpdateCollection updates = new UpdateCollection();
                    updates.Url = new Uri(temp.Path + "server").AbsoluteUri;
                    UpdateFile file = new UpdateFile { Name = "[appDir]\\Payroll.exe", Url = "2.0/Payroll.exe" };
                    updates.AddFile(file);

                    // This constructor is given the updates and starts a job for them. Stopping it
                    // straight away must leave the job SUSPENDED rather than removed.
                    Downloader first = new Downloader(ref config, ref updates);
                    first.StartDownload();
                    first.StopDownload();
                    Assert.Equal(BitsJobState.SUSPENDED, first.GetState());

                    // This constructor gets no updates, so it can only report SUSPENDED by finding
                    // the job that the first Downloader left under the same config, as a later run
                    // would.
                    Downloader next = new Downloader(ref config);
                    Assert.Equal(BitsJobState.SUSPENDED, next.GetState());
                    next.StartDownload();
                    // The loop polls at most 600 times, 100 ms apart, which gives the transfer
                    // about 60 seconds. The assert that follows reports a timeout.
                    for (int i = 0; i < 600 && next.GetState() != BitsJobState.TRANSFERRED; i++)
                    {
                        Thread.Sleep(100);
                    }
                    Assert.Equal(BitsJobState.TRANSFERRED, next.GetState());
                    Assert.Equal(100, next.GetProgress());
                    // CompleteDownload is called only after TRANSFERRED and 100 percent, and it
                    // must leave the file in config.DownloadPath under the file's
                    // DownloadFileName.
                    next.CompleteDownload();

                    Assert.True(content.SequenceEqual(File.ReadAllBytes(config.DownloadPath + file.DownloadFileName)));
                    // The completed job is gone: a Downloader with no job reports ERROR
                    Assert.Equal(BitsJobState.ERROR, new Downloader(ref config).GetState());
                }
                finally
                {
                    // This cancels any job still left when an assert failed part way through. It
                    // goes through a new Downloader because the earlier ones are out of scope
                    // here.
                    new Downloader(ref config).CancelDownload();
                    if (!hadJobFolder && Directory.GetFiles(jobFolder).Length == 0)
                    {
                        Directory.Delete(jobFolder);
                    }
                }
            }
        }
    }
}
