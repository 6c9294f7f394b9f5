using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DorraVio;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorraVio.Tests
{
    // The stand-in game server (stubs/server), started once for all the tests, and launcher.json
    // beside DorraVio.exe pointing at it, as start.sh does.
    public sealed class Stand : IDisposable
    {
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string Root = FindRoot();
        public readonly int Port = FreePort();
        public readonly string Data = Temp("server"), Site = Temp("site");
        public readonly BlockingCollection<string> Requests = new BlockingCollection<string>();
        Process server;

        static readonly string Src = Path.Combine(Root, "stubs", "server");

        // The server list, the news and www/ are copied, so a test can change them.
        public static Stand Current;

        public Stand()
        {
            Current = this;
            foreach (var f in Directory.GetFiles(Src, "*.json")) File.Copy(f, Path.Combine(Site, Path.GetFileName(f)));
            foreach (var f in Directory.GetFiles(Path.Combine(Src, "www"), "*", SearchOption.AllDirectories))
            {
                string to = Path.Combine(Site, f.Substring(Src.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to);
            }
            Start();
            string crt = Path.Combine(Src, "data", "localhost.crt");
            // Mono's store in a folder of the project's own, as start.sh does, for cert-sync and each launcher.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Src, "data", "config"));
            Run("cert-sync", "--quiet --user \"" + crt + "\"");
            File.WriteAllText(Path.Combine(Bin, "launcher.json"),
                "{\"api\":\"https://localhost:" + Port + "\",\"play\":\"https://localhost:" + Port + "/web/index.html\"}");
        }

        public void Start()
        {
            var started = new ManualResetEventSlim();
            server = Spawn("dotnet", "\"" + Path.Combine(Src, "bin", "Debug", "net10.0", "server.dll") + "\" --port " + Port +
                " --root \"" + Site + "\" --data \"" + Data + "\" --cert \"" + Path.Combine(Src, "data") + "\"", null, line =>
            {
                if (line.StartsWith("stand-in server")) started.Set(); else Requests.Add(line);
            });
            Assert.True(started.Wait(30000), "the stand-in server did not start");
        }

        public void Stop() { try { server.Kill(); server.WaitForExit(); } catch (InvalidOperationException) { } }

        public void Dispose() { Stop(); }

        // Waits for the server to log a request line starting with prefix, e.g. "POST /api/logout 200".
        public bool SawRequest(string prefix, int ms = 10000)
        {
            string line;
            var end = DateTime.UtcNow.AddMilliseconds(ms);
            while (Requests.TryTake(out line, Math.Max(0, (int)(end - DateTime.UtcNow).TotalMilliseconds)))
                if (line.StartsWith(prefix)) return true;
            return false;
        }

        public static string Temp(string name)
        {
            string d = Path.Combine(Path.GetTempPath(), "wly-" + name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        static string FindRoot()
        {
            var d = new DirectoryInfo(Bin);
            while (!Directory.Exists(Path.Combine(d.FullName, "stubs", "server"))) d = d.Parent;
            return d.FullName;
        }

        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        public static string Run(string file, string args)
        {
            var sb = new System.Text.StringBuilder();
            using (var p = Spawn(file, args, null, l => { lock (sb) sb.AppendLine(l); })) p.WaitForExit();
            lock (sb) return sb.ToString();
        }

        public static Process Spawn(string file, string args, Dictionary<string, string> env, Action<string> onLine, Action<string> onError = null)
        {
            var psi = new ProcessStartInfo(file, args)
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                WorkingDirectory = Bin, StandardOutputEncoding = System.Text.Encoding.UTF8
            };
            if (env != null) foreach (var kv in env) psi.EnvironmentVariables[kv.Key] = kv.Value;
            var p = new Process { StartInfo = psi };
            p.OutputDataReceived += (s, e) => { if (e.Data != null && onLine != null) onLine(e.Data); };
            p.ErrorDataReceived += (s, e) => { if (e.Data != null && onError != null) onError(e.Data); };
            p.Start();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            return p;
        }
    }

    [CollectionDefinition("stand")]
    public class StandCollection : ICollectionFixture<Stand> { }

    // DorraVio.exe under Mono, run as a user runs it; its stdin and stdout are the page side of
    // the WebView2 stand-in ("panel TEXT", "game TEXT").
    public sealed class Launcher : IDisposable
    {
        public readonly string Data;
        public readonly Process Proc;
        readonly BlockingCollection<string> lines = new BlockingCollection<string>();
        readonly List<string> seen = new List<string>();
        public readonly List<string> Loads = new List<string>();
        readonly int startLoads;
        int nextId;

        public Launcher(string data = null, string args = "")
        {
            Data = data ?? Stand.Temp("data");
            string old;
            while (Stand.Current != null && Stand.Current.Requests.TryTake(out old)) { }
            // The external browser: a stand-in xdg-open that writes down the URL it was given.
            string tools = Path.Combine(Data, "tools");
            Directory.CreateDirectory(tools);
            File.WriteAllText(Path.Combine(tools, "xdg-open"), "#!/bin/sh\necho \"$1\" >> \"" + Path.Combine(Data, "opened.txt") + "\"\n");
            Stand.Run("chmod", "+x \"" + Path.Combine(tools, "xdg-open") + "\"");
            Proc = Stand.Spawn("mono", "DorraVio.exe " + args, new Dictionary<string, string>
            {
                { "WLY_DATA_DIR", Data }, { "PATH", tools + ":" + Environment.GetEnvironmentVariable("PATH") }
            }, l => lines.Add(l), l => { if (l.Contains(" loads ")) lock (Loads) Loads.Add(l); });
            startLoads = PanelLoads;
        }

        public int PanelLoads { get { return Log.Split('\n').Count(x => x.Contains("panel nạp xong")); } }

        // Waits for a view to load a document whose line ("VIEW loads URL") starts with prefix.
        public string WaitLoad(string prefix, int after = 0)
        {
            var end = DateTime.UtcNow.AddSeconds(15);
            for (;;)
            {
                lock (Loads) { var l = Loads.Skip(after).FirstOrDefault(x => x.StartsWith(prefix)); if (l != null) return l; }
                if (DateTime.UtcNow > end) throw new TimeoutException("no view loaded " + prefix);
                Thread.Sleep(100);
            }
        }

        public string LogPath { get { return Path.Combine(Data, "launcher.log"); } }
        public string Log { get { try { return File.ReadAllText(LogPath); } catch (IOException) { return ""; } } }

        public void Send(string line) { Proc.StandardInput.WriteLine(line); Proc.StandardInput.Flush(); }

        // Sends a panel command and returns the reply that echoes its id.
        public Dictionary<string, object> Call(string cmd, Dictionary<string, object> args = null)
        {
            int id = Interlocked.Increment(ref nextId);
            var msg = new Dictionary<string, object> { { "id", id }, { "cmd", cmd } };
            if (args != null) msg["args"] = args;
            WaitPanelReady();
            Send("panel " + Json.To(msg));
            return Next(m => m.ContainsKey("id") && Convert.ToInt32(m["id"]) == id, "reply to " + cmd);
        }

        public Dictionary<string, object> Event(string name, Func<Dictionary<string, object>, bool> also = null)
        {
            return Next(m => Json.Str(m, "event") == name && (also == null || also(m)), "event " + name);
        }

        Dictionary<string, object> Next(Func<Dictionary<string, object>, bool> want, string what, int ms = 30000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(ms);
            for (;;)
            {
                foreach (var s in seen)
                {
                    var m = Json.Obj(s.Substring(s.IndexOf(' ') + 1));
                    if (want(m)) { seen.Remove(s); return m; }
                }
                string line;
                if (!lines.TryTake(out line, Math.Max(0, (int)(end - DateTime.UtcNow).TotalMilliseconds)))
                    throw new TimeoutException("no " + what + "; log:\n" + Log);
                if (line.StartsWith("panel ")) seen.Add(line);
            }
        }

        public void WaitPanelReady(int loads = 1)
        {
            var end = DateTime.UtcNow.AddSeconds(30);
            while (PanelLoads < startLoads + loads)
            {
                if (DateTime.UtcNow > end) throw new TimeoutException("the panel did not load:\n" + Log);
                Thread.Sleep(100);
            }
        }

        public void WaitLog(string text, int ms = 30000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(ms);
            while (!Log.Contains(text))
            {
                if (DateTime.UtcNow > end) throw new TimeoutException("launcher.log has no \"" + text + "\":\n" + Log);
                Thread.Sleep(100);
            }
        }

        public Dictionary<string, object> Login(string user = null, Dictionary<string, object> more = null)
        {
            user = user ?? "u" + Guid.NewGuid().ToString("N").Substring(0, 10);
            var a = new Dictionary<string, object> { { "user", user }, { "pass", "matkhau1" } };
            var reg = Call("register", a);
            Assert.True(Json.Bool(reg, "ok"), Json.To(reg));
            if (more != null) foreach (var kv in more) a[kv.Key] = kv.Value;
            var r = Call("login", a);
            Assert.True(Json.Bool(r, "ok"), Json.To(r));
            return a;
        }

        // Logs in and enters server 5, then waits until the game page has been loaded.
        public void EnterGame()
        {
            Login();
            Assert.True(Json.Bool(Call("enter", new Dictionary<string, object> { { "sid", "5" } }), "ok"));
            Assert.Equal("game", Json.Str(Event("mode"), "mode"));
        }

        public bool Exited(int ms = 20000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(ms);
            while (!Proc.HasExited && DateTime.UtcNow < end) Thread.Sleep(100);
            return Proc.HasExited;
        }

        // Ends this launcher and any other it started (a restart) from the same data folder.
        public void Dispose()
        {
            foreach (var d in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (!int.TryParse(Path.GetFileName(d), out pid)) continue;
                try
                {
                    if (File.ReadAllText(Path.Combine(d, "environ")).Split('\0').Contains("WLY_DATA_DIR=" + Data))
                        Process.GetProcessById(pid).Kill();
                }
                catch (Exception) { }
            }
        }
    }
}
