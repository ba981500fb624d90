/*
 * Tests the Hoppie class against a local relay process that each test starts on a free port and
 * that Dispose kills. The bridge side reaches the relay through the HOPPIE_URL environment
 * variable. Unit plays a second station, such as an ATC unit, that posts form fields with its own
 * logon code. This lets a test read what the pilot side sent and queue messages for it. The Poll
 * helper calls the class's private Poll through reflection, so queued messages are fetched at a
 * known moment. The pauses of 3.1 seconds keep requests further apart than the spacing the class
 * enforces.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Mobile;
using Xunit;

public class HoppieTests : IDisposable
{
    readonly System.Diagnostics.Process relay;
    readonly string url;

    public HoppieTests()
    {
        int port = Helpers.FreePort();
        // The relay takes its port and two logon codes. pilotcode1 is the code the pilot side uses
        // below, and unitcode1 is the one Unit uses.
        relay = Helpers.Stub("stubs/Hoppie/bin/Debug/net48/HoppieRelay.exe", port + " pilotcode1 unitcode1");
        url = "http://127.0.0.1:" + port + "/acars/system/connect.html";
        // This variable is process-wide, and each test's constructor overwrites it with the URL of
        // its own relay.
        Environment.SetEnvironmentVariable("HOPPIE_URL", url);
    }

    public void Dispose() { relay.Kill(); }

    // A second station on the relay, such as an ATC unit.
    string Unit(string from, string type, string to = "SERVER", string packet = "")
    {
        // Posts logon, from, to, type and packet as a form and returns the relay's raw reply text,
        // for example "ok {...}" for a poll.
        using (var web = new System.Net.WebClient())
            return Encoding.UTF8.GetString(web.UploadValues(url, new NameValueCollection { { "logon", "unitcode1" }, { "from", from }, { "to", to }, { "type", type }, { "packet", packet } }));
    }

    /// <summary>
    /// Poll is private and returns a Task. Waiting on it ensures the fetch has finished before the
    /// state is checked.
    /// </summary>
    static void Poll(Hoppie hoppie) { ((Task)typeof(Hoppie).GetMethod("Poll", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(hoppie, null)).Wait(); }

    /// <summary>
    /// Single throws unless exactly one message carries this text.
    /// </summary>
    static Dictionary<string, object> Message(Dictionary<string, object> state, string text) { return JsonHelper.Rows(state, "messages").Single(m => JsonHelper.GetString(m, "text") == text); }

    [Fact]
    public void PhoneLogsOnAndAnswersAUnitThroughTheRelay()
    {
        int port = Helpers.FreePort();
        using (var bridge = Program.Create(Helpers.Config(port), "secret", false, true))
        using (var phone = new Phone(port, "secret"))
        using (phone.Beat())
        {
            phone.Send(JsonHelper.Obj("type", "hoppieConnect", "callsign", "CCA123", "logon", "wrongcode"));
            // A wrong logon code must come back as an error in the pushed state.
            phone.Wait("hoppieState", h => JsonHelper.GetString(h, "error") == "Hoppie 登录码无效或未获授权");
            Thread.Sleep(3100);
            phone.Send(JsonHelper.Obj("type", "hoppieConnect", "callsign", "CCA123", "logon", "pilotcode1"));
            phone.Wait("hoppieState", h => JsonHelper.GetBool(h, "connected"));
            Thread.Sleep(3100);
            phone.Send(JsonHelper.Obj("type", "hoppieLogon", "to", "ZSHA"));
            // This waits until the logon request has been sent (busy is false) before the unit
            // reads it from the relay.
            phone.Wait("hoppieState", h => JsonHelper.GetString(h, "phase") == "logonPending" && !JsonHelper.GetBool(h, "busy"));
            // The packet follows /data2/min/mrn/response/text. The logon request has min 0, an
            // empty mrn and response Y.
            Assert.Equal("ok {CCA123 cpdlc {/data2/0//Y/REQUEST LOGON}}", Unit("ZSHA", "poll"));
            // ZSHA accepts the logon with mrn 0, which points at the request, then sends a WU
            // clearance numbered 2.
            Unit("ZSHA", "cpdlc", "CCA123", "/data2/1/0/NE/LOGON ACCEPTED");
            Unit("ZSHA", "cpdlc", "CCA123", "/data2/2//WU/CLIMB TO FL330");
            Thread.Sleep(3100);
            // The bridge's Hoppie instance is taken from its private hoppie field so that it polls
            // now.
            Poll((Hoppie)typeof(Bridge).GetField("hoppie", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(bridge));
            var state = phone.Wait("hoppieState", h => JsonHelper.GetString(h, "phase") == "online" && !JsonHelper.GetBool(h, "busy"));
            var clearance = Message(state, "CLIMB TO FL330");
            // A WU message offers exactly these three replies, in this order.
            Assert.Equal(new[] { "WILCO", "UNABLE", "STANDBY" }, ((System.Collections.IEnumerable)JsonHelper.Get(JsonHelper.Map(clearance, "cpdlc"), "replies")).Cast<string>());
            Thread.Sleep(3100);
            phone.Send(JsonHelper.Obj("type", "hoppieReply", "messageId", JsonHelper.GetString(clearance, "id"), "answer", "WILCO"));
            phone.Wait("hoppieState", h => JsonHelper.GetBool(Message(h, "CLIMB TO FL330"), "resolved"));
            // The pilot's reply has min 1, the next number after the logon's 0, and mrn 2 for the
            // clearance. The response is N because the answer needs no reply.
            Assert.Equal("ok {CCA123 cpdlc {/data2/1/2/N/WILCO}}", Unit("ZSHA", "poll"));
        }
    }

    [Fact]
    public void LogonAcceptanceRepliesDuplicatesAndSpacing()
    {
        // The test uses the class directly, without a bridge. Changed receives each published
        // state, and the test keeps only the latest one.
        var hoppie = new Hoppie(new object(), false);
        Dictionary<string, object> state = null;
        hoppie.Changed = s => state = s;
        hoppie.Handle(JsonHelper.Obj("type", "hoppieConnect", "callsign", "CCA123", "logon", "pilotcode1")).Wait();
        // A logon sent right after the connect is refused, because the two requests are less than
        // three seconds apart.
        hoppie.Handle(JsonHelper.Obj("type", "hoppieLogon", "to", "ZSHA")).Wait();
        Assert.Equal("上一请求尚未结束或间隔不足 3 秒，请稍候", JsonHelper.GetString(state, "error"));
        Thread.Sleep(3100);
        hoppie.Handle(JsonHelper.Obj("type", "hoppieLogon", "to", "ZSHA")).Wait();
        // An acceptance from ZSPD, a station that was not asked, must not complete the logon.
        Unit("ZSPD", "cpdlc", "CCA123", "/data2/1/0/NE/LOGON ACCEPTED");
        // ZSHA's acceptance refers to mrn 5, which the test expects not to match the logon
        // request, so the phase stays logonPending.
        Unit("ZSHA", "cpdlc", "CCA123", "/data2/2/5/NE/LOGON ACCEPTED");
        Unit("ZSHA", "telex", "CCA123", "HELLO");
        // A second, identical telex is expected to be recorded only once.
        Unit("ZSHA", "telex", "CCA123", "HELLO");
        Thread.Sleep(3100);
        Poll(hoppie);
        Assert.Equal("logonPending", JsonHelper.GetString(state, "phase"));
        Assert.Single(JsonHelper.Rows(state, "messages"), m => JsonHelper.GetString(m, "text") == "HELLO");
        // An acceptance with mrn 0 matches the logon request and moves the phase to online.
        Unit("ZSHA", "cpdlc", "CCA123", "/data2/3/0/NE/LOGON ACCEPTED");
        Thread.Sleep(3100);
        Poll(hoppie);
        Assert.Equal("online", JsonHelper.GetString(state, "phase"));
        Thread.Sleep(3100);
        // The request goes out with an empty to field while the phase is online with ZSHA.
        hoppie.Handle(JsonHelper.Obj("type", "hoppieSend", "kind", "cpdlc", "to", "", "text", "REQUEST CLIMB FL350")).Wait();
        // STANDBY refers to mrn 1, the request, so it sets the request's status. UNABLE refers to
        // mrn 9, which does not match, so the request's answer stays STANDBY.
        Unit("ZSHA", "cpdlc", "CCA123", "/data2/4/1/NE/STANDBY");
        Unit("ZSHA", "cpdlc", "CCA123", "/data2/5/9/NE/UNABLE");
        Thread.Sleep(3100);
        Poll(hoppie);
        var request = Message(state, "REQUEST CLIMB FL350");
        Assert.Equal(new object[] { "standby", "STANDBY" }, new object[] { JsonHelper.GetString(request, "status"), JsonHelper.GetString(request, "answer") });
        hoppie.Dispose();
    }
}
