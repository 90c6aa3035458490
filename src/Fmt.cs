/*
 * Formats byte counts, MB/s rates and times for display using invariant culture, so digits and
 * separators do not depend on the user's locale. The reset helpers turn a future time into either
 * a clock time or the time left until it.
 */
using System;
using System.Globalization;

namespace PcLoadNavigator
{
    /// <summary>画面に出す数値・時刻の書式。</summary>
    public static class Fmt
    {
        public static string Bytes(long bytes)
        {
            // At 1024 MB or more the value is shown in GB with one decimal, so 1610612736 bytes
            // gives "1.5 GB". Smaller values round to whole MB, so 524288000 gives "500 MB".
            double mb = bytes / 1048576.0;
            if (mb >= 1024) return (mb / 1024).ToString("0.0", CultureInfo.InvariantCulture) + " GB";
            return mb.ToString("0", CultureInfo.InvariantCulture) + " MB";
        }

        /// <summary>プロセス行の読み書き量。</summary>
        public static string MBps(double value)
        {
            return value.ToString("0.0", CultureInfo.InvariantCulture) + " MB/s";
        }

        /// <summary>ドライブ別カードの書込量 (小さい値も見えるよう 2 桁)。</summary>
        public static string MBpsExact(double value)
        {
            return value.ToString("0.00", CultureInfo.InvariantCulture) + " MB/秒";
        }

        public static string Time(DateTime time)
        {
            return time.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        }

        public static string Iso(DateTime time)
        {
            return time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>回復する時刻。今日でなければ日付も付ける。</summary>
        public static string ResetAt(DateTime at, DateTime now)
        {
            // DateTime.MinValue stands for "no reset time" and gives an empty string.
            if (at == DateTime.MinValue) return string.Empty;
            // Only the calendar dates are compared, so a time on a later day also shows its month
            // and day.
            string format = at.Date == now.Date ? "HH:mm" : "M/d HH:mm";
            return at.ToString(format, CultureInfo.InvariantCulture);
        }

        /// <summary>回復までの残り時間。</summary>
        public static string ResetIn(DateTime at, DateTime now)
        {
            TimeSpan left = at - now;
            // Anything already past, or under a minute away, gives the "soon" text.
            if (left.TotalMinutes < 1) return "まもなく";
            // For 1 day 3 h 20 min this shows days and hours and drops the minutes. 90 minutes
            // falls to the next line and shows 1 hour 30 minutes.
            if (left.TotalDays >= 1) return "あと " + (int)left.TotalDays + "日" + left.Hours + "時間";
            if (left.TotalHours >= 1) return "あと " + (int)left.TotalHours + "時間" + left.Minutes + "分";
            return "あと " + left.Minutes + "分";
        }
    }
}
