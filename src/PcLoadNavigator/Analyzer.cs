/*
 * Grades each category's load, decides whether the whole machine is calm, picks one category as
 * the main cause and builds the Japanese guidance text shown to the user. Evaluate works first: it
 * writes each category's share of RAM and its level, then the snapshot's calm flag, main cause
 * index and reason. The banner methods read those results back from the snapshot. The remaining
 * text methods describe one category at a time and return an empty string for a null category.
 */
using System;

namespace PcLoadNavigator
{
    /// <summary>負荷が高い要因の判定。明らかに重い処理を最初に出し、
    /// 中程度以下の場合は総合スコアが最も高い処理を主な原因にする。</summary>
    public static class Analyzer
    {
        public const double CategoryHighCpu = 35;
        public const double CategoryHighIo = 25;    // MB/秒
        public const double CategoryHighMemPercent = 25; // 物理メモリの %
        public const double CategoryMediumCpu = 12;
        public const double CategoryMediumIo = 4;
        public const double CategoryMediumMemPercent = 10;

        // 全体が「落ち着いている」と見なす閾値
        public const double CalmCpu = 45;
        public const double CalmMemory = 80;
        public const double CalmDisk = 45;

        /// <summary>
        /// A category is High if any one of CPU, disk rate or memory share reaches its high
        /// threshold, otherwise Medium if any reaches its medium threshold. Example: CPU 20%, 1
        /// MB/s and 5% of RAM is Medium because CPU is at least 12.
        /// </summary>
        public static LoadLevel LevelOf(CategoryInfo c)
        {
            if (c.CpuPercent >= CategoryHighCpu || c.IoMBps >= CategoryHighIo ||
                c.MemoryPercentOfRam >= CategoryHighMemPercent) return LoadLevel.High;
            if (c.CpuPercent >= CategoryMediumCpu || c.IoMBps >= CategoryMediumIo ||
                c.MemoryPercentOfRam >= CategoryMediumMemPercent) return LoadLevel.Medium;
            return LoadLevel.Low;
        }

        public static string LevelText(LoadLevel level)
        {
            if (level == LoadLevel.High) return "負荷大";
            if (level == LoadLevel.Medium) return "負荷中";
            return "落ち着き";
        }

        /// <summary>分類ごとの負荷度を付け、主な原因を選ぶ。</summary>
        public static void Evaluate(Snapshot s)
        {
            CategoryInfo[] cats = s.Categories;
            // A zero or negative total becomes 1 so the percentage never divides by zero.
            double denom = s.MemoryTotalBytes > 0 ? s.MemoryTotalBytes : 1;
            for (int i = 0; i < cats.Length; i++)
            {
                // MemoryPercentOfRam is filled before LevelOf runs on the same category, because
                // LevelOf reads it.
                cats[i].MemoryPercentOfRam = cats[i].MemoryBytes / denom * 100.0;
                cats[i].Level = LevelOf(cats[i]);
            }

            // Calm needs all three figures under their limits; it does not stop a main cause being
            // chosen below, but BannerTitle and BannerDetail check it first.
            s.Calm = s.CpuPercent < CalmCpu && s.MemoryPercent < CalmMemory && s.DiskPercent < CalmDisk;

            int main;
            string reason;
            // The checks run in fixed priority: an active Windows Update wins outright, then
            // memory at 88% or more, disk at 65% or more, CPU at 65% or more, and only then the
            // combined score. Example: memory at 90% with CPU at 95% still picks the largest
            // memory user.
            if (s.WindowsUpdateActive)
            {
                // Windows Update が動いているなら、それが要因であることを最優先に明示する
                main = Categorizer.WindowsUpdate;
                reason = "Windows Update が動作中です";
            }
            else if (s.MemoryPercent >= 88)
            {
                main = IndexOfMaxMemory(cats);
                reason = "物理メモリの使用率が高いため、メモリ使用量が最大の分類を選びました";
            }
            else if (s.DiskPercent >= 65)
            {
                main = IndexOfMaxIo(cats);
                reason = "ディスクが混み合っているため、読み書き量が最大の分類を選びました";
            }
            else if (s.CpuPercent >= 65)
            {
                main = IndexOfMaxCpu(cats);
                reason = "CPU 使用率が高いため、CPU 使用量が最大の分類を選びました";
            }
            else
            {
                main = IndexOfMaxScore(cats);
                reason = "CPU・ディスク・メモリを合わせた総合スコアが最大の分類です";
            }

            s.MainCauseIndex = main;
            s.MainCauseReason = reason;
        }

        /// <summary>
        /// Each of these helpers keeps the earlier category on a tie, since only a strictly larger
        /// value moves best, and returns 0 for an empty array.
        /// </summary>
        private static int IndexOfMaxMemory(CategoryInfo[] c)
        {
            int best = 0;
            for (int i = 1; i < c.Length; i++) if (c[i].MemoryBytes > c[best].MemoryBytes) best = i;
            return best;
        }

        private static int IndexOfMaxIo(CategoryInfo[] c)
        {
            int best = 0;
            for (int i = 1; i < c.Length; i++) if (c[i].IoMBps > c[best].IoMBps) best = i;
            return best;
        }

        private static int IndexOfMaxCpu(CategoryInfo[] c)
        {
            int best = 0;
            for (int i = 1; i < c.Length; i++) if (c[i].CpuPercent > c[best].CpuPercent) best = i;
            return best;
        }

        private static int IndexOfMaxScore(CategoryInfo[] c)
        {
            int best = 0;
            // OverallScore is read as stored on each category; Evaluate does not compute it.
            for (int i = 1; i < c.Length; i++) if (c[i].OverallScore > c[best].OverallScore) best = i;
            return best;
        }

        /// <summary>大きく案内する文。</summary>
        public static string BannerTitle(Snapshot s)
        {
            if (s == null) return "計測中です";
            if (s.Calm) return "PCは落ち着いています";
            CategoryInfo cause = s.MainCause;
            return "主な原因は " + (cause == null ? "不明" : cause.Name) + " です";
        }

        public static string BannerDetail(Snapshot s)
        {
            if (s == null) return string.Empty;
            if (s.Calm)
                return string.Format("CPU {0:0.#}% / メモリ {1:0.#}% / ディスク {2:0.#}% — どれも余裕があります。",
                    s.CpuPercent, s.MemoryPercent, s.DiskPercent);

            CategoryInfo cause = s.MainCause;
            // Without a cause to name, only the reason text from Evaluate is shown.
            if (cause == null) return s.MainCauseReason;
            return string.Format("{0} が CPU {1:0.#}% / メモリ {2} / 読み書き {3:0.#}MB毎秒 を使っています。{4}",
                cause.Name, cause.CpuPercent, Fmt.Bytes(cause.MemoryBytes), cause.IoMBps,
                s.MainCauseReason + "。");
        }

        /// <summary>分類が今どう動いているか（案内文）。</summary>
        public static string CurrentActivity(CategoryInfo c)
        {
            if (c == null) return string.Empty;
            // A category with no programs gets a fixed sentence instead of zero figures.
            if (c.Count == 0) return "動作中のプログラムはありません。";
            return string.Format("{0} 個のプログラムが動いています。CPU {1:0.#}% / メモリ {2} / 読み書き {3:0.#}MB毎秒。",
                c.Count, c.CpuPercent, Fmt.Bytes(c.MemoryBytes), c.IoMBps);
        }

        /// <summary>
        /// その分類を重くしている可能性の根拠。
        /// </summary>
        public static string Evidence(CategoryInfo c, Snapshot s)
        {
            if (c == null) return string.Empty;

            string topProc = "内訳の先頭: なし";
            // The first entry of Processes is reported as the heaviest, so this text depends on
            // that list being ordered heaviest first.
            if (c.Processes.Count > 0)
            {
                ProcInfo p = c.Processes[0];
                topProc = string.Format("最も重いのは {0} (PID {1}) で CPU {2:0.#}% / メモリ {3}",
                    p.Name, p.Pid, p.CpuPercent, Fmt.Bytes(p.WorkingSet));
            }

            // The criteria text is built from the High constants, so changing those constants
            // changes the message too.
            string level = "負荷段階は " + LevelText(c.Level) + string.Format(
                "（判定基準: CPU {0}%以上・読み書き {1}MB毎秒以上・物理メモリの {2}%以上で負荷大）",
                CategoryHighCpu, CategoryHighIo, CategoryHighMemPercent);

            string extra = string.Empty;
            // The Windows Update evidence line is added only for that category and only when the
            // snapshot carries non-empty evidence.
            if (c.Index == Categorizer.WindowsUpdate && s != null && s.WindowsUpdateEvidence.Length > 0)
                extra = "\r\n" + s.WindowsUpdateEvidence;

            string sharedNote = SharedRuntimeNote(c);
            if (sharedNote.Length > 0) extra = extra + "\r\n" + sharedNote;

            return topProc + "。\r\n" + level + "。" + extra;
        }

        /// <summary>
        /// 分類の内訳に同名でも中身が違うプロセスが混じる件数を案内する
        /// （起動元を判別できなかった件数も示す）。
        /// </summary>
        public static string SharedRuntimeNote(CategoryInfo c)
        {
            if (c == null) return string.Empty;
            int total = 0, unresolved = 0;
            for (int i = 0; i < c.Processes.Count; i++)
            {
                ProcInfo p = c.Processes[i];
                // Only shared-runtime entries are counted; each is expected to carry a non-null
                // Origin, whose Resolved flag decides whether it counts as undetermined.
                if (!p.IsSharedRuntime) continue;
                total++;
                if (!p.Origin.Resolved) unresolved++;
            }
            // An empty string tells Evidence to add no extra line.
            if (total == 0) return string.Empty;
            string note = "同名でも中身が違う実行ファイルが " + total
                + " 件あり、起動元で区別しています";
            if (unresolved > 0) note += " (うち " + unresolved
                + " 件は判別できないため保護中)";
            return note + "。";
        }

        public static string Recommendation(CategoryInfo c)
        {
            if (c == null) return string.Empty;
            // Categories without their own case, including OtherApps, fall to the generic advice
            // in default.
            switch (c.Index)
            {
                case Categorizer.WindowsUpdate:
                    return "更新作業は途中で止めないでください。電源をつないだまま、終わるまで待つのが安全です。";
                case Categorizer.Antivirus:
                    return "定期スキャン中は一時的に重くなります。強制終了せず、完了を待つか実行時刻を夜間へずらしてください。";
                case Categorizer.Browser:
                    return "使っていないタブや拡張機能を閉じると軽くなります。1 件だけなら「選択プロセスを終了」ボタンで終了できます。";
                case Categorizer.AiTools:
                    return "生成や実行の最中は重くなります。不要なセッションを閉じると戻ります。1 件だけなら「選択プロセスを終了」ボタンで終了できます。";
                case Categorizer.AiArt:
                    return "画像の生成中は CPU・メモリを大きく使います。生成が終わるまで待つか、枚数やサイズを下げると軽くなります。1 件だけなら「選択プロセスを終了」ボタンで終了できます。";
                case Categorizer.WindowsFeature:
                    return "OS 本体の処理です。終了させず、数分待つか再起動で落ち着くことが多いです。";
                case Categorizer.CloudSync:
                    return "大量のファイル同期中です。完了を待つか、同期アプリ側で一時停止してください。";
                default:
                    return "心当たりのないアプリが重い場合は、内訳から 1 件を選んで終了できます。保存していない内容にご注意ください。";
            }
        }
    }
}
