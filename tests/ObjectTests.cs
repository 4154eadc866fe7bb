/*
 * Exercises the stub control through the bridge's object commands: create, resolve names to ids,
 * invoke property puts, gets and methods, and release. Values travel as typed tokens such as S:
 * with base64 text, I:, D: and N: for no value, and a method's reply lists its result followed by
 * its by-reference arguments.
 */
using Xunit;
using static BridgeProcess;

/// <summary>The stand-in Latch control: CREATE, GETID, INVOKE and RELEASE.</summary>
public class ObjectTests
{
    [Fact]
    public void CreateSetsAndReadsProperties()
    {
        using (var b = new BridgeProcess())
        {
            int oid = b.CreateStub();
            Assert.Equal("OK\tN:", b.Put(oid, "Caption", "S:" + B64("héllo")));
            // The lowercase name reaches the same property, and non-ASCII text survives the base64
            // round trip.
            Assert.Equal("OK\tS:" + B64("héllo"), b.Get(oid, "caption"));
            // An I: token is widened to the control's double; a get gives it back as D:.
            Assert.Equal("OK\tN:", b.Put(oid, "Value", "I:6"));
            Assert.Equal("OK\tD:6", b.Get(oid, "Value"));
        }
    }

    [Fact]
    public void GetIdGivesOneIdPerNameWhateverItsCase()
    {
        using (var b = new BridgeProcess())
        {
            int oid = b.CreateStub();
            int first = b.GetId(oid, "Caption");
            Assert.Equal(first, b.GetId(oid, "CAPTION"));
            // Value's id is one above Caption's.
            Assert.Equal(first + 1, b.GetId(oid, "Value"));
        }
    }

    [Fact]
    public void MethodSendsBackItsByRefArgument()
    {
        using (var b = new BridgeProcess())
        {
            int oid = b.CreateStub();
            b.Put(oid, "Caption", "S:" + B64("cd"));
            // Append puts its argument before the caption: the result I:4 is the length of abcd,
            // which also comes back in the by-ref argument.
            Assert.Equal("OK\tI:4\tS:" + B64("abcd"), b.Call(oid, "Append", "S:" + B64("ab")));
        }
    }

    [Fact]
    public void FailedCallsAnswerErr()
    {
        using (var b = new BridgeProcess())
        {
            int oid = b.CreateStub();
            b.Put(oid, "Value", "D:7.5");
            string err = b.Call(oid, "Divide", "I:0");
            Assert.StartsWith("ERR\t", err);
            // The error text after ERR and a tab is base64, decoded by Text.
            Assert.Equal("Cannot divide 7.5 by zero", Text(err.Substring(4)));
            // 7.5 divided by 3 gives D:2.5, and the argument comes back as D:3.
            Assert.Equal("OK\tD:2.5\tD:3", b.Call(oid, "Divide", "D:3"));
            // Dispatch id 999 matches no member, so INVOKE fails.
            Assert.StartsWith("ERR\t", b.Send("INVOKE\t" + oid + "\t999\t2\t0"));
            Assert.StartsWith("ERR\t", b.Call(oid, "NoSuchMember"));
        }
    }

    [Fact]
    public void ReleasedObjectIsGone()
    {
        using (var b = new BridgeProcess())
        {
            int oid = b.CreateStub();
            int id = b.GetId(oid, "Caption");
            Assert.Equal("OK", b.Send("RELEASE\t" + oid));
            // After release the oid is unknown to both GETID and INVOKE, even with an id resolved
            // earlier.
            Assert.StartsWith("ERR\t", b.Send("GETID\t" + oid + "\t" + B64("Caption")));
            Assert.StartsWith("ERR\t", b.Send("INVOKE\t" + oid + "\t" + id + "\t2\t0"));
            // Oids are not reused.
            Assert.Equal(oid + 1, b.CreateStub());
        }
    }

    [Fact]
    public void CreateOfUnknownProgIdOrMissingDllAnswersErr()
    {
        using (var b = new BridgeProcess())
        {
            // The text after ! is the ProgID; an unknown one or an unloadable library is refused
            // without ending the bridge.
            Assert.StartsWith("ERR\t", b.Send("CREATE\t" + B64(Lib("liblatchcontrol.so") + "!LatchStub.Nothing")));
            Assert.StartsWith("ERR\t", b.Send("CREATE\t" + B64(Lib("missing.so") + "!LatchStub.Control")));
            Assert.Equal("OK", b.Send("QUIT"));
        }
    }
}
