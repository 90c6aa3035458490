/*
 * Adjusts per-category CPU and memory totals so they agree with a measured overall figure, and
 * rounds a set of values to fixed steps while keeping a chosen sum. ReconcileCpu and
 * ReconcileMemory write into the array they are given. They either scale every category by one
 * common ratio or add the missing amount to the Windows feature category. RoundToSum stands apart
 * from them and uses IndexOfMax to pick which entry absorbs leftover or excess units.
 */
using System;

namespace PcLoadNavigator
{
    /// <summary>
    /// 分類ごとの集計消費を実機の消費合計に合わせて調整する純粋ロジック。
    /// 分類集計が合計を超えた時は比率で圧縮する。
    /// 合計が足りない時は不足分を「Windows機能」へ加える。
    /// </summary>
    public static class Accounting
    {
        /// <summary>
        /// CPU を合計で再配分する。戻り値は "Windows機能" に回した量 (割合)。
        /// 合計超過は比率で圧縮する。不足は捨てずに Windows機能へ流す。
        /// </summary>
        public static double ReconcileCpu(CategoryInfo[] categories, double overallCpuPercent)
        {
            double sum = 0;
            for (int i = 0; i < categories.Length; i++) sum += categories[i].CpuPercent;

            // The 0.0001 floor keeps a near-zero sum out of the division. Example: categories
            // summing to 120 with an overall of 90 give scale 0.75, so a category at 40 becomes
            // 30.
            if (sum > overallCpuPercent && sum > 0.0001)
            {
                double scale = overallCpuPercent / sum;
                for (int i = 0; i < categories.Length; i++)
                    categories[i].CpuPercent *= scale;
                return 0;
            }

            // Example: categories summing to 60 with an overall of 90 leave a shortfall of 30,
            // which is added at index WindowsFeature and returned; the array must be long enough
            // to hold that index.
            double shortfall = overallCpuPercent - sum;
            if (shortfall < 0) shortfall = 0;
            categories[Categorizer.WindowsFeature].CpuPercent += shortfall;
            return shortfall;
        }

        /// <summary>メモリも同様。戻り値は "Windows機能" に回したバイト数。</summary>
        public static long ReconcileMemory(CategoryInfo[] categories, long usedBytes)
        {
            double sum = 0;
            for (int i = 0; i < categories.Length; i++) sum += categories[i].MemoryBytes;

            if (sum > usedBytes && sum > 0)
            {
                double scale = usedBytes / sum;
                for (int i = 0; i < categories.Length; i++)
                    categories[i].MemoryBytes = (long)Math.Round(categories[i].MemoryBytes * scale);
                return 0;
            }

            long shortfall = usedBytes - (long)sum;
            if (shortfall < 0) shortfall = 0;
            categories[Categorizer.WindowsFeature].MemoryBytes += shortfall;
            return shortfall;
        }

        /// <summary>
        /// 各値を step の倍数に整数化しつつ合計を target に合わせる
        /// （最大剰余方式）。
        /// 合計超過分は大きいほうから差し引き、負の値は出さない。
        /// 例: step=1 は整数丸め、step=0.1 は 0.1% 量子化（小数誤差
        /// の蓄積を防ぐ）。
        /// </summary>
        public static double[] RoundToSum(double[] values, double target, double step)
        {
            int n = values.Length;
            var result = new double[n];
            if (n == 0) return result;
            if (step <= 0) step = 1;

            long targetUnits = (long)Math.Round(target / step, MidpointRounding.AwayFromZero);
            if (targetUnits < 0) targetUnits = 0;

            var units = new long[n];
            var frac = new double[n];
            long sum = 0;
            for (int i = 0; i < n; i++)
            {
                double scaled = values[i] / step;
                // Negative inputs count as zero, so they never produce negative output.
                if (scaled < 0) scaled = 0;
                units[i] = (long)Math.Floor(scaled);
                frac[i] = scaled - units[i];
                sum += units[i];
            }

            // Example with step 1: values 1.4, 2.6 and 3.0 with target 7 floor to 1, 2 and 3 (sum
            // 6), so the one missing unit goes to the largest fraction and the result is 1, 3, 3.
            long remainder = targetUnits - sum;
            if (remainder > 0)
            {
                var order = new int[n];
                for (int i = 0; i < n; i++) order[i] = i;
                Array.Sort(order, (a, b) => frac[b].CompareTo(frac[a]));
                for (int i = 0; i < n && remainder > 0; i++, remainder--)
                    units[order[i]]++;
                // Reached only when more units are missing than there are entries; whatever is
                // left goes to the entry that already has the most units.
                if (remainder > 0)
                    units[IndexOfMax(units)] += remainder;
            }
            else
            {
                // The whole excess comes off the entry with the most units, moving on only once
                // that entry reaches zero; for units 5 and 3 with target 6, the 2 extra units come
                // off the 5, giving 3 and 3.
                while (remainder < 0)
                {
                    int maxIdx = IndexOfMax(units);
                    if (units[maxIdx] <= 0) break;
                    long take = Math.Min(units[maxIdx], -remainder);
                    units[maxIdx] -= take;
                    remainder += take;
                }
            }

            for (int i = 0; i < n; i++) result[i] = units[i] * step;
            return result;
        }

        /// <summary>
        /// Ties keep the lowest index because only a strictly larger value replaces best; an empty
        /// array gives 0.
        /// </summary>
        private static int IndexOfMax(long[] values)
        {
            int best = 0;
            for (int i = 1; i < values.Length; i++)
                if (values[i] > values[best]) best = i;
            return best;
        }
    }
}
