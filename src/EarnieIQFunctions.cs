/*
 * Subclass of ApplicationFunctions whose overrides report a fixed serial number of "1" and an
 * expiry date that is always one year after the moment of the call.
 */
using System;
using System.Management;

namespace BRAROZO.Updates.Client
{
	public class EarnieIQFunctions : ApplicationFunctions
	{
		private UpdateConfig _config;
		
		public EarnieIQFunctions(ref UpdateConfig config) : base(ref config)
		{
			_config = config;
		}
		
		public override string ReadSerialNo()
		{
			return "1";
		}
		
		public override DateTime ReadExpiryDate()
		{
			return DateTime.Now.AddYears(1);
		}
	}
}
