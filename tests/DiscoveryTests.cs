/*
 * Drives discovery end to end: the program starts with only an app package, the test cameras
 * answer its scans, and the tests read the printed table and type a choice. They cover the table
 * rows, picking one camera, the reset-button path, out-of-range and non-numeric input, manual
 * address entry and the prompt shown when no camera answers.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

// Discovery runs with the .zip alone, and the choice is typed once the table's prompt shows.
public class DiscoveryTests
{
    private const string Prompt = "enter a camera number";
    private static readonly string App = ProgramRun.Package("app.zip", "app.txt", "app");

    [Fact]
    public void ListAndChoose()
    {
        using (Camera cam1 = new Camera("10.77.0.2"))
        using (Camera cam2 = new Camera("10.77.0.3", "SubC[ONO]_Cam2"))
        {
            ProgramRun run = new ProgramRun(App);
            run.WaitFor(Prompt);
            // Each mDNS row shows name, type, ROM version and address, taken from the camera's
            // service script.
            Assert.Matches(@"\|\s*Cam1\s*\|\s*RayNxe\s*\|\s*4\.0\.123\.1\s*\|\s*10\.77\.0\.2\s*\|", run.Output);
            Assert.Matches(@"\|\s*Cam2\s*\|\s*RayNxe\s*\|\s*4\.0\.123\.1\s*\|\s*10\.77\.0\.3\s*\|", run.Output);

            // The address sweep lists both again, named after their type and address.
            Assert.Equal(2, Regex.Matches(run.Output, @"\|RayNxe at 10\.7\.\.\.\|").Count);
            // Cam2's row number is read from the table, so the test does not depend on the order
            // of the rows.
            run.Type(Prompt, Regex.Match(run.Output, @"\|\s*(\d+)\s*\|\s*Cam2\s*\|").Groups[1].Value);
            Assert.Equal(0, run.Exit());
            Assert.Equal("app", cam2.Read("mnt/active/app/app.txt"));
            // Only the chosen camera gets the app.
            Assert.Null(cam1.Read("mnt/active/app/app.txt"));
        }
    }

    [Fact]
    public void ResetButton()
    {
        using (Camera camera = new Camera("10.77.0.3", "SubC[ONO]_Cam2"))
        {
            ProgramRun run = new ProgramRun(App);
            run.WaitFor("Scanning...");
            // The pause lets the press fall inside the listener's five-second window after
            // scanning starts.
            Thread.Sleep(1000);
            camera.Press();
            run.WaitFor(Prompt);

            // Listed once by its mDNS answer and once by its reset button.
            Assert.Equal(2, Regex.Matches(run.Output, @"\|\s*Cam2\s*\|").Count);
            run.Type(Prompt, "0");
            // Numbers start at 1, so 0 is outside the range and the run exits with 1.
            Assert.Equal(1, run.Exit());
        }
    }

    [Fact]
    public void Choices()
    {
        using (Camera camera = new Camera("10.77.0.2"))
        {
            ProgramRun typed = new ProgramRun(App);
            typed.WaitFor(Prompt);
            // The top number of the [1-n] range is the manual choice, which then asks for an
            // address.
            typed.Type(Prompt, Regex.Match(typed.Output, @"\[1-(\d+)\]").Groups[1].Value);
            typed.Type("Please input the IP address:", "10.77.0.2");
            Assert.Equal(0, typed.Exit());
            Assert.Equal("app", camera.Read("mnt/active/app/app.txt"));

            ProgramRun outside = new ProgramRun(App);
            outside.Type(Prompt, "99");
            Assert.Equal(1, outside.Exit());
            Assert.Contains("ERROR: That number is outside of the range", outside.Output);

            ProgramRun word = new ProgramRun(App);
            word.Type(Prompt, "first");
            Assert.Equal(1, word.Exit());
            Assert.Contains("ERROR: That input could not be converted to a number", word.Output);

            // With the reset-button port held alone by another program, that scanner never reports,
            // and the exit timer ends the search.
            using (Socket other = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { ExclusiveAddressUse = true })
            {
                other.Bind(new IPEndPoint(IPAddress.Any, 8888));
                ProgramRun held = new ProgramRun(App);
                // Choosing 1 here ends with "No camera selected" and exit code 0.
                held.Type(Prompt, "1");
                Assert.Equal(0, held.Exit());
                Assert.Contains("No camera selected", held.Output);
            }
        }
    }

    [Fact]
    public void NoCamera()
    {
        ProgramRun run = new ProgramRun(App);
        // Text that is not an address ends the run with exit code 1.
        run.Type("Make sure it is turned on and connected to the network...", "nowhere");
        Assert.Equal(1, run.Exit());
        Assert.Contains("Could not convert input Address to IP address", run.Output);
    }
}
