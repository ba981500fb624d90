// Stand-in for the Hoppie ACARS relay, which cannot be reached here: an HTTP server on 127.0.0.1
// that takes the same form posts (logon, from, to, type, packet) and answers in the relay's format.
// Messages are kept for their "to" station until that station polls, so stations relay to each
// other for real.
//
// Start: mono HoppieRelay.exe PORT LOGONCODE [LOGONCODE...]
// Point the program at it with HOPPIE_URL=http://127.0.0.1:PORT/acars/system/connect.html
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

static class HoppieRelay
{
    static readonly Dictionary<string, List<string>> inbox = new Dictionary<string, List<string>>();

    static int Main(string[] args)
    {
        var codes = new HashSet<string>(args.Skip(1));
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
        listener.Start();
        Console.WriteLine("LISTENING " + args[0]);
        while (true)
        {
            var context = listener.GetContext();
            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
            var form = body.Split('&').Where(p => p != "").Select(p => p.Split(new[] { '=' }, 2))
                .ToDictionary(p => Decode(p[0]), p => p.Length > 1 ? Decode(p[1]) : "");
            string answer;
            lock (inbox) answer = Answer(codes, form);
            Console.WriteLine(Get(form, "from") + " " + Get(form, "type") + " to " + Get(form, "to") + ": " + Get(form, "packet") + " -> " + answer);
            byte[] bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.ContentType = "text/plain; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }

    static string Decode(string s) { return Uri.UnescapeDataString(s.Replace('+', ' ')); }

    static string Get(Dictionary<string, string> form, string key) { string v; return form.TryGetValue(key, out v) ? v : ""; }

    static string Answer(HashSet<string> codes, Dictionary<string, string> form)
    {
        if (!codes.Contains(Get(form, "logon"))) return "error {illegal logon code}";
        string from = Get(form, "from").ToUpperInvariant(), to = Get(form, "to").ToUpperInvariant(), type = Get(form, "type").ToLowerInvariant();
        if (from == "") return "error {missing from}";
        switch (type)
        {
            case "ping": return "ok";
            case "telex":
            case "cpdlc":
                if (to == "") return "error {missing to}";
                if (!inbox.ContainsKey(to)) inbox[to] = new List<string>();
                inbox[to].Add("{" + from + " " + type + " {" + Get(form, "packet") + "}}");
                return "ok";
            case "poll":
                List<string> waiting;
                if (!inbox.TryGetValue(from, out waiting)) return "ok";
                inbox.Remove(from);
                return "ok " + string.Join(" ", waiting);
            default: return "error {unknown type " + type + "}";
        }
    }
}
