/*
 * Runs the launcher window. When it is shown it fetches the news list and runs UpdateCore on
 * worker threads. UpdateCore's Log and Progress events reach the controls only through Ui, which
 * posts them to the UI thread. A successful update turns the button into the game starter:
 * LaunchFlow decides about ATS, then the game launcher starts and the window closes. If the
 * updater replaced its own executable, it restarts itself with --cleanup instead. Closing the
 * window cancels the one token that every update run shares. Demo mode fills the controls with
 * fixed content, so DemoShot can capture the window without a network.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Updater {

    // ======= Launcher window: news, progress, log, 開始遊戲 =======
    internal class MainForm : Form {
        /// <summary>
        /// Game folder: UpdateCore installs into it, and the ATS and launcher paths are built from
        /// it.
        /// </summary>
        private readonly string _dir;
        /// <summary>
        /// There is one source for the form's lifetime, and FormClosing cancels it, so an update
        /// still running on a worker thread stops when the window closes.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly ListView _news = new ListView { Bounds = new Rectangle(12, 12, 616, 150), View = View.Details, FullRowSelect = true, HeaderStyle = ColumnHeaderStyle.None };
        private readonly Label _status = new Label { Bounds = new Rectangle(12, 172, 616, 20) };
        /// <summary>
        /// The test ShotShowsTheWholeWindow searches the screenshot for this exact colour and for
        /// the one below, so changing either colour breaks that test.
        /// </summary>
        private readonly Bar _fileBar = new Bar { Bounds = new Rectangle(12, 196, 616, 12), Fill = Color.FromArgb(232, 168, 56) };
        private readonly Bar _allBar = new Bar { Bounds = new Rectangle(12, 214, 616, 12), Fill = Color.FromArgb(120, 196, 80) };
        private readonly TextBox _log = new TextBox { Bounds = new Rectangle(12, 236, 616, 150), Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        private readonly Button _start = new Button { Bounds = new Rectangle(488, 396, 140, 36), Text = "開始遊戲", Enabled = false };
        /// <summary>
        /// Set only from an update's result; it decides whether the shared button launches the game
        /// or runs the update again.
        /// </summary>
        private bool _ready;

        public MainForm(string dir, bool demo = false) {
            _dir = dir;
            Text = "ValnoVik 更新器"; ClientSize = new Size(640, 444); FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false;
            BackColor = Color.FromArgb(32, 24, 16); ForeColor = Color.FromArgb(240, 226, 200);
            _news.Columns.Add("標題", 180); _news.Columns.Add("內容", 410);
            // Only feed items carry a Url. If opening the link fails, the error is logged and the
            // window carries on.
            _news.Click += (s, e) => {
                if (_news.SelectedItems.Count == 0) return;
                string url = ((NewsItem)_news.SelectedItems[0].Tag).Url;
                try { Process.Start(url); } catch (Exception ex) { AddLog("無法開啟 " + url + ": " + ex.Message); }
            };
            _start.Click += (s, e) => { if (_ready) Launch(); else RunUpdate(); };
            Controls.AddRange(new Control[] { _news, _status, _fileBar, _allBar, _log, _start });
            FormClosing += (s, e) => _cts.Cancel();
            if (demo) {
                ShowNews(new List<NewsItem> {
                    new NewsItem { Title = "冬季改版上線", Body = "新地圖與活動已開放,歡迎回來冒險!" },
                    new NewsItem { Title = "伺服器維護公告", Body = "本週四 06:00–10:00 進行例行維護。" } });
                SetProgress(0.6, 0.35, "正在下載 data/maps/world.pak");
                AddLog("已刪除舊檔 data/old.pak");
            } else Shown += (s, e) => { LoadNews(); RunUpdate(); };
        }

        /// <summary>
        /// Callbacks from worker threads that arrive after the window has closed are dropped here
        /// rather than crashing the worker.
        /// </summary>
        private void Ui(Action a) { try { BeginInvoke(a); } catch (InvalidOperationException) {} } // window already gone
        private void AddLog(string s) { _log.AppendText(s + Environment.NewLine); }
        /// <summary>
        /// Both values are fractions of a full bar; the demo passes 0.6 and 0.35. Invalidate makes
        /// the bars repaint, and a null msg keeps the current status text.
        /// </summary>
        private void SetProgress(double file, double all, string msg) {
            _fileBar.Value = file; _allBar.Value = all; _fileBar.Invalidate(); _allBar.Invalidate();
            if (msg != null) _status.Text = msg;
        }
        private void ShowNews(List<NewsItem> items) {
            foreach (var n in items) _news.Items.Add(new ListViewItem(new[] { n.Title, n.Body }) { Tag = n });
        }

        private void RunUpdate() {
            // Disabled for the whole run, and the label is reset in case an earlier failure
            // changed it to the retry text.
            _start.Enabled = false; _start.Text = "開始遊戲";
            var core = new UpdateCore(_dir, Application.ExecutablePath, true);
            core.Log += s => Ui(() => AddLog(s));
            core.Progress += (f, o, m) => Ui(() => SetProgress(f, o, m));
            var ct = _cts.Token;
            Task.Run(() => {
                bool ok = core.Run(ct);
                Ui(() => {
                    // After a self-update, the process starts a fresh copy of its executable with
                    // --cleanup, which removes the .old copy, and then closes.
                    if (ok && core.SelfUpdated) { Process.Start(Application.ExecutablePath, "--cleanup"); Close(); return; }
                    _ready = ok;
                    if (!ok) { _status.Text = "更新失敗,請檢查網路後重試。"; _start.Text = "重試"; }
                    _start.Enabled = true;
                });
            });
        }

        // news.txt: one item a line, Title<TAB>Body<TAB>Url; blank and # lines skipped
        private void LoadNews() {
            Task.Run(() => {
                try {
                    string text;
                    using (var wc = UpdateCore.NewClient()) text = wc.DownloadString(Program.BaseUrl + "news.txt");
                    var items = new List<NewsItem>();
                    // The text is split on newlines and each line is trimmed, which also strips
                    // the carriage return of CRLF files. A line such as "A\tB" has only two fields
                    // and is skipped, and fields after the third are ignored.
                    foreach (var raw in text.Split('\n')) {
                        string line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith("#")) continue;
                        var f = line.Split('\t');
                        if (f.Length < 3) continue;
                        items.Add(new NewsItem { Title = f[0], Body = f[1], Url = f[2] });
                    }
                    // Items are parsed on the worker thread and added on the UI thread. A failed
                    // fetch is only logged and does not block the update.
                    Ui(() => ShowNews(items));
                } catch (Exception ex) { Ui(() => AddLog("無法取得最新消息: " + ex.Message)); }
            });
        }

        private static bool AtsPortOpen() {
            using (var c = new TcpClient()) {
                // Allows 300 ms to connect; a timeout gives false, and a refused connection throws
                // and also gives false.
                try { return c.ConnectAsync("127.0.0.1", LaunchFlow.AtsPort).Wait(300) && c.Connected; } catch { return false; }
            }
        }

        private void Launch() {
            _start.Enabled = false;
            string ats = Path.Combine(_dir, Program.AtsDirName, Program.AtsExeName);
            Task.Run(() => {
                // LaunchFlow receives whether the ATS executable exists, the port probe, a starter
                // that runs ATS elevated in its own folder, a sleep function and a status
                // callback.
                var o = LaunchFlow.Run(File.Exists(ats), AtsPortOpen,
                    () => Process.Start(new ProcessStartInfo(ats) { UseShellExecute = true, Verb = "runas", WorkingDirectory = Path.GetDirectoryName(ats) }),
                    Thread.Sleep, s => Ui(() => _status.Text = s));
                Ui(() => {
                    if (o.CanLaunchGame) {
                        // If the game cannot start, the failure becomes the message box text and
                        // the window stays open.
                        try { Process.Start(new ProcessStartInfo(Path.Combine(_dir, Program.LauncherName)) { WorkingDirectory = _dir }); Close(); return; }
                        catch (Exception ex) { o.Error = "無法啟動遊戲: " + ex.Message; }
                    }
                    MessageBox.Show(this, o.Error, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    _start.Enabled = true;
                });
            });
        }

        /// <summary>--shot: PNG of the whole window. Copies its screen area, since Mono's DrawToBitmap leaves the child controls out.</summary>
        public void DemoShot(string file) {
            // Pumps messages for about one second (20 × 50 ms) so the window and its children are
            // painted before the copy.
            for (int i = 0; i < 20; i++) { Application.DoEvents(); Thread.Sleep(50); }
            using (var bmp = new Bitmap(Width, Height)) {
                // Copies the window's area of the screen, so the window must be visible and not
                // covered.
                using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(Location, Point.Empty, Size);
                bmp.Save(file, ImageFormat.Png);
            }
        }
    }
}
