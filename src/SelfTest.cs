/*
 * Drives an off-screen MainForm through layout, category-expand and process-protection checks. It
 * then takes a live SystemSampler snapshot, checks the sampler's numbers, and shows that snapshot
 * in the form for another layout and protection check. Last, it tests whether saved window
 * positions are accepted. Each result goes through Add, which also echoes it through
 * Program.WriteLine, and Run turns the list into a JSON report with Json.Str. An exception stops
 * the remaining checks and is recorded as one failed entry.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace PcLoadNavigator
{
    /// <summary>--selftest: 本体の確認をひと通り行い、結果を JSON に書き出す。全部通れば 0、それ以外は 1。</summary>
    public static class SelfTest
    {
        /// <summary>
        /// One row of the report: a name, whether it passed, and a human-readable detail.
        /// </summary>
        private sealed class Check
        {
            public string Name;
            public bool Ok;
            public string Detail;
        }

        public static int Run(string path)
        {
            var checks = new List<Check>();
            try
            {
                // If CheckWindow throws, CheckPositions never runs and only the exception row
                // marks the failure.
                CheckWindow(checks);
                CheckPositions(checks);
            }
            catch (Exception ex)
            {
                Add(checks, "例外", false, ex.GetType().Name + ": " + ex.Message);
            }
            bool all = checks.TrueForAll(c => c.Ok);
            var sb = new StringBuilder();
            sb.Append("{\"version\":").Append(Json.Str(Program.Version));
            sb.Append(",\"ok\":").Append(all ? "true" : "false").Append(",\"checks\":[");
            for (int i = 0; i < checks.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append("{\"name\":").Append(Json.Str(checks[i].Name))
                  .Append(",\"ok\":").Append(checks[i].Ok ? "true" : "false")
                  .Append(",\"detail\":").Append(Json.Str(checks[i].Detail)).Append('}');
            }
            sb.Append("]}");
            // Failing to write the report returns 1 even when every check passed.
            try { File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false)); }
            catch (Exception) { return 1; }
            return all ? 0 : 1;
        }

        private static void Add(List<Check> checks, string name, bool ok, string detail)
        {
            checks.Add(new Check { Name = name, Ok = ok, Detail = detail });
            Program.WriteLine((ok ? "OK   " : "NG   ") + name + ": " + detail);
        }

        // 固定データの画面: 2 つの大きさの配置と、展開・終了ボタンの保護。続けて実測の値を映す
        private static void CheckWindow(List<Check> checks)
        {
            // Fresh default settings are used, so no saved settings file can affect the layout
            // checks.
            using (MainForm form = new MainForm(new AppSettings(), true))
            {
                form.StartPosition = FormStartPosition.Manual;
                // The window is placed far off-screen and kept off the taskbar. DoEvents lets it
                // create handles and lay out before anything is measured.
                form.Location = new Point(-32000, -32000);
                form.ShowInTaskbar = false;
                form.Show();
                Application.DoEvents();
                int[,] sizes = new int[,] { { 1280, 820 }, { 1040, 720 } };
                for (int i = 0; i < sizes.GetLength(0); i++)
                {
                    // DoEvents after each resize lets layout finish before CheckLayout looks for
                    // overflow or overlap.
                    form.Size = new Size(Theme.S(sizes[i, 0]), Theme.S(sizes[i, 1]));
                    Application.DoEvents();
                    List<string> problems = form.CheckLayout();
                    Add(checks, "配置 " + sizes[i, 0] + "x" + sizes[i, 1], problems.Count == 0,
                        problems.Count == 0 ? "はみ出し・重なりなし" : string.Join(" / ", problems.ToArray()));
                }

                // Collapsing everything first gives a known start. The check passes only if
                // Browser opens, AiTools stays closed, and Browser then closes again.
                form.TestExpandAll(false);
                form.TestExpand(Categorizer.Browser, true);
                bool opened = form.TestIsExpanded(Categorizer.Browser) && !form.TestIsExpanded(Categorizer.AiTools);
                form.TestExpand(Categorizer.Browser, false);
                Add(checks, "分類の展開", opened && !form.TestIsExpanded(Categorizer.Browser), "Webブラウザを開いて閉じる");

                int browser = form.TestFirstPid(Categorizer.Browser);
                form.TestSelect(Categorizer.Browser, browser);
                // The button text is compared with exact strings, so changing that UI wording
                // makes these checks fail.
                Add(checks, "ブラウザは終了できる", form.TestKillButtonEnabled && form.TestKillButtonText == "選択プロセスを終了",
                    "PID " + browser + ": " + form.TestKillReasonText);

                int feature = form.TestFirstPid(Categorizer.WindowsFeature);
                form.TestSelect(Categorizer.WindowsFeature, feature);
                Add(checks, "Windows機能は保護", !form.TestKillButtonEnabled && form.TestKillButtonText == "重要プロセスを保護",
                    "PID " + feature + ": " + form.TestKillReasonText);

                form.TestSelect(Categorizer.OtherApps, DemoData.UnknownRuntimePid);
                Add(checks, "判別できないランタイムは保護", !form.TestKillButtonEnabled && form.TestKillReasonText.Length > 0,
                    "PID " + DemoData.UnknownRuntimePid + ": " + form.TestKillReasonText);

                // The result must agree three ways: an image loads exactly when picture files
                // exist, and the form's mascot flag matches.
                bool pictures = MascotLibrary.List().Length > 0;
                using (Image mascot = MainForm.LoadMascot())
                {
                    Add(checks, "キャラクター画像", (mascot != null) == pictures && form.TestMascotAvailable == pictures,
                        pictures ? "画像を読み込めました" : "画像がないので表示しません");
                }

                // CheckSampler returns null when sampling fails; the live-data checks are then
                // skipped.
                Snapshot live = CheckSampler(checks);
                if (live != null)
                {
                    form.TestSetSnapshot(live);
                    List<string> problems = form.CheckLayout();
                    Add(checks, "実測の表示", problems.Count == 0, problems.Count == 0 ? "はみ出し・重なりなし" : string.Join(" / ", problems.ToArray()));
                    int self = (int)Native.GetCurrentProcessId();
                    // Stays -1 if the current process is in no category, which makes the
                    // self-protection check fail.
                    int category = -1;
                    foreach (CategoryInfo c in live.Categories)
                        if (c.Processes.Exists(p => p.Pid == self)) category = c.Index;
                    form.TestSelect(category, self);
                    Add(checks, "自分自身は保護", category >= 0 && !form.TestKillButtonEnabled, "PID " + self + ": " + form.TestKillReasonText);
                }
                form.Close();
            }
        }

        // 実測: 2 回の採取で値が範囲内に収まり、分類の CPU が全体と一致する
        private static Snapshot CheckSampler(List<Check> checks)
        {
            SystemSampler sampler = new SystemSampler();
            // The first sample only primes the sampler. The 700 ms pause gives the second sample a
            // real interval to measure.
            sampler.Sample();
            Thread.Sleep(700);
            Snapshot s = sampler.Sample();
            if (s == null)
            {
                Add(checks, "実測", false, "採取できませんでした");
                return null;
            }
            int count = 0;
            double cpu = 0;
            foreach (CategoryInfo c in s.Categories)
            {
                count += c.Count;
                cpu += c.CpuPercent;
            }
            Add(checks, "実測のプロセス", count > 0, count + " 件");
            Add(checks, "実測の範囲", s.CpuPercent >= 0 && s.CpuPercent <= 100 && s.MemoryPercent >= 0 && s.MemoryPercent <= 100,
                string.Format("CPU {0:0.0}% / メモリ {1:0.0}%", s.CpuPercent, s.MemoryPercent));
            // The category CPU values must sum to the overall figure within 0.051 points, so 12.30
            // against 12.34 passes.
            Add(checks, "分類の CPU の合計", Math.Abs(cpu - s.CpuPercent) < 0.051,
                string.Format("分類の合計 {0:0.0}% / 全体 {1:0.0}%", cpu, s.CpuPercent));
            // A MaxInFlight of exactly 1 means no two samples ran at the same time.
            Add(checks, "採取の重なり", sampler.MaxInFlight == 1, "同時に動いた採取 " + sampler.MaxInFlight + " 件");
            return s;
        }

        // 保存した窓の位置: 画面内なら使い、画面外なら使わない
        private static void CheckPositions(List<Check> checks)
        {
            // Only the primary screen's working area is used. A rectangle 20 px inside it must be
            // accepted, and one 4000 px past its bottom-right corner must be rejected.
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            Rectangle[] screens = new Rectangle[] { area };
            bool inside = MainForm.IsUsablePosition(new Rectangle(area.X + 20, area.Y + 20, 800, 600), screens);
            bool outside = MainForm.IsUsablePosition(new Rectangle(area.Right + 4000, area.Bottom + 4000, 800, 600), screens);
            Add(checks, "窓の位置の復元", inside && !outside, "画面内は使う / 画面外は使わない");
        }
    }
}
