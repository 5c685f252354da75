/*
 * Holds one file entry of an update: its source, how to run or register it, its exit codes, its
 * .NET requirement, and per-file progress flags that UpdateCollection totals and saves. A new
 * instance starts with Install and Wait true and every progress flag false.
 */
using System;

namespace BRAROZO.Updates.Client
{
	#region Update File

	public class UpdateFile
	{
		#region Variables
		private string _name				= "";
		private string _path				= "";
		private string _url					= "";
		private string _action				= "";
		private bool _register;
		private bool _install				= true;
		/// <summary>
		/// Unlike most string fields, Arguments is stored without trimming, so spaces around the
		/// XML value survive.
		/// </summary>
		private string _arguments			= "";
		private bool _wait					= true;
		private int _size;
		private bool _downloaded;
		private bool _backedUp;
		private bool _installed;
		private bool _deleted;
		private string _exitSuccessCodes	= "";
		private string _exitRestartCodes	= "";
		private decimal _dotNetInstaller	= 0.0M;
		#endregion

		#region Constructors
		public UpdateFile()
		{
		}
		#endregion

		#region Properties

		#region File & Path info
		public string Name
		{
			get
			{
				return _name;
			}
			set
			{
				_name 					= value.Trim();
			}
		}

		/// <summary>
		/// The setter ensures a trailing backslash, so "C:\App" becomes "C:\App\".
		/// </summary>
		public string Path
		{
			get
			{
				return _path;
			}
			set
			{
				_path	= value.Trim();
				if (!_path.EndsWith("\\"))
				{
					_path	+= "\\";
				}
			}
		}

		public string Url
		{
			get
			{
				return _url;
			}
			set
			{
				_url 	= value.Trim();
			}
		}

		public string Action
		{
			get
			{
				return _action;
			}
			set
			{
				_action	= value.Trim();
			}
		}

		public bool Install
		{
			get
			{
				return _install;
			}
			set
			{
				_install = value;
			}
		}

		public bool Register
		{
			get
			{
				return _register;
			}
			set
			{
				_register = value;
			}
		}

		public string Arguments
		{
			get
			{
				return _arguments;
			}
			set
			{
				_arguments = value;
			}
		}
		
		public bool Wait
		{
			get
			{
				return _wait;
			}
			set
			{
				_wait = value;
			}
		}

		
		public int Size
		{
			get
			{
				return _size;
			}
			set
			{
				_size	= value;
			}
		}
		#endregion
		
		#region Status
		#region Download
		public bool Downloaded
		{
			get
			{
				return _downloaded;
			}
			set
			{
				_downloaded	= value;
			}
		}
		#endregion
		#region Backup
		public bool BackedUp
		{
			get
			{
				return _backedUp;
			}
			set
			{
				_backedUp	= value;
			}
		}
		#endregion
		#region Install
		public bool Installed
		{
			get
			{
				return _installed;
			}
			set
			{
				_installed	= value;
			}
		}
		#endregion
		#region Delete

		public bool Deleted
		{
			get
			{
			return _deleted;
			}
			set
			{
			_deleted	= value;
			}
		}
		#endregion		
		#endregion
		
		#region File Name
		
		/// <summary>
		/// Returns the same trimmed value as Name. UpdateCollection uses it as the table key.
		/// </summary>
		public string FileName
		{
		get
		{
			return _name;
		}
		}
		
		public string DownloadFileName
		{
		get
		{
			return _url.Replace("/","_").Trim();
		}
		}
		
		#endregion

		#region Exit Success Codes
		public string ExitSuccessCodes
		{
			get
			{
				return _exitSuccessCodes;
			}
			set
			{
				_exitSuccessCodes	= value.Trim();
			}
		}

		public string ExitRestartCodes
		{
			get
			{
				return _exitRestartCodes;
			}
			set
			{
				_exitRestartCodes	= value.Trim();
			}
		}
		#endregion
		
		#region .NET INstaller
		public decimal DotNetInstaller
		{
			get
			{
				return _dotNetInstaller;
			}
			set
			{
				_dotNetInstaller	= value;
			}
		}
		
		/// <summary>
		/// Decimal equality compares by value, so 4 and 4.0 both map to DotNet_4_0. Any value
		/// outside the six listed, including the default 0.0, yields NoDotNet.
		/// </summary>
		public DotNetFunctions.DotNetVersion DotNetVersion
		{
			get
			{
				if (_dotNetInstaller == 1.1M)
					return DotNetFunctions.DotNetVersion.DotNet_1_1;
				if (_dotNetInstaller == 2.0M)
					return DotNetFunctions.DotNetVersion.DotNet_2_0;
				if (_dotNetInstaller == 3.0M)
					return DotNetFunctions.DotNetVersion.DotNet_3_0;
				if (_dotNetInstaller == 3.5M)
					return DotNetFunctions.DotNetVersion.DotNet_3_5;
				if (_dotNetInstaller == 4.0M)
					return DotNetFunctions.DotNetVersion.DotNet_4_0;
				if (_dotNetInstaller == 4.5M)
					return DotNetFunctions.DotNetVersion.DotNet_4_5;
				return DotNetFunctions.DotNetVersion.NoDotNet;
			}
		}
		#endregion

		#endregion
	}

	#endregion

}
