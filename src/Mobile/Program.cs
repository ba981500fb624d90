/*
 * Picks a mode from the command line: a voice subprocess, a self-test, a headless bridge run by a
 * parent process, or the window UI. The non-voice modes load settings.json from a data folder or
 * fall back to defaults, create or read a persisted pairing token, validate the config and build a
 * Bridge through Create. Failures go to stderr in headless and self-test runs and to a message box
 * otherwise, with exit code 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Mobile
{
    internal static class Program
    {
        public const string WebOrigin = "https://bridge-app.example";

        /// <summary>
        /// Returns null when the named resource is absent. Otherwise it returns the whole stream
        /// copied into a byte array.
        /// </summary>
        public static byte[] Resource(string name)
        {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (s == null) return null;
                using (MemoryStream m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); }
            }
        }

        [STAThread]
        public static int Main(string[] args)
        {
            // Serves the QRCoder assembly from an embedded resource when the runtime cannot
            // resolve it. Other names are left to default resolution.
            AppDomain.CurrentDomain.AssemblyResolve += delegate(object sender, ResolveEventArgs e)
            {
                if (new AssemblyName(e.Name).Name != "QRCoder") return null;
                return Assembly.Load(Resource("QRCoder.dll"));
            };
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // Voice mode runs before the try block, so its exceptions bypass the handlers below.
            // Its exit code comes from Environment.ExitCode.
            if (args.Length > 0 && args[0] == "--voice")
            {
                VoiceHost.Main(args.Skip(1).ToArray());
                return Environment.ExitCode;
            }
            try
            {
                if (args.Contains("--self-test")) { SelfTest.Run(); return 0; }
                bool demo = args.Contains("--demo");
                bool headless = args.Contains("--headless");
                string data = Arg(args, "--data",
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "vPilot Mobile"));
                Directory.CreateDirectory(data);
                string file = Path.Combine(data, "settings.json");
                string tokenFile = Path.Combine(data, "pairing-token");
                // Without a settings file, the defaults are used and are not written back here.
                Dictionary<string, object> config = File.Exists(file) ? JsonHelper.Parse(File.ReadAllText(file))
                    : JsonHelper.Obj("host", "127.0.0.1", "hostPort", 8809, "port", 8787,
                        "vpilotPath", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "vPilot"));
                // Falls back to 8787 when --port is the last argument.
                if (args.Contains("--port")) config["port"] = int.Parse(Arg(args, "--port", "8787"));
                string token;
                if (demo)
                {
                    token = "demo";
                }
                else
                {
                    if (!File.Exists(tokenFile))
                    {
                        // A new token is 24 random bytes written as 48 lowercase hex characters.
                        // It is created once and reused on later runs.
                        byte[] raw = new byte[24];
                        using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(raw);
                        File.WriteAllText(tokenFile, BitConverter.ToString(raw).Replace("-", "").ToLowerInvariant());
                    }
                    token = File.ReadAllText(tokenFile).Trim();
                    // The trimmed token must be exactly 48 lowercase hex characters, so an edited
                    // or truncated file stops startup.
                    if (!Regex.IsMatch(token, @"^[a-f0-9]{48}$"))
                        throw new Exception("配对码文件无效，请移走后重启以重新生成");
                }
                Validate(config);
                if (headless)
                {
                    using (Bridge bridge = Create(config, token, demo, args.Contains("--loopback")))
                    {
                        // The parent process reads this line to learn the listening port.
                        Console.WriteLine("READY " + bridge.Port);
                        Console.Out.Flush();
                        // Exit when the parent closes our stdin.
                        while (Console.ReadLine() != null) { }
                    }
                    return 0;
                }
                RunUi(config, file, token, demo);
                return 0;
            }
            catch (Exception err)
            {
                if (args.Contains("--headless") || args.Contains("--self-test")) Console.Error.WriteLine(err.Message);
                else MessageBox.Show(err.Message, "vPilot Mobile", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }

        private static string Arg(string[] args, string flag, string fallback)
        {
            // Returns the argument after the flag. A missing flag, or a flag with nothing after
            // it, gives the fallback, e.g. ["--data"] returns the fallback.
            int i = Array.IndexOf(args, flag);
            return i < 0 || i + 1 >= args.Length ? fallback : args[i + 1];
        }

        public static void Validate(Dictionary<string, object> c)
        {
            if (string.IsNullOrWhiteSpace(JsonHelper.GetString(c, "host")) || JsonHelper.GetString(c, "host").Length > 253) throw new Exception("Host 地址无效");
            foreach (string key in new[] { "port", "hostPort" })
                if (JsonHelper.GetNumber(c, key) < 1 || JsonHelper.GetNumber(c, key) > 65535 || JsonHelper.GetNumber(c, key) % 1 != 0) throw new Exception("端口需在 1–65535 之间");
            string path = JsonHelper.GetString(c, "vpilotPath");
            // Rejects double quotes and line breaks in the folder path.
            if (path.IndexOf('"') >= 0 || path.IndexOf('\r') >= 0 || path.IndexOf('\n') >= 0) throw new Exception("vPilot 目录无效");
        }

        public static Bridge Create(Dictionary<string, object> c, string token, bool demo, bool loop = false)
        {
            return new Bridge(loop ? "127.0.0.1" : "0.0.0.0", (int)JsonHelper.GetNumber(c, "port"), JsonHelper.GetString(c, "host"), (int)JsonHelper.GetNumber(c, "hostPort"), JsonHelper.GetString(c, "vpilotPath"), token, demo);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RunUi(Dictionary<string, object> config, string file, string token, bool demo)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new BridgeWindow(config, file, token, demo));
        }

        public static string PairUrl(string address, string token)
        {
            // The address and token go into the URL fragment after '#', each percent-escaped, so a
            // character such as '&' in the address cannot split the parameters.
            return WebOrigin + "/#pair=" + Uri.EscapeDataString(address) + "&token=" + Uri.EscapeDataString(token);
        }
    }
}
