/*
 * Samples the whole machine on demand and builds one Snapshot per call. Overall CPU and physical
 * memory come from system-wide counters. Per-process CPU and I/O rates are deltas against the
 * previous call, kept per PID, so the first call reports zero rates. Each process is classified
 * into a category, and the category totals are reconciled and rounded against the system totals.
 * The categories are then sorted and checked for Windows Update activity before the analyzer runs.
 * A guard flag drops overlapping calls instead of running them concurrently.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;

namespace PcLoadNavigator
{
    /// <summary>
    /// System-wide sampler. Enumerates all processes once per sample via
    /// kernel32.EnumProcesses, reads the per-process times / memory / i-o counters,
    /// and the aggregates (overall cpu + memory) separately.
    /// </summary>
    public sealed class SystemSampler
    {
        /// <summary>
        /// Per-PID baseline from the previous sample (creation time, CPU time, I/O bytes), used to
        /// turn cumulative counters into rates; entries for exited PIDs are pruned at the end of
        /// each ReadProcesses pass.
        /// </summary>
        readonly Dictionary<int, PrevProc> previous = new Dictionary<int, PrevProc>(512);
        readonly ProcessIdentityCache identities = new ProcessIdentityCache();
        readonly DiskMeter diskMeter = new DiskMeter();
        /// <summary>
        /// Not readonly because ConfigureDrives swaps in a new meter; a swap between samples takes
        /// effect at the next ReadDriveWrites.
        /// </summary>
        DriveWriteMeter driveMeter = new DriveWriteMeter(AppSettings.DefaultWriteDrives);
        readonly WindowsUpdateWatcher wuWatcher = new WindowsUpdateWatcher();
        readonly Stopwatch clock = Stopwatch.StartNew();

        /// <summary>
        /// Cached once; the constructor uses it to look up the session, which falls back to 0 if
        /// ProcessIdToSessionId fails.
        /// </summary>
        readonly int selfPid = unchecked((int)Native.GetCurrentProcessId());
        readonly int selfSession;
        ulong prevIdle, prevKernel, prevUser;
        bool hasPrevSystem;
        /// <summary>
        /// Negative sentinel meaning no sample has run yet, so SampleCore reports an elapsed time
        /// of zero on the first call.
        /// </summary>
        double lastSampleMs = -1.0;

        public SystemSampler()
        {
            int session;
            if (!Native.ProcessIdToSessionId(selfPid, out session)) session = 0;
            selfSession = session;
        }

        public int SelfPid { get { return selfPid; } }
        public int SelfSession { get { return selfSession; } }
        public DiskMeter Disk { get { return diskMeter; } }

        public void ConfigureDrives(string[] drives)
        {
            driveMeter = new DriveWriteMeter(drives);
        }

        DriveWrite[] ReadDriveWrites()
        {
            // If the meter returns fewer rates than drive names, the missing entries read as 0.0
            // MB/s rather than throwing.
            string[] names = driveMeter.Drives;
            double[] rates = driveMeter.Read();
            DriveWrite[] output = new DriveWrite[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                DriveWrite dw = new DriveWrite();
                dw.Name = names[i];
                dw.WriteMBps = i < rates.Length ? rates[i] : 0.0;
                dw.Present = driveMeter.Present(i);
                // A drive counts as available only when the meter as a whole is available and this
                // particular drive was found.
                dw.Available = driveMeter.Available && driveMeter.Found(i);
                output[i] = dw;
            }
            return output;
        }
        public WindowsUpdateWatcher UpdateWatcher { get { return wuWatcher; } }
        public ProcessIdentityCache Identities { get { return identities; } }

        /// <summary>1 while a sample is running, otherwise 0.</summary>
        int sampling;
        /// <summary>
        /// Counts samples currently inside SampleCore; because the sampling flag admits only one
        /// caller at a time, MaxInFlight records the highest value this counter has reached.
        /// </summary>
        int inFlight;
        int maxInFlight;
        public int MaxInFlight { get { return maxInFlight; } }

        /// <summary>Polls the whole machine. Returns null (instead of blocking) when a
        /// previous sample is still running.</summary>
        public Snapshot Sample()
        {
            // Atomically flips sampling from 0 to 1; any caller that finds it already 1 returns
            // null immediately, and the outer finally resets it even if SampleCore throws.
            if (Interlocked.CompareExchange(ref sampling, 1, 0) != 0) return null;
            try
            {
                int now = Interlocked.Increment(ref inFlight);
                if (now > maxInFlight) maxInFlight = now;
                try { return SampleCore(); }
                finally { Interlocked.Decrement(ref inFlight); }
            }
            finally { Interlocked.Exchange(ref sampling, 0); }
        }

        Snapshot SampleCore()
        {
            double nowMs = clock.Elapsed.TotalMilliseconds;
            // Wall-clock seconds since the previous sample, shared by every per-process rate; for
            // example, with samples at 2000 ms and then 3500 ms, this gives 1.5.
            double elapsedSec = lastSampleMs < 0 ? 0.0 : (nowMs - lastSampleMs) / 1000.0;
            lastSampleMs = nowMs;

            Snapshot snap = new Snapshot();
            snap.Time = DateTime.Now;
            snap.Categories = Categorizer.CreateEmpty();

            snap.CpuPercent = ReadOverallCpu();
            Native.MEMORYSTATUSEX ms = new Native.MEMORYSTATUSEX();
            if (Native.GlobalMemoryStatusEx(ms))
            {
                snap.MemoryTotalBytes = unchecked((long)ms.ullTotalPhys);
                snap.MemoryUsedBytes = unchecked((long)(ms.ullTotalPhys - ms.ullAvailPhys));
                // Used share of physical RAM; for example, with 16 GiB total and 4 GiB available,
                // this gives 12/16*100 = 75.
                snap.MemoryPercent = (ms.ullTotalPhys > 0)
                    ? (double)(ms.ullTotalPhys - ms.ullAvailPhys) / ms.ullTotalPhys * 100.0 : 0.0;
            }

            List<ProcInfo> procs = ReadProcesses(elapsedSec);
            double totalIo = 0.0;
            // Adds each process to its category and accumulates that category's raw CPU, working
            // set and I/O; these raw sums are what the later reconcile and rounding steps adjust.
            for (int i = 0; i < procs.Count; i++)
            {
                ProcInfo p = procs[i];
                totalIo += p.IoMBps;
                CategoryInfo c = snap.Categories[p.Category];
                c.Processes.Add(p);
                c.CpuPercent += p.CpuPercent;
                c.MemoryBytes += p.WorkingSet;
                c.IoMBps += p.IoMBps;
            }

            snap.TotalIoMBps = totalIo;
            snap.DiskPercent = diskMeter.Read(totalIo);
            snap.DriveWrites = ReadDriveWrites();

            // Order matters: the categories are reconciled against the unrounded system totals
            // first, then rounded, and only then sorted, so the sort and the analyzer see the
            // final numbers.
            Accounting.ReconcileCpu(snap.Categories, snap.CpuPercent);
            Accounting.ReconcileMemory(snap.Categories, snap.MemoryUsedBytes);
            ApplyRounding(snap);

            for (int i = 0; i < snap.Categories.Length; i++)
                snap.Categories[i].Processes.Sort(delegate(ProcInfo a, ProcInfo b) { return b.SortScore.CompareTo(a.SortScore); });
            Categorizer.ResolveAiToolsName(snap.Categories);

            EvaluateWindowsUpdate(snap);
            Analyzer.Evaluate(snap);

            return snap;
        }

        /// <summary>
        /// Rounds category CPU to 0.1-point steps and category memory to whole MiB against the
        /// snapshot totals, writes those values back, then rounds the totals themselves last, so
        /// the category values are computed from the unrounded totals.
        /// </summary>
        void ApplyRounding(Snapshot snap)
        {
            CategoryInfo[] cats = snap.Categories;
            double[] cpu = new double[cats.Length];
            double[] memMb = new double[cats.Length];
            int i;
            for (i = 0; i < cats.Length; i++)
            {
                cpu[i] = cats[i].CpuPercent;
                memMb[i] = cats[i].MemoryBytes / 1048576.0;
            }
            double[] cpuR = Accounting.RoundToSum(cpu, snap.CpuPercent, 0.1);
            double[] memR = Accounting.RoundToSum(memMb, snap.MemoryUsedBytes / 1048576.0, 1.0);
            for (i = 0; i < cats.Length; i++)
            {
                cats[i].CpuPercent = cpuR[i];
                cats[i].MemoryBytes = unchecked((long)Math.Round(memR[i] * 1048576.0));
            }
            snap.CpuPercent = Math.Round(snap.CpuPercent, 1);
            // Rounds used memory to a whole number of MiB and converts it back to bytes; for
            // example, 3.6 MiB becomes 4 MiB, or 4194304 bytes.
            snap.MemoryUsedBytes = unchecked((long)Math.Round(snap.MemoryUsedBytes / 1048576.0)) * 1048576L;
        }

        void EvaluateWindowsUpdate(Snapshot snap)
        {
            // 根拠 1: プロセス自体が実際に動いている (アイドルの常駐ではない)。
            CategoryInfo wu = snap.Categories[Categorizer.WindowsUpdate];
            bool hasActiveProcess = false;
            for (int i = 0; i < wu.Processes.Count; i++)
            {
                ProcInfo p = wu.Processes[i];
                string name = Categorizer.Normalize(p.Name);
                // These installer process names count as active at a lower CPU threshold (0.5
                // instead of 2.0); every process in the category still qualifies on 2 percent CPU
                // or 1 MB/s of I/O.
                bool installer = name == "tiworker" || name == "trustedinstaller"
                              || name == "windowsupdatebox" || name == "setuphost";
                if (p.CpuPercent >= 2.0 || p.IoMBps >= 1.0 || (installer && p.CpuPercent >= 0.5))
                {
                    hasActiveProcess = true;
                    break;
                }
            }

            // 根拠 2: 直近 2 時間に更新プログラムのログが実際に記録されたか。
            WindowsUpdateWatcher.LogState log = wuWatcher.Current;
            // Recent log entries count only while at least one process in the category exists, so
            // a stale log alone does not mark updates as active.
            bool logActivity = log.RecentActivity && wu.Processes.Count > 0;

            snap.WindowsUpdateActive = hasActiveProcess || logActivity;

            string evidence;
            // The evidence text is picked in priority order: an active process, then recent log
            // activity, then idle resident processes, then none; the watcher detail and an
            // unreadable-log notice are appended afterwards.
            if (hasActiveProcess)
                evidence = "更新関連のプロセスが実際に動いています。";
            else if (logActivity)
                evidence = "更新プログラムのログが直近 2 時間に記録されています。";
            else if (wu.Processes.Count > 0)
                evidence = "更新関連のプロセスは常駐していますが、ほとんど動いていません。";
            else
                evidence = "更新関連のプロセスは動いていません。";

            if (log.Detail.Length > 0) evidence += " " + log.Detail;
            if (!log.Readable) evidence += " (イベントログは読み取れないため、プロセス情報のみで判定しています)";

            snap.WindowsUpdateEvidence = evidence;
        }

        double ReadOverallCpu()
        {
            Native.FILETIME idle, kernel, user;
            if (!Native.GetSystemTimes(out idle, out kernel, out user)) return 0.0;
            // GetSystemTimes kernel time includes idle time, so busy time is kernel plus user
            // minus idle.
            ulong nowIdle = idle.Value, nowKernel = kernel.Value, nowUser = user.Value;
            // The first call only stores the baseline and reports 0, since a single reading has no
            // interval.
            if (!hasPrevSystem)
            {
                prevIdle = nowIdle; prevKernel = nowKernel; prevUser = nowUser; hasPrevSystem = true;
                return 0.0;
            }
            ulong dIdle = nowIdle - prevIdle;
            ulong dKernel = nowKernel - prevKernel;
            ulong dUser = nowUser - prevUser;
            prevIdle = nowIdle; prevKernel = nowKernel; prevUser = nowUser;
            ulong total = dKernel + dUser;
            if (total == 0) return 0.0;
            // For example, with dKernel 600, dUser 200 and dIdle 400, total is 800, busy time is
            // 400, and the result is 50 percent.
            double value = (double)(total - dIdle) / total * 100.0;
            if (value < 0) value = 0;
            if (value > 100) value = 100;
            return value;
        }

        List<ProcInfo> ReadProcesses(double elapsedSec)
        {
            List<ProcInfo> result = new List<ProcInfo>(400);
            int[] pids = EnumPids();
            HashSet<int> alive = new HashSet<int>();
            // BeginSample must be called before the loop, and Retain with the set of seen PIDs
            // after it, so the identity cache can keep entries only for processes still present.
            identities.BeginSample();

            int cpuCount = Native.LogicalProcessorCount;
            int pmcSize = Marshal.SizeOf(typeof(Native.PROCESS_MEMORY_COUNTERS_EX));

            for (int i = 0; i < pids.Length; i++)
            {
                int pid = pids[i];
                // PID 0 and any negative values from the enumeration are skipped before any handle
                // is opened.
                if (pid <= 0) continue;
                IntPtr h = Native.OpenProcess(Native.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
                if (h == IntPtr.Zero) continue;   // protected (PPL) / other session: just skip
                try
                {
                    Native.FILETIME create, exit, kernel, user;
                    // A continue inside this try still runs the finally block, so every opened
                    // handle is closed even for skipped processes.
                    if (!Native.GetProcessTimes(h, out create, out exit, out kernel, out user)) continue;
                    string imagePath = Native.GetImagePath(h);

                    string name;
                    try { name = imagePath.Length > 0 ? Path.GetFileNameWithoutExtension(imagePath) : string.Empty; }
                    catch (Exception) { name = string.Empty; }
                    // Processes whose image path yields no name are dropped, except PID 4, which
                    // is given a fixed name.
                    if (name.Length == 0)
                    {
                        if (pid == 4) name = "System";       // Kernel process
                        else continue;
                    }

                    ProcInfo p = new ProcInfo();
                    p.Pid = pid;
                    p.Name = name;
                    p.ExePath = imagePath;
                    p.StartTime = FileTimeToLocal(create.Value);

                    int session;
                    // Stores -1 when the session lookup fails, which keeps failures distinct from
                    // session 0.
                    p.SessionId = Native.ProcessIdToSessionId(pid, out session) ? session : -1;

                    Native.PROCESS_MEMORY_COUNTERS_EX pmc;
                    if (Native.GetProcessMemoryInfo(h, out pmc, unchecked((uint)pmcSize)))
                    {
                        p.WorkingSet = pmc.WorkingSetSize.ToInt64();
                        p.PrivateBytes = pmc.PrivateUsage.ToInt64();
                    }

                    // Kernel plus user CPU time in 100 ns units; the I/O total stays 0 if the
                    // counters cannot be read.
                    ulong cpuTime = kernel.Value + user.Value;
                    ulong ioBytes = 0UL;
                    Native.IO_COUNTERS io;
                    if (Native.GetProcessIoCounters(h, out io))
                        ioBytes = io.ReadTransferCount + io.WriteTransferCount;

                    PrevProc prev;
                    // A rate is computed only when a baseline exists, the creation time matches,
                    // and more than 0.05 s has passed; this gate also leaves every rate at 0 on
                    // the first sample.
                    if (previous.TryGetValue(pid, out prev) && prev.CreationTime == create.Value && elapsedSec > 0.05)
                    {
                        // PID reuse guard: CPU baseline only when creation time matches.
                        if (cpuTime >= prev.CpuTime100ns)
                        {
                            double cpuSec = (cpuTime - prev.CpuTime100ns) / 1e7;
                            // CPU share is normalized across all logical processors; for example,
                            // 2 s of CPU time over a 1 s interval on 4 processors gives
                            // 2/(1*4)*100 = 50.
                            double pct = cpuSec / (elapsedSec * cpuCount) * 100.0;
                            if (pct < 0) pct = 0; if (pct > 100) pct = 100;
                            p.CpuPercent = pct;
                        }
                        if (ioBytes >= prev.IoBytes)
                            p.IoMBps = (ioBytes - prev.IoBytes) / 1048576.0 / elapsedSec;
                    }
                    // A reused-PID entry is overwritten in place, and a new entry is created only
                    // when none existed, so the baseline always reflects this sample.
                    if (prev == null) prev = new PrevProc();
                    prev.CreationTime = create.Value;
                    prev.CpuTime100ns = cpuTime;
                    prev.IoBytes = ioBytes;
                    previous[pid] = prev;
                    alive.Add(pid);

                    p.Origin = identities.Resolve(h, p.Name, pid, p.StartTime);
                    p.Category = Categorizer.Classify(p.Name, p.ExePath, p.Origin);
                    result.Add(p);
                }
                catch (Exception) { /* statistics/name races */ }
                finally
                {
                    Native.CloseHandle(h);
                }
            }

            identities.Retain(alive);
            // Stale keys are gathered into a list first because removing entries from a Dictionary
            // while enumerating it throws.
            if (previous.Count > alive.Count)
            {
                List<int> gone = new List<int>();
                foreach (KeyValuePair<int, PrevProc> kv in previous)
                    if (!alive.Contains(kv.Key)) gone.Add(kv.Key);
                for (int i = 0; i < gone.Count; i++) previous.Remove(gone[i]);
            }
            return result;
        }

        static int[] EnumPids()
        {
            int capacity = 1024;
            // Asks for capacities of 1024, 2048 and so on up to 32768 PIDs; a full buffer (count
            // equal to capacity) may be truncated, so it retries larger. After six full buffers or
            // any API failure, it returns an empty array.
            for (int attempt = 0; attempt < 6; attempt++)
            {
                int[] buffer = new int[capacity];
                int bytesReturned;
                if (!Native.EnumProcesses(buffer, buffer.Length * 4, out bytesReturned)) return new int[0];
                int count = bytesReturned / 4;
                if (count < capacity)
                {
                    int[] result = new int[count];
                    Array.Copy(buffer, result, count);
                    return result;
                }
                capacity *= 2;
            }
            return new int[0];
        }

        internal static DateTime FileTimeToLocal(ulong fileTime)
        {
            // DateTime.FromFileTime throws for values outside its range, and those cases map to
            // DateTime.MinValue.
            try { return DateTime.FromFileTime(unchecked((long)fileTime)); }
            catch (Exception) { return DateTime.MinValue; }
        }

        public void RefreshUpdateLog()
        {
            // EvaluateWindowsUpdate reads the watcher's Current state; this method only hands the
            // refresh request to the watcher.
            wuWatcher.RefreshAsync();
        }

        /// <summary>
        /// Mutable so ReadProcesses can update the entry stored in the dictionary in place.
        /// </summary>
        sealed class PrevProc
        {
            public ulong CreationTime;
            public ulong CpuTime100ns;
            public ulong IoBytes;
        }
    }
}
