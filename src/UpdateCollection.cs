/*
 * Reads one machine's view of an XML update list into a table of UpdateFile objects, tracks
 * progress flags across those files, and writes that progress back to the same XML. Load picks the
 * update elements that apply to the configured PC name and version, parses each file element, and
 * records whether an update belongs to, or is being downloaded on, another PC. Save and Delete
 * both find an update by its version attribute, so Version must be set, normally by Load, before
 * either is called. The overloads without arguments reuse the path Load resolved. Per-file state
 * changed through the status properties reaches disk only when Save runs.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Collections.Generic;


namespace BRAROZO.Updates.Client
{
	#region Update Collection

	/// <summary>
	/// Entries are keyed by UpdateFile.FileName, so two files with the same name, even from
	/// different update elements, keep only the last one added.
	/// </summary>
	public class UpdateCollection : Hashtable
	{

		#region Variables
		/// <summary>
		/// Load only sets _isInstalledOnAnotherPC and _isDownloadingOnAnotherPC to true and never
		/// clears them, so a second Load on the same instance keeps flags from the first.
		/// </summary>
		private bool _isCritical, _isExpired, _isInstalledOnAnotherPC, _isDownloadingOnAnotherPC, _requiresRestart;
		private string _pcName	 		= "";
		private string _url 	 		= "";
		private string _version  		= "";
		private string _updateFile 		= "";
		private string _linkDesc		= "";
		private string _linkURL	 		= "";
		/// <summary>
		/// Stays "0" when the update element has no updatetype attribute, and Save writes it back
		/// unchanged.
		/// </summary>
		private string _updateType = "0";
		#endregion
		
		#region Constructors
		public UpdateCollection()
		{
		}
		/// <summary>
		/// Resolves the update file path from config and loads it at once; failures inside Load are
		/// logged rather than thrown.
		/// </summary>
		public UpdateCollection(ref UpdateConfig config)
		{
			string updateFile = Functions.GetUpdateFile(ref config);
			this.Load(ref config, updateFile);
		}
		#endregion

		#region Methods
		
		#region Load
		
		public void Load(ref UpdateConfig config, string updateFile)
		{
		  XmlDocument doc = new XmlDocument();
		  try
		  {
			// Set before the loop because the selection tests compare against it, and Save later
			// writes it into new update elements.
			_pcName 	= config.PCName;
			
			// Replace the variable to get the update file name
			_updateFile = Functions.ReplaceFolderWildcards(updateFile);

			Log.LogEvent("Loading update file " + _updateFile + ", PCname: " + _pcName);

			// Load the file
			doc.Load(_updateFile);
			
			// Get the list of update keys														
			foreach (XmlNode version in doc.DocumentElement.SelectNodes("update"))
			{
				// An update is taken when it is not installed and its pcName, read with this PC's
				// name as the fallback, matches, or when it is installed, tied to a different PC
				// and newer than config.Version. Example: with config.Version "2.0.5", an
				// installed "2.1" update for another PC qualifies because System.Version compares
				// part by part and 1 > 0 in the minor part.
				if ((Functions.ReadAttribute(version, "isInstalled", "false") == "false" && Functions.ReadAttribute(version, "pcName", _pcName) == _pcName) ||
					(Functions.ReadAttribute(version, "isInstalled", "false") == "true" && Functions.ReadAttribute(version, "pcName", "") != _pcName && new Version(version.Attributes["version"].Value) > new Version(config.Version)))
				{
					// If several update elements qualify, these fields end up holding the last
					// one's values, while the files of all of them collect in the table.
					this.Version	 = version.Attributes["version"].Value.Trim();
					this.Url	 = version.Attributes["url"].Value.Trim();
					// isCritical is read without a fallback, so an update element lacking it
					// throws and the outer catch ends the whole load.
					this.IsCritical  = version.Attributes["isCritical"].Value.Trim() == "true";
					if (version.Attributes["linkdescription"] != null)
					{
						_linkDesc	 = version.Attributes["linkdescription"].Value.Trim();
					}
					if (version.Attributes["linkurl"] != null)
					{
						_linkURL	 = version.Attributes["linkurl"].Value.Trim();
					}
					if (version.Attributes["updatetype"] != null)
					{
						_updateType	 = version.Attributes["updatetype"].Value.Trim();
					}

					// Each file is parsed inside its own try, so a bad file element is logged and
					// skipped while the others still load.
					foreach (XmlNode file in version.SelectNodes("file"))
					{
						// Create the update file object
						UpdateFile newFile = new UpdateFile();
						try
						{
							newFile.Name			= file.Attributes["name"].Value.Trim();
							newFile.Url				= file.Attributes["url"].Value.Trim();
							// A size that is missing or not an integer throws here and skips this
							// file.
							newFile.Size			= Convert.ToInt32(file.Attributes["size"].Value.Trim());
							newFile.Action			= file.Attributes["action"].Value.Trim();
							newFile.Register		= Functions.ReadAttribute(file, "register", "false") == "true";
							newFile.Arguments		= Functions.ReadAttribute(file, "arguments", "");
							newFile.ExitSuccessCodes= Functions.ReadAttribute(file, "exitSuccessCodes", "");
							newFile.ExitRestartCodes= Functions.ReadAttribute(file, "exitRestartCodes", "");
							newFile.DotNetInstaller = Convert.ToDecimal(Functions.ReadAttribute(file, "dotNetInstaller", "0.0"), CultureInfo.InvariantCulture);
							newFile.Wait			= Functions.ReadAttribute(file, "wait", "false") == "true";
							
							// Known installer names get built-in arguments only when the arguments
							// attribute was empty or absent, so an explicit value always wins.
							// This string uses the pipe format parsed below.
							if (newFile.FileName.ToLower().Contains("dotnetfx40_full_x86_x64.exe") && newFile.Arguments == "")
							{
								newFile.Arguments = "args:/q /norestart|xrcd:3010,1641|.net:4.0|wait:true";
							}
							
							if (newFile.FileName.ToLower().Contains("permedit.exe") && newFile.Arguments == "")
							{
								// A major version above 5 selects the first form and 5 or below
								// the second; neither contains a pipe, so the string is kept as
								// is.
								if (Environment.OSVersion.Version.Major > 5)
									newFile.Arguments = "ltn:\"\\\"[appDir]\\.\\\"\" args:\"/grant Everyone:F /T\"";
								else
									newFile.Arguments = "ltn:\"\\\"[appDir]\\.\\\"\" args:\"/T /E /G Everyone:F\"";
							}
							
							// Pipe-separated key:value pairs override the values read above.
							// Example: "args:/q /norestart|xrcd:3010,1641|.net:4.0|wait:true"
							// yields Arguments "/q /norestart", ExitRestartCodes "3010,1641",
							// DotNetInstaller 4.0 and Wait true.
							if (newFile.Arguments.Contains("|"))
							{
								string[] args = newFile.Arguments.Split('|');
								foreach (string arg in args)
								{
									// The split stops at two parts so values may contain colons.
									// An entry with no colon leaves pair[1] out of range, and the
									// exception skips the whole file. Unknown keys are ignored.
									string[] pair = arg.Split(new[] { ':' }, 2);
									switch (pair[0].Trim().ToLower())
									{
										case "args":
											newFile.Arguments = pair[1].Trim();
											break;
										case "xscd":
											newFile.ExitSuccessCodes = pair[1].Trim();
											break;
										case "xrcd":
											newFile.ExitRestartCodes = pair[1].Trim();
											break;
										case ".net":
											newFile.DotNetInstaller = Convert.ToDecimal(pair[1].Trim(), CultureInfo.InvariantCulture);
											break;
										case "wait":
											// Convert.ToBoolean accepts "true" or "false" in any
											// case and throws on anything else.
											newFile.Wait = Convert.ToBoolean(pair[1].Trim());
											break;
									}
								}
							}
							
							// Is the file downloaded
							newFile.Downloaded	= file.Attributes["isDownloaded"].Value.Trim() == "true";
							// Is the file installed 
							newFile.Installed	= file.Attributes["isInstalled"].Value.Trim() == "true";
							// Finally add the file to the collection
							// If the update is for the server then add all the files otherwise just the ones that need install
							if (Functions.ReadAttribute(version, "pcName", _pcName) == config.PCName)
							{
								// Reached when the update's pcName equals config.PCName, which is
								// _pcName here, so every file is kept, including ones already
								// installed.
								Log.LogEvent("Adding server update file " + newFile.Name + ", Downloaded=" + (newFile.Downloaded ? "Yes" : "No") + ", Installed=" + (newFile.Installed ? "Yes" : "No"));
								AddFile(newFile);
							}
							else
							{
								// For an update tied to another PC, a file is kept when its name
								// does not start with "[appDir]", when it must be registered, or
								// when its action starts with "run". Only the first case leaves
								// Install true. Example: "[appDir]\lib.dll" with register="true"
								// is added with Install false.
								if ((Functions.ReadAttribute(version, "pcName", "") != config.PCName) && (!newFile.Name.StartsWith("[appDir]") || newFile.Register || newFile.Action.StartsWith("run")))
								{
									// Both branches set this flag, so any file of an update tied
									// to another PC marks the collection, even when no file is
									// added.
									_isInstalledOnAnotherPC	= true;
									newFile.Install = !newFile.Name.StartsWith("[appDir]");
									Log.LogEvent("Adding client update file " + newFile.Name + ", Downloaded=" + (newFile.Downloaded ? "Yes" : "No") + ", Installed=" + (newFile.Installed ? "Yes" : "No"));
									AddFile(newFile);
								}
								else
								{
									_isInstalledOnAnotherPC = true;
									Log.LogEvent("Not adding update file " + newFile.Name + ", Downloaded=" + (newFile.Downloaded ? "Yes" : "No") + ", Installed=" + (newFile.Installed ? "Yes" : "No"));
								}
							}
							
						}
						catch (Exception e)
						{
							Log.LogError("Error loading update file, Error: " + e.Message);
						}
						finally
						{
							newFile	= null;
						}
					}
				}
				else
				{
					// An update that failed the selection test but is not installed, belongs to
					// another PC and is newer than config.Version is treated as in progress
					// elsewhere, and its files are not loaded.
					if (Functions.ReadAttribute(version, "isInstalled", "false") == "false" && Functions.ReadAttribute(version, "pcName", "") != _pcName && new Version(version.Attributes["version"].Value) > new Version(config.Version))
					{
						Log.LogEvent("Update must be downloading on another pc");
						_isDownloadingOnAnotherPC = true;
					}
					else
						Log.LogEvent("Update version : " + version.Attributes["version"].Value.Trim() + " already installed");
				}
			}
		  }
		  catch (Exception e)
		  {
			// Failures outside the per-file try stop the loop here and keep whatever updates were
			// already read. These include a missing or malformed file, a missing url or version
			// attribute, and an unparsable version.
			Log.LogError("Error loading update files, Error: " + e.Message);
		  }
		  finally
		  {
			doc	= null;
		  }
		}
		#endregion
		
		#region Save
		public void Save()
		{
			this.Save(_updateFile);
		}
		/// <summary>
		/// When the file does not exist, a new document with an empty updates root is built and
		/// then saved.
		/// </summary>
		public void Save(string fileName)
		{
			XmlDocument doc	= new XmlDocument();
			bool saveFile = true;
			
			try
			{
				fileName			= fileName.Trim();

				// Load the xml file
				if (!File.Exists(fileName))
				{
					doc.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><updates></updates>");
				}
				else
				{
					doc.Load(fileName);
				}
				
				// Only the first update element whose version attribute equals _version is
				// touched.
				XmlNode version		= doc.DocumentElement.SelectSingleNode("update[@version='" + _version + "']");
				XmlAttribute attrib;
				
				// If this file not found then it is a new update to list the files
				if (version == null)
				{
					// All attributes come from the current fields. isDownloaded and isInstalled
					// take the collection-wide flags, which are true for an empty table because
					// zero of zero files matches Count.
					Log.LogEvent("Update version: " + _version + " not found, creating");
					
					version	= doc.CreateElement("update");

					// Set the PC Name
					attrib			= doc.CreateAttribute("pcName");
					attrib.Value 	= _pcName;
					version.Attributes.Append(attrib);

					// Set the download url path
					attrib			= doc.CreateAttribute("url");
					attrib.Value	= _url;
					version.Attributes.Append(attrib);
					
					// Add the version the update
					attrib			= doc.CreateAttribute("version");
					attrib.Value	= this.Version;
					version.Attributes.Append(attrib);
					
					attrib			= doc.CreateAttribute("updatetype");
					attrib.Value	= _updateType;
					version.Attributes.Append(attrib);
					
					attrib			= doc.CreateAttribute("isCritical");
					attrib.Value	= this.IsCritical ? "true" : "false";
					version.Attributes.Append(attrib);
					
					attrib			= doc.CreateAttribute("isDownloaded");
					attrib.Value	= this.DownloadComplete ? "true" : "false";
					version.Attributes.Append(attrib);

					attrib			= doc.CreateAttribute("isInstalled");
					attrib.Value	= this.InstallComplete ? "true" : "false";
					version.Attributes.Append(attrib);
					
					attrib			= doc.CreateAttribute("linkdescription");
					attrib.Value	= this.LinkDescription;
					version.Attributes.Append(attrib);
					
					attrib			= doc.CreateAttribute("linkurl");
					attrib.Value	= this.LinkURL;
					version.Attributes.Append(attrib);
					
					foreach (UpdateFile file in this.Values)
					{
						Log.LogEvent("Update file: " + file.Name + " creating");
						
						XmlNode f	= doc.CreateElement("file");
						
						attrib			= doc.CreateAttribute("name");
						attrib.Value	= file.Name;
						f.Attributes.Append(attrib);
						
						attrib			= doc.CreateAttribute("url");
						attrib.Value	= file.Url;
						f.Attributes.Append(attrib);
						
						attrib			= doc.CreateAttribute("size");
						// Written as a plain integer so Load's Convert.ToInt32 can read it back.
						attrib.Value	= file.Size.ToString("0");
						f.Attributes.Append(attrib);
						
						attrib			= doc.CreateAttribute("action");
						attrib.Value	= file.Action;
						f.Attributes.Append(attrib);
						
						attrib			= doc.CreateAttribute("register");
						attrib.Value	= file.Register ? "true" : "false";
						f.Attributes.Append(attrib);
						
						attrib			= doc.CreateAttribute("arguments");
						attrib.Value	= file.Arguments;
						f.Attributes.Append(attrib);

						attrib			= doc.CreateAttribute("wait");
						attrib.Value	= file.Wait ? "true" : "false";
						f.Attributes.Append(attrib);

						attrib			= doc.CreateAttribute("isDownloaded");
						attrib.Value	= file.Downloaded ? "true" : "false";
						f.Attributes.Append(attrib);
						
						attrib			= doc.CreateAttribute("isInstalled");
						attrib.Value	= file.Installed ? "true" : "false";
						f.Attributes.Append(attrib);
						
						attrib			= doc.CreateAttribute("exitSuccessCodes");
						attrib.Value	= file.ExitSuccessCodes;
						f.Attributes.Append(attrib);

						attrib			= doc.CreateAttribute("exitRestartCodes");
						attrib.Value	= file.ExitRestartCodes;
						f.Attributes.Append(attrib);

						attrib			= doc.CreateAttribute("dotNetInstaller");
						// With the invariant culture, "##0.0" writes 4 as "4.0" and 0 as "0.0",
						// matching the invariant parse in Load.
						attrib.Value	= file.DotNetInstaller.ToString("##0.0", CultureInfo.InvariantCulture);
						f.Attributes.Append(attrib);
						
						version.AppendChild(f);

						f			= null; 
					}

					doc.DocumentElement.AppendChild(version);
				}
				else
				{
					// An existing element is updated only when its pcName is this PC's name or
					// empty. For any other PC, saveFile turns false and the file is left as it
					// was.
					if (Functions.ReadAttribute(version, "pcName", "") == _pcName || Functions.ReadAttribute(version, "pcName", "") == "")
					{
						Log.LogEvent("Update version: " + _version + " found, updating");

						// No pc name in the file then it should be the server
						if (Functions.ReadAttribute(version, "pcName", "") == "")
						{
							// Set the PC Name
							attrib			= doc.CreateAttribute("pcName");
							attrib.Value 	= _pcName;
							// XmlAttributeCollection.Append replaces an attribute of the same
							// name, so an empty pcName is overwritten rather than duplicated.
							version.Attributes.Append(attrib);							
						}
						
						// Update all the status
						version.Attributes["isDownloaded"].Value	= this.DownloadComplete ? "true" : "false";
						// Direct indexing means an update element lacking isDownloaded or
						// isInstalled throws into the outer catch, and nothing is written.
						version.Attributes["isInstalled"].Value 	= this.InstallComplete ? "true" : "false";
						
						foreach (UpdateFile file in this.Values)
						{
							try
							{
								// Files are matched by url, not name. A file with no matching
								// element throws on the null node, which is logged, and the next
								// file is tried.
								XmlNode f 						= version.SelectSingleNode("file[@url='" + file.Url + "']");
								f.Attributes["isDownloaded"].Value = file.Downloaded ? "true" : "false";
								f.Attributes["isInstalled"].Value = file.Installed ? "true" : "false";
								f								= null;
							}
							catch (Exception e)
							{
								Log.LogEvent("Error Updating updates.xml: " + e.Message);
							}
						}
					}
					else
					{
						saveFile = false;
						Log.LogEvent("Update xml not saved as running as client, PC: " + _pcName);
					}
				}
				
				version	= null;
			
				// Force recreate of the file
				if (saveFile)
				{
					Log.LogEvent("Saving: " + fileName);
					// Writes a sibling copy first, such as "updates.xml.new", then deletes the
					// original and renames the copy over it. The delete is needed because
					// File.Move fails when the target exists.
					doc.Save(fileName + ".new");
					if (File.Exists(fileName))
					{
						Log.LogEvent("Deleting: " + fileName);
						File.Delete(fileName);
						Log.LogEvent("Deleted: " + fileName);
					}
					File.Move(fileName + ".new", fileName);
					Log.LogEvent("Saved: " + fileName);
				}
			}
			catch (Exception e)
			{
				Log.LogError("Error saving update file, Error: " + e.Message);
			}
			finally
			{
				doc	= null;
			}
		}
		#endregion

		#region Delete
		public bool Delete()
		{
			return this.Delete(_updateFile);
		}
		/// <summary>
		/// Removes the update element matching Version and saves in place, then empties the table
		/// whether or not the file existed. Fields such as Version and Url keep their values.
		/// Returns false only when an exception is caught.
		/// </summary>
		public bool Delete(string fileName)
		{
			XmlDocument doc	= new XmlDocument();
			
			try
			{
				Log.LogEvent("Deleting update version: " + _version);
				fileName			= fileName.Trim();
				
				// Only delete if the file exists
				if (File.Exists(fileName))
				{
					doc.Load(fileName);
					// Find the node to delete
					XmlNode version		= doc.DocumentElement.SelectSingleNode("update[@version='" + this.Version + "']");
					if (version != null)
						doc.DocumentElement.RemoveChild(version);
					version				= null;
					
					// Save the document
					doc.Save(fileName);
				}
				// Remove only this update from the list of updates
				this.Clear();
				return true;
			}
			catch (Exception e)
			{
				Log.LogError("Error deleting update version: " + _version + System.Environment.NewLine + e.Message);
				return false;
			}
			finally
			{
				doc	= null;
			}
		}
		#endregion

		#region AddFile
		/// <summary>
		/// Removing first lets a file replace an earlier one with the same FileName, because
		/// Hashtable.Add throws on a duplicate key.
		/// </summary>
		public void AddFile(UpdateFile file)
		{
			// The update may already exist
			if (this.ContainsKey(file.FileName))
				this.Remove(file.FileName);
			
			// Add the file to the updates
			this.Add(file.FileName, file);
		}
		#endregion		
		#endregion

		#region Properties

		#region Update Details

		public string Url
		{
			get
			{
				return _url;
			}
			set
			{
				_url 	= value.Trim();
				if (!_url.EndsWith("/"))
				{
					_url	+= "/";
				}
			}
		}

		public string Version
		{
			get
			{
			return _version;
			}
			set
			{
			_version 	= value.Trim();
			}
		}

		public bool IsInstalledOnAnotherPC
		{
			get
			{
			return _isInstalledOnAnotherPC;
			}
			set
			{
			_isInstalledOnAnotherPC		= value;
			}
		}
		
		public bool IsDownloadingOnAnotherPC
		{
			get
			{
			return _isDownloadingOnAnotherPC;
			}
			set
			{
			_isDownloadingOnAnotherPC	= value;
			}
		}
		
		public string UpdateType
		{
			get
			{
			return _updateType;
			}
			set
			{
			_updateType	= value;
			}
		}

		public bool IsCritical
		{
			get
			{
				return _isCritical;
			}
			set
			{
				_isCritical	= value;
			}
		}

		/// <summary>
		/// Neither Load nor Save reads or writes this flag.
		/// </summary>
		public bool IsExpired
		{
			get
			{
			return _isExpired;
			}
			set
			{
			_isExpired	= value;
			}
		}

		public string LinkDescription
		{
			get
			{
				return _linkDesc;
			}
			set
			{
				_linkDesc = value.Trim();
			}
		}

		public string LinkURL
		{
			get
			{
				return _linkURL;
			}
			set
			{
				_linkURL = value.Trim();
			}
		}		
		
		#endregion
				
		#region Status
		
		#region Download		
		/// <summary>
		/// Counts downloaded files and compares the total with Count, so an empty table reports
		/// true. The setter marks every file as downloaded.
		/// </summary>
		public bool DownloadComplete
		{
			get
			{
				int count = 0;

				// Check each file and see if it has been downloaded
				foreach (UpdateFile file in this.Values)
				{
					if (file.Downloaded)
						count++;
				}
				
				return this.Count == count;
			}
			set
			{
				// Mark each file as downloaded
				foreach (UpdateFile file in this.Values)
				{
					if (!file.Downloaded)
						file.Downloaded	= true;
				}
			}
		}
		#endregion
		
		#region Backup
		/// <summary>
		/// Same counting rule as DownloadComplete, applied to BackedUp.
		/// </summary>
		public bool BackupComplete
		{
			get
			{
				int count = 0;

				// Check each file and see if it has been backed up
				foreach (UpdateFile file in this.Values)
				{
					if (file.BackedUp)
						count++;
				}
				
				return this.Count == count;
			}
			set
			{
				// Mark each file as backed up
				foreach (UpdateFile file in this.Values)
				{
					if (!file.BackedUp)
						file.BackedUp	= true;
				}
			}
		}
		#endregion

		#region RollBack
		/// <summary>
		/// True when no file is backed up, which also holds for an empty table. The setter clears
		/// every BackedUp flag, the reverse of BackupComplete.
		/// </summary>
		public bool RollBackComplete
		{
			get
			{
				int count = 0;

				// Check each file and see if it is no longer backed up
				foreach (UpdateFile file in this.Values)
				{
					if (!file.BackedUp)
						count++;
				}
				
				return this.Count == count;
			}
			set
			{
				// Clear the backed up flag of each file
				foreach (UpdateFile file in this.Values)
				{
					if (file.BackedUp)
						file.BackedUp	= false;
				}
			}
		}
		#endregion
		
		#region Install
		/// <summary>
		/// Same counting rule as DownloadComplete, applied to Installed. Save writes this value as
		/// the update's isInstalled.
		/// </summary>
		public bool InstallComplete
		{
			get
			{
				int count = 0;

				// Check each file and see if it has been installed
				foreach (UpdateFile file in this.Values)
				{
					if (file.Installed)
						count++;
				}
				
				return this.Count == count;
			}
			set
			{
				// Mark each file as installed
				foreach (UpdateFile file in this.Values)
				{
					if (!file.Installed)
						file.Installed	= true;
				}
			}
		}
		#endregion
		
		#region Delete
		
		/// <summary>
		/// Same counting rule as DownloadComplete, applied to Deleted.
		/// </summary>
		public bool DeleteComplete
		{
			get
			{
			int count = 0;
			
			// Check each file to see if has been deleted
			foreach (UpdateFile file in this.Values)
			{
			if (file.Deleted)
				count++;
			}
			
			return this.Count == count;
			}
			set
			{
			// Mark each file as deleted
			foreach (UpdateFile file in this.Values)
			{
			if (!file.Deleted)
				file.Deleted	= true;
			}
			}
		}
		
		#endregion
		
		#endregion

		#region File info
		
		/// <summary>
		/// Sums Size over all files as an int and returns 0 for an empty table.
		/// </summary>
		public int DownloadSize
		{
		get
		{
			int fileSize	= 0;

			foreach (UpdateFile file in this.Values)
			{
				fileSize	= fileSize + file.Size;
			}

			return fileSize;
		}
		}
		
		/// <summary>
		/// Divides DownloadSize by 1024 and raises anything below 0.1 to 0.1. Example: sizes
		/// totalling 51 give about 0.0498, which is reported as 0.1, while 2048 gives 2.0.
		/// </summary>
		public double DownloadSizeInMB
		{
		get
		{
			double fileSize = 0;

			try
			{
				fileSize	= Convert.ToDouble(this.DownloadSize) / 1024;
			}
			catch
			{
				fileSize	= 0;
			}
			
			// Anything below 0.1 MB just set to 0.1
			if (fileSize < 0.1)
			{
				fileSize	= 0.1;
			}

			return fileSize;
		}
		}
		
		#endregion

		#region Requires Restart

		/// <summary>
		/// Neither Load nor Save reads or writes this flag.
		/// </summary>
		public bool RequiresRestart
		{
			get
			{
				return _requiresRestart;
			}
			set
			{
				_requiresRestart	= value;
			}
		}
		#endregion
		
		#endregion

	}

	#endregion

}
