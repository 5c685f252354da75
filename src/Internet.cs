/*
 * Tells whether this computer is connected to a network, before the web services are called.
 */
using System;
using System.Net.NetworkInformation;

namespace BRAROZO.Updates.Client
{
    public static class Internet
    {
        /// <summary>
        /// True when a network connection other than the loopback one is up.
        /// </summary>
        public static bool Connected()
        {
            bool connected = NetworkInterface.GetIsNetworkAvailable();
            if (!connected)
            {
                Log.LogEvent("No network connection");
            }
            return connected;
        }
    }
}
