using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

// The tests share one adb server and one pair of camera addresses, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The program started as users start it: a process under Mono, its output gathered as it comes.
internal sealed class ProgramRun
{
    private readonly Process process;
    private readonly StringBuilder output = new StringBuilder();

    public ProgramRun(params string[] args)
    {
        string program = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RayfinUpdateConsole.exe");
        process = Camera.Start("mono", string.Join(" ", new[] { program }.Concat(args).Select(arg => $"\"{arg}\"")));
        process.OutputDataReceived += (s, e) => Gather(e.Data);
        process.ErrorDataReceived += (s, e) => Gather(e.Data);
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public string Output
    {
        get
        {
            lock (output)
            {
                return output.ToString();
            }
        }
    }

    public void WaitFor(string text)
    {
        Assert.True(SpinWait.SpinUntil(() => Output.Contains(text), 60000), Output);
    }

    // The scan reads keys, so an answer is typed only once its prompt shows, as a user does.
    public void Type(string prompt, string line)
    {
        WaitFor(prompt);
        process.StandardInput.WriteLine(line);
    }

    public int Exit()
    {
        process.StandardInput.Close();
        Assert.True(process.WaitForExit(120000), Output);
        process.WaitForExit();
        return process.ExitCode;
    }

    // A zip made in the test, of entries given as name and text.
    public static string Package(string name, params string[] entries)
    {
        string path = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName, name);
        using (ZipArchive archive = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            for (int i = 0; i < entries.Length; i += 2)
            {
                using (StreamWriter writer = new StreamWriter(archive.CreateEntry(entries[i]).Open()))
                {
                    writer.Write(entries[i + 1]);
                }
            }
        }

        return path;
    }

    private void Gather(string line)
    {
        lock (output)
        {
            output.AppendLine(line);
        }
    }
}

// A stand-in camera (stubs/camera.py) in the rfcam namespace, its folder laid out as an NXE camera
// whose active slot is "sd", which has one backup and an empty /data.
internal sealed class Camera : IDisposable
{
    private readonly Process process;

    public Camera(string address, string name = "SubC[ONO]_Cam1")
    {
        Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        Write("mnt/sd/app/RayfinService.sh", "NXE_V4.0:\nV4.0.123.1:\n");
        Write("mnt/sd/app/swbuild.ver", "sd\n");
        Write("dev/sde1/RayfinBackup/backup.swu", "backup");
        Directory.CreateDirectory(Path.Combine(Folder, "data"));
        Start("ln", $"-s sd {Folder}/mnt/active").WaitForExit();

        // The adb server would keep a camera that ran before at this address as an offline device.
        Start("adb", "kill-server").WaitForExit();

        string root = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", "camera.py")))
        {
            root = Path.GetDirectoryName(root);
        }

        process = Start("ip", $"netns exec rfcam python3 {root}/stubs/camera.py {address} {name} {Folder}");
        Assert.Equal("ready", process.StandardOutput.ReadLine());
    }

    public string Folder { get; }

    public static Process Start(string program, string arguments)
    {
        ProcessStartInfo info = new ProcessStartInfo(program, arguments)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        info.EnvironmentVariables["MONO_IOMAP"] = "all";
        return Process.Start(info);
    }

    public string Read(string path)
    {
        return File.Exists(Path.Combine(Folder, path)) ? File.ReadAllText(Path.Combine(Folder, path)) : null;
    }

    public void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Folder, path)));
        File.WriteAllText(Path.Combine(Folder, path), text);
    }

    // The reset button.
    public void Press()
    {
        Start("kill", $"-USR1 {process.Id}").WaitForExit();
    }

    public void Dispose()
    {
        process.Kill();
        process.WaitForExit();
    }
}
