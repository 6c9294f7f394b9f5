/*
 * Holds the core of a game launcher. App supplies configuration, data paths and a rotating log
 * that masks ticket values. ApiClient sends JSON requests to the account server and keeps the
 * bearer token that Auth stores, while Vault remembers credentials with the password protected by
 * DPAPI for the current Windows user. Updater downloads a zip on a background thread, checks its
 * size, SHA-256 and ECDSA signature, and extracts it over the exe folder, moving replaced files
 * aside as .old so that CleanupOld can remove them after Restart. The drawing classes build
 * borderless tool windows: LayeredForm pushes whatever a subclass paints in Draw into a
 * per-pixel-alpha window, HandleForm and FrameForm paint metal-gradient shapes using Gfx, and
 * PanelForm clips an ordinary form to rounded corners.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;

namespace DorraVio
{
    /// <summary>
    /// Static settings shared by the whole process. Api and Play read launcher.json once, on first
    /// use, through Cfg.
    /// </summary>
    internal static class App
    {
        /// <summary>
        /// Sent as part of the User-Agent by ApiClient.Call and by Updater.Run.
        /// </summary>
        public const string Version = "1.22";
        /// <summary>
        /// Name of the request header that carries ClientKey on every account call and update
        /// download.
        /// </summary>
        public const string ClientHeader = "X-WLY-L";
        // Khoa cong khai dung de kiem chu ky ban cap nhat
        public const string UpdatePublicKey = "RUNTMSAAAADZEBuvjCQR/XdUcMFP+FHCottP/rd10LRwfa09lzVdlcpii9/WUbbgqZPgFwwuwI6ZlmQoINnyucJDJ6qF2ToP";
        const string DefaultApi = "https://game-api.example";
        /// <summary>
        /// Folder of the running program. launcher.json and the ui folder are read from here, and
        /// update zips extract into it.
        /// </summary>
        public static readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory;
        // Du lieu user o AppData; bien WLY_DATA_DIR ghi de (che do portable).
        public static readonly string DataDir = Environment.GetEnvironmentVariable("WLY_DATA_DIR")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorraVio3");
        /// <summary>
        /// Recomputed on every access, so it always follows BaseDir.
        /// </summary>
        public static string UiDir { get { return Path.Combine(BaseDir, "ui"); } }
        // Doc api/play tu launcher.json (ghi de duoc). Khong co se dung mac dinh.
        static Dictionary<string, object> cfg;
        public static string Api
        {
            get
            {
                string a = Cfg("api", DefaultApi);
                return (a.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? a : DefaultApi).TrimEnd('/');
            }
        }
        /// <summary>
        /// Defaults to Api plus "/", and a non-https value also falls back to that. Unlike Api, a
        /// configured value keeps its trailing slash.
        /// </summary>
        public static string Play { get { string p = Cfg("play", Api + "/"); return p.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? p : Api + "/"; } }
        /// <summary>
        /// Loads launcher.json only on the first call. A missing, unreadable or non-object file
        /// leaves an empty table, so every key returns its default, and the file is not read again.
        /// A JSON null counts as missing, and other values are returned through ToString.
        /// </summary>
        static string Cfg(string key, string def)
        {
            if ( cfg == null )
            {
                // The table is assigned before the read, so a failed load is not retried on later
                // calls.
                cfg = new Dictionary<string, object>();
                try
                {
                    string p = Path.Combine(BaseDir, "launcher.json");
                    if ( File.Exists(p) ) cfg = Json.Obj(File.ReadAllText(p, Encoding.UTF8));
                }
                catch { }
            }
            object v;
            return ( cfg.TryGetValue(key, out v) && v != null ) ? v.ToString() : def;
        }
        /// <summary>
        /// Sent under ClientHeader with every account-server request and every update download.
        /// </summary>
        public const string ClientKey = "<client-key>";
        // Che do phat trien
        public static bool Dev = false;
        public const int MaxWindows = 3;
        public static bool Primary = true;

        // An ticket (32 ky tu hex) truoc khi ghi log
        static readonly Regex TicketRx = new Regex(@"(ticket=)[0-9a-fA-F]{32}");

        /// <summary>
        /// Keeps the "ticket=" prefix through $1 and masks the 32 hex digits, then flattens line
        /// breaks so each log entry stays on one line. For example, "a\r\nb" becomes "a  | b": CR
        /// turns into a space, then LF turns into " | ". Null or empty input gives "".
        /// </summary>
        public static string Clean(string msg)
        {
            if ( string.IsNullOrEmpty(msg) ) return "";
            msg = TicketRx.Replace(msg, "$1***");
            // The replacements run only when a break is present, so most messages pass through
            // unchanged.
            bool hasCr = msg.IndexOf('\r') >= 0, hasLf = msg.IndexOf('\n') >= 0;
            return hasCr || hasLf ? msg.Replace("\r", " ").Replace("\n", " | ") : msg;
        }

        // Log den 512 KB roi xoay qua launcher.old.log
        public static void Log(string msg)
        {
            // Every failure is swallowed, so logging never throws into the caller. The size check
            // runs before the append, so the file can grow past 512 KB by one entry before it
            // rotates.
            try
            {
                Directory.CreateDirectory(DataDir);
                string p = Path.Combine(DataDir, "launcher.log");
                // Only one older generation is kept, and any previous launcher.old.log is deleted
                // first.
                if ( File.Exists(p) && new FileInfo(p).Length > 524288 )
                {
                    string old = Path.Combine(DataDir, "launcher.old.log");
                    if ( File.Exists(old) ) File.Delete(old);
                    File.Move(p, old);
                }
                File.AppendAllText(p, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + Clean(msg) + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
        }
    }

    // JSON nong: object -> Dictionary<string,object>, mang -> object[]
    internal static class Json
    {
        /// <summary>
        /// One shared serializer that allows up to 8 MiB of JSON text.
        /// </summary>
        static readonly JavaScriptSerializer S = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 };
        public static string To(object o) { return S.Serialize(o); }
        /// <summary>
        /// Blank input gives an empty table, and so does valid JSON whose root is not an object,
        /// such as an array or a number. Malformed text throws, which is why ApiClient.Call catches
        /// ArgumentException around this call.
        /// </summary>
        public static Dictionary<string, object> Obj(string s)
        {
            if ( string.IsNullOrWhiteSpace(s) ) return new Dictionary<string, object>();
            return S.DeserializeObject(s) as Dictionary<string, object> ?? new Dictionary<string, object>();
        }
        /// <summary>
        /// A null table, a missing key or a null value gives def. Any other value goes through
        /// Convert.ToString, so numbers and booleans come back as text.
        /// </summary>
        public static string Str(Dictionary<string, object> d, string k, string def = "")
        {
            object v;
            return ( d == null || !d.TryGetValue(k, out v) || v == null ) ? def : Convert.ToString(v);
        }
        /// <summary>
        /// Accepts a real boolean or the string "true" in any letter case. Everything else,
        /// including the number 1, gives false.
        /// </summary>
        public static bool Bool(Dictionary<string, object> d, string k)
        {
            object v;
            if ( d == null || !d.TryGetValue(k, out v) || v == null ) return false;
            if ( v is bool ) return (bool)v;
            return string.Equals(v.ToString(), "true", StringComparison.OrdinalIgnoreCase);
        }
    }

    // API may chu tai khoan qua HttpWebRequest
    internal class ApiClient
    {
        /// <summary>
        /// Session state. An empty Token means no Authorization header is sent. Auth sets both
        /// fields, and Call clears both on a 401 "unauthorized" reply.
        /// </summary>
        public string Token = "", Username = "";

        /// <summary>
        /// Every dictionary this returns has an "ok" key. It is either the server's own JSON,
        /// passed through when it contains "ok", or an Err result with a Vietnamese user message.
        /// For example, a 502 with an HTML body fails to parse, becomes an empty table, has no "ok"
        /// and so turns into "server_busy". A 404 with the same body turns into "bad_response".
        /// </summary>
        public Dictionary<string, object> Call(string method, string path, Dictionary<string, object> body, int timeoutMs = 9000)
        {
            // Api has no trailing slash, so "login" and "/login" both give Api + "/login".
            var req = (HttpWebRequest)WebRequest.Create(App.Api + (path.StartsWith("/") ? path : "/" + path));
            req.Method = method;
            // Timeout limits getting the request stream and the response. ReadWriteTimeout limits
            // reading and writing the body. Both use the same value, 9 s by default.
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            req.Accept = "application/json";
            req.UserAgent = "DorraVio-Launcher/" + App.Version;
            req.Headers[App.ClientHeader] = App.ClientKey;
            req.Proxy = null; // HTTPS truc tiep, bo qua proxy trinh duyet
            // rieng nhom ket noi: tai cap nhat cham khong nen lam nguoi dung phai cho dang nhap
            req.ConnectionGroupName = "api";
            // Sent only while a session token is held.
            if ( Token.Length > 0 ) req.Headers["Authorization"] = "Bearer " + Token;
            string text;
            int status = 0;
            try
            {
                // A GET never sends a body, even when one is given.
                if ( body != null && method != "GET" )
                {
                    byte[] data = Encoding.UTF8.GetBytes(Json.To(body));
                    req.ContentType = "application/json";
                    req.ContentLength = data.Length;
                    using ( Stream st = req.GetRequestStream() ) st.Write(data, 0, data.Length);
                }
                // GetResponse throws WebException for non-success statuses. The catch below still
                // reads the error body and its status.
                using ( var resp = (HttpWebResponse)req.GetResponse() )
                {
                    status = (int)resp.StatusCode;
                    text = new StreamReader(resp.GetResponseStream(), Encoding.UTF8).ReadToEnd();
                }
            }
            catch ( WebException e )
            {
                // No HTTP response at all, for example on a DNS failure, a refused connection or a
                // timeout, is reported as a "network" error.
                var hr = e.Response as HttpWebResponse;
                if ( hr == null ) return Err("network", "Không kết nối được máy chủ tài khoản. Kiểm tra mạng rồi thử lại.");
                status = (int)hr.StatusCode;
                // An error body cut off midway is read as none, so the status alone decides below.
                try { using ( hr ) text = new StreamReader(hr.GetResponseStream(), Encoding.UTF8).ReadToEnd(); }
                catch ( IOException ) { text = ""; }
            }
            catch ( IOException )
            {
                // The connection dropped or stalled while the body was read, after the headers came.
                return Err("network", "Không kết nối được máy chủ tài khoản. Kiểm tra mạng rồi thử lại.");
            }
            Dictionary<string, object> d;
            // An HTML or other non-JSON body makes Json.Obj throw ArgumentException. It is treated
            // as empty so that the status check below decides the result.
            try { d = Json.Obj(text); }
            catch ( ArgumentException ) { d = new Dictionary<string, object>(); }
            // Server JSON that carries "ok" is returned as is, even on error statuses, so the
            // server's own code and msg reach the caller.
            if ( !d.ContainsKey("ok") )
                d = status >= 500 || status == 403 || status == 429
                    ? Err("server_busy", "Máy chủ đang bận hoặc bảo trì (mã " + status + "). Vui lòng thử lại sau ít phút.")
                    : Err("bad_response", "Máy chủ trả dữ liệu không hợp lệ (HTTP " + status + ").");
            // Token het han hoac bi thu hoi: xoa phien hien tai
            if ( status == 401 && Json.Str(d, "code", "") == "unauthorized" )
            {
                // Both fields are cleared only for status 401 with code "unauthorized". A 401
                // whose body had no "ok" was replaced by a "bad_response" Err above, so it leaves
                // the session in place.
                Token = "";
                Username = "";
            }
            return d;
        }
        /// <summary>
        /// Same shape as a server reply: ok false, a machine code and a message for the user.
        /// </summary>
        public static Dictionary<string, object> Err(string code, string msg)
        {
            return new Dictionary<string, object> { { "ok", false }, { "code", code }, { "msg", msg } };
        }

        /// <summary>
        /// Posts credentials with a 9 s limit. On an ok reply that carries a token, it stores the
        /// token and the username from the nested "user" object. A missing or non-object "user"
        /// gives an empty Username. The token is then removed, so the returned dictionary no longer
        /// carries it.
        /// </summary>
        public Dictionary<string, object> Auth(string path, Dictionary<string, object> body)
        {
            var d = Call("POST", path, body, 9000);
            if ( Json.Bool(d, "ok") && d.ContainsKey("token") )
            {
                Token = Json.Str(d, "token", "");
                var u = d.ContainsKey("user") ? d["user"] as Dictionary<string, object> : null;
                Username = Json.Str(u, "username", "");
                d.Remove("token");
            }
            return d;
        }
    }

    // Ghi nho tai khoan tren may nay: mat khau ma hoa bang DPAPI (gan user Windows)
    internal static class Vault
    {
        /// <summary>
        /// account.json under DataDir. Save, Load, Forget and SetLastSid all use this one file.
        /// </summary>
        static string FilePath { get { return Path.Combine(App.DataDir, "account.json"); } }

        /// <summary>
        /// A missing, unreadable or malformed file gives an empty table. SetLastSid relies on that
        /// to mean nothing is saved.
        /// </summary>
        public static Dictionary<string, object> Load()
        {
            try
            {
                return File.Exists(FilePath) ? Json.Obj(File.ReadAllText(FilePath, Encoding.UTF8)) : new Dictionary<string, object>();
            }
            catch { return new Dictionary<string, object>(); }
        }
        /// <summary>
        /// Overwrites the whole record. Unlike Load, I/O errors propagate to the caller, and a null
        /// pass throws from GetBytes. The password is protected with DPAPI for the current Windows
        /// user, using fixed entropy bytes, and then base64-encoded so it fits in JSON.
        /// </summary>
        public static void Save(string user, string pass, bool auto, string lastSid)
        {
            Directory.CreateDirectory(App.DataDir);
            // These entropy bytes must match the ones in Password, or decryption fails.
            string p = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(pass), Encoding.UTF8.GetBytes("DorraVio3"), DataProtectionScope.CurrentUser));
            var outp = new Dictionary<string, object> { { "user", user }, { "pass", p }, { "auto", auto }, { "sid", lastSid } };
            File.WriteAllText(FilePath, Json.To(outp), Encoding.UTF8);
        }
        /// <summary>
        /// Returns "" when no password is stored, when the base64 is bad, or when DPAPI cannot
        /// decrypt it, for example for another Windows user. Callers cannot tell these cases apart.
        /// </summary>
        public static string Password(Dictionary<string, object> saved)
        {
            try
            {
                string p = Json.Str(saved, "pass", "");
                if ( p.Length == 0 ) return "";
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(p), Encoding.UTF8.GetBytes("DorraVio3"), DataProtectionScope.CurrentUser));
            }
            catch { return ""; }
        }
        /// <summary>
        /// Removes the saved record. Any failure is ignored.
        /// </summary>
        public static void Forget()
        {
            try { if ( File.Exists(FilePath) ) File.Delete(FilePath); }
            catch { }
        }
        /// <summary>
        /// Updates only an existing, readable record and leaves its other fields, including the
        /// protected password, as they were. With nothing saved it does nothing, so it never
        /// creates a file that holds only a sid.
        /// </summary>
        public static void SetLastSid(string sid)
        {
            var d = Load();
            if ( d.Count == 0 ) return;
            d["sid"] = sid;
            try { File.WriteAllText(FilePath, Json.To(d), Encoding.UTF8); }
            catch { }
        }
    }

    // Tu cap nhat: tai goi zip da ky, kiem kich thuoc, SHA-256 va chu ky roi giai nen de len thu muc exe
    internal static class Updater
    {
        /// <summary>
        /// Guards worker, state, version, msg and total. got is updated without the lock through
        /// Interlocked and read with Interlocked.Read.
        /// </summary>
        static readonly object gate = new object();
        /// <summary>
        /// At most one live update thread; Start refuses while it runs.
        /// </summary>
        static Thread worker;
        /// <summary>
        /// state moves from idle to download, then verify, then ready or error. msg carries the
        /// error text.
        /// </summary>
        static string state = "idle", version = "", msg = "";
        /// <summary>
        /// Bytes received so far and bytes expected, for progress.
        /// </summary>
        static long got, total;

        // null: da bat dau; "busy": dang cap nhat; con lai: ly do tu choi
        public static string Start(string ver, string url, string sha256, long size, string sig)
        {
            // Checking and launching under one lock stops two concurrent Start calls from both
            // creating a worker. A finished run, whether ready or error, may be replaced by a new
            // Start. Only the URL form, the hash form, the size and the presence of a signature
            // are checked here; the signature itself is checked after download.
            lock ( gate )
            {
                if ( worker != null && worker.IsAlive ) return "busy";
                Uri u;
                if ( !Uri.TryCreate(url, UriKind.Absolute, out u) || u.Scheme != Uri.UriSchemeHttps ) return "Địa chỉ tải bản cập nhật phải là https.";
                if ( sha256 == null || !Regex.IsMatch(sha256, "^[0-9a-fA-F]{64}$") ) return "Mã SHA-256 của bản cập nhật không hợp lệ.";
                if ( size <= 0 ) return "Kích thước bản cập nhật không hợp lệ.";
                if ( string.IsNullOrEmpty(sig) ) return "Bản cập nhật thiếu chữ ký.";
                // Progress is reset before the thread starts, so a Status call after Start shows
                // the new run from zero.
                state = "download"; version = ver ?? ""; msg = ""; got = 0; total = size;
                // Lower-cased to match the lower-case hex that Run builds from the computed hash.
                string want = sha256.ToLowerInvariant();
                // A background thread, so an unfinished download does not keep the process alive.
                worker = new Thread(() => Run(u, want, size, sig)) { IsBackground = true, Name = "updater" };
                worker.Start();
                return null;
            }
        }

        /// <summary>
        /// Snapshot for progress display, taken under the lock so its fields agree with each other.
        /// </summary>
        public static Dictionary<string, object> Status()
        {
            lock ( gate ) return new Dictionary<string, object> { { "state", state }, { "version", version }, { "got", Interlocked.Read(ref got) }, { "total", total }, { "msg", msg } };
        }

        static void Set(string st, string m) { lock ( gate ) { state = st; msg = m; } }

        static void Run(Uri url, string sha, long size, string sig)
        {
            string file = Path.Combine(App.DataDir, "update.zip");
            try
            {
                Directory.CreateDirectory(App.DataDir);
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Proxy = null;
                req.Timeout = 30000;
                req.ReadWriteTimeout = 30000;
                req.UserAgent = "DorraVio-Launcher/" + App.Version;
                req.Headers[App.ClientHeader] = App.ClientKey;
                byte[] hash;
                using ( var resp = req.GetResponse() )
                using ( Stream s = resp.GetResponseStream() )
                using ( var fs = File.Create(file) )
                using ( SHA256 h = SHA256.Create() )
                {
                    // Each 80 KB chunk is written, hashed and counted.
                    var buf = new byte[81920];
                    int n;
                    while ( ( n = s.Read(buf, 0, buf.Length) ) > 0 )
                    {
                        fs.Write(buf, 0, n);
                        // A null output buffer means the chunk only feeds the hash.
                        h.TransformBlock(buf, 0, n, null, 0);
                        Interlocked.Add(ref got, n);
                    }
                    // The empty final block completes the digest; h.Hash is valid only after this.
                    h.TransformFinalBlock(buf, 0, 0);
                    hash = h.Hash;
                }
                // Reached once the response and file streams are closed.
                Set("verify", "");
                // The count must match exactly. For example, receiving 1000 bytes for a declared
                // 1024 fails with "1000/1024".
                if ( got != size ) throw new InvalidDataException("Kích thước tệp tải về không khớp (" + got + "/" + size + " byte).");
                // BitConverter gives "AB-CD-…". Removing the dashes and lower-casing gives a form
                // comparable with want.
                if ( BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant() != sha ) throw new InvalidDataException("Mã SHA-256 của tệp tải về không khớp.");
                // The signature covers the 32-byte SHA-256 digest, which ECDSA verification takes
                // directly.
                if ( !SignatureOk(hash, sig) ) throw new InvalidDataException("Chữ ký bản cập nhật không hợp lệ.");
                Extract(file);
                Set("ready", "");
                // version is the one Start recorded for this run.
                App.Log("update " + version + ": sẵn sàng, chờ khởi động lại");
            }
            catch ( Exception e )
            {
                App.Log("update: " + e.Message);
                Set("error", e.Message);
            }
        }

        // sig: chu ky ECDSA P-256/SHA-256 dang r||s (64 byte, base64); khoa la ECCPUBLICBLOB cua CNG
        static bool SignatureOk(byte[] hash, string sig)
        {
            // The signature is 64 bytes, r then s. The key blob is 72 bytes: a 4-byte magic, a
            // little-endian length of 32, then X and Y.
            byte[] s, k = Convert.FromBase64String(App.UpdatePublicKey);
            // Malformed base64 counts as a bad signature instead of an exception, so Run reports
            // the signature message.
            try { s = Convert.FromBase64String(sig); }
            catch ( FormatException ) { return false; }
            // "ECS1", do dai khoa 32 (little-endian), roi X va Y
            if ( s.Length != 64 || k.Length != 72 || Encoding.ASCII.GetString(k, 0, 4) != "ECS1" || BitConverter.ToInt32(k, 4) != 32 ) return false;
            // P-256 domain parameters from BouncyCastle's named-curve table.
            X9ECParameters p = ECNamedCurveTable.GetByName("P-256");
            // Sign 1 reads the bytes as unsigned big-endian. X is bytes 8–39 and Y is bytes 40–71,
            // which fills exactly the 72 bytes required above.
            var q = p.Curve.CreatePoint(new BigInteger(1, k, 8, 32), new BigInteger(1, k, 40, 32));
            // Init(false, …) sets the signer to verify. r is bytes 0–31 and s is bytes 32–63 of
            // the signature.
            var v = new ECDsaSigner();
            v.Init(false, new ECPublicKeyParameters(q, new ECDomainParameters(p.Curve, p.G, p.N, p.H)));
            return v.VerifySignature(hash, new BigInteger(1, s, 0, 32), new BigInteger(1, s, 32, 32));
        }

        // Tep dang chay khong ghi de duoc nhung doi ten duoc: cat sang NAME.old, CleanupOld xoa sau
        static void Extract(string zip)
        {
            // Each entry path is joined to BaseDir. An existing target is renamed to .old before
            // extraction, and only one such generation is kept.
            using ( ZipArchive za = ZipFile.OpenRead(zip) )
                foreach ( ZipArchiveEntry en in za.Entries )
                {
                    string dst = Path.Combine(App.BaseDir, en.FullName);
                    // Directory entries have an empty Name because their FullName ends in a slash.
                    if ( en.Name.Length == 0 ) { Directory.CreateDirectory(dst); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(dst));
                    if ( File.Exists(dst) )
                    {
                        if ( File.Exists(dst + ".old") ) File.Delete(dst + ".old");
                        File.Move(dst, dst + ".old");
                    }
                    // ExtractToFile without the overwrite flag throws if dst exists, which the
                    // rename above prevents.
                    en.ExtractToFile(dst);
                }
        }

        // Chay lai exe voi --after-update; Main cua ban moi cho tien trinh nay thoat. Nem loi neu khong chay duoc.
        public static void Restart()
        {
            // UseShellExecute false starts the exe directly. The current process keeps running;
            // exiting is left to the caller.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Application.ExecutablePath, "--after-update") { UseShellExecute = false });
        }

        // Xoa cac tep *.old do lan cap nhat truoc de lai; tep con dang dung thi bo qua
        public static void CleanupOld()
        {
            // Searches the whole BaseDir tree. A file that is still locked throws IOException or
            // UnauthorizedAccessException, is skipped, and is tried again on the next cleanup. A
            // failure while listing files is only logged.
            try
            {
                foreach ( string f in Directory.GetFiles(App.BaseDir, "*.old", SearchOption.AllDirectories) )
                {
                    try { File.Delete(f); }
                    catch ( IOException ) { }
                    catch ( UnauthorizedAccessException ) { }
                }
            }
            catch ( Exception e ) { App.Log("cleanup: " + e.Message); }
        }
    }

    // Chat lieu kim loai: vang/bach kim/titan/titan toi
    internal static class Gfx
    {
        /// <summary>
        /// Color.FromArgb on a plain 0xRRGGBB value gives alpha 0, because the top byte is zero, so
        /// the alpha is forced to 255 here.
        /// </summary>
        static Color C(int rgb) { return Color.FromArgb(255, Color.FromArgb(rgb)); }

        /// <summary>
        /// Six stops per material. The first and last stops also serve as the brush's start and end
        /// colours in Metal.
        /// </summary>
        static readonly Color[] GoldStops = { C(0xC3A06A), C(0xEFDCB4), C(0xD6B985), C(0xF7EBD1), C(0xC9A774), C(0xB39060) };
        static readonly Color[] PlatStops = { C(0xAAB1B8), C(0xEDF0F3), C(0xC8CDD2), C(0xF8F9FA), C(0xB9BFC5), C(0xA1A8AF) };
        static readonly Color[] TiStops = { C(0xA7ABAF), C(0xECEEF0), C(0xC3C6CA), C(0xF9FAFA), C(0xB0B4B8), C(0x94989D) };
        static readonly Color[] TiDarkStops = { C(0x4B5260), C(0xB9C0CC), C(0x6A7282), C(0xD6DBE3), C(0x5A6272), C(0x3E4452) };

        /// <summary>
        /// Unknown kinds fall back to gold. The rectangle grows by 1 px on each side so that edge
        /// pixels lie inside the gradient. Stops are evenly spaced, so six stops sit at 0, 0.2,
        /// 0.4, 0.6, 0.8 and 1. The caller disposes the brush.
        /// </summary>
        public static LinearGradientBrush Metal(RectangleF r, string kind)
        {
            Color[] st = kind == "platinum" ? PlatStops : kind == "titanium" ? TiStops : kind == "titanium-dark" ? TiDarkStops : GoldStops;
            var lb = new LinearGradientBrush(new RectangleF(r.X - 1, r.Y - 1, r.Width + 2, r.Height + 2), st[0], st[st.Length - 1], 70f);
            var pos = new float[st.Length];
            for ( int i = 0; i < pos.Length; i++ ) pos[i] = i / (float)( pos.Length - 1 );
            lb.InterpolationColors = new ColorBlend { Colors = st, Positions = pos };
            return lb;
        }

        /// <summary>
        /// Interpolates each channel linearly and truncates the result. t = 0 gives a, t = 1 gives
        /// b, and the result is always opaque. For example, (22,38,28) toward white at 0.12 gives
        /// (49,64,55).
        /// </summary>
        public static Color Blend(Color a, Color b, double t)
        {
            return Color.FromArgb((int)( a.R + ( b.R - a.R ) * t ), (int)( a.G + ( b.G - a.G ) * t ), (int)( a.B + ( b.B - a.B ) * t ));
        }

        // hinh chu nhat bo tron goc; rl = ban kinh goc trai, rr = goc phai
        public static GraphicsPath Round(RectangleF r, float rl, float rr)
        {
            // Radii are clamped to between 0 and half the shorter side, so a 20×60 rectangle asked
            // for rl 30 gets 10, a full half-circle. Corners are added clockwise from top-left. A
            // zero radius adds a one-point line at the exact corner, so the edges joining the
            // figure meet in a square corner.
            var p = new GraphicsPath();
            float m = Math.Min(r.Width / 2f, r.Height / 2f);
            rl = Math.Max(0f, Math.Min(rl, m));
            rr = Math.Max(0f, Math.Min(rr, m));
            if ( rl > 0 ) p.AddArc(r.Left, r.Top, rl * 2, rl * 2, 180, 90); else p.AddLine(r.Left, r.Top, r.Left, r.Top);
            if ( rr > 0 ) p.AddArc(r.Right - rr * 2, r.Top, rr * 2, rr * 2, 270, 90); else p.AddLine(r.Right, r.Top, r.Right, r.Top);
            if ( rr > 0 ) p.AddArc(r.Right - rr * 2, r.Bottom - rr * 2, rr * 2, rr * 2, 0, 90); else p.AddLine(r.Right, r.Bottom, r.Right, r.Bottom);
            if ( rl > 0 ) p.AddArc(r.Left, r.Bottom - rl * 2, rl * 2, rl * 2, 90, 90); else p.AddLine(r.Left, r.Bottom, r.Left, r.Bottom);
            p.CloseFigure();
            return p;
        }
    }

    // Cua so alpha-per-pixel qua UpdateLayeredWindow
    internal class LayeredForm : Form
    {
        /// <summary>
        /// When true, the window gets the transparent extended style and mouse input passes through
        /// to what lies beneath.
        /// </summary>
        readonly bool clickThrough;
        public int SliceWidth = 0; // >0: ve bitmap day du mot lan roi cat ngang theo chieu rong

        /// <summary>
        /// GDI handles for slice mode: full holds the image drawn at SliceWidth, and work holds the
        /// composed result. They belong to this form and are released only by FreeSlices.
        /// </summary>
        nint fullDC, fullBmp, fullOld, workDC, workBmp, workOld;
        /// <summary>
        /// Size that the full bitmap was built at; Empty when none exists.
        /// </summary>
        Size fullSize;

        public LayeredForm(bool clickThrough)
        {
            this.clickThrough = clickThrough;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
        }

        /// <summary>
        /// Showing the window does not take focus from the active one.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }

        /// <summary>
        /// The layered style is what lets UpdateLayeredWindow supply the window's pixels and alpha.
        /// The other two styles keep the window from activating and out of Alt+Tab.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= 0x08000000 | 0x00080000 | 0x00000080; // NOACTIVATE | LAYERED | TOOLWINDOW
                if ( clickThrough ) cp.ExStyle |= 0x00000020; // TRANSPARENT
                return cp;
            }
        }

        /// <summary>
        /// Subclasses paint into a cleared 32bpp bitmap of w×h, where untouched pixels stay fully
        /// transparent. The base class paints nothing.
        /// </summary>
        protected virtual void Draw(Graphics g, int w, int h)
        {
        }

        /// <summary>
        /// When set, the next Place repaints instead of only moving. drawn records the size of the
        /// last pushed image and is Empty until the first Place.
        /// </summary>
        bool dirty = true;
        Size drawn = Size.Empty;

        /// <summary>
        /// Only sets the flag; nothing changes on screen until the next Place.
        /// </summary>
        public void MarkDirty() { dirty = true; }

        /// <summary>
        /// Repaints now at the current Location with the last size. Before the first Place, drawn
        /// is empty and nothing happens.
        /// </summary>
        public void Redraw()
        {
            dirty = true;
            if ( IsHandleCreated && drawn.Width > 0 ) Place(new Rectangle(Location, drawn));
        }

        // dat vi tri/kich thuoc; chi ve lai khi can
        public void Place(Rectangle r)
        {
            // A zero or negative size is ignored and the previous image stays.
            if ( r.Width <= 0 || r.Height <= 0 ) return;
            // UpdateLayeredWindow needs Handle, so the handle is created before any push.
            if ( !IsHandleCreated ) CreateHandle();
            // Khong dirty & cung kich thuoc → chi di chuyen
            if ( !dirty && r.Size == drawn ) { if ( Location != r.Location ) Location = r.Location; return; }
            // SliceWidth>0: ve bitmap day du 1 LAN roi cat ngang
            if ( SliceWidth > 0 && r.Width <= SliceWidth ) { PlaceSliced(r); return; }
            // A new bitmap is drawn at the full target size on every repaint outside slice mode.
            using ( var bmp = new Bitmap(r.Width, r.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb) )
            {
                using ( var g = Graphics.FromImage(bmp) )
                {
                    g.Clear(Color.Transparent);
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    g.CompositingQuality = CompositingQuality.HighQuality;
                    Draw(g, r.Width, r.Height);
                }
                // Push also moves the window to r.Location and resizes it to the bitmap.
                Push(bmp, r.Location);
            }
            drawn = r.Size;
            dirty = false;
        }

        [DllImport("gdi32.dll")]
        static extern bool BitBlt(nint hdc, int x, int y, int cx, int cy, nint hdcSrc, int x1, int y1, int rop);
        /// <summary>
        /// Pack 1 gives the four-byte layout that UpdateLayeredWindow expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct BLENDFUNCTION { public byte BlendOp, BlendFlags, SourceConstantAlpha, AlphaFormat; }
        [DllImport("user32.dll")]
        static extern bool UpdateLayeredWindow(nint hwnd, nint hdcDst, ref POINT pptDst, ref SIZE psize, nint hdcSrc, ref POINT pprSrc, int crKey, ref BLENDFUNCTION pblend, int dwFlags);
        [DllImport("user32.dll")] static extern nint GetDC(nint hWnd);
        [DllImport("user32.dll")] static extern int ReleaseDC(nint hWnd, nint hDC);
        [DllImport("gdi32.dll")] static extern nint CreateCompatibleDC(nint hDC);
        [DllImport("gdi32.dll")] static extern bool DeleteDC(nint hdc);
        [DllImport("gdi32.dll")] static extern nint SelectObject(nint hDC, nint hObject);
        [DllImport("gdi32.dll")] static extern bool DeleteObject(nint hObject);
        [StructLayout(LayoutKind.Sequential)] struct POINT { public int x, y; }
        [StructLayout(LayoutKind.Sequential)] struct SIZE { public int cx, cy; }

        public int SliceEdge = 34; // ban kinh goc cua vien nut (de giu bo tron khi cat ngang)

        /// <summary>
        /// Builds the image from three strips of the full SliceWidth-wide drawing. For SliceWidth
        /// 300, W 200 and SliceEdge 34: D is 34, columns 0–33 and 34–165 come from the same
        /// columns, and 166–199 come from 266–299. For W 50, D is 25, there is no middle strip, and
        /// the right half comes from 275–299.
        /// </summary>
        void PlaceSliced(Rectangle r)
        {
            int SW = SliceWidth;
            int W = r.Width, H = r.Height;
            // Changing only the width reuses the full bitmap. It is redrawn only when dirty, or
            // when the slice width or the height differs.
            if ( dirty || fullSize.Width != SW || fullSize.Height != H ) BuildSlices(SW, H);
            int D = Math.Min(SliceEdge, W / 2);
            BitBlt(workDC, 0, 0, D, H, fullDC, 0, 0, 0x00CC0020);                       // trai (cap bo tron)
            if ( W - 2 * D > 0 ) BitBlt(workDC, D, 0, W - 2 * D, H, fullDC, D, 0, 0x00CC0020); // giua (gradient ngang)
            BitBlt(workDC, W - D, 0, D, H, fullDC, SW - D, 0, 0x00CC0020);               // phai
            nint screen = GetDC(IntPtr.Zero);
            try
            {
                var sz = new SIZE { cx = W, cy = H };
                POINT src = new POINT();
                var pos = new POINT { x = r.X, y = r.Y };
                var blend = new BLENDFUNCTION { BlendOp = 0, SourceConstantAlpha = 255, AlphaFormat = 1 };
                // The source origin is 0,0 in workDC, and only the W×H corner of the wider work
                // bitmap is shown.
                UpdateLayeredWindow(Handle, screen, ref pos, ref sz, workDC, ref src, 0, ref blend, 0x2);
            }
            finally { ReleaseDC(IntPtr.Zero, screen); }
            drawn = r.Size; dirty = false;
        }

        /// <summary>
        /// Renders Draw once at width W into a GDI bitmap and creates a blank work bitmap of the
        /// same size, each selected into its own memory DC. The bitmaps originally selected are
        /// saved so FreeSlices can restore them.
        /// </summary>
        void BuildSlices(int W, int H)
        {
            FreeSlices();
            nint screen = GetDC(IntPtr.Zero);
            try
            {
                using ( var b = new Bitmap(W, H, System.Drawing.Imaging.PixelFormat.Format32bppArgb) )
                {
                    using ( var g = Graphics.FromImage(b) )
                    {
                        g.Clear(Color.Transparent);
                        g.SmoothingMode = SmoothingMode.AntiAlias;
                        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                        g.CompositingQuality = CompositingQuality.HighQuality;
                        Draw(g, W, H);
                    }
                    // The managed bitmap is disposed when the using ends; its GDI copy remains in
                    // fullBmp.
                    fullBmp = b.GetHbitmap(Color.FromArgb(0));
                }
                using ( var b = new Bitmap(W, H, System.Drawing.Imaging.PixelFormat.Format32bppArgb) )
                    workBmp = b.GetHbitmap(Color.FromArgb(0));
                fullDC = CreateCompatibleDC(screen);
                fullOld = SelectObject(fullDC, fullBmp);
                workDC = CreateCompatibleDC(screen);
                workOld = SelectObject(workDC, workBmp);
                fullSize = new Size(W, H);
            }
            finally { ReleaseDC(IntPtr.Zero, screen); }
        }

        /// <summary>
        /// Selects the original bitmaps back before deleting the DCs, then deletes the bitmaps.
        /// Zero handles are skipped, so repeated calls are harmless.
        /// </summary>
        void FreeSlices()
        {
            if ( fullDC != IntPtr.Zero ) { SelectObject(fullDC, fullOld); DeleteDC(fullDC); fullDC = IntPtr.Zero; }
            if ( workDC != IntPtr.Zero ) { SelectObject(workDC, workOld); DeleteDC(workDC); workDC = IntPtr.Zero; }
            if ( fullBmp != IntPtr.Zero ) { DeleteObject(fullBmp); fullBmp = IntPtr.Zero; }
            if ( workBmp != IntPtr.Zero ) { DeleteObject(workBmp); workBmp = IntPtr.Zero; }
            fullSize = Size.Empty;
        }

        protected override void Dispose(bool disposing) { FreeSlices(); base.Dispose(disposing); } // giai phong GDI

        /// <summary>
        /// Creates a temporary DC and GDI bitmap for one push and releases them in the finally
        /// block, in reverse order of creation.
        /// </summary>
        void Push(Bitmap bmp, Point pos)
        {
            nint screen = GetDC(IntPtr.Zero);
            nint mem = CreateCompatibleDC(screen);
            nint hBmp = IntPtr.Zero, old = IntPtr.Zero;
            try
            {
                hBmp = bmp.GetHbitmap(Color.FromArgb(0));
                old = SelectObject(mem, hBmp);
                var sz = new SIZE { cx = bmp.Width, cy = bmp.Height };
                POINT src = new POINT();
                POINT dst = new POINT { x = pos.X, y = pos.Y };
                BLENDFUNCTION blend = new BLENDFUNCTION { BlendOp = 0, SourceConstantAlpha = 255, AlphaFormat = 1 };
                UpdateLayeredWindow(Handle, screen, ref dst, ref sz, mem, ref src, 0, ref blend, 0x2);
            }
            finally
            {
                // The bitmap is deselected first, because GDI will not delete a bitmap that is
                // still selected into a DC.
                if ( old != IntPtr.Zero ) SelectObject(mem, old);
                if ( hBmp != IntPtr.Zero ) DeleteObject(hBmp);
                DeleteDC(mem);
                ReleaseDC(IntPtr.Zero, screen);
            }
        }
    }

    // Nut keo kim loai co mui ten
    internal class HandleForm : LayeredForm
    {
        /// <summary>
        /// Set on mouse enter and leave, each of which repaints at once through Redraw.
        /// </summary>
        bool hover;
        /// <summary>
        /// Passes false so that, unlike FrameForm, this window receives mouse input.
        /// </summary>
        public HandleForm() : base(false)
        {
            Cursor = Cursors.Hand;
        }
        /// <summary>
        /// Setting these colour fields does not mark the form dirty; a repaint needs MarkDirty or
        /// Redraw.
        /// </summary>
        public Color Fill = Color.FromArgb(22, 38, 28);
        public Color Border = Color.FromArgb(46, 74, 54);
        public Color Accent = Color.FromArgb(63, 191, 106);
        public string Metal = "gold";

        bool open;
        /// <summary>
        /// Marks dirty only on a real change; the arrow flips on the next Place.
        /// </summary>
        public bool Open
        {
            get { return open; }
            set { if ( open != value ) { open = value; MarkDirty(); } }
        }

        protected override void OnMouseEnter(EventArgs e) { hover = true; Redraw(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Redraw(); base.OnMouseLeave(e); }

        /// <summary>
        /// Treats the fill as light when its brightness is above 0.5, which changes how strongly
        /// the gradient lightens at the top and darkens at the bottom. Hover tints both ends 22%
        /// toward Accent. The left radius is half the width, so after clamping the left end is
        /// fully round while the right side stays square, and a 2 px metal stroke outlines it.
        /// </summary>
        protected override void Draw(Graphics g, int W, int H)
        {
            bool light = Fill.GetBrightness() > 0.5f;
            // The inset keeps the 2 px stroke inside the bitmap.
            var r = new RectangleF(1, 1, W - 1.5f, H - 2f);
            using ( GraphicsPath p = Gfx.Round(r, r.Width / 2f, 0f) )
            {
                Color top = Gfx.Blend(Fill, Color.White, light ? 0.55 : 0.12);
                Color bot = Gfx.Blend(Fill, Color.Black, light ? 0.06 : 0.25);
                if ( hover ) { top = Gfx.Blend(top, Accent, 0.22); bot = Gfx.Blend(bot, Accent, 0.22); }
                using ( var bf = new LinearGradientBrush(new RectangleF(0, 0, W, H), top, bot, 90f) )
                    g.FillPath(bf, p);
                using ( var metal = Gfx.Metal(r, Metal) )
                using ( var pen = new Pen(metal, 2f) { LineJoin = LineJoin.Round } )
                    g.DrawPath(pen, p);
            }
            // mui ten: ">" khi dong, "<" khi mo
            float cx = W / 2f + 0.5f, cy = H / 2f;
            float ah = 3f, av = 6f;
            // Flips the chevron horizontally. When closed, the points are (cx−3, cy−6), (cx+3, cy)
            // and (cx−3, cy+6).
            float dir = Open ? -1f : 1f;
            Color ar = hover ? Gfx.Blend(Accent, light ? Color.Black : Color.White, 0.25) : Accent;
            using ( var arrow = new Pen(ar, hover ? 2.6f : 2.2f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round } )
                g.DrawLines(arrow, new[] {
                    new PointF(cx - dir * ah, cy - av),
                    new PointF(cx + dir * ah, cy),
                    new PointF(cx - dir * ah, cy + av)
                });
        }
    }

    // Vien kim loai bao quanh, xuyen chuot
    internal class FrameForm : LayeredForm
    {
        /// <summary>
        /// Width of the metal ring in pixels; the inner rectangle is inset by this much on every
        /// side.
        /// </summary>
        public const int Thick = 3;
        public string Metal = "gold";
        /// <summary>
        /// Outer corner radii. The inner path uses each minus Thick, so 30 becomes 27 and the band
        /// stays even around the corners.
        /// </summary>
        public int RadiusL = 30, RadiusR = 30;
        /// <summary>
        /// Passes true so mouse input falls through the frame.
        /// </summary>
        public FrameForm() : base(true) { }

        protected override void Draw(Graphics g, int W, int H)
        {
            var outer = new RectangleF(0.5f, 0.5f, W - 1f, H - 1f);
            var inner = new RectangleF(Thick, Thick, W - Thick * 2f, H - Thick * 2f);
            // With the Alternate fill mode, the inner path cuts a hole, so only the ring between
            // the two outlines is painted.
            using ( var p = new GraphicsPath(FillMode.Alternate) )
            {
                using ( GraphicsPath o = Gfx.Round(outer, RadiusL, RadiusR) )
                {
                    using ( GraphicsPath i = Gfx.Round(inner, RadiusL - Thick, RadiusR - Thick) )
                    {
                        p.AddPath(o, false);
                        p.AddPath(i, false);
                        using ( var metal = Gfx.Metal(outer, Metal) )
                            g.FillPath(metal, p);
                        // Translucent dark outline tinted per metal; platinum and titanium share
                        // the grey one.
                        using ( var sp = new Pen(Metal == "gold" ? Color.FromArgb(80, 0x5A, 0x46, 0x28) : Metal == "titanium-dark" ? Color.FromArgb(110, 0x0A, 0x0E, 0x16) : Color.FromArgb(70, 0x3C, 0x40, 0x46), 1f) )
                            g.DrawPath(sp, o); // vien ngoai
                        using ( var bp = new Pen(Color.FromArgb(150, 0xFF, 0xFF, 0xFF), 1f) )
                            g.DrawPath(bp, i); // vien canh trong
                    }
                }
            }
        }
    }

    // Cua so khong vien
    internal class PanelForm : Form
    {
        /// <summary>
        /// Left and right corner radii; 0 means square corners.
        /// </summary>
        int rl, rr;
        public PanelForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.FromArgb(10, 16, 12);
        }
        // ban kinh bo goc ben trai / ben phai
        public void SetCorners(int left, int right)
        {
            // Repeating the same radii does no work.
            if ( left == rl && right == rr ) return;
            rl = left; rr = right;
            UpdateRegion();
        }
        /// <summary>
        /// The region depends on the window size, so it is rebuilt after every resize and once the
        /// handle exists.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); UpdateRegion(); }
        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); UpdateRegion(); }
        [DllImport("gdi32.dll")]
        static extern nint CreateRoundRectRgn(int x1, int y1, int x2, int y2, int w, int h);
        [DllImport("user32.dll")]
        static extern int SetWindowRgn(nint hWnd, nint hRgn, bool redraw);

        /// <summary>
        /// With equal radii and no managed Region, a GDI round-rect region goes straight to
        /// SetWindowRgn. CreateRoundRectRgn takes ellipse sizes, so rl 30 gives 58, a radius of 29.
        /// Otherwise a managed Region is built from Gfx.Round, also inset by 1 px with radii
        /// reduced by 1.
        /// </summary>
        void UpdateRegion()
        {
            if ( !IsHandleCreated ) return;
            // Once a managed Region exists, even equal radii take the managed path until a (0,0)
            // call clears it. For example, (20,10), then (15,15), stays managed, but after (0,0)
            // the GDI path is used again.
            if ( rl == rr && Region == null ) // goc deu: dung GDI truc tiep
            {
                if ( rl <= 0 ) SetWindowRgn(Handle, IntPtr.Zero, true);
                else SetWindowRgn(Handle, CreateRoundRectRgn(1, 1, Width, Height, (rl - 1) * 2, (rl - 1) * 2), true);
                return;
            }
            var old = Region;
            if ( rl <= 0 && rr <= 0 ) { Region = null; }
            else
            {
                using ( GraphicsPath p = Gfx.Round(new RectangleF(1, 1, Width - 2, Height - 2), Math.Max(0, rl - 1), Math.Max(0, rr - 1)) )
                    Region = new Region(p);
            }
            // The previous Region is disposed only after the new one is assigned.
            if ( old != null ) old.Dispose();
        }

        public Func<System.Windows.Forms.Keys, bool> HotKey; // tra ve true de nuot phim
        /// <summary>
        /// The handler sees each command key first; returning true stops the default processing.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if ( HotKey != null && HotKey(keyData) ) return true;
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Same no-focus showing as LayeredForm, but this window is an ordinary, non-layered tool
        /// window.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= 0x00000080; // TOOLWINDOW (khong hien trong ALT+TAB)
                return cp;
            }
        }
    }
}
