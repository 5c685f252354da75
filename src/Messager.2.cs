/*
 * Fetches the current message for a product and serial number from the message web service.
 * CheckForMessage checks Internet.Connected first, then sets the service's URL, proxy and timeout
 * from the UpdateConfig and asks for the message as an XML node. Failures do not escape: each is
 * recorded through AddError from UpdateBase and null is returned, so callers read Errors or
 * GetErrorString when the result is null.
 */
using System;
using BRAROZO.Updates.Client.MessageWebService;
using System.Net;
using System.Windows.Forms;
using System.Xml;

namespace BRAROZO.Updates.Client
{
    class Messager : UpdateBase
    {
        #region Constructors / deconstructors

        public Messager()
        {
            // Each new Messager starts with an empty error list of its own.
            _errors.Clear();
        }

        #endregion Constructors / deconstructors

        #region Methods

        public XmlNode CheckForMessage(UpdateConfig config)
        {
            XmlNode xmlMessage = null;

            try
            {
                // Without a connection nothing is sent and a single error is recorded.
                if (Internet.Connected())
                {
                    MessageService service = null;

                    try
                    {
                        service = new MessageService();
                        service.Url = config.MessageUrl;

                        Log.LogEvent("Message url: " + config.MessageUrl);

                        // A configured proxy URI takes precedence; the true argument bypasses the
                        // proxy for local addresses, and the current user's default credentials
                        // are sent to it.
                        if (config.ProxyUri != string.Empty)
                        {
                            Log.LogEvent("Using custom proxy: " + config.ProxyUri);
                            service.Proxy = new WebProxy(new Uri(config.ProxyUri), true);
                            service.Proxy.Credentials = CredentialCache.DefaultCredentials;
                        }
                        else
                        {
                            // Otherwise the system default proxy is used when there is one, again
                            // with default credentials.
                            IWebProxy proxy = WebRequest.DefaultWebProxy;
                            if (proxy != null)
                            {
                                Log.LogEvent("Default proxy found");
                                service.Proxy = proxy;
                                service.Proxy.Credentials = CredentialCache.DefaultCredentials;
                            }
                            else
                            {
                                Log.LogEvent("No Default proxy found");
                            }
                        }

                        // The configured timeout bounds how long the GetMessage call may wait.
                        service.Timeout = config.TimeOut;

                        Log.LogEvent("Sending request to message service, Product: " + config.ProductName + ", Serial no: " + config.SerialNo);
                        // Product name and serial number are logged just above, so the log shows
                        // what was asked for.
                        xmlMessage = service.GetMessage(config.ProductName, config.SerialNo);
                        Log.LogEvent("Response received from message service");

                        if (xmlMessage != null)
                        {
                            Log.LogEvent("Message: " + xmlMessage.OuterXml);
                        }
                        else
                        {
                            // A null reply is recorded as an error, so a null return covers both
                            // no message and failure.
                            AddError("No response from message web service");
                        }
                    }
                    catch (Exception ex)
                    {
                        // ex.ToString keeps the exception type and stack trace in the error text,
                        // while the outer handler keeps only the message.
                        AddError("Could not connect to message web service, Error: " + ex.ToString());
                    }
                    finally
                    {
                        if (service != null)
                        {
                            // The finally disposes the service after success and after failure
                            // alike.
                            service.Dispose();
                        }
                        service = null;
                    }
                }
                else
                {
                    AddError("No internet connection available to get message");
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the service block, such as one thrown by
                // Internet.Connected itself.
                AddError("Could not connect to the Internet" + System.Environment.NewLine + System.Environment.NewLine + "error: " + ex.Message);
            }

            return xmlMessage;
        }

        #endregion Methods
    }
}
