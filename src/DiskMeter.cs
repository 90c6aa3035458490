/*
 * Reports disk busy percentage from a WMI performance query for the whole disk and caches it for
 * four seconds. When no value is available, it estimates one from total I/O measured against
 * ReferenceMBps. Two failed queries in a row switch the meter to the estimate for good.
 */
using System;
using System.Diagnostics;
using System.Management;

namespace PcLoadNavigator
{
    /// <summary>
    /// ディスク占有率（PercentDiskTime）。WMI が 2 回続けて失敗したら無効にし、
    /// その後は転送量だけで表示する。
    /// WMI の問い合わせは 4 秒に 1 回が上限で、その間は前回の値を返す。
    /// </summary>
    public sealed class DiskMeter
    {
        // 転送量だけで出すときの目安（MB/秒）。参考値なので大げさにはしない。
        public const double ReferenceMBps = 150.0;

        private readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// Starts far in the past, and since cached is -1 at first, the first Read always queries
        /// WMI.
        /// </summary>
        private double lastQueryMs = -100000;
        private double cached = -1;
        private int wmiFailures;
        private bool wmiDisabled;
        private ManagementObjectSearcher searcher;

        public bool UsingWmi { get { return !wmiDisabled; } }

        public double Read(double totalIoMBps)
        {
            // The estimate is the share of the reference rate, limited to 0 to 100. For example,
            // 57 MB/s gives 57 / 150 × 100 = 38%.
            double fallback = totalIoMBps / ReferenceMBps * 100.0;
            if (fallback > 100) fallback = 100;
            if (fallback < 0) fallback = 0;

            if (wmiDisabled) return fallback;

            double now = clock.Elapsed.TotalMilliseconds;
            // The four-second limit only applies once a good value is cached. Until then, every
            // call queries WMI.
            if (cached >= 0 && now - lastQueryMs < 4000) return cached;
            lastQueryMs = now;

            double value;
            if (TryReadWmi(out value))
            {
                wmiFailures = 0;
                cached = value;
                return value;
            }

            wmiFailures++;
            // Two failures in a row disable WMI for this instance. Until then, a failure returns
            // the last good value if there is one, or the estimate if not.
            if (wmiFailures >= 2) wmiDisabled = true;
            return cached >= 0 ? cached : fallback;
        }

        private bool TryReadWmi(out double percent)
        {
            percent = 0;
            try
            {
                // The searcher is created on first use and kept between calls, with a 3-second
                // timeout on each query.
                if (searcher == null)
                {
                    searcher = new ManagementObjectSearcher("root\\CIMV2",
                        "SELECT PercentDiskTime FROM Win32_PerfFormattedData_PerfDisk_PhysicalDisk WHERE Name='_Total'");
                    searcher.Options.Timeout = TimeSpan.FromSeconds(3);
                }

                using (ManagementObjectCollection objects = searcher.Get())
                {
                    foreach (ManagementBaseObject obj in objects)
                    {
                        using (obj)
                        {
                            object raw = obj["PercentDiskTime"];
                            // The first row with a value is clamped to 0 to 100 and used. If the
                            // query returns no usable row, the method returns false without
                            // throwing.
                            if (raw == null) continue;
                            double v = Convert.ToDouble(raw);
                            if (v < 0) v = 0;
                            if (v > 100) v = 100;
                            percent = v;
                            return true;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // After an exception the searcher is disposed and cleared, so the next attempt
                // builds a new one.
                try { if (searcher != null) { searcher.Dispose(); searcher = null; } } catch (Exception) { }
                return false;
            }
            return false;
        }
    }
}
