/*
 * Manages the download of update files through background transfer jobs held by a BitsManager
 * created for the configured product name. The two-argument constructor spreads the update
 * collection over one or more jobs. Each file not yet downloaded is queued after a check that its
 * local path stays inside the download folder. Callers then drive all jobs together with the
 * Start, Stop, Cancel and Complete methods and poll the state, progress, message and error
 * methods, which merge per-job values into one result. Failures in the control methods are logged,
 * not thrown.
 */
using System;
using System.IO;

namespace BRAROZO.Updates.Client
{
    public class Downloader
    {
        private BitsManager _downloadManager;
        private UpdateConfig _config;
        private UpdateCollection _updates;

        /// <summary>
        /// Only queries the jobs that already exist for the product and discards the list; no job
        /// is created, so the other methods act only on jobs already present.
        /// </summary>
        public Downloader(ref UpdateConfig config)
        {
            _config = config;

            _downloadManager = new BitsManager(_config.ProductName);

            //Check for active jobs
            _downloadManager.GetJobs(_config.ProductName, true);
        }

        /// <summary>
        /// Jobs are created only when none exist for the product, so existing jobs are kept rather
        /// than duplicated, and the passed collection is then not queued.
        /// </summary>
        public Downloader(ref UpdateConfig config, ref UpdateCollection updates)
        {
            _config = config;
            _updates = updates;

            _downloadManager = new BitsManager(_config.ProductName);

            //Check for active jobs
            BitsJobList activeDownloads = _downloadManager.GetJobs(_config.ProductName, true);

            //Create a new job
            if (activeDownloads.Count == 0)
            {
                CreateJob();
            }
        }

        /// <summary>
        /// Starts a fresh job when none exists yet or the current one reports more than 90 files,
        /// so a large collection is split over several jobs. Each file then goes to AddFile, which
        /// may still skip it. A null collection does nothing.
        /// </summary>
        private void CreateJob()
        {
            Log.LogEvent("Creating download job(s) for: " + _config.ProductName);
            if (_updates != null)
            {
                BitsJob downloadJob = null;
                foreach (UpdateFile pUpdateFile in _updates.Values)
                {
                    if (downloadJob == null || 90 < downloadJob.FileCount)
                    {
                        Log.LogEvent("Creating new download job");
                        downloadJob = _downloadManager.AddNextJob(_config.ProductName);
                        Log.LogEvent("Created new download job: " + downloadJob.DisplayName);
                    }

                    AddFile(ref downloadJob, pUpdateFile);
                }
            }
        }

        /// <summary>
        /// Queues the file only when the job exists, the file is not marked downloaded and it has a
        /// download file name; each skip is logged and returns quietly. The local target is
        /// DownloadPath plus DownloadFileName, and the URL is the collection's Url plus the file's
        /// Url, both joined by plain concatenation with no separator added.
        /// </summary>
        public void AddFile(ref BitsJob job, UpdateFile file)
        {
            Log.LogEvent("Adding download file: " + file.ToString());
            if (job != null)
            {
                if (!file.Downloaded)
                {
                    if (file.DownloadFileName != string.Empty)
                    {
                        string localFile = _config.DownloadPath + file.DownloadFileName;
                        // A name such as ..\x.exe resolves outside the folder and is refused. A
                        // DownloadPath without a trailing separator, such as C:\dl, gives
                        // C:\dlx.exe, which is refused as well.
                        if (!IsInDownloadPath(localFile))
                        {
                            Log.LogError("Download file is outside the download folder: " + file.DownloadFileName);
                            return;
                        }
                        string url = _updates.Url + file.Url;
                        job.AddFile(url, localFile);
                        Log.LogEvent("Added download file");
                    }
                    else
                    {
                        Log.LogEvent("No file name to download?");
                    }
                }
                else
                {
                    Log.LogEvent("File aready downloaded");
                }
            }
            else
            {
                Log.LogError("Job doesnt exist, can't add file!");
            }
        }

        /// <summary>
        /// Resolves both paths to absolute form and accepts the file only if its full path starts
        /// with the folder path, ignoring case. An empty DownloadPath means the current directory,
        /// and any exception during resolution counts as outside.
        /// </summary>
        private bool IsInDownloadPath(string localFile)
        {
            try
            {
                string basePath = Path.GetFullPath(string.IsNullOrEmpty(_config.DownloadPath) ? "." : _config.DownloadPath);
                // The trailing separator stops a sibling such as C:\dl2\a.exe from matching the
                // base C:\dl.
                if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()) && !basePath.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
                {
                    basePath += Path.DirectorySeparatorChar;
                }
                string fullPath = Path.GetFullPath(localFile);
                return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// With zero jobs the result is ERROR. Otherwise the checks run in a fixed order: QUEUED,
        /// TRANSFERRING, TRANSFERRED, SUSPENDED and CANCELLED need every job in that state, while
        /// CONNECTING and ERROR need just one. A mix matching none, such as one job TRANSFERRED and
        /// one TRANSFERRING, gives TRANSIENT_ERROR.
        /// </summary>
        public BitsJobState GetState()
        {
            //No jobs??
            if (_downloadManager.JobCount == 0)
            {
                return BitsJobState.ERROR;
            }
            //Refresh jobState
            foreach (BitsJob job in _downloadManager.GetJobs().Values)
            {
                // Refreshes each job's JobState, which the overload below reads without
                // refreshing.
                job.GetJobState();
            }

            if (GetState(BitsJobState.QUEUED, true))
            {
                return BitsJobState.QUEUED;
            }
            else if (GetState(BitsJobState.CONNECTING, false))
            {
                return BitsJobState.CONNECTING;
            }
            else if (GetState(BitsJobState.TRANSFERRING, true))
            {
                return BitsJobState.TRANSFERRING;
            }
            else if (GetState(BitsJobState.TRANSFERRED, true))
            {
                return BitsJobState.TRANSFERRED;
            }
            else if (GetState(BitsJobState.SUSPENDED, true))
            {
                return BitsJobState.SUSPENDED;
            }
            else if (GetState(BitsJobState.CANCELLED, true))
            {
                return BitsJobState.CANCELLED;
            }
            else if (GetState(BitsJobState.ERROR, false))
            {
                return BitsJobState.ERROR;
            }
            else
            {
                return BitsJobState.TRANSIENT_ERROR;
            }
        }

        /// <summary>
        /// Folds the jobs with AND when requiresAll is true and with OR otherwise. The seed is
        /// requiresAll, so an empty list counts as all in the state but not any. Example: jobs
        /// QUEUED and ERROR give false for (QUEUED, true) and true for (ERROR, false).
        /// </summary>
        public bool GetState(BitsJobState state, bool requiresAll)
        {
            bool result = requiresAll;
            foreach (BitsJob job in _downloadManager.GetJobs().Values)
            {
                result = requiresAll ? result && (job.JobState == state) : result || (job.JobState == state);
            }

            return result;
        }

        /// <summary>
        /// Joins the error text of each job in ERROR with single spaces; the result is empty when
        /// no job is in ERROR.
        /// </summary>
        public string GetError()
        {
            if (_downloadManager.JobCount == 0)
            {
                return "No current job";
            }

            string error = "";

            foreach (BitsJob job in _downloadManager.GetJobs().Values)
            {
                if (job.JobState == BitsJobState.ERROR)
                {
                    error += job.GetError() + " ";
                }
            }

            return error.Trim();
        }

        /// <summary>
        /// Nothing transferred gives 0, and transferred at or above the total gives 100, which also
        /// keeps a zero total out of the division.
        /// </summary>
        public int GetProgress()
        {
            int progress = 0;
            decimal byteTransferred = 0;
            decimal byteTotal = 0;

            GetProgress(ref byteTransferred, ref byteTotal);

            if (byteTransferred <= 0)
            {
                progress = 0;
            }
            else if (byteTotal <= byteTransferred)
            {
                progress = 100;
            }
            else
            {
                // The int cast truncates: 2 of 3 bytes gives 66.67 and so 66.
                progress = (int)((byteTransferred / byteTotal) * 100);
                if (100 < progress)
                {
                    progress = 100;
                }
                else if (progress < 0)
                {
                    progress = 0;
                }
            }

            return progress;
        }

        /// <summary>
        /// Adds each job's refreshed counts onto the passed values without resetting them, so
        /// callers must start both at zero.
        /// </summary>
        public void GetProgress(ref decimal bytesTransferred, ref decimal bytesTotal)
        {
            foreach (BitsJob job in _downloadManager.GetJobs().Values)
            {
                job.GetProgress();
                bytesTransferred += job.BytesTransferred;
                bytesTotal += job.BytesTotal;
            }
        }

        private decimal ConvertBytesToMegabytes(decimal byteValue)
        {
            // 1048576 is 1024 times 1024; 5242880 bytes gives 5.
            return (byteValue / 1048576m);
        }

        public string GetTransferredMessage()
        {
            string message;

            if (_downloadManager.JobCount == 0)
            {
                message = "No current jobs";
            }
            else
            {
                decimal bytesTransferred = 0;
                decimal bytesTotal = 0;
                GetProgress(ref bytesTransferred, ref bytesTotal);

                decimal transMb = ConvertBytesToMegabytes(bytesTransferred);
                // For example, 13107200 of 41943040 bytes gives 12.5/40.0 MB.
                message = transMb.ToString("0.0") + "/" + ConvertBytesToMegabytes(bytesTotal).ToString("0.0") + " MB";
            }

            return message;
        }

        /// <summary>
        /// Debug mode uses foreground priority and otherwise high, set before each job is resumed.
        /// An exception ends the loop, leaving later jobs untouched, and is only logged.
        /// </summary>
        public void StartDownload()
        {
            try
            {
                foreach (BitsJob job in _downloadManager.GetJobs().Values)
                {
                    if (_config.Debug)
                    {
                        job.SetPriority(BG_JOB_PRIORITY.BG_JOB_PRIORITY_FOREGROUND);
                    }
                    else
                    {
                        //Set download behind the scenes
                        job.SetPriority(BG_JOB_PRIORITY.BG_JOB_PRIORITY_HIGH);
                    }

                    job.ResumeJob();
                }
            }
            catch (Exception e)
            {
                Log.LogEvent("Start Download Failed: " + e.Message);
            }
        }

        /// <summary>
        /// Suspends each job; a failure ends the loop and is only logged, as in StartDownload.
        /// </summary>
        public void StopDownload()
        {
            try
            {
                foreach (BitsJob job in _downloadManager.GetJobs().Values)
                {
                    job.SuspendJob();
                }
            }
            catch (Exception e)
            {
                Log.LogEvent("Stop Download Failed: " + e.Message);
            }
        }

        /// <summary>
        /// Cancels each job, with the same failure handling.
        /// </summary>
        public void CancelDownload()
        {
            try
            {
                foreach (BitsJob job in _downloadManager.GetJobs().Values)
                {
                    job.CancelJob();
                }
            }
            catch (Exception e)
            {
                Log.LogEvent("Cancel Download Failed: " + e.Message);
            }
        }

        /// <summary>
        /// Completes each job, with the same failure handling.
        /// </summary>
        public void CompleteDownload()
        {
            try
            {
                foreach (BitsJob job in _downloadManager.GetJobs().Values)
                {
                    job.CompleteJob();
                }
            }
            catch (Exception e)
            {
                Log.LogEvent("Complete Download Failed: " + e.Message);
            }
        }
    }
}
