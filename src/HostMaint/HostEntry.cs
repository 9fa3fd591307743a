/*
 * Holds one address together with one or more host names. The address can be read and changed, but
 * only the first name is exposed.
 */
using System.Collections.Generic;

namespace HostMaint
{
    class HostEntry
    {
        private string IpAddress;
        private List<string> HostNames = new List<string>();

        public HostEntry(string IP, string HostName)
        {
            IpAddress = IP;
            HostNames.Add(HostName);
        }

        public HostEntry(string IP, string[] HostName)
        {
            IpAddress = IP;
            foreach (string hn in HostName) {
                HostNames.Add(hn);
            }
        }

        public string ipAddress {
            get {
                return IpAddress;
            }
            set {
                IpAddress = value;
            }
        }

        public string getFirstHost
        {
            get {
                // If the array constructor received an empty array, the list stays empty and this
                // index throws ArgumentOutOfRangeException.
                return HostNames[0];
            }
        }
    }
}
