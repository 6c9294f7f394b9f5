/*
 * Starts the launcher end to end against the shared Stand server and checks its startup paths: the
 * first window and resource prefetch, the three-window limit, cleanup after an update, and the
 * self-test exit codes. All tests share one Stand through the "stand" collection, so they run one
 * after another. J4 stops the server and restarts it in its finally block, so later tests still
 * find it running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace DorraVio.Tests
{
    [Collection("stand")]
    public class StartTests
    {
        readonly Stand stand;
        public StartTests(Stand stand) { this.stand = stand; }

        [Fact]
        public void J1_WindowOpensPanelLoadsAndPrefetchStarts()
        {
            using (var l = new Launcher())
            {
                l.WaitLog("panel nạp xong: ok=True");
                // The --sync search blocks until a visible window whose title ends in "Long"
                // exists, then prints that window's name and geometry for the checks below.
                string geo = Stand.Run("xdotool", "search --sync --onlyvisible --name \"Long$\" getwindowname %1 getwindowgeometry %1");
                Assert.Contains("Ngọa Long", geo);
                Assert.Contains("1000x600", geo);
                // The request log is read only after the prefetch-finished line appears, so the
                // manifest request has already been made.
                l.WaitLog("rescache: tải trước xong");
                Assert.True(stand.SawRequest("GET /res-manifest.txt 200"));
            }
        }

        [Fact]
        public void J2_FourthWindowShowsTheLimit()
        {
            // The base name switches when WLY_DATA_DIR is set, so the slot mutexes held below
            // carry the same names in either mode.
            string mtx = Environment.GetEnvironmentVariable("WLY_DATA_DIR") != null ? "DorraVio3_Launcher_isolated" : "DorraVio3_Launcher";
            var held = new ManualResetEventSlim();
            var release = new ManualResetEventSlim();
            // A mutex can only be released by the thread that acquired it, so this one thread
            // takes all three slots and frees them. held tells the test the slots are taken, and
            // release keeps them held until Main has returned.
            var holder = new Thread(() =>
            {
                var slots = Enumerable.Range(0, 3).Select(i => new Mutex(false, mtx + "_slot" + i)).ToList();
                slots.ForEach(m => m.WaitOne());
                held.Set();
                release.Wait();
                slots.ForEach(m => m.ReleaseMutex());
            });
            holder.Start();
            held.Wait();
            string shown = null;
            var closer = new Thread(() =>
            {
                // Polls every 100 ms, at most 200 times (about 20 seconds). It reads every private
                // string field of each visible form to capture its message, then closes the form
                // on its own UI thread so Main can finish.
                for (int i = 0; i < 200 && shown == null; i++)
                {
                    Thread.Sleep(100);
                    foreach (Form f in Application.OpenForms.Cast<Form>().Where(x => x.IsHandleCreated && x.Visible).ToList())
                    {
                        shown = string.Join("|", f.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                            .Where(x => x.FieldType == typeof(string)).Select(x => (string)x.GetValue(f)));
                        f.BeginInvoke((Action)f.Close);
                    }
                }
            });
            closer.Start();
            int rc = -1;
            Exception failed = null;
            var main = new Thread(() =>
            {
                try
                {
                    // Main is non-public, so it is found and invoked through reflection.
                    rc = (int)typeof(App).Assembly.GetType("DorraVio.Program")
                        .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new string[0] });
                }
                catch (Exception e) { failed = e; }
            });
            // WinForms needs an STA thread to show its forms.
            main.SetApartmentState(ApartmentState.STA);
            main.Start();
            Assert.True(main.Join(30000));
            release.Set();
            Assert.Null(failed);
            Assert.Equal(0, rc);
            Assert.Contains("Đã mở tối đa 3 cửa sổ", shown);
        }

        [Fact]
        public void J3_AfterUpdateRemovesTheFilesSetAside()
        {
            // Only the .old file should be removed; keep.txt shows that other files survive.
            string old = Path.Combine(Stand.Bin, "DorraVio.exe.old"), keep = Path.Combine(Stand.Bin, "keep.txt");
            File.WriteAllText(old, "previous build");
            File.WriteAllText(keep, "not set aside");
            try
            {
                using (var l = new Launcher(args: "--after-update"))
                {
                    l.WaitPanelReady();
                    Assert.False(File.Exists(old));
                    Assert.True(File.Exists(keep));
                }
            }
            finally { File.Delete(keep); }
        }

        [Fact]
        public void J4_SelfTestPassesWithTheServerAndFailsWithout()
        {
            string data = Stand.Temp("selftest");
            using (var l = new Launcher(data, "--selftest"))
            {
                Assert.True(l.Exited());
                Assert.Equal(0, l.Proc.ExitCode);
            }
            string report = File.ReadAllText(Path.Combine(data, "selftest.txt"));
            Assert.Contains("PASS login sai bị từ chối  bad_login", report);
            Assert.Contains("TẤT CẢ ĐẠT", report);
            stand.Stop();
            try
            {
                using (var l = new Launcher(data, "--selftest"))
                {
                    Assert.True(l.Exited());
                    Assert.Equal(1, l.Proc.ExitCode);
                }
                Assert.Contains("FAIL ping", File.ReadAllText(Path.Combine(data, "selftest.txt")));
            }
            finally { stand.Start(); }
        }
    }
}
