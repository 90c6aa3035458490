/*
 * Appends one CSV row per snapshot to a file named for the snapshot's date under the storage
 * root's logs folder, with no more than one row per interval. Each new file starts with comment
 * lines listing the format marker, the drives, the category indexes and the level codes, followed
 * by the column row. Whenever the target file changes, Cleanup deletes dated files older than the
 * retention period. Write failures are swallowed, and after three in a row logging stops for the
 * life of the instance. TotalBytes and Cleanup only count files whose names parse as dates.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace PcLoadNavigator
{
    /// <summary>
    /// 画面を開いている間の値を、日ごとのファイルへ残す。その日の最初の書き込みで
    /// 新しい日のファイルが始まる（既存の日付は再計算しない）。
    /// 何か月も走らせても容量が増えないのは、保管の期間で古い日を消しているから（既定 30 日）。
    /// 生のプロセスの一覧は残さない。
    /// </summary>
    public sealed class DailyLog
    {
        // 先頭の印を見てから読む。
        public const string FormatMarker = "# pcloadnav daily log v1";
        public const string FilePrefix = "history-";
        public const string FileSuffix = ".csv";

        /// <summary>
        /// Both defaults are replaced by the sanitized values from Configure.
        /// </summary>
        private int intervalSeconds = 60;
        private int retentionDays = 30;
        private string driveNames = string.Empty;

        /// <summary>
        /// The last file written to. A change in this path marks the first write of this instance
        /// or of a new day, and that is when Cleanup runs.
        /// </summary>
        private string currentPath;
        /// <summary>
        /// MinValue means nothing has been written yet, so the first snapshot is always written.
        /// </summary>
        private DateTime lastWrite = DateTime.MinValue;
        /// <summary>
        /// Counts consecutive write failures and is reset to zero by any successful write.
        /// </summary>
        private int failures;
        /// <summary>
        /// Once set, nothing in this class clears it, so logging stays off until a new instance is
        /// created.
        /// </summary>
        private bool disabled;

        public static string FolderPath
        {
            get { return Path.Combine(Storage.Root, "logs"); }
        }

        public static string FileNameFor(DateTime day)
        {
            // The invariant culture keeps the digits and separators the same on any system locale,
            // so TryParseDate can read back the names this produces.
            return FilePrefix + day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + FileSuffix;
        }

        public static string PathFor(DateTime day)
        {
            return Path.Combine(FolderPath, FileNameFor(day));
        }

        /// <summary>history-YYYY-MM-DD.csv から日付を取る。それ以外はすべて NG。</summary>
        public static bool TryParseDate(string fileName, out DateTime day)
        {
            day = DateTime.MinValue;
            if (string.IsNullOrEmpty(fileName)) return false;
            // The prefix must match case-sensitively, while the .csv suffix may be in any case.
            if (!fileName.StartsWith(FilePrefix, StringComparison.Ordinal)) return false;
            if (!fileName.EndsWith(FileSuffix, StringComparison.OrdinalIgnoreCase)) return false;
            int start = FilePrefix.Length;
            int len = fileName.Length - start - FileSuffix.Length;
            // The part between the prefix and the suffix must be exactly ten characters and must
            // parse strictly in the yyyy-MM-dd pattern. A name with a time or any extra text is
            // ignored.
            if (len != 10) return false;
            string stamp = fileName.Substring(start, len);
            return DateTime.TryParseExact(stamp, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                                          DateTimeStyles.None, out day);
        }

        public void Configure(int seconds, int days, string[] drives)
        {
            intervalSeconds = AppSettings.SanitizeLogInterval(seconds);
            retentionDays = AppSettings.SanitizeLogRetention(days);
            // A null drive list gives an empty drives= header line. Otherwise the names are joined
            // with commas.
            driveNames = drives == null ? string.Empty : string.Join(",", drives);
        }

        /// <summary>
        /// A sanitized interval of zero or less turns logging off just as repeated failures do.
        /// </summary>
        public bool Enabled { get { return intervalSeconds > 0 && !disabled; } }

        /// <summary>
        /// 指定の間隔を過ぎていたら 1 行書く。書けないときは、本体の画面をふさがないように
        /// 黙って進める。3 回続けて失敗したら止める（ディスクが一杯のときなどへの備え）。
        /// </summary>
        public void Write(Snapshot s)
        {
            if (!Enabled || s == null) return;

            DateTime now = s.Time;
            if (lastWrite != DateTime.MinValue)
            {
                // For example, with a 60-second interval and the last row at 10:00:00, a snapshot
                // at 10:00:45 is skipped and one at 10:01:00 is written.
                if ((now - lastWrite).TotalSeconds < intervalSeconds) return;
            }

            // The file is chosen by the snapshot's own time, not the wall clock, so a late
            // snapshot still goes into its own day's file.
            string path = PathFor(now.Date);
            try
            {
                Directory.CreateDirectory(FolderPath);
                // Whether the file exists is checked before it is opened, because appending
                // creates it, and the header must go only into a new file.
                bool isNew = !File.Exists(path);
                // FileShare.Read lets other readers open the file while it is being written.
                using (FileStream fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read))
                using (StreamWriter sw = new StreamWriter(fs, new UTF8Encoding(true)))
                {
                    if (isNew) sw.Write(Header());
                    sw.Write(Row(s));
                }
                failures = 0;
                // lastWrite only moves forward on success, so the next snapshot after a failure
                // tries to write again straight away.
                lastWrite = now;

                if (!string.Equals(path, currentPath, StringComparison.OrdinalIgnoreCase))
                {
                    currentPath = path;
                    Cleanup();
                }
            }
            catch (Exception)
            {
                failures++;
                // Three failed writes in a row set disabled, which makes Enabled false.
                if (failures >= 3) disabled = true;
            }
        }

        /// <summary>古い日を消す。消した数を返す。触れないファイルは残して黙って進める。</summary>
        public int Cleanup()
        {
            return Cleanup(FolderPath, retentionDays, DateTime.Today);
        }

        public static int Cleanup(string folder, int keepDays, DateTime today)
        {
            int removed = 0;
            try
            {
                if (!Directory.Exists(folder)) return 0;
                // A keepDays below 1 is treated as 1. With keepDays 30, files dated at least 31
                // days before today are deleted, and the file dated exactly 30 days back is kept.
                DateTime oldest = today.AddDays(-Math.Max(1, keepDays));
                // Only .csv files whose names parse through TryParseDate are considered, so other
                // files in the folder are never deleted.
                string[] files = Directory.GetFiles(folder, "*" + FileSuffix);
                for (int i = 0; i < files.Length; i++)
                {
                    DateTime day;
                    if (!TryParseDate(Path.GetFileName(files[i]), out day)) continue;
                    if (day >= oldest) continue;
                    try { File.Delete(files[i]); removed++; }
                    catch (Exception) { /* ファイルは残して進める */ }
                }
            }
            catch (Exception) { /* 古い日の掃除に失敗してもここは進める */ }
            return removed;
        }

        /// <summary>残しているバイト数とファイル数。</summary>
        public static long TotalBytes(out int fileCount)
        {
            fileCount = 0;
            long total = 0;
            try
            {
                if (!Directory.Exists(FolderPath)) return 0;
                string[] files = Directory.GetFiles(FolderPath, "*" + FileSuffix);
                for (int i = 0; i < files.Length; i++)
                {
                    DateTime day;
                    if (!TryParseDate(Path.GetFileName(files[i]), out day)) continue;
                    // A file that cannot be read adds neither to the byte total nor to the file
                    // count.
                    try { total += new FileInfo(files[i]).Length; fileCount++; }
                    catch (Exception) { /* 読めないときは件数に入れない */ }
                }
            }
            catch (Exception) { }
            return total;
        }

        private string Header()
        {
            StringBuilder sb = new StringBuilder();
            // The header lines start with a hash so they are not taken as data. The category line
            // maps each index written in the category column to its name.
            sb.Append(FormatMarker).Append("\r\n");
            sb.Append("# drives=").Append(driveNames).Append("\r\n");
            sb.Append("# categories=");
            for (int i = 0; i < Categorizer.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(i).Append(':').Append(Categorizer.Names[i]);
            }
            sb.Append("\r\n");
            sb.Append("# level=0:落ち着き,1:負荷中,2:負荷大").Append("\r\n");
            sb.Append("time,cpu,memory,disk,category,level,writeA,writeB").Append("\r\n");
            return sb.ToString();
        }

        private static string Row(Snapshot s)
        {
            double writeA = 0;
            double writeB = 0;
            if (s.DriveWrites != null)
            {
                // Only the first two drives are logged, as writeA and writeB. Any missing drive is
                // logged as 0.
                if (s.DriveWrites.Length > 0) writeA = s.DriveWrites[0].WriteMBps;
                if (s.DriveWrites.Length > 1) writeB = s.DriveWrites[1].WriteMBps;
            }

            // A snapshot with no main cause is logged at level Low, which is 0.
            int level = (int)(s.MainCause == null ? LoadLevel.Low : s.MainCause.Level);
            int cat = s.MainCauseIndex;
            // A category index outside the known range is logged as OtherApps.
            if (cat < 0 || cat >= Categorizer.Count) cat = Categorizer.OtherApps;

            StringBuilder sb = new StringBuilder(64);
            // Every value is written with the invariant culture, so decimal points never become
            // commas that would break the CSV columns.
            sb.Append(s.Time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)).Append(',');
            sb.Append(s.CpuPercent.ToString("0.0", CultureInfo.InvariantCulture)).Append(',');
            sb.Append(s.MemoryPercent.ToString("0.0", CultureInfo.InvariantCulture)).Append(',');
            sb.Append(s.DiskPercent.ToString("0.0", CultureInfo.InvariantCulture)).Append(',');
            sb.Append(cat.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append(level.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append(writeA.ToString("0.00", CultureInfo.InvariantCulture)).Append(',');
            sb.Append(writeB.ToString("0.00", CultureInfo.InvariantCulture)).Append("\r\n");
            return sb.ToString();
        }
    }
}
