/*
 * Installs a downloaded update set and undoes it on failure. InstallNow asks the user through
 * message boxes and a terms dialog. InstallUpdate then runs BackupFiles, InstallFiles and, on
 * failure, RollBackFiles, each walking the same UpdateFile entries and switching on their Action.
 * A backup is the existing file renamed with the current config.Version as a suffix, so rollback
 * only finds it while config.Version is unchanged; that is why the version is written only after
 * success. Errors collect through the inherited AddError and are logged and shown together by
 * ShowErrors.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.Win32;

namespace BRAROZO.Updates.Client
{
	internal class Installer : UpdateBase
	{
		
		#region " Constructors "
		/// <summary>
		/// Starts with an empty inherited error list, which ShowErrors later reports in full.
		/// </summary>
		public Installer()
		{
			_errors.Clear();
		}
		#endregion
		
		#region " Update Installer Functions "
		public bool UpdatesToInstall(ref UpdateCollection updates)
		{
			// An empty collection gives false even when its download is marked complete.
			bool returnValue = (updates.Count > 0 && updates.DownloadComplete);
			
			return returnValue;
		}
		
		public bool InstallNow(ref UpdateCollection updates, ref UpdateConfig config)
		{
			DialogResult result ;
			
			// Any UpdateType other than "0", or the critical flag, selects the critical wording;
			// both branches ask a Yes/No question.
			if (updates.UpdateType != "0" || updates.IsCritical) {
				result = MessageBox.Show("A critical update is ready for installation. Do you want to install version " + updates.Version.ToString() + " now ?", "Critical update ready for installation", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
			} else {
				result = MessageBox.Show("A new version of the software is ready for installation. Do you want to install version " + updates.Version.ToString() + " now ?", "Update ready for installation", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
			}
			
			// The extra restart prompt is asked at most once, and only when the collection holds
			// at least one file, the user answered Yes and the version equals this exact string;
			// its answer replaces the first one.
			foreach (object obj in  updates.Values) {
				UpdateFile updateFile = (UpdateFile)obj;
				
				if (result == DialogResult.Yes && updates.Version == "5.16.0.100"){
					result = MessageBox.Show("This update may require a restart," + Environment.NewLine + Environment.NewLine + "Do you want to Continue ?", "Update ready for installation", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);
					break;
				}
			}
			
			// The terms dialog appears only after every earlier prompt got Yes, and its own result
			// decides the return value.
			if (result == DialogResult.Yes) {
				result = new AutoTermsForm(updates.Url, updates, config).ShowDialog();
			}
			
			return (result == DialogResult.Yes);
		}
		
		/// <summary>
		/// Backup, install and rollback must run in this order with config.Version untouched until
		/// install succeeds, because both backup and rollback build the backup name from it.
		/// </summary>
		public bool InstallUpdate(ref UpdateConfig config, ref UpdateCollection updates)
		{
			try {
				Progress.ShowMessage("Update Software", "Updating software Please Wait….");
				
				//Files to install
				
				if (BackupFiles(ref config, ref updates)) {
					if (InstallFiles(ref config, ref updates)) {
						// The saved InstallComplete flag is also what this method returns and what
						// decides whether ShowErrors runs.
						updates.InstallComplete = true;
						updates.Save();
						
						config.Version = updates.Version;
						config.IgnoreVersion = string.Empty;
						config.LastUpdated = DateTime.Now;
						config.Save(false);
						
						MessageBox.Show(config.ProductDescription + " update complete. You are now on version " + config.Version + ".", 
								        "Update Software", 
								        MessageBoxButtons.OK, 
								        MessageBoxIcon.Asterisk);
						
					} else {
						AddError("Install failed");
						// Rollback only restores files whose BackedUp flag was set by the backup
						// pass.
						RollBackFiles(ref config, ref updates);
					}
				} else {
					AddError("Backup failed");
					RollBackFiles(ref config, ref updates);
				}

			} catch (Exception ex) {
				// An exception here skips rollback entirely; it is only recorded, and the progress
				// message still closes in finally.
				AddError("Error installing update: " + ex.Message);
			} finally {
				Progress.CloseMessage();
			}
			
			// Every failure path ends here, so the user sees one combined message rather than one
			// per error.
			if (!updates.InstallComplete) {
				ShowErrors();
			}
			
			return (updates.InstallComplete);
		}
		
		/// <summary>
		/// Builds a heading plus one line per collected error, writes it to the log, then shows the
		/// same text.
		/// </summary>
		private void ShowErrors()
		{
			StringBuilder sb = new StringBuilder();
			
			sb.Append("Update installation failed" + Environment.NewLine + Environment.NewLine);
			
			foreach (string s in Errors) {
				sb.Append(s + Environment.NewLine);
			}
			
			Log.LogError(sb.ToString());
			
			MessageBox.Show(sb.ToString(), "Install Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			
			sb = null;
		}
		
		/// <summary>
		/// add, run and runnocopy entries need nothing saved, so they are marked backed up at once;
		/// delete and any other action rename the existing file. The result comes from the
		/// collection's BackupComplete, not from this loop.
		/// </summary>
		public bool BackupFiles(ref UpdateConfig config, ref UpdateCollection updates)
		{
			string fileName = string.Empty;
			
			if (config.Debug) {
				Progress.Message = "Backing up files...";
			}
			
			Log.LogEvent("Backing up files");
			
			foreach (UpdateFile file in  updates.Values) {
				try {
					switch (file.Action) {
						case "add":
							file.BackedUp = true;
							break;
						case "delete":
							file.BackedUp = BackupFile(ref config, file);
							break;
						case "run":
							file.BackedUp = true;
							break;
						case "runnocopy":
							file.BackedUp = true;
							break;
						default:
							file.BackedUp = BackupFile(ref config, file);
							break;
					}
				} catch (Exception ex) {
					AddError("Error backing up file " + fileName + Environment.NewLine + ex.Message);
					break;
				}
				
			}
			return (updates.BackupComplete);
		}
		
		private bool BackupFile(ref UpdateConfig config, UpdateFile file)
		{
			bool returnValue = false;
			
			if (file.FileName != string.Empty) {
				
				string fileName = Functions.ReplaceFolderWildcards(file.FileName);
				
				if (File.Exists(fileName) && file.Install) {
					try {
						
						
						string backupFileName = fileName + "." + config.Version;
						
						Log.LogEvent("Backing up file " + fileName + " to " + backupFileName);
						if (config.Debug) {
							Progress.Message = "Backing up files..." + Environment.NewLine + fileName;
						}
						
						// An older backup with the same name is removed first because File.Move
						// throws when the destination already exists.
						if (DeleteFile(ref config, backupFileName)) {
							// A registered COM file is unregistered before it is moved, while it
							// still sits at the path the registry points to.
							if (file.Register) {
								RegisterFile(ref config, fileName, false);
							}
							
							File.Move(fileName, backupFileName);
							Wait();
							// Success is judged by the backup's presence after the short wait.
							returnValue = File.Exists(backupFileName);
						} else {
							AddError("Error deleting backing up file : " + backupFileName);
						}
						
					} catch (Exception ex) {
						AddError("Error backing up file : " + fileName + Environment.NewLine + ex.Message);
					}
					
				} else {
					Log.LogEvent("Backing up file " + fileName + ", nothing to backup");
					returnValue = true;
				}
			} else {
				returnValue = true;
			}
			return returnValue;
		}
		
		/// <summary>
		/// run and runnocopy entries only have their flag cleared since nothing was renamed for
		/// them. Other entries get the inverse of RollBackFile, so a file that failed to restore
		/// keeps BackedUp true.
		/// </summary>
		public bool RollBackFiles(ref UpdateConfig config, ref UpdateCollection updates)
		{
			string fileName = string.Empty;
			
			if (config.Debug) {
				Progress.Message = "Rolling back files...";
			}
			
			Log.LogEvent("Rolling back files");
			
			foreach (UpdateFile file in  updates.Values) {
				try {
					if (file.BackedUp) {
						switch (file.Action) {
							case "add":
								file.BackedUp = !RollBackFile(ref config, file);
								break;
							case "delete":
								file.BackedUp = !RollBackFile(ref config, file);
								break;
							case "run":
								file.BackedUp = false;
								break;
							case "runnocopy":
								file.BackedUp = false;
								break;
							default:
								file.BackedUp = !RollBackFile(ref config, file);
								break;
						}
					}
				} catch (Exception ex) {
					AddError("Error rolling back file " + fileName + Environment.NewLine + ex.Message);
					break;
				}
				
			}
			return (updates.RollBackComplete);
		}
		
		/// <summary>
		/// When no backup exists under the version suffix, for example for an added file, this
		/// reports success and leaves whatever is at the target path in place.
		/// </summary>
		private bool RollBackFile(ref UpdateConfig config, UpdateFile file)
		{
			bool returnValue = false;
			
			if (file.FileName != string.Empty) {
				string fileName = Functions.ReplaceFolderWildcards(file.FileName);
				
				string backupFileName = fileName + "." + config.Version;
				
				if (File.Exists(backupFileName)) {
					try {
						
						Log.LogEvent("Rolling back file " + backupFileName + " to " + fileName);
						if (config.Debug) {
							Progress.Message = "Rolling back files..." + Environment.NewLine + backupFileName;
						}
						
						// The current file goes first because File.Move cannot overwrite; if
						// deletion fails, Move throws and the catch below records it.
						DeleteFile(ref config, fileName);
						File.Move(backupFileName, fileName);
						Wait();
								
						if (file.Register) {
							// The restored file is registered again after it is back at its own
							// path.
							RegisterFile(ref config, fileName, true);
						}
						
						// Success means the backup name is gone, i.e. the move went through.
						returnValue = !File.Exists(backupFileName);

					} catch (Exception ex) {
						AddError("Error rolling back file : " + fileName + Environment.NewLine + ex.Message);
					}
					
				} else {
					Log.LogEvent("Rolling back file " + fileName + ", nothing to roll back");
					returnValue = true;
				}
			} else {
				returnValue = true;
			}
			return returnValue;
		}
		
		/// <summary>
		/// Two passes: the first copies, adds or deletes every entry, the second runs run and
		/// runnocopy entries, so programs start only after all files are in place. Unlike backup,
		/// an exception is recorded and the loop goes on with the next file.
		/// </summary>
		public bool InstallFiles(ref UpdateConfig config, ref UpdateCollection updates)
		{
			string sourceFileName = "";
			string destinationFileName = "";
			
			if (config.Debug) {
				Progress.Message = "Installing files...";
			}
			
			foreach (UpdateFile file in  updates.Values) {
				try {
					// DownloadPath and DownloadFileName are joined by plain concatenation with no
					// separator added.
					sourceFileName = Functions.ReplaceFolderWildcards(config.DownloadPath + file.DownloadFileName);
					destinationFileName = Functions.ReplaceFolderWildcards(file.FileName);
					
					switch (file.Action) {
						case "add":
							file.Installed = AddFile(ref config, sourceFileName, destinationFileName, file.Install, file.Register);
							break;
						case "delete":
							file.Installed = DeleteFile(ref config, destinationFileName);
							break;
						case "run":
							file.Installed = UpdateFile(ref config, sourceFileName, destinationFileName, file.Install, file.Register);
							break;
						case "runnocopy":
							// runnocopy copies nothing and counts as installed only if the target
							// is already there.
							file.Installed = File.Exists(destinationFileName);
							break;
						default:
							file.Installed = UpdateFile(ref config, sourceFileName, destinationFileName, file.Install, file.Register);
							break;
					}
				} catch (Exception ex) {
					AddError("Error installing file " + sourceFileName + Environment.NewLine + ex.Message);
				}
			}
			
			string fileArguments;
			
			foreach (UpdateFile file in  updates.Values) {
				try {
					switch (file.Action) {
						case "run":
						case "runnocopy":
							// When a .NET version is named and already present, the run is skipped
							// and Installed keeps its first-pass value; otherwise only entries
							// installed in the first pass are run, from their destination path.
							if (file.DotNetVersion != DotNetFunctions.DotNetVersion.NoDotNet && DotNetFunctions.IsDotNetInstalled(file.DotNetVersion)) {
								Log.LogEvent(".Net " + DotNetFunctions.GetDotNetDescription(file.DotNetVersion) + " already installed");
							} else if (file.Installed ) {
								sourceFileName = Functions.ReplaceFolderWildcards(config.DownloadPath + file.DownloadFileName);
								destinationFileName = Functions.ReplaceFolderWildcards(file.FileName);
								fileArguments = Functions.ReplaceFolderWildcards(file.Arguments);
								file.Installed = RunFile(ref config, ref updates, destinationFileName, fileArguments, file.Wait, file.ExitSuccessCodes, file.ExitRestartCodes);
							}
							
							break;
					}
				} catch (Exception ex) {
					AddError("Error running file " + sourceFileName + Environment.NewLine + ex.Message);
				}
			}
			return (updates.InstallComplete);
		}
		
		/// <summary>
		/// add never overwrites: an existing destination counts as success and is left untouched.
		/// </summary>
		private bool AddFile(ref UpdateConfig config, string sourceFile, string destinationFile, bool install, bool register)
		{
			bool returnValue = false;
			
			if (File.Exists(destinationFile)) {
				returnValue = true;
			} else {
				Log.LogEvent("Adding file " + destinationFile);
				if (config.Debug) {
					Progress.Message = "Adding file(s)..." + Environment.NewLine + destinationFile;
				}

				returnValue = UpdateFile(ref config, sourceFile, destinationFile, install, register);
			}
			return returnValue;
		}
		
		/// <summary>
		/// A false from CreateFolder returns false without adding an error here. With install false
		/// no copy happens, but registration still runs and the result depends on the destination
		/// existing.
		/// </summary>
		private bool UpdateFile(ref UpdateConfig config, string sourceFile, string destinationFile, bool install, bool register)
		{
			bool returnValue = false;
			
			if (Functions.CreateFolder(destinationFile)) {
				try {
					if (install) {
						Log.LogEvent("Updating file " + destinationFile);
						if (config.Debug) {
							Progress.Message = "Updating file(s)..." + Environment.NewLine + destinationFile;
						}
						
						// The extension test is case-insensitive through ToLower; other files are
						// copied with overwrite.
						if (sourceFile.ToLower().EndsWith(".zip")) {
							UnzipFile(sourceFile, destinationFile);							
						} else {
							File.Copy(sourceFile, destinationFile, true);
						}
						Wait();
					} else {
						Log.LogEvent("Not updating file " + destinationFile);
					}
					
					if (register) {
						RegisterFile(ref config, destinationFile, true);
					}
						
					returnValue = FileCopied(sourceFile, destinationFile);
				} catch (Exception ex) {
					AddError("Error copying file: " + sourceFile + " to " + destinationFile + Environment.NewLine + ex.Message);
				}
			}
			
			return returnValue;
		}
		
		/// <summary>
		/// The result depends only on the destination existing.
		/// </summary>
		private bool FileCopied(string sourceFile, string destinationFile)
		{
			bool returnValue = false;
			
			if (File.Exists(destinationFile)) {
				returnValue = true;
			}
			
			return returnValue;
		}
		
		/// <summary>
		/// A missing file counts as deleted. After deleting, the short wait and the second
		/// existence check catch a file that is still present.
		/// </summary>
		private bool DeleteFile(ref UpdateConfig config, string fileName)
		{
			bool returnValue = false;
			
			if (File.Exists(fileName)) {
				try {
					Log.LogEvent("Deleting file " + fileName);
					if (config.Debug) {
						Progress.Message = "Deleting file(s)..." + Environment.NewLine + fileName;
					}
					File.Delete(fileName);
					Wait();
					if (File.Exists(fileName)) {
						AddError("Error deleting file: " + fileName + Environment.NewLine + "File still exists");
					} else {
						returnValue = true;
					}
				} catch (Exception ex) {
					AddError("Error deleting file: " + fileName + Environment.NewLine + ex.Message);
				}
			} else {
				returnValue = true;
			}
			
			return returnValue;
		}
		
		private void Wait()
		{
			// The default pause is 200 milliseconds.
			Wait(200);
		}
		
		
		/// <summary>
		/// Messages are pumped before and after the sleep so the progress window keeps painting
		/// while the UI thread waits.
		/// </summary>
		private void Wait(int sleepTime)
		{
			Application.DoEvents();
			System.Threading.Thread.Sleep(sleepTime);
			Application.DoEvents();
		}
		
		/// <summary>
		/// Runs regsvr32 on the quoted path, adding /s unless Debug is set and /u when
		/// unregistering. For unregistering, the path is first replaced by the registered path with
		/// the same file name. With UAC enabled it uses the runas verb, which needs UseShellExecute
		/// true. A nonzero exit code or a timeout is recorded but not thrown; exceptions are
		/// recorded and rethrown to the caller's handler.
		/// </summary>
		private void RegisterFile(ref UpdateConfig config, string fileName, bool register)
		{
			Process process = null;
			try {
				if (File.Exists(fileName)) {
					if (register == false) {
						fileName = GetRegisteredDLLFileName(fileName);
					}
					Log.LogEvent("Registering file " + fileName);
					process = new Process();
					process.StartInfo.FileName = "regsvr32.exe";
					
					string switches = "\"" + fileName + "\"";
					
					if (!config.Debug) {
						switches += " /s";
					}
					
					if (!register) {
						switches += " /u";
					}
					
					process.StartInfo.Arguments = switches;
					
					if (Functions.IsUACEnabled()) {
						process.StartInfo.Verb = "runas";
						process.StartInfo.UseShellExecute = true;
					} else {
						process.StartInfo.UseShellExecute = false;
					}
					
					process.Start();
					// -1 when it has not finished within 60 seconds
					int exitCode = process.WaitForExit(60000) ? process.ExitCode : -1;
					
					if (exitCode != 0) {
						if (config.Debug == true) {
							MessageBox.Show("Error " + (register ? "Registering" : "Unregistering") + " dll: " + fileName + Environment.NewLine + "Exit code: " + exitCode.ToString("0"));
						}
						AddError("Error " + (register ? "Registering" : "Unregistering") + " dll: " + fileName + ", exit code: " + exitCode.ToString("0"));
					} else {
						Log.LogEvent((register ? "Registered" : "Unregistered") + " file: " + fileName);
					}
					
					Wait();
				} else {
					Log.LogEvent("File not found to " + (register ? "Register" : "Unregister") + " file: " + fileName);
				}
			} catch (Exception ex) {
				AddError("Error " + (register ? "Registering" : "Unregistering") + " file: " + fileName + ", error: " + ex.Message);
				throw ex;
			} finally {
				if (process != null) {
					process.Dispose();
				}
				process = null;
			}
		}
		
		/// <summary>
		/// Scans every CLSID key under HKEY_CLASSES_ROOT and compares the file name of each
		/// InProcServer32 default value with the given one, ignoring case and surrounding spaces.
		/// The first match that exists on disk wins; with no match, the input path comes back
		/// unchanged.
		/// </summary>
		public static string GetRegisteredDLLFileName(string fileName)
		{
			string dllName = Path.GetFileName(fileName).Trim().ToLower();
			RegistryKey root = Registry.ClassesRoot.OpenSubKey("CLSID");
			foreach (string clsidKeyName in root.GetSubKeyNames()) {
				RegistryKey inprocKey = Registry.ClassesRoot.OpenSubKey("CLSID\\" + clsidKeyName + "\\InProcServer32");
				if (inprocKey != null) {
					try {
						// A key with no default value makes ToString throw, and the empty catch
						// just skips that key.
						string registeredFileName = inprocKey.GetValue(null).ToString();
						if (Path.GetFileName(registeredFileName.Trim()).ToLower() == dllName && File.Exists(registeredFileName)) {
							fileName = registeredFileName;
							// The key is closed here because the break skips the close below.
							inprocKey.Close();
							break;
						}
					} catch  {
					}
					
					inprocKey.Close();
				}
			}
			root.Close();
			return fileName;
		}
		
		/// <summary>
		/// Shell execute lets a document open in its associated program. Without wait, success
		/// means the start succeeded. With wait, the exit code is matched as a string against the
		/// comma lists; an empty restart list splits into a single empty entry, which never matches
		/// a numeric code.
		/// </summary>
		private bool RunFile(ref UpdateConfig config, ref UpdateCollection updates, string fileName, string arguments, bool wait, string exitSuccessCodes, string exitRestartCodes)
		{
			bool returnValue = false;
			try {
				Log.LogEvent("Running file " + fileName);
				if (config.Debug) {
					Progress.Message = "Running file(s)..." + Environment.NewLine + fileName;
				}
				Wait();
				
				if (File.Exists(fileName)) {
					try {
						Log.LogEvent("Running application: " + fileName);
						
						Process process = null;
						try {
							process = new Process();
							process.StartInfo.FileName = fileName;
							process.StartInfo.Arguments = arguments;
							process.StartInfo.UseShellExecute = true;
							

							process.Start();
							
							try {
								Functions.SetApplicationWindowToFront(process.ProcessName);
							} catch (InvalidOperationException) {
								// The program has already exited, or the shell opened the file in a
								// program that was running: there is no window of its own
							}
							
							if (wait) {
								string exitCode = "";
								
								process.WaitForExit();
								exitCode = process.ExitCode.ToString();
								
								Log.LogEvent("Finished application: " + fileName + ", Exit Code: " + exitCode );
								
								// The codes are comma lists, e.g. "3010,1641"; a restart code is a
								// success too, and with no success codes only 0 is
								if (Array.IndexOf(exitRestartCodes.Replace(" ", "").Split(','), exitCode) >= 0) {
									Log.LogEvent("Finished application: " + fileName + ", Restart Required");
									updates.RequiresRestart = true;
								} else if (Array.IndexOf((0 < exitSuccessCodes.Length ? exitSuccessCodes : "0").Replace(" ", "").Split(','), exitCode) < 0) {
									// The finally below still disposes the process on this early
									// return.
									return false;
								}
							}
							
							returnValue = true;
							
						} catch (Exception ex) {
							// Start failures are shown in a message box but not added to the error
							// list, so RunFile returns false with no entry for ShowErrors.
							MessageBox.Show("Failed to start " + fileName + Environment.NewLine + Environment.NewLine + "Error: " + ex.Message, "Auto Update", MessageBoxButtons.OK, MessageBoxIcon.Warning);
						} finally {
							if (process != null) {
								process.Dispose();
							}
							process = null;
						}
					} catch (Exception runException) {
						MessageBox.Show("Failed RunFile " + Environment.NewLine + Environment.NewLine + "Error: " + runException.Message, "Auto Update", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					}

				} else {
					AddError("Error running file: " + fileName + Environment.NewLine + "File not found");
				}

			} catch (Exception ex) {
				AddError("Error running file: " + fileName + Environment.NewLine + ex.Message);
			}
			
			return returnValue;

		}
		
		/// <summary>
		/// Decompresses the source as one GZip stream into the destination in 4 KB chunks, creating
		/// or truncating the output file; exceptions go to UpdateFile's handler.
		/// </summary>
		private void UnzipFile(string zipFileName, string fileName)
		{
			try {
				using (FileStream fileReader = new FileStream(zipFileName, FileMode.Open, FileAccess.Read)) {
					using (GZipStream unzipDecompress = new GZipStream(fileReader, CompressionMode.Decompress)) {
						using (FileStream fileWriter = new FileStream(fileName, FileMode.Create, FileAccess.Write)) {
							
							byte[] buffer = new byte[4096];
							int numRead;
							
							while ((numRead = unzipDecompress.Read(buffer, 0, buffer.Length)) != 0) {
								fileWriter.Write(buffer, 0, numRead);
							}
						}
					}
				}
			} catch (Exception ex) {
				throw ex;
			}
		}
		
		#endregion
	}
}
