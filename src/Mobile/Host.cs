/*
 * Keeps one TCP connection to a local event host, turns its length-prefixed frames (parsed by
 * Proto) into a shared State dictionary and message objects, and writes outgoing command and
 * push-to-talk events. Connect starts a background task that sends a connection request, then
 * reads frames and hands each to Receive under the shared gate lock. Acceptance starts a
 * one-second heartbeat timer. Each background callback captures the generation counter and quits
 * once it no longer matches, so Dispose, which bumps it, retires an old reader and timer before
 * they can touch newer state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Mobile
{
    // Client of vPilot's local Event Bus.
    internal class Host : IDisposable
    {
        /// <summary>
        /// Lock object supplied by the caller. The reader loop, timer ticks, Connect and Dispose
        /// all take it, so Receive and the State changes it makes run one at a time.
        /// </summary>
        private readonly object gate;
        private readonly string address;
        private readonly int port;
        private TcpClient client;
        private Timer heartbeat;
        /// <summary>
        /// Incremented by each Connect and Dispose. Background work compares its captured copy with
        /// this value to tell whether it is still current.
        /// </summary>
        private int generation;
        public Dictionary<string, object> State = Commands.Blank(false);
        public Action<Dictionary<string, object>> Changed = delegate { };
        public Action<Dictionary<string, object>> Message = delegate { };
        /// <summary>
        /// Time of the last frame read, in JsonHelper.Now units. The heartbeat drops the link once
        /// the gap since this value exceeds 6000.
        /// </summary>
        public long LastInbound;
        /// <summary>
        /// Known controllers keyed by callsign. Receive copies the values into State["controllers"]
        /// whenever it reports a change.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, object>> controllers = new Dictionary<string, Dictionary<string, object>>();

        public Host(object sync, string host, int p) { gate = sync; address = host; port = p; }

        private void Notice(string s)
        {
            // Empty text is dropped, so callers can pass a possibly blank host field without
            // emitting an empty system message.
            if (s != "") Message(JsonHelper.Obj("type", "message", "kind", "system", "from", "HOST", "text", s));
        }

        // Returns once the socket attempt starts; result arrives through Changed.
        public void Connect()
        {
            lock (gate)
            {
                // A call made while a client exists is ignored, so Dispose must run before
                // reconnecting.
                if (client != null) return;
                // Resets state and controllers before the new attempt so nothing from an earlier
                // session carries into it.
                State = Commands.Blank(false);
                controllers.Clear();
                TcpClient c = client = new TcpClient();
                // g is this attempt's generation. The task below ends quietly as soon as Dispose
                // or another Connect changes it.
                int g = ++generation;
                Task.Run(delegate
                {
                    try
                    {
                        // Waits at most 6000 ms for the TCP connect. A timeout or refusal lands in
                        // the catch below.
                        if (!c.ConnectAsync(address, port).Wait(6000)) throw new Exception("timeout");
                        c.NoDelay = true;
                        // With a 6000 ms receive timeout, a host that stops sending makes the
                        // blocking read throw, which tears the connection down.
                        c.ReceiveTimeout = 6000;
                        c.SendTimeout = 2000;
                        lock (gate)
                        {
                            if (g != generation) return;
                            // The first frame is the connection request, carrying a fixed version
                            // field and a true flag. State only turns connected when
                            // RemoteConnectionAccepted comes back.
                            Write(Proto.Event("RemoteConnectionRequested", 100, Proto.ConcatBytes(Proto.Field(1, "3.12.1.0"), Proto.Field(2, true))));
                        }
                        NetworkStream s = c.GetStream();
                        while (true)
                        {
                            // Each frame is a 4-byte length in the machine's byte order, followed
                            // by that many bytes. Lengths outside 1 to 1,048,576 are treated as a
                            // broken stream.
                            int len = BitConverter.ToInt32(JsonHelper.Read(s, 4), 0);
                            if (len < 1 || len > 1 << 20) throw new Exception("frame");
                            Proto m = new Proto(JsonHelper.Read(s, len));
                            lock (gate)
                            {
                                // The frame is read outside the lock, so sends are not held up.
                                // The generation is rechecked under the lock before any state is
                                // touched.
                                if (g != generation) return;
                                LastInbound = JsonHelper.Now;
                                Receive(m.GetString(1), m.Sub(2));
                            }
                        }
                    }
                    catch
                    {
                        // Any failure ends here, including the read error caused when Dispose
                        // closes the socket. Only the current generation reports it, so a
                        // deliberate Dispose or a newer Connect stays silent.
                        lock (gate)
                        {
                            if (g == generation)
                            {
                                Notice("Host 连接失败或心跳中断，请检查 Host 与版本");
                                Dispose();
                            }
                        }
                    }
                });
            }
        }

        private void Write(byte[] b)
        {
            // Write itself only checks that a socket exists. Callers decide whether the host
            // handshake must be complete.
            if (client == null) throw new Exception("尚未连接 Host");
            client.GetStream().Write(b, 0, b.Length);
        }

        public void Send(Dictionary<string, object> m)
        {
            // Unlike Ptt, Send throws when the host has not accepted the connection, so the caller
            // can report the error.
            if (!JsonHelper.GetBool(State, "hostConnected")) throw new Exception("尚未连接 Host");
            Write(Commands.Encode(m));
        }

        public void Ptt(bool down)
        {
            // Push-to-talk is dropped silently before acceptance, and a failed write tears the
            // connection down instead of throwing.
            if (!JsonHelper.GetBool(State, "hostConnected")) return;
            try { Write(Proto.Event("PushToTalkStateChanged", 1900, Proto.Field(1, down))); }
            catch { Dispose(); }
        }

        public void Dispose()
        {
            lock (gate)
            {
                // Bumping the generation first makes this session's reader task and heartbeat
                // timer ignore anything that follows, including the exception raised by closing
                // the socket.
                generation++;
                if (heartbeat != null) { heartbeat.Dispose(); heartbeat = null; }
                if (client != null) { client.Close(); client = null; }
                State = Commands.Blank(false);
                controllers.Clear();
                // Listeners receive the blank state, even when no client existed, so a disconnect
                // looks the same as a fresh start.
                Changed(State);
            }
        }

        /// <summary>
        /// Zero yields an empty string. Otherwise n is read as thousandths added to 100 and printed
        /// with three decimals in the invariant culture, e.g. 18500 gives "118.500".
        /// </summary>
        private static string F(long n) { return n == 0 ? "" : (100 + n / 1000.0).ToString("F3", System.Globalization.CultureInfo.InvariantCulture); }

        /// <summary>
        /// Runs under gate from the reader loop. Each case updates State or emits a message, and
        /// changed decides whether listeners are notified at the end. Topics not listed are
        /// ignored.
        /// </summary>
        private void Receive(string topic, Proto a)
        {
            bool changed = false;
            switch (topic)
            {
                case "RemoteConnectionAccepted":
                    State["hostConnected"] = true;
                    changed = true;
                    Notice(a.Sub(200).GetString(1));
                    // The timer captures the generation current at acceptance, so it stops working
                    // once Dispose runs.
                    int g = generation;
                    heartbeat = new Timer(_ =>
                    {
                        lock (gate)
                        {
                            if (g != generation) return;
                            try
                            {
                                // Drops the connection when more than 6000 has passed since the
                                // last inbound frame. Otherwise it sends an empty heartbeat event
                                // every second, starting after a one-second delay.
                                if (JsonHelper.Now - LastInbound > 6000) { Dispose(); return; }
                                Write(Proto.Event("EventBusHeartbeat", 0, null));
                            }
                            catch { Dispose(); }
                        }
                    }, null, 1000, 1000);
                    break;
                case "RemoteConnectionDenied":
                    Notice("Host 拒绝连接：" + a.Sub(300).GetString(1));
                    Dispose();
                    break;
                case "NetworkConnected":
                    State["network"] = true; State["callsign"] = a.Sub(400).Sub(1).GetString(1); changed = true; break;
                case "NetworkDisconnected":
                    // Losing the network clears the callsign, the voice flag and the controller
                    // list.
                    State["network"] = false; State["callsign"] = ""; State["voice"] = false; controllers.Clear(); changed = true; break;
                case "SimulatorConnected": State["simulator"] = true; changed = true; break;
                case "SimulatorDisconnected":
                    State["simulator"] = false; State["position"] = null; State["radios"] = new Dictionary<string, object>[0]; changed = true; break;
                case "RadioStackStateChanged":
                    {
                        Proto sq = a.Sub(1700).Sub(1);
                        // Two radio entries are built from field groups starting at 1 and 4. Field
                        // n is the active value passed through F, n+1 the tx flag and n+2 the rx
                        // flag, so the first radio reads fields 1–3 and the second reads 4–6.
                        State["radios"] = new[] { 1, 4 }.Select(n => JsonHelper.Obj("active", F(sq.GetNumber(n)), "tx", sq.GetNumber(n + 1) != 0, "rx", sq.GetNumber(n + 2) != 0)).ToArray();
                        State["modeC"] = sq.GetNumber(7) != 0;
                        // The squawk is zero-padded to four digits, e.g. 7 becomes "0007".
                        State["squawk"] = sq.GetNumber(8).ToString("D4");
                        State["ident"] = sq.GetNumber(9) != 0;
                        changed = true;
                        break;
                    }
                case "SquawkingModeCChanged": State["modeC"] = a.Sub(900).GetNumber(1) != 0; changed = true; break;
                case "SquawkingIdentChanged": State["ident"] = a.Sub(800).GetNumber(1) != 0; changed = true; break;
                case "ControllerAdded":
                case "ControllerFrequencyChanged":
                case "ControllerLocationChanged":
                case "ControllerDeleted":
                    {
                        Proto d = a.Sub(1600).Sub(1);
                        Proto pos = d.Sub(4);
                        string callsign = d.GetString(1);
                        // Entries without a callsign are skipped and do not count as a change.
                        if (callsign == "") break;
                        if (topic == "ControllerDeleted") controllers.Remove(callsign);
                        else controllers[callsign] = JsonHelper.Obj("callsign", callsign, "frequency", F(d.GetNumber(2)), "name", d.GetString(7), "lat", pos.GetDouble(2), "lon", pos.GetDouble(1));
                        changed = true;
                        break;
                    }
                case "UserAircraftDataUpdated":
                    {
                        Proto ai = a.Sub(2200).Sub(1);
                        State["position"] = JsonHelper.Obj("lat", ai.GetDouble(2), "lon", ai.GetDouble(1), "altitude", ai.GetDouble(3), "agl", ai.GetDouble(5));
                        // Aircraft data marks the simulator as connected even if
                        // SimulatorConnected was never received.
                        State["simulator"] = true;
                        changed = true;
                        break;
                    }
                case "VoiceConnected": case "VoiceDisconnected": State["voice"] = topic == "VoiceConnected"; changed = true; break;
                case "ComRadioTransmittingChanged":
                case "ComRadioReceivingChanged":
                    {
                        Proto t = a.Sub(2500);
                        Dictionary<string, object>[] radios = JsonHelper.Rows(State, "radios");
                        // Radio numbers arrive 1-based. A number with no matching radio entry,
                        // e.g. one arriving before any RadioStackStateChanged, is ignored.
                        long slot = t.GetNumber(1) - 1;
                        if (slot < 0 || slot >= radios.Length) break;
                        radios[slot][topic == "ComRadioTransmittingChanged" ? "transmitting" : "receiving"] = t.GetNumber(2) != 0;
                        changed = true;
                        break;
                    }
                case "NotificationPosted": Notice(a.Sub(1000).GetString(2)); break;
                case "CommandValidationFailed": Notice("Host 拒绝操作：" + a.Sub(700).GetString(1)); break;
                case "RequestedAtisReceived":
                    {
                        Proto p = a.Sub(1100);
                        Message(JsonHelper.Obj("type", "message", "kind", "atis", "from", p.GetString(1), "text", string.Join("\n", p.Strings(2))));
                        break;
                    }
                case "RadioMessageSent":
                    {
                        Proto p = a.Sub(2000);
                        Message(JsonHelper.Obj("type", "message", "kind", "radio", "outgoing", true, "from", p.GetString(1), "text", p.GetString(2)));
                        break;
                    }
                case "PrivateMessageSent":
                    {
                        Proto p = a.Sub(1500);
                        Message(JsonHelper.Obj("type", "message", "kind", "private", "outgoing", true, "from", p.GetString(1), "to", p.GetString(2), "text", p.GetString(3)));
                        break;
                    }
                case "PrivateMessageReceived":
                case "RadioMessageReceived":
                case "BroadcastMessageReceived":
                case "ServerMessageReceived":
                case "MetarReceived":
                case "SelcalAlertReceived":
                    {
                        Proto p = a.Sub(1400);
                        // Private, radio, METAR and SELCAL topics each get their own kind.
                        // Broadcast and server messages both map to system.
                        string kind = topic == "PrivateMessageReceived" ? "private" : topic == "RadioMessageReceived" ? "radio"
                            : topic == "MetarReceived" ? "metar" : topic == "SelcalAlertReceived" ? "selcal" : "system";
                        // A SELCAL alert with empty text gets a fixed placeholder text. direct
                        // reflects field 2 of sub-message 100.
                        Message(JsonHelper.Obj("type", "message", "kind", kind, "from", p.GetString(1),
                            "text", p.GetString(2) == "" && kind == "selcal" ? "SELCAL 呼叫" : p.GetString(2), "direct", p.Sub(100).GetNumber(2) != 0));
                        break;
                    }
            }
            // The controller array is rebuilt from the dictionary on each reported change, so its
            // order follows the dictionary's enumeration.
            if (changed) { State["controllers"] = controllers.Values.ToArray(); Changed(State); }
        }
    }
}
