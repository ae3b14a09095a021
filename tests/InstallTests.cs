/*
 * Runs the program with package files and a camera address, then checks what lands in the test
 * camera's folder. It covers a ROM installed into the other slot with its firmware pushed,
 * firmware alongside an invalid type, and an app plus a folder with a single reboot. It also
 * covers ROM refusals for a wrong type, an older version or a missing backup, and a camera that
 * cannot be reached.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Xunit;

public class InstallTests
{
    /// <summary>
    /// The service script the test camera starts with, so a package carrying it matches an NXE
    /// camera at ROM 4.0.123.1.
    /// </summary>
    private const string Service = "NXE_V4.0:\nV4.0.123.1:\n";

    [Fact]
    public void Rom()
    {
        // The package holds a firmware file, a ROM image and a service script with an extra
        // NewRomVer line.
        string swu = ProgramRun.Package("new.swu", "rfroarr.bin", "firmware", "rom.img", "rom", "RayfinService.sh", Service + "NewRomVer: 4.0.123\n");
        using (Camera camera = new Camera("10.77.0.2"))
        {
            ProgramRun run = new ProgramRun(swu, "10.77.0.2");
            Assert.Equal(0, run.Exit());
            Assert.True(camera.Read("data/push_cowabunga") != null, run.Output);
            // The firmware extracted beside the package and the copy pushed to /data must have the
            // same bytes.
            Assert.Equal(Md5(Path.Combine(Path.GetDirectoryName(swu), "rfroarr.bin")), Md5(Path.Combine(camera.Folder, "data/rfroarr.bin")));
            Assert.Equal("rom", camera.Read("mnt/active/app/rom.img"));
            // The camera starts in slot "sd", so the ROM goes into "app2" and the active link
            // moves there.
            Assert.Equal("app2", camera.Read("mnt/active/app/swbuild.ver").Trim());
            Assert.Equal("NXE", camera.Read("data/DefaultService.txt").Trim());
            // Exactly one reboot line is expected.
            Assert.Equal("reboot\n", camera.Read("reboots"));
        }

        // A camera without a build file counts as running "sd", which the ROM leaves alone.
        using (Camera camera = new Camera("10.77.0.2"))
        {
            File.Delete(Path.Combine(camera.Folder, "mnt/sd/app/swbuild.ver"));
            ProgramRun run = new ProgramRun(swu, "10.77.0.2");
            Assert.Equal(0, run.Exit());
            Assert.Equal("app2", camera.Read("mnt/active/app/swbuild.ver").Trim());
            // The sd slot's service script is left unchanged.
            Assert.Equal(Service, camera.Read("mnt/sd/app/RayfinService.sh"));
        }
    }

    [Fact]
    public void FirmwareAndInvalidType()
    {
        using (Camera camera = new Camera("10.77.0.2"))
        {
            string firmware = Path.Combine(Path.GetTempPath(), "rayfin.fw");
            string text = Path.Combine(Path.GetTempPath(), "x.txt");
            File.WriteAllText(firmware, "firmware");
            File.WriteAllText(text, "text");
            // Both files go in one run: the .fw is pushed and checked, and the .txt is rejected by
            // its extension without stopping the run.
            ProgramRun run = new ProgramRun(firmware, text, "10.77.0.2");
            Assert.Equal(0, run.Exit());
            Assert.Equal(Md5(firmware), Md5(Path.Combine(camera.Folder, "data/rayfin.fw")));
            Assert.DoesNotContain("Firmware update failed", run.Output);
            Assert.Contains("Invalid File Type: .txt", run.Output);
        }
    }

    [Fact]
    public void AppAndFolder()
    {
        using (Camera camera = new Camera("10.77.0.2"))
        {
            // An empty package is made only to get a fresh temporary folder, which is then pushed
            // as a folder item.
            string folder = Path.GetDirectoryName(ProgramRun.Package("x.zip"));
            File.WriteAllText(Path.Combine(folder, "folder.txt"), "folder");
            ProgramRun run = new ProgramRun(ProgramRun.Package("app.zip", "app.txt", "app"), folder, "10.77.0.2");
            Assert.Equal(0, run.Exit());
            Assert.Equal("app", camera.Read("mnt/active/app/app.txt"));
            Assert.Equal("folder", camera.Read("mnt/active/app/folder.txt"));
            Assert.Equal("NXE", camera.Read("data/DefaultService.txt").Trim());

            // Only the last item reboots the camera.
            Assert.Equal("reboot\n", camera.Read("reboots"));
        }
    }

    [Fact]
    public void RomErrors()
    {
        using (Camera camera = new Camera("10.77.0.2"))
        {
            ProgramRun wrongType = new ProgramRun(ProgramRun.Package("3dar.swu", "RayfinService.sh", "3DAR_V4.0:\nV4.0.123.1:\n"), "10.77.0.2");
            // A 3DAR package on an NXE camera is refused with exit code 1.
            Assert.Equal(1, wrongType.Exit());
            Assert.Contains("does not match package", wrongType.Output);

            // ROM 3.3.500 is older than the camera's 4.0.123, and the refusal points at the backup
            // ROM.
            ProgramRun old = new ProgramRun(ProgramRun.Package("old.swu", "RayfinService.sh", "NXE_V3.3:\nV3.3.500.1:\nNewRomVer: 3.3.500\n"), "10.77.0.2");
            Assert.Equal(1, old.Exit());
            Assert.Contains("cannot change to the backup ROM directly", old.Output);

            File.Delete(Path.Combine(camera.Folder, "dev/sde1/RayfinBackup/backup.swu"));
            string rom = ProgramRun.Package("new.swu", "RayfinService.sh", Service);
            ProgramRun noBackup = new ProgramRun(rom, "10.77.0.2");
            // With the backup file gone, the install exits with code 3.
            Assert.Equal(3, noBackup.Exit());
            Assert.Contains("No backup found", noBackup.Output);

            // A missing backup folder lists nothing too.
            Directory.Delete(Path.Combine(camera.Folder, "dev/sde1/RayfinBackup"));
            Assert.Equal(3, new ProgramRun(rom, "10.77.0.2").Exit());
            // None of the refused ROMs rebooted the camera.
            Assert.Null(camera.Read("reboots"));
        }

        // No camera answers at 10.77.0.3: the item fails and the run goes on.
        ProgramRun noCamera = new ProgramRun(ProgramRun.Package("app.zip", "app.txt", "app"), "10.77.0.3");
        Assert.Equal(0, noCamera.Exit());
        Assert.Contains("Error: ADB Connection failed", noCamera.Output);
    }

    private static string Md5(string path)
    {
        using (MD5 md5 = MD5.Create())
        {
            // Hex with dashes is enough, since both sides of each comparison use this helper.
            return BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(path)));
        }
    }
}
