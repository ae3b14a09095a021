/*
 * Sends one mDNS PTR query to the multicast group and collects every reply for three seconds. In
 * each reply, PTR records name service instances, SRV records tie an instance to a host and port,
 * and A records tie a host to an IPv4 address. An instance becomes a camera only when both its SRV
 * and A records arrived, and it is named by its first label. If no instance qualifies, one
 * placeholder is returned instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using SubCTools.Models;

namespace SubCTools.Zeroconf
{
    // Finds the cameras that announce the _ono._tcp service over mDNS (RFC 6762 and 6763).
    public class OnoBrowser
    {
        private const string Service = "_ono._tcp.local";
        private static readonly IPEndPoint Group = new IPEndPoint(IPAddress.Parse("224.0.0.251"), 5353);

        public async Task<IEnumerable<CameraInfo>> GetCamerasAsync()
        {
            // The maps fill across all replies, so an instance's PTR, SRV and A records may come
            // in different packets; names compare without case, as DNS names do.
            List<string> instances = new List<string>();
            Dictionary<string, (string Host, int Port)> services = new Dictionary<string, (string, int)>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, IPAddress> hosts = new Dictionary<string, IPAddress>(StringComparer.OrdinalIgnoreCase);

            // One PTR question, sent from a port of its own so that each camera answers it by unicast.
            byte[] query = new byte[] { 0, 1, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0 }
                .Concat(Service.Split('.').SelectMany(label => new[] { (byte)label.Length }.Concat(Encoding.UTF8.GetBytes(label))))
                .Concat(new byte[] { 0, 0, 12, 0, 1 }).ToArray();

            using (UdpClient client = new UdpClient(0))
            {
                await client.SendAsync(query, query.Length, Group).ConfigureAwait(false);

                // Awaited rather than blocking, so that the other scanners keep the thread pool.
                Task timeout = Task.Delay(3000);
                while (true)
                {
                    Task<UdpReceiveResult> receive = client.ReceiveAsync();
                    if (await Task.WhenAny(receive, timeout).ConfigureAwait(false) == timeout)
                    {
                        break;
                    }

                    byte[] message = receive.Result.Buffer;
                    // Questions start after the 12-byte header, and bytes 4 and 5 hold their
                    // count. Each question is skipped as a name plus 4 bytes of type and class.
                    int offset = 12;
                    for (int i = 0; i < (message[4] << 8 | message[5]); i++)
                    {
                        ReadName(message, ref offset);
                        offset += 4;
                    }

                    // Answers, authorities and additionals are read alike.
                    int records = (message[6] << 8 | message[7]) + (message[8] << 8 | message[9]) + (message[10] << 8 | message[11]);
                    for (int i = 0; i < records; i++)
                    {
                        string owner = ReadName(message, ref offset);
                        // A record is the owner name, then type (2), class (2), TTL (4) and data
                        // length (2). So its data starts 10 bytes past the name, and offset jumps
                        // over the data to the next record.
                        int type = message[offset] << 8 | message[offset + 1];
                        int data = offset + 10;
                        offset = data + (message[offset + 8] << 8 | message[offset + 9]);
                        if (type == 12 && owner.Equals(Service, StringComparison.OrdinalIgnoreCase))
                        {
                            instances.Add(ReadName(message, ref data));
                        }
                        else if (type == 33)
                        {
                            // SRV data is priority (2), weight (2), port (2) and then the target
                            // host name; for example, port bytes 0x22 0xB8 give 8888.
                            int port = message[data + 4] << 8 | message[data + 5];
                            data += 6;
                            services[owner] = (ReadName(message, ref data), port);
                        }
                        else if (type == 1)
                        {
                            // An A record's data is the four IPv4 bytes.
                            hosts[owner] = new IPAddress(message.Skip(data).Take(4).ToArray());
                        }
                    }
                }
            }

            // Distinct drops an instance that was announced in several replies;
            // "Cam1._ono._tcp.local" becomes the name "Cam1".
            List<CameraInfo> cameras = instances.Distinct()
                .Where(instance => services.ContainsKey(instance) && hosts.ContainsKey(services[instance].Host))
                .Select(instance => new CameraInfo
                {
                    Name = instance.Split('.')[0],
                    TCPAddress = new EthernetAddress(hosts[services[instance].Host], services[instance].Port, instance.Split('.')[0]),
                }).ToList();

            // Main looks for this one placeholder when nothing answered.
            return cameras.Any() ? cameras : new List<CameraInfo> { new CameraInfo { Name = "No Rayfins Found" } };
        }

        /// <summary>
        /// Reads a DNS name that may be compressed, and leaves offset just past the name as it sits
        /// in the message.
        /// </summary>
        private static string ReadName(byte[] message, ref int offset)
        {
            List<string> labels = new List<string>();
            int end = -1;
            while (message[offset] != 0)
            {
                // A compression pointer (top two bits set) goes on at an earlier offset, and the
                // name in place ends after the pointer's two bytes.
                if ((message[offset] & 0xC0) == 0xC0)
                {
                    end = end < 0 ? offset + 2 : end;
                    // The low 14 bits of the pointer give the new offset; for example, bytes 0xC0
                    // 0x0C jump to offset 12.
                    offset = (message[offset] & 0x3F) << 8 | message[offset + 1];
                }
                else
                {
                    labels.Add(Encoding.UTF8.GetString(message, offset + 1, message[offset]));
                    offset += message[offset] + 1;
                }
            }

            // With no pointer, the name ends after its zero byte; otherwise it ends after the
            // first pointer met.
            offset = end < 0 ? offset + 1 : end;
            return string.Join(".", labels);
        }
    }
}
