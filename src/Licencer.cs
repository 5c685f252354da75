/*
 * Asks the licence (contract) web service for the current licence details of the configured
 * product and serial number and returns its reply: the expiry date, optionally followed by '|'
 * and more text. Every failure, whether no connection, a null reply or an exception from the
 * call, is recorded through AddError rather than thrown, so a caller should look at Errors or
 * GetErrorString before using the reply. The service address is the one in the application
 * settings; the proxy is the configured ProxyUri when it is set, otherwise the system default
 * proxy, and in both cases it uses the current user's default credentials.
 */
using System;

namespace BRAROZO.Updates.Client
{
    class Licencer : UpdateBase
    {
        public Licencer()
        {
            _errors.Clear();
        }

        public string CheckForNewLicenseDetails(UpdateConfig config)
        {
            string licenceDetails = null;

            try
            {
                if (Internet.Connected())
                {
                    LicenceWebService.ContractService svc = null;
                    try
                    {
                        svc = new LicenceWebService.ContractService();
                        Log.LogEvent("Licence url: " + svc.Url);
                        if (config.ProxyUri != string.Empty)
                        {
                            Log.LogEvent("Using custom proxy: " + config.ProxyUri);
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

                        // SOAP client timeouts are in milliseconds.
                        svc.Timeout = config.TimeOut;
                        Log.LogEvent("Sending request to licence service, Product: " + config.ProductName + ", Serial no: " + config.SerialNo);
                        licenceDetails = svc.GetContractExpiryDate(config.ProductName, config.SerialNo);
                        Log.LogEvent("Response received from licence service");
                        if (licenceDetails == null)
                            AddError("No response from licence web service");
                        svc.Dispose();
                    }
                    catch (Exception ex)
                    {
                        AddError("Could not connect to licence web service, Error: " + ex.ToString());
                    }
                    finally
                    {
                        svc = null;
                    }
                }
                else
                {
                    AddError("No internet connection available to check licence");
                }
            }
            catch (Exception ex)
            {
                AddError("Could not connect to the Internet" + Environment.NewLine + Environment.NewLine + "error: " + ex.Message);
            }

            return licenceDetails;
        }
    }
}
