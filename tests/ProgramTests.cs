/*
 * Runs the built program as a child process to check its command-line modes. These are
 * --self-test, --headless serving HTTP until stdin closes, and exit code 1 with text on stderr for
 * bad arguments. It also checks the pairing-token and settings.json files kept under --data.
 * Program.Validate is called directly with good and bad settings. The last test hosts BridgeWindow
 * on an STA thread with its own message loop. It drives the controls from a callback queued once
 * the window is shown, and passes any failure back to the test thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Mobile;
using Xunit;

public class ProgramTests
{
    [Fact]
    public void SelfTestPrintsPass()
    {
        var r = Helpers.Run("--self-test");
        Assert.Equal(0, r.Item1);
        Assert.StartsWith("PASS:", r.Item2);
    }

    [Fact]
    public void HeadlessServesThePageUntilStdinCloses()
    {
        int port = Helpers.FreePort();
        using (var p = Helpers.Start(Helpers.Exe, "--headless --loopback --port " + port + " --data " + Helpers.Folder()))
        {
            // "READY <port>" is the first stdout line, so requests can be sent right after reading
            // it.
            Assert.Equal("READY " + port, p.StandardOutput.ReadLine());
            using (var web = new WebClient())
            {
                Assert.Contains("配对并连接 Host", web.DownloadString("http://127.0.0.1:" + port + "/"));
                // Any path other than / must answer 404. WebClient raises this as a WebException,
                // and its Response carries the status code.
                var missing = Assert.Throws<WebException>(() => web.DownloadString("http://127.0.0.1:" + port + "/other"));
                Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)missing.Response).StatusCode);
            }
            // Closing stdin is what ends headless mode, and the exit code must be 0.
            p.StandardInput.Close();
            Assert.True(p.WaitForExit(10000));
            Assert.Equal(0, p.ExitCode);
        }
    }

    [Fact]
    public void HeadlessErrorsGoToStderrWithExitCodeOne()
    {
        var r = Helpers.Run("--headless --port abc --data " + Helpers.Folder());
        Assert.Equal(1, r.Item1);
        // Only the presence of text on stderr is checked, not its wording.
        Assert.NotEqual("", r.Item3.Trim());
    }

    [Fact]
    public void TokenIsCreatedOnceAndADamagedOneIsRefused()
    {
        string data = Helpers.Folder(), file = Path.Combine(data, "pairing-token");
        int port = Helpers.FreePort();
        // The program runs twice on the same data folder. The token read afterwards must be
        // exactly 48 lowercase hex characters.
        for (int i = 0; i < 2; i++)
            using (var p = Helpers.Start(Helpers.Exe, "--headless --loopback --port " + port + " --data " + data))
            {
                Assert.Equal("READY " + port, p.StandardOutput.ReadLine());
                p.StandardInput.Close(); p.WaitForExit(10000);
            }
        string token = File.ReadAllText(file);
        Assert.Matches("^[a-f0-9]{48}$", token);
        // Dropping the first character leaves 47 characters. The program must refuse this with
        // exit code 1 rather than write a new token, and the file must stay unchanged.
        File.WriteAllText(file, token.Substring(1));
        var r = Helpers.Run("--headless --loopback --data " + data);
        Assert.Equal(1, r.Item1);
        Assert.Contains("配对码文件无效", r.Item3);
        Assert.Equal(token.Substring(1), File.ReadAllText(file));
    }

    [Fact]
    public void SettingsFileIsUsedAndValidated()
    {
        string data = Helpers.Folder();
        int port = Helpers.FreePort();
        // No --port is passed on this run, so READY echoing the port shows that the port came from
        // settings.json.
        File.WriteAllText(Path.Combine(data, "settings.json"), JsonHelper.Json(Helpers.Config(port)));
        using (var p = Helpers.Start(Helpers.Exe, "--headless --loopback --data " + data))
        {
            Assert.Equal("READY " + port, p.StandardOutput.ReadLine());
            p.StandardInput.Close(); p.WaitForExit(10000);
        }
        // 65535, the top of the port range, is accepted.
        Program.Validate(Helpers.Config(65535));
        // Each entry overrides one key of a valid config: a blank host, a 254-character host,
        // ports 0 and 65536, a fractional hostPort, a port given as a string, and a path
        // containing a quote.
        foreach (var bad in new[] { JsonHelper.Obj("host", " "), JsonHelper.Obj("host", new string('a', 254)), JsonHelper.Obj("port", 0), JsonHelper.Obj("port", 65536), JsonHelper.Obj("hostPort", 80.5), JsonHelper.Obj("port", "80"), JsonHelper.Obj("vpilotPath", "C:\\a\"b") })
        {
            var c = Helpers.Config(8787);
            foreach (var kv in bad) c[kv.Key] = kv.Value;
            Assert.ThrowsAny<Exception>(() => Program.Validate(c));
        }
    }

    [Fact]
    public void WindowStartsTheBridgeAndSavesValidSettingsOnly()
    {
        string data = Helpers.Folder(), file = Path.Combine(data, "settings.json");
        int first = Helpers.FreePort(), second = Helpers.FreePort();
        Exception failure = null;
        var ui = new Thread(() =>
        {
            try
            {
                var window = new BridgeWindow(Helpers.Config(first), file, "demo", true);
                // BeginInvoke on Shown runs the checks on the UI thread once the window is up.
                window.Shown += (s, e) => window.BeginInvoke((Action)(() =>
                {
                    try
                    {
                        // The status label is found by its cyan text colour.
                        var status = Find<Label>(window).First(l => l.ForeColor == System.Drawing.Color.Cyan);
                        Assert.StartsWith("端口 " + first, status.Text);
                        Find<TextBox>(window).First(t => t.Text == "127.0.0.1").Text = "";
                        var restart = typeof(BridgeWindow).GetMethod("Restart", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                        // Restart is private and called through reflection, so the error it throws
                        // arrives wrapped in a TargetInvocationException.
                        var refused = Assert.Throws<System.Reflection.TargetInvocationException>(() => restart.Invoke(window, null));
                        Assert.Equal("Host 地址无效", refused.InnerException.Message);
                        // The refused settings must not have been written to disk.
                        Assert.False(File.Exists(file));
                        Find<TextBox>(window).First(t => t.Text == "").Text = "127.0.0.1";
                        // The last NumericUpDown is taken to be the bridge port, and it is set to
                        // the second free port.
                        Find<NumericUpDown>(window).Last().Value = second;
                        // PerformClick runs the save handler synchronously, so the file and the
                        // new listener are ready on the next lines.
                        Find<Button>(window).First(b => b.Text == "保存并重启桥接").PerformClick();
                        Assert.Equal(second, (int)JsonHelper.GetNumber(JsonHelper.Parse(File.ReadAllText(file)), "port"));
                        using (var web = new WebClient()) Assert.Contains("<html", web.DownloadString("http://127.0.0.1:" + second + "/"));
                    }
                    catch (Exception error) { failure = error; }
                    // Closing the window ends Application.Run, which lets the thread finish
                    // whether or not the checks failed.
                    window.Close();
                }));
                Application.Run(window);
            }
            catch (Exception e) { failure = e; }
        });
        // WinForms needs a single-threaded apartment on its UI thread.
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        // Exceptions on the UI thread would not fail the test on their own, so they are rethrown
        // here after Join.
        Assert.True(ui.Join(60000));
        if (failure != null) throw failure;
    }

    static IEnumerable<T> Find<T>(Control c) where T : Control
    {
        // Depth-first search: each control comes before its own descendants, in the order of
        // Controls.
        return c.Controls.Cast<Control>().SelectMany(x => (x is T ? new[] { (T)x } : new T[0]).Concat(Find<T>(x)));
    }
}
