/*
 * Checks argument handling: with no arguments the program prints the version banner and exits with
 * 1, and a ROM package is parsed and reported before the connection fails.
 */
using Xunit;

public class ProgramTests
{
    [Fact]
    public void ArgumentErrors()
    {
        ProgramRun none = new ProgramRun();
        Assert.Equal(1, none.Exit());
        Assert.Contains("Default Rayfin Service Version: NXE / Rayfin Updater Version: ", none.Output);
        Assert.Contains("ERROR: No File/Directory/IPAddress specified", none.Output);

        ProgramRun missing = new ProgramRun("/nowhere/x.swu");
        // A missing path gives exit code 2, unlike the 1 of the other errors.
        Assert.Equal(2, missing.Exit());
        Assert.Contains("Does not exist", missing.Output);
    }

    [Fact]
    public void PackageIsRead()
    {
        // Nothing listens on 127.0.0.1, so the install stops at the connection after the package is read.
        ProgramRun run = new ProgramRun(ProgramRun.Package("rom.swu", "RayfinService.sh", "NXE_V4.0:\nV4.0.123.1:\n"), "127.0.0.1");
        Assert.Equal(1, run.Exit());
        Assert.Contains("SWU file found, Type: NXE, Version: 4.0.123.1", run.Output);
        Assert.Contains("ERROR: ADB Connection failed with the target '127.0.0.1'", run.Output);
    }
}
