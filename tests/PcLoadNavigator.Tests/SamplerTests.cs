/*
 * Runs the sampler on this machine's real processes, then checks how they are classified and
 * whether they may be ended. Child processes started here, such as sleep and python3 scripts, are
 * found by PID in a snapshot and handed to SafeTerminator. Each test kills any child still running
 * in its finally block. The Check, labelling and Classify tests use DemoData and hand-built
 * ProcInfo objects, so they do not depend on what is running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace PcLoadNavigator.Tests
{
    /// <summary>SystemSampler → Categorizer → SafeTerminator on this machine's own processes.</summary>
    public class SamplerTests
    {
        /// <summary>
        /// Searches the processes of every category, since the test does not know in advance which
        /// category a PID lands in.
        /// </summary>
        private static ProcInfo Find(Snapshot s, int pid)
        {
            return s.Categories.SelectMany(c => c.Processes).FirstOrDefault(p => p.Pid == pid);
        }

        private static Process Start(string file, string args)
        {
            return Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false });
        }

        /// <summary>
        /// Takes a first sample, waits 300 ms and returns the second. Per-process CPU is measured
        /// over the gap between the two samples.
        /// </summary>
        private static Snapshot SampleTwice(SystemSampler sampler)
        {
            sampler.Sample();
            Thread.Sleep(300);
            return sampler.Sample();
        }

        [Fact]
        public void TwoSamplesFindThisProcessWithinRange()
        {
            Snapshot s = SampleTwice(new SystemSampler());
            ProcInfo self = Find(s, Process.GetCurrentProcess().Id);
            Assert.NotNull(self);
            Assert.Equal(Categorizer.OtherApps, self.Category);
            Assert.True(self.WorkingSet > 0);
            Assert.InRange(s.CpuPercent, 0, 100);
            Assert.InRange(s.MemoryPercent, 0.01, 100);
            // Category CPU must add up to the machine total, compared to one decimal place.
            Assert.Equal(s.CpuPercent, s.Categories.Sum(c => c.CpuPercent), 1);
        }

        [Fact]
        public void ExecuteEndsTheChildAndRefusesWhenItsStartTimeChanged()
        {
            Process child = Start("sleep", "300");
            try
            {
                var sampler = new SystemSampler();
                ProcInfo p = Find(SampleTwice(sampler), child.Id);
                // A copy with a start time one minute earlier looks like a different process
                // reusing the same PID. Execute must refuse it and leave the child running.
                var moved = new ProcInfo { Name = p.Name, Pid = p.Pid, ExePath = p.ExePath, StartTime = p.StartTime.AddMinutes(-1), SessionId = p.SessionId, Category = p.Category };
                Assert.False(SafeTerminator.Execute(moved, sampler.SelfPid, sampler.SelfSession, out string refused));
                Assert.Equal("PID が別のプロセスに再利用されています。安全のため中止します。", refused);
                Assert.False(child.HasExited);

                Assert.True(SafeTerminator.Execute(p, sampler.SelfPid, sampler.SelfSession, out string done));
                Assert.Equal("sleep (PID " + child.Id + ") を終了しました。", done);
                Assert.True(child.WaitForExit(5000));
            }
            finally
            {
                if (!child.HasExited) child.Kill();
            }
        }

        /// <summary>
        /// Two python3 processes share one runtime and differ only in the script they run: one
        /// under a .codex folder, one in a project folder. The command line must separate their
        /// categories, labels and fingerprints.
        /// </summary>
        [Fact]
        public void SharedRuntimeIsToldApartByItsCommandLineAndEndedThroughItsFingerprint()
        {
            string codex = Path.Combine(Ui.TempDir(), ".codex");
            string work = Path.Combine(Ui.TempDir(), "shop-api");
            Directory.CreateDirectory(codex);
            Directory.CreateDirectory(work);
            File.WriteAllText(Path.Combine(codex, "agent.py"), "import time\ntime.sleep(300)\n");
            File.WriteAllText(Path.Combine(work, "server.py"), "import time\ntime.sleep(300)\n");
            Process ai = Start("/usr/bin/python3", Path.Combine(codex, "agent.py"));
            Process app = Start("/usr/bin/python3", Path.Combine(work, "server.py"));
            try
            {
                var sampler = new SystemSampler();
                Snapshot s = SampleTwice(sampler);
                ProcInfo a = Find(s, ai.Id), b = Find(s, app.Id);
                Assert.Equal(Categorizer.AiTools, a.Category);
                Assert.StartsWith("agent (", a.OriginLabel);
                Assert.Equal(Categorizer.OtherApps, b.Category);
                Assert.StartsWith("shop-api (", b.OriginLabel);
                Assert.NotEqual(a.Origin.Fingerprint, b.Origin.Fingerprint);

                // Find returns the same object as b, so the fingerprint is put back below before
                // the real end request.
                ProcInfo swapped = Find(s, app.Id);
                string real = swapped.Origin.Fingerprint;
                swapped.Origin.Fingerprint = a.Origin.Fingerprint;
                // With the other process's fingerprint, the command-line check fails and nothing
                // is ended.
                Assert.False(SafeTerminator.Execute(swapped, sampler.SelfPid, sampler.SelfSession, out string refused));
                Assert.StartsWith("起動時の引数が選択時と異なります。", refused);
                swapped.Origin.Fingerprint = real;
                Assert.True(SafeTerminator.Execute(swapped, sampler.SelfPid, sampler.SelfSession, out _));
                Assert.True(app.WaitForExit(5000));
                // Only the targeted process ends; the other python3 process is still running.
                Assert.False(ai.HasExited);
            }
            finally
            {
                foreach (Process p in new[] { ai, app }) if (!p.HasExited) p.Kill();
            }
        }

        [Fact]
        public void RuntimeWithoutCommandLineStaysProtectedWithItsReason()
        {
            ProcInfo p = DemoData.Build().Categories[Categorizer.OtherApps].Processes.First(x => x.Pid == DemoData.UnknownRuntimePid);
            Assert.Equal("判別できません", p.OriginLabel);
            // 1000 and 1 are the caller's own PID and session, as passed to Check throughout these
            // tests.
            SafeTerminator.Decision d = SafeTerminator.Check(p, 1000, 1);
            Assert.False(d.Allowed);
            Assert.Equal("python は他のツールと区別できないので保護中です (起動時の引数を読み取れません)。", d.Reason);
        }

        [Fact]
        public void CheckRefusesEachProtectedCase()
        {
            // A baseline that Check allows: a browser process in the caller's session, with a PID
            // other than 4 or the caller's own and a known exe path.
            Func<ProcInfo> browser = () => new ProcInfo { Name = "chrome", Pid = 9120, ExePath = "/opt/chrome/chrome", Category = Categorizer.Browser, SessionId = 1 };
            Assert.True(SafeTerminator.Check(browser(), 1000, 1).Allowed);
            Assert.Equal("内訳から 1 件を選んでください。", SafeTerminator.Check(null, 1000, 1).Reason);

            // Each change breaks one rule from the allowed baseline: a Windows-feature category,
            // PID 4, the caller's own PID, no exe path, a svchost name, or another session. Every
            // one must be refused with a full-sentence reason.
            var cases = new Action<ProcInfo>[]
            {
                p => p.Category = Categorizer.WindowsFeature,
                p => p.Pid = 4,
                p => p.Pid = 1000,
                p => p.ExePath = string.Empty,
                p => p.Name = "svchost",
                p => p.SessionId = 2,
            };
            foreach (Action<ProcInfo> change in cases)
            {
                ProcInfo p = browser();
                change(p);
                SafeTerminator.Decision d = SafeTerminator.Check(p, 1000, 1);
                Assert.False(d.Allowed);
                Assert.EndsWith("。", d.Reason);
            }

            // 保護の理由は、終了できる分類 (AIイラストも) を挙げる
            ProcInfo art = browser();
            art.Category = Categorizer.AiArt;
            Assert.True(SafeTerminator.Check(art, 1000, 1).Allowed);
            art.Category = Categorizer.WindowsFeature;
            // A refused process's reason lists the categories that can be ended, and the AiArt
            // name must be among them.
            Assert.Contains(Categorizer.Names[Categorizer.AiArt], SafeTerminator.Check(art, 1000, 1).Reason);
        }

        [Fact]
        public void OriginLabelsComeFromTheToolAndTheParent()
        {
            CategoryInfo[] c = DemoData.Build().Categories;
            string[] ai = c[Categorizer.AiTools].Processes.Where(p => p.IsSharedRuntime).Select(p => p.OriginLabel).OrderBy(x => x).ToArray();
            Assert.Equal(new[] { "claude-code (WindowsTerminal)", "codex (ChatGPT)" }, ai);
            Assert.Equal("stable-diffusion-webui (WindowsTerminal)", c[Categorizer.AiArt].Processes.First(p => p.IsSharedRuntime).OriginLabel);
            string[] other = c[Categorizer.OtherApps].Processes.Where(p => p.IsSharedRuntime).Select(p => p.OriginLabel).OrderBy(x => x).ToArray();
            Assert.Equal(new[] { "shop-api (Code)", "vite (WindowsTerminal)", "判別できません" }, other);

            // Without a command line or parent (-1), the origin is labelled as interactive mode,
            // and the full label names the runtime.
            ProcessOrigin o = ProcessIdentity.Build("node", "node", string.Empty, -1);
            Assert.Equal("対話モード", o.ShortLabel);
            Assert.Equal("node で動く 対話モード", o.FullLabel);
            // With a zero handle, the cache resolves nothing and returns null.
            Assert.Null(new ProcessIdentityCache().Resolve(IntPtr.Zero, "chrome", 1, DateTime.Now));
            // Fingerprints are repeatable for the same command line and differ when only the
            // script name differs.
            Assert.Equal(ProcessIdentity.Fingerprint("node a.js"), ProcessIdentity.Fingerprint("node a.js"));
            Assert.NotEqual(ProcessIdentity.Fingerprint("node a.js"), ProcessIdentity.Fingerprint("node b.js"));
        }

        [Fact]
        public void ClassifyFollowsTheNameTablesEvidenceAndExtraNames()
        {
            // The table match still holds when the name carries extra suffixes after ".exe".
            Assert.Equal(Categorizer.WindowsUpdate, Categorizer.Classify("TiWorker.exe.old.2", null));
            Assert.Equal(Categorizer.Antivirus, Categorizer.Classify("MsMpEng", null));
            Assert.Equal(Categorizer.Browser, Categorizer.Classify("msedgewebview2", null));
            // Here the name tells nothing, and the ".claude" folder in the path decides AiTools.
            Assert.Equal(Categorizer.AiTools, Categorizer.Classify("helper", @"C:\Users\a\AppData\Local\AnthropicClaude\..\.claude\helper.exe"));
            Assert.Equal(Categorizer.AiArt, Categorizer.Classify("Eagle", null));
            Assert.Equal(Categorizer.WindowsFeature, Categorizer.Classify("dwm", null));
            Assert.Equal(Categorizer.CloudSync, Categorizer.Classify("OneDrive", null));
            Assert.Equal(Categorizer.OtherApps, Categorizer.Classify(string.Empty, null));
            Assert.Equal(Categorizer.OtherApps, Categorizer.Classify("node", @"C:\nodejs\node.exe", null));
            // node and python fall into OtherApps unless their origin points elsewhere, as a
            // ComfyUI command line does here.
            Assert.Equal(Categorizer.AiArt, Categorizer.Classify("python", @"C:\py\python.exe",
                ProcessIdentity.Build("python", @"python D:\ComfyUI\main.py", "cmd", 1)));

            Assert.Equal(Categorizer.OtherApps, Categorizer.Classify("MegaSync", null));
            // NormalizeExtraNames trims the names, lowercases them, drops ".exe" and merges
            // duplicates, so three inputs give one name.
            var extra = new AppSettings { ExtraCloudSyncNames = Categorizer.NormalizeExtraNames(new[] { " MegaSync.EXE ", "megasync", "" }) };
            Assert.Equal(new[] { "megasync" }, extra.ExtraCloudSyncNames);
            // Configure changes shared state for every Classify call; passing null in the finally
            // block resets it so other tests see the defaults.
            Categorizer.Configure(extra);
            try { Assert.Equal(Categorizer.CloudSync, Categorizer.Classify("MegaSync", null)); }
            finally { Categorizer.Configure(null); }

            CategoryInfo[] c = DemoData.Build().Categories;
            Assert.Equal("Codex & Claude Desktop", c[Categorizer.AiTools].Name);
            // After the Claude processes are removed, ResolveAiToolsName renames the category
            // after the tools still present.
            c[Categorizer.AiTools].Processes.RemoveAll(p => Categorizer.VendorOf(p.Name, p.ExePath, p.Origin) == Categorizer.AiVendor.ClaudeTool);
            Categorizer.ResolveAiToolsName(c);
            Assert.Equal("Codex Desktop", c[Categorizer.AiTools].Name);
        }
    }
}
