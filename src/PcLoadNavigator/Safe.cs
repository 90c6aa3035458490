/*
 * Decides whether one process picked from the breakdown may be ended, and ends it only after
 * confirming that the PID still names the same process. Check runs quick tests on the snapshot
 * (category, low PID, own PID, path, Windows folder, protected name, session, unresolved shared
 * runtime) and returns the first reason that applies. Execute repeats Check, opens the process,
 * then compares creation time, image path, name, session and, for shared runtimes, a command-line
 * fingerprint against the snapshot before calling TerminateProcess.
 */
using System;
using System.IO;

namespace PcLoadNavigator
{
    /// <summary>終了対象の選定・保護判定・実行直前の再検証。内訳から明示選択した 1 件だけを対象にする。</summary>
    public static class SafeTerminator
    {
        /// <summary>
        /// Allowed starts false, so any path that sets only Reason refuses.
        /// </summary>
        public sealed class Decision
        {
            public bool Allowed;
            public string Reason = string.Empty;
        }

        /// <summary>
        /// Entries are compared after Categorizer.Normalize, so they are written in the form that
        /// function produces; the list includes this program's own name.
        /// </summary>
        private static readonly string[] ProtectedNames = new string[] {
            "system", "registry", "idle", "svchost", "lsass", "services", "csrss", "winlogon", "wininit", "smss",
            "dwm", "explorer", "lsaiso", "fontdrvhost", "audiodg", "memory compression", "trustedinstaller",
            "tiworker", "msmpeng", "nissrv", "securityhealthservice", "runtimebroker", "sihost", "taskhostw",
            "ctfmon", "conhost", "spoolsv", "wudfhost", "searchindexer", "shellexperiencehost", "startmenuexperiencehost", "searchhost", "wmiprvse",
            "pcloadnavigator"
        };

        /// <summary>
        /// Exact match only: a name that merely contains a listed word is not protected by this
        /// check.
        /// </summary>
        public static bool IsProtectedName(string processName)
        {
            string key = Categorizer.Normalize(processName);
            for (int i = 0; i < ProtectedNames.Length; i++)
            {
                if (ProtectedNames[i] == key)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Windows フォルダー配下かを判定する。判定できない場合は true を返す。</summary>
        public static bool IsUnderWindows(string exePath)
        {
            // Fails closed: an empty path, or any error while resolving paths, counts as inside
            // Windows and so blocks termination.
            if (string.IsNullOrEmpty(exePath))
            {
                return true;
            }
            try
            {
                string winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                if (string.IsNullOrEmpty(winDir))
                {
                    winDir = "C:\\Windows";
                }
                string full = Path.GetFullPath(exePath);
                string windows = Path.GetFullPath(winDir);
                // The trailing separator stops a sibling folder such as C:\Windows2\tool.exe from
                // matching C:\Windows.
                if (!windows.EndsWith("\\", StringComparison.Ordinal))
                {
                    windows += "\\";
                }
                return full.StartsWith(windows, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// The tests run in a fixed order and the first failing one sets Reason; Allowed true means
        /// every test passed. selfSession is compared with the snapshot's SessionId, not read
        /// again.
        /// </summary>
        public static Decision Check(ProcInfo p, int selfPid, int selfSession)
        {
            var d = new Decision();
            if (p == null)
            {
                d.Reason = "内訳から 1 件を選んでください。";
                return d;
            }
            if (!Categorizer.IsTerminableCategory(p.Category))
            {
                d.Reason = "この分類は保護対象です。終了できるのは Webブラウザ / Codex Desktop / AIイラスト / クラウド同期 / その他のアプリ だけです。";
                return d;
            }
            // PIDs below 5 include the Idle (0) and System (4) processes.
            if (p.Pid < 5)
            {
                d.Reason = "システムの基幹プロセス (PID " + p.Pid + ") のため終了できません。";
                return d;
            }
            if (p.Pid == selfPid)
            {
                d.Reason = "PC負荷ナビ自身は終了できません。";
                return d;
            }
            if (string.IsNullOrEmpty(p.ExePath))
            {
                d.Reason = "実行ファイルの場所を確認できないため終了できません。";
                return d;
            }
            if (IsUnderWindows(p.ExePath))
            {
                d.Reason = "Windows フォルダー配下のプログラムのため終了できません。";
                return d;
            }
            if (IsProtectedName(p.Name))
            {
                d.Reason = "保護対象の名前 (" + p.Name + ") のため終了できません。";
                return d;
            }
            if (p.SessionId != selfSession)
            {
                d.Reason = "別の Windows セッションのプロセスのため終了できません。";
                return d;
            }
            // A process that shares a runtime with other tools stays blocked until its origin is
            // resolved; the unresolved detail, if any, is appended to the reason.
            if (p.Origin != null && p.Origin.SharedRuntime && !p.Origin.Resolved)
            {
                d.Reason = p.Name + " は他のツールと区別できないので保護中です" + (p.Origin.Unresolved.Length > 0 ? " (" + p.Origin.Unresolved + ")" : string.Empty) + "。";
                return d;
            }
            d.Allowed = true;
            d.Reason = (p.Origin != null && p.Origin.SharedRuntime)
                ? "対象: " + p.Origin.FullLabel + "。この 1 件だけを終了します。"
                : "この 1 件だけを終了できます。";
            return d;
        }

        /// <summary>選択済みプロセスを実行直前に再検証してから終了する。成功時 true。</summary>
        public static bool Execute(ProcInfo selected, int selfPid, int selfSession, out string message)
        {
            message = string.Empty;
            // Check runs again because the selection may be out of date by the time termination is
            // requested.
            Decision first = Check(selected, selfPid, selfSession);
            if (!first.Allowed)
            {
                message = first.Reason;
                return false;
            }
            // PROCESS_TERMINATE | PROCESS_QUERY_LIMITED_INFORMATION
            IntPtr handle = Native.OpenProcess(0x0001u | Native.PROCESS_QUERY_LIMITED_INFORMATION, false, selected.Pid);
            // The handle is held until finally, which also keeps Windows from giving this PID to a
            // new process while the checks below run.
            if (handle == IntPtr.Zero)
            {
                message = "プロセスを開けませんでした。すでに終了しているか、権限が足りません。";
                return false;
            }
            try
            {
                Native.FILETIME creation;
                Native.FILETIME exitTime;
                Native.FILETIME kernel;
                Native.FILETIME user;
                if (!Native.GetProcessTimes(handle, out creation, out exitTime, out kernel, out user))
                {
                    message = "プロセス情報を再取得できませんでした。安全のため中止します。";
                    return false;
                }
                // PID 再利用の検証: 作成時刻が選択時と一致すること。
                DateTime startNow = SystemSampler.FileTimeToLocal(creation.Value);
                TimeSpan drift = startNow - selected.StartTime;
                // Example: a start time 1.5 s away from the snapshot passes, while one 3 s away
                // aborts.
                if (Math.Abs(drift.TotalSeconds) > 2)
                {
                    message = "PID が別のプロセスに再利用されています。安全のため中止します。";
                    return false;
                }
                string path = Native.GetImagePath(handle);
                if (string.IsNullOrEmpty(path))
                {
                    message = "実行ファイルの絶対パスを再取得できませんでした。安全のため中止します。";
                    return false;
                }
                // Both paths are normalised with GetFullPath and compared without regard to case.
                if (!string.Equals(Path.GetFullPath(path), Path.GetFullPath(selected.ExePath), StringComparison.OrdinalIgnoreCase))
                {
                    message = "実行ファイルの場所が選択時と異なります。安全のため中止します。";
                    return false;
                }
                string nowName = Path.GetFileNameWithoutExtension(path);
                if (!string.Equals(Categorizer.Normalize(nowName), Categorizer.Normalize(selected.Name), StringComparison.Ordinal))
                {
                    message = "プロセス名が選択時と異なります。安全のため中止します。";
                    return false;
                }
                int nowSession;
                if (!Native.ProcessIdToSessionId(selected.Pid, out nowSession) || nowSession != selfSession)
                {
                    message = "Windows セッションが一致しません。安全のため中止します。";
                    return false;
                }
                // The static protections are applied again, this time to the freshly read name and
                // path instead of the snapshot.
                if (IsProtectedName(nowName) || IsUnderWindows(path) || selected.Pid < 5 || selected.Pid == selfPid)
                {
                    message = "保護条件に該当するため終了しません。";
                    return false;
                }
                if (selected.Origin != null && selected.Origin.SharedRuntime)
                {
                    string nowCommand = Native.GetCommandLine(handle);
                    if (nowCommand.Length == 0)
                    {
                        message = "起動時の引数を再取得できませんでした。安全のため中止します。";
                        return false;
                    }
                    // For shared runtimes the current command line must produce the same
                    // fingerprint as at selection, because name and path alone cannot tell such
                    // processes apart.
                    if (ProcessIdentity.Fingerprint(nowCommand) != selected.Origin.Fingerprint)
                    {
                        message = "起動時の引数が選択時と異なります。別のツールの可能性があるため中止します。";
                        return false;
                    }
                }
                // The ended process receives exit code 1.
                if (!Native.TerminateProcess(handle, 1))
                {
                    message = "終了要求が拒否されました。権限が足りない可能性があります。";
                    return false;
                }
                message = selected.Name + " (PID " + selected.Pid + ") を終了しました。";
                return true;
            }
            finally
            {
                Native.CloseHandle(handle);
            }
        }
    }
}
