using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using SubCTools.Models;
using SubCTools.Zeroconf;

namespace SubCTools.Extras.Communicators
{
    // Hears the cameras whose reset button is pressed: each broadcasts its name to UDP 8888.
    public class CameraEventSource
    {
        private const int Port = 8888;

        public event EventHandler<CameraInfo> OnRayfinFound;

        // The sender is the list of all cameras found.
        public event EventHandler OnComplete;

        public void BeginScan()
        {
            Task.Run(async () =>
            {
                List<CameraInfo> found = new List<CameraInfo>();
                using (UdpClient listener = new UdpClient(Port))
                {
                    // Awaited rather than blocking, so that the other scanners keep the thread pool.
                    Task timeout = Task.Delay(5000);
                    while (true)
                    {
                        Task<UdpReceiveResult> receive = listener.ReceiveAsync();
                        if (await Task.WhenAny(receive, timeout).ConfigureAwait(false) == timeout)
                        {
                            break;
                        }

                        if (!found.Any(camera => camera.TCPAddress.Address.Equals(receive.Result.RemoteEndPoint.Address)))
                        {
                            string name = Encoding.UTF8.GetString(receive.Result.Buffer);
                            CameraInfo camera = new CameraInfo { Name = name, TCPAddress = new EthernetAddress(receive.Result.RemoteEndPoint.Address, Port, name) };
                            found.Add(camera);
                            OnRayfinFound?.Invoke(this, camera);
                        }
                    }
                }

                OnComplete?.Invoke(found, EventArgs.Empty);
            });
        }
    }
}
