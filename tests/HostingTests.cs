/*
 * Checks embedding and UI refresh through the bridge's command protocol, and the Latch
 * command-line modes that RunMode starts as separate runs returning an exit code and output.
 * Inspection and registration read a Latch library and fail with exit code 1 when it is missing or
 * lacks the export. Registration writes into a per-test home directory, which is deleted
 * afterwards whatever the outcome. The ActiveX jobs only need to end in an error reply or exit
 * code while the bridge keeps answering.
 */
using System.IO;
using Xunit;
using static BridgeProcess;

/// <summary>
/// Hosting, state, FLUSH_UI, previews, property pages and the Latch command-line
/// modes. ActiveX hosting and COM activation stop at Mono's limits (README), cleanly.
/// </summary>
public class HostingTests
{
    [Fact]
    public void HostEmbedMakesTheControlWindowOnceAndReusesIt()
    {
        using (var b = new BridgeProcess())
        {
            int oid = b.CreateStub();
            string first = b.Send("HOST_EMBED\t" + oid + "\t0\t0\t0\t200\t80");
            // The reply carries a nonzero window handle.
            Assert.Matches("^OK\t[1-9][0-9]*$", first);
            // A second embed with a new size gives back the same handle rather than a new window.
            Assert.Equal(first, b.Send("HOST_EMBED\t" + oid + "\t0\t0\t0\t300\t90"));
            // Oid 99 was never created, so the embed fails.
            Assert.StartsWith("ERR\t", b.Send("HOST_EMBED\t99\t0\t0\t0\t300\t90"));
        }
    }

    [Fact]
    public void FlushUiRefreshesAHostedControlThatChanged()
    {
        using (var b = new BridgeProcess())
        {
            int oid = b.CreateStub();
            b.Send("HOST_EMBED\t" + oid + "\t0\t0\t0\t200\t80");
            // Display is the caption, a space and the value, so an empty caption with value 0
            // reads as a space and 0.
            Assert.Equal("OK\tS:" + B64(" 0"), b.Get(oid, "Display"));
            b.Put(oid, "Caption", "S:" + B64("shown"));
            Assert.Equal("OK", b.Send("FLUSH_UI"));
            // After FLUSH_UI the display shows the new caption ahead of the value.
            Assert.Equal("OK\tS:" + B64("shown 0"), b.Get(oid, "Display"));
        }
    }

    [Fact]
    public void InspectLatchPrintsTheControlsMembers()
    {
        var run = RunMode(null, "--inspect-latch", Lib("liblatchcontrol.so"));
        Assert.Equal(0, run.Code);
        // Output is JSON listing each class by ProgID, then its properties and events in order.
        Assert.StartsWith("{\"classes\":[{\"progId\":\"LatchStub.Control\"", run.Output);
        Assert.Contains("\"properties\":[\"Caption\",\"Value\",\"Redraw\",\"Display\"]", run.Output);
        Assert.Contains("\"events\":[\"Changed\",\"BeforeCommit\"]", run.Output);
        Assert.Equal(1, RunMode(null, "--inspect-latch", Lib("missing.so")).Code);
        // A library without the export is refused too.
        Assert.Equal(1, RunMode(null, "--inspect-latch", Lib("libwin32.so")).Code);
    }

    [Fact]
    public void RegisterLatchWritesTheKeysAndUnregisterRemovesThem()
    {
        // A fresh home keeps the registry writes in a folder the test owns and removes.
        string home = Directory.CreateTempSubdirectory("latchhome").FullName;
        try
        {
            // Mono keeps its registry as folders under the home, with key names lowercased.
            string classes = Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "classes");
            var reg = RunMode(home, "--register-latch", Lib("liblatchcontrol.so"));
            Assert.Equal(0, reg.Code);
            Assert.Contains("LatchStub.Control", reg.Output);
            string progIdValue = File.ReadAllText(Path.Combine(classes, "latchstub.control", "clsid", "values.xml"));
            Assert.Contains("{CB578345-1D90-4BD1-B0B3-3C1A9C86F142}", progIdValue);
            // The InprocServer32 value records the library path passed on the command line.
            string inproc = File.ReadAllText(Path.Combine(classes, "clsid", "{cb578345-1d90-4bd1-b0b3-3c1a9c86f142}", "inprocserver32", "values.xml"));
            Assert.Contains(Lib("liblatchcontrol.so"), inproc);
            Assert.Equal(0, RunMode(home, "--unregister-latch", Lib("liblatchcontrol.so")).Code);
            // Unregistering deletes both the ProgID and the CLSID keys.
            Assert.False(Directory.Exists(Path.Combine(classes, "latchstub.control")));
            Assert.False(Directory.Exists(Path.Combine(classes, "clsid", "{cb578345-1d90-4bd1-b0b3-3c1a9c86f142}")));
            Assert.Equal(1, RunMode(home, "--register-latch", Lib("libwin32.so")).Code);
        }
        finally
        {
            Directory.Delete(home, true);
        }
    }

    [Fact]
    public void ActiveXJobsStopAtMonosLimitsWithAnError()
    {
        using (var b = new BridgeProcess())
        {
            string stub = B64(Lib("liblatchcontrol.so") + "!LatchStub.Control");
            // Hosting and preview fail with ERR, yet the bridge stays alive and still answers
            // QUIT.
            Assert.StartsWith("ERR\t", b.Send("CREATE_HOSTED\t" + stub + "\t0\t0\t0\t100\t50"));
            Assert.StartsWith("ERR\t", b.Send("PREVIEW\t" + B64("LatchStub.Control") + "\t100\t50\t" + B64("/tmp/x.bmp") + "\t\t\t"));
            Assert.Equal("OK", b.Send("QUIT"));
        }
        Assert.Equal(1, RunMode(null, "--design-preview", B64("LatchStub.Control"), "100", "50", "/tmp/x.bmp").Code);
        // Property pages report failure on output with a PROPPAGES_ERR prefix as well as exit code
        // 1.
        var pages = RunMode(null, "--proppages", B64("LatchStub.Control"), B64("Pages"));
        Assert.Equal(1, pages.Code);
        Assert.StartsWith("PROPPAGES_ERR\t", pages.Output);
    }
}
