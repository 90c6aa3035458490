/*
 * Builds a fixed demo snapshot and a fixed demo history without reading the system. Each process
 * is built through P, optionally given an origin through Shared or Unknown, and summed into its
 * category by Add. Build then runs the same steps a snapshot goes through: reconciling CPU and
 * memory, sorting each category by SortScore, resolving the AI tools name and running
 * Analyzer.Evaluate. BuildHistory produces 180 points from sine waves, so the graph and its cause
 * labels always look the same.
 */
using System;

namespace PcLoadNavigator
{
    /// <summary>起動のデモで映す値。本番の計算とは別に持つ。</summary>
    public static class DemoData
    {
        // 情報が集まらなかったプロセスとして見せる PID。
        public const int UnknownRuntimePid = 12320;

        private static ProcInfo P(string name, int pid, string path, int category,
                                  double cpu, long wsMb, double io)
        {
            // Working set is given in megabytes and converted to bytes. Private bytes are taken as
            // 80% of it, truncated to whole megabytes: 42 MB gives 33.6, which becomes 33 MB.
            return new ProcInfo
            {
                Name = name,
                Pid = pid,
                ExePath = path,
                Category = category,
                CpuPercent = cpu,
                WorkingSet = wsMb * 1048576L,
                PrivateBytes = (long)(wsMb * 0.8) * 1048576L,
                IoMBps = io,
                StartTime = new DateTime(2026, 1, 1, 9, 0, 0),
                SessionId = 1
            };
        }

        private static ProcInfo Shared(ProcInfo p, string commandLine, string parentName, int parentPid)
        {
            // Gives the process an origin built from its command line and its parent's name and
            // PID, so the same executable can show up under different origins.
            p.Origin = ProcessIdentity.Build(p.Name, commandLine, parentName, parentPid);
            return p;
        }

        private static ProcInfo Unknown(ProcInfo p)
        {
            // A null command line, an empty parent name and a parent PID of -1 stand for a process
            // with no origin clues.
            p.Origin = ProcessIdentity.Build(p.Name, null, string.Empty, -1);
            return p;
        }

        public static Snapshot Build()
        {
            Snapshot s = new Snapshot();
            s.Time = new DateTime(2026, 1, 1, 14, 30, 15);
            s.MemoryTotalBytes = 17179869184L;
            // Used memory is set to 63% of the total, which matches MemoryPercent.
            s.MemoryUsedBytes = (long)(s.MemoryTotalBytes * 0.63);
            s.MemoryPercent = 63;
            s.CpuPercent = 52.4;
            s.DiskPercent = 38;
            s.TotalIoMBps = 57;
            s.DriveWrites = new DriveWrite[]
            {
                MakeDrive("C:", 3.4),
                MakeDrive("E:", 28.6)
            };
            // Categories must exist before any Add call, because Add indexes this array by each
            // process's Category.
            s.Categories = Categorizer.CreateEmpty();

            // Windows Update の常駐プロセス（待機中なのでほとんど動いていない）
            Add(s, P("MoUsoCoreWorker", 3120, @"C:\Windows\System32\MoUsoCoreWorker.exe", Categorizer.WindowsUpdate, 0.6, 42, 0.2));

            Add(s, P("MsMpEng", 2288, @"C:\ProgramData\Microsoft\Windows Defender\MsMpEng.exe", Categorizer.Antivirus, 4.2, 320, 3.1));
            Add(s, P("SecurityHealthService", 4412, @"C:\Windows\System32\SecurityHealthService.exe", Categorizer.Antivirus, 0.3, 24, 0));

            Add(s, P("chrome", 9120, @"C:\Program Files\Google\Chrome\Application\chrome.exe", Categorizer.Browser, 18.4, 1180, 6.2));
            Add(s, P("chrome", 9344, @"C:\Program Files\Google\Chrome\Application\chrome.exe", Categorizer.Browser, 7.1, 640, 1.4));
            Add(s, P("msedge", 10240, @"C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe", Categorizer.Browser, 5.2, 520, 0.8));
            Add(s, P("msedgewebview2", 10310, @"C:\Program Files (x86)\Microsoft\EdgeWebView\Application\msedgewebview2.exe", Categorizer.Browser, 2.0, 210, 0.2));

            // AI 系：同じ node.exe を別のツールの子どもにして、親で名前が変わることを見せる
            Add(s, P("ChatGPT", 7788, @"C:\Users\demo\AppData\Local\Programs\ChatGPT\ChatGPT.exe", Categorizer.AiTools, 6.6, 730, 1.1));
            Add(s, Shared(P("node", 7912, @"C:\Users\demo\.codex\bin\node.exe", Categorizer.AiTools, 3.4, 260, 0.6),
                          @"""C:\Users\demo\.codex\bin\node.exe"" C:\Users\demo\.codex\bin\codex.js serve",
                          "ChatGPT", 7788));
            Add(s, P("Claude", 7840, @"C:\Users\demo\AppData\Local\Programs\Claude\Claude.exe", Categorizer.AiTools, 4.2, 560, 0.9));
            Add(s, Shared(P("node", 7980, @"C:\Program Files\nodejs\node.exe", Categorizer.AiTools, 2.7, 310, 0.4),
                          @"""C:\Program Files\nodejs\node.exe"" C:\Users\demo\.claude\local\claude-code\cli.js",
                          "WindowsTerminal", 9600));

            Add(s, Shared(P("python", 65280, @"C:\Python312\python.exe", Categorizer.AiArt, 18.2, 8400, 3.2),
                          @"""C:\Python312\python.exe"" D:\AI\stable-diffusion-webui\launch.py --xformers",
                          "WindowsTerminal", 9600));
            Add(s, P("Eagle", 25020, @"C:\Program Files\Eagle\Eagle.exe", Categorizer.AiArt, 1.4, 1400, 0.5));
            Add(s, P("StabilityMatrix", 29484, @"C:\Users\demo\AppData\Roaming\StabilityMatrix\StabilityMatrix.exe", Categorizer.AiArt, 0.6, 610, 0.1));

            Add(s, P("dwm", 1584, @"C:\Windows\System32\dwm.exe", Categorizer.WindowsFeature, 2.4, 180, 0.1));
            Add(s, P("explorer", 6120, @"C:\Windows\explorer.exe", Categorizer.WindowsFeature, 1.2, 240, 0.3));
            Add(s, P("SearchIndexer", 3980, @"C:\Windows\System32\SearchIndexer.exe", Categorizer.WindowsFeature, 0.9, 130, 2.4));
            Add(s, P("svchost", 1320, @"C:\Windows\System32\svchost.exe", Categorizer.WindowsFeature, 0.7, 90, 0.1));

            Add(s, P("OneDrive", 8460, @"C:\Users\demo\AppData\Local\Microsoft\OneDrive\OneDrive.exe", Categorizer.CloudSync, 2.8, 210, 12.5));
            Add(s, P("Dropbox", 8620, @"C:\Program Files (x86)\Dropbox\Client\Dropbox.exe", Categorizer.CloudSync, 1.1, 320, 4.0));

            Add(s, P("Excel", 11020, @"C:\Program Files\Microsoft Office\root\Office16\EXCEL.EXE", Categorizer.OtherApps, 3.1, 480, 0.4));
            Add(s, P("Teams", 11460, @"C:\Users\demo\AppData\Local\Microsoft\Teams\Teams.exe", Categorizer.OtherApps, 1.6, 390, 0.2));
            Add(s, P("Slack", 11700, @"C:\Users\demo\AppData\Local\slack\slack.exe", Categorizer.OtherApps, 0.9, 300, 0.1));
            Add(s, Shared(P("node", 12040, @"C:\Program Files\nodejs\node.exe", Categorizer.OtherApps, 12.8, 620, 1.9),
                          @"""C:\Program Files\nodejs\node.exe"" D:\work\shop-api\src\server.js --port 3000",
                          "Code", 9800));
            Add(s, Shared(P("node", 12180, @"C:\Program Files\nodejs\node.exe", Categorizer.OtherApps, 5.4, 410, 0.7),
                          @"""C:\Program Files\nodejs\node.exe"" D:\work\docs-site\node_modules\.bin\vite build",
                          "WindowsTerminal", 9600));
            // 情報が集まらなかったプロセス。出どころの手がかりを持たない。
            Add(s, Unknown(P("python", UnknownRuntimePid, @"C:\Python312\python.exe", Categorizer.OtherApps, 3.9, 280, 0.5)));

            // Reconciliation runs only after every process has been added, with the snapshot-wide
            // CPU and used memory passed alongside the per-category sums.
            Accounting.ReconcileCpu(s.Categories, s.CpuPercent);
            Accounting.ReconcileMemory(s.Categories, s.MemoryUsedBytes);

            // 各カテゴリのプロセスを重い順に並べる
            for (int i = 0; i < s.Categories.Length; i++)
            {
                s.Categories[i].Processes.Sort(delegate(ProcInfo a, ProcInfo b)
                {
                    // Compares b to a, so the list is sorted in descending order with the highest
                    // SortScore first.
                    return b.SortScore.CompareTo(a.SortScore);
                });
            }
            Categorizer.ResolveAiToolsName(s.Categories);

            // Windows Update の補足行は本物の判定を通して出す。
            s.WindowsUpdateActive = false;     // 表示は落ち着きのまま、補足行だけ見せる
            s.WindowsUpdateEvidence = "更新関連のプロセスは常駐していますが、ほとんど動いていません。 (デモ表示)";

            // Evaluate runs last, after every field it could read has been filled in.
            Analyzer.Evaluate(s);
            return s;
        }

        private static void Add(Snapshot s, ProcInfo p)
        {
            // Category must be a valid index into s.Categories. Each process adds its CPU, working
            // set and I/O to that category's running totals.
            CategoryInfo c = s.Categories[p.Category];
            c.Processes.Add(p);
            c.CpuPercent += p.CpuPercent;
            c.MemoryBytes += p.WorkingSet;
            c.IoMBps += p.IoMBps;
        }

        private static DriveWrite MakeDrive(string name, double mbps)
        {
            return new DriveWrite { Name = name, WriteMBps = mbps, Present = true, Available = true };
        }

        public static HistoryStore BuildHistory()
        {
            HistoryStore store = new HistoryStore();
            DateTime start = new DateTime(2026, 1, 1, 14, 0, 15);
            // 主原因が変わるようにカテゴリを固定で散らす
            int[] cycle = { Categorizer.Browser, Categorizer.Browser, Categorizer.CloudSync, Categorizer.AiTools, Categorizer.Antivirus, Categorizer.WindowsFeature };
            // 180 points spaced 10 seconds apart span 30 minutes.
            for (int i = 0; i < 180; i++)
            {
                HistoryPoint p = new HistoryPoint();
                p.Time = start.AddSeconds(i * 10);
                double wave = Math.Sin(i / 9.0);
                // CPU is 34 plus a wave of ±22, with 18 added on every 17th point. Point 0 is 34 +
                // 0 + 18 = 52, which falls in the Medium band.
                p.Cpu = 34 + wave * 22 + (i % 17 == 0 ? 18 : 0);
                p.Memory = 58 + Math.Sin(i / 23.0) * 9;
                p.Disk = 26 + Math.Sin(i / 6.0) * 18;
                if (p.Cpu < 0)
                {
                    p.Cpu = 0;
                }
                if (p.Disk < 0)
                {
                    p.Disk = 0;
                }
                // Each category holds for 11 points before the next one in the cycle takes over:
                // points 0 to 21 are Browser and points 22 to 32 are CloudSync.
                p.Category = cycle[(i / 11) % cycle.Length];
                // CPU of 55 or more is High, 30 up to 55 is Medium, and anything lower is Low.
                p.Level = p.Cpu >= 55
                    ? LoadLevel.High
                    : (p.Cpu >= 30 ? LoadLevel.Medium : LoadLevel.Low);
                p.WriteA = 2.5 + Math.Sin(i / 5.0) * 2.0;
                // The second drive's writes follow a sine wave cut off at zero, with a spike of 12
                // added on every 23rd point.
                p.WriteB = Math.Max(0, Math.Sin(i / 14.0) * 34) + (i % 23 == 0 ? 12 : 0);
                if (p.WriteA < 0) p.WriteA = 0;
                store.Add(p);
            }
            return store;
        }
    }
}
