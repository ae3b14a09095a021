/*
 * Tries TCP 8888 on hosts 1 to 254 for each up, non-loopback IPv4 address of this computer, with
 * all probes running at once. It returns the addresses that connected within a second.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace SubCTools.Networking
{
    // Sweeps the /24 of each network the computer is on for addresses that accept the control port.
    public static class RayfinScanner
    {
        private const int Port = 8888;

        public static async Task<IEnumerable<IPAddress>> GetRayfins()
        {
            IEnumerable<IPAddress> own = NetworkInterface.GetAllNetworkInterfaces()
                .Where(item => item.OperationalStatus == OperationalStatus.Up && item.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(item => item.GetIPProperties().UnicastAddresses.Select(unicast => unicast.Address))
                .Where(address => address.AddressFamily == AddressFamily.InterNetwork);

            List<Task<IPAddress>> probes = new List<Task<IPAddress>>();
            foreach (byte[] network in own.Select(address => address.GetAddressBytes()))
            {
                for (int host = 1; host < 255; host++)
                {
                    probes.Add(Probe(new IPAddress(new byte[] { network[0], network[1], network[2], (byte)host })));
                }
            }

            // Failed and late probes yield null and are dropped; the rest keep the order of the
            // probe list.
            return (await Task.WhenAll(probes).ConfigureAwait(false)).Where(address => address != null);
        }

        private static async Task<IPAddress> Probe(IPAddress address)
        {
            using (TcpClient client = new TcpClient())
            {
                // A short timeout, since most addresses have no host to refuse the connection.
                Task connect = client.ConnectAsync(address, Port);
                // A failed connection also completes connect, so client.Connected is checked as
                // well.
                return await Task.WhenAny(connect, Task.Delay(1000)).ConfigureAwait(false) == connect && client.Connected ? address : null;
            }
        }
    }
}
