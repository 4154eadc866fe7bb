/*
 * Drives a bridge child process through its text protocol to check how control events reach the
 * host: ADVISE hooks a sink, fired events are queued and handed out by POLLEVENTS, and deferred
 * events stop the control until the host answers EVENTDONE. Each test starts its own
 * BridgeProcess, creates a stub control, sends commands and compares the tab-separated replies.
 * EventFields splits each event into oid, base64 name, event id, argument count and arguments.
 * Queued events carry id 0, while a deferred event carries a nonzero id that its EVENTDONE must
 * repeat.
 */
using System.Diagnostics;
using System.Threading;
using Xunit;
using static BridgeProcess;

/// <summary>Events: ADVISE, POLLEVENTS, inline events with EVENTDONE, SET_NOTIFY_HWND.</summary>
public class EventTests
{
    [Fact]
    public void HookEventsAreQueuedForPollEvents()
    {
        using (var b = new BridgeProcess())
        {
            int oid = b.CreateStub();
            // ADVISE answers OK and 1 before any change is made, so the following Put is the
            // source of the event.
            Assert.Equal("OK\t1", b.Send("ADVISE\t" + oid));
            b.Put(oid, "Caption", "S:" + B64("hi"));
            string[] ev = EventFields(b.Send("POLLEVENTS"));
            // The Put fires Changed with two arguments, the property name and its new value, and
            // id 0 marks it as queued.
            Assert.Equal(new[] { oid.ToString(), B64("Changed"), "0", "2", "S:" + B64("Caption"), "S:" + B64("hi") }, ev);
            // A poll takes events off the queue, so the second one finds none.
            Assert.Equal("OK\t0", b.Send("POLLEVENTS"));
        }
    }

    [Fact]
    public void ConnectionPointEventsAreQueuedForPollEvents()
    {
        using (var b = new BridgeProcess())
        {
            int oid = b.CreateStub("liblatchcontrol_cp.so");
            Assert.Equal("OK\t1", b.Send("ADVISE\t" + oid));
            b.Put(oid, "Value", "D:1.5");
            // Mono gives the bridge no type information, so the event goes by its DISPID.
            string[] ev = EventFields(b.Send("POLLEVENTS"));
            Assert.Equal(new[] { oid.ToString(), B64("Event_1"), "0", "2", "S:" + B64("Value"), "D:1.5" }, ev);
        }
    }

    [Fact]
    public void PollEventsGivesSixteenEventsAtATime()
    {
        using (var b = new BridgeProcess())
        {
            int oid = b.CreateStub();
            b.Send("ADVISE\t" + oid);
            // Seventeen changes queue seventeen events, one more than a single poll hands out.
            for (int i = 0; i < 17; i++)
                b.Put(oid, "Value", "I:" + i);
            // The first reply holds OK, the count and sixteen events at one field each, 18 fields
            // in all.
            Assert.Equal(18, b.Send("POLLEVENTS").Split('\t').Length);
            string[] last = EventFields(b.Send("POLLEVENTS"));
            // The seventeenth event, from I:16, is left for the next poll, and its value comes
            // back widened to D:16.
            Assert.Equal("D:16", last[5]);
        }
    }

    [Fact]
    public void DeferredEventIsAnsweredInlineAndTakesTheHostsValue()
    {
        using (var b = new BridgeProcess())
        {
            int oid = b.CreateStub("liblatchcontrol_cp.so");
            b.Send("ADVISE\t" + oid);
            // Commit answers at once with N: and its argument unchanged, before the host has seen
            // the event.
            Assert.Equal("OK\tN:\tS:" + B64("draft"), b.Call(oid, "Commit", "S:" + B64("draft")));
            string[] ev = EventFields(b.PollUntilEvent());
            // Id 1 marks the event as deferred, and its single argument is the committed text.
            Assert.Equal(new[] { oid.ToString(), B64("Event_2"), "1", "1", "S:" + B64("draft") }, ev);
            // While the event waits for EVENTDONE, other commands are served and polls are empty.
            Assert.Equal("OK\t0", b.Send("POLLEVENTS"));
            Assert.Equal("OK\tS:", b.Get(oid, "Caption"));
            // EVENTDONE names event 1, argument 1 and the host's new value, and the control then
            // stores that value as its caption.
            Assert.Equal("OK", b.Send("EVENTDONE\t1\t1\tS:" + B64("final")));
            Assert.Equal("OK\tS:" + B64("final"), b.Get(oid, "Caption"));
            // The caption's change fired in the same pump, so it comes with the next poll.
            ev = EventFields(b.Send("POLLEVENTS"));
            // Only name, id and new value are checked; this event is itself deferred with id 2, so
            // it too is answered.
            Assert.Equal(new[] { B64("Event_1"), "2", "S:" + B64("final") }, new[] { ev[1], ev[2], ev[5] });
            Assert.Equal("OK", b.Send("EVENTDONE\t2"));
        }
    }

    [Fact]
    public void EventDoneWithDashKeepsTheArgument()
    {
        using (var b = new BridgeProcess())
        {
            int oid = b.CreateStub("liblatchcontrol_cp.so");
            b.Send("ADVISE\t" + oid);
            b.Call(oid, "Commit", "S:" + B64("kept"));
            // Field 2 is the event id that EVENTDONE has to repeat.
            Assert.Equal("1", EventFields(b.PollUntilEvent())[2]);
            // Another id is not this event's EVENTDONE; it runs as a plain command.
            Assert.Equal("OK", b.Send("EVENTDONE\t9\t1\tS:" + B64("other")));
            // A dash in place of the value leaves the argument as the control passed it, so the
            // caption stays kept.
            Assert.Equal("OK", b.Send("EVENTDONE\t1\t1\t-"));
            Assert.Equal("OK\tS:" + B64("kept"), b.Get(oid, "Caption"));
        }
    }

    [Theory]
    [InlineData("liblatchcontrol_cp.so")]
    [InlineData("liblatchcontrol.so")]
    public void SetNotifyHwndPostsToTheHostWindowOncePerPoll(string library)
    {
        using (var b = new BridgeProcess())
        {
            int oid = b.CreateStub(library);
            b.Send("ADVISE\t" + oid);
            Assert.Equal("OK", b.Send("SET_NOTIFY_HWND\t4242"));
            b.Put(oid, "Caption", "S:" + B64("a"));
            b.Put(oid, "Caption", "S:" + B64("b"));
            // Two changes before the poll give one reply with two events: OK, the count and two
            // fields.
            Assert.Equal(4, b.Send("POLLEVENTS").Split('\t').Length);
            b.Put(oid, "Caption", "S:" + B64("c"));
            // QUIT and Close end the child, so all of its stderr, where the posts are logged, has
            // been read.
            Assert.Equal("OK", b.Send("QUIT"));
            b.Close();
            string posts = b.Stderr.ToString();
            // a and b share one post before the poll and c makes the second, so the count is 2.
            Assert.Equal(2, posts.Split("PostMessage to window 4242, message 0x8013").Length - 1);
        }
    }

    [Fact]
    public void ReleasedObjectsSinkGetsNoMoreEvents()
    {
        using (var b = new BridgeProcess())
        {
            int oid = b.CreateStub("liblatchcontrol_cp.so");
            b.Send("ADVISE\t" + oid);
            // Commit raises a deferred event, and the object is released before that event is
            // polled.
            b.Call(oid, "Commit", "S:" + B64("late"));
            Assert.Equal("OK", b.Send("RELEASE\t" + oid));
            var watch = Stopwatch.StartNew();
            // For 300 ms every poll must come back empty, so the pending event never reaches the
            // released object's sink.
            while (watch.ElapsedMilliseconds < 300)
            {
                Assert.Equal("OK\t0", b.Send("POLLEVENTS"));
                Thread.Sleep(20);
            }
        }
    }
}
