/*
 * Asks one camera over the debug bridge for its type, ROM version and active build slot, and
 * returns them as type, online flag, address text, version and slot.
 */
using System;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using SubCTools.Droid;
using SubCTools.Enums;

internal sealed partial class RayfinUpdateConsole
{
    private static Tuple<CameraType, bool, string, string, string> GetCameraDataFromAddress(IPAddress address)
    {
        // If the connection fails, the camera still gets a row: unknown type, offline, "(None)" as
        // version and an empty slot.
        if (!ADB.EstablishConnection(address))
        {
            return Tuple.Create(CameraType.Unknown_Ray_Missing_Camera_Type, false, address.ToString(), "(None)", string.Empty);
        }

        // The active ROM's service script names its type and version in the same lines as a package's.
        string service = string.Join("\n", ADB.Shell("cat /mnt/active/app/RayfinService.sh", address));
        string romVersion = Regex.Match(service, @"V(\d.\d.\d{3}.\d):").Groups[1].Value;
        CameraType cameraType = Regex.Match(service, @"(\S{3,})_V\d.\d:").Groups[1].Value switch
        {
            "NXE" => CameraType.RayNxe,
            "OSS" => CameraType.RayOss,
            "3DAR" => CameraType.Ray3DAR,
            _ => CameraType.Unknown_Ray_Missing_Camera_Type,
        };

        string activeRom = ADB.Shell("cat /mnt/active/app/swbuild.ver 2>/dev/null", address).First().TrimEnd();

        return Tuple.Create(cameraType, true, address.ToString(), string.IsNullOrEmpty(romVersion) ? "(None)" : romVersion, activeRom);
    }
}
