// Stand-in for the pilot client's local Event Bus, which cannot be had here: a TCP server on
// 127.0.0.1 speaking the Proto frames that Host and Commands use. It accepts every remote
// connection, sends the simulator state it holds, answers heartbeats, prints each submitted
// command and reports its effect back as the pilot client would.
//
// Start: mono EventBus.exe [port=8809] [lat lon altitudeFt aglFt]
// Lines typed on stdin send the other topics to every connected client:
//   radio FROM TEXT | private FROM TEXT | broadcast FROM TEXT | server FROM TEXT
//   metar STATION TEXT | selcal FROM [TEXT] | atis CALLSIGN LINE1|LINE2...
//   controller CALLSIGN FREQ LAT LON NAME | controllerfreq CALLSIGN FREQ
//   controllermove CALLSIGN LAT LON | controllerdelete CALLSIGN
//   notice TEXT | invalid TEXT | voice on|off | receiving COM 0|1 | simoff | deny REASON
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Mobile;

static class EventBus
{
    static readonly object gate = new object();
    static readonly List<NetworkStream> clients = new List<NetworkStream>();
    static readonly Dictionary<string, string[]> controllers = new Dictionary<string, string[]>();
    // COM frequencies in kHz minus 100000, as Commands encodes them.
    static long[] frequency = { 22800, 21500 };
    static bool[] tx = { true, false }, rx = { true, true };
    static bool modeC, ident;
    static long squawk = 2000;
    static string callsign = "";
    static double[] position;
    static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    static int Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 8809;
        if (args.Length >= 5) position = args.Skip(1).Take(4).Select(a => double.Parse(a, Invariant)).ToArray();
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine("LISTENING " + ((IPEndPoint)listener.LocalEndpoint).Port);
        new Thread(() => { while (true) { var c = listener.AcceptTcpClient(); new Thread(() => Serve(c)) { IsBackground = true }.Start(); } }) { IsBackground = true }.Start();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            try { lock (gate) Typed(line.Trim()); }
            catch (Exception e) { Console.WriteLine("error " + e.Message); }
        }
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    static byte[] Double(int n, double v) { return Proto.ConcatBytes(new[] { (byte)(n * 8 + 1) }, BitConverter.GetBytes(v)); }

    static void Send(byte[] frame, NetworkStream only = null)
    {
        foreach (var s in only != null ? new[] { only } : clients.ToArray())
        {
            try { s.Write(frame, 0, frame.Length); }
            catch { clients.Remove(s); }
        }
    }

    static byte[] RadioStack()
    {
        return Proto.Event("RadioStackStateChanged", 1700, Proto.Field(1, Proto.ConcatBytes(
            Proto.Field(1, frequency[0]), Proto.Field(2, tx[0]), Proto.Field(3, rx[0]),
            Proto.Field(4, frequency[1]), Proto.Field(5, tx[1]), Proto.Field(6, rx[1]),
            Proto.Field(7, modeC), Proto.Field(8, squawk), Proto.Field(9, ident))));
    }

    static void Serve(TcpClient c)
    {
        var s = c.GetStream();
        try
        {
            while (true)
            {
                byte[] head = Read(s, 4);
                var frame = new Proto(Read(s, BitConverter.ToInt32(head, 0)));
                lock (gate) Receive(s, frame.GetString(1), new Proto(frame.Bytes(2)));
            }
        }
        catch (IOException) { }
        finally { lock (gate) clients.Remove(s); c.Close(); }
    }

    static byte[] Read(Stream s, int n)
    {
        byte[] b = new byte[n];
        for (int at = 0; at < n;) { int r = s.Read(b, at, n - at); if (r <= 0) throw new IOException("closed"); at += r; }
        return b;
    }

    static void Receive(NetworkStream s, string topic, Proto data)
    {
        switch (topic)
        {
            case "RemoteConnectionRequested":
                Console.WriteLine("connection requested by " + data.Sub(100).GetString(1));
                clients.Add(s);
                Send(Proto.Event("RemoteConnectionAccepted", 200, Proto.Field(1, "Event Bus 已接受远程连接")), s);
                Send(Proto.Event("SimulatorConnected"), s);
                Send(RadioStack(), s);
                if (position != null)
                    Send(Proto.Event("UserAircraftDataUpdated", 2200, Proto.Field(1, Proto.ConcatBytes(Double(1, position[1]), Double(2, position[0]), Double(3, position[2]), Double(5, position[3])))), s);
                if (callsign != "") Send(Proto.Event("NetworkConnected", 400, Proto.Field(1, Proto.Field(1, callsign))), s);
                break;
            case "EventBusHeartbeat": Send(Proto.Event("EventBusHeartbeat"), s); break;
            case "PushToTalkStateChanged":
                bool down = data.Sub(1900).GetNumber(1) != 0;
                Console.WriteLine("ptt " + (down ? "down" : "up"));
                for (int i = 0; i < 2; i++)
                    if (tx[i]) Send(Proto.Event("ComRadioTransmittingChanged", 2500, Proto.ConcatBytes(Proto.Field(1, i + 1), Proto.Field(2, down))));
                break;
            case "CommandSubmitted": Command(data.Sub(600).Bytes(1)); break;
            default: Console.WriteLine("unhandled " + topic); break;
        }
    }

    static void Command(byte[] inner)
    {
        // The one field inside is the command: its number is the tag that Commands.Encode chose.
        int tag = 0, shift = 0;
        for (int i = 0; i < inner.Length; i++) { tag |= (inner[i] & 0x7f) << shift; shift += 7; if (inner[i] < 128) break; }
        tag >>= 3;
        var c = new Proto(inner).Sub(tag);
        switch (tag)
        {
            case 100:
                var d = c.Sub(1);
                callsign = d.GetString(1);
                Console.WriteLine("command connect callsign=" + callsign + " aircraft=" + d.GetString(2) + " selcal=" + d.GetString(3) + " observer=" + (d.GetNumber(4) != 0));
                Send(Proto.Event("NetworkConnected", 400, Proto.Field(1, Proto.Field(1, callsign))));
                break;
            case 200:
                Console.WriteLine("command disconnect");
                callsign = "";
                Send(Proto.Event("NetworkDisconnected"));
                break;
            case 400: Console.WriteLine("command atis callsign=" + c.GetString(1)); break;
            case 500:
                Console.WriteLine("command privateText to=" + c.GetString(1) + " text=" + c.GetString(2));
                Send(Proto.Event("PrivateMessageSent", 1500, Proto.ConcatBytes(Proto.Field(1, callsign), Proto.Field(2, c.GetString(1)), Proto.Field(3, c.GetString(2)))));
                break;
            case 600:
                Console.WriteLine("command ident");
                ident = true;
                Send(Proto.Event("SquawkingIdentChanged", 800, Proto.Field(1, true)));
                break;
            case 700:
                Console.WriteLine("command toggleModeC");
                modeC = !modeC;
                Send(Proto.Event("SquawkingModeCChanged", 900, Proto.Field(1, modeC)));
                break;
            case 800:
                Console.WriteLine("command radioText text=" + c.GetString(1));
                Send(Proto.Event("RadioMessageSent", 2000, Proto.ConcatBytes(Proto.Field(1, callsign), Proto.Field(2, c.GetString(1)))));
                break;
            case 900: Console.WriteLine("command metar station=" + c.GetString(1)); break;
            case 1000: Console.WriteLine("command wallop text=" + c.GetString(1)); break;
            case 1200:
                squawk = c.GetNumber(1);
                Console.WriteLine("command squawk code=" + squawk.ToString("D4"));
                Send(RadioStack());
                break;
            case 1300:
                long radio = c.GetNumber(1);
                Console.WriteLine(radio == 3 ? "command receiveBoth" : "command transmitter radio=" + radio);
                // Value 3 turns on receive on both radios; 1 or 2 moves the transmitter there.
                if (radio == 3) rx[0] = rx[1] = true;
                else { tx[0] = radio == 1; tx[1] = radio == 2; rx[radio - 1] = true; }
                Send(RadioStack());
                break;
            case 1400:
                frequency[c.GetNumber(1) - 1] = c.GetNumber(2);
                Console.WriteLine("command tune radio=" + c.GetNumber(1) + " frequency=" + (100 + c.GetNumber(2) / 1000.0).ToString("F3", Invariant));
                Send(RadioStack());
                break;
            case 1500: Console.WriteLine("command reloadRules"); break;
            case 1600: Console.WriteLine("command version"); break;
            default: Console.WriteLine("command unknown tag " + tag); break;
        }
    }

    static byte[] Message(string topic, string from, string text)
    {
        bool direct = callsign != "" && text.IndexOf(callsign, StringComparison.OrdinalIgnoreCase) >= 0;
        return Proto.Event(topic, 1400, Proto.ConcatBytes(Proto.Field(1, from), Proto.Field(2, text), Proto.Field(100, Proto.Field(2, direct))));
    }

    static byte[] Controller(string topic, string[] c)
    {
        return Proto.Event(topic, 1600, Proto.Field(1, Proto.ConcatBytes(Proto.Field(1, c[0]), Proto.Field(2, Khz(c[1])),
            Proto.Field(4, Proto.ConcatBytes(Double(1, double.Parse(c[3], Invariant)), Double(2, double.Parse(c[2], Invariant)))), Proto.Field(7, c[4]))));
    }

    static long Khz(string mhz) { return (long)Math.Round(double.Parse(mhz, Invariant) * 1000) - 100000; }

    static void Typed(string line)
    {
        string[] w = line.Split(new[] { ' ' }, 2);
        string word = w[0], rest = w.Length > 1 ? w[1] : "";
        string[] p = rest.Split(new[] { ' ' }, 2);
        string first = p[0], tail = p.Length > 1 ? p[1] : "";
        switch (word)
        {
            case "": return;
            case "radio": Send(Message("RadioMessageReceived", first, tail)); break;
            case "private": Send(Message("PrivateMessageReceived", first, tail)); break;
            case "broadcast": Send(Message("BroadcastMessageReceived", first, tail)); break;
            case "server": Send(Message("ServerMessageReceived", first, tail)); break;
            case "metar": Send(Message("MetarReceived", first, tail)); break;
            case "selcal": Send(Message("SelcalAlertReceived", first, tail)); break;
            case "atis":
                Send(Proto.Event("RequestedAtisReceived", 1100, Proto.ConcatBytes(new[] { Proto.Field(1, first) }.Concat(tail.Split('|').Select(l => Proto.Field(2, l.Trim()))).ToArray())));
                break;
            case "controller":
                var parts = rest.Split(new[] { ' ' }, 5);
                controllers[parts[0]] = new[] { parts[0], parts[1], parts[2], parts[3], parts.Length > 4 ? parts[4] : "" };
                Send(Controller("ControllerAdded", controllers[parts[0]]));
                break;
            case "controllerfreq": controllers[first][1] = tail; Send(Controller("ControllerFrequencyChanged", controllers[first])); break;
            case "controllermove":
                var at = tail.Split(' ');
                controllers[first][2] = at[0]; controllers[first][3] = at[1];
                Send(Controller("ControllerLocationChanged", controllers[first]));
                break;
            case "controllerdelete": Send(Controller("ControllerDeleted", controllers[first])); controllers.Remove(first); break;
            case "notice": Send(Proto.Event("NotificationPosted", 1000, Proto.Field(2, rest))); break;
            case "invalid": Send(Proto.Event("CommandValidationFailed", 700, Proto.Field(1, rest))); break;
            case "voice": Send(Proto.Event(first == "on" ? "VoiceConnected" : "VoiceDisconnected")); break;
            case "receiving": Send(Proto.Event("ComRadioReceivingChanged", 2500, Proto.ConcatBytes(Proto.Field(1, int.Parse(first)), Proto.Field(2, tail.Trim() == "1")))); break;
            case "simoff": Send(Proto.Event("SimulatorDisconnected")); break;
            case "deny": Send(Proto.Event("RemoteConnectionDenied", 300, Proto.Field(1, rest))); break;
            default: Console.WriteLine("unknown line: " + word); return;
        }
        Console.WriteLine("sent " + word);
    }
}
