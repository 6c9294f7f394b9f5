/*
 * Hosts the launcher in a fixed-size window that uses two WebView2 controls. One is a panel page
 * served from a local folder under a virtual host. The other is a game page that fills the client
 * area once a server is entered. The panel sends JSON web messages that OnPanelMessage hands to
 * Dispatch on a worker thread, and the reply goes back with the request id; PostEvent pushes
 * events such as mode, toast and gamecrash the other way. In game mode the panel moves into a side
 * form whose width AnimStep and ApplyPanel animate, and PlaceSide positions it with a frame form
 * and a handle form beside the window's left edge. Worker-thread code returns to the UI thread
 * through BeginInvoke before touching mode, game, panelCur or the controls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DorraVio
{
    // Cửa sổ khung Windows cố định, client 1000x600.
    //   - full mode: WebView2 panel phủ toàn cửa sổ.
    //   - game mode: WebView2 game phủ client; panel chuyển sang PanelForm cạnh trái
    //     (trượt 0..220px), tay cầm HandleForm bật/tắt panel.
    internal class MainForm : Form
    {
        // ===== kích thước =====
        private const int PanelW = 220;         // panel điều khiển (WebView2)
        /// <summary>
        /// GameW and GameH set the client size in the constructor, and ShowGame restores the window
        /// width to GameW plus both side borders.
        /// </summary>
        private const int GameW = 1000, GameH = 600; // viewport game = client area
        private const int HandleW = 18, HandleH = 84; // vạch hiển thị + bật/tắt (phần lộ)
        /// <summary>
        /// AnimStep divides elapsed milliseconds by this value to get progress from 0 to 1, so a
        /// slide lasts about this long whatever the timer's tick rate is.
        /// </summary>
        private const int AnimMs = 280;
        private const int PanelGap = 0;         // khung trong ăn khít game
        /// <summary>
        /// In windowed game mode the panel starts this far below the frame's top and is 200 px
        /// shorter than the frame, so it leaves this gap at the top and at the bottom.
        /// </summary>
        private const int PanelInset = 100;     // khoảng cách trên dưới khung <-> khung game
        /// <summary>
        /// The two radii go to panelForm.SetCorners and to frameForm; the larger one also sets
        /// frameForm.SliceEdge in the constructor.
        /// </summary>
        private const int PanelRadius = 60;     // bo góc viền trái
        private const int PanelRadiusR = 12;    // bo góc viền phải (sát khung trái game)

        /// <summary>
        /// The panel's NavigationStarting handler keeps only https URLs on this host inside the
        /// panel and sends every other URL to the external browser.
        /// </summary>
        private const string UiHost = "wly.local";

        private readonly ApiClient api = new ApiClient();
        /// <summary>
        /// HideGame disposes this control and sets it back to null, so code that uses it checks
        /// both the control and its CoreWebView2 for null.
        /// </summary>
        private WebView2 game;                  // null ở full mode
        /// <summary>
        /// HostPanel moves this control between the main form (full mode) and panelForm (game
        /// mode); it is never recreated.
        /// </summary>
        private readonly WebView2 panel = new WebView2(); // khung điều khiển, luôn tồn tại
        /// <summary>
        /// Both WebViews share this environment and its user data folder; EnsureEnv creates it
        /// once.
        /// </summary>
        private CoreWebView2Environment env;
        private bool fullscreen;
        /// <summary>
        /// Only the strings "full" and "game" are compared against; every layout and key path
        /// branches on this value.
        /// </summary>
        private string mode = "full";           // 'full' | 'game'
        /// <summary>
        /// Visible panel width in pixels. It is fractional during a slide and PlaceSide rounds it;
        /// a value below 1 is reported to the panel as collapsed.
        /// </summary>
        private double panelCur;                // 0 (đóng) .. PanelW (mở)
        /// <summary>
        /// Start and end widths of the slide in progress; PanelTarget returns animTo while the
        /// timer runs.
        /// </summary>
        private double animFrom, animTo;
        private readonly Stopwatch animClock = new Stopwatch();
        private readonly VsyncTimer animTimer;
        private readonly HandleForm handleForm = new HandleForm(); // tay cầm
        private readonly PanelForm panelForm = new PanelForm();
        private readonly FrameForm frameForm = new FrameForm();
        /// <summary>
        /// While this is true, SetPanelOpen jumps straight to the target instead of animating, so
        /// the window style change is not mixed with a slide.
        /// </summary>
        private bool fullscreenSwitching;       // bỏ diễn hoạt panel khi đổi chế độ toàn màn hình
        /// <summary>
        /// ToggleFullscreen saves these three values on entry and restores them in reverse order on
        /// exit.
        /// </summary>
        private FormBorderStyle prevStyle;      // khôi phục khi thoát toàn màn hình
        private FormWindowState prevState;
        private Rectangle prevBounds;
        /// <summary>
        /// The "enter" command sets this after a successful ticket; ReloadGame parses it as an int
        /// to ask for a new ticket on the same server.
        /// </summary>
        private string currentSid = "";         // máy chủ đang chơi
        /// <summary>
        /// A one-shot flag. The game's NavigationStarting handler clears it and lets that
        /// navigation through without treating it as a user reload.
        /// </summary>
        private bool selfNav;                   // chính ta navigate
        /// <summary>
        /// A navigation to exactly this URL that the launcher did not start counts as a page reload
        /// and is turned into a fresh ticket request.
        /// </summary>
        private string gameUrl = "";            // URL vào game hiện tại (chặn tự chuyển trang)
        /// <summary>
        /// Set while ReloadGame waits on the server, so repeated F5 presses do not start
        /// overlapping ticket requests.
        /// </summary>
        private bool reticketing;               // tránh xin vé chồng lên nhau
        private readonly Stopwatch stepClock = new Stopwatch();
        /// <summary>
        /// Dev builds only: AnimStep sums per-step time for one slide and logs a single summary
        /// line when the slide ends.
        /// </summary>
        private int stepN; private double stepSum, stepMax; // dev: cả loạt trượt = 1 dòng trong launcher.log
        /// <summary>
        /// MinValue makes the first report pass the once-a-minute check in SendReport.
        /// </summary>
        private DateTime lastReportAt = DateTime.MinValue;
        /// <summary>
        /// AttachDiagnostics assigns this; the game's message handler calls it for 'jserr' messages
        /// sent by the injected script.
        /// </summary>
        private Action<string> jsErr;           // lỗi JS trong game (script gửi cmd 'jserr')

        /// <summary>
        /// Sets up the window, wires the handle and hotkey callbacks and the layout events, and
        /// defers WebView2 setup to Shown, so InitPanel starts only after the window is first
        /// displayed.
        /// </summary>
        public MainForm()
        {
            Text = "Ngọa Long";
            // If the icon cannot be extracted the exception is ignored and the default form icon
            // stays.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            BackColor = Color.Black;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(GameW, GameH);
            DoubleBuffered = true;
            panel.DefaultBackgroundColor = Color.FromArgb(10, 16, 12);
            Controls.Add(panel);
            handleForm.Click += delegate { TogglePanel(); };
            // Receives keys pressed while the side panel form has focus. Returning true marks the
            // key handled. Escape counts only in fullscreen, matching the other key paths.
            panelForm.HotKey = delegate(Keys k)
            {
                if (k == Keys.F2) { OnKey("F2"); return true; }
                if (k == Keys.F11) { OnKey("F11"); return true; }
                if (k == Keys.Escape && fullscreen) { OnKey("Escape"); return true; }
                if (k == Keys.F5) { OnKey("F5"); return true; }
                if (k == (Keys.F5 | Keys.Control)) { OnKey("CtrlF5"); return true; }
                return false;
            };
            // The timer is built with this form and drives AnimStep through the Tick handler
            // below.
            animTimer = new VsyncTimer(this);
            frameForm.SliceWidth = PanelW;
            // SliceEdge = max(60, 12) + 3 + 2 = 65 px.
            frameForm.SliceEdge = Math.Max(PanelRadius, PanelRadiusR) + 3 + 2;
            animTimer.Tick += delegate { AnimStep(); };
            // mode starts as "full", so this first layout places the panel over the whole client
            // area.
            Relayout();
            Resize += delegate { Relayout(); };
            // The side forms are separate top-level windows, so moving the main window or showing
            // or hiding it must reposition or hide them.
            LocationChanged += delegate { PlaceSide(); };
            VisibleChanged += delegate { PlaceSide(); };
            Shown += async delegate { await InitPanel(); };
            // When a token exists, closing the window logs out with a 2-second timeout, and any
            // exception is swallowed so the close is not blocked.
            FormClosing += delegate
            {
                try { if (api.Token.Length > 0) api.Call("POST", "/api/logout", new Dictionary<string, object>(), 2000); }
                catch { } // tắt launcher = tắt phiên
            };
        }

        /// <summary>
        /// Creates the shared WebView2 environment on first use and returns true at once
        /// afterwards. On failure it tells the user, closes the form and returns false, so callers
        /// must stop when they get false.
        /// </summary>
        private async Task<bool> EnsureEnv()
        {
            if (env != null) return true;
            try
            {
                Directory.CreateDirectory(App.DataDir);
                // Outside dev builds, WEBVIEW2_* variables are removed from this process's
                // environment before the environment is created, so they cannot change how the
                // runtime starts.
                if (!App.Dev)
                {
                    // một số máy bị đặt sẵn biến WEBVIEW2_* trỏ tới giá trị xấu
                    foreach (System.Collections.DictionaryEntry e in Environment.GetEnvironmentVariables())
                    {
                        string k = (string)e.Key;
                        if (k.StartsWith("WEBVIEW2_", StringComparison.OrdinalIgnoreCase))
                            Environment.SetEnvironmentVariable(k, null);
                    }
                }
                // These browser arguments let audio autoplay without a user gesture and turn off
                // the Translate and msSmartScreenProtection features.
                const string Args = "--autoplay-policy=no-user-gesture-required --disable-features=Translate,msSmartScreenProtection";
                var opts = new CoreWebView2EnvironmentOptions(Args, null, null, false, null);
                // A null browser folder selects the installed runtime; user data lives under
                // App.DataDir so both WebViews share cookies and cache.
                env = await CoreWebView2Environment.CreateAsync(null,
                    Path.Combine(App.DataDir, "webview2"), opts);
                return true;
            }
            catch (Exception e)
            {
                App.Log("WebView2 env: " + e);
                // A missing runtime gets a Yes/No prompt to open the download page; any other
                // error shows the message and the log path.
                if (e is WebView2RuntimeNotFoundException)
                {
                    if (MessageBox.Show(
                        "Máy chưa có Microsoft Edge WebView2 Runtime (thành phần của Windows để hiển thị game).\n\nMở trang tải về?",
                        "Ngọa Long", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                        Process.Start("https://developer.microsoft.com/microsoft-edge/webview2/");
                }
                else
                    MessageBox.Show(
                        "Không khởi tạo được khung hiển thị.\n\n" + e.Message +
                        "\n\nChi tiết: " + Path.Combine(App.DataDir, "launcher.log"),
                        "Ngọa Long", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // The window closes on any environment failure because neither WebView can work
                // without it.
                Close();
                return false;
            }
        }

        // ===== panel (WebView2) =====
        private async Task InitPanel()
        {
            // Runs once from Shown. It stops early if the environment or the panel's core cannot
            // be created; otherwise it hooks keys, applies settings, locks down navigation and
            // loads the panel page.
            if (!await EnsureEnv()) return;
            try { await panel.EnsureCoreWebView2Async(env); }
            catch (Exception e)
            {
                App.Log("panel init: " + e);
                MessageBox.Show(
                    "Không khởi tạo được giao diện launcher.\n\n" + e.Message +
                    "\n\nThử đóng hết cửa sổ Ngọa Long rồi mở lại. Chi tiết: " + Path.Combine(App.DataDir, "launcher.log"),
                    "Ngọa Long", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
                return;
            }
            // Hooked before navigation so launcher keys work as soon as the page has focus.
            HookKeys(panel);
            var c = panel.CoreWebView2;
            ApplySettings(c);
            // Maps the virtual host to App.UiDir, so the panel page loads from local files under
            // an https origin.
            c.SetVirtualHostNameToFolderMapping(UiHost, App.UiDir,
                CoreWebView2HostResourceAccessKind.Allow);
            // The panel sends plain strings; OnPanelMessage parses them as JSON commands.
            c.WebMessageReceived += delegate(object s, CoreWebView2WebMessageReceivedEventArgs e)
            {
                OnPanelMessage(e.TryGetWebMessageAsString());
            };
            c.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e)
            {
                // Any navigation outside the panel's own origin is cancelled and handed to
                // OpenExternal, which opens only http and https URLs.
                if (!e.Uri.StartsWith("https://" + UiHost + "/", StringComparison.OrdinalIgnoreCase))
                {
                    e.Cancel = true;
                    OpenExternal(e.Uri);
                }
            };
            // Popups never open inside the app; only popups the user started are forwarded to the
            // external browser, and the rest are dropped.
            c.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e)
            {
                e.Handled = true;
                if (e.IsUserInitiated) OpenExternal(e.Uri);
            };
            // Every permission request (camera, location and so on) is denied without prompting.
            c.PermissionRequested += delegate(object s, CoreWebView2PermissionRequestedEventArgs e)
            {
                e.State = CoreWebView2PermissionState.Deny;
                e.Handled = true;
            };
            // Downloads are cancelled and no download UI is shown.
            c.DownloadStarting += delegate(object s, CoreWebView2DownloadStartingEventArgs e)
            {
                e.Cancel = true;
                e.Handled = true;
            };
            c.NavigationCompleted += delegate(object s, CoreWebView2NavigationCompletedEventArgs e)
            {
                App.Log("panel nạp xong: ok=" + e.IsSuccess +
                    (e.IsSuccess ? "" : " lỗi=" + e.WebErrorStatus));
            };
            // Failures are handled by kind: a browser process exit restarts the launcher, a
            // renderer exit or hang reloads the panel, and other kinds are only logged.
            c.ProcessFailed += delegate(object s, CoreWebView2ProcessFailedEventArgs e)
            {
                App.Log("panel ProcessFailed: " + e.ProcessFailedKind);
                // trình duyệt chết (OOM, driver lỗi) khi game đang chạy thì game cũng sập:
                // khởi động lại launcher
                if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
                {
                    // BeginInvoke moves out of the event handler onto the UI thread. Close runs
                    // even when Updater.Restart throws.
                    BeginInvoke((Action)(() =>
                    {
                        try { Updater.Restart(); }
                        catch (Exception ex) { App.Log("restart: " + ex.Message); }
                        Close();
                    }));
                    return;
                }
                // renderer chết trên panel: tự nạp lại
                if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited ||
                    e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
                {
                    BeginInvoke((Action)(() =>
                    {
                        try { panel.CoreWebView2.Reload(); }
                        catch (Exception ex) { App.Log("panel reload: " + ex.Message); }
                    }));
                }
            };
            // When App.Play is an http(s) URL, panel image requests to that origin go through
            // ServeRes, which adds the client header and can answer from ResCache.
            if (App.Play.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                c.AddWebResourceRequestedFilter(new Uri(App.Play).GetLeftPart(UriPartial.Authority) + "/*",
                    CoreWebView2WebResourceContext.Image);
                c.WebResourceRequested += delegate(object s, CoreWebView2WebResourceRequestedEventArgs e)
                {
                    ServeRes(e);
                };
            }
            // The handlers above are attached before the first navigation, so they also cover the
            // initial page load.
            c.Navigate("https://" + UiHost + "/index.html");
            // Starts ResCache for App.Play while the panel loads; ShowGame starts it again when a
            // game opens.
            ResCache.Start(App.Play);
        }

        /// <summary>
        /// Hooks AcceleratorKeyPressed on the control's underlying CoreWebView2Controller so
        /// launcher keys work while the page has focus. The controller is read from a non-public
        /// field by reflection; if that field is missing or is not a controller, the method logs
        /// and returns.
        /// </summary>
        private void HookKeys(WebView2 wv)
        {
            try
            {
                var fi = typeof(WebView2).GetField("_coreWebView2Controller",
                    BindingFlags.NonPublic | BindingFlags.Instance);
                var ctl = fi == null ? null : fi.GetValue(wv) as CoreWebView2Controller;
                if (ctl == null) { App.Log("HookKeys: không lấy được controller"); return; }
                ctl.AcceleratorKeyPressed += delegate(object s, CoreWebView2AcceleratorKeyPressedEventArgs e)
                {
                    // Only key-down events (including system key-down) are handled; key-up events
                    // pass through.
                    if (e.KeyEventKind != CoreWebView2KeyEventKind.KeyDown &&
                        e.KeyEventKind != CoreWebView2KeyEventKind.SystemKeyDown)
                        return;
                    // A non-zero WasKeyDown marks auto-repeat, so holding F11 toggles fullscreen
                    // only once.
                    if (e.PhysicalKeyStatus.WasKeyDown != 0) return;
                    // Maps the virtual-key codes to the launcher's key names as the strings show.
                    // Escape is taken only in fullscreen, and F5 becomes CtrlF5 when WinForms
                    // ModifierKeys reports Control.
                    string key =
                        e.VirtualKey == 0x71 ? "F2" :
                        e.VirtualKey == 0x7A ? "F11" :
                        (e.VirtualKey == 0x1B && fullscreen) ? "Escape" :
                        e.VirtualKey == 0x74 ? ((ModifierKeys & Keys.Control) != 0 ? "CtrlF5" : "F5") :
                        null;
                    if (key == null) return;
                    // Marking the key handled keeps the browser from acting on it, for example
                    // reloading the page on F5.
                    e.Handled = true;
                    // OnKey is deferred with BeginInvoke so layout changes do not run inside the
                    // WebView2 event.
                    BeginInvoke((Action)(() => OnKey(key)));
                };
            }
            catch (Exception e) { App.Log("HookKeys: " + e.Message); }
        }

        /// <summary>
        /// Applied to both the panel and the game WebView, so dev tools, context menus and browser
        /// shortcuts follow the same build rules in each.
        /// </summary>
        private static void ApplySettings(CoreWebView2 c)
        {
            c.Settings.AreDevToolsEnabled = App.Dev;     // F12 chỉ ở bản dev
            c.Settings.AreDefaultContextMenusEnabled = App.Dev;
            c.Settings.IsZoomControlEnabled = false;
            c.Settings.IsStatusBarEnabled = false;
            // phím tắt trình duyệt (F5/F11/F12/Ctrl+R...) chỉ ở bản dev — ngăn tải lại làm game thoát
            // (dev cũng tắt được bằng biến môi trường WLY_PROD_KEYS=1 để QA phím mặc định)
            c.Settings.AreBrowserAcceleratorKeysEnabled = App.Dev && Environment.GetEnvironmentVariable("WLY_PROD_KEYS") != "1";
            c.Settings.IsPasswordAutosaveEnabled = false;
            c.Settings.IsGeneralAutofillEnabled = false;
        }

        // ===== bố cục =====
        // Độ dày viền cửa sổ mỗi bên.
        private int FrameX() { return (Width - ClientSize.Width) / 2; }

        /// <summary>
        /// In game mode the game fills the client area and the panel moves to the side form. The
        /// handle shows PanelTarget so it reflects where a running slide ends. In full mode the
        /// panel returns to this form, wakes up and fills the client area. PlaceSide then
        /// repositions or hides the side windows.
        /// </summary>
        private void Relayout()
        {
            var cs = ClientSize;
            if (mode == "game" && game != null)
            {
                HostPanel(true);
                game.SetBounds(0, 0, cs.Width, cs.Height);
                handleForm.Open = PanelTarget() > 0;
            }
            else
            {
                HostPanel(false);
                SetPanelAwake(true);
                panel.SetBounds(0, 0, cs.Width, cs.Height); // full mode: panel phủ toàn cửa sổ
            }
            PlaceSide();
        }

        // Panel nằm trong PanelForm ở game mode, trong chính cửa sổ ở full mode.
        private void HostPanel(bool side)
        {
            // The panel goes to the side form in game mode and back to this form otherwise.
            var host = side ? (Control)panelForm : this;
            // Returns early when the parent is already right, so calling this on every animation
            // step does not reparent the control each time.
            if (panel.Parent == host) return;
            panel.Parent = host;
            // Sends the panel to the back when it returns to this form, so other child controls
            // stay in front of it.
            if (!side) panel.SendToBack();
        }

        // Đặt panel, khung viền và tay cầm sát mép trái khung game; ngoài game mode thì ẩn hết.
        private void PlaceSide()
        {
            // The side windows show only in game mode with a live game, a visible window and a
            // non-minimized state; otherwise all three are hidden.
            if (!(mode == "game" && game != null && Visible &&
                  WindowState != FormWindowState.Minimized))
            {
                if (handleForm.Visible) handleForm.Hide();
                if (frameForm.Visible) frameForm.Hide();
                if (panelForm.Visible) panelForm.Hide();
                // A hidden panel in game mode also drops to low memory use; in full mode Relayout
                // wakes it right after.
                if (mode == "game") SetPanelAwake(false);
                return;
            }
            // A fractional width from the animation is rounded to whole pixels here.
            int open = (int)Math.Round(panelCur);
            var cli = RectangleToScreen(ClientRectangle);
            var frm = FrameBounds();
            // In fullscreen the panel's right edge is the client left plus its open width, so it
            // slides over the game from the screen edge. In a window its right edge is the frame's
            // left edge, outside the window.
            int panelX = fullscreen ? cli.Left + open : frm.Left;
            int panelY = cli.Top;
            int panelH = cli.Height;
            if (!fullscreen)
            {
                panelY = frm.Top + PanelInset;
                // Windowed: for a frame 639 px tall, the panel starts 100 px below the frame top
                // and is max(200, 439) = 439 px tall.
                panelH = Math.Max(200, frm.Height - 200);
            }
            // Fullscreen uses square corners; windowed mode rounds the outer side more than the
            // side that touches the game.
            if (fullscreen) panelForm.SetCorners(0, 0);
            else panelForm.SetCorners(PanelRadius, PanelRadiusR);
            SetPanelAwake(open > 0);
            if (open > 0)
            {
                // The side form spans panelX − open to panelX. The full-width panel is shifted
                // left by PanelW − open, so its right part shows; at open = 110 the panel sits at
                // x = −110 and its right half is visible.
                panelForm.SetBounds(panelX - open, panelY, open, panelH);
                panel.SetBounds(open - PanelW, 0, PanelW, panelH);
                if (!panelForm.Visible)
                {
                    // Showing the owned side form can take focus, so focus goes back to the main
                    // window if it had focus before.
                    bool hadFocus = Form.ActiveForm == this;
                    panelForm.Show(this);
                    if (hadFocus) Activate();
                }
            }
            else if (panelForm.Visible) panelForm.Hide();

            // The decorative frame appears only in windowed mode with the panel open, and it takes
            // the same rectangle as the side form.
            if (open > 0 && !fullscreen)
            {
                frameForm.RadiusL = PanelRadius;
                frameForm.RadiusR = PanelRadiusR;
                frameForm.Place(new Rectangle(panelX - open, panelY, open, panelH));
                if (!frameForm.Visible) frameForm.Show(panelForm);
            }
            else
            {
                if (frameForm.Visible) frameForm.Hide();
            }

            // Fullscreen puts the handle just right of the panel. Windowed and open puts it left
            // of the panel, overlapping by 1 px. Windowed and closed puts it left of the window
            // frame.
            int hx = fullscreen ? cli.Left + open
                   : (open > 0 ? panelX - open - HandleW + 1 : frm.Left - HandleW);
            // Subtracting HandleH / 2 centres the handle on the panel's vertical midpoint.
            handleForm.Place(new Rectangle(hx, panelY + panelH / 2 - HandleH / 2, HandleW, HandleH));
            // The handle is owned by the main window, so it minimizes and closes with it.
            if (!handleForm.Visible) handleForm.Show(this);
        }

        // Khung ngoài cửa sổ theo DWM; không lấy được thì dùng Bounds.
        [DllImport("dwmapi.dll")]
        private static extern int DwmGetWindowAttribute(IntPtr hwnd, int attr, out RECT value, int size);

        /// <summary>
        /// Used by MachineInfo to report total and free physical memory.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern bool GlobalMemoryStatusEx(ref MemStatus m);

        /// <summary>
        /// Gives the visible window frame from DWM, not the larger Bounds that include the
        /// invisible resize border, so the side panels can sit flush against it.
        /// </summary>
        private Rectangle FrameBounds()
        {
            const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;
            RECT rc;
            // The call needs a window handle; a non-zero HRESULT or an empty rectangle falls back
            // to Bounds.
            if (IsHandleCreated &&
                DwmGetWindowAttribute(Handle, DWMWA_EXTENDED_FRAME_BOUNDS, out rc,
                    Marshal.SizeOf(typeof(RECT))) == 0 && rc.Bottom > rc.Top)
                return Rectangle.FromLTRB(rc.Left, rc.Top, rc.Right, rc.Bottom);
            return Bounds;
        }

        /// <summary>
        /// Colors arrive as HTML color strings from the panel's "theme" action. A parse error is
        /// logged and the remaining assignments are skipped, so a theme can be applied only in
        /// part.
        /// </summary>
        private void ApplyPanelTheme(string bg, string line, string accent, string metal)
        {
            try
            {
                handleForm.Fill = ColorTranslator.FromHtml(bg);
                handleForm.Border = ColorTranslator.FromHtml(line);
                handleForm.Accent = ColorTranslator.FromHtml(accent);
                // An empty metal name defaults to "gold" for both the handle and the frame.
                if (string.IsNullOrEmpty(metal)) metal = "gold";
                handleForm.Metal = metal;
                frameForm.Metal = metal;
                frameForm.Redraw();
                handleForm.Redraw();
                panelForm.BackColor = handleForm.Fill; // phần nền lộ ngoài viền bo cùng màu panel
            }
            catch (Exception e) { App.Log("theme: " + e.Message); }
        }

        // Panel ẩn: hạ mức dùng bộ nhớ của WebView2.
        private void SetPanelAwake(bool awake)
        {
            // Visibility changes only when it differs, which avoids repeated show/hide work during
            // animation steps.
            if (panel.Visible != awake) panel.Visible = awake;
            try
            {
                // CoreWebView2 is null before InitPanel finishes; the memory level is then left
                // alone and set on a later call.
                var c = panel.CoreWebView2;
                var lv = awake ? CoreWebView2MemoryUsageTargetLevel.Normal : CoreWebView2MemoryUsageTargetLevel.Low;
                if (c != null && c.MemoryUsageTargetLevel != lv) c.MemoryUsageTargetLevel = lv;
            }
            catch { }
        }

        // ===== animation (280ms) =====
        private double PanelTarget() { return animTimer.Enabled ? animTo : panelCur; }

        /// <summary>
        /// Cubic ease-in-out. t = 0.25 gives 4·0.25³ = 0.0625, t = 0.5 gives 0.5, and t = 0.75
        /// gives 1 − 0.5³/2 = 0.9375, so both halves meet smoothly at the midpoint.
        /// </summary>
        private static double Ease(double t) { return t < 0.5 ? 4 * t * t * t : 1 - Math.Pow(-2 * t + 2, 3) / 2; }

        /// <summary>
        /// Records the new panel width and relays out the window and side forms around it; every
        /// animation step and every instant open or close goes through here.
        /// </summary>
        private void ApplyPanel(double cur)
        {
            panelCur = cur;
            // panel mở ra phía trái: nếu cửa sổ sát mép trái màn hình thì dời cửa sổ sang phải
            if (mode == "game" && !fullscreen && WindowState == FormWindowState.Normal)
            {
                // Example: work area left 0 and cur 220 give minLeft 0 + 18 + 220 = 238, so a
                // window at Left 100 moves to 238 to leave room for the panel and handle.
                var wa = Screen.FromControl(this).WorkingArea;
                int minLeft = wa.Left + HandleW + (int)Math.Round(cur);
                if (Left < minLeft) Location = new Point(minLeft, Top);
            }
            // HostPanel makes sure the panel is in the side form before Relayout sizes it.
            if (mode == "game") HostPanel(true);
            Relayout();
        }

        /// <summary>
        /// Called on each timer tick. It maps elapsed time through Ease to a panel width, and when
        /// progress reaches 1 it stops the clocks, does a final layout and notifies the panel.
        /// </summary>
        private void AnimStep()
        {
            if (App.Dev) stepClock.Restart();
            // Progress is clamped to 1. At 140 ms, k = 0.5, Ease gives 0.5, and a slide from 0 to
            // 220 yields a width of 110.
            double k = Math.Min(1, animClock.ElapsedMilliseconds / (double)AnimMs);
            ApplyPanel(animFrom + (animTo - animFrom) * Ease(k));
            if (App.Dev)
            {
                double ms = stepClock.Elapsed.TotalMilliseconds;
                stepN++; stepSum += ms; if (ms > stepMax) stepMax = ms;
            }
            // The last step lands exactly on animTo because k is clamped to 1 and Ease(1) is 1.
            if (k >= 1)
            {
                animTimer.Stop();
                animClock.Stop();
                Relayout();
                AfterPanelChange();
                if (App.Dev)
                {
                    App.Log("trượt panel: " + stepN + " bước/" + AnimMs + " ms, mỗi bước tb " +
                            (stepSum / Math.Max(1, stepN)).ToString("0.0") + " ms, lâu nhất " +
                            stepMax.ToString("0.0") + " ms");
                    // Statistics are reset so the next slide logs its own figures.
                    stepN = 0; stepSum = stepMax = 0;
                }
            }
        }

        /// <summary>
        /// Opens or closes the panel, animated unless asked otherwise or during a fullscreen
        /// switch. It does nothing outside game mode.
        /// </summary>
        private void SetPanelOpen(bool open, bool animate = true)
        {
            if (mode != "game") return;
            double to = open ? PanelW : 0;
            // Stopping the timer first lets a new request start from the current width, so
            // reversing in mid-slide is smooth.
            animTimer.Stop();
            if (!animate || fullscreenSwitching)
            {
                ApplyPanel(to);
                AfterPanelChange();
                return;
            }
            // When the panel is already within half a pixel of the target, no slide starts; the
            // panel is still sent the mode event.
            if (Math.Abs(panelCur - to) < 0.5) { AfterPanelChange(); return; }
            animFrom = panelCur; animTo = to;
            animClock.Restart();
            animTimer.Start();
            // The handle is updated at the start of the slide, not at its end.
            handleForm.Open = open;
            handleForm.Redraw();             // ngay: đúng trạng thái mở/đóng
        }

        /// <summary>
        /// Chooses open when the target width is below 110 px. It uses the target, not the current
        /// width, so pressing again during an opening slide reverses it.
        /// </summary>
        private void TogglePanel() { SetPanelOpen(PanelTarget() < PanelW / 2); }

        /// <summary>
        /// Reports collapsed when the visible width is under 1 px.
        /// </summary>
        private void AfterPanelChange()
        {
            PostEvent("mode", new Dictionary<string, object> {
                { "mode", mode }, { "collapsed", panelCur < 1 }, { "fullscreen", fullscreen } });
        }

        // ===== toàn màn hình =====
        private void ToggleFullscreen()
        {
            // Does nothing outside game mode. It collapses the panel at once, then switches
            // between a borderless maximized window and the saved windowed state.
            if (mode != "game") return;
            fullscreenSwitching = true;
            try
            {
                // Collapses the panel with no animation, so a slide never runs across a style
                // change.
                SetPanelOpen(false, false);      // thu gọn trước, không diễn hoạt
                if (!fullscreen)
                {
                    // Saves style, state and bounds before they change so the exit branch can
                    // restore them.
                    prevStyle = FormBorderStyle; prevState = WindowState; prevBounds = Bounds;
                    // The border is removed before maximizing so the maximized window has no
                    // frame.
                    FormBorderStyle = FormBorderStyle.None;
                    WindowState = FormWindowState.Maximized;
                    fullscreen = true;
                }
                else
                {
                    // Restores Normal state first, so setting Bounds afterward sizes a normal
                    // window rather than a maximized one.
                    WindowState = FormWindowState.Normal;
                    FormBorderStyle = prevStyle;
                    Bounds = prevBounds;
                    fullscreen = false;
                }
                Relayout();
            }
            finally { fullscreenSwitching = false; }
            // The panel was just collapsed, so collapsed is always true in this event.
            PostEvent("mode", new Dictionary<string, object> {
                { "mode", mode }, { "collapsed", true }, { "fullscreen", fullscreen } });
        }

        private void ToggleCollapse() { TogglePanel(); }

        // ===== tải lại =====
        private void Reload()
        {
            try
            {
                // In game mode with a ready game, F5 asks for a new ticket instead of reloading
                // the page; otherwise it reloads the panel. The toast is posted either way, even
                // if ReloadGame returns early.
                if (mode == "game" && game != null && game.CoreWebView2 != null) ReloadGame();
                else panel.CoreWebView2.Reload();
                PostEvent("toast", new Dictionary<string, object> {
                    { "msg", mode == "game" ? "Đang tải lại game..." : "Đang tải lại launcher..." } });
            }
            catch (Exception e) { App.Log("reload: " + e.Message); }
        }

        // Tải lại game cần vé mới: xin vé ở nền, có vé thì điều hướng; lỗi mạng/máy chủ
        // → giữ game, báo toast; lỗi khác → tắt game về sảnh.
        private void ReloadGame()
        {
            // Returns early when a request is already pending, no game is open, or no server id is
            // known.
            if (reticketing || game == null || string.IsNullOrEmpty(currentSid)) return;
            reticketing = true;
            string sid = currentSid;
            // The ticket request runs on the thread pool with a 9-second timeout. A non-numeric
            // sid makes int.Parse throw inside the task.
            Task.Run(delegate { return api.Call("POST", "/api/enter", new Dictionary<string, object> {
                { "sid", int.Parse(sid) } }, 9000);
            }).ContinueWith(delegate(Task<Dictionary<string, object>> t)
            {
                BeginInvoke((Action)(() =>
                {
                    reticketing = false;
                    // A faulted or cancelled task gives r = null, which is logged as "network". It
                    // takes the leave-game path below, because the keep-game branch needs a server
                    // response.
                    var r = t.Status == TaskStatus.RanToCompletion ? t.Result : null;
                    string code = r == null ? "network" : Json.Str(r, "code");
                    // A reply with code network, server_busy, offline or maint keeps the current
                    // game page and tells the player to press F5 again.
                    if (r != null && !Json.Bool(r, "ok"))
                    {
                        if (code == "network" || code == "server_busy" || code == "offline" || code == "maint")
                        {
                            App.Log("reload game: chưa xin được vé mới (" + code + "), giữ khung game");
                            PostEvent("toast", new Dictionary<string, object> {
                                { "msg", (Json.Str(r, "msg") != "" ? Json.Str(r, "msg") : "Chưa tải lại được game.") + " Bấm F5 thử lại." } });
                            return;
                        }
                    }
                    // Any other failure closes the game, returns to full mode and sends the panel
                    // a gamecrash event.
                    if (r == null || !Json.Bool(r, "ok"))
                    {
                        App.Log("reload game: không xin được vé mới: " + code);
                        PostEvent("toast", new Dictionary<string, object> { { "msg",
                            r != null && Json.Str(r, "msg") != "" ? Json.Str(r, "msg") : "Không vào lại được game, hãy vào lại từ sảnh." } });
                        HideGame();
                        PostEvent("gamecrash", new Dictionary<string, object>());
                        return;
                    }
                    // The game may have been closed while the request was in flight; the new
                    // ticket is then unused.
                    if (game == null || game.CoreWebView2 == null) return;
                    // The query is appended with "&" when App.Play already has a query string and
                    // "?" otherwise.
                    gameUrl = App.Play + (App.Play.Contains("?") ? "&" : "?") + Json.Str(r, "query");
                    // Marks the coming navigation as launcher-initiated so it is not mistaken for
                    // another reload.
                    selfNav = true;
                    game.CoreWebView2.Navigate(gameUrl);
                }));
            });
        }

        // ===== chế độ game =====
        private async Task ShowGame(string url)
        {
            // Replaces any current game with a new WebView, switches to game mode with the panel
            // collapsed, wires key forwarding, lockdown, crash handling, diagnostics and resource
            // serving, then navigates to the ticket URL.
            if (!await EnsureEnv()) return;
            // HideGame disposes any previous game first, so only one game WebView exists at a
            // time.
            HideGame();
            game = new WebView2 { DefaultBackgroundColor = Color.Black };
            Controls.Add(game);
            animTimer.Stop();
            panelCur = 0;                    // vào game: thu gọn, trượt ra khi bấm nút
            mode = "game";
            // chừa chỗ cho tay cầm bên trái: dời cửa sổ sang phải nếu sát mép màn hình
            if (!fullscreen && WindowState == FormWindowState.Normal)
            {
                var wa = Screen.FromControl(this).WorkingArea;
                // Keeps the window at least HandleW px from the work area's left edge. Width =
                // GameW + 2·FrameX, for example 1000 + 2·8 = 1016, so the client area stays GameW
                // wide.
                SetBounds(Math.Max(Left, wa.Left + HandleW), Top, GameW + FrameX() * 2, Height);
            }
            // Layout runs before the core is created so the new control already fills the client
            // area.
            Relayout();
            await game.EnsureCoreWebView2Async(env);
            HookKeys(game);
            var c = game.CoreWebView2;
            ApplySettings(c);
            // The injected script listens in the capture phase. It forwards F2, F11, and Escape
            // when window.__wlyFs is set as 'key' messages, and sends at most 20 error or
            // unhandled-rejection texts of up to 300 characters each as 'jserr'.
            await c.AddScriptToExecuteOnDocumentCreatedAsync(
                "addEventListener('keydown',function(e){if(e.key==='F2'||e.key==='F11'||(e.key==='Escape'&&window.__wlyFs)){e.preventDefault();window.chrome.webview.postMessage({cmd:'key',key:e.key});}},true);" +
                "(function(){var n=0;function s(t){if(n++<20)try{window.chrome.webview.postMessage({cmd:'jserr',text:String(t).slice(0,300)});}catch(_){}}" +
                "addEventListener('error',function(e){s((e.message||'error')+' @'+(e.filename||'')+':'+(e.lineno||0));});" +
                "addEventListener('unhandledrejection',function(e){var r=e.reason;s('promise: '+(r&&r.stack?r.stack:r));});})();");
            // Game messages are JSON objects; anything other than 'jserr' or 'key' is ignored.
            c.WebMessageReceived += delegate(object s, CoreWebView2WebMessageReceivedEventArgs e)
            {
                var m = Json.Obj(e.WebMessageAsJson);
                // Copies jsErr to a local first so a concurrent reassignment cannot leave a null
                // delegate to call.
                if (Json.Str(m, "cmd") == "jserr") { var h = jsErr; if (h != null) h(Json.Str(m, "text")); return; }
                if (Json.Str(m, "cmd") != "key") return;
                BeginInvoke((Action)(() => OnKey(Json.Str(m, "key"))));
            };
            // Nạp lại đúng URL vào game thì xin vé mới; ra host khác thì mở bằng trình duyệt ngoài.
            c.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e)
            {
                // Consumes selfNav; the host check below still applies to navigations the launcher
                // started.
                if (selfNav) { selfNav = false; }
                else if (string.Equals(e.Uri, gameUrl, StringComparison.Ordinal))
                { e.Cancel = true; BeginInvoke((Action)ReloadGame); return; }
                // Navigations to a different authority than the game URL leave the app through
                // OpenExternal.
                if (!SameHost(e.Uri, url)) { e.Cancel = true; OpenExternal(e.Uri); }
            };
            c.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e)
            { e.Handled = true; if (e.IsUserInitiated) OpenExternal(e.Uri); };
            c.PermissionRequested += delegate(object s, CoreWebView2PermissionRequestedEventArgs e)
            { e.State = CoreWebView2PermissionState.Deny; e.Handled = true; };
            c.DownloadStarting += delegate(object s, CoreWebView2DownloadStartingEventArgs e)
            { e.Cancel = true; e.Handled = true; };
            // Only renderer or browser process exits close the game and notify the panel; other
            // failure kinds are only logged.
            c.ProcessFailed += delegate(object s, CoreWebView2ProcessFailedEventArgs e)
            {
                App.Log("game ProcessFailed: " + e.ProcessFailedKind);
                if (e.ProcessFailedKind != CoreWebView2ProcessFailedKind.RenderProcessExited &&
                    e.ProcessFailedKind != CoreWebView2ProcessFailedKind.BrowserProcessExited) return;
                BeginInvoke((Action)(() =>
                {
                    HideGame();
                    PostEvent("gamecrash", new Dictionary<string, object>());
                }));
            };
            // Awaited before navigation so console errors from the first page load are captured.
            await AttachDiagnostics(c);
            // For http(s) game URLs, every request to the game origin goes through ServeRes, which
            // adds the client header and can serve from ResCache.
            if (url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                string origin = new Uri(url).GetLeftPart(UriPartial.Authority);
                c.AddWebResourceRequestedFilter(origin + "/*", CoreWebView2WebResourceContext.All);
                c.WebResourceRequested += delegate(object s, CoreWebView2WebResourceRequestedEventArgs e)
                {
                    ServeRes(e);
                };
            }
            // Set here and cleared by HideGame, so ResCache knows whether a game is running.
            ResCache.Playing = true;
            ResCache.Start(App.Play);
            // gameUrl and selfNav are set just before Navigate so the first NavigationStarting
            // sees this navigation as launcher-initiated.
            gameUrl = url;
            selfNav = true;
            c.Navigate(url);
            PostEvent("mode", new Dictionary<string, object> {
                { "mode", "game" }, { "collapsed", panelCur < 1 }, { "fullscreen", fullscreen } });
        }

        // ----- chẩn đoán game: console/exception -> launcher.log -----
        private async Task AttachDiagnostics(CoreWebView2 c)
        {
            // Sends console errors and warnings from the DevTools Log domain and JS errors from
            // the injected script into launcher.log, at most 400 distinct lines per game.
            try
            {
                // count and seen are captured by the log delegate, so the 400-line cap and
                // duplicate filtering last for the life of this game WebView.
                int count = 0; // giới hạn: tối đa 400 dòng/phiên
                var seen = new HashSet<string>();
                Action<string, string> log = delegate(string kind, string text)
                {
                    if (count >= 400) return;
                    // Text is cut to 300 characters before the duplicate check, so two messages
                    // that share their first 300 characters count as one.
                    if (text.Length > 300) text = text.Substring(0, 300);
                    if (!seen.Add(kind + text)) return; // trùng y hệt: ghi 1 lần
                    count++;
                    App.Log("game " + kind + ": " + text);
                };
                // Log.entryAdded events from the DevTools protocol; only the error and warning
                // levels are kept.
                c.GetDevToolsProtocolEventReceiver("Log.entryAdded").DevToolsProtocolEventReceived +=
                    delegate(object s, CoreWebView2DevToolsProtocolEventReceivedEventArgs e)
                    {
                        var obj = Json.Obj(e.ParameterObjectAsJson);
                        // The "entry" object may be missing or may not be an object; entry then
                        // stays null.
                        var entry = obj.ContainsKey("entry") ? obj["entry"] as Dictionary<string, object> : null;
                        string level = Json.Str(entry, "level");
                        if (level != "error" && level != "warning") return;
                        log(level, Json.Str(entry, "text") + " " + Json.Str(entry, "url"));
                    };
                // lỗi JS do script trong trang gửi về
                jsErr = delegate(string text) { log("exception", text); };
                // The DevTools Log domain emits entryAdded events only after Log.enable, so this
                // call comes after the handler is attached.
                await c.CallDevToolsProtocolMethodAsync("Log.enable", "{}");
            }
            catch (Exception e) { App.Log("diagnostics: " + e.Message); }
        }

        // Gắn header launcher; tài nguyên có trong ResCache thì trả từ bộ nhớ đệm.
        private void ServeRes(CoreWebView2WebResourceRequestedEventArgs e)
        {
            // Adds the client header to each filtered request, then, for a plain GET that ResCache
            // can serve, holds the request with a deferral until the cached bytes are ready.
            try
            {
                var req = e.Request;
                try { req.Headers.SetHeader(App.ClientHeader, App.ClientKey); }
                catch (Exception ex) { App.Log("header: " + ex.Message); }
                // Non-GET and Range requests keep the header but always go to the network.
                if (req.Method != "GET" || req.Headers.Contains("Range")) return;
                string path = ResCache.PathOf(req.Uri);
                var task = path == null ? null : ResCache.Get(path);
                // No cache path or no pending read means the handler returns without a deferral
                // and the request goes to the network.
                if (task == null) return;
                // The deferral keeps WebView2 waiting until Complete is called on one of the paths
                // below.
                var def = e.GetDeferral();
                task.ContinueWith(delegate(Task<byte[]> t)
                {
                    var bytes = t.Status == TaskStatus.RanToCompletion ? t.Result : null;
                    try
                    {
                        // The continuation runs on the thread pool, so setting the response is
                        // marshalled to the UI thread where the WebView2 objects live.
                        BeginInvoke((Action)(() =>
                        {
                            try
                            {
                                // When the read failed or the environment is gone, no Response is
                                // set and Complete lets the request go to the network.
                                if (bytes != null && env != null)
                                    e.Response = env.CreateWebResourceResponse(
                                        new MemoryStream(bytes, false), 200, "OK", ResCache.Headers(path, bytes.Length));
                            }
                            catch (Exception ex) { App.Log("ServeRes: " + ex.Message); }
                            finally { def.Complete(); }
                        }));
                    }
                    catch { try { def.Complete(); } catch { } }
                });
            }
            catch (Exception ex) { App.Log("ServeRes: " + ex.Message); }
        }

        /// <summary>
        /// Returns to full mode: clears the ResCache playing flag, disposes any game WebView, stops
        /// a running slide and relays out. It is safe to call when no game is open.
        /// </summary>
        private void HideGame()
        {
            ResCache.Playing = false;
            if (game != null)
            {
                Controls.Remove(game);
                try { game.Dispose(); } catch { }
                game = null;
            }
            animTimer.Stop();
            panelCur = 0;
            mode = "full";
            Relayout();
        }

        /// <summary>
        /// Compares Uri.Authority (host and port). Any URL that cannot be parsed counts as a
        /// different host.
        /// </summary>
        private static bool SameHost(string a, string b)
        {
            try { return new Uri(a).Authority == new Uri(b).Authority; }
            catch { return false; }
        }

        // ===== phím tắt =====
        private void OnKey(string key)
        {
            // The single place where launcher keys act: F2 toggles the panel, F11 and fullscreen
            // Escape toggle fullscreen, F5 reloads, and Ctrl+F5 clears caches.
            if (App.Dev) App.Log("phím " + key + " (fullscreen=" + fullscreen + ")");
            if (key == "F2") { ToggleCollapse(); return; }
            if (key == "F11") { ToggleFullscreen(); return; }
            // Escape is checked against fullscreen again here, so it does nothing in a window even
            // if a caller forwards it.
            if (key == "Escape" && fullscreen) { ToggleFullscreen(); return; }
            if (key == "F5") { Reload(); return; }
            if (key == "CtrlF5") { ClearCache(); return; }
        }

        // F5/F11/F2/Esc là phím của launcher — trả true để WebView2 không chen
        // vào thành browser accelerator (key đã preventDefault ở panel.js là dự phòng)
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Catches these keys while the main form itself has focus. Ctrl+F5 is matched as the
            // exact combination, so other modifier combinations with F5 fall through to the base
            // method.
            if (keyData == Keys.F2) { OnKey("F2"); return true; }
            if (keyData == Keys.F11) { OnKey("F11"); return true; }
            if (keyData == Keys.Escape && fullscreen) { OnKey("Escape"); return true; }
            if (keyData == Keys.F5) { OnKey("F5"); return true; }
            if (keyData == (Keys.F5 | Keys.Control)) { OnKey("CtrlF5"); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        // Ctrl+F5: xóa cache HTTP, cache storage và service worker của panel và game, rồi tải lại game.
        private async void ClearCache()
        {
            // async void: every exception is caught below and reported as a toast, so nothing
            // escapes to the message loop.
            try
            {
                // Clears both WebViews; a missing game or an uninitialized core is skipped.
                foreach (var wv in new[] { panel, game })
                {
                    if (wv == null || wv.CoreWebView2 == null) continue;
                    var c = wv.CoreWebView2;
                    // Clears the HTTP cache through the DevTools protocol.
                    await c.CallDevToolsProtocolMethodAsync("Network.clearBrowserCache", "{}");
                    Uri u;
                    // Only http(s) origins get their cache storage and service workers cleared;
                    // the panel's virtual host is https, so it qualifies too.
                    if (Uri.TryCreate(c.Source, UriKind.Absolute, out u) &&
                        (u.Scheme == "http" || u.Scheme == "https"))
                        await c.CallDevToolsProtocolMethodAsync("Storage.clearDataForOrigin",
                            "{\"origin\":\"" + u.GetLeftPart(UriPartial.Authority) +
                            "\",\"storageTypes\":\"cache_storage,service_workers\"}");
                }
                // Only the game is reloaded; the panel keeps its current page.
                if (game != null && game.CoreWebView2 != null) game.CoreWebView2.Reload();
                App.Log("đã xóa cache");
                PostEvent("toast", new Dictionary<string, object> {
                    { "msg", game != null ? "Đã xóa cache và tải lại game." : "Đã xóa cache." } });
            }
            catch (Exception e)
            {
                App.Log("ClearCache: " + e.Message);
                PostEvent("toast", new Dictionary<string, object> {
                    { "msg", "Không xóa được cache: " + e.Message }, { "bad", true } });
            }
        }

        /// <summary>
        /// Copies only absolute http or https URLs of at most 300 characters, writing the
        /// normalized AbsoluteUri. It is called from the UI thread through Dispatch's BeginInvoke.
        /// </summary>
        private static void CopyLink(string url)
        {
            Uri u;
            if (string.IsNullOrEmpty(url) || url.Length > 300 ||
                !Uri.TryCreate(url, UriKind.Absolute, out u)) return;
            if (u.Scheme != "http" && u.Scheme != "https") return;
            try { Clipboard.SetText(u.AbsoluteUri); }
            catch (Exception ex) { App.Log("copy: " + ex.Message); }
        }

        /// <summary>
        /// Opens only absolute http or https URLs through the shell, so other schemes from page
        /// content are ignored. A launch error is swallowed.
        /// </summary>
        private static void OpenExternal(string url)
        {
            Uri u;
            if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return;
            if (u.Scheme != "http" && u.Scheme != "https") return;
            try { Process.Start(u.AbsoluteUri); } catch { }
        }

        // ----- sự kiện launcher -> panel -----
        private void PostEvent(string name, Dictionary<string, object> data)
        {
            // Adds the "event" key to the caller's dictionary before serializing it.
            data["event"] = name;
            Post(Json.To(data));
        }

        private void Post(string json)
        {
            // BeginInvoke lets this be called from worker threads; after disposal nothing is
            // posted.
            if (IsDisposed) return;
            BeginInvoke((Action)(() =>
            {
                // Messages sent before the panel core exists are dropped.
                try { if (panel.CoreWebView2 != null) panel.CoreWebView2.PostWebMessageAsString(json); }
                catch { }
            }));
        }

        // ===== panel -> launcher: request/response =====
        private void OnPanelMessage(string json)
        {
            // Parses a panel request of the form {id, cmd, args}. The id defaults to 0 and
            // non-object args become an empty dictionary, and the reply carries the same id back.
            var msg = Json.Obj(json);
            object oid;
            int id = msg.TryGetValue("id", out oid) && oid != null ? Convert.ToInt32(oid) : 0;
            string cmd = Json.Str(msg, "cmd");
            var args = msg.ContainsKey("args") ? msg["args"] as Dictionary<string, object> : null;
            if (args == null) args = new Dictionary<string, object>();
            // High-frequency commands (api, res, update_status) are left out of the log.
            if (cmd != "api" && cmd != "res" && cmd != "update_status") App.Log("cmd " + cmd);
            // Dispatch runs on the thread pool so blocking server calls do not freeze the UI;
            // cases that change the UI use BeginInvoke themselves.
            Task.Run(delegate
            {
                Dictionary<string, object> res;
                try { res = Dispatch(cmd, args); }
                catch (Exception e) { App.Log("cmd " + cmd + ": " + e); res = ApiClient.Err("exception", "Lỗi launcher: " + e.Message); }
                res["id"] = id;
                Post(Json.To(res));
            });
        }

        // Báo lỗi của người chơi: tùy chọn kèm đuôi launcher.log, wly.diag của game (nếu đang chơi)
        // và thông tin máy. Mỗi phút một báo.
        private Dictionary<string, object> SendReport(Dictionary<string, object> a)
        {
            // Checks run in this order: description length, login, then the one-minute limit; the
            // description is trimmed and cut to 2000 characters.
            string desc = Json.Str(a, "desc").Trim();
            if (desc.Length < 5) return ApiClient.Err("bad_desc", "Hãy mô tả lỗi (ít nhất 5 ký tự).");
            if (desc.Length > 2000) desc = desc.Substring(0, 2000);
            if (api.Token.Length == 0) return ApiClient.Err("unauthorized", "Chưa đăng nhập.");
            // Example: a report sent 20 s ago gives waitMore = 40, and the reply asks the user to
            // wait 40 seconds.
            double waitMore = 60 - (DateTime.UtcNow - lastReportAt).TotalSeconds;
            if (waitMore > 0) // chống lụt máy chủ: mỗi phút một báo
                return ApiClient.Err("too_soon", "Vui lòng đợi " + (int)Math.Ceiling(waitMore) + " giây rồi gửi báo lỗi tiếp.");
            bool attach = Json.Bool(a, "attach");
            string logText = "";
            string sid = Json.Str(a, "sid");
            var machine = new Dictionary<string, object>();
            if (attach)
            {
                string diag = "";
                // Game diagnostics are read only in game mode; otherwise diag stays empty and a
                // placeholder line is sent.
                if (mode == "game")
                {
                    var tcs = new TaskCompletionSource<string>();
                    // SendReport runs on a worker thread, so the script runs on the UI thread
                    // while this thread waits up to 4 seconds; on timeout diag stays empty.
                    BeginInvoke((Action)(async () => // đọc wly.diag trên luồng UI, chờ tối đa 4 giây
                    {
                        try { tcs.TrySetResult(game != null && game.CoreWebView2 != null ?
                            await game.CoreWebView2.ExecuteScriptAsync("localStorage.getItem('wly.diag')") : "null"); }
                        catch { tcs.TrySetResult("null"); }
                    }));
                    if (tcs.Task.Wait(4000))
                    {
                        try
                        {
                            // ExecuteScriptAsync returns a JSON value, so deserializing it as a
                            // string removes the quoting; a JSON null gives "". The length limit
                            // is raised to 8 MB for large diagnostics.
                            var ser = new System.Web.Script.Serialization.JavaScriptSerializer(); ser.MaxJsonLength = 8 * 1024 * 1024;
                            diag = ser.Deserialize<string>(tcs.Task.Result) ?? ""; // kết quả script ở dạng JSON
                        }
                        catch { }
                    }
                }
                string tail = ReadTail(Path.Combine(App.DataDir, "launcher.log"), 200 * 1024);
                // Only the last 100000 characters of the diagnostics are kept.
                if (diag.Length > 100000) diag = diag.Substring(diag.Length - 100000);
                logText = "=== launcher.log (200 KB cuối) ===\n" + tail + "\n" +
                       "=== wly.diag (client) ===\n" + (diag.Length > 0 ? diag : "(không có: chưa vào game hoặc client chưa ghi)");
                machine = MachineInfo();
            }
            Dictionary<string, object> r = null;
            // Up to four attempts: whenever the serialized payload is 540000 characters or more,
            // the log text is halved and the check repeats. If it is still too large after four
            // tries, too_big is returned.
            for (int i = 0; i < 4; i++)
            {
                var pl = new Dictionary<string, object> { { "desc", desc }, { "ver", App.Version }, { "sid", sid },
                    { "log", logText }, { "machine", machine } };
                if (Json.To(pl).Length < 540000) { r = api.Call("POST", "/api/report", pl, 25000); break; }
                // Keeps the second half of the text, which holds the newest part of each section.
                logText = logText.Substring(logText.Length / 2); // thừa kích thước: cắt nhật ký và thử lại
            }
            if (r == null) return ApiClient.Err("too_big", "Nhật ký quá lớn, thử bỏ đính kèm.");
            if (Json.Bool(r, "ok"))
            {
                // The one-minute limit restarts only when the server accepts the report.
                lastReportAt = DateTime.UtcNow;
                App.Log("report sent #" + Json.Str(r, "id"));
            }
            return r;
        }

        // Đuôi tệp nhật ký (an toàn khi đang ghi: share đủ)
        private static string ReadTail(string f, int max)
        {
            // Returns up to the last max bytes of a file as UTF-8 text. The share flags allow
            // reading while another writer keeps the log open.
            try
            {
                using (var fs = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    // A file shorter than max is read whole; for a 500 KB file and a 200 KB max,
                    // reading starts at byte 300 KB.
                    long n = Math.Min(fs.Length, max); fs.Seek(fs.Length - n, SeekOrigin.Begin);
                    var buf = new byte[n]; int got = 0, r;
                    while (got < n && (r = fs.Read(buf, got, (int)n - got)) > 0) got += r;
                    return System.Text.Encoding.UTF8.GetString(buf, 0, got);
                }
            }
            catch (Exception e) { return "(không đọc được " + Path.GetFileName(f) + ": " + e.Message + ")"; }
        }

        // Thông tin máy: Windows, CPU, màn hình, RAM, GPU, bản WebView2
        private static Dictionary<string, object> MachineInfo()
        {
            // Each probe sits in its own try block, so one failure leaves out only its own field.
            var mi = new Dictionary<string, object>();
            try
            {
                // The Windows name, display version and build come from the registry and are
                // joined and trimmed.
                using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                    if (k != null) mi["windows"] = (k.GetValue("ProductName") + " " +
                        k.GetValue("DisplayVersion") + " build " + k.GetValue("CurrentBuild")).Trim();
            }
            catch { }
            try { mi["os64"] = Environment.Is64BitOperatingSystem; mi["cpu_cores"] = Environment.ProcessorCount; } catch { }
            try
            {
                var b = Screen.PrimaryScreen.Bounds;
                mi["screen"] = b.Width + "x" + b.Height;
            }
            catch { }
            try
            {
                var ms = new MemStatus(); ms.dwLength = (uint)Marshal.SizeOf(typeof(MemStatus));
                // Shifting by 20 converts bytes to MiB.
                if (GlobalMemoryStatusEx(ref ms)) { mi["ram_mb"] = (long)(ms.ullTotalPhys >> 20); mi["ram_free_mb"] = (long)(ms.ullAvailPhys >> 20); }
            }
            catch { }
            try
            {
                // The gpu field holds DriverDesc from subkey 0000 of the device class key shown;
                // it is omitted if the key is missing.
                using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}\0000"))
                    if (k != null) mi["gpu"] = Convert.ToString(k.GetValue("DriverDesc"));
            }
            catch { }
            // The version of the installed WebView2 runtime that the launcher would use.
            try { mi["webview2"] = CoreWebView2Environment.GetAvailableBrowserVersionString(null, null); } catch { }
            mi["launcher"] = App.Version;
            return mi;
        }

        /// <summary>
        /// Marks a dictionary as a success reply, creating an empty one when none is given.
        /// </summary>
        private Dictionary<string, object> Ok(Dictionary<string, object> d = null)
        {
            d = d ?? new Dictionary<string, object>();
            d["ok"] = true;
            return d;
        }

        // Đường dẫn cho phép qua lệnh api chung. Token luôn gắn ở ApiClient.
        private static readonly HashSet<string> ApiWhitelist = new HashSet<string> { "/api/servers", "/api/news", "/api/top", "/api/characters", "/api/me", "/api/changepass", "/api/launcher", "/api/ping" };

        /// <summary>
        /// Runs on a worker thread from OnPanelMessage and returns the reply dictionary. Cases that
        /// change the UI schedule the work with BeginInvoke and return Ok before that work runs.
        /// Unknown commands get unknown_cmd.
        /// </summary>
        private Dictionary<string, object> Dispatch(string cmd, Dictionary<string, object> a)
        {
            switch (cmd)
            {
                // Gives the panel its startup state: version, dev flag, resource origin ("" when
                // App.Play is not http), the live session and the saved login settings.
                case "boot":
                    var v = Vault.Load();
                    return Ok(new Dictionary<string, object> {
                        { "version", App.Version },
                        { "dev", App.Dev },
                        { "res", App.Play.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? new Uri(App.Play).GetLeftPart(UriPartial.Authority) : "" },
                        { "session", new Dictionary<string, object> {
                            { "user", api.Username ?? "" }, { "mode", mode }, { "sid", currentSid ?? "" } } },
                        { "saved", new Dictionary<string, object> {
                            { "user", Json.Str(v, "user") }, { "remember", Json.Str(v, "pass").Length > 0 },
                            { "auto", Json.Bool(v, "auto") }, { "sid", Json.Str(v, "sid") } } }
                    });
                case "login":
                case "register":
                    // Login and register share one path; register also sends an email.
                    string user = Json.Str(a, "user"), pass = Json.Str(a, "pass");
                    var body = new Dictionary<string, object> { { "user", user }, { "pass", pass } };
                    if (cmd == "register") body["email"] = Json.Str(a, "email");
                    var r = api.Auth("/api/" + cmd, body);
                    // After a successful login, remember decides between saving the credentials
                    // and forgetting them. A vault failure only adds a warning; the session
                    // continues.
                    if (Json.Bool(r, "ok"))
                    {
                        try // phiên vẫn chạy cả khi không lưu được
                        {
                            if (Json.Bool(a, "remember")) Vault.Save(api.Username, pass, Json.Bool(a, "auto"), Json.Str(a, "sid"));
                            else Vault.Forget();
                        }
                        catch (Exception e) { App.Log("vault: " + e.Message); r["warn"] = "Không lưu được mật khẩu trên máy này."; }
                    }
                    return r;
                case "autologin":
                    var vt = Vault.Load();
                    string pw = Vault.Password(vt);
                    if (pw.Length == 0) return ApiClient.Err("no_saved", "Chưa có mật khẩu đã lưu.");
                    var res = api.Auth("/api/login", new Dictionary<string, object> { { "user", Json.Str(vt, "user") }, { "pass", pw } });
                    // A bad_login reply wipes the saved password so the next start does not retry
                    // it. When the request includes remember, a successful login also updates or
                    // clears the vault.
                    if (!Json.Bool(res, "ok") &&
                        Json.Str(res, "code") == "bad_login") Vault.Forget(); // đổi pass: không thử lại, để nhập tay
                    else if (Json.Bool(res, "ok") && a.ContainsKey("remember"))
                    {
                        try
                        { // người dùng bỏ tích Lưu mật khẩu ở panel → xóa mật khẩu đã lưu
                            if (Json.Bool(a, "remember")) Vault.Save(api.Username, pw, Json.Bool(a, "auto"), Json.Str(a, "sid"));
                            else Vault.Forget();
                        }
                        catch (Exception e) { App.Log("vault: " + e.Message); }
                    }
                    return res;
                // Logs out on the server, clears the token and username, optionally wipes the
                // vault, and closes any game.
                case "logout":
                    api.Call("POST", "/api/logout", new Dictionary<string, object>(), 9000);
                    api.Token = ""; api.Username = "";
                    if (Json.Bool(a, "forget")) Vault.Forget(); // đăng xuất thủ công: không tự đăng nhập lại
                    BeginInvoke((Action)HideGame);
                    return Ok();
                case "api":  // chỉ đường dẫn trong danh sách cho phép; token gắn ở client
                    // Only the path before "?" is checked against the whitelist; the query passes
                    // through unchanged. Example: "/api/top?page=2" gives p0 "/api/top" and qs
                    // "?page=2".
                    string path = Json.Str(a, "path"), qs = "";
                    int q = path.IndexOf('?');
                    string p0 = q >= 0 ? path.Substring(0, q) : path;
                    if (q >= 0) qs = path.Substring(q);
                    if (!ApiWhitelist.Contains(p0))
                        return ApiClient.Err("forbidden", "Lệnh không được phép.");
                    var body2 = a.ContainsKey("body") ? a["body"] as Dictionary<string, object> : null;
                    // The method defaults to GET and is upper-cased; the body is sent only when it
                    // is an object.
                    return api.Call(Json.Str(a, "method", "GET").ToUpperInvariant(), p0 + qs, body2, 9000);
                // A non-numeric sid makes int.Parse throw; OnPanelMessage then replies with an
                // exception error.
                case "enter":  // panel: vào máy chủ đã chọn
                    string sid = Json.Str(a, "sid");
                    var er = api.Call("POST", "/api/enter", new Dictionary<string, object> { { "sid", int.Parse(sid) } }, 9000);
                    if (!Json.Bool(er, "ok")) return er;
                    string url = App.Play + (App.Play.Contains("?") ? "&" : "?") + Json.Str(er, "query");
                    // currentSid and the vault's last server change only after the server grants a
                    // ticket.
                    currentSid = sid;
                    Vault.SetLastSid(sid);
                    // The game opens later on the UI thread; this reply goes back as soon as it is
                    // scheduled.
                    BeginInvoke((Action)(async () => await ShowGame(url)));
                    return Ok();
                case "report":  // gửi báo lỗi người chơi (+ nhật ký tự đính kèm)
                    return SendReport(a);
                // Only the primary instance may start an update; a missing size is sent as 0, and
                // the "busy" result gets its own error code.
                case "update":
                    if (!App.Primary)
                        return ApiClient.Err("rejected", "Hãy cập nhật ở cửa sổ Ngọa Long " +
                            "mở đầu tiên (đóng các cửa sổ khác rồi mở lại).");
                    string uerr = Updater.Start(Json.Str(a, "version"), Json.Str(a, "url"),
                        Json.Str(a, "sha256"),
                        (long)Convert.ToDouble(a.ContainsKey("size") && a["size"] != null
                            ? a["size"] : 0),
                        Json.Str(a, "sig"));
                    if (uerr == "busy") return ApiClient.Err("busy", "Đang cập nhật.");
                    if (uerr != null) return ApiClient.Err("rejected", uerr);
                    return Ok();
                case "update_status":
                    return Ok(Updater.Status());
                case "res":
                    return Ok(ResCache.Status());
                // Dev builds only: opens an empty game page so the game-mode layout can be tried
                // without a ticket.
                case "devgame":  // dev: mở khung game trống để thử
                    if (!App.Dev) return ApiClient.Err("unknown_cmd", "Lệnh không hợp lệ: " + cmd);
                    BeginInvoke((Action)(async () =>
                    {
                        try { await ShowGame("about:blank"); } catch (Exception e) { App.Log("devgame: " + e.Message); }
                    }));
                    return Ok();
                // Closes the game and tells the panel it is back in full mode with the panel
                // collapsed.
                case "leave":  // game: thoát ra sảnh
                    BeginInvoke((Action)(() =>
                    {
                        HideGame();
                        PostEvent("mode", new Dictionary<string, object> {
                            { "mode", "full" }, { "collapsed", true }, { "fullscreen", fullscreen } });
                    }));
                    return Ok();
                // UI actions run on the UI thread after Ok has been returned; an unknown action is
                // silently ignored.
                case "ui":
                    string act = Json.Str(a, "action");
                    BeginInvoke((Action)(() =>
                    {
                        if (act == "fullscreen") ToggleFullscreen();
                        else if (act == "collapse") ToggleCollapse();
                        else if (act == "minimize") WindowState = FormWindowState.Minimized;
                        else if (act == "quit") Close();
                        else if (act == "extern") OpenExternal(Json.Str(a, "url"));
                        else if (act == "reload") Reload();
                        else if (act == "restart")
                        {
                            // The window closes only when Restart does not throw; otherwise it
                            // stays open and the panel gets a restartfail event.
                            try { Updater.Restart(); Close(); }
                            catch (Exception e) { App.Log("restart: " + e.Message); PostEvent("restartfail", new Dictionary<string, object> { { "msg", e.Message } }); }
                        }
                        else if (act == "clearcache") ClearCache();
                        else if (act == "theme") ApplyPanelTheme(
                            Json.Str(a, "bg"), Json.Str(a, "line"), Json.Str(a, "accent"), Json.Str(a, "metal"));
                        else if (act == "copy") CopyLink(Json.Str(a, "text"));
                    }));
                    return Ok();
                default:
                    return ApiClient.Err("unknown_cmd", "Lệnh không hợp lệ: " + cmd);
            }
        }

        /// <summary>
        /// Memory status buffer for GlobalMemoryStatusEx. dwLength must hold the struct size before
        /// the call, which MachineInfo sets, and the fields stay in the order the function expects.
        /// </summary>
        private struct MemStatus
        {
            public uint dwLength;
            public uint dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }

        /// <summary>
        /// Rectangle filled by DwmGetWindowAttribute in screen coordinates, read as left, top,
        /// right, bottom.
        /// </summary>
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
    }
}
