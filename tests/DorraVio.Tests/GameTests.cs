using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace DorraVio.Tests
{
    using Args = Dictionary<string, object>;

    // Game mode, the resource cache and the log, through the launcher and the stand-ins.
    [Collection("stand")]
    public class GameTests
    {
        readonly Stand stand;
        public GameTests(Stand stand) { this.stand = stand; }

        [Fact]
        public void J20_HandleKeyTogglesTheSidePanelAfterTheSlide()
        {
            using (var l = new Launcher())
            {
                l.EnterGame();
                l.Send("game {\"cmd\":\"key\",\"key\":\"F2\"}");
                var m = l.Event("mode");
                Assert.False(Json.Bool(m, "collapsed"));
                Assert.Equal("game", Json.Str(m, "mode"));
                l.Send("game {\"cmd\":\"key\",\"key\":\"F2\"}");
                Assert.True(Json.Bool(l.Event("mode"), "collapsed"));
            }
            // The slide's timer, started before its window has a handle, turns itself off, and
            // starts again and ticks once the handle is there.
            using (var c = new System.Windows.Forms.Control())
            {
                var t = new VsyncTimer(c);
                int ticks = 0;
                t.Tick += delegate { ticks++; };
                t.Start();
                for (int i = 0; i < 100 && t.Enabled; i++) System.Threading.Thread.Sleep(20);
                Assert.False(t.Enabled);
                c.CreateControl();
                t.Start();
                for (int i = 0; i < 100 && ticks == 0; i++) { System.Windows.Forms.Application.DoEvents(); System.Threading.Thread.Sleep(20); }
                t.Stop();
                Assert.True(ticks > 0);
            }
        }

        [Fact]
        public void J21_KeyboardF11AndEscapeFromTheMainWindow()
        {
            using (var l = new Launcher())
            {
                l.EnterGame();
                Stand.Run("xdotool", "search --sync --onlyvisible --name \"Long$\" mousemove --window %1 500 300 click 1 sleep 0.3 key F11");
                l.Event("mode", m => Json.Bool(m, "fullscreen"));
                Stand.Run("xdotool", "search --sync --onlyvisible --name \"Long$\" mousemove --window %1 500 300 click 1 sleep 0.3 key Escape");
                l.Event("mode", m => !Json.Bool(m, "fullscreen"));
            }
        }

        [Fact]
        public void J22_GameReloadAsksANewTicketKeepsTheFrameOnMaintAndLeavesOnOtherFailures()
        {
            string list = Path.Combine(stand.Site, "servers.json"), orig = File.ReadAllText(list);
            try
            {
                using (var l = new Launcher())
                {
                    l.EnterGame();
                    string game = "game loads https://localhost:" + stand.Port + "/web/index.html?sid=5&ticket=";
                    string url = l.WaitLoad(game).Substring(11);
                    l.Send("game nav " + url);
                    Assert.NotEqual(url, l.WaitLoad(game, l.Loads.Count).Substring(11));
                    File.WriteAllText(list, orig.Replace("\"online\"", "\"maint\""));
                    l.Send("game {\"cmd\":\"key\",\"key\":\"F5\"}");
                    Assert.Equal("Đang tải lại game...", Json.Str(l.Event("toast"), "msg"));
                    Assert.Contains("Bấm F5 thử lại.", Json.Str(l.Event("toast"), "msg"));
                    l.WaitLog("giữ khung game");
                    Assert.Equal("game", Json.Str((Args)l.Call("boot")["session"], "mode"));
                    File.WriteAllText(list, orig.Replace("\"sid\":5", "\"sid\":50"));
                    l.Send("game {\"cmd\":\"key\",\"key\":\"F5\"}");
                    l.Event("gamecrash");
                    Assert.Equal("full", Json.Str((Args)l.Call("boot")["session"], "mode"));
                }
            }
            finally { File.WriteAllText(list, orig); }
        }

        [Fact]
        public void J23_OtherHostsAndPopupsAreNotLoadedInTheViews()
        {
            using (var l = new Launcher())
            {
                l.EnterGame();
                int n = l.Loads.Count;
                l.Send("game nav https://elsewhere.example/page");
                l.Send("game popup https://elsewhere.example/popup");
                l.Send("panel nav https://elsewhere.example/panel");
                l.Send("game nav https://localhost:" + stand.Port + "/web/other.html");
                l.WaitLoad("game loads https://localhost:" + stand.Port + "/web/other.html", n);
                Assert.True(stand.SawRequest("GET /web/other.html 404"));
                lock (l.Loads) Assert.DoesNotContain(l.Loads, x => x.Contains("elsewhere"));
                Assert.Equal("game", Json.Str((Args)l.Call("boot")["session"], "mode"));
            }
        }

        [Fact]
        public void J24_CrashesGoBackToTheLobbyOrReloadThePanel()
        {
            using (var l = new Launcher())
            {
                l.EnterGame();
                l.Send("game crash render");
                l.Event("gamecrash");
                Assert.Equal("full", Json.Str((Args)l.Call("boot")["session"], "mode"));
                l.Send("panel crash unresponsive");
                l.WaitLog("panel ProcessFailed: RenderProcessUnresponsive");
                l.WaitPanelReady(2);
                l.Send("panel crash browser");
                Assert.True(l.Exited());
                l.WaitPanelReady(3);
            }
        }

        [Fact]
        public void J25_PageErrorsReachTheLogOnceAndCut()
        {
            using (var l = new Launcher())
            {
                l.EnterGame();
                l.Send("game {\"cmd\":\"jserr\",\"text\":\"x is not defined\"}");
                l.Send("game {\"cmd\":\"jserr\",\"text\":\"x is not defined\"}");
                l.Send("game {\"cmd\":\"jserr\",\"text\":\"" + new string('y', 350) + "\"}");
                l.Send("game {\"cmd\":\"jserr\",\"text\":\"last\"}");
                l.WaitLog("game exception: last");
                var lines = l.Log.Split('\n');
                Assert.Single(lines, x => x.Contains("game exception: x is not defined"));
                Assert.Contains(lines, x => x.TrimEnd().EndsWith("game exception: " + new string('y', 300)));
                // console entries through the DevTools protocol: errors and warnings only, once each
                foreach (var level in new[] { "error", "info", "error", "warning" })
                    l.Send("game cdp Log.entryAdded {\"entry\":{\"level\":\"" + level + "\",\"text\":\"c " + level + "\",\"url\":\"u.js\"}}");
                l.WaitLog("game warning: c warning u.js");
                lines = l.Log.Split('\n');
                Assert.Single(lines, x => x.Contains("game error: c error u.js"));
                Assert.DoesNotContain("c info", l.Log);
            }
        }

        [Fact]
        public void J15_J26_PrefetchServesFromTheCacheAndRevalidatesTheManifest()
        {
            string data = Stand.Temp("cache");
            using (var l = new Launcher(data))
            {
                l.WaitLog("rescache: tải trước xong (4/4 tệp, bỏ qua 0)");
                var r = l.Call("res");
                Assert.Equal("done", Json.Str(r, "state"));
                Assert.Equal("4", Json.Str(r, "needFiles"));
                Assert.Equal("4", Json.Str(r, "haveFiles"));
                l.EnterGame();
                var end = DateTime.UtcNow.AddSeconds(10);
                while (Json.Str(l.Call("res"), "hits") == "0" && DateTime.UtcNow < end) System.Threading.Thread.Sleep(100);
                Assert.Equal("1", Json.Str(l.Call("res"), "hits"));
                // a script whose copy on disk is bad is fetched again and counted once
                byte[] js = File.ReadAllBytes(Path.Combine(stand.Site, "www", "web", "js", "game.js"));
                string index = Path.Combine(data, "res", "index.txt");
                string copy = Directory.GetFiles(Path.Combine(data, "res"), "*", SearchOption.AllDirectories).Single(f => File.ReadAllBytes(f).SequenceEqual(js));
                File.WriteAllBytes(copy, new byte[js.Length]);
                l.Send("game nav https://localhost:" + stand.Port + "/web/js/game.js");
                l.WaitLog("rescache /web/js/game.js: tệp trên đĩa sai SHA-256, tải lại");
                end = DateTime.UtcNow.AddSeconds(10);
                while (File.ReadAllText(index).Split('\n').Count(x => x.EndsWith("/web/js/game.js")) < 2 && DateTime.UtcNow < end) System.Threading.Thread.Sleep(100);
                Assert.Equal(js, File.ReadAllBytes(copy));
                r = l.Call("res");
                Assert.Equal("4", Json.Str(r, "haveFiles"));
                Assert.Equal("4", Json.Str(r, "diskFiles"));
            }
            // a stale index line is pruned; the manifest comes back 304 and the files stay
            File.AppendAllText(Path.Combine(data, "res", "index.txt"), "s:00\t/web/old.png\n");
            while (stand.Requests.TryTake(out _)) { }
            using (var l = new Launcher(data))
            {
                l.WaitLog("rescache: 5 tệp trong danh sách, có sẵn 4, bỏ 1, cần tải trước 0");
                Assert.True(stand.SawRequest("GET /res-manifest.txt 304"));
                Assert.DoesNotContain("/web/old.png", File.ReadAllText(Path.Combine(data, "res", "index.txt")));
            }
        }

        [Fact]
        public void J26_WithoutTheServerTheCacheIsOffline()
        {
            stand.Stop();
            try
            {
                using (var l = new Launcher())
                {
                    l.WaitLog("rescache: không có danh sách tài nguyên");
                    Assert.Equal("offline", Json.Str(l.Call("res"), "state"));
                }
            }
            finally { stand.Start(); }
        }

        [Fact]
        public void J27_ClosingTheWindowLogsOut()
        {
            using (var l = new Launcher())
            {
                l.Login();
                while (stand.Requests.TryTake(out _)) { }
                l.Call("ui", new Args { { "action", "quit" } });
                Assert.True(l.Exited());
                Assert.True(stand.SawRequest("POST /api/logout 200"));
            }
        }

        [Fact]
        public void J28_LogMasksTicketsKeepsOneLineAndRotates()
        {
            string data = Stand.Temp("log");
            File.WriteAllText(Path.Combine(data, "launcher.log"), new string('x', 600 * 1024) + "\n");
            using (var l = new Launcher(data))
            {
                l.EnterGame();
                l.Send("game {\"cmd\":\"jserr\",\"text\":\"boom @https://localhost/web/index.html?sid=5&ticket=0123456789abcdef0123456789ABCDEF:1\\r\\nat x\"}");
                l.WaitLog("game exception: boom");
                Assert.Contains("ticket=***:1  | at x", l.Log);
                Assert.DoesNotContain("0123456789abcdef", l.Log);
                Assert.True(new FileInfo(Path.Combine(data, "launcher.old.log")).Length > 600 * 1024);
                Assert.True(new FileInfo(l.LogPath).Length < 64 * 1024);
            }
        }
    }
}
