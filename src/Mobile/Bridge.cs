/*
 * Serves one TCP port as a small HTTP server: GET / returns the embedded page, and GET /ws with a
 * WebSocket key and an upgrade header becomes a Peer on its connection's own thread. Peers start
 * unpaired. A "hello" carrying the pairing code marks a peer Auth, and only then does it get
 * broadcasts and audio and can it drive Host, Hoppie and Voice. Callbacks, received frames and the
 * timer all run under the gate lock. The timer fires once a second: it syncs Voice with the host
 * state and closes peers whose heartbeat is stale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Mobile {
 /// <summary>
 /// HTTP and WebSocket server on one port: serves the phone page at / and joins each paired phone at
 /// /ws to the Host, Hoppie and Voice, which share one gate.
 /// </summary>
 class Bridge : IDisposable {
  readonly object gate = new object(); readonly TcpListener listener; readonly string token; readonly bool demo;
  readonly Host host; readonly Hoppie hoppie; readonly Voice voice; readonly List<Peer> peers = new List<Peer>(); readonly Timer timer;
  public Bridge(string bind, int port, string hostAddress, int hostPort, string vpilotPath, string code, bool isDemo) {
   token = code; demo = isDemo;
   host = new Host(gate, hostAddress, hostPort); hoppie = new Hoppie(gate, demo); voice = new Voice(gate, vpilotPath);
   // Voice is synced first, with any failure ignored, so a voice error cannot stop the phones from
   // getting the new state.
   host.Changed = s => { try { voice.Sync(s); } catch { } Broadcast(State()); };
   host.Message = Broadcast; voice.Changed = Broadcast; hoppie.Changed = Broadcast;
   voice.Audio = pcm => { foreach (Peer p in Paired()) p.Send(pcm); };
   // IPAddress.Parse accepts only an IP literal, so a host name here throws. Port 0 lets the
   // system choose a port, which Port then reports.
   listener = new TcpListener(IPAddress.Parse(bind), port); listener.Start();
   new Thread(Accept) { IsBackground = true }.Start();
   timer = new Timer(Tick, null, 1000, 1000);
  }
  public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }
  public string Summary { get { lock (gate) return "端口 " + Port + " · 已配对手机 " + Paired().Length + " · Host " + (JsonHelper.GetBool(host.State, "hostConnected") ? "已连接" : "未连接") + " · 语音 " + JsonHelper.GetString(voice.Status, "phase") + (demo ? " · 离线演示" : ""); } }
  Dictionary<string, object> State() { return demo ? Commands.Blank(true) : host.State; }
  /// <summary>
  /// Monitor locks are reentrant, so Paired and Broadcast can be called from code that already
  /// holds gate, such as Receive or Ended.
  /// </summary>
  Peer[] Paired() { lock (gate) return peers.Where(p => p.Auth).ToArray(); }
  void Broadcast(Dictionary<string, object> m) { lock (gate) foreach (Peer p in Paired()) p.Json(m); }
  void Tick(object unused) {
   lock (gate) {
    // A voice failure is swallowed so the heartbeat check below still runs on every tick.
    try { voice.Sync(host.State); } catch { }
    // A peer that sent no heartbeat for 5 seconds is closed, even if other frames still arrive.
    foreach (Peer p in peers.Where(p => JsonHelper.Now - p.Beat > 5000).ToArray()) p.Close(1008, "心跳超时");
   }
  }
  void Accept() {
   while (true) {
    TcpClient c;
    // AcceptTcpClient throws once Dispose stops the listener, which ends this loop and its thread.
    try { c = listener.AcceptTcpClient(); } catch { return; }
    new Thread(() => { try { Serve(c); } catch { c.Close(); } }) { IsBackground = true }.Start();
   }
  }
  /// <summary>
  /// Reads one request head of at most 8192 bytes; GET / answers the page, GET /ws upgrades to a
  /// WebSocket whose frames are then read on this thread.
  /// </summary>
  void Serve(TcpClient c) {
   // These timeouts stay on the socket after the upgrade, so they also bound reads and writes of
   // WebSocket frames.
   c.ReceiveTimeout = 7000; c.SendTimeout = 2000;
   var s = c.GetStream(); var head = new StringBuilder();
   // The head is read one byte at a time so that nothing past the blank line is consumed, leaving
   // the stream at the first WebSocket frame. Past 8192 characters the exception closes the
   // connection through the catch in Accept.
   while (!head.ToString().EndsWith("\r\n\r\n")) { if (head.Length > 8192) throw new Exception(); head.Append((char)JsonHelper.Read(s, 1)[0]); }
   // For example, "GET /ws?x=1 HTTP/1.1" splits into three words, and path becomes "/ws" once the
   // query is dropped.
   string[] lines = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries), start = lines[0].Split(' ');
   // Header names are trimmed and lowercased. With duplicate names, the first value wins, and
   // lines without a colon are ignored.
   var headers = lines.Skip(1).Where(l => l.Contains(':')).GroupBy(l => l.Substring(0, l.IndexOf(':')).Trim().ToLowerInvariant()).ToDictionary(g => g.Key, g => g.First().Substring(g.First().IndexOf(':') + 1).Trim());
   string path = start.Length > 1 ? start[1].Split('?')[0] : "", key;
   if (start[0] == "GET" && path == "/ws" && headers.TryGetValue("sec-websocket-key", out key) && headers.ContainsKey("upgrade") && headers["upgrade"].ToLowerInvariant() == "websocket") {
    // As RFC 6455 sets out, the accept value is the Base64 of the SHA-1 of the client key followed
    // by the fixed GUID.
    string accept; using (var sha = SHA1.Create()) accept = Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
    // The body is null, so Write adds nothing and this head must already end with its blank line.
    Write(s, "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n", null);
    var peer = new Peer(c);
    peer.Received = (data, binary) => Receive(peer, data, binary);
    peer.Ended = () => Ended(peer);
    // The peer is listed before Run so that Tick and Dispose can reach it. Being unpaired, it gets
    // no broadcasts yet.
    lock (gate) peers.Add(peer);
    peer.Run();
    return;
   }
   // Any other method or path, or a missing resource, gets 404.
   byte[] page = start[0] == "GET" && path == "/" ? Program.Resource("web.index.html") : null;
   Write(s, page != null ? "HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nCache-Control: no-store\r\n" : "HTTP/1.1 404 Not Found\r\nContent-Type: text/plain\r\n", page ?? Encoding.ASCII.GetBytes("Not Found"));
   c.Close();
  }
  static void Write(System.IO.Stream s, string head, byte[] body) {
   if (body != null) head += "Content-Length: " + body.Length + "\r\nConnection: close\r\n\r\n";
   byte[] b = Proto.ConcatBytes(Encoding.ASCII.GetBytes(head), body ?? new byte[0]); s.Write(b, 0, b.Length);
  }
  void Ended(Peer peer) {
   lock (gate) {
    peers.Remove(peer);
    // The last paired phone gone, a held push-to-talk is released on both paths.
    if (peer.Auth && Paired().Length == 0) { try { voice.Ptt(false); } catch { } host.Ptt(false); }
   }
  }
  void Result(Peer peer, object id, Exception error) {
   // A failed task reports an AggregateException. Unwrapping to the innermost exception sends the
   // phone the real message rather than the wrapper's.
   if (error != null) while (error.InnerException != null) error = error.InnerException;
   // Errors are always answered, even without an id. Success is acknowledged only when the request
   // carried an id.
   if (error != null) peer.Json(JsonHelper.Obj("type", "result", "id", id, "ok", false, "error", error.Message));
   else if (id != null) peer.Json(JsonHelper.Obj("type", "result", "id", id, "ok", true));
  }
  void Receive(Peer peer, byte[] data, bool binary) {
   object id = null;
   try {
    lock (gate) {
     // Binary frames are microphone audio. From an unpaired peer they are dropped without reply.
     if (binary) { if (peer.Auth) voice.Input(data); return; }
     var m = JsonHelper.Parse(JsonHelper.Utf8.GetString(data)); string type = JsonHelper.GetString(m, "type"); id = JsonHelper.Get(m, "id");
     if (!peer.Auth) {
      // Any first message other than a hello with the right code closes with 1008.
      if (type != "hello" || JsonHelper.GetString(m, "token") != token) { peer.Close(1008, "配对码无效"); return; }
      peer.Auth = true; peer.Beat = JsonHelper.Now;
      // A newly paired phone gets three snapshots in this order: state, voice status, Hoppie.
      peer.Json(State()); peer.Json(voice.Status); peer.Json(hoppie.Snapshot());
      return;
     }
     Task task = null;
     switch (type) {
      case "hello": break;
      case "heartbeat": peer.Beat = JsonHelper.Now; voice.Heartbeat(); break;
      case "hostConnect": if (!demo) host.Connect(); break;
      case "hoppieConnect": case "hoppieDisconnect": case "hoppieLogon": case "hoppieLogoff": case "hoppieReply": case "hoppieSend": task = hoppie.Handle(m); break;
      case "voiceConnect": task = voice.Connect(m, host.State); break;
      case "voiceDisconnect": voice.Stop(); break;
      // Push-to-talk goes through Voice while it reports connected, and otherwise to the host.
      case "ptt": bool down = JsonHelper.GetBool(m, "down"); if (JsonHelper.GetBool(voice.Status, "connected")) voice.Ptt(down); else host.Ptt(down); break;
      // Every unknown type is forwarded to the host as is, including in demo mode.
      default: host.Send(m); break;
     }
     // The reply waits for the task. The continuation runs on another thread and so takes gate
     // again itself.
     if (task != null) { task.ContinueWith(t => { lock (gate) Result(peer, id, t.Exception); }); return; }
     Result(peer, id, null);
    }
   } catch (Exception e) { lock (gate) Result(peer, id, e); }
  }
  public void Dispose() {
   // Stopping the listener ends Accept. The peers are disposed over a copy, so the list may change
   // while they close.
   timer.Dispose(); listener.Stop();
   lock (gate) foreach (Peer p in peers.ToArray()) p.Dispose();
   host.Dispose(); hoppie.Dispose(); voice.Dispose();
  }
 }
}
