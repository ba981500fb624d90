/*
 * Serves one WebSocket connection on an accepted TCP client. Run starts a background writer that
 * drains a bounded queue of frames to the socket, then reads masked client frames on the calling
 * thread and reassembles fragments into messages for Received. Send builds unmasked server frames
 * for that queue. Close sends a close frame once, and Dispose, which also runs once, ends the
 * queue, closes the socket and raises Ended.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Mobile {
 class Peer : IDisposable {
  readonly TcpClient client; readonly NetworkStream stream; int closed, closing; long queued;
  public bool Auth; public Action<byte[], bool> Received; public Action Ended;
  readonly BlockingCollection<byte[]> outgoing = new BlockingCollection<byte[]>(128);
  public long Beat = JsonHelper.Now;
  /// <summary>
  /// A read that waits longer than 7 seconds throws, which ends Run and closes the peer with code
  /// 1008.
  /// </summary>
  public Peer(TcpClient c) { client = c; stream = c.GetStream(); client.SendTimeout = 2000; client.ReceiveTimeout = 7000; }
  public void Json(object m) { Send(Encoding.UTF8.GetBytes(JsonHelper.Json(m)), 1); }
  public void Send(byte[] payload, int opcode = 2) {
   if (closed != 0) return;
   // Binary frames are dropped while more than 16384 bytes are waiting to be written; text and
   // control frames are still queued.
   if (opcode == 2 && Interlocked.Read(ref queued) > 16384) return;
   var header = new List<byte> { (byte)(0x80 | opcode) };
   // The length uses its shortest form: 100 bytes gives one byte 100, 300 gives 126, 0x01, 0x2C,
   // and anything above 65535 gives 127 followed by eight big-endian bytes.
   if (payload.Length < 126) header.Add((byte)payload.Length);
   else if (payload.Length <= 65535) { header.Add(126); header.Add((byte)(payload.Length >> 8)); header.Add((byte)payload.Length); }
   else { header.Add(127); for (int i = 7; i >= 0; i--) header.Add((byte)((long)payload.Length >> (8 * i))); }
   byte[] frame = Proto.ConcatBytes(header.ToArray(), payload);
   Interlocked.Add(ref queued, frame.Length);
   // If all 128 slots are full, the peer is dropped. After Dispose, the queue rejects adds with
   // InvalidOperationException. In both cases the byte count is undone.
   try { if (!outgoing.TryAdd(frame)) { Interlocked.Add(ref queued, -frame.Length); Dispose(); } }
   catch (InvalidOperationException) { Interlocked.Add(ref queued, -frame.Length); }
  }
  public void Close(int code, string reason) {
   if (Interlocked.Exchange(ref closing, 1) != 0) return;
   byte[] text = Encoding.UTF8.GetBytes(reason);
   // The close payload is the code in two big-endian bytes followed by the reason, so 1000 becomes
   // 0x03, 0xE8.
   Send(Proto.ConcatBytes(new[] { (byte)(code >> 8), (byte)code }, text), 8);
   // The writer closes the socket once it has sent the close frame; the 80 ms delay closes it in
   // any case.
   Task.Delay(80).ContinueWith(_ => Dispose());
  }
  public void Run() {
   Task.Run(() => {
    // A first byte of 0x88 marks a final close frame; the writer stops after sending it and then
    // disposes.
    try { foreach (byte[] frame in outgoing.GetConsumingEnumerable()) { stream.Write(frame, 0, frame.Length); Interlocked.Add(ref queued, -frame.Length); if (frame[0] == 0x88) break; } }
    catch { }
    finally { Dispose(); }
   });
   try {
    int opening = -1;
    using (var message = new MemoryStream()) {
     while (closed == 0) {
      byte[] head = JsonHelper.Read(stream, 2);
      bool fin = (head[0] & 0x80) != 0; int opcode = head[0] & 0x0F; ulong length = (ulong)(head[1] & 0x7F);
      if ((head[0] & 0x70) != 0 || (head[1] & 0x80) == 0 || !new[] { 0, 1, 2, 8, 9, 10 }.Contains(opcode)) throw new IOException();
      if (length == 126) { byte[] ext = JsonHelper.Read(stream, 2); length = (ulong)(ext[0] * 256 + ext[1]); if (length < 126) throw new IOException(); }
      else if (length == 127) { length = 0; foreach (byte x in JsonHelper.Read(stream, 8)) length = length << 8 | x; if (length < 65536) throw new IOException(); }
      // Extended lengths that would fit a shorter form were refused above. Here control frames
      // must be final and at most 125 bytes, and no frame may exceed 8192 bytes.
      if (length > 8192 || opcode >= 8 && (!fin || length > 125)) throw new IOException();
      byte[] mask = JsonHelper.Read(stream, 4); byte[] data = JsonHelper.Read(stream, (int)length);
      for (int i = 0; i < data.Length; i++) data[i] ^= mask[i % 4];
      if (opcode == 8) {
       if (data.Length == 1) throw new IOException();
       if (data.Length >= 2) JsonHelper.Utf8.GetString(data, 2, data.Length - 2);
       Close(1000, ""); break;
      }
      if (opcode == 9) Send(data, 10);
      else if (opcode != 10) {
       // Opcode 0 needs an open message, and a new text or binary frame may not start while one is
       // open; opening keeps the first frame's type until fin.
       if (opcode == 0) { if (opening < 0) throw new IOException(); }
       else { if (opening >= 0) throw new IOException(); opening = opcode; }
       if (message.Length + data.Length > 8192) throw new IOException();
       message.Write(data, 0, data.Length);
       if (fin) {
        byte[] whole = message.ToArray(); message.SetLength(0);
        int kind = opening; opening = -1;
        if (kind == 1) JsonHelper.Utf8.GetString(whole);
        Received(whole, kind == 2);
       }
      }
     }
    }
   } catch { Close(1008, "连接中断或报文无效"); }
   finally { if (closing == 0) Dispose(); }
  }
  public void Dispose() {
   if (Interlocked.Exchange(ref closed, 1) != 0) return;
   outgoing.CompleteAdding(); client.Close();
   if (Ended != null) Ended();
  }
 }
}
