/*
 * Keeps an in-memory timeline of load samples and persists it as a CSV file. The list is trimmed
 * on every add to KeepSpan before the newest point and to MaxPoints. All list access goes through
 * the gate lock, and dirty marks additions not yet written so that SaveIfDirty writes only when
 * needed. Load feeds the file back through the same Add path, so loaded points are trimmed the
 * same way, then clears dirty because memory now matches the file. Snapshot and Recent return
 * arrays, so callers never hold the live list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace PcLoadNavigator
{
    /// <summary>タイムラインの記憶。直近 2 時間・最大 4000 点だけを持ち、ファイルは毎回丸ごと書き直す。</summary>
    public sealed class HistoryStore
    {
        public static readonly TimeSpan DisplaySpan = TimeSpan.FromMinutes(30);
        public static readonly TimeSpan KeepSpan = TimeSpan.FromHours(2);
        public const int MaxPoints = 4000;

        private readonly List<HistoryPoint> points = new List<HistoryPoint>();
        private readonly object gate = new object();
        private bool dirty;

        public static string FilePath
        {
            get { return Storage.File("history.csv"); }
        }

        public void Add(Snapshot s)
        {
            HistoryPoint p = new HistoryPoint();
            p.Time = s.Time;
            p.Cpu = s.CpuPercent;
            p.Memory = s.MemoryPercent;
            p.Disk = s.DiskPercent;
            p.Category = s.MainCauseIndex;
            // A snapshot with no main cause is recorded at the Low level.
            p.Level = s.MainCause == null ? LoadLevel.Low : s.MainCause.Level;
            // Only the first two drive entries are kept, as WriteA and WriteB; a missing entry
            // leaves 0.
            if (s.DriveWrites != null && s.DriveWrites.Length > 0) p.WriteA = s.DriveWrites[0].WriteMBps;
            if (s.DriveWrites != null && s.DriveWrites.Length > 1) p.WriteB = s.DriveWrites[1].WriteMBps;
            Add(p);
        }

        public void Add(HistoryPoint p)
        {
            lock (gate)
            {
                points.Add(p);
                // 最新の点から 2 時間より前と、4000 点を超えた古い分を捨てる
                DateTime oldest = p.Time - KeepSpan;
                // Trimming is relative to the newest point's time, not the clock. It removes only
                // from the front and stops at the first point that is both recent enough and
                // within the count, so 4001 recent points drop exactly 1.
                int drop = 0;
                while (drop < points.Count && (points[drop].Time < oldest || points.Count - drop > MaxPoints)) drop++;
                points.RemoveRange(0, drop);
                dirty = true;
            }
        }

        /// <summary>古い順のコピー。</summary>
        public HistoryPoint[] Snapshot()
        {
            lock (gate) { return points.ToArray(); }
        }

        /// <summary>end までの span の間の点。</summary>
        public HistoryPoint[] Recent(TimeSpan span, DateTime end)
        {
            DateTime start = end - span;
            lock (gate)
            {
                // Both ends are inclusive.
                return points.FindAll(p => p.Time >= start && p.Time <= end).ToArray();
            }
        }

        public void Load()
        {
            foreach (string line in Storage.ReadAllOrEmpty(FilePath).Split('\n'))
            {
                // Trimming strips the '\r' of each line. Lines without exactly eight fields,
                // including the empty last line, are skipped below.
                string[] f = line.Trim().Split(',');
                HistoryPoint p = new HistoryPoint();
                int level;
                if (f.Length != 8
                    || !DateTime.TryParseExact(f[0], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out p.Time)
                    || !Number(f[1], out p.Cpu) || !Number(f[2], out p.Memory) || !Number(f[3], out p.Disk)
                    || !int.TryParse(f[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out p.Category)
                    || !int.TryParse(f[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out level)
                    || !Number(f[6], out p.WriteA) || !Number(f[7], out p.WriteB)) continue;
                // The stored level is clamped into 0..2 before the cast, so 5 becomes 2 and -1
                // becomes 0.
                p.Level = (LoadLevel)Math.Min(2, Math.Max(0, level));
                Add(p);
            }
            // Add set dirty for every loaded point. That is cleared here because the file already
            // holds these points.
            lock (gate) { dirty = false; }
        }

        public void Save()
        {
            // 写しを取る前に印を下ろす。その後に足された点は次の保存で書く
            lock (gate) { dirty = false; }
            var sb = new StringBuilder();
            // Snapshot takes its own lock. The text is built and written outside the lock, so
            // sampling is not blocked by file I/O.
            foreach (HistoryPoint p in Snapshot())
            {
                // Each line is written in the same field order and formats that Load parses: ISO
                // time, three percentages with one decimal, category, level as an integer, then
                // two write rates with two decimals.
                sb.Append(Fmt.Iso(p.Time)).Append(',')
                  .Append(p.Cpu.ToString("0.0", CultureInfo.InvariantCulture)).Append(',')
                  .Append(p.Memory.ToString("0.0", CultureInfo.InvariantCulture)).Append(',')
                  .Append(p.Disk.ToString("0.0", CultureInfo.InvariantCulture)).Append(',')
                  .Append(p.Category.ToString(CultureInfo.InvariantCulture)).Append(',')
                  .Append(((int)p.Level).ToString(CultureInfo.InvariantCulture)).Append(',')
                  .Append(p.WriteA.ToString("0.00", CultureInfo.InvariantCulture)).Append(',')
                  .Append(p.WriteB.ToString("0.00", CultureInfo.InvariantCulture)).Append("\r\n");
            }
            Storage.WriteAtomic(FilePath, sb.ToString());
        }

        public void SaveIfDirty()
        {
            bool needed;
            // Only the flag is read under the lock. Save clears it again before copying.
            lock (gate) { needed = dirty; }
            if (needed) Save();
        }

        private static bool Number(string text, out double value)
        {
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
    }
}
