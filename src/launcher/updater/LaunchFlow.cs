/*
 * Decides whether the game may be launched alongside ATS. It skips ATS when it is absent, reuses
 * it when its port already answers, and otherwise starts it and polls the port until it answers or
 * 30 seconds pass. Run receives every side effect (port probe, start, sleep, status text) as a
 * delegate, so SelfTest can drive it with counters instead of real processes and sockets.
 */
using System;

namespace Updater {
    public enum LaunchDecision { NoAts, AlreadyRunning, Started, StartFailed, Timeout }

    public class LaunchOutcome {
        public LaunchDecision Decision;
        /// <summary>Null when nothing went wrong; otherwise a message for the user.</summary>
        public string Error;
        /// <summary>
        /// True for the three decisions where launching can go ahead. StartFailed and Timeout block
        /// it, and they are also the only decisions that set Error.
        /// </summary>
        public bool CanLaunchGame { get { return Decision == LaunchDecision.NoAts || Decision == LaunchDecision.AlreadyRunning || Decision == LaunchDecision.Started; } }
    }

    public static class LaunchFlow {
        public const int AtsPort = 7000;
        public const int PollIntervalMs = 500;
        /// <summary>
        /// With these values the loop polls 60 times (w = 0, 500, … 29500), so a timeout means
        /// exactly 30000 ms were passed to sleep.
        /// </summary>
        public const int MaxWaitMs = 30000;

        public static LaunchOutcome Run(bool atsExists, Func<bool> isPortOpen, Action startAts, Action<int> sleep, Action<string> status) {
            // Checks stop at the first hit. When ATS is absent, isPortOpen and startAts are never
            // called.
            if (!atsExists) return new LaunchOutcome { Decision = LaunchDecision.NoAts };
            if (isPortOpen()) return new LaunchOutcome { Decision = LaunchDecision.AlreadyRunning };
            status("正在啟動 ATS…");
            // A throwing startAts ends the flow at once, with no polling, and its exception
            // message is embedded in the user-facing Error.
            try { startAts(); } catch (Exception e) { return new LaunchOutcome { Decision = LaunchDecision.StartFailed, Error = "無法啟動 ATS(若出現系統權限提示請按「是」):" + e.Message + "\n請重試。" }; }
            for (int w = 0; w < MaxWaitMs; w += PollIntervalMs) {
                // Each probe comes after a sleep, so the first check happens 500 ms after
                // starting. The seconds shown use integer division: 0 after the first failed
                // probe, 1 after the second.
                sleep(PollIntervalMs);
                if (isPortOpen()) return new LaunchOutcome { Decision = LaunchDecision.Started };
                status("正在啟動 ATS…(" + ((w + PollIntervalMs) / 1000) + "/" + (MaxWaitMs / 1000) + " 秒)");
            }
            return new LaunchOutcome { Decision = LaunchDecision.Timeout, Error = "ATS 在 " + (MaxWaitMs / 1000) + " 秒內沒有就緒(127.0.0.1:" + AtsPort + " 未開啟),尚未啟動遊戲。請重試。" };
        }

        /// <summary>Headless self-test (--selftest-launchflow). Returns success, reports detail via w.</summary>
        public static bool SelfTest(Action<string> w) {
            bool ok = true;
            int starts = 0, sleeps = 0;
            var msgs = new System.Collections.Generic.List<string>();
            // starts and sleeps are captured by the fake delegates and reset before each case. A
            // case passes only if the decision, the start-call count and CanLaunchGame all match.
            Func<string, LaunchOutcome, LaunchDecision, int, bool> chk = delegate (string name, LaunchOutcome o, LaunchDecision want, int wantStarts) {
                bool pass = o.Decision == want && starts == wantStarts && o.CanLaunchGame == (want == LaunchDecision.NoAts || want == LaunchDecision.AlreadyRunning || want == LaunchDecision.Started);
                w((pass ? "PASS " : "FAIL ") + name + " -> " + o.Decision + " canLaunch=" + o.CanLaunchGame + " startAtsCalls=" + starts + " sleptMs=" + sleeps + (o.Error != null ? " error=\"" + o.Error.Replace("\n", " ") + "\"" : ""));
                return pass;
            };

            starts = 0; sleeps = 0;
            ok &= chk("ATS 不存在", Run(false, () => { throw new Exception("不應偵測"); }, () => starts++, ms => sleeps += ms, m => msgs.Add(m)), LaunchDecision.NoAts, 0);

            starts = 0; sleeps = 0;
            ok &= chk("ATS 已在聽", Run(true, () => true, () => starts++, ms => sleeps += ms, m => msgs.Add(m)), LaunchDecision.AlreadyRunning, 0);

            starts = 0; sleeps = 0;
            bool opened = false;
            // The fake sleep opens the port once 1500 ms have accumulated, which is the third
            // sleep, so Started with exactly 1500 ms slept is expected. The trailing && binds
            // before &=.
            ok &= chk("啟動後 7000 開了(第 3 次輪詢)", Run(true, () => opened, () => starts++, ms => { sleeps += ms; if (sleeps >= 1500) opened = true; }, m => msgs.Add(m)), LaunchDecision.Started, 1) && sleeps == 1500;

            starts = 0; sleeps = 0;
            ok &= chk("30 秒逾時", Run(true, () => false, () => starts++, ms => sleeps += ms, m => msgs.Add(m)), LaunchDecision.Timeout, 1) && sleeps == MaxWaitMs;

            starts = 0; sleeps = 0;
            // msgs is never cleared, so msgs[0] is the first status any case produced, which comes
            // from the third case.
            ok &= chk("UAC 取消(Win32Exception)", Run(true, () => false, () => { starts++; throw new System.ComponentModel.Win32Exception(1223, "使用者已取消作業。"); }, ms => sleeps += ms, m => msgs.Add(m)), LaunchDecision.StartFailed, 1) && sleeps == 0 && msgs.Count > 0 && msgs[0] == "正在啟動 ATS…";

            w("狀態訊息首則: " + (msgs.Count > 0 ? msgs[0] : "(無)"));
            return ok;
        }
    }
}
