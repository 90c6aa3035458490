/*
 * Sorts processes into eight fixed categories by normalised name, executable path and, for shared
 * runtimes, the launching command line, and builds the per-category arrays that later code fills.
 * Classify and VendorOf pass the name through Normalize and then test the built-in name tables.
 * They also test the user-added names that Configure installs in static fields, which every caller
 * shares until the next Configure. Path and command-line evidence decides which AI service a
 * process belongs to, and DetectVendors with ResolveAiToolsName turns that into the displayed name
 * of the AI tools category. The category constants index Names, Descriptions and every array from
 * CreateEmpty, so their order must stay in step.
 */
using System;
using System.Collections.Generic;

namespace PcLoadNavigator
{
    /// <summary>主要8分類。プロセス名で振り分け、該当しない場合は必ず「その他のアプリ」に入る。</summary>
    public static class Categorizer
    {
        /// <summary>
        /// These values are array positions: Names, Descriptions, CreateEmpty and the icon keys all
        /// follow this same order from 0 to 7.
        /// </summary>
        public const int WindowsUpdate = 0;
        public const int Antivirus = 1;
        public const int Browser = 2;
        public const int AiTools = 3;
        public const int AiArt = 4;
        public const int WindowsFeature = 5;
        public const int CloudSync = 6;
        public const int OtherApps = 7;

        /// <summary>
        /// Count must equal the length of Names and Descriptions, since CreateEmpty reads both up
        /// to it.
        /// </summary>
        public const int Count = 8;

        public static readonly string[] Names = new string[]
        {
            "Windows Update",
            "ウイルス対策",
            "Webブラウザ",
            "Codex & Claude Desktop",
            "AIイラスト",
            "Windows機能",
            "クラウド同期",
            "その他のアプリ"
        };

        public static readonly string[] Descriptions = new string[]
        {
            "更新プログラムの取得・展開・インストール",
            "リアルタイム保護やスキャン処理",
            "Webページ・タブ・拡張機能の処理",
            "Codex / Claude デスクトップ関連の処理",
            "画像生成・モデル管理・素材整理の処理",
            "OS 本体・シェル・検索・ドライバー等の処理",
            "クラウドストレージのファイル同期",
            "上記以外の一般アプリ"
        };

        private static readonly string[] WindowsUpdateNames = new string[]
        {
            "tiworker", "trustedinstaller", "mousocoreworker", "usoclient", "wuauclt",
            "sihclient", "waasmedicagent", "windowsupdatebox", "setuphost",
            "musnotification", "musnotificationux"
        };

        private static readonly string[] AntivirusNames = new string[]
        {
            "msmpeng", "nissrv", "mpcmdrun", "securityhealthservice", "securityhealthsystray",
            "smartscreen", "mpsigstub"
        };

        private static readonly string[] BrowserNames = new string[]
        {
            "chrome", "msedge", "firefox", "brave", "opera", "vivaldi", "iexplore",
            "browser", "webviewhost"
        };

        private static readonly string[] CodexNames = new string[]
        {
            "chatgpt", "codex", "codexdesktop", "codexapp", "node_repl"
        };

        private static readonly string[] ClaudeNames = new string[]
        {
            "claude", "claudedesktop", "claudeapp", "claude-desktop", "claudecode"
        };

        private static readonly string[] AiArtNames = new string[]
        {
            "eagle", "stabilitymatrix", "comfyui", "invokeai", "fooocus", "easydiffusion",
            "swarmui", "sdnext", "kohya_ss", "forge"
        };

        private static readonly string[] CloudSyncNames = new string[]
        {
            "onedrive", "dropbox", "googledrivefs", "iclouddrive", "icloudservices", "nextcloud", "boxdrive"
        };

        private static readonly string[] WindowsFeatureNames = new string[]
        {
            "system", "registry", "idle", "dwm", "explorer", "searchhost", "searchindexer",
            "searchapp", "searchui", "startmenuexperiencehost", "shellexperiencehost",
            "runtimebroker", "audiodg", "csrss", "winlogon", "services", "lsass", "svchost",
            "smss", "wininit", "fontdrvhost", "sihost", "taskhostw", "ctfmon", "conhost",
            "dllhost", "spoolsv", "lsaiso", "memory compression", "textinputhost",
            "applicationframehost", "systemsettings", "usermodefontdriver", "wudfhost",
            "widgets", "widgetservice", "lockapp", "wmiprvse", "backgroundtaskhost",
            "securitysystemtray", "phoneexperiencehost", "gamebar", "gamebarpresencewriter"
        };

        /// <summary>
        /// Substrings looked for inside a lowered path or command line, not whole names; in
        /// Classify they are used only for shared runtimes.
        /// </summary>
        private static readonly string[] AiArtEvidence = new string[]
        {
            "stable-diffusion", "stable_diffusion", "stablediffusion", "sd-webui", "sd_webui",
            "sdwebui", "automatic1111", "comfyui", "invokeai", "fooocus", "stabilitymatrix",
            "kohya", "webui-forge"
        };

        // 利用者が設定で追加登録した名前（正規化済み）。
        // 組込み表にない実行ファイルを該当分類へ振り分ける。
        private static string[] extraWindowsUpdateNames = new string[0];
        private static string[] extraAntivirusNames = new string[0];
        private static string[] extraBrowserNames = new string[0];
        private static string[] extraCodexNames = new string[0];
        private static string[] extraClaudeNames = new string[0];
        private static string[] extraAiArtNames = new string[0];
        private static string[] extraAiArtEvidence = new string[0];
        private static string[] extraCloudSyncNames = new string[0];
        private static string[] extraWindowsFeatureNames = new string[0];
        /// <summary>
        /// The cap counts accepted names, so the duplicates and blanks that NormalizeList skips do
        /// not use it up.
        /// </summary>
        private const int MaxExtraNamesPerCategory = 64;

        /// <summary>
        /// 設定の「分類に追加した名前」を振り分け表へ適用する。
        /// </summary>
        public static void Configure(AppSettings settings)
        {
            // A null settings object resets every extra table to empty; a non-null one is used as
            // given, so its arrays must already be non-null and normalised, because In and
            // HasAiArtEvidence read them directly.
            extraWindowsUpdateNames = settings == null ? new string[0] : settings.ExtraWindowsUpdateNames;
            extraAntivirusNames     = settings == null ? new string[0] : settings.ExtraAntivirusNames;
            extraBrowserNames       = settings == null ? new string[0] : settings.ExtraBrowserNames;
            extraCodexNames         = settings == null ? new string[0] : settings.ExtraCodexNames;
            extraClaudeNames        = settings == null ? new string[0] : settings.ExtraClaudeNames;
            extraAiArtNames         = settings == null ? new string[0] : settings.ExtraAiArtNames;
            extraAiArtEvidence      = settings == null ? new string[0] : settings.ExtraAiArtEvidence;
            extraCloudSyncNames     = settings == null ? new string[0] : settings.ExtraCloudSyncNames;
            extraWindowsFeatureNames = settings == null ? new string[0] : settings.ExtraWindowsFeatureNames;
        }

        /// <summary>
        /// 追加名の正規化。
        /// 小文字化 → 前後空白除去 → ".exe" を末尾から 1 回だけ除く →
        /// 重複除去 → MaxExtraNamesPerCategory で打ち切り。
        /// </summary>
        public static string[] NormalizeExtraNames(string[] raw)
        {
            return NormalizeList(raw, stripExeSuffix: true);
        }

        /// <summary>AI イラストの痕跡語を整形する。</summary>
        public static string[] NormalizeExtraEvidence(string[] raw)
        {
            return NormalizeList(raw, stripExeSuffix: false);
        }

        private static string[] NormalizeList(string[] raw, bool stripExeSuffix)
        {
            if (raw == null) return new string[0];
            var list = new List<string>();
            for (int i = 0; i < raw.Length && list.Count < MaxExtraNamesPerCategory; i++)
            {
                // Example for names: " Foo.EXE ", "foo" and ".exe" give just "foo": the first
                // becomes foo, the second is a duplicate, and the third is empty once the suffix
                // is removed.
                string n = raw[i] == null ? string.Empty : raw[i].Trim().ToLowerInvariant();
                if (stripExeSuffix && n.EndsWith(".exe", StringComparison.Ordinal)) n = n.Substring(0, n.Length - 4);
                // Evidence words need at least two characters, names at least one.
                if (n.Length < (stripExeSuffix ? 1 : 2)) continue;
                if (!list.Contains(n)) list.Add(n);
            }
            return list.ToArray();
        }

        /// <summary>
        /// プロセス名を小文字化し、更新時の退避名 (foo.exe.old 等) の
        /// サフィックスを剥がしてから末尾の .exe を除く。
        /// </summary>
        public static string Normalize(string processName)
        {
            if (string.IsNullOrEmpty(processName)) return string.Empty;
            string n = processName.Trim().ToLowerInvariant();
            // Leftover suffixes come off before .exe, and only from the very end, so "foo.old.exe"
            // ends as "foo.old".
            n = StripUpdateLeftover(n);
            if (n.EndsWith(".exe", StringComparison.Ordinal)) n = n.Substring(0, n.Length - 4);
            return n;
        }

        private static string StripUpdateLeftover(string lowered)
        {
            string n = lowered;
            // 末尾の「.old.12345」形の世代付け
            int dot = n.LastIndexOf('.');
            // A trailing all-digit part is dropped only when what precedes it ends in a leftover
            // suffix. Example: "chrome.exe.old.123" loses ".123", the loop then removes ".old",
            // and Normalize removes ".exe", giving "chrome"; "app.2" stays as it is.
            if (dot > 0 && IsAllDigits(n, dot + 1) && LeftoverSuffixLength(n.Substring(0, dot)) > 0)
                n = n.Substring(0, dot);
            // Repeats so that stacked suffixes such as "foo.bak.tmp" all come off, the last one
            // first.
            while (true)
            {
                int len = LeftoverSuffixLength(n);
                if (len == 0) break;
                n = n.Substring(0, n.Length - len);
            }
            return n;
        }

        private static bool IsAllDigits(string s, int start)
        {
            if (start >= s.Length) return false;
            for (int i = start; i < s.Length; i++)
                if (s[i] < '0' || s[i] > '9') return false;
            return true;
        }

        private static readonly string[] LeftoverSuffixes = new string[]
        {
            ".old", ".deleted", ".bak", ".tmp", ".new"
        };

        private static int LeftoverSuffixLength(string s)
        {
            for (int i = 0; i < LeftoverSuffixes.Length; i++)
            {
                string suffix = LeftoverSuffixes[i];
                // The string must be longer than the suffix, so a name that is only ".old" is not
                // stripped to empty.
                if (s.Length > suffix.Length && s.EndsWith(suffix, StringComparison.Ordinal)) return suffix.Length;
            }
            return 0;
        }

        /// <summary>
        /// Exact ordinal equality, so inputs must be normalised the same way as the tables.
        /// </summary>
        private static bool In(string[] list, string name)
        {
            for (int i = 0; i < list.Length; i++)
                if (list[i] == name) return true;
            return false;
        }

        /// <summary>
        /// プロセスを 1 つの分類に振り分ける（起動元なしのオーバーロード）。
        /// </summary>
        public static int Classify(string processName, string exePath)
        {
            return Classify(processName, exePath, null);
        }

        /// <summary>
        /// プロセスを 1 つの分類に振り分ける。
        /// 名前が空の場合も必ず「その他のアプリ」を返す。
        ///
        /// 振り分けの判断順序:
        ///   1. Windows Update / ウイルス対策 / ブラウザの名前表。
        ///   2. 共用ランタイム (ProcessIdentity.IsSharedRuntime) は、
        ///      パスまたは解決済みの起動元コマンドラインにある痕跡で判定し、
        ///      痕跡がなければ Windows機能の名前表か「その他のアプリ」へ入れる。
        ///   3. AI ツールの名前表とパスの痕跡語。
        ///   4. AI イラスト・クラウド同期・Windows機能の名前表。
        /// </summary>
        public static int Classify(string processName, string exePath, ProcessOrigin origin)
        {
            string n = Normalize(processName);
            // Empty or whitespace-only names end up here as OtherApps.
            if (n.Length == 0) return OtherApps;
            string path = exePath == null ? string.Empty : exePath.ToLowerInvariant();

            // Windows Update
            if (In(WindowsUpdateNames, n) || In(extraWindowsUpdateNames, n)) return WindowsUpdate;

            // ウイルス対策
            if (In(AntivirusNames, n) || In(extraAntivirusNames, n)) return Antivirus;

            // Webブラウザ
            if (In(BrowserNames, n) || In(extraBrowserNames, n) || n.EndsWith("webview2", StringComparison.Ordinal)) return Browser;

            // Because this test follows the first three tables, a shared-runtime name listed there
            // keeps that category. Otherwise a shared runtime never reaches the AI tools or cloud
            // sync tables, and its category comes only from evidence or the Windows feature table.
            if (ProcessIdentity.IsSharedRuntime(n))
            {
                switch (SharedRuntimeVendor(path, origin))
                {
                    case AiVendor.CodexTool:
                    case AiVendor.ClaudeTool:
                        return AiTools;
                }
                // AI イラストの痕跡語をパス、次に起動元コマンドラインで確認する。
                if (HasAiArtEvidence(path)) return AiArt;
                // The command line is read only when the origin is resolved, and is then expected
                // to be non-null.
                if (origin != null && origin.Resolved && HasAiArtEvidence(origin.CommandLine.ToLowerInvariant())) return AiArt;
                if (In(WindowsFeatureNames, n) || In(extraWindowsFeatureNames, n)) return WindowsFeature;
                return OtherApps;
            }

            // AI ツール。名前で当たらない場合はパス語から判別する。
            if (In(CodexNames, n) || In(extraCodexNames, n) ||
                In(ClaudeNames, n) || In(extraClaudeNames, n)) return AiTools;
            // Path evidence alone is enough here, so an unknown executable under an evidence
            // folder becomes an AI tool before the AI art and cloud sync tables are checked.
            if (EvidenceVendor(path) != AiVendor.None) return AiTools;

            // AI イラスト
            if (In(AiArtNames, n) || In(extraAiArtNames, n)) return AiArt;

            // クラウド同期
            if (In(CloudSyncNames, n) || In(extraCloudSyncNames, n)) return CloudSync;

            // Windows 機能
            if (In(WindowsFeatureNames, n) || In(extraWindowsFeatureNames, n)) return WindowsFeature;

            return OtherApps;
        }

        /// <summary>AI イラスト系の痕跡語（小文字のパスへの部分一致）。</summary>
        private static bool HasAiArtEvidence(string lowered)
        {
            if (string.IsNullOrEmpty(lowered)) return false;
            for (int i = 0; i < AiArtEvidence.Length; i++)
                if (lowered.IndexOf(AiArtEvidence[i], StringComparison.Ordinal) >= 0) return true;
            for (int i = 0; i < extraAiArtEvidence.Length; i++)
                if (lowered.IndexOf(extraAiArtEvidence[i], StringComparison.Ordinal) >= 0) return true;
            return false;
        }

        /// <summary>
        /// どの AI の痕跡か。
        /// </summary>
        public static AiVendor VendorOf(string processName, string exePath, ProcessOrigin origin)
        {
            string n = Normalize(processName);
            if (n.Length == 0) return AiVendor.None;
            string path = exePath == null ? string.Empty : exePath.ToLowerInvariant();

            // 共用ランタイムは名前だけで AI へ寄せず、痕跡で判断する。
            if (ProcessIdentity.IsSharedRuntime(n))
            {
                return SharedRuntimeVendor(path, origin);
            }

            // Codex names are tested before Claude names, and a name-table hit wins over any path
            // evidence.
            if (In(CodexNames, n) || In(extraCodexNames, n)) return AiVendor.CodexTool;
            if (In(ClaudeNames, n) || In(extraClaudeNames, n)) return AiVendor.ClaudeTool;
            return EvidenceVendor(path);
        }

        /// <summary>
        /// 共用ランタイムの AI 痕跡。パスで取れなければ、
        /// 解決済みの起動元コマンドライン（ProcessOrigin）で判定する。
        /// </summary>
        private static AiVendor SharedRuntimeVendor(string loweredPath, ProcessOrigin origin)
        {
            AiVendor byPath = EvidenceVendor(loweredPath);
            if (byPath != AiVendor.None) return byPath;
            if (origin != null && origin.Resolved)
                return EvidenceVendor(origin.CommandLine.ToLowerInvariant());
            return AiVendor.None;
        }

        /// <summary>
        /// Each evidence word appears in backslash and slash form so that both Windows paths and
        /// slash-separated command lines match.
        /// </summary>
        private static readonly string[] CodexEvidence = new string[]
        {
            "\\.codex\\", "/.codex/", "\\openai\\", "/openai/", "@openai", "codex-cli"
        };

        private static readonly string[] ClaudeEvidence = new string[]
        {
            "\\.claude\\", "/.claude/", "\\anthropic\\", "/anthropic/", "@anthropic-ai", "claude-code",
            "\\bin\\claude", "/bin/claude"
        };

        /// <summary>
        /// Both is the bitwise OR of the two single flags; EvidenceVendor returns at most one flag,
        /// so Both only arises when DetectVendors combines several processes.
        /// </summary>
        [Flags]
        public enum AiVendor
        {
            None = 0,
            CodexTool = 1,
            ClaudeTool = 2,
            Both = 3
        }

        private static AiVendor EvidenceVendor(string lowered)
        {
            if (string.IsNullOrEmpty(lowered)) return AiVendor.None;
            // Codex evidence is tested first, so text containing words for both services is
            // reported as CodexTool.
            for (int i = 0; i < CodexEvidence.Length; i++)
                if (lowered.IndexOf(CodexEvidence[i], StringComparison.Ordinal) >= 0) return AiVendor.CodexTool;
            for (int i = 0; i < ClaudeEvidence.Length; i++)
                if (lowered.IndexOf(ClaudeEvidence[i], StringComparison.Ordinal) >= 0) return AiVendor.ClaudeTool;
            return AiVendor.None;
        }

        /// <summary>
        /// 分類がどの AI の部品で構成されるか（内訳の表示に使う）。
        /// </summary>
        public static AiVendor DetectVendors(CategoryInfo category)
        {
            AiVendor found = AiVendor.None;
            if (category == null) return found;
            for (int i = 0; i < category.Processes.Count; i++)
            {
                var p = category.Processes[i];
                found |= VendorOf(p.Name, p.ExePath, p.Origin);
                // Once both flags are set no later process can change the result, so the scan
                // stops.
                if (found == AiVendor.Both) break;
            }
            return found;
        }

        /// <summary>検出された痕跡に応じた分類名（痕跡が取れない場合は合併名）。</summary>
        public static string AiToolsName(AiVendor vendor)
        {
            // None and Both fall through to the combined name from Names.
            if (vendor == AiVendor.CodexTool) return "Codex Desktop";
            if (vendor == AiVendor.ClaudeTool) return "Claude Desktop";
            return Names[AiTools];
        }

        /// <summary>検出された痕跡に応じた説明文。</summary>
        public static string AiToolsDescription(AiVendor vendor)
        {
            if (vendor == AiVendor.CodexTool) return "Codex / ChatGPT デスクトップ関連の処理";
            if (vendor == AiVendor.ClaudeTool) return "Claude デスクトップ / Claude Code の処理";
            return Descriptions[AiTools];
        }

        /// <summary>空の集計配列（同じ分類群の生成をここに集約する）。</summary>
        public static CategoryInfo[] CreateEmpty()
        {
            // Each call builds new objects, so arrays from separate calls share nothing.
            var c = new CategoryInfo[Count];
            for (int i = 0; i < Count; i++)
            {
                c[i] = new CategoryInfo();
                c[i].Index = i;
                c[i].Name = Names[i];
                c[i].Description = Descriptions[i];
            }
            return c;
        }

        /// <summary>
        /// 生成済み集計配列の AI ツール分類を、検出された痕跡のサービス名へ
        /// 差し替える。
        /// </summary>
        public static void ResolveAiToolsName(CategoryInfo[] categories)
        {
            // Replaces the name and description in place; an array too short to hold AiTools, or a
            // null entry there, is left untouched.
            if (categories == null || categories.Length <= AiTools) return;
            var c = categories[AiTools];
            if (c == null) return;
            AiVendor v = DetectVendors(c);
            c.Name = AiToolsName(v);
            c.Description = AiToolsDescription(v);
        }

        public static bool IsTerminableCategory(int category)
        {
            // Windows Update, antivirus and Windows feature categories are left out, so only the
            // five listed here allow ending a process.
            return category == Browser ||
                   category == AiTools ||
                   category == AiArt ||
                   category == CloudSync ||
                   category == OtherApps;
        }
    }
}
