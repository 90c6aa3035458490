/*
 * Measures each drive's write throughput in MB/s from the LogicalDisk performance counter
 * category. The constructor copies the drive names, checks once whether the category and each
 * drive's instance exist, and primes every counter it creates. Read then returns one rate per
 * drive, in the same order as Drives. Available, Found and Present answer separate questions, so a
 * drive can be Present while having no counter.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace PcLoadNavigator
{
    /// <summary>
    /// ドライブごとの書き込み量 (MB/秒)。LogicalDisk の "Disk Write Bytes/sec" を読む。
    /// カテゴリーやドライブのカウンターが無いときは読んだ値を使わない (0 が返っても「読めた」とはしない)。
    /// </summary>
    public sealed class DriveWriteMeter
    {
        private const string Category = "LogicalDisk";
        private readonly string[] drives;
        private readonly PerformanceCounter[] counters;
        private readonly bool available;

        public DriveWriteMeter(string[] names)
        {
            // Null input becomes an empty list. Cloning keeps later changes to the caller's array
            // from shifting the slots.
            drives = names == null ? new string[0] : (string[])names.Clone();
            counters = new PerformanceCounter[drives.Length];
            // If the category check throws, the meter counts as unavailable and every counter
            // stays null.
            try { available = PerformanceCounterCategory.Exists(Category); }
            catch (Exception) { available = false; }
            if (!available) return;
            for (int i = 0; i < drives.Length; i++)
            {
                try
                {
                    // The instance name is the drive name as given, such as "C:". A missing
                    // instance leaves the slot null, so Read reports 0 for it.
                    if (!PerformanceCounterCategory.InstanceExists(drives[i], Category)) continue;
                    counters[i] = new PerformanceCounter(Category, "Disk Write Bytes/sec", drives[i], true);
                    // A rate counter's first NextValue has nothing to compare against. Priming
                    // here lets the first Read return a measured rate.
                    counters[i].NextValue();   // 1 回目は基準値
                }
                catch (Exception) { counters[i] = null; }
            }
        }

        public string[] Drives
        {
            get { return drives; }
        }

        /// <summary>カウンターそのものを読めるか。</summary>
        public bool Available
        {
            get { return available; }
        }

        /// <summary>そのドライブのカウンターがあるか。</summary>
        public bool Found(int index)
        {
            return index >= 0 && index < counters.Length && counters[index] != null;
        }

        /// <summary>そのドライブが今あるか。</summary>
        public bool Present(int index)
        {
            if (index < 0 || index >= drives.Length) return false;
            try { return Directory.Exists(drives[index] + "\\"); }
            catch (Exception) { return false; }
        }

        /// <summary>前回読んでからの書き込み量 (MB/秒)。</summary>
        public double[] Read()
        {
            double[] rates = new double[drives.Length];
            for (int i = 0; i < drives.Length; i++)
            {
                if (counters[i] == null) continue;
                // Bytes per second are divided by 1048576, so 5242880 gives 5.0. Negative values
                // are clamped to 0, and an exception zeroes only this drive's slot.
                try { rates[i] = Math.Max(0, counters[i].NextValue() / 1048576.0); }
                catch (Exception) { rates[i] = 0; }
            }
            return rates;
        }
    }
}
