/*
 * Installs, updates and repairs a folder from a remote manifest. Run fetches the manifest and may
 * replace the updater's own executable and stop there. Otherwise it deletes listed files, then
 * hashes every listed file and downloads only those whose size or SHA-256 differ. Every transfer
 * goes through Download, which paces requests globally, retries with backoff and verifies the file
 * before Run moves it into place. Bar is a hand-painted progress bar.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Updater {

    // ======= Unified install / update / repair engine =======
    internal class Entry { public string Path; public long Size; public string Hash; }

    internal class UpdateCore {
        public event Action<string> Log;
        public event Action<double, double, string> Progress; // (file 0-1, overall 0-1, message)

        private readonly string _dir;
        private readonly string _selfPath;
        private readonly bool _allowSelfUpdate;
        public bool SelfUpdated;

        public UpdateCore(string dir, string selfPath, bool allowSelfUpdate) {
            _dir = dir; _selfPath = selfPath; _allowSelfUpdate = allowSelfUpdate;
        }
        private void L(string s) { var d = Log; if (d != null) d(s); }
        private void P(double cur, double total, string s) { var d = Progress; if (d != null) d(cur, total, s); }

        private static string Sha256(string path) {
            using (var fs = File.OpenRead(path)) using (var sha = SHA256.Create()) {
                var b = sha.ComputeHash(fs);
                var sb = new StringBuilder(b.Length * 2);
                foreach (var x in b) sb.Append(x.ToString("x2"));
                return sb.ToString();
            }
        }

        internal static WebClient NewClient() {
            var wc = new WebClient { Encoding = Encoding.UTF8 };
            wc.Headers[HttpRequestHeader.CacheControl] = "no-cache"; // bypass CDN cache for fresh builds
            return wc;
        }

        private static string UrlFor(string rel) {
            var parts = rel.Split('/');
            // Each segment is escaped separately so the slashes survive: "data/my file.txt"
            // becomes files/data/my%20file.txt.
            for (int i = 0; i < parts.Length; i++) parts[i] = Uri.EscapeDataString(parts[i]);
            return Program.BaseUrl + "files/" + string.Join("/", parts);
        }

        private static bool SafeRel(string rel) {
            // Only relative forward-slash paths pass. A leading "/", any backslash or colon, and
            // empty, "." or ".." segments are rejected, so "a//b" and "a/../b" both fail.
            if (string.IsNullOrEmpty(rel) || rel.StartsWith("/") || rel.Contains("\\") || rel.Contains(":")) return false;
            foreach (var p in rel.Split('/')) if (p == ".." || p == "" || p == ".") return false;
            return true;
        }

        public bool Run(CancellationToken ct) {
            // 1) fetch manifest (cache-busted)
            P(0, 0, "正在檢查更新…");
            string manifest;
            try {
                using (var wc = NewClient()) manifest = wc.DownloadString(Program.BaseUrl + "manifest.txt?t=" + DateTime.UtcNow.Ticks);
            } catch (Exception ex) { L("無法取得更新清單: " + ex.Message); return false; }

            Entry selfEntry = null;
            var files = new List<Entry>();
            var removals = new List<string>();
            // Blank and # lines are skipped, and a leading - marks a path to delete. Other lines
            // are tab-separated path, size and hash. Lines with fewer than three fields, an
            // unparsable size or an unsafe path are silently dropped.
            foreach (var raw in manifest.Split('\n')) {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("-")) {
                    string rel = line.Substring(1);
                    if (SafeRel(rel)) removals.Add(rel);
                    continue;
                }
                var f = line.Split('\t');
                if (f.Length < 3) continue;
                long size;
                if (!long.TryParse(f[1], out size)) continue;
                var e = new Entry { Path = f[0], Size = size, Hash = f[2].ToLowerInvariant() };
                // The entry named exactly updater describes this executable and never becomes a
                // game file. A later such line replaces an earlier one.
                if (e.Path == "updater") selfEntry = e;
                else if (SafeRel(e.Path)) files.Add(e);
            }

            // 2) self-update first if outdated (install/launcher update only)
            if (_allowSelfUpdate && selfEntry != null && File.Exists(_selfPath)) {
                // Size is compared first, so the hash is computed only when the sizes match.
                if (new FileInfo(_selfPath).Length != selfEntry.Size || Sha256(_selfPath) != selfEntry.Hash) {
                    P(0, 0, "正在更新更新器…");
                    string tmp = _selfPath + ".new";
                    if (!Download(Program.BaseUrl + "updater.exe", tmp, selfEntry, 0, 0, 1, ct)) return false;
                    string old = _selfPath + ".old";
                    try { if (File.Exists(old)) File.Delete(old); } catch {}
                    // The current executable is renamed to .old rather than overwritten, and the
                    // .new copy takes its name. Program deletes .old on a later --cleanup run.
                    // Returning here skips the removals and file downloads for this run.
                    File.Move(_selfPath, old);
                    File.Move(tmp, _selfPath);
                    SelfUpdated = true;
                    return true; // caller will relaunch
                }
            }

            // 3) removals
            foreach (var rel in removals) {
                try {
                    string p = Path.Combine(_dir, rel.Replace('/', Path.DirectorySeparatorChar));
                    if (File.Exists(p)) { File.Delete(p); L("已刪除舊檔 " + rel); }
                } catch (Exception ex) { L("無法刪除 " + rel + ": " + ex.Message); }
            }

            // 4) determine downloads
            var need = new List<Entry>();
            long totalBytes = 0;
            for (int i = 0; i < files.Count; i++) {
                // The overall fraction counts files already checked: the fourth of 12 files
                // reports 3/12 = 0.25.
                P(0, i / (double)Math.Max(1, files.Count), "正在檢查檔案 " + files[i].Path);
                string p = Path.Combine(_dir, files[i].Path.Replace('/', Path.DirectorySeparatorChar));
                bool ok = File.Exists(p) && new FileInfo(p).Length == files[i].Size && Sha256(p) == files[i].Hash;
                if (!ok) { need.Add(files[i]); totalBytes += files[i].Size; }
            }
            if (need.Count == 0) { P(1, 1, "已是最新版本,可開始遊戲"); return true; }

            // 5) download with retry + verify + atomic replace
            long done = 0;
            foreach (var f in need) {
                string dest = Path.Combine(_dir, f.Path.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                // Downloads land in a .part file, and the destination is touched only after
                // Download has verified size and hash.
                string tmp = dest + ".part";
                // Overall progress is bytes of finished files over bytes needed. A zero total,
                // where every needed file is empty, shows as 1.
                P(0, totalBytes == 0 ? 1 : done / (double)totalBytes, "正在下載 " + f.Path);
                if (!Download(UrlFor(f.Path), tmp, f, done, totalBytes, 0, ct)) return false;
                try {
                    if (File.Exists(dest)) File.Delete(dest);
                    File.Move(tmp, dest);
                } catch (Exception ex) { L("無法寫入 " + f.Path + "(檔案使用中?): " + ex.Message); try { File.Delete(tmp); } catch {} return false; }
                done += f.Size;
            }
            P(1, 1, "更新完成,可開始遊戲");
            return true;
        }

        // globally serialize requests ~90ms apart
        private static readonly object PaceLock = new object();
        private static DateTime _lastRequest = DateTime.MinValue;
        /// <summary>
        /// Reserves the next slot inside the lock, then sleeps outside it. If the last slot was at
        /// t and a call arrives at t+30 ms, it waits 60 ms and records t+90, so a concurrent caller
        /// queues behind it. The state is static, so pacing spans all instances.
        /// </summary>
        private static void Pace(CancellationToken ct) {
            int wait;
            lock (PaceLock) {
                var due = _lastRequest.AddMilliseconds(MinRequestIntervalMs);
                var now = DateTime.UtcNow;
                wait = due > now ? (int)(due - now).TotalMilliseconds : 0;
                _lastRequest = now.AddMilliseconds(wait);
            }
            SleepCancellable(wait, ct);
        }
        private static void SleepCancellable(int ms, CancellationToken ct) {
            // Sleeps in 50 ms steps and returns early on cancellation. A zero or negative ms
            // returns immediately.
            var end = DateTime.UtcNow.AddMilliseconds(ms);
            while (DateTime.UtcNow < end && !ct.IsCancellationRequested) Thread.Sleep(50);
        }

        private const int MaxAttempts = 8;
        private const int MinRequestIntervalMs = 90;

        private static int BackoffMs(int attempt, Exception ex) {
            // The shift is capped at 3, so attempts 4 to 8 all start at 8 s. A 429 or 503 response
            // doubles the delay, for example to 16 s on attempt 5.
            int ms = Math.Min(8000, 1000 << Math.Min(attempt - 1, 3)); // 1s,2s,4s,8s
            var we = ex as WebException;
            var resp = we != null ? we.Response as HttpWebResponse : null;
            if (resp != null && (resp.StatusCode == (HttpStatusCode)429 || resp.StatusCode == HttpStatusCode.ServiceUnavailable)) ms *= 2; // server asked us to slow down
            return ms;
        }

        /// <summary>
        /// Returns true only after a verified download. Cancellation returns false at once, with no
        /// retries, and false also follows the last failed attempt. doneBytes and totalBytes only
        /// feed overall progress; with totalBytes 0, as in self-update, overall equals the file
        /// fraction.
        /// </summary>
        private bool Download(string url, string dest, Entry e, long doneBytes, long totalBytes, int mode, CancellationToken ct) {
            for (int attempt = 1; attempt <= MaxAttempts; attempt++) {
                if (ct.IsCancellationRequested) return false;
                Pace(ct);
                try {
                    using (var wc = NewClient()) {
                        using (var done = new ManualResetEvent(false)) {
                            Exception err = null;
                            wc.DownloadProgressChanged += (s, ev) => {
                                double fileP = ev.TotalBytesToReceive > 0 ? ev.BytesReceived / (double)ev.TotalBytesToReceive : 0;
                                double overall = totalBytes > 0 ? (doneBytes + ev.BytesReceived) / (double)totalBytes : fileP;
                                P(fileP, overall, null);
                            };
                            wc.DownloadFileCompleted += (s, ev) => { err = ev.Error; done.Set(); };
                            wc.DownloadFileAsync(new Uri(url), dest);
                            // Waits in 100 ms slices so cancellation is noticed during the
                            // asynchronous transfer. On cancel, the partial file is deleted.
                            while (!done.WaitOne(100)) {
                                if (ct.IsCancellationRequested) { wc.CancelAsync(); try { File.Delete(dest); } catch {} return false; }
                            }
                            // Rethrowing the completion error sends it down the same retry path as
                            // a verification failure.
                            if (err != null) throw err;
                        }
                    }
                    // verify integrity strictly
                    if (new FileInfo(dest).Length != e.Size || Sha256(dest) != e.Hash) {
                        throw new Exception("檔案驗證失敗(大小或雜湊值不符)");
                    }
                    return true;
                } catch (Exception ex) {
                    L("下載失敗(" + attempt + "/" + MaxAttempts + ") " + e.Path + ": " + ex.Message);
                    // Each failure removes the partial file before the next attempt. No backoff
                    // follows the last attempt.
                    try { File.Delete(dest); } catch {}
                    if (attempt < MaxAttempts) SleepCancellable(BackoffMs(attempt, ex), ct);
                }
            }
            return false;
        }
    }

    // ======= UI =======
    internal class Bar : Control {
        public double Value;
        public Color Fill;
        public Bar() { SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); }
        protected override void OnPaint(PaintEventArgs e) {
            e.Graphics.Clear(Color.FromArgb(48, 36, 22));
            // Value is clamped to 0..1: at Width 200, 0.25 fills 50 px and 1.5 fills all 200.
            int w = (int)(Width * Math.Max(0, Math.Min(1, Value)));
            using (var b = new SolidBrush(Fill)) e.Graphics.FillRectangle(b, 0, 0, w, Height);
        }
    }

    internal class NewsItem { public string Title, Body, Url; }
}
