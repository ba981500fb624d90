/*
 * Runs a client session for a text and CPDLC message service. User commands enter through Handle
 * and timed polls through Poll; both go through Request, which posts a form (or, in demo mode,
 * builds canned replies) and hands the body to Parse. Accept then drops duplicates, stores the
 * messages, advances the logon state and marks outgoing messages as answered. All mutable state is
 * guarded by the caller's gate object, and Disconnect bumps a generation counter so any in-flight
 * work discards its results. After each change Publish sends a Snapshot to Changed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Mobile
{
// No automatic retry after an interrupted request, because a send may have
// reached the server.
class Hoppie : IDisposable
{
    /// <summary>
    /// Maps a CPDLC response code to the answers allowed for it. An empty array means no reply is
    /// expected, which Accept uses to set "actionable" and Handle uses to check a reply.
    /// </summary>
    static readonly Dictionary<string, string[]> Replies = new Dictionary<string, string[]> {
        { "WU", new[] { "WILCO", "UNABLE", "STANDBY" } },
        { "AN", new[] { "AFFIRM", "NEGATIVE" } },
        { "R", new[] { "ROGER" } },
        { "Y", new[] { "TEXT" } },
        { "N", new string[0] },
        { "NE", new string[0] }
    };

    /// <summary>
    /// Request shows this for every failure except the three server rejections it passes through.
    /// </summary>
    const string Unknown = "Hoppie 请求未完成，结果未知；不会自动重发";

    /// <summary>
    /// A redirect is not followed, so a 3xx reply fails EnsureSuccessStatusCode and surfaces as
    /// Unknown.
    /// </summary>
    readonly HttpClient http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
    /// <summary>
    /// Capped at 100 by Add, oldest first out. Entries stay mutable: status, answer, actionable and
    /// resolved are edited in place later.
    /// </summary>
    readonly List<Dictionary<string, object>> messages = new List<Dictionary<string, object>>();
    /// <summary>
    /// Together with seenOrder, forms a dedup set limited to the 1000 most recent keys; the queue
    /// records insertion order for eviction.
    /// </summary>
    readonly HashSet<string> seen = new HashSet<string>();
    readonly Queue<string> seenOrder = new Queue<string>();
    /// <summary>
    /// Shared lock supplied by the caller. Every state access holds it, so Publish and Changed also
    /// run under it.
    /// </summary>
    readonly object gate;
    readonly bool demo;
    string secret = "";
    string call = "";
    string atc = "";
    string station = "";
    /// <summary>
    /// Takes the values offline, ready, logonPending and online.
    /// </summary>
    string phase = "offline";
    string error = "";
    string notice = "";
    /// <summary>
    /// busy marks a Request in flight; handling marks a Handle or Poll in progress; polling enables
    /// the timer and is switched on by the first send.
    /// </summary>
    bool connected, busy, polling, handling;
    /// <summary>
    /// min is the next outgoing message number and is never reset. logonMin holds the number of the
    /// pending REQUEST LOGON, or -1. lastRequest is the JsonHelper.Now value at the last request
    /// start, used for 3000-unit spacing.
    /// </summary>
    long logonMin = -1, min, lastRequest;
    /// <summary>
    /// Typed as object so they can be published as null when unset.
    /// </summary>
    object lastPoll, nextPoll;
    /// <summary>
    /// Work captures this at its start and drops its effects if Disconnect has changed it since.
    /// </summary>
    int generation;
    Timer timer;
    /// <summary>
    /// Source for the running request, cancelled by Disconnect or after 15000 ms.
    /// </summary>
    CancellationTokenSource abort;

    // Receives the status snapshot after each change.
    public Action<Dictionary<string, object>> Changed = delegate { };

    /// <summary>
    /// sync becomes the lock for all state. isDemo makes Request answer from Demo instead of the
    /// network.
    /// </summary>
    public Hoppie(object sync, bool isDemo)
    {
        gate = sync;
        demo = isDemo;
        http.Timeout = TimeSpan.FromSeconds(15);
    }

    /// <summary>
    /// Splits "/data2/min/mrn/code/text". For example, "/data2/12/7/WU/CLIMB" gives min 12, mrn 7
    /// and replies WILCO/UNABLE/STANDBY; "/data2/5//R/HI" gives a null mrn. It returns null for an
    /// unknown code or a number outside int range. The text may itself contain slashes.
    /// </summary>
    public static Dictionary<string, object> Cpdlc(string packet)
    {
        var match = Regex.Match(packet, @"^/data2/(\d+)/(\d*)/([A-Z]+)/([\s\S]*)$");
        if (!match.Success || !Replies.ContainsKey(match.Groups[3].Value)) return null;
        int value, mrn;
        // TryParse fails on digit strings beyond int range, so such packets are treated as
        // non-CPDLC.
        if (!int.TryParse(match.Groups[1].Value, out value)
            || (match.Groups[2].Value != "" && !int.TryParse(match.Groups[2].Value, out mrn))) return null;
        return JsonHelper.Obj("min", value, "mrn", match.Groups[2].Value == "" ? null : (object)int.Parse(match.Groups[2].Value),
            "response", match.Groups[3].Value, "text", match.Groups[4].Value,
            "replies", Replies[match.Groups[3].Value]);
    }

    /// <summary>
    /// Accepts "ok" followed by blocks such as "{ABC12 telex {HELLO}}", giving one entry from
    /// ABC12, kind telex, packet HELLO. The body must start with a lowercase "ok"; an "error" reply
    /// is mapped to one of three messages.
    /// </summary>
    public static List<Dictionary<string, object>> Parse(string body)
    {
        if (body.Length > 65536) throw new Exception("Hoppie 返回内容过大");
        if (Regex.IsMatch(body.Trim(), @"^error\b", RegexOptions.IgnoreCase))
        {
            // Tested before the generic "logon" check, since both phrases could appear in one
            // reply.
            if (body.IndexOf("callsign already in use", StringComparison.OrdinalIgnoreCase) >= 0) throw new Exception("该呼号正在被另一个 Hoppie 客户端使用");
            if (body.IndexOf("logon", StringComparison.OrdinalIgnoreCase) >= 0) throw new Exception("Hoppie 登录码无效或未获授权");
            throw new Exception("Hoppie 拒绝了请求，请检查呼号、收件人和登录码");
        }
        if (!Regex.IsMatch(body, @"^ok(?:\s|$)")) throw new Exception("无法识别 Hoppie 响应");

        var list = new List<Dictionary<string, object>>();
        // Skips the two characters of "ok".
        int at = 2;
        while (true)
        {
            while (at < body.Length && Char.IsWhiteSpace(body[at])) at++;
            if (at == body.Length) break;
            if (body[at++] != '{') throw new Exception("Hoppie 消息格式错误");
            // Counts braces until the outer block closes; at then points just past its closing
            // brace.
            int start = at, depth = 1;
            for (; at < body.Length && depth > 0; at++)
            {
                if (body[at] == '{') depth++;
                if (body[at] == '}') depth--;
                if (depth > 8) throw new Exception("Hoppie 消息嵌套过深");
            }
            if (depth != 0) throw new Exception("Hoppie 消息不完整");
            // The substring drops the outer braces. It holds an optional leading number, the
            // sender, the kind and the braced packet, and the greedy match runs to the last
            // closing brace.
            var one = Regex.Match(body.Substring(start, at - start - 1), @"^(?:\d+\s+)?([A-Za-z0-9_-]{1,16})\s+(\w+)\s+\{([\s\S]*)\}\s*$");
            // Packets over 4096 characters, or a 101st message in one body, reject the whole
            // response.
            if (!one.Success || one.Groups[3].Length > 4096 || list.Count >= 100) throw new Exception("Hoppie 消息格式错误");
            list.Add(JsonHelper.Obj("from", one.Groups[1].Value.ToUpperInvariant(),
                "kind", one.Groups[2].Value.ToLowerInvariant(),
                "packet", one.Groups[3].Value));
        }
        return list;
    }

    /// <summary>
    /// Callsigns must be 2–16 characters and already uppercase; lowercase input is rejected, not
    /// converted.
    /// </summary>
    static string Call(string s)
    {
        if (!Regex.IsMatch(s, @"^[A-Z0-9][A-Z0-9_-]{1,15}$"))
            throw new Exception("呼号需为 2–16 位大写字母、数字、下划线或连字符");
        return s;
    }

    /// <summary>
    /// Braces are refused because they would break the framing Parse relies on. Tab and line feed
    /// are the only control characters allowed. Length is checked before trimming, and the trimmed
    /// text is returned.
    /// </summary>
    static string Body(string s)
    {
        if (s.Trim() == "" || s.Length > 2000 || Regex.IsMatch(s, @"[{}\x00-\x08\x0b-\x1f\x7f]"))
            throw new Exception("消息需为 1–2000 字符，不能包含花括号或控制字符");
        return s.Trim();
    }

    /// <summary>
    /// Shallow-copies each message and its cpdlc map, removing the raw packet and the duplicate
    /// CPDLC text before publishing.
    /// </summary>
    public Dictionary<string, object> Snapshot()
    {
        return JsonHelper.Obj("type", "hoppieState", "demo", demo, "connected", connected,
            "busy", busy, "callsign", call, "atc", atc, "station", station, "phase", phase,
            "polling", polling, "lastPoll", lastPoll, "nextPoll", nextPoll, "error", error, "notice", notice,
            "messages", messages.Select(m =>
            {
                var copy = new Dictionary<string, object>(m);
                copy.Remove("packet");
                var packet = JsonHelper.Map(copy, "cpdlc");
                if (packet != null) { packet = new Dictionary<string, object>(packet); packet.Remove("text"); copy["cpdlc"] = packet; }
                return copy;
            }).ToArray());
    }

    void Publish() { Changed(Snapshot()); }

    /// <summary>
    /// Bumping generation first makes every in-flight Request, Poll or Handle skip its updates.
    /// busy and handling are reset here because those paths clear them only when the generation
    /// still matches. History is kept, but nothing stays actionable, and no LOGOFF is sent.
    /// </summary>
    public void Disconnect()
    {
        lock (gate)
        {
            generation++;
            if (timer != null) timer.Dispose();
            if (abort != null) abort.Cancel();
            timer = null;
            abort = null;
            foreach (var m in messages) m["actionable"] = false;
            secret = call = atc = station = error = "";
            phase = "offline";
            connected = busy = polling = handling = false;
            lastPoll = null; nextPoll = null;
            lastRequest = 0; logonMin = -1;
            seen.Clear(); seenOrder.Clear();
            notice = "Hoppie 已断开；未自动向 ATC 发送 LOGOFF";
            Publish();
        }
    }

    /// <summary>
    /// Stamps a fresh id and time. The caller holds gate.
    /// </summary>
    Dictionary<string, object> Add(Dictionary<string, object> m)
    {
        m["id"] = Guid.NewGuid().ToString();
        m["at"] = JsonHelper.UtcIsoTimestamp;
        messages.Add(m);
        if (messages.Count > 100) messages.RemoveAt(0);
        return m;
    }

    /// <summary>
    /// Allows one request at a time, at least 3000 apart. The busy and spacing errors are thrown
    /// before the try, so they keep their own text. Secret and callsign are copied under the lock
    /// so the network part runs without it.
    /// </summary>
    async Task<List<Dictionary<string, object>>> Request(string type, string to, string packet = "")
    {
        int generation2; CancellationTokenSource cancelSource;
        string secret2, callsign;
        lock (gate)
        {
            if (busy) throw new Exception("正在处理上一条 Hoppie 请求");
            if (JsonHelper.Now - lastRequest < 3000) throw new Exception("请间隔至少 3 秒再操作");
            busy = true;
            lastRequest = JsonHelper.Now;
            generation2 = generation;
            abort = cancelSource = new CancellationTokenSource(15000);
            secret2 = secret;
            callsign = call;
            Publish();
        }

        try
        {
            List<Dictionary<string, object>> result;
            if (demo)
            {
                // Runs under the lock because Demo reads min.
                lock (gate) result = Demo(type, to, packet);
            }
            else
            {
                using (var formContent = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    { "logon", secret2 },
                    { "from", callsign },
                    { "to", to },
                    { "type", type },
                    { "packet", packet }
                }))
                using (var request = new HttpRequestMessage(HttpMethod.Post, Environment.GetEnvironmentVariable("HOPPIE_URL") ?? "https://www.hoppie.nl/acars/system/connect.html"))
                {
                    // The endpoint comes from the HOPPIE_URL environment variable when it is set.
                    request.Content = formContent;
                    // Reading headers first lets the body be streamed and capped below.
                    using (var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancelSource.Token).ConfigureAwait(false))
                    {
                        response.EnsureSuccessStatusCode();
                        using (var responseStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var buffer = new MemoryStream())
                        {
                            var readBuffer = new byte[4096];
                            int bytesRead;
                            while ((bytesRead = await responseStream.ReadAsync(readBuffer, 0, readBuffer.Length, cancelSource.Token).ConfigureAwait(false)) > 0)
                            {
                                // A body over 65536 bytes aborts the read; the IOException
                                // surfaces as Unknown.
                                if (buffer.Length + bytesRead > 65536) throw new IOException();
                                buffer.Write(readBuffer, 0, bytesRead);
                            }
                            result = Parse(Encoding.UTF8.GetString(buffer.ToArray()));
                        }
                    }
                }
            }
            lock (gate)
            {
                // If the session ended during the request, its result is discarded.
                if (generation2 != generation) throw new Exception("Hoppie 会话已结束");
                error = "";
            }
            return result;
        }
        catch (Exception ex)
        {
            lock (gate) { if (generation2 != generation) throw new Exception("Hoppie 会话已结束");  }
            // Only the three server rejections keep their text; timeouts, cancellation, HTTP and
            // format errors all become Unknown.
            throw new Exception(Regex.IsMatch(ex.Message, "^(该呼号正在被另一个 Hoppie 客户端使用|Hoppie 登录码无效或未获授权|Hoppie 拒绝了请求，请检查呼号、收件人和登录码)$") ? ex.Message : Unknown);
        }
        finally
        {
            secret2 = null;
            // Left alone after a generation change, since Disconnect has already reset busy and
            // abort.
            lock (gate) { if (generation2 == generation) { busy = false; abort = null; } }
            cancelSource.Dispose();
        }
    }

    /// <summary>
    /// Runs under gate. The key is from:kind:packet, so an identical message repeated within the
    /// last 1000 keys is dropped.
    /// </summary>
    void Accept(List<Dictionary<string, object>> incoming)
    {
        foreach (var m in incoming)
        {
            var id = JsonHelper.GetString(m, "from") + ":" + JsonHelper.GetString(m, "kind") + ":" + JsonHelper.GetString(m, "packet");
            if (!seen.Add(id)) continue;
            seenOrder.Enqueue(id);
            if (seenOrder.Count > 1000) seen.Remove(seenOrder.Dequeue());
            // An unparsable CPDLC packet is stored as plain text with a null cpdlc.
            var cpdlc = JsonHelper.GetString(m, "kind") == "cpdlc" ? Cpdlc(JsonHelper.GetString(m, "packet")) : null;
            var stored = new Dictionary<string, object>(m);
            stored["text"] = cpdlc == null ? JsonHelper.GetString(m, "packet") : JsonHelper.GetString(cpdlc, "text");
            stored["cpdlc"] = cpdlc;
            stored["outgoing"] = false; stored["status"] = "received";
            Add(stored);
            if (cpdlc == null) continue;

            var t = JsonHelper.GetString(cpdlc, "text").Trim().ToUpperInvariant();
            // Logon completes only for a reply from the pending station whose MRN equals logonMin.
            // For example, REQUEST LOGON sent as min 4, then "/data2/100/4/NE/LOGON ACCEPTED" from
            // that station, sets phase to online.
            if (phase == "logonPending" && JsonHelper.GetString(m, "from") == station
                && JsonHelper.Get(cpdlc, "mrn") != null && JsonHelper.GetNumber(cpdlc, "mrn") == logonMin)
            {
                if (t == "LOGON ACCEPTED") { atc = station; phase = "online"; notice = atc + " 已接受登录"; }
                if (t == "LOGON REJECTED" || t == "LOGON DENIED") { phase = "ready"; station = ""; notice = "ATC 拒绝了登录请求"; }
            }
            if (JsonHelper.GetString(m, "from") == atc && (t == "LOGOFF" || t == "LOG OFF")) EndAtc();

            if (JsonHelper.Get(cpdlc, "mrn") != null)
            {
                // Takes the first outgoing message, oldest first, sent to this sender whose min
                // equals the reply's mrn. STANDBY gives "standby"; any other text gives
                // "answered".
                var original = messages.FirstOrDefault(x => JsonHelper.GetBool(x, "outgoing") && JsonHelper.GetString(x, "to") == JsonHelper.GetString(m, "from")
                    && JsonHelper.Map(x, "cpdlc") != null && JsonHelper.GetNumber(JsonHelper.Map(x, "cpdlc"), "min") == JsonHelper.GetNumber(cpdlc, "mrn"));
                if (original != null) { original["status"] = t == "STANDBY" ? "standby" : "answered"; original["answer"] = t; }
            }
            // Set after Add, but stored is the same dictionary held in messages. Session-control
            // texts are never actionable.
            stored["actionable"] = Replies[JsonHelper.GetString(cpdlc, "response")].Length > 0
                && !new[] { "REQUEST LOGON", "LOGON ACCEPTED", "LOGON REJECTED", "LOGON DENIED", "LOGOFF", "LOG OFF" }.Contains(t);
        }
    }

    /// <summary>
    /// Callers hold gate. Messages from the departing ATC can no longer be answered.
    /// </summary>
    void EndAtc()
    {
        foreach (var m in messages) if (JsonHelper.GetString(m, "from") == atc) { m["actionable"] = false; }
        atc = ""; station = ""; phase = "ready"; logonMin = -1;
    }

    /// <summary>
    /// Replaces any pending timer with a one-shot delay from 45000 to 75000 ms (45000 plus
    /// 0–30000).
    /// </summary>
    void Plan()
    {
        if (timer != null) timer.Dispose();
        if (!connected || !polling) { nextPoll = null; return; }
        int delay = 45000 + new Random().Next(30001);
        nextPoll = JsonHelper.Now + delay;
        // The Task from Poll is discarded; Poll records its own errors.
        timer = new Timer(delegate { Poll(); }, null, delay, Timeout.Infinite);
    }

    /// <summary>
    /// When another request is active or too recent, Poll only reschedules. Setting handling also
    /// blocks user commands until the poll finishes.
    /// </summary>
    async Task Poll()
    {
        int startGeneration;
        lock (gate)
        {
            startGeneration = generation;
            if (!connected || !polling) return;
            if (busy || handling || JsonHelper.Now - lastRequest < 3000) { Plan(); Publish(); return; }
            handling = true;
        }
        try
        {
            var incoming = await Request("poll", "SERVER").ConfigureAwait(false);
            lock (gate)
            {
                // Incoming messages from a session that was disconnected meanwhile are ignored.
                if (startGeneration != generation) return;
                lastPoll = JsonHelper.Now;
                Accept(incoming);
            }
        }
        catch (Exception ex) { lock (gate) { if (startGeneration == generation) error = ex.Message; } }
        finally { lock (gate) { if (startGeneration == generation) { handling = false; Plan(); Publish(); } } }
    }

    /// <summary>
    /// Handles one command at a time through handling. hoppieDisconnect is checked first so it
    /// works even while another command runs.
    /// </summary>
    public async Task Handle(Dictionary<string, object> m)
    {
        string operation = JsonHelper.GetString(m, "type");
        int startGeneration;
        lock (gate)
        {
            if (operation == "hoppieDisconnect") { Disconnect(); return; }
            if (handling)
            {
                error = "正在处理上一条 Hoppie 请求，请稍候";
                Publish();
                return;
            }
            handling = true;
            startGeneration = generation;
        }
        try
        {
            try
            {
                // Validates under the lock and blanks "logon" in the caller's dictionary.
                // connected becomes true only after the ping succeeds; if it fails, the outer
                // catch clears secret and sets the phase back to offline.
                if (operation == "hoppieConnect")
                {
                    lock (gate)
                    {
                        if (connected || busy) throw new Exception("请先断开当前 Hoppie 会话");
                        var csr = Call(JsonHelper.GetString(m, "callsign"));
                        if (!demo && !Regex.IsMatch(JsonHelper.GetString(m, "logon"), @"^[A-Za-z0-9]{6,128}$")) throw new Exception("请填写 Hoppie 登录码（不是 VATSIM 密码）");
                        secret = demo ? "demo" : JsonHelper.GetString(m, "logon");
                        m["logon"] = "";
                        call = csr;
                        messages.Clear(); seen.Clear(); seenOrder.Clear();
                    }
                    await Request("ping", "SERVER").ConfigureAwait(false);
                    lock (gate) { if (startGeneration != generation) return; connected = true; phase = "ready"; notice = "链路已验证；向 ATC 登录或发送消息后开始收件"; }
                    return;
                }

                // These defaults give logon and logoff a CPDLC packet with reply flag Y and no
                // MRN.
                string recipient = "", body = "", kind = "cpdlc", mrnText = "", replyFlag = "Y", packet2;
                Dictionary<string, object> targetMessage = null, outgoingMessage;
                lock (gate)
                {
                    if (!connected) throw new Exception("请先验证 Hoppie 链路");
                    if (busy || JsonHelper.Now - lastRequest < 3000) throw new Exception("上一请求尚未结束或间隔不足 3 秒，请稍候");
                    switch (operation)
                    {
                        case "hoppieLogon":
                            if (atc != "" || phase == "logonPending") throw new Exception("请先结束当前 ATC 会话");
                            recipient = Call(JsonHelper.GetString(m, "to"));
                            // Call already allows 2–16 characters; this narrows ATC stations to
                            // four.
                            if (!Regex.IsMatch(recipient, @"^[A-Z0-9]{4}$")) throw new Exception("ATC 登录单位需为 4 位代码");
                            body = "REQUEST LOGON"; break;
                        case "hoppieLogoff":
                            // Goes to the pending station when the logon has not yet been
                            // accepted.
                            recipient = atc != "" ? atc : station;
                            if (recipient == "") throw new Exception("没有当前 ATC 会话");
                            body = "LOGOFF"; break;
                        case "hoppieReply":
                            targetMessage = messages.FirstOrDefault(x => JsonHelper.GetString(x, "id") == JsonHelper.GetString(m, "messageId") && !JsonHelper.GetBool(x, "outgoing"));
                            // Only a received, actionable, unresolved message can be answered.
                            if (targetMessage == null || !JsonHelper.GetBool(targetMessage, "actionable") || JsonHelper.GetBool(targetMessage, "resolved")) throw new Exception("这条消息当前不能回复");
                            var cp = JsonHelper.Map(targetMessage, "cpdlc");
                            if (!Replies[JsonHelper.GetString(cp, "response")].Contains(JsonHelper.GetString(m, "answer"))) throw new Exception("该消息不允许此回复");
                            body = JsonHelper.GetString(m, "answer") == "TEXT" ? Body(JsonHelper.GetString(m, "text")) : JsonHelper.GetString(m, "answer");
                            // The reply's MRN is the target's min, with reply flag N.
                            recipient = JsonHelper.GetString(targetMessage, "from"); mrnText = JsonHelper.GetNumber(cp, "min").ToString(CultureInfo.InvariantCulture); replyFlag = "N";
                            break;
                        case "hoppieSend":
                            kind = JsonHelper.GetString(m, "kind");
                            if (kind != "telex" && kind != "cpdlc") throw new Exception("请选择 TELEX 或 CPDLC");
                            body = Body(JsonHelper.GetString(m, "text"));
                            // With no "to", CPDLC goes to the current ATC. A telex with no
                            // recipient fails in Call("").
                            recipient = Call(JsonHelper.GetString(m, "to") != "" ? JsonHelper.GetString(m, "to") : (kind == "cpdlc" ? atc : ""));
                            if (kind == "cpdlc" && Regex.IsMatch(body, @"^(REQUEST LOGON|LOGON ACCEPTED|LOGOFF|LOG OFF)$", RegexOptions.IgnoreCase)) throw new Exception("请使用操作页管理 ATC 会话");
                            break;
                        default: throw new Exception("未知 Hoppie 操作");
                    }
                    // min is a long; refusing past int range keeps numbers that Cpdlc can parse
                    // back.
                    if (min > 2147483647) throw new Exception("消息编号已用尽，请重新启动桥接");
                    var c = min++;
                    // With min 3, a WILCO to a message with min 12 becomes "/data2/3/12/N/WILCO".
                    // A telex packet is just the body.
                    packet2 = kind == "cpdlc" ? "/data2/" + c + "/" + mrnText + "/" + replyFlag + "/" + body : body;
                    // Stored as "sending" before the request, so it appears at once.
                    outgoingMessage = Add(JsonHelper.Obj("outgoing", true, "from", call, "to", recipient, "kind", kind, "text", body,
                        "packet", packet2, "cpdlc", kind == "cpdlc" ? Cpdlc(packet2) : null, "status", "sending"));
                    if (operation == "hoppieLogon") { station = recipient; logonMin = c; phase = "logonPending"; }
                    // Polling starts with the first send and stays on until Disconnect.
                    polling = true;
                }

                // On failure the status becomes "unknown", because the send may have reached the
                // server. Plan runs either way.
                try
                {
                    var replies = await Request(kind, recipient, packet2).ConfigureAwait(false);
                    lock (gate)
                    {
                        if (startGeneration != generation) return;
                        outgoingMessage["status"] = "submitted";
                        if (targetMessage != null)
                        {
                            targetMessage["reply"] = body;
                            // STANDBY leaves the message unresolved, so a final answer can still
                            // be sent.
                            targetMessage["resolved"] = body != "STANDBY";
                        }
                        // The session ends locally only after the LOGOFF was submitted.
                        if (operation == "hoppieLogoff") EndAtc();
                        // Replies in the send response are processed like polled ones.
                        Accept(replies);
                        notice = "消息已提交 Hoppie；不代表管制方已阅读";
                    }
                }
                catch { lock (gate) { if (startGeneration == generation) outgoingMessage["status"] = "unknown"; } throw; }
                finally { lock (gate) { if (startGeneration == generation) Plan(); } }
            }
            catch (Exception ex)
            {
                lock (gate)
                {
                    if (startGeneration != generation) return;
                    error = ex.Message;
                    // A failed connect leaves the client offline and forgets the secret.
                    if (!connected) { secret = ""; phase = "offline"; }
                }
            }
        }
        finally
        {
            // Skipped after a generation change, since Disconnect already cleared handling and
            // published.
            lock (gate) { if (startGeneration == generation) { handling = false; Publish(); } }
        }
    }

    /// <summary>
    /// Builds canned replies: a predeparture telex gets a CPDLC clearance, a telex to AOC gets a
    /// telex reply, and REQUEST LOGON gets an acceptance whose MRN is the request's min, plus two
    /// sample messages. Pings and polls get nothing.
    /// </summary>
    List<Dictionary<string, object>> Demo(string type, string to, string packet)
    {
        var list = new List<Dictionary<string, object>>();
        if (type == "telex" && packet.StartsWith("REQUEST PREDEP CLEARANCE "))
            list.Add(JsonHelper.Obj("from", to, "kind", "cpdlc", "packet",
                "/data2/" + (10000 + min) + "//WU/DEMO PDC - CLEARED AS FILED. SQUAWK @2000@. OFFLINE EXAMPLE ONLY."));
        if (type == "telex" && to == "AOC") list.Add(JsonHelper.Obj("from", "AOC", "kind", "telex", "packet", "DEMO AOC REPLY - OFFLINE EXAMPLE ONLY."));
        if (type == "cpdlc" && packet.EndsWith("/REQUEST LOGON"))
        {
            var req = Cpdlc(packet);
            list.Add(JsonHelper.Obj("from", to, "kind", "cpdlc", "packet", "/data2/100/" + JsonHelper.GetNumber(req, "min") + "/NE/LOGON ACCEPTED"));
            list.Add(JsonHelper.Obj("from", to, "kind", "cpdlc", "packet", "/data2/101//WU/CLIMB TO @FL330@"));
            list.Add(JsonHelper.Obj("from", to, "kind", "telex", "packet", "DEMO MESSAGE - OFFLINE ONLY"));
        }
        return list;
    }

    /// <summary>
    /// Disconnects first so pending timers and requests stop before the client is released.
    /// </summary>
    public void Dispose() { Disconnect(); http.Dispose(); }
}
}
