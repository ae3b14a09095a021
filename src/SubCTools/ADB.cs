using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace SubCTools.Droid
{
    // Every call runs the debug bridge as a process and reads what it prints.
    public static class ADB
    {
        private static string Binary = "adb";

        public static void FindBinary(List<string> candidates)
        {
            // The first candidate that exists wins; with none, the bridge on the PATH is used.
            Binary = candidates.FirstOrDefault(File.Exists) ?? "adb";
        }

        public static bool EstablishConnection(IPAddress address)
        {
            return Run($"connect {address}:5555").Contains("connected to");
        }

        public static List<string> Shell(string command, IPAddress address)
        {
            return Run($"-s {address}:5555 shell \"{command}\"").Split('\n').ToList();
        }

        public static void Push(string local, string remote, IPAddress address)
        {
            Run($"-s {address}:5555 push \"{local}\" \"{remote}\"");
        }

        public static void Reboot(IPAddress address)
        {
            Run($"-s {address}:5555 reboot");
        }

        public static void Disconnect()
        {
            Run("disconnect");
        }

        public static void KillServer()
        {
            Run("kill-server");
        }

        private static string Run(string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(Binary, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };

            using (Process process = Process.Start(info))
            {
                // Both streams are read at once so that neither fills up and stalls the bridge.
                Task<string> error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output + error.Result;
            }
        }
    }
}
