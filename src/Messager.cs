/*
 * Asks the message web service for one message for the configured product and serial number and
 * returns the XML node, or null. Every failure, whether no connection, a null reply or an
 * exception from the call, is recorded through AddError rather than thrown, so a caller that gets
 * null should look at Errors or GetErrorString. The proxy is the configured ProxyUri when it is
 * set, otherwise the system default proxy, and in both cases it uses the current user's default
 * credentials.
 */
using System;
using System.Xml;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.Devices;
using System.Windows.Forms;

namespace BRAROZO.Updates.Client
{
	class Messager : UpdateBase
	{

		
		public Messager()
		{
			_errors.Clear();
		}
		
		public XmlNode CheckForMessage(UpdateConfig config)
		{
			
			XmlNode updateMessage = null;
			
			try
			{
				if (Internet.Connected())
				{
					MessageWebService.MessageService svc = null;
					try
					{
						svc = new MessageWebService.MessageService();
						svc.Url = config.MessageUrl;
						Log.LogEvent("Message url: " + config.MessageUrl);
						if (config.ProxyUri != string.Empty)
						{
							Log.LogEvent("Using custom proxy: " + config.ProxyUri);
							// The second argument makes the proxy bypass local addresses.
							svc.Proxy = new System.Net.WebProxy(new System.Uri(config.ProxyUri), true);
							// just do the default for default credentials
							svc.Proxy.Credentials = System.Net.CredentialCache.DefaultCredentials;
						}
						else
						{
							System.Net.IWebProxy p = System.Net.WebRequest.DefaultWebProxy;
							if (p != null)
							{
								Log.LogEvent("Default proxy found");
								svc.Proxy = p;
								// just do the default for default credentials
								svc.Proxy.Credentials = System.Net.CredentialCache.DefaultCredentials;
							}
							else
							{
								Log.LogEvent("No Default proxy found");
							}
						}
						
						// SOAP client timeouts are in milliseconds, so TimeOut must be given in
						// that unit.
						svc.Timeout = config.TimeOut;
						Log.LogEvent("Sending request to message service, Product: " + config.ProductName + ", Serial no: " + config.SerialNo);
						updateMessage = svc.GetMessage(config.ProductName,config.SerialNo);
						Log.LogEvent("Response received from message service");
						// A null reply is logged as an error even though no exception occurred,
						// and null is still returned.
						if(updateMessage!=null)
							Log.LogEvent("Message: " + updateMessage.OuterXml);
						else
							AddError("No response from message web service");
					}
					catch (Exception ex)
					{
						AddError("Could not connect to message web service, Error: " + ex.ToString());
					}
					finally
					{
						if (svc != null)
							svc.Dispose();
						svc = null;
					}
				}
				else
				{
					AddError("No internet connection available to get message");
				}
				
			}
			catch (Exception ex)
			{
				// Only exceptions thrown outside the inner try reach here, for example from the
				// connection check.
				AddError("Could not connect to the Internet" + Environment.NewLine + Environment.NewLine + "error: " + ex.Message);
			}
			
			return updateMessage;
			
		}
	}
}
