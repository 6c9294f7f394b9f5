/*
 * Starts the launcher. It enables TLS 1.2 (and TLS 1.3 where supported), then either runs a server
 * self-test or starts the UI. To start the UI it claims one of App.MaxWindows named slot mutexes,
 * which limits how many windows can be open at once. It then tries to own a shared main mutex, and
 * App.Primary records whether it succeeded. With --after-update, both steps wait up to 20 seconds
 * so the previous process has time to exit first.
 */
using System;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace DorraVio
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // The OR keeps protocols already enabled. If the runtime rejects Tls13, only Tls12 is
            // added.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13; }
            catch (NotSupportedException) { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
            // The self-test takes no mutexes, so it can run while windows are open. Its return
            // value is the process exit code.
            if (Array.IndexOf(args, "--selftest") >= 0) { return SelfTest(); }
            // Tên mutex theo WLY_DATA_DIR (chế độ cách ly).
            string mtx = (Environment.GetEnvironmentVariable("WLY_DATA_DIR") != null) ? "DorraVio3_Launcher_isolated" : "DorraVio3_Launcher";
            bool afterUpdate = Array.IndexOf(args, "--after-update") >= 0;
            Mutex slot = null;
            // Without --after-update the deadline is already reached, so the loop makes one pass.
            // With the flag, it retries about every 500 ms until 20 seconds have passed.
            DateTime deadline = DateTime.Now.AddSeconds(afterUpdate ? 20 : 0);
            do
            {
                // Tries slots 0 to MaxWindows-1 in order and stops at the first one it acquires.
                for (int i = 0; i < App.MaxWindows && slot == null; i++)
                {
                    Mutex m = new Mutex(false, mtx + "_slot" + i);
                    bool got;
                    // The mutex is created unowned, so a zero-timeout WaitOne is needed to take
                    // ownership without blocking.
                    try { got = m.WaitOne(0); }
                    catch (AbandonedMutexException) { got = true; } // vỏ trước chết đột ngột
                    // Handles that were not acquired are disposed, so only the held slot stays
                    // open.
                    if (got) { slot = m; } else { m.Dispose(); }
                }
                if (slot == null && DateTime.Now < deadline) { Thread.Sleep(500); }
            } while (slot == null && DateTime.Now < deadline);
            // Every slot is taken; the launcher shows a notice and exits with code 0.
            if (slot == null)
            {
                MessageBox.Show("Đã mở tối đa " + App.MaxWindows + " cửa sổ Ngọa Long.", "Ngọa Long", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 0;
            }
            using (slot)
            {
                // The finally block releases the slot even if the form or its setup throws.
                try
                {
                    bool created;
                    // If created is false, another process made the mutex and this thread does not
                    // own it.
                    using (var mutex = new Mutex(true, mtx, out created))
                    {
                        // If the previous primary still holds the mutex after 20 seconds, this
                        // instance runs as secondary.
                        if (!created && afterUpdate)
                        {
                            try { created = mutex.WaitOne(20000); }
                            catch (AbandonedMutexException) { created = true; }
                        }
                        App.Primary = created;
                        if (created) { Updater.CleanupOld(); }
                        Application.EnableVisualStyles();
                        Application.SetCompatibleTextRenderingDefault(false);
                        Application.ThreadException += (s, e) => App.Log("UI exception: " + (e.Exception == null ? "" : e.Exception.ToString()));
                        AppDomain.CurrentDomain.UnhandledException += (s, e) => App.Log("Unhandled: " + (e.ExceptionObject == null ? "" : e.ExceptionObject.ToString()));
                        Application.Run(new MainForm());
                        // Releases only when owned, because ReleaseMutex on a mutex this thread
                        // does not own throws.
                        if (created) { mutex.ReleaseMutex(); }
                    }
                }
                finally { slot.ReleaseMutex(); }
            }
            return 0;
        }

        // Self-test truyền dữ liệu với máy chủ: ping, danh sách máy chủ,
        // đăng ký, đăng nhập và vào máy chủ; kết quả ghi ra selftest.txt.
        private static int SelfTest()
        {
            ApiClient api = new ApiClient();
            int bad = 0;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Appends one PASS/FAIL line per check and counts the failures in bad.
            Action<string, bool, string> chk = (name, ok, info) => { sb.AppendLine((ok ? "PASS " : "FAIL ") + name + "  " + info); if (!ok) { bad++; } };
            var r = api.Call("GET", "/api/ping", null, 9000);
            chk("ping", Json.Bool(r, "ok"), App.Api);
            r = api.Call("GET", "/api/servers", null, 9000);
            chk("servers", Json.Bool(r, "ok"), Json.To(r).Length + " byte");
            // The timestamp-based name gives each run a new account. Two runs within the same
            // second would produce the same name.
            string user = "st" + DateTime.Now.ToString("MMddHHmmss");
            r = api.Auth("/api/register", new System.Collections.Generic.Dictionary<string, object> { { "user", user }, { "pass", "matkhau123" } });
            chk("register", Json.Bool(r, "ok"), user);
            // A wrong password is expected to be refused, so this check passes when ok is false.
            r = api.Auth("/api/login", new System.Collections.Generic.Dictionary<string, object> { { "user", user }, { "pass", "sai" } });
            chk("login sai bị từ chối", !Json.Bool(r, "ok"), Json.Str(r, "code", ""));
            r = api.Auth("/api/login", new System.Collections.Generic.Dictionary<string, object> { { "user", user }, { "pass", "matkhau123" } });
            chk("login", Json.Bool(r, "ok"), "");
            r = api.Call("POST", "/api/enter", new System.Collections.Generic.Dictionary<string, object> { { "sid", 5 } }, 9000);
            chk("enter", Json.Bool(r, "ok"), Json.Str(r, "query", ""));
            sb.AppendLine(bad == 0 ? "TẤT CẢ ĐẠT" : bad + " LỖI");
            System.IO.Directory.CreateDirectory(App.DataDir);
            // UTF8Encoding(false) writes the file without a byte-order mark.
            System.IO.File.WriteAllText(System.IO.Path.Combine(App.DataDir, "selftest.txt"), sb.ToString(), new System.Text.UTF8Encoding(false));
            return bad != 0 ? 1 : 0;
        }
    }
}
