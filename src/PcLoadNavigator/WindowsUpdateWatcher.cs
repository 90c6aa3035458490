/*
 * Checks the newest entries of the System and Setup event logs for entries whose source names the
 * update client or servicing, and counts those from the last two hours. RefreshAsync runs one
 * ReadNow on the thread pool and stores the result under a lock. A flag dropped with Interlocked
 * makes an overlapping refresh a no-op. Current hands back that stored snapshot without blocking
 * on the logs, while ReadNow blocks for the whole scan.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;

namespace PcLoadNavigator
{
    // Windowsの更新ログ (System/WindowsUpdateClient と Setup/Servicing) を監視し、
    // 直近2時間に活動があるかだけを判定する。
    // ログ読み取りは別スレッドで行い、スレッド内で例外を外へ出さず、
    // UIスレッドからは即座に返る最新値だけを公開する。
    public sealed class WindowsUpdateWatcher
    {
        // 取得失敗 (読めない) と「なし (読めたが活動なし)」を、呼び出し側が別の表示に
        // できるよう状態で持つ
        public struct LogState
        {
            /// <summary>
            /// True when at least one of the two logs exists and its scan ended without an
            /// exception.
            /// </summary>
            public bool Readable;
            public bool RecentActivity;
            /// <summary>
            /// Stays empty when neither log could be read.
            /// </summary>
            public string Detail;
            public DateTime CheckedAt;
        }

        private static readonly TimeSpan Window = TimeSpan.FromHours(2);
        /// <summary>
        /// The cap holds per log, so one read looks at no more than 800 entries.
        /// </summary>
        private const int MaxScan = 400; // 新しい方から直近だけ走査する
        private readonly object gate = new object();
        /// <summary>
        /// 0 while idle and 1 while a queued read is in flight; it is only changed through
        /// Interlocked.
        /// </summary>
        private int running;
        /// <summary>
        /// CheckedAt stays MinValue until the first background read finishes.
        /// </summary>
        private LogState current = new LogState { Readable = false, RecentActivity = false, Detail = string.Empty, CheckedAt = DateTime.MinValue };

        public LogState Current
        {
            // The lock keeps a reader from copying the multi-field struct while a worker is
            // halfway through writing it.
            get { lock (gate) { return current; } }
        }

        // バックグラウンドで1回読む。前回が動いていて重なる場合は捨てる。
        public void RefreshAsync()
        {
            if (Interlocked.CompareExchange(ref running, 1, 0) != 0) return; // 前回実行中
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    // If ReadNow throws, current keeps its previous value.
                    LogState state = ReadNow();
                    lock (gate) { current = state; }
                }
                catch (Exception) { /* スレッド内では例外を出さない */ }
                finally { Interlocked.Exchange(ref running, 0); }
            });
        }

        public LogState ReadNow()
        {
            LogState s = new LogState();
            s.CheckedAt = DateTime.Now;
            s.Detail = string.Empty;
            // TimeGenerated is local time too, so at 14:30 the limit is 12:30.
            DateTime limit = DateTime.Now - Window;

            int hits = 0;
            DateTime latest = DateTime.MinValue;
            bool anyReadable = false;

            // Both scans always run and add into the same hits and latest, so the count covers
            // both logs.
            if (Scan("System", "Microsoft-Windows-WindowsUpdateClient", limit, ref hits, ref latest)) anyReadable = true;
            if (Scan("Setup", "Microsoft-Windows-Servicing", limit, ref hits, ref latest)) anyReadable = true;

            s.Readable = anyReadable;
            s.RecentActivity = hits > 0;
            if (hits > 0)
                s.Detail = string.Format(CultureInfo.InvariantCulture, "更新ログ {0} 件 (最新 {1})", hits, latest.ToString("MM/dd HH:mm", CultureInfo.InvariantCulture));
            else if (anyReadable)
                s.Detail = "直近 2 時間の更新ログはありません。";
            return s;
        }

        // 新しい方から走査し、制限時刻より古い件に達するか、
        // 走査上限 (MaxScan) に達したら打ち切る。
        private static bool Scan(string logName, string source, DateTime limit, ref int hits, ref DateTime latest)
        {
            try
            {
                // A missing log counts as unreadable.
                if (!EventLog.Exists(logName)) return false;
                using (EventLog log = new EventLog(logName))
                {
                    // Count is taken once, so entries overwritten during the loop surface as
                    // failing indices.
                    EventLogEntryCollection all = log.Entries;
                    int count = all.Count;
                    // Skipped indices still count toward MaxScan.
                    for (int scanned = 0, i = count - 1; i >= 0 && scanned < MaxScan; i--, scanned++)
                    {
                        EventLogEntry e;
                        try { e = all[i]; }
                        catch (Exception) { continue; } // リングで消えた途中インデックスだけ飛ばす

                        if (e.TimeGenerated < limit) break; // 新しい方から見ているので、これより前はもう制限内に出てくるものがない
                        string src = e.Source ?? string.Empty;
                        // This is a case-insensitive substring match, so any longer source name
                        // containing the text also counts.
                        if (src.IndexOf(source, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            hits++;
                            // This keeps the newest time across both logs, not just this one.
                            if (e.TimeGenerated > latest) latest = e.TimeGenerated;
                        }
                    }
                }
                // True even with no matches, which means the log was readable but had no activity.
                return true;
            }
            catch (Exception)
            {
                return false; // 読めなかった
            }
        }
    }
}
