/*
 * Entry point that handles command-line modes before any window exists, then opens the normal
 * updater window. --cleanup anywhere deletes the .old copy left by a self-update. --selftest runs
 * UpdateCore headlessly on the folder in the second argument, with --self allowing self-update.
 * --selftest-launchflow runs LaunchFlow's checks. Both test modes print to the console and return
 * 0 or 1.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace Updater {

    static class Program {
        /// <summary>
        /// The environment variable overrides the server root. Manifest and file URLs are appended
        /// to it directly, so it should end with a slash.
        /// </summary>
        public static readonly string BaseUrl = Environment.GetEnvironmentVariable("UPDATER_BASE_URL") ?? "https://game-updates.example/update/";
        public const string LauncherName = "ValnoVik.exe";
        public const string AtsDirName = "ATS";
        public const string AtsExeName = "ATS_GUI.exe";

        [STAThread]
        static int Main(string[] args) {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11;

            string dir = Path.GetDirectoryName(Application.ExecutablePath);
            foreach (var a in args) if (a == "--cleanup") { try { File.Delete(Application.ExecutablePath + ".old"); } catch {} }

            if (args.Length >= 2 && args[0] == "--selftest") {
                bool self = args.Length >= 3 && args[2] == "--self";
                var core = new UpdateCore(args[1], Application.ExecutablePath, self);
                core.Log += s => Console.WriteLine(s);
                bool r = core.Run(CancellationToken.None);
                if (core.SelfUpdated) Console.WriteLine("SELF-UPDATED");
                Console.WriteLine(r ? "SELFTEST OK" : "SELFTEST FAILED");
                return r ? 0 : 1;
            }
            if (args.Length >= 1 && args[0] == "--selftest-launchflow") {
                bool r = LaunchFlow.SelfTest(s => Console.WriteLine(s));
                Console.WriteLine(r ? "LAUNCHFLOW OK" : "LAUNCHFLOW FAILED");
                return r ? 0 : 1;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Visual styles are already set here, so this form renders like the normal one. It is
            // shown and pumped once before DemoShot receives the second argument.
            if (args.Length >= 2 && args[0] == "--shot") {
                var form = new MainForm(dir, true);
                form.Show();
                Application.DoEvents();
                form.DemoShot(args[1]);
                return 0;
            }
            Application.Run(new MainForm(dir));
            return 0;
        }
    }
}
