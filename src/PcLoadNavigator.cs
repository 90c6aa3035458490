/*
 * Reads the command-line switches and picks one mode: help text, self-test JSON, headless PNG
 * screenshots, a demo window, or the normal run. The diagnostic modes attach to the parent console
 * first so that WriteLine can print. A normal run allows one instance per session by holding a
 * named mutex. A second launch sets a named auto-reset event instead of opening a window. The
 * first instance waits on that event from the thread pool and restores its window through the
 * form.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace PcLoadNavigator
{
    // =========================================================
    //  エントリーポイント
    // =========================================================
    public static class Program
    {
        public const string Version = "1.1.0";
        /// <summary>
        /// The Local\ prefix scopes both kernel object names to the current logon session, so
        /// instances in other sessions neither block nor signal each other.
        /// </summary>
        private const string MutexName = "Local\\PcLoadNavigator.SingleInstance";
        private const string ShowEventName = "Local\\PcLoadNavigator.ShowWindow";
        private static Mutex instanceMutex;
        private static EventWaitHandle showEvent;
        /// <summary>
        /// The thread-pool wait callback reads this field, so it is assigned before the event is
        /// registered.
        /// </summary>
        private static MainForm mainForm;
        /// <summary>
        /// Stays null unless a parent console was attached; WriteLine then drops its text.
        /// </summary>
        private static TextWriter consoleOut;

        [STAThread]
        public static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // The last mode switch wins, so "--demo --help" ends in help; unknown arguments are
            // ignored and --live matters only to capture.
            string mode = null, modeArg = null;
            bool live = false;
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                if (string.Equals(a, "--live", StringComparison.OrdinalIgnoreCase)) { live = true; }
                else if (string.Equals(a, "--demo", StringComparison.OrdinalIgnoreCase)) { mode = "demo"; }
                else if (string.Equals(a, "--selftest", StringComparison.OrdinalIgnoreCase))
                {
                    mode = "selftest";
                    // The path is whatever argument follows the switch; the index skips it so it
                    // is not read as a switch.
                    if (i + 1 < args.Length) { modeArg = args[++i]; }
                }
                else if (string.Equals(a, "--capture", StringComparison.OrdinalIgnoreCase))
                {
                    mode = "capture";
                    if (i + 1 < args.Length) { modeArg = args[++i]; }
                }
                else if (string.Equals(a, "--help", StringComparison.OrdinalIgnoreCase) || a == "/?")
                {
                    mode = "help";
                }
            }

            // A plain launch with no mode switch never attaches a console.
            if (mode != null) { InitConsole(); }
            // A null mode matches no case and falls through to the single-instance launch below.
            switch (mode)
            {
                case "help":
                    WriteLine("PC負荷ナビ " + Version);
                    WriteLine("  PcLoadNavigator.exe                 通常起動");
                    WriteLine("  PcLoadNavigator.exe --demo          固定データで表示");
                    WriteLine("  PcLoadNavigator.exe --selftest <path>  自己診断 JSON を書き出す");
                    WriteLine("  PcLoadNavigator.exe --capture <path>   画面を PNG で保存する (固定データ)");
                    WriteLine("  PcLoadNavigator.exe --capture <path> --live  実測値で画面を保存する");
                    return 0;
                case "selftest":
                {
                    string path = string.IsNullOrEmpty(modeArg) ? "selftest.json" : modeArg;
                    Theme.Initialize(null);
                    return SelfTest.Run(path);
                }
                case "capture":
                {
                    string path = string.IsNullOrEmpty(modeArg) ? "." : modeArg;
                    return RunCapture(path, live);
                }
                case "demo":
                {
                    Theme.Initialize(null);
                    // Demo skips the mutex and the settings file, so it can run beside a normal
                    // instance using default settings.
                    MainForm demo = new MainForm(new AppSettings(), true);
                    Application.Run(demo);
                    return 0;
                }
            }

            bool createdNew;
            // initiallyOwned is true, so the creating thread owns the mutex; createdNew is false
            // when another process already holds the name.
            instanceMutex = new Mutex(true, MutexName, out createdNew);
            if (!createdNew)
            {
                // The second launch exits with 0 after waking the first instance.
                SignalExistingInstance();
                return 0;
            }

            try
            {
                Storage.EnsureRoot();
                AppSettings settings = AppSettings.Load();
                Theme.Initialize(null);
                mainForm = new MainForm(settings, false);
                // Registered after mainForm is assigned and before the message loop starts, so the
                // callback finds a form.
                RegisterShowEvent();
                Application.Run(mainForm);
            }
            catch (Exception ex)
            {
                // Showing the message box is wrapped too, because a failure there must not hide
                // the exit code 1.
                try
                {
                    MessageBox.Show("PC負荷ナビでエラーが発生しました。\r\n\r\n" + ex.Message,
                        "PC負荷ナビ", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                catch (Exception) { }
                return 1;
            }
            finally
            {
                // Each cleanup step has its own try, so a failure in one still lets the mutex be
                // released and closed.
                try { if (showEvent != null) { showEvent.Close(); } } catch (Exception) { }
                try { instanceMutex.ReleaseMutex(); } catch (Exception) { }
                try { instanceMutex.Close(); } catch (Exception) { }
            }
            return 0;
        }

        private static void SignalExistingInstance()
        {
            try
            {
                // OpenExisting throws if the first instance has not registered the event yet; the
                // exception is swallowed and the signal is lost.
                EventWaitHandle h = EventWaitHandle.OpenExisting(ShowEventName);
                h.Set();
                h.Close();
            }
            catch (Exception) { }
        }

        private static void RegisterShowEvent()
        {
            try
            {
                bool created;
                // AutoReset returns the event to unsignalled after each wake, so each later launch
                // triggers one restore.
                showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName, out created);
                // A timeout of -1 waits forever, and executeOnlyOnce false keeps the wait
                // registered after every signal.
                ThreadPool.RegisterWaitForSingleObject(showEvent,
                    (object state, bool timedOut) =>
                    {
                        MainForm form = mainForm;
                        if (form != null)
                        {
                            // The callback runs on a pool thread, so the restore is passed to the
                            // form through SafeInvoke rather than made here.
                            form.SafeInvoke(delegate { form.RestoreWindow(); });
                        }
                    }, null, -1, false);
            }
            catch (Exception) { }
        }

        // ヘッドレスで画面を PNG に保存する (ユーザー体験確認用)
        private static int RunCapture(string path, bool live)
        {
            try
            {
                Theme.Initialize(null);
                string folder, prefix;
                // For "out/shot.png" the folder is the full path of out and the prefix is "shot";
                // any other path is taken as the folder, with the prefix "screen".
                if (path.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                {
                    folder = Path.GetDirectoryName(Path.GetFullPath(path));
                    prefix = Path.GetFileNameWithoutExtension(path);
                }
                else
                {
                    folder = Path.GetFullPath(path);
                    prefix = "screen";
                }
                // GetDirectoryName returns null for a root path, so the working directory is used
                // instead.
                if (string.IsNullOrEmpty(folder)) { folder = "."; }
                Directory.CreateDirectory(folder);
                // Each row is a width and a height. Files are named with these raw numbers while
                // the window is sized through Theme.S.
                int[,] sizes = new int[,] { { 1280, 820 }, { 1040, 720 } };

                using (MainForm cap = new MainForm(AppSettings.Load(), !live, live))
                {
                    cap.StartPosition = FormStartPosition.Manual;
                    // Far off-screen, the window is shown and can paint while staying out of view.
                    cap.Location = new Point(-32000, -32000);
                    cap.ShowInTaskbar = false;
                    cap.Show();
                    // No message loop runs here, so DoEvents processes the pending layout and
                    // paint messages before each capture.
                    Application.DoEvents();
                    if (live)
                    {
                        // 採取を数回回して実測値で描く
                        for (int k = 0; k < 3; k++)
                        {
                            // Three samples 700 ms apart give the live view real values before
                            // anything is drawn.
                            Thread.Sleep(700);
                            cap.TestSampleNow();
                            Application.DoEvents();
                        }
                        cap.TestExpandAll(false);
                        cap.TestExpand(cap.TestMainCauseIndex, true);
                        cap.TestSelect(cap.TestMainCauseIndex, -1);
                    }
                    for (int i = 0; i < sizes.GetLength(0); i++)
                    {
                        int w = sizes[i, 0];
                        int h = sizes[i, 1];
                        cap.Size = new Size(Theme.S(w), Theme.S(h));
                        Application.DoEvents();
                        if (!live) { cap.TestSelect(Categorizer.Browser, -1); }
                        cap.Refresh();
                        Application.DoEvents();
                        // With prefix "screen" at 1280x820 this gives screen_1280x820.png, then
                        // _timeline.png, and in demo mode _runtime.png.
                        string normal = Path.Combine(folder, prefix + "_" + w + "x" + h + ".png");
                        using (Bitmap bmp = cap.CaptureBitmap()) { bmp.Save(normal, System.Drawing.Imaging.ImageFormat.Png); }
                        WriteLine("保存: " + normal);
                        cap.TestShowTimeline(true);
                        cap.Refresh();
                        Application.DoEvents();
                        string timeline = Path.Combine(folder, prefix + "_" + w + "x" + h + "_timeline.png");
                        using (Bitmap bmp = cap.CaptureBitmap()) { bmp.Save(timeline, System.Drawing.Imaging.ImageFormat.Png); }
                        WriteLine("保存: " + timeline);
                        // Timeline view is turned off again so the next size starts from the
                        // normal view.
                        cap.TestShowTimeline(false);
                        if (!live)
                        {
                            cap.TestExpandAll(false);
                            cap.TestExpand(Categorizer.OtherApps, true);
                            cap.TestSelect(Categorizer.OtherApps, DemoData.UnknownRuntimePid);
                            cap.Refresh();
                            Application.DoEvents();
                            string runtime = Path.Combine(folder, prefix + "_" + w + "x" + h + "_runtime.png");
                            using (Bitmap bmp = cap.CaptureBitmap()) { bmp.Save(runtime, System.Drawing.Imaging.ImageFormat.Png); }
                            WriteLine("保存: " + runtime);
                            cap.TestExpandAll(false);
                            // Browser is expanded again so the next size iteration starts from the
                            // same state.
                            cap.TestExpand(Categorizer.Browser, true);
                        }
                    }
                    cap.Close();
                }
                return 0;
            }
            catch (Exception ex)
            {
                WriteLine("画面保存に失敗しました: " + ex.Message);
                return 1;
            }
        }

        // 親プロセスのコンソールへ接続して標準出力へ書く
        private static void InitConsole()
        {
            try
            {
                // An argument of -1 attaches to the parent process's console; a launch from
                // Explorer has none, so output stays off.
                if (Native.AttachConsole(-1))
                {
                    Stream stdout = Console.OpenStandardOutput();
                    // Without redirected or attached output the stream is Stream.Null, and writing
                    // would go nowhere.
                    if (stdout != Stream.Null)
                    {
                        // AutoFlush writes each line at once, so the output is not lost if the
                        // process exits.
                        consoleOut = new StreamWriter(stdout) { AutoFlush = true };
                    }
                }
            }
            catch (Exception) { }
        }

        public static void WriteLine(string text)
        {
            if (consoleOut == null) { return; }
            try { consoleOut.WriteLine(text); }
            catch (Exception) { }
        }
    }
}
