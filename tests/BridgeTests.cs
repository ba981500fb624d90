using System;
using System.Linq;
using System.Net.WebSockets;
using System.Threading;
using Mobile;
using Xunit;

public class BridgeTests
{
    [Fact]
    public void RightTokenPairsAndGetsTheThreeStates()
    {
        int port = Helpers.FreePort();
        using (var bridge = Program.Create(Helpers.Config(port), "secret", false, true))
        using (var phone = new Phone(port, "secret"))
        {
            Assert.False(JsonHelper.GetBool(phone.Wait("state"), "hostConnected"));
            Assert.Equal("stopped", JsonHelper.GetString(phone.Wait("voiceState"), "phase"));
            Assert.Equal("offline", JsonHelper.GetString(phone.Wait("hoppieState"), "phase"));
            Assert.Contains("已配对手机 1", bridge.Summary);
            // A command before the Host link answers with its error under the request id.
            phone.Send(JsonHelper.Obj("type", "squawk", "id", "a1", "code", "1200"));
            var result = phone.Wait("result");
            Assert.Equal("a1", JsonHelper.GetString(result, "id"));
            Assert.Equal("尚未连接 Host", JsonHelper.GetString(result, "error"));
        }
    }

    [Fact]
    public void WrongTokenIsClosedWith1008()
    {
        int port = Helpers.FreePort();
        using (var bridge = Program.Create(Helpers.Config(port), "secret", false, true))
        using (var phone = new Phone(port, "guess"))
        {
            Assert.Throws<TimeoutException>(() => phone.Wait("state", null, 3));
            Assert.Equal(WebSocketCloseStatus.PolicyViolation, phone.Closed);
            Assert.Contains("已配对手机 0", bridge.Summary);
        }
    }

    [Fact]
    public void TakenPortThrowsSocketException()
    {
        int port = Helpers.FreePort();
        using (Program.Create(Helpers.Config(port), "secret", false, true))
            Assert.ThrowsAny<System.Net.Sockets.SocketException>(() => Program.Create(Helpers.Config(port), "secret", false, true));
    }

    [Fact]
    public void PeerWithoutHeartbeatsIsClosed()
    {
        int port = Helpers.FreePort();
        using (Program.Create(Helpers.Config(port), "secret", false, true))
        using (var phone = new Phone(port, "secret"))
        using (new Timer(_ => { try { phone.Send(JsonHelper.Obj("type", "hello")); } catch { } }, null, 0, 500))
        {
            phone.Wait("state");
            Thread.Sleep(6500);
            Assert.NotNull(phone.Closed);
        }
    }

    [Fact]
    public void DemoHoppieConversationFromThePhone()
    {
        int port = Helpers.FreePort();
        using (var bridge = Program.Create(Helpers.Config(port), "demo", true, true))
        using (var phone = new Phone(port, "demo"))
        using (phone.Beat())
        {
            var state = phone.Wait("state");
            Assert.True(JsonHelper.GetBool(state, "demo"));
            phone.Send(JsonHelper.Obj("type", "hostConnect"));
            phone.Send(JsonHelper.Obj("type", "hoppieConnect", "callsign", "CCA123", "logon", ""));
            phone.Wait("hoppieState", h => JsonHelper.GetString(h, "phase") == "ready");
            Thread.Sleep(3100);
            phone.Send(JsonHelper.Obj("type", "hoppieLogon", "to", "ZSHA"));
            var online = phone.Wait("hoppieState", h => JsonHelper.GetString(h, "phase") == "online");
            Assert.Equal("ZSHA", JsonHelper.GetString(online, "atc"));
            var clearance = JsonHelper.Rows(online, "messages").Single(m => JsonHelper.GetBool(m, "actionable"));
            Thread.Sleep(3100);
            phone.Send(JsonHelper.Obj("type", "hoppieReply", "messageId", JsonHelper.GetString(clearance, "id"), "answer", "WILCO"));
            var replied = phone.Wait("hoppieState", h => JsonHelper.Rows(h, "messages").Any(m => JsonHelper.GetString(m, "reply") == "WILCO"));
            var wilco = JsonHelper.Rows(replied, "messages").Single(m => JsonHelper.GetBool(m, "outgoing") && JsonHelper.GetString(m, "text") == "WILCO");
            Assert.Equal(101, JsonHelper.GetNumber(JsonHelper.Map(wilco, "cpdlc"), "mrn"));
            Assert.Contains("Host 未连接", bridge.Summary);
        }
    }
}
