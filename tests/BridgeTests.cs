/*
 * Runs a bridge in process on a free loopback port and drives it as a phone would, over the
 * WebSocket endpoint at /ws. Each test pairs with a hello message that carries the token given to
 * Program.Create. It then checks the pushed state, voiceState and hoppieState messages, command
 * results, the bridge's Summary text, and how the server closes a refused or silent peer. One test
 * writes raw WebSocket frames over a TcpClient so it can check the exact bytes of the close frame.
 * The demo test walks through a whole logon and reply, with pauses of over three seconds between
 * Hoppie requests.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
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
            // Wait throws away every message it skips, so these three calls pass only if the
            // bridge sends state, then voiceState, then hoppieState.
            Assert.False(JsonHelper.GetBool(phone.Wait("state"), "hostConnected"));
            Assert.Equal("stopped", JsonHelper.GetString(phone.Wait("voiceState"), "phase"));
            Assert.Equal("offline", JsonHelper.GetString(phone.Wait("hoppieState"), "phase"));
            // Summary counts the phone once its hello has been accepted.
            Assert.Contains("已配对手机 1", bridge.Summary);
            // A command before the Host link answers with its error under the request id.
            phone.Send(JsonHelper.Obj("type", "squawk", "id", "a1", "code", "1200"));
            var result = phone.Wait("result");
            Assert.Equal("a1", JsonHelper.GetString(result, "id"));
            Assert.Equal("尚未连接 Host", JsonHelper.GetString(result, "error"));
        }
    }

    [Fact]
    public void WrongTokenIsClosedWith1008AndOneCloseFrame()
    {
        int port = Helpers.FreePort();
        using (var bridge = Program.Create(Helpers.Config(port), "secret", false, true))
        using (var tcp = new TcpClient("127.0.0.1", port))
        {
            // The five-second ReadTimeout makes a missing reply fail the test instead of hanging
            // it.
            var s = tcp.GetStream(); s.ReadTimeout = 5000;
            Write(s, Encoding.ASCII.GetBytes("GET /ws HTTP/1.1\r\nHost: 127.0.0.1\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Key: dGhlIHNhbXBsZSBub25jZQ==\r\nSec-WebSocket-Version: 13\r\n\r\n"));
            // The loop below reads one byte at a time up to the blank line that ends the HTTP
            // headers, so it consumes no frame bytes after them.
            var head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n")) head.Append((char)JsonHelper.Read(s, 1)[0]);
            Assert.StartsWith("HTTP/1.1 101", head.ToString());
            // Frame sets byte 0 to 0x80 plus the opcode, so the text frame here starts 0x81, and
            // byte 1 to the mask bit plus the length. The token in the hello differs from the
            // bridge's, so pairing is refused.
            Write(s, Frame(1, Encoding.UTF8.GetBytes(JsonHelper.Json(JsonHelper.Obj("type", "hello", "token", "guess")))));
            // Byte 0 of 0x88 is FIN plus opcode 8, which is close. The second byte is the payload
            // length with no mask bit, which works here because the reason is under 126 bytes.
            byte[] close = JsonHelper.Read(s, 2);
            Assert.Equal(0x88, close[0]);
            byte[] payload = JsonHelper.Read(s, close[1]);
            // The payload starts with a big-endian status code, so 0x03 and 0xF0 give 3*256+240 =
            // 1008. The UTF-8 reason follows it.
            Assert.Equal(1008, payload[0] * 256 + payload[1]);
            Assert.Equal("配对码无效", Encoding.UTF8.GetString(payload, 2, payload.Length - 2));
            // Answered at once, as a browser does: the connection then ends with no second close frame.
            Write(s, Frame(8, new byte[] { 0x03, 0xF0 }));
            // Read returning 0 means the server ended the TCP stream without sending anything
            // further.
            Assert.Equal(0, s.Read(new byte[16], 0, 16));
            // A refused peer leaves no phone counted as paired.
            Assert.Contains("已配对手机 0", bridge.Summary);
        }
    }

    static void Write(Stream s, byte[] b) { s.Write(b, 0, b.Length); }
    // A final, masked client frame under 126 bytes; a zero mask leaves the payload as it is.
    static byte[] Frame(int opcode, byte[] payload) { return new byte[] { (byte)(0x80 | opcode), (byte)(0x80 | payload.Length), 0, 0, 0, 0 }.Concat(payload).ToArray(); }

    [Fact]
    public void TakenPortThrowsSocketException()
    {
        int port = Helpers.FreePort();
        // While the first bridge still holds the port, a second Create on the same port must
        // throw. ThrowsAny also accepts subclasses of SocketException.
        using (Program.Create(Helpers.Config(port), "secret", false, true))
            Assert.ThrowsAny<System.Net.Sockets.SocketException>(() => Program.Create(Helpers.Config(port), "secret", false, true));
    }

    [Fact]
    public void PeerWithoutHeartbeatsIsClosed()
    {
        int port = Helpers.FreePort();
        // The timer below sends a hello every 500 ms but never a heartbeat. The catch swallows
        // sends that fail once the socket has closed.
        using (Program.Create(Helpers.Config(port), "secret", false, true))
        using (var phone = new Phone(port, "secret"))
        using (new Timer(_ => { try { phone.Send(JsonHelper.Obj("type", "hello")); } catch { } }, null, 0, 500))
        {
            phone.Wait("state");
            // 6.5 seconds gives the bridge time to drop the silent peer. Closed is set by the
            // phone's receive thread when the close frame arrives.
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
            // Beat keeps heartbeats flowing, so this long test is not closed for silence.
            var state = phone.Wait("state");
            Assert.True(JsonHelper.GetBool(state, "demo"));
            phone.Send(JsonHelper.Obj("type", "hostConnect"));
            // In demo mode, an empty logon code is expected to reach the ready phase.
            phone.Send(JsonHelper.Obj("type", "hoppieConnect", "callsign", "CCA123", "logon", ""));
            phone.Wait("hoppieState", h => JsonHelper.GetString(h, "phase") == "ready");
            // Each Hoppie request is spaced more than three seconds after the previous one,
            // because the Hoppie class refuses requests that come closer together.
            Thread.Sleep(3100);
            phone.Send(JsonHelper.Obj("type", "hoppieLogon", "to", "ZSHA"));
            var online = phone.Wait("hoppieState", h => JsonHelper.GetString(h, "phase") == "online");
            Assert.Equal("ZSHA", JsonHelper.GetString(online, "atc"));
            // Single requires exactly one actionable message, which is the one being answered.
            var clearance = JsonHelper.Rows(online, "messages").Single(m => JsonHelper.GetBool(m, "actionable"));
            Thread.Sleep(3100);
            phone.Send(JsonHelper.Obj("type", "hoppieReply", "messageId", JsonHelper.GetString(clearance, "id"), "answer", "WILCO"));
            var replied = phone.Wait("hoppieState", h => JsonHelper.Rows(h, "messages").Any(m => JsonHelper.GetString(m, "reply") == "WILCO"));
            var wilco = JsonHelper.Rows(replied, "messages").Single(m => JsonHelper.GetBool(m, "outgoing") && JsonHelper.GetString(m, "text") == "WILCO");
            // The outgoing WILCO must carry mrn 101, pointing back to the message it answers.
            Assert.Equal(101, JsonHelper.GetNumber(JsonHelper.Map(wilco, "cpdlc"), "mrn"));
            // The demo conversation does not need the Host link, and Summary still reports it as
            // down.
            Assert.Contains("Host 未连接", bridge.Summary);
        }
    }
}
