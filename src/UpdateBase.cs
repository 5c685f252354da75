/*
 * Base for service clients that collects error texts: AddError stores each message and also writes
 * it to the error log, and GetErrorString joins them all for display.
 */
using System;

namespace BRAROZO.Updates.Client
{
	class UpdateBase
	{
		protected System.Collections.ArrayList _errors = new System.Collections.ArrayList();
		
		protected void AddError(string error)
		{
			_errors.Add(error);	
			Log.LogError(error);
		}
		
		public string GetErrorString()
		{
			
			System.Text.StringBuilder errors =	new System.Text.StringBuilder();
			
			foreach (string err in _errors)
			{
				// The separator is added before every entry but the first, giving one blank line
				// between errors; no errors gives an empty string.
				if (errors.Length > 0)
					errors.Append(Environment.NewLine + Environment.NewLine);
				
				errors.Append(err);
			}
			
			return errors.ToString();
		}
		
		public System.Collections.ArrayList Errors
		{
			get { return _errors;}
		}
	}
}
