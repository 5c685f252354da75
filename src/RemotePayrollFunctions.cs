/*
 * Reads the serial number as the whole trimmed UTF-8 text of RPELicence.dat in the application
 * path, or an empty string when the file is missing.
 */
using System;
using System.IO;
using System.Text;

namespace BRAROZO.Updates.Client
{
	public class RemotePayrollFunctions : ApplicationFunctions
	{
		private string _configFile;

		public RemotePayrollFunctions(ref UpdateConfig config)
			: base(ref config)
		{
			// ApplicationPath is joined by concatenation, so it must end with a separator.
			_configFile = config.ApplicationPath + "RPELicence.dat";
		}

		public override string ReadSerialNo()
		{
			string serialNo = "";
			if (File.Exists(_configFile))
			{
				string fileText = File.ReadAllText(_configFile, Encoding.UTF8);
				serialNo = fileText.Trim();
			}
			else
			{
				Log.LogEvent("ReadSerialNo, Could not find file: " + _configFile);
			}

			return serialNo;
		}
	}
}
