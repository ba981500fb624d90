/*
 * Tests the voice feature end to end by starting bridges and driving them through a Phone client,
 * and also tests VoiceHost directly through reflection. Linked opens a bridge, links the host and
 * joins the network. Error then asks for a voice connection and returns the error text the bridge
 * reports.
 */
using System;
using System.Linq;
using Mobile;
using Xunit;

public class VoiceTests
{
    [Fact]
    public void VoiceHelperSelfTestPasses()
    {
        // Only the final output line is parsed as JSON, so earlier log lines from the helper do
        // not break the check.
        var r = Helpers.Run("--voice \"" + Helpers.VoiceFolder + "\" --self-test");
        Assert.Equal(0, r.Item1);
        Assert.True(JsonHelper.GetBool(JsonHelper.Parse(r.Item2.Trim().Split('\n').Last()), "ok"));
    }

    /// <summary>
    /// Each bridge that Linked creates is kept here so the finally block can dispose all of them
    /// once the test ends.
    /// </summary>
    readonly System.Collections.Generic.List<IDisposable> bridges = new System.Collections.Generic.List<IDisposable>();

    /// <summary>
    /// The two Wait calls keep the steps in order: connect is sent only after a state with a
    /// position arrives, and the phone is returned only once the state reports network as true.
    /// </summary>
    Phone Linked(int hostPort, string folder)
    {
        int port = Helpers.FreePort();
        bridges.Add(Program.Create(Helpers.Config(port, hostPort, folder), "secret", false, true));
        var phone = new Phone(port, "secret");
        phone.Beat();
        phone.Send(JsonHelper.Obj("type", "hostConnect"));
        phone.Wait("state", s => JsonHelper.Get(s, "position") != null);
        phone.Send(JsonHelper.Obj("type", "connect", "id", "c1", "callsign", "CCA123", "aircraft", "A320", "selcal", "", "observer", false));
        phone.Wait("state", s => JsonHelper.GetBool(s, "network"));
        return phone;
    }

    /// <summary>
    /// The result is matched by the request id "v1", so any other result messages on the phone are
    /// passed over.
    /// </summary>
    static string Error(Phone phone, string cid)
    {
        phone.Send(JsonHelper.Obj("type", "voiceConnect", "id", "v1", "cid", cid, "password", "secret"));
        return JsonHelper.GetString(phone.Wait("result", r => JsonHelper.GetString(r, "id") == "v1"), "error");
    }

    [Fact]
    public void BrowserVoiceSendsAndHearsAudio()
    {
        int hostPort = Helpers.FreePort();
        using (var bus = Helpers.Stub("stubs/EventBus/bin/Debug/net48/EventBus.exe", hostPort + " 31.14 121.8 3000 2950"))
        {
            try
            {
                // A bridge linked to a plain folder from Helpers.Folder(), rather than the voice
                // folder, is expected to refuse with an error that starts with this text.
                Assert.StartsWith("未找到 vPilot 语音组件", Error(Linked(hostPort, Helpers.Folder()), "1234567"));
                var phone = Linked(hostPort, Helpers.VoiceFolder);
                Assert.Equal("请输入有效的 VATSIM CID 和密码", Error(phone, "12"));
                Assert.Equal("", Error(phone, "1234567"));
                phone.Wait("voiceState", v => JsonHelper.GetString(v, "phase") == "connecting");
                phone.Wait("voiceState", v => JsonHelper.GetBool(v, "connected"));
                phone.Send(JsonHelper.Obj("type", "ptt", "down", true));
                phone.Wait("voiceState", v => JsonHelper.GetBool(v, "ptt"));
                var tone = new byte[1920];
                // Builds 960 16-bit little-endian samples (1920 bytes) of a sine wave that repeats
                // every 48 samples, with a peak of 8000.
                for (int i = 0; i < 960; i++) { short s = (short)(Math.Sin(i * 2 * Math.PI / 48) * 8000); tone[2 * i] = (byte)s; tone[2 * i + 1] = (byte)(s >> 8); }
                for (int i = 0; i < 10; i++) phone.Send(tone);
                byte[] heard;
                var end = DateTime.UtcNow.AddSeconds(10);
                // Frames are taken until one has a peak of at least 4000, which is half the tone's
                // amplitude, or until 10 seconds pass. Each TryTake waits up to 10 seconds, and
                // the assert fails if no frame arrives.
                do Assert.True(phone.Audio.TryTake(out heard, 10000));
                while (Enumerable.Range(0, 960).Max(i => Math.Abs((int)(short)(heard[2 * i] | heard[2 * i + 1] << 8))) < 4000 && DateTime.UtcNow < end);
                Assert.Equal(1920, heard.Length);
                Assert.True(DateTime.UtcNow < end, "no audio heard");
                phone.Send(JsonHelper.Obj("type", "voiceDisconnect"));
                phone.Wait("voiceState", v => JsonHelper.GetString(v, "phase") == "stopped");
            }
            finally { bus.Kill(); bridges.ForEach(b => b.Dispose()); }
        }
    }

    public class FailingDevice
    {
        /// <summary>
        /// Both members throw, so reading audio and releasing PTT each fail.
        /// </summary>
        public int Read(float[] buffer, int offset, int count) { throw new System.IO.IOException(); }
        public void PTT(bool active) { throw new System.IO.IOException(); }
    }

    [Fact]
    public void AudioFailureWhoseReleaseFailsTooIsReported()
    {
        const System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static;
        Func<string, System.Reflection.FieldInfo> field = name => typeof(VoiceHost).GetField(name, flags);
        // Sets the private static fields client, card and provider to the failing device before
        // Tick runs.
        foreach (var name in new[] { "client", "card", "provider" }) field(name).SetValue(null, new FailingDevice());
        field("online").SetValue(null, true);
        typeof(VoiceHost).GetMethod("Tick", flags).Invoke(null, new object[] { null });
        // After Tick, phase is expected to be "audio-error" and online to be false.
        Assert.Equal("audio-error", field("phase").GetValue(null));
        Assert.False((bool)field("online").GetValue(null));
    }
}
