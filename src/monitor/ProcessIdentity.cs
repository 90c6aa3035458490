using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace PcLoadNavigator
{
    /// <summary>共用ランタイム (node / python など) の 1 件が、どのツールとして動いているか。</summary>
    public sealed class ProcessOrigin
    {
        public bool SharedRuntime;
        public bool Resolved;
        public string Unresolved = string.Empty;   // 判別できない理由 (判別できたら空)
        public string CommandLine = string.Empty;
        public string ParentName = string.Empty;
        public int ParentPid = -1;
        public string ShortLabel = string.Empty;   // 一覧の名前の横に出す短い札
        public string FullLabel = string.Empty;    // 理由・確認の文に出す長い名前
        public string Fingerprint = string.Empty;
    }

    /// <summary>起動時の引数と親から、共用ランタイムの中身を見分ける。</summary>
    public static class ProcessIdentity
    {
        /// <summary>
        /// Entries are matched exactly and case-sensitively, so they must be in the same form that
        /// Categorizer.Normalize returns.
        /// </summary>
        private static readonly string[] SharedRuntimes = new string[]
        {
            "node", "python", "pythonw", "python3", "bun", "deno", "java", "javaw", "dotnet", "powershell", "pwsh", "cmd"
        };

        // 入口によくあるファイル名・フォルダー名。これらは 1 つ上のフォルダー名で呼ぶ
        private static readonly string[] GenericNames = new string[]
        {
            "index", "main", "cli", "server", "app", "launch", "run", "start", "__main__", "src", "bin", "lib",
            "dist", "build", "out", "scripts", "local"
        };

        public static bool IsSharedRuntime(string normalizedName)
        {
            return Array.IndexOf(SharedRuntimes, normalizedName) >= 0;
        }

        /// <summary>
        /// Without a command line the origin stays unresolved: Resolved is false and ShortLabel and
        /// Fingerprint stay empty.
        /// </summary>
        public static ProcessOrigin Build(string name, string commandLine, string parentName, int parentPid)
        {
            var o = new ProcessOrigin();
            o.SharedRuntime = IsSharedRuntime(Categorizer.Normalize(name));
            o.ParentName = parentName ?? string.Empty;
            o.ParentPid = parentPid;
            if (string.IsNullOrEmpty(commandLine))
            {
                o.Unresolved = "起動時の引数を読み取れません";
                o.FullLabel = name + " (判別できません)";
                return o;
            }
            o.Resolved = true;
            o.CommandLine = commandLine;
            // The whole command line is hashed, so the same tool started with different arguments
            // gets a different fingerprint.
            o.Fingerprint = Fingerprint(commandLine);
            string tool = ToolOf(Split(commandLine));
            // Example: tool "mytool" started from parent "pwsh" gives "mytool (pwsh)". With no
            // parent name it gives just "mytool".
            o.ShortLabel = o.ParentName.Length > 0 ? tool + " (" + o.ParentName + ")" : tool;
            o.FullLabel = name + " で動く " + tool + (o.ParentName.Length > 0 ? " (" + o.ParentName + " から起動)" : string.Empty);
            return o;
        }

        /// <summary>同じ引数なら同じ値、違えば違う値。</summary>
        public static string Fingerprint(string commandLine)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(commandLine ?? string.Empty));
                // SHA-256 gives 32 bytes. BitConverter writes them as upper-case hex pairs joined
                // by '-', so removing the dashes leaves 64 characters.
                return BitConverter.ToString(hash).Replace("-", string.Empty);
            }
        }

        // Windows の引数の区切り方 (空白で区切り、"" の中はひとまとまり)
        private static List<string> Split(string commandLine)
        {
            var args = new List<string>();
            var cur = new StringBuilder();
            bool quoted = false, any = false;
            for (int i = 0; i < commandLine.Length; i++)
            {
                char c = commandLine[i];
                // Only a backslash before a quote is an escape. Other backslashes stay as they
                // are, so a path like C:\a\b keeps its separators.
                if (c == '\\' && i + 1 < commandLine.Length && commandLine[i + 1] == '"') { cur.Append('"'); i++; any = true; }
                else if (c == '"') { quoted = !quoted; any = true; }
                else if (!quoted && char.IsWhiteSpace(c))
                {
                    // Runs of whitespace never add empty entries. Example: node  "C:\a b\cli.js"
                    // -x splits into node, C:\a b\cli.js and -x.
                    if (any) args.Add(cur.ToString());
                    cur.Length = 0;
                    any = false;
                }
                else { cur.Append(c); any = true; }
            }
            if (any) args.Add(cur.ToString());
            return args;
        }

        // 先頭 (ランタイム本体) の後ろで、最初のオプションでない引数を動かしているツールとみなす
        private static string ToolOf(List<string> args)
        {
            // Index 0 is the runtime executable itself, so it is skipped.
            for (int i = 1; i < args.Count; i++)
            {
                string a = args[i];
                // The module name after -m is returned as written, without path shortening. A
                // trailing -m with nothing after it is skipped like any other option.
                if (a == "-m" && i + 1 < args.Count) return args[i + 1];
                // Switches such as /c (up to 3 characters) are skipped. A longer argument starting
                // with '/' is treated as a path.
                if (a.Length == 0 || a[0] == '-' || (a[0] == '/' && a.Length <= 3)) continue;
                return Describe(a);
            }
            return "対話モード";
        }

        private static string Describe(string path)
        {
            string[] parts = path.Split(new char[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = parts.Length - 1; i >= 0; i--)
            {
                string part = parts[i];
                int dot = part.LastIndexOf('.');
                // The extension is cut only from the last segment, and only when the dot is not
                // the first character.
                if (i == parts.Length - 1 && dot > 0) part = part.Substring(0, dot);
                // The first segment is returned even when it is generic. Example:
                // C:\tools\mytool\dist\index.js gives mytool.
                if (Array.IndexOf(GenericNames, part.ToLowerInvariant()) < 0 || i == 0) return part;
            }
            // This is reached only when the path has no segments, for example a path made only of
            // separators.
            return path;
        }
    }

    /// <summary>標本ごとに親を調べ、共用ランタイムの起動元をプロセスごとに 1 回だけ読む。</summary>
    public sealed class ProcessIdentityCache
    {
        private struct Parent
        {
            public int Pid;
            public string Name;
        }

        private struct Entry
        {
            public DateTime Start;
            public ProcessOrigin Origin;
        }

        /// <summary>
        /// This map is replaced as a whole on every sample, so parent data is never older than the
        /// last BeginSample.
        /// </summary>
        private Dictionary<int, Parent> parents = new Dictionary<int, Parent>();
        private readonly Dictionary<int, Entry> known = new Dictionary<int, Entry>();

        /// <summary>全プロセスの親 PID と実行ファイル名を読み直す。</summary>
        public void BeginSample()
        {
            // If the snapshot cannot be taken, the empty map still replaces the old one. Resolve
            // then sees parent PID -1.
            var next = new Dictionary<int, Parent>();
            IntPtr snap = Native.CreateToolhelp32Snapshot(Native.TH32CS_SNAPPROCESS, 0);
            // CreateToolhelp32Snapshot signals failure with INVALID_HANDLE_VALUE (-1), so both -1
            // and zero are rejected.
            if (snap != IntPtr.Zero && snap != new IntPtr(-1))
            {
                try
                {
                    var e = new Native.PROCESSENTRY32W();
                    // Process32First fails unless dwSize is set to the structure size first.
                    e.dwSize = (uint)Marshal.SizeOf(typeof(Native.PROCESSENTRY32W));
                    for (bool ok = Native.Process32First(snap, ref e); ok; ok = Native.Process32Next(snap, ref e))
                    {
                        string exe = e.szExeFile ?? string.Empty;
                        // The ".exe" suffix is removed so parent names read like explorer rather
                        // than explorer.exe.
                        if (exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) exe = exe.Substring(0, exe.Length - 4);
                        next[(int)e.th32ProcessID] = new Parent { Pid = (int)e.th32ParentProcessID, Name = exe };
                    }
                }
                finally { Native.CloseHandle(snap); }
            }
            parents = next;
        }

        /// <summary>共用ランタイムでなければ null。</summary>
        public ProcessOrigin Resolve(IntPtr handle, string name, int pid, DateTime startTime)
        {
            // Non-shared runtimes are never read or cached.
            if (!ProcessIdentity.IsSharedRuntime(Categorizer.Normalize(name))) return null;
            Entry entry;
            // A cached entry is used only when the start time matches. A reused PID belongs to a
            // new process and is read again.
            if (known.TryGetValue(pid, out entry) && entry.Start == startTime) return entry.Origin;
            Parent self, parent;
            int parentPid = parents.TryGetValue(pid, out self) ? self.Pid : -1;
            // A parent PID of 0 or -1 gets no name lookup.
            string parentName = parentPid > 0 && parents.TryGetValue(parentPid, out parent) ? parent.Name : string.Empty;
            entry.Start = startTime;
            // An unreadable command line is cached too. It is not retried until the PID shows up
            // with a different start time.
            entry.Origin = ProcessIdentity.Build(name, Native.GetCommandLine(handle), parentName, parentPid);
            known[pid] = entry;
            return entry.Origin;
        }

        /// <summary>生きている PID の分だけ残す。</summary>
        public void Retain(ICollection<int> alive)
        {
            // Keys are collected first, because removing from a Dictionary while enumerating its
            // Keys throws InvalidOperationException.
            var gone = new List<int>();
            foreach (int pid in known.Keys)
                if (!alive.Contains(pid)) gone.Add(pid);
            for (int i = 0; i < gone.Count; i++) known.Remove(gone[i]);
        }
    }
}
