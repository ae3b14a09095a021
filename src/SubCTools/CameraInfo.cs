using SubCTools.Enums;
using SubCTools.Models;

namespace SubCTools.Zeroconf
{
    public class CameraInfo
    {
        public string Name { get; set; }

        // A camera found by address alone has no name yet, so its address tells it apart.
        public string PreferredName => string.IsNullOrEmpty(Name) || Name == "Unknown Name" ? TCPAddress?.Address.ToString() : Name;

        public EthernetAddress TCPAddress { get; set; }

        // Until a camera is asked for its details, its type is not known.
        public CameraType CameraType { get; set; } = CameraType.Unknown_Ray_Missing_Camera_Type;

        public bool IsOnline { get; set; }

        public string RomVersion { get; set; }

        public string Generation { get; set; }
    }
}
