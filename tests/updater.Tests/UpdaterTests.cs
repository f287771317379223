/*
 * Tests the built updater.exe by running it under mono as a child process. The environment
 * variable UPDATER_BASE_URL points it at serve.sh, which serves a temporary site folder on a free
 * local port. In that folder, files/ holds the content to install, removed.txt lists paths to
 * delete, and a top-level updater.exe is the self-update. The tests check the exit code and stdout
 * markers, then compare installed bytes with the site's. Each site and game folder is a fresh
 * temporary directory. One test runs UpdateCore inside the test process to check cancellation.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Updater;
using Xunit;

// Each test runs the built updater.exe as a user does (mono updater.exe …) against stubs/update-server/serve.sh.
public class UpdaterTests {
    static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updater.exe");

    static string TempDir() { var d = Path.Combine(Path.GetTempPath(), "updater-test-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }

    static void Write(string root, string rel, byte[] data) {
        string p = Path.Combine(root, rel); Directory.CreateDirectory(Path.GetDirectoryName(p)); File.WriteAllBytes(p, data);
    }

    /// <summary>
    /// The same seed always gives the same bytes, so the site content can be reproduced.
    /// </summary>
    static byte[] Bytes(int n, int seed) { var b = new byte[n]; new Random(seed).NextBytes(b); return b; }

    static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p; }

    // The update-server stand-in publishing a site folder on a free port.
    class Site : IDisposable {
        public readonly string Dir = TempDir();
        public string Url;
        Process _server;
        public Site Serve() {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
            int port = FreePort();
            Url = "http://127.0.0.1:" + port + "/";
            // Passes the site folder and port to serve.sh. Stderr is read and discarded so its
            // output does not pile up in the pipe.
            _server = Process.Start(new ProcessStartInfo("bash", "\"" + Path.Combine(root, "stubs/update-server/serve.sh") + "\" \"" + Dir + "\" " + port) { UseShellExecute = false, RedirectStandardError = true });
            _server.ErrorDataReceived += (s, e) => { };
            _server.BeginErrorReadLine();
            // Polls every 100 ms until a TCP connect succeeds, and fails the test after 20 s.
            for (var end = DateTime.UtcNow.AddSeconds(20); ; Thread.Sleep(100)) {
                try { using (new TcpClient("127.0.0.1", port)) return this; } catch (SocketException) { Assert.True(DateTime.UtcNow < end, "serve.sh did not start"); }
            }
        }
        public void Dispose() { if (_server != null && !_server.HasExited) _server.Kill(); }
    }

    static Process Start(string exe, string args, string url) {
        var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false, RedirectStandardOutput = true };
        psi.EnvironmentVariables["UPDATER_BASE_URL"] = url;
        return Process.Start(psi);
    }

    /// <summary>
    /// Reads all of stdout before waiting for exit, so a full pipe cannot stall the child. A wrong
    /// exit code reports the captured output.
    /// </summary>
    static string Run(string exe, string args, string url, int wantExit) {
        using (var p = Start(exe, args, url)) {
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.True(p.ExitCode == wantExit, "exit " + p.ExitCode + ":\n" + output);
            return output;
        }
    }

    /// <summary>
    /// Includes a name with a space and two nested folders.
    /// </summary>
    static readonly string[] SiteFiles = { "ValnoVik.exe", "data/maps/world 1.pak", "ATS/ATS_GUI.exe" };

    static Site GameSite() {
        var site = new Site();
        // File i gets 20000 + i × 777 bytes from seed i, so the sizes are 20000, 20777 and 21554.
        for (int i = 0; i < SiteFiles.Length; i++) Write(site.Dir, "files/" + SiteFiles[i], Bytes(20000 + i * 777, i));
        File.WriteAllText(Path.Combine(site.Dir, "removed.txt"), "old/gone.txt\n");
        return site.Serve();
    }

    static void AssertInstalled(Site site, string game) {
        foreach (var f in SiteFiles) Assert.Equal(File.ReadAllBytes(Path.Combine(site.Dir, "files", f)), File.ReadAllBytes(Path.Combine(game, f)));
    }

    [Fact]
    public void InstallsRemovesAndRepairs() {
        using (var site = GameSite()) {
            string game = TempDir();
            // Lets the test check that the path listed in removed.txt is deleted.
            Write(game, "old/gone.txt", Bytes(10, 9));
            Assert.Contains("SELFTEST OK", Run(Exe, "--selftest \"" + game + "\"", site.Url, 0));
            AssertInstalled(site, game);
            Assert.False(File.Exists(Path.Combine(game, "old/gone.txt")));

            // Uses 20777 bytes, the same size as the site's file, so the repair must notice
            // changed content and not just a changed size.
            File.WriteAllBytes(Path.Combine(game, SiteFiles[1]), Bytes(20777, 5)); // same size, other bytes
            Assert.Contains("SELFTEST OK", Run(Exe, "--selftest \"" + game + "\"", site.Url, 0));
            AssertInstalled(site, game);
        }
    }

    [Fact]
    public void UpdatesItselfAndCleansUp() {
        using (var site = new Site()) {
            string self = Path.Combine(TempDir(), "updater.exe");
            File.Copy(Exe, self);
            var mine = File.ReadAllBytes(Exe);
            // Adding one zero byte makes the served updater differ from the running one.
            var newer = new byte[mine.Length + 1]; mine.CopyTo(newer, 0);
            File.WriteAllBytes(Path.Combine(site.Dir, "updater.exe"), newer);
            site.Serve();
            Assert.Contains("SELF-UPDATED", Run(self, "--selftest \"" + TempDir() + "\" --self", site.Url, 0));
            Assert.Equal(newer, File.ReadAllBytes(self));
            Assert.Equal(mine, File.ReadAllBytes(self + ".old"));

            // The --cleanup run must delete the .old copy kept by the self-update.
            Run(self, "--selftest-launchflow --cleanup", site.Url, 0);
            Assert.False(File.Exists(self + ".old"));
        }
    }

    [Fact]
    public void UnreachableServerFails() {
        // Nothing listens on this port, so fetching the update list fails and the run exits with
        // code 1.
        string output = Run(Exe, "--selftest \"" + TempDir() + "\"", "http://127.0.0.1:" + FreePort() + "/", 1);
        Assert.Contains("無法取得更新清單: ", output);
        Assert.Contains("SELFTEST FAILED", output);
    }

    [Fact]
    public void FileFailingVerificationIsRetriedThenFails() {
        using (var site = GameSite()) {
            File.AppendAllText(Path.Combine(site.Dir, "files", SiteFiles[0]), "changed after publishing");
            string game = TempDir();
            string output = Run(Exe, "--selftest \"" + game + "\"", site.Url, 1);
            // The file is reported on its eighth and last attempt, and neither it nor its .part
            // file may remain.
            Assert.Contains("下載失敗(8/8) " + SiteFiles[0] + ": 檔案驗證失敗", output);
            Assert.False(File.Exists(Path.Combine(game, SiteFiles[0])));
            Assert.False(File.Exists(Path.Combine(game, SiteFiles[0] + ".part")));
        }
    }

    [Fact]
    public void CancelStopsTheRunningUpdate() {
        using (var site = GameSite()) {
            File.AppendAllText(Path.Combine(site.Dir, "files", SiteFiles[0]), "changed after publishing");
            // UpdateCore runs in this process, so the variable is set here and not in a child's
            // environment.
            Environment.SetEnvironmentVariable("UPDATER_BASE_URL", site.Url); // read once, by Program's static field
            string game = TempDir();
            var cts = new CancellationTokenSource();
            var core = new UpdateCore(game, Exe, false);
            // The first log line comes from the first failed download. Finishing within 5 s shows
            // that cancellation cuts the remaining attempts short.
            core.Log += s => cts.Cancel(); // cancel at the first failed download, as closing the window does
            var watch = Stopwatch.StartNew();
            Assert.False(core.Run(cts.Token));
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(5), "took " + watch.Elapsed);
            Assert.False(File.Exists(Path.Combine(game, SiteFiles[0])));
            Assert.False(File.Exists(Path.Combine(game, SiteFiles[0] + ".part")));
        }
    }

    [Fact]
    public void LaunchFlowDecisions() {
        Assert.Contains("LAUNCHFLOW OK", Run(Exe, "--selftest-launchflow", "", 0));
    }

    [Fact]
    public void WindowInstallsOnOpen() {
        using (var site = GameSite()) {
            string game = TempDir();
            File.Copy(Exe, Path.Combine(game, "updater.exe"));
            // With no arguments the window opens and updates by itself. The loop fails after 60 s
            // or if the process exits early.
            using (var p = Start(Path.Combine(game, "updater.exe"), "", site.Url)) {
                try {
                    for (var end = DateTime.UtcNow.AddSeconds(60); !Array.TrueForAll(SiteFiles, f => File.Exists(Path.Combine(game, f))); Thread.Sleep(200))
                        Assert.True(DateTime.UtcNow < end && !p.HasExited, "window did not install");
                    AssertInstalled(site, game);
                } finally { if (!p.HasExited) p.Kill(); }
            }
        }
    }

    [Fact]
    public void ShotShowsTheWholeWindow() {
        string png = Path.Combine(TempDir(), "shot.png");
        Run(Exe, "--shot \"" + png + "\"", "", 0);
        using (var bmp = new Bitmap(png)) {
            bool fileBar = false, allBar = false;
            for (int y = 0; y < bmp.Height; y++) for (int x = 0; x < bmp.Width; x++) {
                // The mask drops alpha so that only RGB is compared with MainForm's two bar
                // colours.
                int c = bmp.GetPixel(x, y).ToArgb() & 0xffffff;
                fileBar |= c == 0xe8a838; allBar |= c == 0x78c450;
            }
            Assert.True(fileBar && allBar, "the bars' colours are not in the shot");
        }
    }
}
