/*
 * Updates one or more cameras from the command line. It takes package files, directories and an
 * optional IP address as arguments, and scans the network for cameras when no address is given.
 * The discovery scan runs three scanners at the same time and fills the shared Cameras list, which
 * PrintResults shows as a numbered table the user picks from. Main then sends each path to the
 * matching RayfinUpdater call by type: directory, .swu, .fw or .zip. A .swu package first gets
 * camera-type checks, backup and ROM-slot checks over adb, and an optional firmware push.
 * StopProgram ends the process on every exit path, using exit code 0, 1, 2 or 3.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using SubCTools.Droid;
using SubCTools.Enums;
using SubCTools.Extras.Communicators;
using SubCTools.Extras.Updaters;
using SubCTools.Networking;
using SubCTools.Zeroconf;

internal sealed partial class RayfinUpdateConsole
{
    /// <summary>
    /// Address comes from the command line, and a later IP argument replaces an earlier one.
    /// TargetAddress is the address actually updated, taken either from Address or from the
    /// scan/manual prompt.
    /// </summary>
    private static IPAddress Address;
    private static IPAddress TargetAddress;

    [DllImport("user32.dll", EntryPoint = "ShowWindow")]
    public static extern bool ShowWindow(IntPtr hWnd, int command);

    /// <summary>
    /// Filled by ScanForCameras; a user's selection number n maps to Cameras[n - 1] in the order
    /// PrintResults printed them.
    /// </summary>
    private static List<CameraInfo> Cameras = new List<CameraInfo>();
    /// <summary>
    /// SkipSearch becomes true once all three scanners have finished, which ends the polling loop
    /// in ScanForCameras.
    /// </summary>
    private static bool SkipSearch = false;
    /// <summary>
    /// Replaced first by the contents of DefaultService.txt, then by the type read from each .swu
    /// package; it is passed to every RayfinUpdater call.
    /// </summary>
    private static string Mod = "NXE";
    /// <summary>
    /// Set by the ExitTimer or by pressing Escape during scanning; Main treats it as "no list to
    /// choose from" and asks for an address instead.
    /// </summary>
    private static bool ReadInput = false;
    private static bool RayfinsFound = false;
    private static bool RayfinScannerFound = false;
    /// <summary>
    /// Total table width; the PrintResults column sizes 5+17+14+21+17 plus six bars add up to
    /// exactly 80.
    /// </summary>
    private static int SpinnerWidth = 80;
    /// <summary>
    /// Fires once after 40000 ms (40 s) of scanning and ends the search by setting ReadInput.
    /// </summary>
    private static System.Timers.Timer ExitTimer = new System.Timers.Timer(40000);
    /// <summary>
    /// Set when two or more arguments are given, so the run can go without prompts: StopProgram
    /// skips its key wait and the firmware push is not asked about.
    /// </summary>
    private static bool NoPause = false;

    public static void Main(string[] args)
    {
        FileInfo appInfo = new FileInfo(Assembly.GetEntryAssembly().Location);
        string appMainDir = appInfo.Directory.FullName;

        // The default service name sits in Resources next to the executable; File.ReadAllText
        // throws if it is absent, before any argument is checked.
        Mod = File.ReadAllText(appMainDir + @"\Resources\DefaultService.txt").Trim();

        Console.WriteLine($"Default Rayfin Service Version: {Mod} / Rayfin Updater Version: {FileVersionInfo.GetVersionInfo(appInfo.FullName).FileVersion.ToLower()}{Environment.NewLine}");

        List<FileSystemInfo> paths = new List<FileSystemInfo>();

        // Candidate locations for adb.exe, relative paths first and the application folder last.
        ADB.FindBinary(new List<string>
        {
            @"Resources\platform-tools\adb.exe",
            @"platform-tools\adb.exe",
            @"platform-tools-latest-windows\platform-tools\adb.exe",
            @"platform-tools-latest-windows\adb.exe",
            @"adb\adb.exe",
            $@"{appMainDir}\adb.exe",
        });

        // With no arguments there is nothing to update, so the program exits with code 1 before
        // any scanning.
        if (args.Length < 1)
        {
            StopProgram(1, "No File/Directory/IPAddress specified");
        }

        if (args.Length >= 2)
        {
            NoPause = true;
        }

        foreach (string arg in args)
        {
            // Each argument is classified in turn: an IP address, an existing directory, or else a
            // file that must exist; a missing file ends the program with exit code 2.
            if (IPAddress.TryParse(arg, out IPAddress address))
            {
                Address = address;
            }
            else if (Directory.Exists(arg))
            {
                paths.Add(new DirectoryInfo(arg));
            }
            else
            {
                try
                {
                    Console.WriteLine("– " + arg);
                    FileInfo file = new FileInfo(arg);
                    if (!file.Exists)
                    {
                        throw new InvalidDataException("File does not exist.");
                    }

                    paths.Add(file);
                }
                catch (InvalidDataException e)
                {
                    StopProgram(2, "Does not exist:" + e.Message);
                }
            }
        }

        // In the Win32 API, 3 is the maximize command for ShowWindow, so the console opens full
        // size and the 80-column table fits.
        ShowWindow(Process.GetCurrentProcess().MainWindowHandle, 3);

        ExitTimer.AutoReset = false;
        // AutoReset is false, so the timer sets ReadInput at most once per Start.
        ExitTimer.Elapsed += (s, e) => { ReadInput = true; };

        foreach (FileSystemInfo path in paths)
        {
            // Only prints what each .swu package declares; the comparison with typeof(FileInfo)
            // leaves directories out.
            if (path != null && path.GetType() == typeof(FileInfo) && path.Exists && path.Extension.Equals(@".swu", StringComparison.InvariantCultureIgnoreCase))
            {
                string modChoice = GetFileProperty(path as FileInfo, @"(\S{3,})_V\d.\d:");
                string modVersion = GetFileProperty(path as FileInfo, @"V(\d.\d.\d{3}.\d):");

                Console.WriteLine($"SWU file found, Type: {modChoice}, Version: {modVersion}");
            }
        }

        // Without an address argument the user must choose from the scan results or type an
        // address.
        if (Address == null)
        {
            Console.WriteLine("No IP Address specified, Scanning...");

            ScanForCameras();

            // ScanForCameras resets ReadInput once it has merged its results, so this test is
            // false only when nothing was found or Escape cancelled the detail lookup.
            if (RayfinsFound && !ReadInput)
            {
                Console.WriteLine();
                PrintResults();

                Console.WriteLine();
                // The extra number Count + 1 is the "Manual Input" row that PrintResults adds
                // under the camera list.
                Console.WriteLine($"{Cameras.Count} camera(s) found, enter a camera number [1-{Cameras.Count + 1}]:");

                if (int.TryParse(Console.ReadLine(), out int targetnumber))
                {
                    if (targetnumber > 0 && targetnumber <= Cameras.Count)
                    {
                        // The chosen camera must have a parsable address and must have answered
                        // the detail lookup in GetCameraData (IsOnline).
                        if (IPAddress.TryParse(Cameras[targetnumber - 1].TCPAddress["IPAddress"], out IPAddress addr))
                        {
                            if (Cameras[targetnumber - 1].IsOnline)
                            {
                                TargetAddress = addr;
                            }
                            else
                            {
                                StopProgram(1, "That camera is not online");
                            }
                        }
                        else
                        {
                            StopProgram(1, "Error while parsing IP address");
                        }
                    }
                    else if (targetnumber == Cameras.Count + 1)
                    {
                        Console.WriteLine("Please input the IP address:");
                        try
                        {
                            TargetAddress = IPAddress.Parse(Console.ReadLine());
                        }
                        catch (Exception)
                        {
                            StopProgram(1, "Could not convert input Address to IP address");
                        }
                    }
                    else
                    {
                        StopProgram(1, $"That number is outside of the range [1-{Cameras.Count + 1}]");
                    }
                }
                else
                {
                    StopProgram(1, "That input could not be converted to a number");
                }
            }
            else
            {
                Console.WriteLine(Environment.NewLine);
                // RayfinScannerFound only picks the hint text; in both cases the next line read is
                // parsed as the target address.
                if (RayfinScannerFound)
                {
                    if (!RayfinsFound)
                    {
                        Console.WriteLine("Search Skipped!");
                    }

                    Console.WriteLine("Either wait for the search to finish or...");
                }
                else
                {
                    Console.WriteLine("Make sure it is turned on and connected to the network...");
                }

                try
                {
                    TargetAddress = IPAddress.Parse(Console.ReadLine());
                }
                catch (Exception)
                {
                    StopProgram(1, "Could not convert input Address to IP address:");
                }
            }
        }
        else
        {
            TargetAddress = Address;
            Console.WriteLine($"Found IP Address target as {TargetAddress}");
        }

        foreach (FileSystemInfo path in paths)
        {
            if (path != null)
            {
                // True only for the final entry of paths; it is passed on to the directory and app
                // updaters.
                bool isLast = path.Equals(paths.Last());
                bool tryingAll = false;
                try
                {
                    if (path.GetType() == typeof(DirectoryInfo) && path.Exists)
                    {
                        RayfinUpdater.UpdateRayfinDir(Mod, TargetAddress, (DirectoryInfo)path, isLast);
                    }
                    else if (((FileInfo)path).Extension.Equals(".swu", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Item1 of the tuple is the camera type detected on the device; the .swu's
                        // own type is then read from its RayfinService.sh.
                        Tuple<CameraType, bool, string, string, string> foundCamera = GetCameraDataFromAddress(TargetAddress);
                        string modChoice = GetFileProperty(path as FileInfo, @"(\S{3,})_V\d.\d:");
                        string modVersion = GetFileProperty(path as FileInfo, @"V(\d.\d.\d{3}.\d):");

                        // A package with no type line counts as "NXE", and Mod keeps that value
                        // for the later updater calls.
                        Mod = string.IsNullOrEmpty(modChoice) ? "NXE" : modChoice;

                        CameraType currentCamera = modChoice switch
                        {
                            "NXE" => CameraType.RayNxe,
                            "OSS" => CameraType.RayOss,
                            "3DAR" => CameraType.Ray3DAR,
                            _ => CameraType.Unknown_Ray_Missing_Camera_Type,
                        };

                        // An unidentified camera may still take a 3DAR package, but only after the
                        // user answers with something starting with "y"; any other answer exits
                        // with code 0.
                        if (foundCamera.Item1 == CameraType.Unknown_Ray_Missing_Camera_Type && currentCamera == CameraType.Ray3DAR)
                        {
                            Console.WriteLine("WARNING! You are attempting to update a NON-3DAR Rayfin with a 3DAR package!");
                            if (!Console.ReadLine().StartsWith("y", StringComparison.InvariantCultureIgnoreCase))
                            {
                                StopProgram(0, string.Empty);
                            }
                        }
                        else if ((foundCamera.Item1 == CameraType.Ray3DAR && currentCamera != foundCamera.Item1) || (foundCamera.Item1 == CameraType.RayNxe && currentCamera == CameraType.Ray3DAR))
                        {
                            StopProgram(1, $"Attached camera mode ({foundCamera.Item1}) does not match package ({currentCamera}) please swap the module for the correct one as we do not want to brick it" + Environment.NewLine + "Press any key to continue...");
                        }

                        bool tryRomUpdate = false;
                        if (ADB.EstablishConnection(TargetAddress))
                        {
                            // Exit code 3 stops the update when the listing of
                            // /dev/sde1/RayfinBackup/ comes back empty.
                            if (string.IsNullOrEmpty(ADB.Shell("ls /dev/sde1/RayfinBackup/ 2>/dev/null", TargetAddress).First().TrimEnd()))
                            {
                                StopProgram(3, "No backup found");
                            }

                            List<string> adbActiveInfo = ADB.Shell("cat /mnt/active/app/swbuild.ver 2>/dev/null", TargetAddress);

                            // The active ROM slot is read from swbuild.ver on the device; when
                            // that file is missing or empty, the slot counts as "sd".
                            string activeRom = adbActiveInfo?.First()?.TrimEnd();
                            if (string.IsNullOrEmpty(activeRom))
                            {
                                activeRom = "sd";
                            }

                            // The update goes to the other slot: "sd" active gives "app2", and any
                            // other value gives "sd".
                            string newRom = activeRom == "sd" ? "app2" : "sd";

                            string newRomInfoInSwu = GetFileProperty(path as FileInfo, @"NewRomVer:\s(\d.\d.\d{3})");

                            // A package without a NewRomVer line counts as targeting "app2". For
                            // example, with "sd" active the new slot is "app2", "app2" contains
                            // it, and the version check below is skipped.
                            if (string.IsNullOrEmpty(newRomInfoInSwu))
                            {
                                newRomInfoInSwu = "app2";
                            }

                            if (!newRomInfoInSwu.Contains(newRom))
                            {
                                Match swuInfoMatch = Regex.Match(modVersion, @"(\d*\.\d.\d*.\d*)");

                                if (!swuInfoMatch.Success)
                                {
                                    StopProgram(1, "SWU Version Regex Not Found");
                                }

                                if (!Version.TryParse(swuInfoMatch.Value, out Version swuVersion) || swuVersion < new Version(3, 4, 5))
                                {
                                    StopProgram(1, $"The SWU should be setup to upgrade to \"{Mod}-{newRom}\" but is targeting \"{Mod}-{newRomInfoInSwu}\".{Environment.NewLine}SWU type less than version 3.4.5 cannot change to the backup ROM directly...");
                                }

                                if (swuVersion.Major >= 4)
                                {
                                    ExtractOnly(path as FileInfo);
                                    // A firmware push is offered only when ExtractOnly actually
                                    // found rfroarr.bin in the package and wrote it next to the
                                    // package.
                                    tryRomUpdate = File.Exists(((FileInfo)path).DirectoryName + @"\rfroarr.bin");
                                }
                            }
                        }
                        else
                        {
                            StopProgram(1, $"ADB Connection failed with the target '{TargetAddress}'");
                        }

                        try
                        {
                            if (tryRomUpdate && !NoPause)
                            {
                                Console.Write("Would you like to attempt to push and update the firmware? y/n> ");
                                // With NoPause set, tryRomUpdate keeps the true value from the
                                // extraction and the push happens without asking.
                                tryRomUpdate = Console.ReadLine().StartsWith("y", StringComparison.CurrentCultureIgnoreCase);
                            }

                            bool romUpdateSuccessful = false;
                            if (tryRomUpdate)
                            {
                                // This marker file is created on the device before the firmware
                                // image is pushed.
                                ADB.Shell("touch /data/push_cowabunga", TargetAddress);

                                FileInfo cowFirmwareFile = new FileInfo(((FileInfo)path).DirectoryName + @"\rfroarr.bin");

                                romUpdateSuccessful = RayfinUpdater.UpdateRayfinFirmwareInternal(Mod, TargetAddress, cowFirmwareFile);

                                // In an unattended run a failed firmware push is only reported; an
                                // interactive run must answer "y" to go on with the ROM update.
                                if (!romUpdateSuccessful)
                                {
                                    if (NoPause)
                                    {
                                        Console.WriteLine("Firmware update failed, skipping rom (base) update");
                                    }
                                    else
                                    {
                                        Console.WriteLine("Firmware update failed, continue to rom (base) update");
                                        Console.WriteLine("(press 'y' to continue without a firmware update or any other key to exit)");

                                        if (!Console.ReadLine().StartsWith("y", StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            StopProgram(1, "Firmware Update Failed");
                                        }
                                    }
                                }
                            }

                            // The ROM update runs whether or not a firmware push was tried or
                            // succeeded, with an empty progress callback.
                            RayfinUpdater.UpdateRayfinRom(Mod, TargetAddress, () => { }, (FileInfo)path);
                        }
                        catch (Exception e)
                        {
                            // The adb server is stopped here as well because StopProgram calls
                            // Environment.Exit, which ends the process without running the finally
                            // block.
                            ADB.KillServer();
                            StopProgram(1, "Cowabunga update failed: " + e.Message);
                        }
                        finally
                        {
                            ADB.KillServer();
                        }
                    }
                    else if (((FileInfo)path).Extension.Equals(".fw", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // A failed .fw update is only reported; the loop goes on with the next
                        // path.
                        if (!RayfinUpdater.UpdateRayfinFirmware(Mod, TargetAddress, (FileInfo)path))
                        {
                            Console.WriteLine("Firmware update failed, continue to rom (base) update");
                        }
                    }
                    else if (((FileInfo)path).Extension.Equals(".zip", StringComparison.InvariantCultureIgnoreCase))
                    {
                        RayfinUpdater.UpdateRayfinApp(Mod, TargetAddress, (FileInfo)path, isLast);
                    }
                    else
                    {
                        Console.WriteLine("Invalid File Type: " + ((FileInfo)path).Extension);
                        // This exception reaches the outer catch below, which prints it and moves
                        // on to the next path.
                        throw new InvalidDataException("Invalid File Type: " + ((FileInfo)path).Extension);
                    }
                }
                catch (Exception e)
                {
                    // Errors from one path are printed and the loop continues; exits through
                    // StopProgram end the process instead of landing here.
                    if (!tryingAll)
                    {
                        Console.WriteLine("Error: " + e.Message);
                    }
                }
            }
        }

        StopProgram(0, string.Empty);
    }

    private static string TrimAndPad(string text, int width)
    {
        // Text longer than the width is cut and given "..." so it stays exactly width characters;
        // the width must be at least 3 for the cut to work.
        text = text.Length > width ? text.Substring(0, width - 3) + "..." : text;
        if (string.IsNullOrEmpty(text))
        {
            return new string(' ', width);
        }

        // Centres the text, with any odd space on the right. For example, "Name" in 17 gives (17 -
        // 4) / 2 = 6 after PadRight(11), so 7 spaces follow it and PadLeft adds 6 in front.
        return text.PadRight(width - ((width - text.Length) / 2)).PadLeft(width);
    }

    /// <summary>
    /// Draws the camera table in green, numbering rows from 1 so the numbers match the selection
    /// prompt, then restores white text.
    /// </summary>
    private static void PrintResults()
    {
        Console.ForegroundColor = ConsoleColor.Green;
        PrintDivider(SpinnerWidth);
        PrintRow(("#", 5), ("Name", 17), ("Status", 14), ("Rom", 21), ("IPAddress", 17));
        PrintDivider(new int[] { 5, 17, 14, 21, 17 });
        for (int i = 0; i < Cameras.Count; i++)
        {
            string generationSuffix = string.Empty;
            // The generation suffix is shown only for "app2" cameras whose type is known.
            if (Cameras[i].Generation == "app2" && Cameras[i].CameraType != CameraType.Unknown_Ray_Missing_Camera_Type)
            {
                generationSuffix = " (" + Cameras[i].Generation + ")";
            }

            PrintRow(
                ((i + 1).ToString(), 5),
                (Cameras[i].PreferredName.Replace("SubC[ONO]_", string.Empty), 17),
                (Cameras[i].IsOnline ? Cameras[i].CameraType.ToString() + generationSuffix : "(Offline)", 14),
                (Cameras[i].RomVersion == "(None)" ? "Unknown Name" : Cameras[i].RomVersion, 21),
                (Cameras[i].TCPAddress["IPAddress"], 17)
                );
        }

        PrintDivider(new int[] { 5, 17, 14, 21, 17 });
        PrintRow(
                ((Cameras.Count + 1).ToString(), 5),
                (string.Empty, 17),
                (string.Empty, 14),
                (string.Empty, 21),
                ("Manual Input", 17)
                );
        PrintDivider(SpinnerWidth);
        Console.ForegroundColor = ConsoleColor.White;
    }

    /// <summary>
    /// Exit code 0 prints no message; code 1 prefixes "ERROR: ". Any "ERROR:" inside the message is
    /// removed and edge colons trimmed, so "Could not convert input Address to IP address:" prints
    /// without its trailing colon.
    /// </summary>
    private static void StopProgram(int exitNumber, string exitMessage)
    {
        if (exitNumber > 0)
        {
            Console.WriteLine(Environment.NewLine + (exitNumber == 1 ? "ERROR: " : string.Empty) + exitMessage.Replace("ERROR:", string.Empty).Trim(':').Trim());
        }

        if (!NoPause)
        {
            Console.WriteLine(Environment.NewLine + "Press any key to continue...");
            Console.ReadKey();
        }

        Environment.Exit(exitNumber);
    }

    /// <summary>
    /// Opens the package as a zip archive and searches every entry named RayfinService.sh, in any
    /// folder. It returns capture group 1 of the first match, or an empty string when no entry
    /// matches. For example, a script line "OSS_V4.1:" gives "OSS" for the type pattern.
    /// </summary>
    private static string GetFileProperty(FileInfo file, string regexExpression)
    {
        using (ZipArchive archive = ZipFile.Open(file.FullName, ZipArchiveMode.Read))
        {
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                if (entry.Name == "RayfinService.sh")
                {
                    StreamReader reader = new StreamReader(entry.Open());
                    Match match = Regex.Match(reader.ReadToEnd(), regexExpression);
                    if (match.Success)
                    {
                        return match.Groups[1].Value;
                    }
                }
            }
        }

        return string.Empty;
    }

    private static async Task<IEnumerable<CameraInfo>> GetCameraTask()
    {
        // ConfigureAwait(false) lets the continuation run on a pool thread, because ScanForCameras
        // is blocking the main thread while it polls.
        IEnumerable<CameraInfo> declaredCameras = await new OnoBrowser().GetCamerasAsync().ConfigureAwait(false);

        // The browser reports "nothing found" as a single placeholder entry; this is turned into
        // an empty result, and the other scanners are still waited for.
        if (declaredCameras.Count() == 1 && declaredCameras.First().Name == "No Rayfins Found")
        {
            return Enumerable.Empty<CameraInfo>();
        }
        else
        {
            return declaredCameras;
        }
    }

    /// <summary>
    /// Turns the event-based scanner into a task; TrySetResult makes any completion events after
    /// the first harmless, and the result is the sender of OnComplete cast to a list.
    /// </summary>
    private static async Task<IEnumerable<CameraInfo>> GetRayfinScannerCameraTask()
    {
        CameraEventSource scanner = new CameraEventSource();
        List<CameraInfo> rfs = new List<CameraInfo>();
        scanner.OnRayfinFound += (s, e) =>
        {
            rfs.Add(e);
        };

        TaskCompletionSource<List<CameraInfo>> tcs = new TaskCompletionSource<List<CameraInfo>>();
        scanner.OnComplete += (s, e) => { tcs.TrySetResult(s as List<CameraInfo>); };

        scanner.BeginScan();

        return await tcs.Task.ConfigureAwait(false);
    }

    /// <summary>
    /// No await is used here: the address scan blocks on .Result, so this method runs synchronously
    /// inside its Task.Run.
    /// </summary>
    private static async Task<IEnumerable<CameraInfo>> GetRayfinsTask()
    {
        List<CameraInfo> rfs = new List<CameraInfo>();

        foreach (IPAddress rf in RayfinScanner.GetRayfins().Result)
        {
            // Each bare address becomes a placeholder on port 8888 named "Unknown Name" with an
            // unknown type; GetCameraData checks for exactly that name and type when it fills in
            // the real values.
            rfs.Add(new CameraInfo
            {
                Name = "Unknown Name",
                TCPAddress = new SubCTools.Models.EthernetAddress(rf, 8888, string.Empty),
                CameraType = CameraType.Unknown_Ray_Missing_Camera_Type,
            });
        }

        return rfs;
    }

    /// <summary>
    /// Copies the device's answers onto the camera. Item2 is online state, Item4 ROM version, Item5
    /// generation. Type and name are overwritten only when they are still placeholders, so a camera
    /// becomes, for example, "RayNxe at " followed by Item3.
    /// </summary>
    private static void GetCameraData(CameraInfo camera)
    {
        Tuple<CameraType, bool, string, string, string> discoveredCamera = GetCameraDataFromAddress(camera.TCPAddress.Address);

        camera.IsOnline = discoveredCamera.Item2;
        if (camera.IsOnline)
        {
            camera.RomVersion = discoveredCamera.Item4;
            camera.Generation = discoveredCamera.Item5;

            if (camera.CameraType == CameraType.Unknown_Ray_Missing_Camera_Type)
            {
                camera.CameraType = discoveredCamera.Item1;
            }

            if (string.IsNullOrEmpty(camera.Name) || camera.Name == "Unknown Name")
            {
                camera.Name = $"{camera.CameraType} at {discoveredCamera.Item3}";
            }
        }
    }

    private static void MakeSpinner()
    {
        PrintDivider(SpinnerWidth);
    }

    private static void PrintDivider(int divideWidth)
    {
        Console.WriteLine(new string('-', divideWidth));
    }

    /// <summary>
    /// Gives every column the same width, (80 - n) / n with integer division; for 4 items that is
    /// 19 characters each.
    /// </summary>
    private static void PrintRow(params string[] items)
    {
        int width = (SpinnerWidth - items.Length) / items.Length;

        string row = "|";
        foreach (string item in items)
        {
            row += TrimAndPad(item, width) + "|";
        }

        Console.WriteLine(row);
    }

    private static void PrintRow(params (string Value, int Size)[] items)
    {
        string row = "|";
        foreach (var item in items)
        {
            row += TrimAndPad(item.Value, item.Size) + "|";
        }

        Console.WriteLine(row);
    }

    /// <summary>
    /// Joins the column widths with '+', trimming only the final one, so the divider lines up with
    /// PrintRow for the same sizes: 1 + sum + n characters.
    /// </summary>
    private static void PrintDivider(int[] items)
    {
        string drawnDivider = "|";
        foreach (int size in items)
        {
            drawnDivider += new string('-', size) + "+";
        }

        drawnDivider = drawnDivider.TrimEnd('+') + "|";
        Console.WriteLine(drawnDivider);
    }

    /// <summary>
    /// Starts the three scanners on the thread pool, which write their results and finished flags
    /// into these locals. The main thread polls the flags until all are done, Escape is pressed, or
    /// the 40 s ExitTimer fires.
    /// </summary>
    private static void ScanForCameras()
    {
        bool onoFinished = false;
        bool eventFinished = false;
        bool rayfinFinished = false;
        IEnumerable<CameraInfo> onoCameras = new List<CameraInfo>();
        IEnumerable<CameraInfo> eventCameras = new List<CameraInfo>();
        IEnumerable<CameraInfo> rayfinCameras = new List<CameraInfo>();

        Task.Run(async () =>
        {
            onoCameras = await GetCameraTask();
            onoFinished = true;
        });
        Task.Run(async () =>
        {
            eventCameras = await GetRayfinScannerCameraTask();
            eventFinished = true;
        });
        Task.Run(async () =>
        {
            rayfinCameras = await GetRayfinsTask();
            rayfinFinished = true;
        });

        ExitTimer.Start();

        int delaybase = 300;
        while (!SkipSearch && !ReadInput)
        {
            Console.Write($"Scanners: [{(rayfinFinished ? "+" : "-")}] [{(onoFinished ? "+" : "-")}] [{(eventFinished ? "+" : "-")}]" + new string(' ', 4));

            // Each outer pass makes up to four checks about 300 ms apart, so the status line
            // refreshes roughly every 1.2 s.
            for (int t = 0; t < 4; t++)
            {
                if (Console.KeyAvailable)
                {
                    ReadInput |= Console.ReadKey(true).Key == ConsoleKey.Escape;
                }

                SkipSearch = onoFinished & eventFinished & rayfinFinished;
                Console.Write($"Scanners: [{(rayfinFinished ? "+" : "-")}] [{(onoFinished ? "+" : "-")}] [{(eventFinished ? "+" : "-")}]" + new string('.', t + 1));

                if (SkipSearch || ReadInput)
                {
                    break;
                }
                else
                {
                    Thread.Sleep(delaybase);
                }
            }
        }

        ExitTimer.Stop();
        // Results are counted even when the search was cut short, so partial scanner output can
        // still be listed.
        RayfinsFound = onoCameras.Any() || eventCameras.Any() || rayfinCameras.Any();

        if (ReadInput)
        {
            Console.Write(Environment.NewLine + "No camera selected");
            if (RayfinScannerFound)
            {
                Console.WriteLine(", try pushing the rest button.");
            }
            Console.WriteLine("If idle for too long, the process will stop automatically.");
            if (RayfinsFound)
            {
                Console.WriteLine("Press any other key to continue.");
            }
            else
            {
                // When the search is cut short and nothing was found, the method returns with
                // ReadInput still true, which sends Main to the manual address prompt.
                return;
            }
        }

        if (SkipSearch)
        {
            Console.Write("Search completed");
        }

        Cameras.AddRange(onoCameras);
        Cameras.AddRange(eventCameras);

        // Address-only results are added only when no camera with the same PreferredName came from
        // the other two scanners.
        foreach (CameraInfo cam in rayfinCameras)
        {
            if (!Cameras.Any(item => item.PreferredName == cam.PreferredName))
            {
                Cameras.Add(cam);
            }
        }

        // Cleared so that from now on ReadInput reports only an Escape during the detail lookup
        // below.
        ReadInput = false;

        Console.Write(Environment.NewLine + "Scanning for details...");

        foreach (CameraInfo camera in Cameras)
        {
            // Any key stops the per-camera detail lookup; only Escape also marks the scan as
            // cancelled, and the remaining cameras keep their scan values.
            if (Console.KeyAvailable)
            {
                ReadInput |= Console.ReadKey(true).Key == ConsoleKey.Escape;
                break;
            }
            else
            {
                GetCameraData(camera);
            }
        }

        Thread.Sleep(500);

        // The adb connection and server are released after the detail lookups, before Main opens
        // its own connection for the update.
        ADB.Disconnect();
        ADB.KillServer();

        if (ReadInput)
        {
            Console.WriteLine(Environment.NewLine + "Cancelled?");
            return;
        }
        else
        {
            Console.Write("Done" + Environment.NewLine);
        }

        // Sorting happens only after a completed lookup; a cancelled scan returns first and keeps
        // the merge order.
        Cameras.Sort(new SubCTools.Helpers.CameraInfoComparer());
    }

    /// <summary>
    /// Writes the first rfroarr.bin found anywhere in the package next to the package. If none
    /// exists, nothing is written, and Main's File.Exists check turns the firmware push off.
    /// </summary>
    private static void ExtractOnly(FileInfo file)
    {
        string temp = file.DirectoryName + @"\rfroarr.bin";

        //If rfroarr.bin exists at the root, delete it
        File.Delete(temp);

        //Extracts the first instance of rfroarr.bin
        using (ZipArchive archive = ZipFile.OpenRead(file.FullName))
        {
            ZipArchiveEntry firstBin = archive.Entries.FirstOrDefault(item => item.Name == "rfroarr.bin");

            firstBin?.ExtractToFile(temp);
        }
    }
}
