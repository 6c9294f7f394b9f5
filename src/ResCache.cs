using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DorraVio {
// Static assets (sprites, backgrounds, portraits, audio...) are stored in the user data folder,
// keyed by the version the server manifest gives them. Tiered prefetch runs at BelowNormal
// priority, with fewer lanes while the game is being played. Being absent is never an error -
// every read falls through to the wire.
static class ResCache {
    private static readonly object gate = new object();
    /// <summary>
    /// Processes sharing one data folder share this mutex, and the isolated data folder
    /// (WLY_DATA_DIR set) uses a different name. So two installs never block each other on their
    /// index files.
    /// </summary>
    private static readonly Mutex indexMutex = new Mutex(false,
        (Environment.GetEnvironmentVariable("WLY_DATA_DIR") != null ? "DorraVio3_isolated" : "DorraVio3") + "_rescache_index");
    private static void WithIndexLock(Action a) {
        bool locked = false;
        // A timeout still runs the action, just without the lock. AbandonedMutexException means
        // the previous owner exited while holding it, and the mutex now belongs to this thread, so
        // it is released like a normal acquire.
        try { locked = indexMutex.WaitOne(3000); }
        catch (AbandonedMutexException) { locked = true; }
        try { a(); } finally { if (locked) indexMutex.ReleaseMutex(); }
    }
    static readonly Dictionary<string, string> have = new Dictionary<string, string>(); // relative -> version, files on disk now
    static readonly Dictionary<string, Task<byte[]>> inflight = new Dictionary<string, Task<byte[]>>();
    static Dictionary<string, Entry> man;
    static int started;
    static int running;
    static string origin = "";
    static DateTime lastRun = DateTime.MinValue;
    static string state = "idle";
    static long needBytes, haveBytes, diskBytes;
    static long t0Need, t0Have;
    static int needFiles, haveFiles, diskFiles;
    static readonly HashSet<string> gone = new HashSet<string>(StringComparer.Ordinal); // 404'd or bad checksum: not retried this session
    static volatile int netDown; // set while downloads keep failing: reported as "retry"
    static readonly object indexLock = new object();
    static int diskErrLogged; // only one disk-write failure line per session
    public static long Hits, Misses;
    public static volatile bool Playing;

    // Scripts whose on-disk bytes already matched the manifest SHA-256 this session.
    static readonly HashSet<string> verified = new HashSet<string>(StringComparer.Ordinal);
    static string Sha256Hex(byte[] b) {
        using (System.Security.Cryptography.SHA256 h = System.Security.Cryptography.SHA256.Create()) {
            byte[] d = h.ComputeHash(b); StringBuilder s = new StringBuilder(64);
            foreach (byte x in d) s.Append(x.ToString("x2")); return s.ToString();
        }
    }
    static bool IsScript(string path) { return path.EndsWith(".js", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".css", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".mjs", StringComparison.OrdinalIgnoreCase); }

    static string Dir { get { return Path.Combine(App.DataDir, "res"); } }
    static string IndexFile { get { return Path.Combine(Dir, "index.txt"); } }

    // Called when the game page is navigated to. Later calls re-run the prefetch at most
    // once every 10 minutes, and never while a run is still going.
    public static void Start(string playUrl) {
        // Only the first call sets up origin and the thread pool. Later calls can only re-run Run,
        // and the CompareExchange on running keeps two runs from overlapping.
        if (Interlocked.Exchange(ref started, 1) == 1) {
            if ((DateTime.UtcNow - lastRun).TotalMinutes >= 10 && Interlocked.CompareExchange(ref running, 1, 0) == 0)
                new Thread(Run) { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "rescache" }.Start();
            return;
        }
        // Set before the thread starts, so a Start arriving during the first run sees it busy.
        running = 1;
        Uri u;
        try { u = new Uri(playUrl); origin = u.GetLeftPart(UriPartial.Authority); }
        catch { return; }
        // Downloads run on pool threads, and Get/prefetch block on Fetch(...).Result. Raising the
        // minimum worker count lets those threads start at once instead of waiting for the pool's
        // gradual thread injection.
        ServicePointManager.DefaultConnectionLimit = Math.Max(ServicePointManager.DefaultConnectionLimit, 12);
        int wt, cp; ThreadPool.GetMinThreads(out wt, out cp);
        ThreadPool.SetMinThreads(Math.Max(wt, 24), cp);
        new Thread(Run) { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "rescache" }.Start();
    }

    // Map a request URL on the game origin to the cached root-relative path.
    public static string PathOf(string uri) {
        Uri u;
        if (!Uri.TryCreate(uri, UriKind.Absolute, out u) || u.GetLeftPart(UriPartial.Authority) != origin) return null;
        string p = Uri.UnescapeDataString(u.AbsolutePath);
        // For example, "/web/s1/img/a.png" becomes "/web/img/a.png", because 8 is the length of
        // "/web/s1/".
        if (p.StartsWith("/web/s1/", StringComparison.Ordinal)) p = "/web/" + p.Substring(8); // /web/s1/ shares the /web/ files
        return p;
    }

    // Returns a task reading the file on a warm hit, a download on a miss, and null for paths
    // the manifest does not list.
    public static Task<byte[]> Get(string path) {
        lock (gate) {
            Entry e;
            if (man == null || !man.TryGetValue(path, out e)) return null;
            string v;
            if (!have.TryGetValue(path, out v) || v != e.Ver) { Misses++; return Fetch(path); }  // missing/stale: fetch from the wire
            Hits++;
            // File.ReadAllBytes runs on the worker: a blocking read on a cold disk here would
            // stall every concurrent Web_ResourceRequested, including the HTML document.
            // Size = manifest size: a partial/corrupt on-disk file (power loss mid-write) fails the
            // size check and is refetched instead of serving half an image for the rest of the run.
            // Scripts are also checked once per session against the manifest SHA-256.
            string f = FileOf(path), want = e.Sha ?? ""; long size = e.Size;
            // A SHA-256 hex string is 64 characters. An empty or malformed Sha skips the check,
            // and a script that has passed once is not hashed again this session.
            bool check = want.Length == 64 && IsScript(path) && !verified.Contains(path);
            return Task.Run(delegate() {
                try { byte[] d = File.ReadAllBytes(f);
                    if (d.Length == size) {
                        if (!check) return d;
                        if (Sha256Hex(d) == want) { lock (gate) verified.Add(path); return d; }
                        App.Log("rescache " + path + ": tệp trên đĩa sai SHA-256, tải lại"); try { File.Delete(f); } catch {}
                    }
                } catch {}
                // Forget the bad copy so later Get calls go straight to Fetch instead of
                // re-reading it, and take it off the totals, which Fetch adds again when the fresh
                // copy lands.
                lock (gate) if (have.Remove(path)) Tally(e, -1);
                return Fetch(path).Result;              // joins a download already in flight, if any
            });
        }
    }

    // Concurrent misses for the same path share one download.
    static Task<byte[]> Fetch(string path) {
        TaskCompletionSource<byte[]> tcs;
        lock (gate) {
            Task<byte[]> t;
            if (inflight.TryGetValue(path, out t)) return t;
            tcs = new TaskCompletionSource<byte[]>();
            inflight[path] = tcs.Task;
            // Downloads share the bounded thread pool, never a thread of their own.
            ThreadPool.QueueUserWorkItem(delegate(object _) {
                byte[] b = null;
                try { b = Download(path); } catch (Exception ex) { App.Log("rescache " + path + ": " + ex.Message); }
                // Removed before the result is set, so a caller retrying after a null result
                // starts a new download rather than rejoining the finished one.
                lock (gate) inflight.Remove(path);
                // Always completes, with null on any failure, so no caller blocked on .Result can
                // hang.
                tcs.SetResult(b);
            });
        }
        return tcs.Task;
    }

    static byte[] Download(string path) {
        Entry e;
        lock (gate) {
            if (man == null || !man.TryGetValue(path, out e)) return null;
        }
        StringBuilder url = new StringBuilder(origin);
        // Path starts with '/', which Substring(1) drops. Each segment is escaped on its own, so
        // '/' stays a separator while spaces, '#' or '%' in names are escaped.
        foreach (string seg in path.Substring(1).Split('/')) url.Append('/').Append(Uri.EscapeDataString(seg));
        HttpWebRequest rq = (HttpWebRequest)WebRequest.Create(url.ToString());
        rq.Timeout = 20000; rq.ReadWriteTimeout = 20000;
        rq.Proxy = null; rq.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
        rq.UserAgent = "DorraVio-Launcher/" + App.Version;
        rq.Headers[App.ClientHeader] = App.ClientKey;
        byte[] data;
        try {
            using (HttpWebResponse r = (HttpWebResponse)rq.GetResponse())
            using (Stream s = r.GetResponseStream())
            using (MemoryStream ms = new MemoryStream(e.Size > 0 && e.Size < int.MaxValue ? (int)e.Size : 0)) {
                if (r.StatusCode != HttpStatusCode.OK) return null;  // 206/304 are not cacheable here
                s.CopyTo(ms);
                data = ms.ToArray();
            }
        } catch (WebException we) {
            HttpWebResponse gr = we.Response as HttpWebResponse;
            // 404, 410 and 403 mark the path gone, so prefetch stops retrying it. Any other
            // failure is rethrown, Fetch turns it into null, and the prefetch lane backs off and
            // retries.
            if (gr != null && (gr.StatusCode == HttpStatusCode.NotFound || gr.StatusCode == HttpStatusCode.Gone || gr.StatusCode == HttpStatusCode.Forbidden)) {
                bool first; lock (gate) first = gone.Add(path);
                if (first) App.Log("rescache " + path + ": " + (int)gr.StatusCode + " (danh sách cũ), bỏ qua");
                gr.Close(); return null;
            }
            throw;
        }
        if (data.Length != e.Size) { return data; }      // serve it, just do not store a file the manifest disagrees with
        // A checksum mismatch marks the path gone and returns null, so the bytes are neither
        // stored nor served. As in Get, a Sha that is not 64 characters skips the check.
        if (e.Sha.Length == 64 && Sha256Hex(data) != e.Sha) {
            bool first; lock (gate) first = gone.Add(path);
            if (first) App.Log("rescache " + path + ": SHA-256 không khớp danh sách, không lưu, không dùng");
            return null;
        }
        string fp = FileOf(path);
        // The process id in the temp name keeps two launcher windows from writing the same temp
        // file.
        string tmp = fp + "." + Process.GetCurrentProcess().Id + ".tmp";
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(fp));
            File.WriteAllBytes(tmp, data);
            // File.Move throws if the target exists, so the old file is deleted first. A read in
            // between fails and refetches.
            if (File.Exists(fp)) File.Delete(fp);
            File.Move(tmp, fp);
        } catch (Exception ioe) when (ioe is IOException || ioe is UnauthorizedAccessException) {
            // Disk full / AV lock / AccessDenied: serve from the wire, not marked "gone":
            // the file simply is not cached and re-downloads next run.
            try { File.Delete(tmp); } catch {}
            if (Interlocked.Exchange(ref diskErrLogged, 1) == 0) App.Log("rescache: không ghi được bộ đệm (" + ioe.Message + "), dùng trực tiếp không lưu");
            return data;
        }
        lock (gate) {
            // Totals grow only the first time a path lands on disk. Replacing a stale version
            // keeps the earlier count.
            bool fresh = !have.ContainsKey(path);
            have[path] = e.Ver;
            if (fresh) Tally(e, 1);
        }
        lock (indexLock) {
            // The index is only appended here. LoadIndex keeps the last line for each path, so a
            // newer version line overrides an older one.
            try { WithIndexLock(delegate { File.AppendAllText(IndexFile, e.Ver + "\t" + path + "\n", Encoding.UTF8); }); }
            catch (Exception ie) { App.Log("rescache index: " + ie.Message); }
        }
        return data;
    }

    // Adds (1) or takes off (-1) a file on disk in the totals; the caller holds gate.
    static void Tally(Entry e, int sign) {
        diskBytes += sign * e.Size; diskFiles += sign;
        if (e.Tier <= 1) { haveBytes += sign * e.Size; haveFiles += sign; }
        if (e.Tier == 0) t0Have += sign * e.Size;
    }

    static string FileOf(string path) {
        byte[] h;
        using (System.Security.Cryptography.SHA1 s = System.Security.Cryptography.SHA1.Create())
            h = s.ComputeHash(Encoding.UTF8.GetBytes(path));
        StringBuilder sb = new StringBuilder(40);
        foreach (byte b in h) sb.Append(b.ToString("x2"));
        string hex = sb.ToString();
        // Hashing the path gives a fixed-length, filesystem-safe name. For example, hex "ab12…" is
        // stored as res/ab/12…, spreading files over up to 256 folders.
        return Path.Combine(Dir, hex.Substring(0, 2), hex.Substring(2));
    }

    public static Dictionary<string, object> Status() {
        lock (gate) return new Dictionary<string, object> {
            { "state", netDown == 1 && state == "loading" ? "retry" : state },
            { "t0need", t0Need }, { "t0have", t0Have }, { "need", needBytes }, { "have", haveBytes },
            { "needFiles", needFiles }, { "haveFiles", haveFiles },
            { "disk", diskBytes }, { "diskFiles", diskFiles },
            { "hits", Hits }, { "misses", Misses }
        };
    }

    // Background worker: loads the index and manifest, prunes stale files, then prefetches tiers 0 and 1.
    static void Run() {
        // Also set in finally, so the 10-minute gap in Start is measured from whichever of start
        // or end is later.
        lastRun = DateTime.UtcNow;
        try {
            Directory.CreateDirectory(Dir);
            lock (gate) state = "manifest";
            Dictionary<string, string> onDisk = LoadIndex();
            Dictionary<string, Entry> mf = LoadManifest();
            if (mf == null) { lock (gate) state = "offline"; App.Log("rescache: không có danh sách tài nguyên"); return; }

            // Drop index entries no longer in the manifest or whose server version changed.
            Dictionary<string, string> keep = new Dictionary<string, string>();
            int drop = 0;
            foreach (KeyValuePair<string, string> kv in onDisk) {
                Entry cur;
                // An entry indexed under the older size.field form is still accepted and re-keyed
                // to the current Ver. So a manifest that adds SHA-256 keys does not force every
                // file to download again.
                if (mf.TryGetValue(kv.Key, out cur) && (cur.Ver == kv.Value || cur.LegacyVer == kv.Value)) { keep[kv.Key] = cur.Ver; continue; }
                drop++;
                try { File.Delete(FileOf(kv.Key)); } catch {}
            }
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, string> kv in keep) sb.Append(kv.Value).Append('\t').Append(kv.Key).Append('\n');
            // Write the new index beside the old one, then swap it in under the cross-process lock.
            string itmp = IndexFile + "." + Process.GetCurrentProcess().Id + ".tmp";
            File.WriteAllText(itmp, sb.ToString(), Encoding.UTF8);
            try { WithIndexLock(delegate { if (File.Exists(IndexFile)) File.Delete(IndexFile); File.Move(itmp, IndexFile); }); }
            catch (Exception ie) { App.Log("rescache index (cửa sổ khác đang ghi): " + ie.Message); try { File.Delete(itmp); } catch {} }

            // Queue tier 0 and 1 files not yet on disk, by tier, then by path.
            List<string> queue = new List<string>();
            lock (gate) {
                // Counters are rebuilt from scratch for this manifest. Download updates them
                // concurrently, so this runs under gate.
                man = mf; have.Clear(); verified.Clear(); t0Have = t0Need = diskBytes = haveBytes = needBytes = 0; diskFiles = haveFiles = needFiles = 0;
                foreach (KeyValuePair<string, string> kv in keep) have[kv.Key] = kv.Value;
                foreach (KeyValuePair<string, Entry> kv in mf) {
                    bool haveIt = have.ContainsKey(kv.Key);
                    if (haveIt) Tally(kv.Value, 1);
                    if (kv.Value.Tier <= 1) {
                        needBytes += kv.Value.Size; needFiles++;
                        if (kv.Value.Tier == 0) t0Need += kv.Value.Size;
                        if (!haveIt) queue.Add(kv.Key);
                    }
                }
                // "done" here means nothing is queued. The lanes below still start and exit at
                // once.
                state = queue.Count > 0 ? "loading" : "done";
            }
            queue.Sort(delegate(string a, string b) {
                int t = mf[a].Tier.CompareTo(mf[b].Tier);
                return t != 0 ? t : string.CompareOrdinal(a, b);
            });
            App.Log("rescache: " + mf.Count + " tệp trong danh sách, có sẵn " + keep.Count + ", bỏ " + drop + ", cần tải trước " + queue.Count);

            // Starts at -1 so the first Interlocked.Increment hands out index 0.
            int next = -1, skipped = 0;
            const int Lanes = 5;
            List<Thread> ws = new List<Thread>();
            for (int wi = 0; wi < Lanes; wi++) {
                int me = wi;
                Thread th = new Thread(delegate() {
                    int backoff = 0; // reset by any success
                    for (;;) {
                        // While Playing, lanes 2 to 4 poll once a second without taking work. They
                        // resume when play stops and exit once the queue is used up.
                        if (Playing && me >= 2) { Thread.Sleep(1000); if (Volatile.Read(ref next) < queue.Count) continue; return; } // while playing only two lanes run
                        int k = Interlocked.Increment(ref next);
                        if (k >= queue.Count) return;
                        // A gameplay miss may be mid-Download on this exact path right now; Fetch joins it.
                        string rel = queue[k];
                        for (;;) {
                            lock (gate) {
                                if (have.ContainsKey(rel) || gone.Contains(rel)) { if (!have.ContainsKey(rel)) skipped++; break; }
                            }
                            if (Fetch(rel).Result != null) { backoff = 0; netDown = 0; break; }
                            lock (gate) { if (gone.Contains(rel)) { skipped++; break; } }
                            netDown = 1;
                            // Backoff runs 1 s, 2 s, 4 s and so on, capped at 60 s. The same path
                            // is retried until it succeeds or is marked gone.
                            backoff = backoff == 0 ? 1000 : Math.Min(backoff * 2, 60000);
                            Thread.Sleep(backoff);
                        }
                        lock (gate) { Entry je; if (!have.ContainsKey(rel) && mf.TryGetValue(rel, out je) && je.Tier == 0) t0Have += je.Size; } // a skipped tier-0 file still counts as done
                        if (Playing) Thread.Sleep(40);
                    }
                });
                th.IsBackground = true; th.Priority = ThreadPriority.BelowNormal; th.Name = "rescache-" + wi;
                ws.Add(th); th.Start();
            }
            // State becomes "done" only after every lane has exited.
            foreach (Thread th in ws) th.Join();
            netDown = 0;
            lock (gate) state = "done";
            App.Log("rescache: tải trước xong (" + haveFiles + "/" + needFiles + " tệp, bỏ qua " + skipped + ")");
        } catch (Exception ex) {
            App.Log("rescache: " + ex);
            lock (gate) state = "offline";
        } finally { lastRun = DateTime.UtcNow; running = 0; }
    }

    static Dictionary<string, string> LoadIndex() {
        Dictionary<string, string> d = new Dictionary<string, string>();
        try {
            if (!File.Exists(IndexFile)) return d;
            foreach (string ln in File.ReadAllLines(IndexFile, Encoding.UTF8)) {
                int tb = ln.IndexOf('\t');
                // tb > 0 skips lines with no tab or an empty version.
                if (tb > 0) d[ln.Substring(tb + 1)] = ln.Substring(0, tb);  // last write wins
            }
        } catch (Exception e) { App.Log("rescache index: " + e.Message); }
        return d;
    }

    static Dictionary<string, Entry> LoadManifest() {
        // ETag-revalidated local copy.
        // Offline: the cached copy still applies.
        string mpath = Path.Combine(Dir, "manifest.txt"), epath = Path.Combine(Dir, "manifest.etag");
        string tx = null;
        try {
            HttpWebRequest rq = (HttpWebRequest)WebRequest.Create(origin + "/res-manifest.txt");
            rq.Timeout = 15000; rq.ReadWriteTimeout = 15000; rq.Proxy = null;
            rq.UserAgent = "DorraVio-Launcher/" + App.Version;
            rq.Headers[App.ClientHeader] = App.ClientKey;
            rq.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            // If-None-Match is sent only when both the manifest and its ETag exist, so a 304
            // always has a local copy to fall back to.
            if (File.Exists(mpath) && File.Exists(epath)) rq.Headers[HttpRequestHeader.IfNoneMatch] = File.ReadAllText(epath);
            using (HttpWebResponse r = (HttpWebResponse)rq.GetResponse())
            using (StreamReader s = new StreamReader(r.GetResponseStream(), Encoding.UTF8)) {
                tx = s.ReadToEnd();
                // The ETag is removed before the manifest is replaced. An interruption then leaves
                // no ETag, and the next run fetches the full manifest.
                if (File.Exists(epath)) File.Delete(epath);
                string tmp = mpath + "." + Process.GetCurrentProcess().Id + ".tmp";
                File.WriteAllText(tmp, tx, Encoding.UTF8);
                try { if (File.Exists(mpath)) File.Delete(mpath); File.Move(tmp, mpath); }  // another launcher window may be writing it
                catch (Exception me) { App.Log("rescache manifest (cửa sổ khác đang ghi): " + me.Message); try { File.Delete(tmp); } catch {} }
                File.WriteAllText(epath, r.Headers[HttpResponseHeader.ETag] ?? "");
            }
        } catch (WebException we) {
            HttpWebResponse hr = we.Response as HttpWebResponse;
            // HttpWebRequest reports 304 as a WebException. tx stays null, and the cached copy is
            // read below.
            if (hr == null || hr.StatusCode != HttpStatusCode.NotModified) App.Log("rescache manifest: " + we.Message);
            if (hr != null) hr.Close();
        } catch (Exception e) { App.Log("rescache manifest: " + e.Message); }
        try { if (tx == null && File.Exists(mpath)) tx = File.ReadAllText(mpath, Encoding.UTF8); } catch {}
        // Without the "#wly-res 1" header, the text is not used and Run reports "offline".
        if (tx == null || !tx.StartsWith("#wly-res 1")) return null;
        Dictionary<string, Entry> d = new Dictionary<string, Entry>(40000, StringComparer.Ordinal);
        foreach (string ln in tx.Split('\n')) {
            string[] f = ln.Split('\t');
            int t; long sz;
            // Fields are tier, path, size, f[3] and an optional SHA-256. Lines that fail to parse,
            // including the header, are skipped. If the SHA is 64 characters, Ver is "s:"+sha.
            // Otherwise Ver is size + "." + f[3], so size 1024 with f[3] "7" gives "1024.7".
            if (f.Length >= 4 && int.TryParse(f[0], out t) && long.TryParse(f[2], out sz)) {
                string sha = f.Length >= 5 ? f[4].Trim() : "";
                string legacy = f[2] + "." + f[3];
                d[f[1]] = new Entry { Tier = t, Size = sz, Ver = sha.Length == 64 ? "s:" + sha : legacy, LegacyVer = legacy, Sha = sha };
            }
        }
        return d;
    }

    // Content types for responses served from the cache.
    static readonly Dictionary<string, string> Mime = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
        {".webp","image/webp"},{".png","image/png"},{".jpg","image/jpeg"},{".jpeg","image/jpeg"},{".gif","image/gif"},
        {".json","application/json"},{".js","text/javascript"},{".css","text/css"},{".mp3","audio/mpeg"},{".ogg","audio/ogg"},{".wav","audio/wav"},{".m4a","audio/mp4"},{".woff2","font/woff2"}
    };
    public static string Headers(string path, int length) {
        string ct;
        int dot = path.LastIndexOf('.');
        // A dot before the last '/' (or no dot at all) means there is no file extension, so the
        // content type is octet-stream.
        if (dot < path.LastIndexOf('/') || !Mime.TryGetValue(path.Substring(dot), out ct)) ct = "application/octet-stream";
        return "Content-Type: " + ct + "\r\nContent-Length: " + length + "\r\nAccess-Control-Allow-Origin: *";
    }

    /// <summary>
    /// Tier 0 and 1 are prefetched, Tier 0 being counted on its own. Ver is the cache key stored in
    /// the index.
    /// </summary>
    class Entry { public int Tier; public long Size; public string Ver; public string LegacyVer; public string Sha; }
}
}
