/*
 * Unit tests for rules that need no network. They cover Commands.Validate's refusals and accepted
 * edge values, and the length-prefixed Proto frames that Commands.Encode builds. They also cover
 * Proto's handling of malformed input, Hoppie's parsing of replies and CPDLC packets, and
 * Voice.Config's refusal of incomplete Host states. Refusals are compared by their exact exception
 * message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mobile;
using Xunit;

public class RuleTests
{
    /// <summary>
    /// The id is prepended, so only the field under test can cause the refusal.
    /// </summary>
    static Dictionary<string, object> M(params object[] pairs) { return JsonHelper.Obj(new object[] { "id", "r1" }.Concat(pairs).ToArray()); }

    /// <summary>
    /// ThrowsAny returns the exception it caught, and its message is returned for comparison.
    /// </summary>
    static string Refusal(Dictionary<string, object> m) { return Assert.ThrowsAny<Exception>(() => Commands.Validate(m)).Message; }

    [Fact]
    public void CommandsRefuseInvalidFields()
    {
        Assert.Equal("尚不支持此操作", Refusal(M("type", "reboot")));
        // An id made only of whitespace counts as missing.
        Assert.Equal("缺少请求编号", Refusal(JsonHelper.Obj("type", "ident", "id", " ")));
        Assert.Equal("呼号、机型或 SELCAL 无效", Refusal(M("type", "connect", "callsign", "CCA123", "aircraft", "A320", "selcal", "AB-CD", "observer", "false")));
        Assert.Equal("消息为空、过长或包含未处理的命令", Refusal(M("type", "radioText", "text", ".wallop x")));
        // A tab inside the text is refused, and so is a text of 501 characters.
        Assert.Equal("消息为空、过长或包含未处理的命令", Refusal(M("type", "wallop", "text", "a\tb")));
        Assert.Equal("消息为空、过长或包含未处理的命令", Refusal(M("type", "radioText", "text", new string('a', 501))));
        Assert.Equal("收件人呼号无效", Refusal(M("type", "privateText", "to", "zsss", "text", "hi")));
        Assert.Equal("管制呼号无效", Refusal(M("type", "atis", "callsign", "")));
        Assert.Equal("请输入四位机场代码", Refusal(M("type", "metar", "station", "ZSS")));
        // 140.000 and 121.507 are refused, while 121.505 and 136.990 pass further down.
        Assert.Equal("频率无效", Refusal(M("type", "tune", "radio", 1, "frequency", "140.000")));
        Assert.Equal("频率无效", Refusal(M("type", "tune", "radio", 1, "frequency", "121.507")));
        // A radio given as the string "1" is refused even though its digits are valid.
        Assert.Equal("COM 无效", Refusal(M("type", "tune", "radio", "1", "frequency", "121.505")));
        Assert.Equal("COM 无效", Refusal(M("type", "transmitter", "radio", 3)));
        Assert.Equal("应答机代码无效", Refusal(M("type", "squawk", "code", "8000")));
        // This message goes through Parse, so radio arrives as a parsed JSON number rather than an
        // int.
        Commands.Validate(JsonHelper.Parse("{\"type\":\"tune\",\"id\":\"x\",\"radio\":2,\"frequency\":\"136.990\"}"));
        // An empty SELCAL is allowed, and so is observer as a bool.
        Commands.Validate(M("type", "connect", "callsign", "CCA123", "aircraft", "A320", "selcal", "", "observer", true));
    }

    static Proto Command(Dictionary<string, object> m, int tag)
    {
        byte[] frame = Commands.Encode(m);
        // The first four bytes hold the length of the rest of the frame as an Int32, read here in
        // the machine's byte order.
        Assert.Equal(frame.Length - 4, BitConverter.ToInt32(frame, 0));
        var p = new Proto(frame.Skip(4).ToArray());
        Assert.Equal("CommandSubmitted", p.GetString(1));
        // The command body sits under fields 2, then 600, then 1, and then the tag of the command.
        return p.Sub(2).Sub(600).Sub(1).Sub(tag);
    }

    [Fact]
    public void CommandsEncodeTheirTags()
    {
        // For connect, the fields sit one level deeper, in sub-message 1. Observer true is encoded
        // as the number 1.
        var connect = Command(M("type", "connect", "callsign", "CCA123", "aircraft", "B738", "selcal", "AB-CD", "observer", true), 100).Sub(1);
        Assert.Equal(new object[] { "CCA123", "B738", "AB-CD", 1L }, new object[] { connect.GetString(1), connect.GetString(2), connect.GetString(3), connect.GetNumber(4) });
        // receiveBoth and transmitter share tag 1300. receiveBoth puts 3 in field 1, and
        // transmitter puts the radio number there.
        Assert.Equal(3, Command(M("type", "receiveBoth"), 1300).GetNumber(1));
        Assert.Equal(2, Command(M("type", "transmitter", "radio", 2), 1300).GetNumber(1));
        // The squawk "0042" is read as the decimal number 42.
        Assert.Equal(42, Command(M("type", "squawk", "code", "0042"), 1200).GetNumber(1));
        Assert.Equal(21505, Command(M("type", "tune", "radio", 2, "frequency", "121.505"), 1400).GetNumber(2));
        var text = Command(M("type", "privateText", "to", "ZSSS_TWR", "text", "你好"), 500);
        // Chinese text comes back intact as UTF-8.
        Assert.Equal("你好", text.GetString(2));
    }

    [Fact]
    public void ProtoRefusesMalformedInput()
    {
        // Cases in order: 0x00 is field number 0. 0x0b is field 1 with wire type 3. 0x08 is a
        // varint key with no value. The 0x08 case that follows has a ten-byte varint whose last
        // byte sets a bit beyond 64. 0x0a 0x05 is a length of 5 followed by only one byte. 0x09 is
        // a fixed64 field with only three bytes after it.
        foreach (var bad in new[] { new byte[] { 0x00 }, new byte[] { 0x0b }, new byte[] { 0x08 }, new byte[] { 0x08, 0x80, 0x80, 0x80, 0x80, 0x80, 0x80, 0x80, 0x80, 0x80, 0x02 }, new byte[] { 0x0a, 0x05, 0x61 }, new byte[] { 0x09, 1, 2, 3 } })
            Assert.Throws<IOException>(() => new Proto(bad));
        // 9007199254740992 is 2^53. GetNumber refuses it, and GetString refuses any varint field.
        var big = new Proto(Proto.Field(1, 9007199254740992UL));
        Assert.Throws<IOException>(() => big.GetNumber(1));
        Assert.Throws<IOException>(() => big.GetString(1));
        var twice = new Proto(Proto.ConcatBytes(Proto.Field(1, 5), Proto.Field(1, 7)));
        // When a field appears twice, the last value wins. A missing field reads as 0.
        Assert.Equal(7, twice.GetNumber(1));
        Assert.Equal(0, twice.GetNumber(2));
        // Strings returns every repeated string, in order.
        Assert.Equal(new[] { "a", "b" }, new Proto(Proto.ConcatBytes(Proto.Field(2, "a"), Proto.Field(2, "b"))).Strings(2));
        // A negative value fails the checked conversion to an unsigned varint.
        Assert.Throws<OverflowException>(() => Proto.Field(1, -1));
    }

    static string HoppieRefusal(string body) { return Assert.ThrowsAny<Exception>(() => Hoppie.Parse(body)).Message; }

    [Fact]
    public void HoppieParsesEnvelopesAndRefusesBadOnes()
    {
        // Braces inside a packet are kept and newlines survive. The first envelope's leading 12 is
        // skipped and zsha is upper-cased to ZSHA.
        var list = Hoppie.Parse("ok {12 zsha cpdlc {/data2/3/1/WU/CLIMB {TO} FL330}} {AOC telex {a\nb}}");
        Assert.Equal(new[] { "ZSHA:cpdlc:/data2/3/1/WU/CLIMB {TO} FL330", "AOC:telex:a\nb" }, list.Select(m => JsonHelper.GetString(m, "from") + ":" + JsonHelper.GetString(m, "kind") + ":" + JsonHelper.GetString(m, "packet")));
        // A bare ok gives an empty list, not an error.
        Assert.Empty(Hoppie.Parse("ok"));
        Assert.Equal("该呼号正在被另一个 Hoppie 客户端使用", HoppieRefusal("error {callsign already in use}"));
        Assert.Equal("Hoppie 登录码无效或未获授权", HoppieRefusal("error {illegal logon code}"));
        // An uppercase ERROR is still read as an error reply.
        Assert.Equal("Hoppie 拒绝了请求，请检查呼号、收件人和登录码", HoppieRefusal("ERROR {bad}"));
        Assert.Equal("无法识别 Hoppie 响应", HoppieRefusal("okay"));
        Assert.Equal("Hoppie 消息格式错误", HoppieRefusal("ok x"));
        Assert.Equal("Hoppie 消息不完整", HoppieRefusal("ok {A telex {x}"));
        // The packet here nests eight more brace levels, which is refused as too deep.
        Assert.Equal("Hoppie 消息嵌套过深", HoppieRefusal("ok {A telex {{{{{{{{x}}}}}}}}}"));
        // A 4097-character packet is refused, and so are 101 envelopes in one reply.
        Assert.Equal("Hoppie 消息格式错误", HoppieRefusal("ok {A telex {" + new string('x', 4097) + "}}"));
        Assert.Equal("Hoppie 消息格式错误", HoppieRefusal("ok" + string.Concat(Enumerable.Repeat(" {A telex {x}}", 101))));
        // A body of 65539 characters is refused as too large before it is parsed.
        Assert.Equal("Hoppie 返回内容过大", HoppieRefusal("ok " + new string(' ', 65536)));
    }

    [Fact]
    public void CpdlcPacketsAreReadOrRefused()
    {
        // The text starts after the fourth slash of the packet, so its own slashes and newline are
        // kept. min and mrn come back as doubles.
        var c = Hoppie.Cpdlc("/data2/7/3/AN/CONFIRM/LEVEL\nNOW");
        Assert.Equal(new object[] { 7.0, 3.0, "AN", "CONFIRM/LEVEL\nNOW" }, new object[] { JsonHelper.GetNumber(c, "min"), JsonHelper.GetNumber(c, "mrn"), JsonHelper.GetString(c, "response"), JsonHelper.GetString(c, "text") });
        // An AN response offers exactly AFFIRM and NEGATIVE.
        Assert.Equal(new[] { "AFFIRM", "NEGATIVE" }, (string[])JsonHelper.Get(c, "replies"));
        // Null cases: an unknown response code, an empty min, an 11-digit min, and text without
        // the /data2 prefix.
        Assert.Null(Hoppie.Cpdlc("/data2/7//XX/TEXT"));
        Assert.Null(Hoppie.Cpdlc("/data2//1/WU/TEXT"));
        Assert.Null(Hoppie.Cpdlc("/data2/99999999999//WU/TEXT"));
        Assert.Null(Hoppie.Cpdlc("CLIMB"));
    }

    static Dictionary<string, object> Host(Action<Dictionary<string, object>> change = null)
    {
        // Host builds a usable state. The optional change edits that state before it is returned,
        // and each case below breaks a single field.
        var s = JsonHelper.Obj("hostConnected", true, "network", true, "callsign", "CCA123",
            "position", JsonHelper.Obj("lat", 31.1, "lon", 121.8, "altitude", 1000.0, "agl", -10.0),
            "radios", new[] { JsonHelper.Obj("active", "122.800", "tx", true, "rx", true), JsonHelper.Obj("active", "121.500", "tx", false, "rx", true) });
        if (change != null) change(s);
        return s;
    }

    [Fact]
    public void VoiceConfigNeedsAUsableHostState()
    {
        var c = Voice.Config(Host());
        // The altitude of 1000.0 feet gives 1000 × 0.3048 = 304.8 metres. The AGL of -10 comes
        // back as 0.
        Assert.Equal(304.8, JsonHelper.GetNumber(c, "msl"), 6);
        Assert.Equal(0, JsonHelper.GetNumber(c, "agl"));
        var radios = JsonHelper.Rows(c, "radios");
        // "122.800" becomes 122800000, and "121.500" becomes 121500000.
        Assert.Equal(new[] { 122800000.0, 121500000.0 }, radios.Select(r => JsonHelper.GetNumber(r, "frequency")));
        // Each radio's tx flag is copied from the Host state.
        Assert.Equal(new[] { true, false }, radios.Select(r => JsonHelper.GetBool(r, "tx")));
        // A missing state gives null, and so does each broken field below: network off, an empty
        // callsign, only one radio, latitude 90.5, a NaN longitude, a missing agl, an empty active
        // frequency, and 137.000.
        Assert.Null(Voice.Config(null));
        Assert.Null(Voice.Config(Host(s => s["network"] = false)));
        Assert.Null(Voice.Config(Host(s => s["callsign"] = "")));
        Assert.Null(Voice.Config(Host(s => s["radios"] = JsonHelper.Rows(s, "radios").Take(1).ToArray())));
        Assert.Null(Voice.Config(Host(s => JsonHelper.Map(s, "position")["lat"] = 90.5)));
        Assert.Null(Voice.Config(Host(s => JsonHelper.Map(s, "position")["lon"] = double.NaN)));
        Assert.Null(Voice.Config(Host(s => JsonHelper.Map(s, "position").Remove("agl"))));
        Assert.Null(Voice.Config(Host(s => JsonHelper.Rows(s, "radios")[1]["active"] = "")));
        Assert.Null(Voice.Config(Host(s => JsonHelper.Rows(s, "radios")[0]["active"] = "137.000")));
    }
}
