using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using SubCTools.Droid;

namespace SubCTools.Extras.Updaters
{
    // Installs on one camera through the debug bridge; the camera's shell runs each step.
    public static class RayfinUpdater
    {
        public static void UpdateRayfinApp(string mod, IPAddress address, FileInfo zip, bool isLast)
        {
            Connect(address);
            Console.WriteLine($"Installing app {zip.Name}");
            ADB.Push(zip.FullName, "/data/" + zip.Name, address);
            ADB.Shell($"unzip -o /data/{zip.Name} -d /mnt/active/app && rm /data/{zip.Name}", address);
            Finish(mod, address, isLast);
        }

        public static void UpdateRayfinDir(string mod, IPAddress address, DirectoryInfo folder, bool isLast)
        {
            Connect(address);
            Console.WriteLine($"Installing folder {folder.Name}");

            // "/." pushes what the folder holds rather than the folder itself.
            ADB.Push(folder.FullName + "/.", "/mnt/active/app", address);
            Finish(mod, address, isLast);
        }

        public static bool UpdateRayfinFirmware(string mod, IPAddress address, FileInfo file)
        {
            return ADB.EstablishConnection(address) && UpdateRayfinFirmwareInternal(mod, address, file);
        }

        public static bool UpdateRayfinFirmwareInternal(string mod, IPAddress address, FileInfo file)
        {
            Console.WriteLine($"Pushing firmware {file.Name}");
            ADB.Push(file.FullName, "/data/" + file.Name, address);

            // The push counts only when the camera holds the same bytes.
            using (MD5 md5 = MD5.Create())
            using (FileStream stream = file.OpenRead())
            {
                string hash = BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant();
                return ADB.Shell("md5sum /data/" + file.Name, address).First().StartsWith(hash);
            }
        }

        public static void UpdateRayfinRom(string mod, IPAddress address, Action onInstalled, FileInfo swu)
        {
            Connect(address);

            // The ROM goes into the slot that is not active; an empty or missing build file counts
            // as "sd", so cat's error text is dropped.
            string active = ADB.Shell("cat /mnt/active/app/swbuild.ver 2>/dev/null", address).First().TrimEnd();
            string slot = string.IsNullOrEmpty(active) || active == "sd" ? "app2" : "sd";

            Console.WriteLine($"Installing ROM {swu.Name} into {slot}");
            ADB.Push(swu.FullName, "/data/" + swu.Name, address);
            ADB.Shell($"rm -rf /mnt/{slot}/app && mkdir -p /mnt/{slot}/app && unzip -o /data/{swu.Name} -d /mnt/{slot}/app && echo {slot} > /mnt/{slot}/app/swbuild.ver && ln -sfn {slot} /mnt/active", address);
            onInstalled();
            Finish(mod, address, true);
        }

        private static void Connect(IPAddress address)
        {
            if (!ADB.EstablishConnection(address))
            {
                throw new InvalidOperationException($"ADB Connection failed with the target '{address}'");
            }
        }

        private static void Finish(string mod, IPAddress address, bool isLast)
        {
            // Only the last item sets the service to start and reboots, so a run reboots once.
            if (isLast)
            {
                Console.WriteLine($"Setting service {mod} and rebooting");
                ADB.Shell($"echo {mod} > /data/DefaultService.txt", address);
                ADB.Reboot(address);
            }
        }
    }
}
