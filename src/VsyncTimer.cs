using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace DorraVio {
    // Bộ đếm nhịp FRAME theo vsync: luồng nền chờ DwmFlush, Tick được gọi trên UI thread.
    //  - Luồng nền chỉ Post vào UI; dính dồn (1 frame lỡ thì KHÔNG cộng dồn
    //    vòng nhanh gây nhảy frame).
    internal class VsyncTimer {
        [DllImport("dwmapi.dll")]
        static extern int DwmFlush();
        readonly System.Windows.Forms.Control owner;
        volatile bool on;
        int queued; // dính dồn: tối đa 1 tick chờ trên lịch UI
        int gen;    // chống "đua" khi Stop/Start nhanh

        public VsyncTimer(System.Windows.Forms.Control owner) { this.owner = owner; }
        public bool Enabled { get { return on; } }
        public event EventHandler Tick;

        public void Start() {
            if (on) return;
            on = true;
            int my = ++gen;
            var th = new Thread(() => {
                while (on && my == gen && !owner.IsDisposed) {
                    // DwmFlush chờ tới lần làm tươi màn hình kế tiếp; nếu lỗi
                    // (không có compositor) thì Sleep 8 ms để tránh vòng lặp quay rỗng.
                    if (DwmFlush() != 0)
                        Thread.Sleep(8);
                    // The compare-exchange lets only one tick wait on the UI queue; refreshes that
                    // pass while it waits are dropped, not added up.
                    if (Interlocked.CompareExchange(ref queued, 1, 0) == 0) {
                        try {
                            owner.BeginInvoke(new Action(() => {
                                // Cleared before Tick runs, so the next refresh can queue a tick
                                // while the handler is still working.
                                queued = 0;
                                // A tick posted before Stop, or by an older thread, can still
                                // arrive here, so it is checked again.
                                if (on && my == gen) {
                                    EventHandler handler = Tick;
                                    if (handler != null)
                                        handler(this, EventArgs.Empty);
                                }
                            }));
                        } catch {
                            // Chưa có handle hoặc giao diện đã đóng: tắt hẳn để Enabled đúng và Start
                            // sau chạy lại được (trừ khi Stop/Start đã giao cho luồng mới).
                            queued = 0;
                            if (my == gen) on = false;
                            break;
                        }
                    }
                }
            });
            th.IsBackground = true;
            th.Priority = ThreadPriority.AboveNormal;
            th.Name = "vsync";
            th.Start();
        }

        /// <summary>
        /// Bumping gen ends the old thread even if Start follows at once.
        /// </summary>
        public void Stop() { on = false; gen++; }
    }
}
