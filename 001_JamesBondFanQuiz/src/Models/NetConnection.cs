/*
 * Checks the device's network state through MAUI Connectivity and caches the result in Connected.
 * Connected is true only when access is reported as full Internet; local-only or constrained
 * access counts as not connected.
 */
using Microsoft.Maui.Networking;

namespace JamesBondFanQuiz.Models
{
    public class NetConnection
    {
        private bool connected;
        public bool Connected
        {
            get { return connected; }
            set { connected = value; }
        }

        public bool CheckNetConnection()
        {
            if (Connectivity.NetworkAccess == NetworkAccess.Internet)
            {
                Connected = true;
                return Connected;
            }
            else
            {
                Connected = false;
                return Connected;
            }
        }
    }
 }
