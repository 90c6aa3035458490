/*
 * Data records for a load snapshot. A Snapshot carries system-wide totals, per-drive write rates
 * and an array of CategoryInfo, and each CategoryInfo groups the ProcInfo records counted under
 * it. MainCauseIndex picks one of those categories as the main cause, and ProcInfo supplies the
 * comparisons used to order process lists. QuotaInfo is a separate record with its own defaults.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace PcLoadNavigator {
    public sealed class ProcInfo {
        public string Name;
        public int Pid;
        public string ExePath;
        public DateTime StartTime;
        public int SessionId;
        public double CpuPercent;
        public long WorkingSet;
        public long PrivateBytes;
        public double IoMBps;
        public int Category;                                  // Categories のインデックス
        public ProcessOrigin Origin;                          // 共有ランタイムの発生元
        /// <summary>
        /// True only when an origin is attached and marks the process as a shared runtime.
        /// OriginLabel is empty in every other case and is a fixed placeholder text while the
        /// origin is unresolved.
        /// </summary>
        public bool IsSharedRuntime { get { return Origin != null && Origin.SharedRuntime; } }
        public string OriginLabel {
            get {
                if (Origin == null || !Origin.SharedRuntime) return string.Empty;
                if (!Origin.Resolved) return "判別できません";
                return Origin.ShortLabel;
            }
        }
        /// <summary>
        /// Weights CPU most, then I/O, then memory in 256 MB units. For example, 10% CPU, 2 MB/s
        /// and 512 MB give 80 + 6 + 2 = 88.
        /// </summary>
        public double SortScore { get { return CpuPercent * 8.0 + IoMBps * 3.0 + (WorkingSet / 1048576.0) / 256.0; } }

        /// <summary>
        /// Name ties are broken by origin label. Any remaining tie falls to ascending PID whatever
        /// the direction, so equal keys still get a fixed order.
        /// </summary>
        public static Comparison<ProcInfo> Comparer(ProcSort key, bool descending) {
            int dir = descending ? -1 : 1;
            return delegate (ProcInfo a, ProcInfo b) {
                int c;
                switch (key) {
                    case ProcSort.Name:   c = string.Compare(a.Name ?? string.Empty, b.Name ?? string.Empty, StringComparison.OrdinalIgnoreCase);
                                          if (c == 0) c = string.Compare(a.OriginLabel, b.OriginLabel, StringComparison.OrdinalIgnoreCase);
                                          break;
                    case ProcSort.Pid:    c = a.Pid.CompareTo(b.Pid); break;
                    case ProcSort.Cpu:    c = a.CpuPercent.CompareTo(b.CpuPercent); break;
                    case ProcSort.Io:     c = a.IoMBps.CompareTo(b.IoMBps); break;
                    case ProcSort.Memory: c = a.WorkingSet.CompareTo(b.WorkingSet); break;
                    default:              c = a.SortScore.CompareTo(b.SortScore); break;
                }
                if (c != 0) return c * dir;
                return a.Pid.CompareTo(b.Pid);
            };
        }

        /// <summary>
        /// Name and PID sort ascending by default, while CPU, I/O, memory and the combined score
        /// sort largest first.
        /// </summary>
        public static bool DefaultDescending(ProcSort key) {
            return key != ProcSort.Name && key != ProcSort.Pid;
        }
    }

    public sealed class CategoryInfo {
        public int Index;
        public string Name;
        public string Description = string.Empty;
        public List<ProcInfo> Processes = new List<ProcInfo>();
        public double CpuPercent;      // 100% = 論理コア1本分
        public long MemoryBytes;
        public double IoMBps;
        public LoadLevel Level;
        public double MemoryPercentOfRam;

        public int Count { get { return Processes.Count; } }
        /// <summary>
        /// Mixes CPU, I/O and memory share of RAM. For example, 50% CPU, 10 MB/s and 5% of RAM give
        /// 50 + 6 + 4 = 60.
        /// </summary>
        public double OverallScore { get { return CpuPercent * 1.0 + IoMBps * 0.6 + MemoryPercentOfRam * 0.8; } }
    }

    /// <summary>ディスク1本ごとの直近の書き込みスループット(MB/秒)。</summary>
    public sealed class DriveWrite {
        public string Name = string.Empty;
        public double WriteMBps;
        public bool Present;   // 取得時にそのディスクが存在した
        public bool Available; // そのディスクのカウンターを読み出せた
    }

    public sealed class Snapshot {
        public DateTime Time;
        public double CpuPercent;          // 全体 0-100
        public double MemoryPercent;       // 全体 0-100
        public double DiskPercent;         // I/O 容量換算 0-100
        public long MemoryUsedBytes;
        public long MemoryTotalBytes;
        public double TotalIoMBps;
        public CategoryInfo[] Categories;
        public CategoryInfo MainCause {
            get {
                // Returns null instead of throwing when there are no categories or the index is
                // out of range, for example -1.
                if (Categories == null || MainCauseIndex < 0 || MainCauseIndex >= Categories.Length) return null;
                return Categories[MainCauseIndex];
            }
        }
        /// <summary>
        /// Starts as an empty array, so the drive list can be iterated without a null check.
        /// </summary>
        public DriveWrite[] DriveWrites = new DriveWrite[0];  // ディスクごとの書き込み(MB/秒)
        public bool WindowsUpdateActive;
        public string WindowsUpdateEvidence = string.Empty;
        public bool Calm;                  // 取得前の状態に関係なく、取得直後の値で「静か」と判定できた
        public int MainCauseIndex;
        public string MainCauseReason = string.Empty;
    }

    public sealed class QuotaInfo {
        public bool Available;
        public string Label = string.Empty;
        public string Message = "未設定";
        /// <summary>
        /// Remaining percentages start at -1, outside 0-100, and reset times start at
        /// DateTime.MinValue until they are assigned.
        /// </summary>
        public double PrimaryRemainingPercent = -1;
        public string PrimaryWindow = string.Empty;
        public DateTime PrimaryResetsAt = DateTime.MinValue;
        public double SecondaryRemainingPercent = -1;
        public string SecondaryWindow = string.Empty;
        public DateTime SecondaryResetsAt = DateTime.MinValue;
        public DateTime UpdatedAt = DateTime.MinValue;
    }
}
