/*
 * Runs Program.Main as a user would: through a separate mono process for help, capture and
 * selftest, and in-process for the demo and single-instance start, where the message loop blocks
 * until the form closes. The in-process tests start a WinForms timer before calling Main, so its
 * ticks fire on the UI thread inside that loop. Each tick inspects the open window, records what
 * it sees and closes the form, which makes Main return. Only then are the recorded values
 * asserted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace PcLoadNavigator.Tests
{
    /// <summary>The command line (Program.Main), run the way a user starts the exe.</summary>
    public class ProgramTests
    {
        /// <summary>
        /// Starts the built assembly under mono with the given argument string, collects everything
        /// it prints and returns its exit code. The test fails if the process is still running
        /// after two minutes.
        /// </summary>
        private static int RunExe(string args, out string output)
        {
            var psi = new ProcessStartInfo("mono", "\"" + typeof(Program).Assembly.Location + "\" " + args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8
            };
            using (Process p = Process.Start(psi))
            {
                // Standard output is drained to the end before waiting, so a child that prints a
                // lot cannot block on a full pipe while the test waits for it to exit.
                output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(120000));
                return p.ExitCode;
            }
        }

        [Fact]
        public void HelpPrintsTheUsageAndExitsZero()
        {
            Assert.Equal(0, RunExe("--help", out string output));
            Assert.Contains("PC負荷ナビ " + Program.Version, output);
            Assert.Contains("--selftest <path>", output);
            Assert.Contains("--capture <path> --live", output);
        }

        [Fact]
        public void DemoOpensTheWindowOnTheFixedData()
        {
            MainForm seen = null;
            bool browserOpen = false;
            int firstBrowser = 0, points = 0;
            // Polls every 200 ms until the demo MainForm exists and is visible, then stops itself
            // so the checks and Close run only once.
            var timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                seen = Application.OpenForms.OfType<MainForm>().FirstOrDefault();
                if (seen == null || !seen.Visible) return;
                timer.Stop();
                browserOpen = seen.TestIsExpanded(Categorizer.Browser);
                firstBrowser = seen.TestFirstPid(Categorizer.Browser);
                points = Ui.Get<HistoryStore>(seen, "history").Snapshot().Length;
                seen.Close();
            };
            timer.Start();
            // Main blocks here until the tick above closes the form; the three fields are filled
            // in by then.
            Assert.Equal(0, Program.Main(new[] { "--demo" }));
            Assert.True(browserOpen);
            Assert.Equal(9120, firstBrowser);
            Assert.Equal(DemoData.BuildHistory().Snapshot().Length, points);
        }

        [Fact]
        public void CaptureSavesTheThreeScreensAtBothSizes()
        {
            string dir = Ui.TempDir();
            Assert.Equal(0, RunExe("--capture \"" + dir + "\"", out string output));
            string[] files = Directory.GetFiles(dir, "*.png");
            // Six files are three screens at two sizes each. A file is expected at 1280x820 when
            // its name contains that size, and at 1040x720 otherwise.
            Assert.Equal(6, files.Length);
            foreach (string f in files)
            {
                Assert.Contains("保存: " + f, output);
                using (Image img = Image.FromFile(f))
                    Assert.Equal(f.Contains("1280x820") ? new Size(1280, 820) : new Size(1040, 720), img.Size);
            }
            Assert.True(File.Exists(Path.Combine(dir, "screen_1040x720_runtime.png")));
        }

        [Fact]
        public void CaptureLiveSavesNormalAndTimelineFromThisMachine()
        {
            string dir = Ui.TempDir();
            // The target is a single file name. The four outputs expected below are derived from
            // it, one per size with and without the timeline view.
            Assert.Equal(0, RunExe("--capture \"" + Path.Combine(dir, "live.png") + "\" --live", out string output));
            string[] names = Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n).ToArray();
            Assert.Equal(new[] { "live_1040x720.png", "live_1040x720_timeline.png", "live_1280x820.png", "live_1280x820_timeline.png" }, names);
            Assert.Equal(4, output.Split('\n').Count(l => l.StartsWith("保存: ")));
        }

        [Fact]
        public void SelftestWritesEveryCheckAndItsExitCode()
        {
            string path = Path.Combine(Ui.TempDir(), "out.json");
            Assert.Equal(0, RunExe("--selftest \"" + path + "\"", out _));
            // The report is read with the program's own Json parser: a root object with a "checks"
            // list, where each entry has ok, name and detail.
            var root = (Dictionary<string, object>)Json.Parse(File.ReadAllText(path));
            var checks = (List<object>)root["checks"];
            Assert.True(checks.Count >= 10);
            foreach (Dictionary<string, object> c in checks)
                Assert.True((bool)c["ok"], (string)c["name"] + ": " + (string)c["detail"]);
            Assert.Equal(true, root["ok"]);

            // the file can't be written: not a pass
            Assert.Equal(1, RunExe("--selftest \"" + Path.Combine(path, "no", "such.json") + "\"", out _));
        }

        [Fact]
        public void NormalStartRunsOneInstanceAndASecondStartBringsItForward()
        {
            Ui.FreshRoot();
            int step = 0, second = -1;
            bool broughtForward = false;
            var timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                // The running form is read from Program's static mainForm field. Until its handle
                // exists the tick just waits.
                MainForm form = Ui.Get<MainForm>(typeof(Program), "mainForm");
                if (form == null || !form.IsHandleCreated) return;
                // Step 0 hides the first window and calls Main again in-process as a second start.
                // That call must return 0, and the first window must become visible again, which
                // step 1 then observes before closing it.
                if (step == 0 && form.Visible) { form.Hide(); second = Program.Main(new string[0]); step = 1; }
                else if (step == 1 && form.Visible) { broughtForward = true; timer.Stop(); form.Close(); }
            };
            timer.Start();
            Assert.Equal(0, Program.Main(new string[0]));
            Assert.Equal(0, second);
            Assert.True(broughtForward);
        }
    }
}
