using System.Collections.Generic;
using System.Net;

namespace SubCTools.Models
{
    // The fields are kept as text by key, as Main reads them ("IPAddress").
    public class EthernetAddress : Dictionary<string, string>
    {
        public EthernetAddress(IPAddress address, int port, string name)
        {
            Address = address;
            this["IPAddress"] = address.ToString();
            this["Port"] = port.ToString();
            this["Name"] = name;
        }

        public IPAddress Address { get; }
    }
}
