/*
 * Keeps the latest remaining-quota readings for Codex and Claude, and whether each tool looks
 * installed, all guarded by one lock. LoadCache restores the last saved readings from disk at
 * start. RefreshAsync then rereads both on a thread-pool thread, swaps the two QuotaInfo
 * references in together, writes them back to the cache and raises Updated. Codex figures come
 * from starting its app-server over stdio and asking for rate limits; Claude figures come from a
 * status JSON file on disk. Both pass through FillWindow, which accepts several key spellings.
 * Nothing is estimated: a source that cannot be read yields Available=false with a short reason.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace PcLoadNavigator
{
    /// <summary>予測なし・推定なし。取得できない場合は Available=false と理由を返す。</summary>
    public sealed class QuotaService
    {
        /// <summary>
        /// In this class it is only ever replaced as a whole object, by LoadCache and RefreshAsync
        /// under gate; take All to get a Codex/Claude pair from the same load.
        /// </summary>
        public QuotaInfo Codex = new QuotaInfo { Label = "Codex" };
        public QuotaInfo Claude = new QuotaInfo { Label = "Claude" };
        /// <summary>
        /// Set only by RefreshAsync, in local time; LoadCache does not restore it, so it stays
        /// MinValue until the first refresh of this run.
        /// </summary>
        public DateTime LastRefresh = DateTime.MinValue;
        static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        public static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(30);
        private readonly object gate = new object();
        /// <summary>
        /// 1 while a refresh is queued or running, 0 otherwise; switched with Interlocked so two
        /// refreshes never overlap.
        /// </summary>
        private int running;

        /// <summary>Codex(0)・Claude(1) の表示順スロット数。</summary>
        public const int CodexIndex = 0;
        public const int ClaudeIndex = 1;
        /// <summary>
        /// Matches the length of the arrays returned by All and Installed, which use the
        /// CodexIndex/ClaudeIndex order.
        /// </summary>
        public const int Count = 2;
        /// <summary>インストール判定（PATH・規定のフォルダー）。</summary>
        private bool codexInstalled;
        private bool claudeInstalled;

        public event EventHandler Updated;

        /// <summary>Codex/Claude のスナップショットを順に返す。</summary>
        public QuotaInfo[] All
        {
            get
            {
                lock (gate)
                {
                    // Both references are read under the same lock that LoadCache and RefreshAsync
                    // use to replace them, so the pair always comes from one load or refresh; a
                    // new array is built on each call.
                    return new QuotaInfo[] { Codex, Claude };
                }
            }
        }

        /// <summary>Codex/Claude のインストール判定を順に返す。</summary>
        public bool[] Installed
        {
            get
            {
                lock (gate)
                {
                    return new bool[] { codexInstalled, claudeInstalled };
                }
            }
        }

        /// <summary>Codex・Claude のインストールを再判定する。
        /// Codex は PATH と典型的なフォルダーで実行ファイルを探し、
        /// Claude は ~/.claude の存在で判定する。例外は握りつぶす。</summary>
        public void DetectInstalled()
        {
            // Detection touches the file system, so it runs outside the lock; only the two results
            // are published under gate.
            bool codex = false;
            bool claude = false;
            try { codex = FindCodexExecutable() != null; }
            catch (Exception) { }
            try { claude = Directory.Exists(ClaudeSetup.ClaudeDir); }
            catch (Exception) { }
            lock (gate)
            {
                codexInstalled = codex;
                claudeInstalled = claude;
            }
        }

        /// <summary>チップ表示ポリシー（純粋メソッド・テスト用）。
        /// Always は常に true、Never は常に false、Auto は (取得できた or インストール済み) で true。</summary>
        public static bool[] ChipVisibility(QuotaChipMode mode, bool[] hasData, bool[] installed)
        {
            // A null hasData gives an empty array; installed may be null or shorter, and any
            // missing entry counts as not installed.
            int n = hasData == null ? 0 : hasData.Length;
            var show = new bool[n];
            if (mode == QuotaChipMode.Never)
            {
                return show;
            }
            for (int i = 0; i < n; i++)
            {
                if (mode == QuotaChipMode.Always)
                {
                    show[i] = true;
                }
                else
                {
                    // Example in Auto: hasData {false, true} with installed {true} gives {true,
                    // true}; with installed null it gives {false, true}.
                    show[i] = hasData[i] || (installed != null && i < installed.Length && installed[i]);
                }
            }
            return show;
        }

        /// <summary>前回起動時の結果キャッシュを復元する。</summary>
        public void LoadCache()
        {
            lock (gate)
            {
                // A missing or unreadable cache file gives a QuotaInfo holding only its label, so
                // there is something to show before the first refresh.
                Codex = ReadCache("quota_codex.json", "Codex");
                Claude = ReadCache("quota_claude.json", "Claude");
            }
            // Installed flags are not cached, so they are worked out afresh on every load.
            DetectInstalled();
        }

        /// <summary>バックグラウンドで再取得する。失敗しても例外を投げない。</summary>
        public void RefreshAsync()
        {
            // Only the caller that flips running from 0 to 1 starts work; a call made while a
            // refresh is in flight returns at once and queues nothing.
            if (Interlocked.CompareExchange(ref running, 1, 0) != 0)
            {
                return;
            }
            ThreadPool.QueueUserWorkItem(delegate
            {
                DetectInstalled();
                QuotaInfo cxInfo = null;
                QuotaInfo clInfo = null;
                // Each source is read on its own, so an exception from one still lets the other's
                // result through.
                try { cxInfo = ReadCodex("Codex"); }
                catch (Exception) { cxInfo = Failed("Codex", "取得できません"); }
                try { clInfo = ReadClaude(); }
                catch (Exception) { clInfo = Failed("Claude", "取得できません"); }

                // Both results are published together under gate; the disk writes happen
                // afterwards, outside the lock.
                lock (gate)
                {
                    Codex = cxInfo;
                    Claude = clInfo;
                    LastRefresh = DateTime.Now;
                }
                WriteCache("quota_codex.json", cxInfo);
                WriteCache("quota_claude.json", clInfo);
                // running is cleared before Updated fires, so a handler may start another refresh
                // from inside the event.
                Interlocked.Exchange(ref running, 0);
                EventHandler updated = Updated;
                if (updated != null)
                {
                    // Handlers run on this thread-pool thread, not on a UI thread, and their
                    // exceptions are swallowed so the worker always finishes.
                    try { updated(this, EventArgs.Empty); }
                    catch (Exception) { }
                }
            });
        }

        /// <summary>
        /// Failures carry the current time, just as successful reads do.
        /// </summary>
        private static QuotaInfo Failed(string label, string message)
        {
            return new QuotaInfo { Label = label, Available = false, Message = message, UpdatedAt = DateTime.Now };
        }

        /// <summary>codex 実行ファイルを探す。PATH → 典型的なインストール場所。</summary>
        public static string FindCodexExecutable()
        {
            // Directory order is every PATH entry first, then three per-user fallback folders.
            var dirs = new List<string>();
            string path = Environment.GetEnvironmentVariable("PATH");
            if (!string.IsNullOrEmpty(path))
            {
                dirs.AddRange(path.Split(';'));
            }
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            dirs.Add(Path.Combine(profile, ".codex\\bin"));
            dirs.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "npm"));
            dirs.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs\\codex"));
            string[] names = new string[] { "codex.exe", "codex.cmd", "codex.bat" };
            // Names form the outer loop: codex.exe is sought in every directory before any
            // codex.cmd is tried. A codex.exe in a fallback folder therefore wins over a codex.cmd
            // that comes earlier on PATH.
            for (int n = 0; n < names.Length; n++)
            {
                for (int d = 0; d < dirs.Count; d++)
                {
                    // PATH entries may carry spaces or surrounding quotes; empty entries, such as
                    // those from a doubled ';', are skipped.
                    string dir = dirs[d] == null ? string.Empty : dirs[d].Trim().Trim('"');
                    if (dir.Length == 0)
                    {
                        continue;
                    }
                    string candidate;
                    // Path.Combine can throw on illegal characters in a PATH entry; such an entry
                    // is skipped rather than ending the search.
                    try { candidate = Path.Combine(dir, names[n]); }
                    catch (Exception) { continue; }
                    try
                    {
                        if (File.Exists(candidate))
                        {
                            return candidate;
                        }
                    }
                    catch (Exception) { }
                }
            }
            return null;
        }

        /// <summary>
        /// Has three separate failure returns, each with its own reason: no executable found, no
        /// reply within the timeout, or a reply with neither window in it.
        /// </summary>
        private QuotaInfo ReadCodex(string label)
        {
            string exe = FindCodexExecutable();
            if (exe == null)
            {
                return Failed(label, "codex 未検出");
            }
            string answer = RunAppServer(exe);
            if (answer == null)
            {
                return Failed(label, "取得できません");
            }
            object root = Json.Parse(answer);
            var q = new QuotaInfo { Label = label, UpdatedAt = DateTime.Now };

            // The reply is a JSON-RPC response, so the figures sit under result; if that member is
            // absent, the whole object is searched instead.
            object result = Json.Path(root, "result");
            if (result == null)
            {
                result = root;
            }
            // Each window is looked up under a bare name and two nested spellings; the first one
            // present wins.
            object primary = FirstOf(result, "primary", "rate_limits.primary", "rateLimits.primary");
            object secondary = FirstOf(result, "secondary", "rate_limits.secondary", "rateLimits.secondary");
            if (primary == null && secondary == null)
            {
                return Failed(label, "残量情報なし");
            }
            FillWindow(primary, ref q.PrimaryRemainingPercent, ref q.PrimaryWindow, ref q.PrimaryResetsAt);
            FillWindow(secondary, ref q.SecondaryRemainingPercent, ref q.SecondaryWindow, ref q.SecondaryResetsAt);
            // FillWindow writes a percent only when it finds a percent key, so whether the other
            // case counts as available rests on the QuotaInfo field initializer.
            q.Available = q.PrimaryRemainingPercent >= 0 || q.SecondaryRemainingPercent >= 0;
            q.Message = q.Available ? string.Empty : "残量情報なし";
            return q;
        }

        /// <summary>
        /// Returns the value of the first path that resolves to non-null, or null when none does.
        /// </summary>
        private static object FirstOf(object root, params string[] paths)
        {
            for (int i = 0; i < paths.Length; i++)
            {
                object v = Json.Path(root, paths[i]);
                if (v != null)
                {
                    return v;
                }
            }
            return null;
        }

        /// <summary>
        /// Fields are passed by ref and left as they are for anything the node lacks, so values the
        /// caller set beforehand act as defaults. A node that is not a JSON object changes nothing.
        /// </summary>
        private static void FillWindow(object node, ref double remaining, ref string window, ref DateTime resets)
        {
            if (node == null)
            {
                return;
            }
            var map = node as Dictionary<string, object>;
            if (map == null)
            {
                return;
            }
            // Used and remaining are each tried under several spellings; utilization is read as a
            // used percentage.
            double? used = Num(map, "used_percentage") ?? Num(map, "used_percent") ?? Num(map, "usedPercentage") ?? Num(map, "usedPercent") ?? Num(map, "utilization");
            double? left = Num(map, "remaining_percentage") ?? Num(map, "remaining_percent") ?? Num(map, "remainingPercentage") ?? Num(map, "remainingPercent");
            // 残量がなければ使用率から計算する（100 - 使用率）。
            if (left.HasValue)
            {
                // An explicit remaining value takes precedence over a used value when both are
                // present.
                remaining = Clamp(left.Value);
            }
            else if (used.HasValue)
            {
                // Example: used_percent 37.5 alone gives 62.5; a used value of 120 gives -20,
                // which is clamped to 0.
                remaining = Clamp(100 - used.Value);
            }

            // A numeric length in minutes becomes a short label; otherwise a ready-made window
            // string is taken as it is.
            double? minutes = Num(map, "window_minutes") ?? Num(map, "windowMinutes");
            if (minutes.HasValue)
            {
                window = DescribeWindow(minutes.Value);
            }
            else
            {
                string label = Str(map, "window");
                if (label != null)
                {
                    window = label;
                }
            }

            // Reset sources are tried in priority order: seconds from now, then an epoch number,
            // then a date string. The first one present ends the method.
            double? inSeconds = Num(map, "resets_in_seconds") ?? Num(map, "resetsInSeconds");
            if (inSeconds.HasValue)
            {
                resets = DateTime.Now.AddSeconds(inSeconds.Value);
                return;
            }
            // The same keys are tried as a number here and as text below.
            double? atEpoch = Num(map, "resets_at") ?? Num(map, "resetsAt");
            if (atEpoch.HasValue)
            {
                resets = FromEpoch(atEpoch.Value);
                return;
            }
            string iso = Str(map, "resets_at") ?? Str(map, "resetsAt");
            DateTime parsed;
            // A date string without an offset is taken as UTC and then converted to local time.
            if (iso != null && DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed))
            {
                resets = parsed.ToLocalTime();
            }
        }

        /// <summary>
        /// Converts a Unix timestamp to local time. Zero, negative or out-of-range input gives
        /// MinValue, which elsewhere means no reset time.
        /// </summary>
        internal static DateTime FromEpoch(double value)
        {
            if (value <= 0)
            {
                return DateTime.MinValue;
            }
            if (value > 100000000000) // 10^11 超はミリ秒
            {
                // Example: 1,700,000,000,000 is over the threshold and becomes 1,700,000,000
                // seconds.
                value = value / 1000.0;
            }
            try
            {
                // AddSeconds throws when the result falls outside the DateTime range; that case is
                // caught below.
                return Epoch.AddSeconds(value).ToLocalTime();
            }
            catch (Exception)
            {
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// A missing key gives null; otherwise the conversion is left to Json.Number.
        /// </summary>
        private static double? Num(Dictionary<string, object> map, string key)
        {
            object v;
            if (!map.TryGetValue(key, out v))
            {
                return null;
            }
            return Json.Number(v);
        }

        private static string Str(Dictionary<string, object> map, string key)
        {
            object v;
            if (!map.TryGetValue(key, out v))
            {
                return null;
            }
            return Json.Text(v);
        }

        /// <summary>
        /// Keeps percentages within 0..100, so out-of-range source values show as full or empty.
        /// </summary>
        private static double Clamp(double v)
        {
            if (v < 0)
            {
                return 0;
            }
            if (v > 100)
            {
                return 100;
            }
            return v;
        }

        /// <summary>枠長を「5時間枠 / 7日枠 / 15分枠」の短い名称にする。</summary>
        public static string DescribeWindow(double minutes)
        {
            // Rounds rather than truncates: 10080 minutes gives 7日枠, 300 gives 5時間枠 and 45 gives
            // 45分枠. Math.Round sends halves to the even number, so 90 minutes (1.5 h) gives 2時間枠
            // and 150 minutes (2.5 h) also gives 2時間枠.
            if (minutes >= 1440)
            {
                int days = (int)Math.Round(minutes / 1440.0);
                return days.ToString(CultureInfo.InvariantCulture) + "日枠";
            }
            if (minutes >= 60)
            {
                int hours = (int)Math.Round(minutes / 60.0);
                return hours.ToString(CultureInfo.InvariantCulture) + "時間枠";
            }
            return ((int)Math.Round(minutes)).ToString(CultureInfo.InvariantCulture) + "分枠";
        }

        /// <summary>codex app-server を stdio で起動し、account/rateLimits/read の応答 1 行を返す。</summary>
        private static string RunAppServer(string exe)
        {
            // The job handle and the process are released in finally on every path, including the
            // timeout and exception paths.
            IntPtr job = IntPtr.Zero;
            Process proc = null;
            try
            {
                // If job creation fails, the call carries on without one, and only the direct
                // process is killed at the end.
                job = CreateKillOnCloseJob();
                var psi = new ProcessStartInfo();
                // Script shims are run through the command interpreter named by ComSpec, falling
                // back to cmd.exe.
                bool cmd = exe.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase) || exe.EndsWith(".bat", StringComparison.OrdinalIgnoreCase);
                if (cmd)
                {
                    psi.FileName = Environment.GetEnvironmentVariable("ComSpec");
                    if (string.IsNullOrEmpty(psi.FileName))
                    {
                        psi.FileName = "cmd.exe";
                    }
                    // /d skips cmd's AutoRun commands. /c strips the extra outer quotes, leaving
                    // the quoted script path intact when it contains spaces.
                    psi.Arguments = "/d /c \"\"" + exe + "\" app-server --listen stdio://\"";
                }
                else
                {
                    psi.FileName = exe;
                    psi.Arguments = "app-server --listen stdio://";
                }
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardInput = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                // The server's output is decoded as UTF-8 without a byte-order mark.
                psi.StandardOutputEncoding = new UTF8Encoding(false);
                proc = Process.Start(psi);
                if (proc == null)
                {
                    return null;
                }
                // Inside the kill-on-close job, any processes this one starts are ended when the
                // job handle is closed in finally.
                if (job != IntPtr.Zero)
                {
                    try { Native.AssignProcessToJobObject(job, proc.Handle); }
                    catch (Exception) { }
                }
                // Messages are newline-delimited JSON-RPC: the initialize request (id 1), the
                // initialized notification, then the rate-limit request (id 2), each flushed at
                // once.
                proc.StandardInput.NewLine = "\n";
                proc.StandardInput.WriteLine("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\",\"params\":{\"clientInfo\":{\"name\":\"PcLoadNavigator\",\"title\":\"PC負荷ナビ\",\"version\":\"" + Program.Version + "\"}}}");
                proc.StandardInput.Flush();
                proc.StandardInput.WriteLine("{\"jsonrpc\":\"2.0\",\"method\":\"initialized\",\"params\":{}}");
                proc.StandardInput.Flush();
                proc.StandardInput.WriteLine("{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"account/rateLimits/read\",\"params\":{}}");
                proc.StandardInput.Flush();
                string answer = null;
                // Reading runs on its own thread so the wait can be bounded by Join(TimeoutMs);
                // answer is written by that thread and read here after Join returns.
                var reader = new Thread(new ThreadStart(delegate
                {
                    try
                    {
                        string l;
                        while ((l = proc.StandardOutput.ReadLine()) != null)
                        {
                            // Lines without an id, such as notifications, are skipped before
                            // parsing; the id 1 initialize reply is parsed and then skipped too.
                            if (l.Length == 0 || l.IndexOf("\"id\"", StringComparison.Ordinal) < 0)
                            {
                                continue;
                            }
                            object obj = Json.Parse(l);
                            double? id = Json.Number(Json.Path(obj, "id"));
                            if (id.HasValue && (int)id.Value == 2)
                            {
                                answer = l;
                                break;
                            }
                        }
                    }
                    catch (Exception) { }
                }));
                reader.IsBackground = true;
                reader.Start();
                // If no id 2 line arrives within 12 seconds, answer stays null. The reader is a
                // background thread, so it is left to end once the process is killed.
                reader.Join(TimeoutMs);
                return answer;
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                try
                {
                    if (proc != null)
                    {
                        try
                        {
                            if (!proc.HasExited)
                            {
                                // Kill ends only this process; anything it started is ended by
                                // closing the job handle below.
                                proc.Kill();
                            }
                        }
                        catch (Exception) { }
                        // Waits up to 2 seconds for the exit before the Process object is
                        // disposed.
                        try { proc.WaitForExit(2000); }
                        catch (Exception) { }
                        proc.Dispose();
                    }
                }
                catch (Exception) { }
                if (job != IntPtr.Zero)
                {
                    try { Native.CloseHandle(job); }
                    catch (Exception) { }
                }
            }
        }

        private const int TimeoutMs = 12000;

        /// <summary>
        /// Returns a job whose processes are terminated when its last handle closes, or IntPtr.Zero
        /// if creation fails or any step throws.
        /// </summary>
        private static IntPtr CreateKillOnCloseJob()
        {
            try
            {
                IntPtr job = Native.CreateJobObject(IntPtr.Zero, null);
                if (job == IntPtr.Zero)
                {
                    return IntPtr.Zero;
                }
                var info = new Native.JOBOBJECT_EXTENDED_LIMIT_INFORMATION();
                info.BasicLimitInformation.LimitFlags = 0x2000u; // JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE
                // The limit structure is copied into unmanaged memory of its marshalled size,
                // which is freed right after the set call whatever happens.
                int size = Marshal.SizeOf(typeof(Native.JOBOBJECT_EXTENDED_LIMIT_INFORMATION));
                IntPtr buffer = Marshal.AllocHGlobal(size);
                try
                {
                    Marshal.StructureToPtr(info, buffer, false);
                    Native.SetInformationJobObject(job, 9, buffer, (uint)size); // JobObjectExtendedLimitInformation
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
                return job;
            }
            catch (Exception)
            {
                return IntPtr.Zero;
            }
        }

        /// <summary>Claude のステータス情報置き場の候補（先頭からの優先順）。</summary>
        public static string[] ClaudeStatusCandidates()
        {
            // Order matters: ReadClaude uses the first file that exists and is not blank.
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return new string[] {
                Path.Combine(Storage.Root, "claude_status.json"),
                Path.Combine(local, "PcLoadNavigator\\claude_status.json"),
                Path.Combine(profile, ".claude\\statusline-latest.json")
            };
        }

        /// <summary>テスト用の取込み口（内部 ReadClaude の入口）。</summary>
        internal QuotaInfo TestReadClaude()
        {
            return ReadClaude();
        }

        private QuotaInfo ReadClaude()
        {
            string[] candidates = ClaudeStatusCandidates();
            string payload = null;
            for (int i = 0; i < candidates.Length; i++)
            {
                try
                {
                    // A file that cannot be read, or holds only whitespace, is passed over so the
                    // next candidate is tried.
                    if (File.Exists(candidates[i]))
                    {
                        payload = File.ReadAllText(candidates[i], Encoding.UTF8);
                        if (payload.Trim().Length > 0)
                        {
                            break;
                        }
                        payload = null;
                    }
                }
                catch (Exception) { }
            }
            if (payload == null)
            {
                return Failed("Claude", "未設定");
            }
            object root = Json.Parse(payload);
            // Only rate_limits.five_hour and rate_limits.seven_day are read; everything else in
            // the status file is ignored.
            object five = Json.Path(root, "rate_limits.five_hour");
            object seven = Json.Path(root, "rate_limits.seven_day");
            if (five == null && seven == null)
            {
                return Failed("Claude", "残量情報なし");
            }
            var q = new QuotaInfo { Label = "Claude", UpdatedAt = DateTime.Now };
            // The window names are preset so they remain when the file gives no window key;
            // FillWindow overwrites them only if it finds one.
            q.PrimaryWindow = "5時間枠";
            q.SecondaryWindow = "7日枠";
            FillWindow(five, ref q.PrimaryRemainingPercent, ref q.PrimaryWindow, ref q.PrimaryResetsAt);
            FillWindow(seven, ref q.SecondaryRemainingPercent, ref q.SecondaryWindow, ref q.SecondaryResetsAt);
            // A window key holding an empty string would blank the label, so the preset names are
            // put back.
            if (q.PrimaryWindow.Length == 0)
            {
                q.PrimaryWindow = "5時間枠";
            }
            if (q.SecondaryWindow.Length == 0)
            {
                q.SecondaryWindow = "7日枠";
            }
            q.Available = q.PrimaryRemainingPercent >= 0 || q.SecondaryRemainingPercent >= 0;
            q.Message = q.Available ? string.Empty : "残量情報なし";
            return q;
        }

        /// <summary>
        /// Hand-built JSON with fixed camelCase keys that ReadCache reads back. A MinValue reset
        /// time is written as an empty string, which ParseIso turns back into MinValue.
        /// </summary>
        private static void WriteCache(string fileName, QuotaInfo q)
        {
            if (q == null)
            {
                return;
            }
            var sb = new StringBuilder();
            sb.Append("{");
            sb.Append("\"label\":").Append(Json.Str(q.Label)).Append(',');
            sb.Append("\"available\":").Append(q.Available ? "true" : "false").Append(',');
            sb.Append("\"message\":").Append(Json.Str(q.Message)).Append(',');
            sb.Append("\"primaryRemainingPercent\":").Append(Json.Num(q.PrimaryRemainingPercent)).Append(',');
            sb.Append("\"primaryWindow\":").Append(Json.Str(q.PrimaryWindow)).Append(',');
            sb.Append("\"primaryResetsAt\":").Append(Json.Str(q.PrimaryResetsAt == DateTime.MinValue ? string.Empty : Fmt.Iso(q.PrimaryResetsAt))).Append(',');
            sb.Append("\"secondaryRemainingPercent\":").Append(Json.Num(q.SecondaryRemainingPercent)).Append(',');
            sb.Append("\"secondaryWindow\":").Append(Json.Str(q.SecondaryWindow)).Append(',');
            sb.Append("\"secondaryResetsAt\":").Append(Json.Str(q.SecondaryResetsAt == DateTime.MinValue ? string.Empty : Fmt.Iso(q.SecondaryResetsAt))).Append(',');
            sb.Append("\"updatedAt\":").Append(Json.Str(Fmt.Iso(q.UpdatedAt)));
            sb.Append("}");
            Storage.WriteAtomic(Storage.File(fileName), sb.ToString());
        }

        /// <summary>
        /// Never throws. A missing, empty or unparsable file gives a QuotaInfo with only its label,
        /// and a failure partway through keeps the fields already filled.
        /// </summary>
        private static QuotaInfo ReadCache(string fileName, string label)
        {
            var q = new QuotaInfo { Label = label };
            string payload = Storage.ReadAllOrEmpty(Storage.File(fileName));
            if (payload.Length == 0)
            {
                return q;
            }
            try
            {
                object root = Json.Parse(payload);
                var map = root as Dictionary<string, object>;
                if (map == null)
                {
                    return q;
                }
                object b;
                // available is applied only when it is a JSON boolean.
                if (map.TryGetValue("available", out b) && b is bool)
                {
                    q.Available = (bool)b;
                }
                object m;
                if (map.TryGetValue("message", out m))
                {
                    q.Message = Json.Text(m) ?? string.Empty;
                }
                double? n = Num(map, "primaryRemainingPercent");
                if (n.HasValue)
                {
                    q.PrimaryRemainingPercent = n.Value;
                }
                q.PrimaryWindow = Str(map, "primaryWindow") ?? string.Empty;
                q.PrimaryResetsAt = ParseIso(Str(map, "primaryResetsAt"));
                n = Num(map, "secondaryRemainingPercent");
                if (n.HasValue)
                {
                    q.SecondaryRemainingPercent = n.Value;
                }
                q.SecondaryWindow = Str(map, "secondaryWindow") ?? string.Empty;
                q.SecondaryResetsAt = ParseIso(Str(map, "secondaryResetsAt"));
                q.UpdatedAt = ParseIso(Str(map, "updatedAt"));
            }
            catch (Exception) { }
            return q;
        }

        /// <summary>
        /// Accepts only the exact yyyy-MM-dd HH:mm:ss shape with no zone, so reading a value back
        /// depends on Fmt.Iso writing that shape. Null, empty or any other text gives MinValue.
        /// </summary>
        private static DateTime ParseIso(string text)
        {
            DateTime parsed;
            if (!string.IsNullOrEmpty(text) && DateTime.TryParseExact(text, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
            {
                return parsed;
            }
            return DateTime.MinValue;
        }
    }
}
