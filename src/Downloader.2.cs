/*
 * Manages one background transfer job (BITS) named after the configured product, through which
 * update files are downloaded into the configured download folder. Each constructor first looks
 * for an existing job with that display name; only the constructor taking an update collection
 * creates a job when none is found. Whenever a job is found or created, files from the collection
 * are queued unless already downloaded, already queued or resolving outside the download folder.
 * Callers then read state, error, progress and size text, and drive the job with start, stop,
 * cancel and complete, whose failures are only logged.
 */
using System;
using System.IO;

namespace BRAROZO.Updates.Client {
	public class Downloader {
	
		private Microsoft.Msdn.Samples.BITS.Manager _downloadManager;
		private Microsoft.Msdn.Samples.BITS.Job _job;
		private UpdateConfig _config;
		private UpdateCollection _updates;
		
		/// <summary>
		/// Only reuses an existing job and never creates one; with no collection set, no files are
		/// queued.
		/// </summary>
		public Downloader(ref UpdateConfig config) {
			_config = config;
			_downloadManager = new Microsoft.Msdn.Samples.BITS.Manager();

			this.GetJob();
		}
		
		public Downloader(ref UpdateConfig config, ref UpdateCollection updates) {
			_config = config;
			_updates = updates;
			_downloadManager = new Microsoft.Msdn.Samples.BITS.Manager();

			this.GetJob();
			// A job is created only when no job with the product name already exists.
			if (_job == null)
				this.CreateJob();
		}

		private void CreateJob() {

			Log.LogEvent( "Creating download job: " + _config.ProductName );
			_job = _downloadManager.CreateJob( _config.ProductName );

			if (_job != null) {
				Log.LogEvent( "Created download job: " + _config.ProductName );
				UpdateJobFiles();
			}
		}
		
		private void GetJob() {

			Log.LogEvent( "Checking for existing download job: " + _config.ProductName );

			// first, see if we already have a job defined for handling this product.
			foreach (Microsoft.Msdn.Samples.BITS.Job job in _downloadManager.GetListofJobs()) {
				// The first job whose display name equals the product name is reused.
				if (job.DisplayName == _config.ProductName) {
					Log.LogEvent( "Found existing download job: " + _config.ProductName );
					_job = job;
					UpdateJobFiles();
					break;
				}
			}
		}

		private void UpdateJobFiles() {
			if (_updates != null) {
				foreach (BRAROZO.Updates.Client.UpdateFile file in _updates.Values) {
					AddFile(file);
				}
			}
		}

		public void AddFile( BRAROZO.Updates.Client.UpdateFile file) {

			if (_job != null) {
				if (!file.Downloaded && file.DownloadFileName != string.Empty) {
					// The local name flattens the relative URL, so "a/b.zip" becomes DownloadPath
					// + "a_b.zip"; the remote name is the collection's base URL plus the same
					// relative URL.
					string localFile = _config.DownloadPath + file.Url.Replace( "/", "_" );
					string remoteFile = _updates.Url + file.Url;
					bool fileExists = false;

					if (!IsInDownloadFolder(localFile)) {
						Log.LogEvent( "Skipping download file outside the download folder, Local: " + localFile + ", Remote: " + remoteFile );
						return;
					}
					
					Log.LogEvent( "Checking for download file found, Local: " + localFile + ", Remote: " + remoteFile );
					foreach (Microsoft.Msdn.Samples.BITS.BITSFile queuedFile in _job.Files()) {
						// Compares trimmed local names exactly, so an already queued file is not
						// added twice.
						if (queuedFile.LocalName.Trim() == localFile) {
							Log.LogEvent( "Existing download file found, Local: " + queuedFile.LocalName + ", Remote: " + queuedFile.RemoteName );
							fileExists = true;
							break;
						}
					}

					if (!fileExists) {
						Log.LogEvent( "Adding download file, Local: " + localFile + ", Remote: " + remoteFile );
						_job.AddFile(localFile, remoteFile);
					}
				}
			}
		}
		
		private bool IsInDownloadFolder(string localFile) {
			try {
				// The folder a name appended to DownloadPath lands in must equal the resolved
				// folder of localFile; with DownloadPath "C:\dl\" and a URL "..\x" (only "/" is
				// replaced), localFile resolves to "C:\x", giving "C:\" against "C:\dl", so it is
				// refused. Paths that fail to resolve also return false.
				string baseFolder = Path.GetDirectoryName(Path.GetFullPath(_config.DownloadPath + "_"));
				string fileFolder = Path.GetDirectoryName(Path.GetFullPath(localFile));
				return baseFolder != null && string.Equals(baseFolder, fileFolder, StringComparison.OrdinalIgnoreCase);
			}
			catch (Exception) {
				return false;
			}
		}

		public Microsoft.Msdn.Samples.BITS.JobState GetState() {
			
			// A missing job is reported as an error state.
			if (_job == null)
				return Microsoft.Msdn.Samples.BITS.JobState.JobError;

			return _job.State;
		}

		public string GetError() {
			if (_job == null)
				return "No current job";

			// Returns an empty string unless the job is in the error state.
			if (_job.State != Microsoft.Msdn.Samples.BITS.JobState.JobError)
				return string.Empty;
		
			return _job.GetError().Description; // Get the error object
		}
		
		
		public int GetProgress() {
			int percent = 0;

			if (_job != null) {
			
				Microsoft.Msdn.Samples.BITS.JobProgress progress = _job.Progress; // get job progress object
			
				// Zero transferred gives 0 and transferred at or above total gives 100, so the
				// division below never divides by zero; 25 of 100 bytes gives 25.
				if (progress.BytesTransferred <= 0) {
					percent = 0;
				}
				else if (progress.BytesTotal <= progress.BytesTransferred) {
					percent = 100;
				}
				else {
					percent = (int)(((decimal)progress.BytesTransferred / progress.BytesTotal) * 100);
					if (percent > 100)
						percent = 100;
					if (percent <0)
						percent = 0;
				}

			}
			
			return percent;
		}

		private decimal ConvertBytesToMegabytes( decimal byteValue) {

			// Divides by 1024 × 1024.
			return byteValue / 1048576;
		}

		public string GetTransferredMessage() {
			string transferedMessage;
			if (_job == null) {
				transferedMessage = "No current downloads";
			} else {
				// For example 1572864 of 3145728 bytes gives "1.5/3.0 MB".
				decimal transferredMB = ConvertBytesToMegabytes(_job.Progress.BytesTransferred);
				string totalMB = ConvertBytesToMegabytes(_job.Progress.BytesTotal).ToString("0.0");			

				transferedMessage = transferredMB.ToString("0.0");
				transferedMessage += "/";
				transferedMessage += totalMB;
				transferedMessage += " MB";
			}

			return transferedMessage;
		}

		public void StartDownload() {
			try {
				// Any update type other than "0" gets high priority.
				if (_updates.UpdateType != "0") {
					_job.Priority = Microsoft.Msdn.Samples.BITS.JobPriority.High;
				} else {
					_job.Priority = Microsoft.Msdn.Samples.BITS.JobPriority.Normal;
				}
				_job.ResumeJob();
			}
			catch(Exception ex) {
				// Failures are logged and not passed to the caller, here and in the three methods
				// below.
				Log.LogEvent("Start Download Failed: " + ex.Message);
			}
		}

		public void StopDownload() {
			try {
				_job.Suspend();
			}
			catch(Exception ex) {
				Log.LogEvent("Stop Download Failed: " + ex.Message);
			}
		}

		public void CancelDownload() {
			try {
				_job.Cancel();
			}
			catch(Exception ex) {
				Log.LogEvent("Cancel Download Failed: " + ex.Message);
			}
		}

		public void CompleteDownload() {
			try {
				_job.Complete();
			}
			catch(Exception ex) {
				Log.LogEvent("Complete Download Failed: " + ex.Message);
			}
		}

	}

}
