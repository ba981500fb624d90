/*
 * Shared test plumbing. It finds the repository root from the test assembly and runs the program
 * or the helper executables under mono with all three standard streams redirected. It also builds
 * the settings dictionary that Program.Create and Program.Validate take. Phone wraps a
 * ClientWebSocket and runs a background thread that puts each received message into Texts as
 * parsed JSON or into Audio as raw bytes, and records the close status. Tests pull from Texts with
 * Wait. When the receive loop ends, Texts is marked complete, so a later Wait that finds nothing
 * fails at once instead of blocking until its deadline.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using Mobile;

static class Helpers
{
    /// <summary>
    /// The root is four directory levels above the folder that holds the test assembly. The helper
    /// executables are found relative to it.
    /// </summary>
    public static readonly string Root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(Helpers).Assembly.Location), "../../../.."));
    public static readonly string Exe = typeof(Program).Assembly.Location;
    public static readonly string VoiceFolder = Path.Combine(Root, "stubs/GeoVR/bin");

    // The phone's blocking waits on asynchronous sockets would otherwise starve the two-core pool.
    static Helpers() { ThreadPool.SetMinThreads(64, 64); }

    /// <summary>
    /// Binding to port 0 lets the OS pick a free port. The listener is stopped straight away so the
    /// caller can bind that port itself.
    /// </summary>
    public static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p; }
    /// <summary>
    /// A GUID makes each folder unique, and the folder is created before it is returned.
    /// </summary>
    public static string Folder() { string d = Path.Combine(Path.GetTempPath(), "mobile-test-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }

    public static Process Start(string exe, string args, Dictionary<string, string> env = null)
    {
        // The executable path is quoted so spaces in it survive, and args is passed through
        // unchanged.
        var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        if (env != null) foreach (var kv in env) info.EnvironmentVariables[kv.Key] = kv.Value;
        return Process.Start(info);
    }

    // Runs the program to its end and gives its exit code, stdout and stderr.
    public static Tuple<int, string, string> Run(string args)
    {
        using (var p = Start(Exe, args))
        {
            // Closing stdin first gives the child end of input straight away.
            p.StandardInput.Close();
            // stderr is drained asynchronously while stdout is read to its end, so neither pipe
            // can fill up and stall the child.
            var err = p.StandardError.ReadToEndAsync(); string o = p.StandardOutput.ReadToEnd();
            // If the child is still running after 30 seconds, reading ExitCode throws an
            // InvalidOperationException.
            p.WaitForExit(30000);
            return Tuple.Create(p.ExitCode, o, err.Result);
        }
    }

    // Starts a stand-in and waits for its LISTENING line.
    public static Process Stub(string relative, string args)
    {
        var p = Start(Path.Combine(Root, relative), args);
        // Only the first stdout line is checked. If the child exits without printing anything,
        // ReadLine returns null and StartsWith throws.
        Assert(p.StandardOutput.ReadLine().StartsWith("LISTENING"), "stand-in did not start");
        return p;
    }

    public static Dictionary<string, object> Config(int port, int hostPort = 1, string voice = "")
    {
        // hostPort defaults to 1, which BridgeTests relies on when it has no Host to reach.
        return JsonHelper.Obj("host", "127.0.0.1", "hostPort", hostPort, "port", port, "vpilotPath", voice);
    }

    /// <summary>
    /// This throws a plain Exception, so it can be used in helpers outside xunit's assertions.
    /// </summary>
    public static void Assert(bool ok, string message) { if (!ok) throw new Exception(message); }
}

// A phone: a WebSocket client that collects every message the bridge sends.
class Phone : IDisposable
{
    readonly ClientWebSocket socket = new ClientWebSocket();
    public readonly BlockingCollection<Dictionary<string, object>> Texts = new BlockingCollection<Dictionary<string, object>>();
    public readonly BlockingCollection<byte[]> Audio = new BlockingCollection<byte[]>();
    /// <summary>
    /// Closed stays null until a close frame arrives. It is written by the receive thread and read
    /// by the tests.
    /// </summary>
    public WebSocketCloseStatus? Closed;

    public Phone(int port, string token = null)
    {
        socket.ConnectAsync(new Uri("ws://127.0.0.1:" + port + "/ws"), CancellationToken.None).Wait(10000);
        // The thread is a background thread, so a receive that is still blocked does not keep the
        // test process alive.
        new Thread(Receive) { IsBackground = true }.Start();
        // Pairing is sent right after connecting. Without a token the phone stays unpaired.
        if (token != null) Send(JsonHelper.Obj("type", "hello", "token", token));
    }

    void Receive()
    {
        var buffer = new byte[65536];
        try
        {
            while (true)
            {
                var m = new MemoryStream(); WebSocketReceiveResult r;
                // Reads until EndOfMessage, appending up to 64 KiB per read, so a message split
                // over several frames is joined back together.
                do { r = socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).Result; m.Write(buffer, 0, r.Count); } while (!r.EndOfMessage);
                if (r.MessageType == WebSocketMessageType.Close) { Closed = r.CloseStatus; break; }
                // Binary messages go to Audio as raw bytes, and every other message is decoded as
                // UTF-8 JSON into Texts.
                if (r.MessageType == WebSocketMessageType.Binary) Audio.Add(m.ToArray());
                else Texts.Add(JsonHelper.Parse(Encoding.UTF8.GetString(m.ToArray())));
            }
        }
        catch { }
        finally { Texts.CompleteAdding(); }
    }

    /// <summary>
    /// The lock lets only one send run at a time, because ClientWebSocket allows just one
    /// outstanding send and the heartbeat timer sends from another thread.
    /// </summary>
    public void Send(object m) { lock (socket) socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(JsonHelper.Json(m))), WebSocketMessageType.Text, true, CancellationToken.None).Wait(); }
    public void Send(byte[] pcm) { lock (socket) socket.SendAsync(new ArraySegment<byte>(pcm), WebSocketMessageType.Binary, true, CancellationToken.None).Wait(); }

    // Waits for the first message of that type meeting the condition, skipping the others.
    public Dictionary<string, object> Wait(string type, Func<Dictionary<string, object>, bool> when = null, int seconds = 10)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        Dictionary<string, object> m;
        // Each TryTake waits only for the time left before the deadline, so the whole call stays
        // bounded even while unwanted messages keep arriving. Once Texts is completed and empty,
        // TryTake returns false at once.
        while (Texts.TryTake(out m, Math.Max(0, (int)(end - DateTime.UtcNow).TotalMilliseconds)))
            if (JsonHelper.GetString(m, "type") == type && (when == null || when(m))) return m;
        throw new TimeoutException("no " + type);
    }

    // Sends a heartbeat each second, as the page does.
    Timer beat;
    /// <summary>
    /// The due time of 0 sends the first heartbeat immediately. Disposing the returned Timer stops
    /// the heartbeats, and errors from sending after the socket has closed are swallowed.
    /// </summary>
    public Timer Beat() { return beat = new Timer(_ => { try { Send(JsonHelper.Obj("type", "heartbeat")); } catch { } }, null, 0, 1000); }

    /// <summary>
    /// The close handshake gets at most two seconds and any failure is ignored, so disposing a
    /// phone that is already closed does not throw.
    /// </summary>
    public void Dispose() { try { socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(2000); } catch { } socket.Dispose(); }
}
