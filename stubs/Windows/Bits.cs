/*
 * Stand-in for Windows' Background Intelligent Transfer Service (BITS), as the program calls it
 * through BitsManager, BitsJob, BitsJobList, BitsJobState and BG_JOB_PRIORITY.
 *
 * Each job is kept on disk as one XML file, "bits\<job id>.xml" in the program's folder
 * (AppDomain.CurrentDomain.BaseDirectory, shared by "Auto Update.exe" and "Auto Update
 * Updater.exe"), holding the product name, display name, state, priority, error text, the
 * process that runs its transfer and its files (remote URL, local name, size once known). So a
 * paused or unfinished job is found by the next run or by another process, as BITS does.
 *
 * A new job starts SUSPENDED. ResumeJob (of a SUSPENDED or ERROR job) starts the transfer on a
 * thread of the calling process: CONNECTING while the files' sizes are asked, then TRANSFERRING
 * while each file is downloaded (http, https or file URL) into "<local file>.bits.tmp", creating
 * the folder; the job ends TRANSFERRED, or ERROR with the exception's text. An unfinished
 * temporary file is continued with a byte range when the server answers one, otherwise it is
 * downloaded again. The transfer thread is a foreground thread, so, as with the BITS service, the
 * transfer goes on after the program's own work ends, until the job is transferred, suspended or
 * cancelled, and the process exits then. Other processes see the job's state from its file while
 * its process lives; a job left CONNECTING or TRANSFERRING by a process that has ended (killed) is
 * reported SUSPENDED, and ResumeJob continues it. SuspendJob stops the transfer (a transfer run by
 * another process stops within a second). CompleteJob moves the fully transferred files to their
 * local names and CancelJob deletes the temporary files; both remove the job's file, and the job
 * object then reports ACKNOWLEDGED or CANCELLED. A job with no files goes straight to TRANSFERRED.
 * The priority is only recorded. NONE, QUEUED and TRANSIENT_ERROR are never reported.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Xml;

namespace BRAROZO.Updates.Client
{
    /// <summary>
    /// State of a download job
    /// </summary>
    public enum BitsJobState
    {
        NONE,
        QUEUED,
        CONNECTING,
        TRANSFERRING,
        SUSPENDED,
        ERROR,
        TRANSIENT_ERROR,
        TRANSFERRED,
        ACKNOWLEDGED,
        CANCELLED
    }

    /// <summary>
    /// Priority of a download job
    /// </summary>
    public enum BG_JOB_PRIORITY
    {
        BG_JOB_PRIORITY_FOREGROUND,
        BG_JOB_PRIORITY_HIGH,
        BG_JOB_PRIORITY_NORMAL
    }

    /// <summary>
    /// Download jobs keyed by job id
    /// </summary>
    public class BitsJobList : Dictionary<Guid, BitsJob>
    {
    }

    /// <summary>
    /// Finds and creates the download jobs of a product
    /// </summary>
    public class BitsManager
    {
        private BitsJobList _jobs = new BitsJobList();

        public BitsManager(string productName)
        {
            GetJobs(productName, true);
        }

        /// <summary>
        /// Number of jobs in the current list
        /// </summary>
        public int JobCount
        {
            get { return _jobs.Count; }
        }

        /// <summary>
        /// The current list of jobs (ended jobs stay in it with their end state)
        /// </summary>
        public BitsJobList GetJobs()
        {
            return _jobs;
        }

        /// <summary>
        /// The jobs of a product; refresh reads them again from the job folder
        /// </summary>
        public BitsJobList GetJobs(string productName, bool refresh)
        {
            if (refresh)
            {
                _jobs = new BitsJobList();
                try
                {
                    if (Directory.Exists(BitsJob.JobFolder))
                    {
                        foreach (string file in Directory.GetFiles(BitsJob.JobFolder, "*.xml"))
                        {
                            BitsJob job = BitsJob.Load(file);
                            if ((job != null) && (job.ProductName == productName))
                            {
                                _jobs.Add(job.Id, job);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.LogError("Error reading download jobs: " + ex.Message);
                }
            }

            return _jobs;
        }

        /// <summary>
        /// Creates the product's next job, numbered after its existing ones, in the SUSPENDED state
        /// </summary>
        public BitsJob AddNextJob(string productName)
        {
            BitsJob job = new BitsJob(productName, productName + " " + (_jobs.Count + 1).ToString());
            job.Save();
            _jobs.Add(job.Id, job);
            return job;
        }
    }

    /// <summary>
    /// A download job: a list of files transferred together
    /// </summary>
    public class BitsJob
    {
        private class BitsFile
        {
            public string Url;
            public string LocalName;
            public long Size = -1;

            public string TempName
            {
                get { return LocalName + ".bits.tmp"; }
            }

            public long TempLength
            {
                get { return File.Exists(TempName) ? new FileInfo(TempName).Length : 0; }
            }

            public bool Transferred
            {
                get { return (0 <= Size) && File.Exists(TempName) && (TempLength == Size); }
            }
        }

        private static readonly object _lock = new object();
        private static Dictionary<Guid, BitsJob> _transfers = new Dictionary<Guid, BitsJob>();
        private static Process _currentProcess = Process.GetCurrentProcess();

        private Guid _id;
        private string _productName;
        private string _displayName;
        private BitsJobState _state = BitsJobState.SUSPENDED;
        private BG_JOB_PRIORITY _priority = BG_JOB_PRIORITY.BG_JOB_PRIORITY_NORMAL;
        private string _error = string.Empty;
        private int _ownerId;
        private long _ownerStart;
        private List<BitsFile> _files = new List<BitsFile>();
        private long _bytesTransferred;
        private long _bytesTotal;
        private Thread _thread;
        private volatile bool _stopping;

        internal BitsJob(string productName, string displayName)
        {
            _id = Guid.NewGuid();
            _productName = productName;
            _displayName = displayName;
        }

        private BitsJob(Guid id)
        {
            _id = id;
        }

        internal static string JobFolder
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bits"); }
        }

        private string JobFile
        {
            get { return Path.Combine(JobFolder, _id.ToString() + ".xml"); }
        }

        internal Guid Id
        {
            get { return _id; }
        }

        internal string ProductName
        {
            get { return _productName; }
        }

        public string DisplayName
        {
            get { return _displayName; }
        }

        public int FileCount
        {
            get { return _files.Count; }
        }

        /// <summary>
        /// State as of the last GetJobState or GetProgress
        /// </summary>
        public BitsJobState JobState
        {
            get { return _state; }
        }

        /// <summary>
        /// Bytes downloaded, as of the last GetProgress
        /// </summary>
        public long BytesTransferred
        {
            get { return _bytesTransferred; }
        }

        /// <summary>
        /// Sum of the file sizes known so far, as of the last GetProgress
        /// </summary>
        public long BytesTotal
        {
            get { return _bytesTotal; }
        }

        public void AddFile(string url, string localName)
        {
            lock (_lock)
            {
                Refresh();
                BitsFile file = new BitsFile();
                file.Url = url;
                file.LocalName = localName;
                _files.Add(file);
                Save();
            }
        }

        public void SetPriority(BG_JOB_PRIORITY priority)
        {
            lock (_lock)
            {
                Refresh();
                _priority = priority;
                Save();
            }
        }

        public BitsJobState GetJobState()
        {
            lock (_lock)
            {
                Refresh();
            }
            return _state;
        }

        public void GetProgress()
        {
            lock (_lock)
            {
                Refresh();
                _bytesTransferred = 0;
                _bytesTotal = 0;
                foreach (BitsFile file in _files)
                {
                    _bytesTransferred += file.TempLength;
                    if (0 <= file.Size)
                    {
                        _bytesTotal += file.Size;
                    }
                }
            }
        }

        public string GetError()
        {
            lock (_lock)
            {
                Refresh();
            }
            return _error;
        }

        /// <summary>
        /// Starts, or continues, the transfer of a suspended or failed job
        /// </summary>
        public void ResumeJob()
        {
            lock (_lock)
            {
                Refresh();
                if ((_state != BitsJobState.SUSPENDED) && (_state != BitsJobState.ERROR))
                {
                    return;
                }
                _state = BitsJobState.CONNECTING;
                _error = string.Empty;
                _ownerId = _currentProcess.Id;
                _ownerStart = ProcessStart(_currentProcess);
                Save();

                BitsJob transfer = Load(JobFile);
                transfer._thread = new Thread(transfer.Transfer);
                transfer._thread.IsBackground = false;
                _transfers[_id] = transfer;
                transfer._thread.Start();
            }
        }

        public void SuspendJob()
        {
            Thread thread;
            lock (_lock)
            {
                Refresh();
                if ((_state == BitsJobState.TRANSFERRED) || IsEnded())
                {
                    return;
                }
                thread = StopTransfer();
                _state = BitsJobState.SUSPENDED;
                _ownerId = 0;
                Save();
            }
            if (thread != null)
            {
                thread.Join(10000);
            }
        }

        /// <summary>
        /// Ends the job, moving its fully transferred files to their local names
        /// </summary>
        public void CompleteJob()
        {
            EndJob(BitsJobState.ACKNOWLEDGED);
        }

        /// <summary>
        /// Ends the job, deleting its partly downloaded files
        /// </summary>
        public void CancelJob()
        {
            EndJob(BitsJobState.CANCELLED);
        }

        private void EndJob(BitsJobState endState)
        {
            Thread thread;
            lock (_lock)
            {
                Refresh();
                if (IsEnded())
                {
                    return;
                }
                thread = StopTransfer();
            }
            if (thread != null)
            {
                thread.Join(10000);
            }

            lock (_lock)
            {
                foreach (BitsFile file in _files)
                {
                    if ((endState == BitsJobState.ACKNOWLEDGED) && file.Transferred)
                    {
                        if (File.Exists(file.LocalName))
                        {
                            File.Delete(file.LocalName);
                        }
                        File.Move(file.TempName, file.LocalName);
                    }
                    else if (File.Exists(file.TempName))
                    {
                        File.Delete(file.TempName);
                    }
                }
                if (File.Exists(JobFile))
                {
                    File.Delete(JobFile);
                }
                _state = endState;
            }
        }

        private bool IsEnded()
        {
            return (_state == BitsJobState.ACKNOWLEDGED) || (_state == BitsJobState.CANCELLED);
        }

        /// <summary>
        /// Tells this process's transfer of the job to stop; returns its thread
        /// </summary>
        private Thread StopTransfer()
        {
            BitsJob transfer;
            if (_transfers.TryGetValue(_id, out transfer))
            {
                transfer._stopping = true;
                _transfers.Remove(_id);
                return transfer._thread;
            }
            return null;
        }

        /// <summary>
        /// Reads the job's state again from its file. A job whose file has gone was ended by another
        /// process; a job left transferring by a process that has ended is reported SUSPENDED.
        /// </summary>
        private void Refresh()
        {
            if (IsEnded())
            {
                return;
            }
            if (!File.Exists(JobFile))
            {
                _state = BitsJobState.CANCELLED;
                return;
            }
            ReadFrom(JobFile);
            if (((_state == BitsJobState.CONNECTING) || (_state == BitsJobState.TRANSFERRING)) && !IsOwnerRunning())
            {
                _state = BitsJobState.SUSPENDED;
            }
        }

        private bool IsOwnerRunning()
        {
            if (_ownerId == _currentProcess.Id)
            {
                return _transfers.ContainsKey(_id);
            }
            try
            {
                using (Process owner = Process.GetProcessById(_ownerId))
                {
                    // The start time read for another process may differ by milliseconds
                    return Math.Abs(ProcessStart(owner) - _ownerStart) < TimeSpan.TicksPerSecond;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static long ProcessStart(Process process)
        {
            return process.StartTime.ToUniversalTime().Ticks;
        }

        /// <summary>
        /// Runs on the transfer thread, on its own copy of the job
        /// </summary>
        private void Transfer()
        {
            try
            {
                foreach (BitsFile file in _files)
                {
                    if (file.Size < 0)
                    {
                        file.Size = GetSize(file.Url);
                    }
                }
                _state = BitsJobState.TRANSFERRING;
                if (!SaveTransfer())
                {
                    return;
                }

                foreach (BitsFile file in _files)
                {
                    if (!file.Transferred)
                    {
                        if (!TransferFile(file))
                        {
                            return;
                        }
                        file.Size = file.TempLength;
                        if (!SaveTransfer())
                        {
                            return;
                        }
                    }
                }
                _state = BitsJobState.TRANSFERRED;
                SaveTransfer();
            }
            catch (Exception ex)
            {
                Log.LogError("Download job " + _displayName + " failed: " + ex.Message);
                _state = BitsJobState.ERROR;
                _error = ex.Message;
                SaveTransfer();
            }
            finally
            {
                lock (_lock)
                {
                    BitsJob transfer;
                    if (_transfers.TryGetValue(_id, out transfer) && (transfer == this))
                    {
                        _transfers.Remove(_id);
                    }
                }
            }
        }

        /// <summary>
        /// Asks the size of a remote file (HEAD for http); -1 when the server does not tell it
        /// </summary>
        private static long GetSize(string url)
        {
            try
            {
                WebRequest request = WebRequest.Create(url);
                if (request is HttpWebRequest)
                {
                    request.Method = "HEAD";
                }
                using (WebResponse response = request.GetResponse())
                {
                    return response.ContentLength;
                }
            }
            catch (WebException)
            {
                // The download itself reports a missing file
                return -1;
            }
        }

        /// <summary>
        /// Downloads one file into its temporary file; false when the transfer was stopped
        /// </summary>
        private bool TransferFile(BitsFile file)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file.LocalName)));
            long offset = file.TempLength;
            WebRequest request = WebRequest.Create(file.Url);
            if ((0 < offset) && (request is HttpWebRequest))
            {
                ((HttpWebRequest)request).AddRange(offset);
            }

            using (WebResponse response = request.GetResponse())
            {
                HttpWebResponse httpResponse = response as HttpWebResponse;
                bool append = (0 < offset) && (httpResponse != null) && (httpResponse.StatusCode == HttpStatusCode.PartialContent);
                using (Stream input = response.GetResponseStream())
                using (FileStream output = new FileStream(file.TempName, append ? FileMode.Append : FileMode.Create, FileAccess.Write))
                {
                    byte[] buffer = new byte[65536];
                    DateTime lastCheck = DateTime.Now;
                    int bytesRead;
                    while (0 < (bytesRead = input.Read(buffer, 0, buffer.Length)))
                    {
                        output.Write(buffer, 0, bytesRead);
                        if (_stopping)
                        {
                            return false;
                        }
                        if (1 <= (DateTime.Now - lastCheck).TotalSeconds)
                        {
                            output.Flush();
                            lastCheck = DateTime.Now;
                            if (!IsStillRunning())
                            {
                                return false;
                            }
                        }
                    }
                }
            }
            return !_stopping;
        }

        /// <summary>
        /// True while the job's file still says this process transfers it
        /// </summary>
        private bool IsStillRunning()
        {
            lock (_lock)
            {
                if (_stopping || !File.Exists(JobFile))
                {
                    return false;
                }
                BitsJob onDisk = Load(JobFile);
                return (onDisk != null) && (onDisk._ownerId == _ownerId) &&
                    ((onDisk._state == BitsJobState.CONNECTING) || (onDisk._state == BitsJobState.TRANSFERRING));
            }
        }

        /// <summary>
        /// Saves the transfer's progress unless the job was suspended or ended meanwhile
        /// </summary>
        private bool SaveTransfer()
        {
            lock (_lock)
            {
                if (!IsStillRunning())
                {
                    return false;
                }
                Save();
                return true;
            }
        }

        internal static BitsJob Load(string fileName)
        {
            try
            {
                BitsJob job = new BitsJob(new Guid(Path.GetFileNameWithoutExtension(fileName)));
                job.ReadFrom(fileName);
                return job;
            }
            catch (Exception ex)
            {
                Log.LogError("Error reading download job " + fileName + ": " + ex.Message);
                return null;
            }
        }

        private void ReadFrom(string fileName)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(fileName);
            XmlElement root = doc.DocumentElement;
            _productName = root.GetAttribute("product");
            _displayName = root.GetAttribute("name");
            _state = (BitsJobState)Enum.Parse(typeof(BitsJobState), root.GetAttribute("state"));
            _priority = (BG_JOB_PRIORITY)Enum.Parse(typeof(BG_JOB_PRIORITY), root.GetAttribute("priority"));
            _error = root.GetAttribute("error");
            _ownerId = int.Parse(root.GetAttribute("owner"));
            _ownerStart = long.Parse(root.GetAttribute("ownerStart"));
            _files.Clear();
            foreach (XmlElement node in root.SelectNodes("file"))
            {
                BitsFile file = new BitsFile();
                file.Url = node.GetAttribute("url");
                file.LocalName = node.GetAttribute("local");
                file.Size = long.Parse(node.GetAttribute("size"));
                _files.Add(file);
            }
        }

        /// <summary>
        /// Writes the job's file through a temporary file, so readers never see half of it
        /// </summary>
        internal void Save()
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("job");
            doc.AppendChild(root);
            root.SetAttribute("product", _productName);
            root.SetAttribute("name", _displayName);
            root.SetAttribute("state", _state.ToString());
            root.SetAttribute("priority", _priority.ToString());
            root.SetAttribute("error", _error);
            root.SetAttribute("owner", _ownerId.ToString());
            root.SetAttribute("ownerStart", _ownerStart.ToString());
            foreach (BitsFile file in _files)
            {
                XmlElement node = doc.CreateElement("file");
                node.SetAttribute("url", file.Url);
                node.SetAttribute("local", file.LocalName);
                node.SetAttribute("size", file.Size.ToString());
                root.AppendChild(node);
            }

            Directory.CreateDirectory(JobFolder);
            string tempFile = JobFile + "." + _currentProcess.Id.ToString() + ".tmp";
            doc.Save(tempFile);
            if (File.Exists(JobFile))
            {
                File.Replace(tempFile, JobFile, null);
            }
            else
            {
                File.Move(tempFile, JobFile);
            }
        }
    }
}
