/*
 * Reads the JSON settings file in the user's .claude folder and edits it only by adding or
 * swapping one statusLine entry, so that its command runs a PowerShell script that copies status
 * data into this app's storage root. Inspect sorts the file into a State using plain text searches
 * rather than a JSON parse. TryConfigure uses that State to refuse, report success, insert a new
 * entry with TryInsert or swap a stale one with TryReplace. It then checks the edited text with
 * Json.Parse before writing. Writing makes a .bak copy, writes a temporary file and swaps it into
 * place.
 */
using System;
using System.IO;
using System.Text;

namespace PcLoadNavigator
{
    // Claude Code の残量（5h / 7d）は、Claude Code 自身が公開している
    // status-line の JSON（stdin）に rate_limits として入ってくる。

    /// <summary>
    /// Claude Code の設定を、無断で壊さず・無断で増やさずに読み書きする。
    /// 出していいのは read と add-only まで。
    /// </summary>
    public static class ClaudeSetup
    {
        /// <summary>
        /// Inspect matches this name case-insensitively anywhere in the settings text to tell an
        /// entry that runs this app's script from an entry that runs something else.
        /// </summary>
        public const string TeeScriptName = "claude_statusline_tee.ps1";

        // 設定の置き場所。テストだけが差し替える。
        private static string overrideDir;

        /// <summary>
        /// Passing null or an empty string restores the default folder.
        /// </summary>
        public static void UseDir(string path) { overrideDir = path; }

        public static string ClaudeDir
        {
            get
            {
                // Resolved on every read, so a change made through UseDir applies at once to
                // SettingsPath, Inspect and TryConfigure.
                if (!string.IsNullOrEmpty(overrideDir)) return overrideDir;
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude");
            }
        }

        public static string SettingsPath
        {
            get { return Path.Combine(ClaudeDir, "settings.json"); }
        }

        public static string TeeScriptPath
        {
            // The script is looked up in a tools folder under the app directory, not under the
            // storage root.
            get { return Path.Combine(Path.Combine(Storage.AppDir, "tools"), TeeScriptName); }
        }

        public static bool TeeScriptExists
        {
            get
            {
                // A path or access error counts as missing, which makes TryConfigure stop with the
                // script-not-found message.
                try { return File.Exists(TeeScriptPath); }
                catch (Exception) { return false; }
            }
        }

        /// <summary>statusLine の command に入れる 1 行。引数ベースで組み立てる。</summary>
        public static string CommandLine()
        {
            // Both paths are wrapped in double quotes so that folders with spaces still parse as
            // single arguments. Entry later escapes these quotes through Json.Str.
            return "powershell -NoProfile -ExecutionPolicy Bypass -File \""
                 + TeeScriptPath + "\" -Dest \"" + Storage.Root + "\"";
        }

        // 置き場所が変わっても設定し直せるよう、
        // 「ツール 1 行はある、ただし場所・ドライブが違う」状態を見分ける。
        // 区切り文字を取り除き、小文字にそろえてから比べる。
        private static string Squash(string s)
        {
            // Null and empty inputs become an empty string, so PointsAtCurrent can still call
            // IndexOf on them.
            if (string.IsNullOrEmpty(s)) return string.Empty;
            // Dropping every slash and backslash lets a path match even when the settings file
            // stores it with JSON-escaped doubled backslashes. For example, C:\\a\\t.ps1 and
            // C:\a\t.ps1 both become c:at.ps1.
            return s.Replace("\\", string.Empty).Replace("/", string.Empty).ToLowerInvariant();
        }

        internal static bool PointsAtCurrent(string settingsText)
        {
            string text = Squash(settingsText);
            // The entry counts as current only if the settings text contains both the script path
            // and the storage root. A match on just one of them, for example after the app has
            // moved drives, makes Inspect return OursStale.
            return text.IndexOf(Squash(TeeScriptPath), StringComparison.Ordinal) >= 0
                && text.IndexOf(Squash(Storage.Root), StringComparison.Ordinal) >= 0;
        }

        public enum State
        {
            /// <summary>Claude Code のフォルダーが無い。</summary>
            NoClaude,
            /// <summary>設定ファイルが無い、または statusLine が無い。</summary>
            NotConfigured,
            /// <summary>今の場所のツールを指している。</summary>
            Ours,
            /// <summary>別の status-line が入っている。こちらからは書き換えない。</summary>
            Other,
            /// <summary>ツール自身の 1 行はあるが、今の場所・ドライブを指していない</summary>
            OursStale
        }

        public static State Inspect()
        {
            try
            {
                // The checks run from coarse to fine. A missing folder comes first, then a missing
                // file, then a missing "statusLine" key, which is checked case-sensitively and
                // with its quotes.
                if (!Directory.Exists(ClaudeDir)) return State.NoClaude;
                if (!File.Exists(SettingsPath)) return State.NotConfigured;

                string text = File.ReadAllText(SettingsPath, Encoding.UTF8);
                if (text.IndexOf("\"statusLine\"", StringComparison.Ordinal) < 0)
                    return State.NotConfigured;
                // Any statusLine text that does not mention the script name is treated as someone
                // else's entry.
                if (text.IndexOf(TeeScriptName, StringComparison.OrdinalIgnoreCase) < 0)
                    return State.Other;
                return PointsAtCurrent(text) ? State.Ours : State.OursStale;
            }
            catch (Exception)
            {
                // An unreadable file reports Other, which makes TryConfigure refuse to write.
                return State.Other;
            }
        }

        /// <summary>
        /// settings.json に statusLine を足す。add-only。
        /// 既存と別の statusLine があるときは書き換えない。
        /// </summary>
        public static bool TryConfigure(out string message)
        {
            message = string.Empty;

            // The script must exist before anything is checked or written, so the entry never
            // points at a missing file.
            if (!TeeScriptExists)
            {
                message = "受け渡しスクリプトが見つかりません: " + TeeScriptPath;
                return false;
            }

            State state = Inspect();
            // Ours needs no write and counts as success. Other is a refusal that returns false, so
            // the existing entry is never overwritten.
            if (state == State.Ours) { message = "すでに設定済みです。"; return true; }
            if (state == State.Other)
            {
                message = "すでに別の status-line が設定されています。無断では書き換えません。";
                return false;
            }

            // NoClaude and NotConfigured can both reach here with no file. The original text then
            // stays empty, and TryInsert turns empty text into a new object.
            string original = string.Empty;
            bool existed = false;
            try
            {
                existed = File.Exists(SettingsPath);
                if (existed) original = File.ReadAllText(SettingsPath, Encoding.UTF8);
            }
            catch (Exception) { message = "設定ファイルを読めませんでした: " + SettingsPath; return false; }

            // OursStale swaps the existing pair in place. Every other state that reaches this
            // point adds a new pair.
            bool replacing = state == State.OursStale;
            string updated;
            if (replacing)
            {
                if (!TryReplace(original, CommandLine(), out updated))
                {
                    message = "設定ファイルの形が想定と違うため、自動では書き換えられません。";
                    return false;
                }
            }
            else if (!TryInsert(original, CommandLine(), out updated))
            {
                message = "設定ファイルの形が想定と違うため、自動では追記できません。";
                return false;
            }

            // 失いたくないファイルなので、JSON として読めるかを書き込みの前に確認する。
            object parsed = null;
            // A parse that throws and a parse that returns null are handled the same way: nothing
            // is written.
            try { parsed = Json.Parse(updated); }
            catch (Exception) { parsed = null; }
            if (parsed == null)
            {
                message = (replacing ? "書き換え" : "追記") + "後の内容が JSON として読めなかったため、書き込みを中止しました。";
                return false;
            }

            try
            {
                // In the NoClaude state this creates the missing folder before the first write.
                Directory.CreateDirectory(ClaudeDir);
                // The backup overwrites any earlier .bak and is only made when a file existed
                // before this call.
                if (existed) File.Copy(SettingsPath, SettingsPath + ".bak", true);
                // 保存中に落ちても設定ファイルが途中の状態で残らないように、
                // いったん別の名前へ全部書き、書けてから置き換える。
                string temp = SettingsPath + ".pcloadnav.tmp";
                // The file is written as UTF-8 without a byte-order mark. Flush(true) pushes the
                // bytes to disk before the swap.
                using (FileStream fs = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                using (StreamWriter sw = new StreamWriter(fs, new UTF8Encoding(false)))
                {
                    sw.Write(updated);
                    sw.Flush();
                    fs.Flush(true);
                }
                // File.Replace needs an existing target, so a first-time write renames the
                // temporary file instead. The null argument means Replace keeps no backup of its
                // own, since .bak already holds the earlier file.
                if (File.Exists(SettingsPath)) File.Replace(temp, SettingsPath, null);
                else File.Move(temp, SettingsPath);
            }
            catch (Exception)
            {
                message = "設定ファイルへ書き込めませんでした: " + SettingsPath;
                return false;
            }

            message = replacing
                ? "statusLine の場所を今のフォルダーに更新しました。Claude Code を開き直すと残量が出ます。"
                : "statusLine を設定しました。Claude Code を開き直すと残量が出ます。";
            return true;
        }

        private static string Entry(string command)
        {
            // Produces a single key/value pair with no trailing comma. TryInsert and TryReplace
            // each decide what punctuation goes around it.
            return "\"statusLine\": { \"type\": \"command\", \"command\": " + Json.Str(command) + " }";
        }

        /// <summary>
        /// 今ある "statusLine" の 1 組（キーと値）を丸ごと新しい 1 組に置き換え、
        /// それ以外の部分はそのまま残す。値は文字列かオブジェクトのときだけ扱う。
        /// </summary>
        internal static bool TryReplace(string original, string command, out string result)
        {
            result = null;
            if (string.IsNullOrEmpty(original)) return false;
            // Only the first quoted "statusLine" token in the text is used, wherever it appears.
            int start = IndexOfKey(original, "statusLine");
            if (start < 0) return false;

            // Scans forward from the key to its colon, then skips whitespace to reach the first
            // character of the value.
            int i = start;
            while (i < original.Length && original[i] != ':') i++;
            if (i >= original.Length) return false;
            i++;
            while (i < original.Length && char.IsWhiteSpace(original[i])) i++;
            if (i >= original.Length) return false;

            int end;
            // Both helpers return the index just past the value, or -1 when the value never
            // closes.
            if (original[i] == '{') end = SkipObject(original, i);
            else if (original[i] == '"') end = SkipString(original, i);
            else return false;     // 文字列でもオブジェクトでもないのは想定外
            if (end < 0) return false;

            // Splices the text before the key, the new pair and the text after the old value. A
            // comma or brace that followed the old value is kept as it was.
            result = original.Substring(0, start) + Entry(command) + original.Substring(end);
            return true;
        }

        private static int IndexOfKey(string s, string key)
        {
            string token = "\"" + key + "\"";
            return s.IndexOf(token, StringComparison.Ordinal);
        }

        private static int SkipObject(string s, int start)
        {
            int depth = 0;
            for (int i = start; i < s.Length; i++)
            {
                char c = s[i];
                // SkipString returns the index after the closing quote, and subtracting 1 offsets
                // the loop's i++. A -1 from an unclosed string becomes -2, which is below start,
                // so the whole object is reported as unclosed.
                if (c == '"') { i = SkipString(s, i) - 1; if (i < start) return -1; continue; }
                // Braces inside strings never reach this line, so only structural braces change
                // the depth. The object ends when the depth returns to 0.
                if (c == '{') depth++;
                else if (c == '}') { depth--; if (depth == 0) return i + 1; }
            }
            return -1;
        }

        private static int SkipString(string s, int start)
        {
            for (int i = start + 1; i < s.Length; i++)
            {
                // A backslash skips the character after it, so an escaped quote does not end the
                // string.
                if (s[i] == '\\') { i++; continue; }
                if (s[i] == '"') return i + 1;
            }
            return -1;
        }

        internal static bool TryInsert(string original, string command, out string result)
        {
            result = null;
            string entry = Entry(command);
            string text = original ?? string.Empty;

            // 空のファイルは、新しく書く
            if (text.Trim().Length == 0)
            {
                result = "{\r\n  " + entry + "\r\n}\r\n";
                return true;
            }

            // ファイルの先頭から読む。{ より前に空白以外があるなら、そこは直さない。
            int open = -1;
            // Only whitespace and a byte-order mark may come before the first brace. Any other
            // leading character, such as a comment, makes the insert give up.
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '{') { open = i; break; }
                if (c == '\uFEFF' || char.IsWhiteSpace(c)) continue;
                return false;
            }
            if (open < 0) return false;

            // 空の {} でなければ、先頭のキーの前でコンマを入れる
            bool empty = true;
            for (int i = open + 1; i < text.Length; i++)
            {
                // Looks at the first non-whitespace character after the brace: if it is a closing
                // brace, the object is empty and needs no comma.
                if (!char.IsWhiteSpace(text[i])) { empty = text[i] == '}'; break; }
            }

            // The new pair is placed right after the opening brace as the first key. For {"a":1}
            // this gives {, CRLF, two spaces, the pair, a comma, CRLF, then "a":1}.
            result = text.Substring(0, open + 1)
                   + "\r\n  " + entry
                   + (empty ? "\r\n" : ",\r\n")
                   + text.Substring(open + 1);
            return true;
        }

        /// <summary>コピーしてほしい手順。読み書きはしない。</summary>
        public static string ManualInstructions()
        {
            // Builds text showing two options: the same statusLine pair that TryConfigure would
            // write, or saving the status JSON into claude_status.json under the storage root.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Claude の残量は、公式 status-line JSON の rate_limits だけから読みます。");
            sb.AppendLine("次のどちらかを設定すると表示されます。");
            sb.AppendLine();
            sb.AppendLine("1) " + SettingsPath + " に statusLine を足す");
            sb.AppendLine();
            sb.AppendLine("  \"statusLine\": {");
            sb.AppendLine("    \"type\": \"command\",");
            sb.AppendLine("    \"command\": " + Json.Str(CommandLine()));
            sb.AppendLine("  }");
            sb.AppendLine();
            sb.AppendLine("2) すでに使っている status-line スクリプトの先頭で、受け取った JSON を");
            sb.AppendLine("   次の場所へ保存する");
            sb.AppendLine();
            sb.AppendLine("  " + Path.Combine(Storage.Root, "claude_status.json"));
            return sb.ToString();
        }
    }
}
