/*
 * Checks the bridge's Host link against an EventBus helper process that listens on a free port.
 * The first number on its command line later reaches the phone as latitude. Linked sets up a
 * bridge and a paired phone that sends heartbeats and a hostConnect. It waits for the first state
 * that carries a position, passes the phone, the helper and that state to the test, and afterwards
 * kills the helper if it is still running. Tests drive the link in both directions. Phone commands
 * show up as lines on the helper's stdout, and lines written to the helper's stdin become message
 * or state pushes to the phone.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Mobile;
using Xunit;

public class HostTests
{
    const string EventBus = "stubs/EventBus/bin/Debug/net48/EventBus.exe";

    // A paired phone whose Host link to a fresh stand-in is up.
    static void Linked(Action<Phone, Process, System.Collections.Generic.Dictionary<string, object>> test)
    {
        // Each test gets two fresh ports, one for the phone and one for the helper.
        int port = Helpers.FreePort(), hostPort = Helpers.FreePort();
        using (var bus = Helpers.Stub(EventBus, hostPort + " 31.14 121.8 3000 2950"))
        using (Program.Create(Helpers.Config(port, hostPort), "secret", false, true))
        using (var phone = new Phone(port, "secret"))
        using (phone.Beat())
        {
            phone.Send(JsonHelper.Obj("type", "hostConnect"));
            // A position appears only once the Host has sent data, so this waits until the link is
            // actually up.
            var state = phone.Wait("state", s => JsonHelper.Get(s, "position") != null);
            // The kill sits in finally because disposing the Process object does not end the child
            // process.
            try { test(phone, bus, state); } finally { if (!bus.HasExited) bus.Kill(); }
        }
    }

    static string Line(Process bus, string start)
    {
        // The loop below skips helper output until a line starts with the given prefix. It blocks
        // with no timeout, and it returns null only if the helper's stdout ends first.
        string line;
        while ((line = bus.StandardOutput.ReadLine()) != null) if (line.StartsWith(start)) return line;
        return null;
    }

    static Func<System.Collections.Generic.Dictionary<string, object>, bool> Radio(int i, string key, object value)
    {
        // The test requires both radios to be present and compares with object.Equals, so a boxed
        // true matches a parsed bool and strings are compared by value.
        return s => JsonHelper.Rows(s, "radios").Length == 2 && Equals(JsonHelper.Get(JsonHelper.Rows(s, "radios")[i], key), value);
    }

    [Fact]
    public void StateCommandsAndPushToTalkGoThroughTheHostLink()
    {
        Linked((phone, bus, state) =>
        {
            // All six values are compared as one array, so a failure shows every value at once.
            // Only radio 0 is set to transmit.
            Assert.Equal(new object[] { "122.800", true, true, "2000", false, 31.14 }, new object[] { JsonHelper.GetString(JsonHelper.Rows(state, "radios")[0], "active"), JsonHelper.GetBool(JsonHelper.Rows(state, "radios")[0], "tx"), JsonHelper.GetBool(state, "simulator"), JsonHelper.GetString(state, "squawk"), JsonHelper.GetBool(state, "modeC"), JsonHelper.GetNumber(JsonHelper.Map(state, "position"), "lat") });
            // COM numbers in commands start at 1, so radio 2 appears as index 1 in the state's
            // radios.
            phone.Send(JsonHelper.Obj("type", "tune", "id", "t1", "radio", 2, "frequency", "127.000"));
            Assert.True(JsonHelper.GetBool(phone.Wait("result"), "ok"));
            phone.Wait("state", Radio(1, "active", "127.000"));
            Assert.Equal("command tune radio=2 frequency=127.000", Line(bus, "command"));
            phone.Send(JsonHelper.Obj("type", "connect", "id", "c1", "callsign", "CCA123", "aircraft", "A320", "selcal", "", "observer", false));
            Assert.Equal("CCA123", JsonHelper.GetString(phone.Wait("state", s => JsonHelper.GetBool(s, "network")), "callsign"));
            phone.Send(JsonHelper.Obj("type", "squawk", "id", "s1", "code", "8000"));
            // Matching on id skips the result of the earlier connect.
            Assert.Equal("应答机代码无效", JsonHelper.GetString(phone.Wait("result", r => JsonHelper.GetString(r, "id") == "s1"), "error"));
            // Push-to-talk changes transmitting on radio 0, the radio whose tx is true.
            phone.Send(JsonHelper.Obj("type", "ptt", "down", true));
            phone.Wait("state", Radio(0, "transmitting", true));
            phone.Send(JsonHelper.Obj("type", "ptt", "down", false));
            phone.Wait("state", Radio(0, "transmitting", false));
        });
    }

    [Fact]
    public void IncomingTrafficReachesThePhone()
    {
        Linked((phone, bus, state) =>
        {
            // Each stdin line is a kind word followed by its fields. A "|" in the ATIS line
            // reaches the phone as a newline.
            bus.StandardInput.WriteLine("radio ZSSS_TWR CLIMB FL100");
            bus.StandardInput.WriteLine("selcal ZSSS_CTR");
            bus.StandardInput.WriteLine("atis ZSPD_ATIS INFO A|RWY 35L");
            bus.StandardInput.WriteLine("invalid no such command");
            // The writer buffers its output, and without Flush the helper would receive nothing.
            bus.StandardInput.Flush();
            Assert.Equal("CLIMB FL100", JsonHelper.GetString(phone.Wait("message", m => JsonHelper.GetString(m, "kind") == "radio"), "text"));
            Assert.Equal("SELCAL 呼叫", JsonHelper.GetString(phone.Wait("message", m => JsonHelper.GetString(m, "kind") == "selcal"), "text"));
            Assert.Equal("INFO A\nRWY 35L", JsonHelper.GetString(phone.Wait("message", m => JsonHelper.GetString(m, "kind") == "atis"), "text"));
            // No filter is needed here, because the three earlier messages were already taken. The
            // next message reports that the Host refused the invalid line.
            Assert.Equal("Host 拒绝操作：no such command", JsonHelper.GetString(phone.Wait("message"), "text"));
        });
    }

    [Fact]
    public void ReceiveRulesForRadiosControllersAndNetworkLoss()
    {
        Linked((phone, bus, state) =>
        {
            // There is no COM 3, so "receiving 3 1" changes nothing. "receiving 2 1" marks index
            // 1, and index 0 has no receiving key.
            bus.StandardInput.WriteLine("receiving 3 1");
            bus.StandardInput.WriteLine("receiving 2 1");
            bus.StandardInput.WriteLine("controller ZSSS_APP 120.300 31.2 121.3 Shanghai Approach");
            bus.StandardInput.WriteLine("controller ZSPD_TWR 118.100 31.1 121.8 Pudong Tower");
            // Deleting a controller leaves one of the two, so the wait below depends on the delete
            // as well.
            bus.StandardInput.WriteLine("controllerdelete ZSPD_TWR");
            bus.StandardInput.Flush();
            state = phone.Wait("state", s => JsonHelper.Rows(s, "controllers").Length == 1 && JsonHelper.GetString(JsonHelper.Rows(s, "controllers")[0], "callsign") == "ZSSS_APP");
            Assert.True(JsonHelper.GetBool(JsonHelper.Rows(state, "radios")[1], "receiving"));
            Assert.Null(JsonHelper.Get(JsonHelper.Rows(state, "radios")[0], "receiving"));
            var controller = JsonHelper.Rows(state, "controllers")[0];
            Assert.Equal(new object[] { "120.300", "Shanghai Approach", 31.2, 121.3 }, new object[] { JsonHelper.GetString(controller, "frequency"), JsonHelper.GetString(controller, "name"), JsonHelper.GetNumber(controller, "lat"), JsonHelper.GetNumber(controller, "lon") });
            phone.Send(JsonHelper.Obj("type", "connect", "id", "c1", "callsign", "CCA123", "aircraft", "A320", "selcal", "", "observer", false));
            phone.Wait("state", s => JsonHelper.GetBool(s, "network"));
            phone.Send(JsonHelper.Obj("type", "disconnect", "id", "d1"));
            // The network key must be present as a bool, so a state that lacks it does not count
            // as disconnected.
            state = phone.Wait("state", s => JsonHelper.Get(s, "network") is bool && !JsonHelper.GetBool(s, "network"));
            Assert.Equal("", JsonHelper.GetString(state, "callsign"));
            // Leaving the network clears the callsign and the controller list.
            Assert.Empty(JsonHelper.Rows(state, "controllers"));
        });
    }

    [Fact]
    public void LostOrRefusedLinkIsReported()
    {
        Linked((phone, bus, state) =>
        {
            // Killing the helper drops the live link, which must be reported as a system message
            // followed by a state with hostConnected false.
            bus.Kill();
            Assert.Equal("Host 连接失败或心跳中断，请检查 Host 与版本", JsonHelper.GetString(phone.Wait("message", m => JsonHelper.GetString(m, "kind") == "system" && JsonHelper.GetString(m, "text").StartsWith("Host 连接")), "text"));
            Assert.False(JsonHelper.GetBool(phone.Wait("state"), "hostConnected"));
        });
        int port = Helpers.FreePort();
        // hostPort is a free port with nothing listening on it, so the connect is refused
        // outright.
        using (Program.Create(Helpers.Config(port, Helpers.FreePort()), "secret", false, true))
        using (var phone = new Phone(port, "secret"))
        {
            phone.Send(JsonHelper.Obj("type", "hostConnect"));
            Assert.StartsWith("Host 连接失败", JsonHelper.GetString(phone.Wait("message"), "text"));
        }
    }
}
