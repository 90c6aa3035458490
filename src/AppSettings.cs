/*
 * Loads and saves the application's settings as key=value lines in a text file under Storage's
 * root. Load collects the lines into a case-insensitive map, then reads each known key through
 * typed helpers that keep the field's default when the key is missing or unparsable. It snaps,
 * clamps or rejects numbers so they fall into allowed sets or ranges. Save writes every field back
 * in a fixed order with invariant culture and lowercase booleans, so its output parses again
 * through Load. The extra category name lists go through Categorizer's normalizers on load and are
 * stored as comma-joined text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace PcLoadNavigator
{
    /// <summary>
    /// settings.txt (1 行に key=value)。読めない・壊れた値は既定値に戻し、どの値も範囲内に収める。
    /// </summary>
    public sealed class AppSettings
    {
        /// <summary>
        /// FilePath places this name under Storage.Root, so the file follows whichever folder
        /// Storage picked.
        /// </summary>
        public const string FileName = "settings.txt";

        // メニューに出す確認頻度 (秒)
        public static readonly int[] AllowedIntervals = new int[] { 1, 2, 5, 10, 30, 60 };
        // キャラクターの切り替え間隔 (分)。-1 = 確認するたび、0 = 起動時だけ
        public static readonly int[] AllowedMascotIntervals = new int[] { -1, 0, 5, 10, 30, 60 };
        /// <summary>
        /// Load falls back to this pair whenever the stored drive text is malformed. Callers
        /// receive clones, so no instance can change the shared array.
        /// </summary>
        public static readonly string[] DefaultWriteDrives = new string[] { "C:", "D:" };

        /// <summary>
        /// The default is a member of AllowedIntervals. Load snaps any stored value to the nearest
        /// member through Sanitize.
        /// </summary>
        public int SampleIntervalSeconds = 5;
        public bool NotificationsEnabled = true;
        public bool ShowMascot = true;
        public string MascotFile = string.Empty;
        public MascotPlayMode MascotMode = MascotPlayMode.Fixed;
        /// <summary>
        /// Load keeps a stored value only if it is exactly one of AllowedMascotIntervals; anything
        /// else leaves this default of 10.
        /// </summary>
        public int MascotIntervalMinutes = 10;
        public ProcSort SortKey = ProcSort.Load;
        public bool SortDescending = true;
        /// <summary>
        /// The array is cloned so each instance owns its own copy of the default pair.
        /// </summary>
        public string[] WriteDrives = (string[])DefaultWriteDrives.Clone();
        /// <summary>
        /// Load clamps any positive value into 10..3600 through SanitizeLogInterval.
        /// </summary>
        public int LogIntervalSeconds = 60;       // 0 = 日ごとの記録をしない
        /// <summary>
        /// Load clamps this into 1..3650 days through SanitizeLogRetention.
        /// </summary>
        public int LogRetentionDays = 30;
        public QuotaChipMode QuotaChips = QuotaChipMode.Auto;
        /// <summary>
        /// All window fields are 0 when nothing was stored. Load does not clamp the position,
        /// because it may legitimately be negative.
        /// </summary>
        public int WindowX;
        public int WindowY;
        public int WindowWidth;
        public int WindowHeight;
        public bool WindowMaximized;

        // 分類に追加した名前 (正規化済み)
        public string[] ExtraWindowsUpdateNames = new string[0];
        public string[] ExtraAntivirusNames = new string[0];
        public string[] ExtraBrowserNames = new string[0];
        public string[] ExtraCodexNames = new string[0];
        public string[] ExtraClaudeNames = new string[0];
        public string[] ExtraAiArtNames = new string[0];
        public string[] ExtraCloudSyncNames = new string[0];
        public string[] ExtraWindowsFeatureNames = new string[0];
        public string[] ExtraAiArtEvidence = new string[0];

        public bool HasWindowBounds
        {
            // Default or missing bounds give 0x0, so this is true only when a real size was saved.
            get { return WindowWidth > 0 && WindowHeight > 0; }
        }

        public static string FilePath
        {
            get { return Storage.File(FileName); }
        }

        public static AppSettings Load()
        {
            // The new instance starts with every default, and each read below overwrites one
            // field.
            var s = new AppSettings();
            // Key lookups ignore case, and a later duplicate line overwrites an earlier one.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // A missing or unreadable file yields an empty string, so every field keeps its
            // default. Trimming each line removes the '\r' that Save writes.
            foreach (string raw in Storage.ReadAllOrEmpty(FilePath).Split('\n'))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                // Blank lines, '#' lines, lines with no '=' and lines starting with '=' are
                // skipped. Only the first '=' splits, so "a=b=c" stores key "a" with value "b=c".
                if (line.Length == 0 || line[0] == '#' || eq <= 0) continue;
                map[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            s.SampleIntervalSeconds = Sanitize(Int(map, "sampleIntervalSeconds", s.SampleIntervalSeconds));
            s.NotificationsEnabled = Bool(map, "notificationsEnabled", s.NotificationsEnabled);
            s.ShowMascot = Bool(map, "showMascot", s.ShowMascot);
            // Text yields an empty string when the key is absent; the value is not validated here.
            s.MascotFile = Text(map, "mascotFile");
            s.MascotMode = Enum(map, "mascotMode", s.MascotMode);
            int minutes = Int(map, "mascotIntervalMinutes", s.MascotIntervalMinutes);
            // This is an exact membership test, not a nearest match. A stored 15 is rejected and
            // 10 stays.
            if (Array.IndexOf(AllowedMascotIntervals, minutes) >= 0) s.MascotIntervalMinutes = minutes;
            s.SortKey = Enum(map, "sortKey", s.SortKey);
            s.SortDescending = Bool(map, "sortDescending", s.SortDescending);
            // A missing key gives "", which splits into one part, so Drives returns the default
            // pair.
            s.WriteDrives = Drives(Text(map, "writeDrives"));
            s.LogIntervalSeconds = SanitizeLogInterval(Int(map, "logIntervalSeconds", s.LogIntervalSeconds));
            s.LogRetentionDays = SanitizeLogRetention(Int(map, "logRetentionDays", s.LogRetentionDays));
            s.QuotaChips = Enum(map, "quotaChips", s.QuotaChips);
            s.WindowX = Int(map, "windowX", 0);
            s.WindowY = Int(map, "windowY", 0);
            // A negative stored size becomes 0, which makes HasWindowBounds false.
            s.WindowWidth = Math.Max(0, Int(map, "windowWidth", 0));
            s.WindowHeight = Math.Max(0, Int(map, "windowHeight", 0));
            s.WindowMaximized = Bool(map, "windowMaximized", false);
            // List returns a single empty entry when the key is missing; that array is handed to
            // the normalizer as is.
            s.ExtraWindowsUpdateNames = Categorizer.NormalizeExtraNames(List(map, "extraWindowsUpdateNames"));
            s.ExtraAntivirusNames = Categorizer.NormalizeExtraNames(List(map, "extraAntivirusNames"));
            s.ExtraBrowserNames = Categorizer.NormalizeExtraNames(List(map, "extraBrowserNames"));
            s.ExtraCodexNames = Categorizer.NormalizeExtraNames(List(map, "extraCodexNames"));
            s.ExtraClaudeNames = Categorizer.NormalizeExtraNames(List(map, "extraClaudeNames"));
            s.ExtraAiArtNames = Categorizer.NormalizeExtraNames(List(map, "extraAiArtNames"));
            s.ExtraCloudSyncNames = Categorizer.NormalizeExtraNames(List(map, "extraCloudSyncNames"));
            s.ExtraWindowsFeatureNames = Categorizer.NormalizeExtraNames(List(map, "extraWindowsFeatureNames"));
            s.ExtraAiArtEvidence = Categorizer.NormalizeExtraEvidence(List(map, "extraAiArtEvidence"));
            return s;
        }

        /// <summary>
        /// Every field is written, including defaults, and no sanitizing happens here.
        /// Storage.WriteAtomic swallows I/O failures, so Save does not report them.
        /// </summary>
        public void Save()
        {
            var sb = new StringBuilder();
            Line(sb, "sampleIntervalSeconds", SampleIntervalSeconds);
            Line(sb, "notificationsEnabled", NotificationsEnabled);
            Line(sb, "showMascot", ShowMascot);
            Line(sb, "mascotFile", MascotFile);
            Line(sb, "mascotMode", MascotMode);
            Line(sb, "mascotIntervalMinutes", MascotIntervalMinutes);
            Line(sb, "sortKey", SortKey);
            Line(sb, "sortDescending", SortDescending);
            // The drives are joined with "," because Drives reads them back only as exactly two
            // comma-separated parts.
            Line(sb, "writeDrives", string.Join(",", WriteDrives));
            Line(sb, "logIntervalSeconds", LogIntervalSeconds);
            Line(sb, "logRetentionDays", LogRetentionDays);
            Line(sb, "quotaChips", QuotaChips);
            Line(sb, "windowX", WindowX);
            Line(sb, "windowY", WindowY);
            Line(sb, "windowWidth", WindowWidth);
            Line(sb, "windowHeight", WindowHeight);
            Line(sb, "windowMaximized", WindowMaximized);
            Line(sb, "extraWindowsUpdateNames", string.Join(",", ExtraWindowsUpdateNames));
            Line(sb, "extraAntivirusNames", string.Join(",", ExtraAntivirusNames));
            Line(sb, "extraBrowserNames", string.Join(",", ExtraBrowserNames));
            Line(sb, "extraCodexNames", string.Join(",", ExtraCodexNames));
            Line(sb, "extraClaudeNames", string.Join(",", ExtraClaudeNames));
            Line(sb, "extraAiArtNames", string.Join(",", ExtraAiArtNames));
            Line(sb, "extraCloudSyncNames", string.Join(",", ExtraCloudSyncNames));
            Line(sb, "extraWindowsFeatureNames", string.Join(",", ExtraWindowsFeatureNames));
            Line(sb, "extraAiArtEvidence", string.Join(",", ExtraAiArtEvidence));
            Storage.WriteAtomic(FilePath, sb.ToString());
        }

        /// <summary>いちばん近い許可済みの確認頻度にする。</summary>
        public static int Sanitize(int seconds)
        {
            // Nearest-value search. The strict '<' keeps the earlier, smaller value on a tie. For
            // 20: 1, 2, 5 and 10 each come closer, 30 ties at distance 10 and loses, 60 is
            // farther, so the result is 10. For 3 the result is 2, negatives give 1, and anything
            // large gives 60.
            int best = AllowedIntervals[0];
            for (int i = 1; i < AllowedIntervals.Length; i++)
                if (Math.Abs(AllowedIntervals[i] - seconds) < Math.Abs(best - seconds)) best = AllowedIntervals[i];
            return best;
        }

        /// <summary>0 以下は記録しない (0)。それ以外は 10 秒〜1 時間。</summary>
        public static int SanitizeLogInterval(int seconds)
        {
            // Zero or negative means no logging, so -3 becomes 0.
            if (seconds <= 0) return 0;
            // For example 5 becomes 10 and 7200 becomes 3600.
            return Math.Min(3600, Math.Max(10, seconds));
        }

        public static int SanitizeLogRetention(int days)
        {
            // For example 0 becomes 1 and 5000 becomes 3650.
            return Math.Min(3650, Math.Max(1, days));
        }

        private static void Line(StringBuilder sb, string key, object value)
        {
            // Booleans are written lowercase, which bool.TryParse accepts regardless of case.
            // Enums are written as their names, which Enum parses case-insensitively.
            string text = value is bool ? ((bool)value ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
            sb.Append(key).Append('=').Append(text).Append("\r\n");
        }

        private static string Text(Dictionary<string, string> map, string key)
        {
            string v;
            // A missing key gives an empty string, which every parser rejects, so the caller's
            // fallback applies.
            return map.TryGetValue(key, out v) ? v : string.Empty;
        }

        private static int Int(Dictionary<string, string> map, string key, int fallback)
        {
            int v;
            // Invariant culture with NumberStyles.Integer accepts a sign and surrounding spaces
            // but no thousands separators.
            return int.TryParse(Text(map, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : fallback;
        }

        private static bool Bool(Dictionary<string, string> map, string key, bool fallback)
        {
            bool v;
            return bool.TryParse(Text(map, key), out v) ? v : fallback;
        }

        private static T Enum<T>(Dictionary<string, string> map, string key, T fallback) where T : struct
        {
            T v;
            string text = Text(map, key);
            // Enum.TryParse also accepts numeric text such as "99". IsDefined rejects such values
            // unless they name a declared member.
            if (System.Enum.TryParse(text, true, out v) && System.Enum.IsDefined(typeof(T), v)) return v;
            return fallback;
        }

        private static string[] List(Dictionary<string, string> map, string key)
        {
            // The entries are not trimmed here.
            return Text(map, key).Split(',');
        }

        // ドライブ名 2 つ ("C:" の形)。そろわなければ既定に戻す
        private static string[] Drives(string text)
        {
            // For " d: ,e:" the result is ["D:","E:"]. "C", "C:,D:,E:" or "1:,D:" return the
            // defaults.
            string[] parts = text.Split(',');
            if (parts.Length != 2) return (string[])DefaultWriteDrives.Clone();
            for (int i = 0; i < parts.Length; i++)
            {
                string d = parts[i].Trim().ToUpperInvariant();
                // Each part must be an upper-case ASCII letter followed by ':' after trimming and
                // upper-casing.
                if (d.Length != 2 || d[0] < 'A' || d[0] > 'Z' || d[1] != ':') return (string[])DefaultWriteDrives.Clone();
                parts[i] = d;
            }
            return parts;
        }
    }
}
