using System.Threading;
using Xunit;
using static BridgeProcess;

/// <summary>The start, the command loop and its answers to commands without an object.</summary>
public class LoopTests
{
    [Fact]
    public void QuitAnswersOkAndExitsZero_AfterCommandsSentWithPauses()
    {
        using (var b = new BridgeProcess())
        {
            Thread.Sleep(500);
            Assert.Equal("OK\t0", b.Send("POLLEVENTS"));
            Thread.Sleep(500);
            string err = b.Send("FROB");
            Assert.StartsWith("ERR\t", err);
            Assert.Equal("Comando desconocido", Text(err.Substring(4)));
            Thread.Sleep(500);
            Assert.Equal("OK", b.Send("QUIT"));
            Assert.True(b.Process.WaitForExit(20000));
            Assert.Equal(0, b.Process.ExitCode);
        }
    }

    [Fact]
    public void ClosingStdinEndsTheBridgeWithZero()
    {
        using (var b = new BridgeProcess())
        {
            Assert.Equal("OK\t0", b.Send("POLLEVENTS"));
            Assert.Equal(0, b.Close());
        }
    }

    [Fact]
    public void CommandsOnUnknownObjects()
    {
        using (var b = new BridgeProcess())
        {
            Assert.StartsWith("ERR\t", b.Send("GETID\t42\t" + B64("Caption")));
            Assert.StartsWith("ERR\t", b.Send("INVOKE\t42\t100\t2\t0"));
            Assert.Equal("OK", b.Send("EVENTDONE\t5"));
            Assert.Equal("OK", b.Send("RELEASE\t42"));
            Assert.Equal("OK", b.Send("LOADSTATE\t42\t" + B64("LBPB")));
            Assert.Equal("OK\t0", b.Send("ADVISE\t42"));
            // A malformed number is an error of that command alone; the loop goes on.
            Assert.StartsWith("ERR\t", b.Send("RELEASE\tx"));
            Assert.Equal("OK", b.Send("QUIT"));
        }
    }

    [Fact]
    public void EventsModeFallsBackToItsOwnWakeEvent()
    {
        // Mono has no named events, so the names cannot be opened and the loop wakes itself.
        using (var b = new BridgeProcess(null, "--events", "LatchCmd", "LatchResp"))
        {
            Assert.Equal("OK\t0", b.Send("POLLEVENTS"));
            Assert.Equal("OK", b.Send("QUIT"));
        }
    }
}
