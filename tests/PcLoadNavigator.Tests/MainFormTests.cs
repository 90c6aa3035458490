using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace PcLoadNavigator.Tests
{
    /// <summary>The main window in the normal start, used as a user uses it.</summary>
    public class MainFormTests
    {
        /// <summary>
        /// xUnit creates a new instance for every test, so this runs before each one.
        /// </summary>
        public MainFormTests()
        {
            Ui.FreshRoot();
        }

        private static void Chmod(string path)
        {
            // The stub script must be executable before it can be started through PATH.
            Process.Start(new ProcessStartInfo("chmod", "+x \"" + path + "\"") { UseShellExecute = false }).WaitForExit();
        }

        private static void SavePng(string path, Color color)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var bmp = new Bitmap(8, 8))
            {
                using (Graphics g = Graphics.FromImage(bmp)) g.Clear(color);
                bmp.Save(path, ImageFormat.Png);
            }
        }

        [Fact]
        public void LiveMonitoringSamplesThisMachineEveryFewSeconds()
        {
            // A 1-second interval makes a new snapshot due well within the 5000 ms wait.
            new AppSettings { SampleIntervalSeconds = 1 }.Save();
            Ui.Live(form =>
            {
                Snapshot first = Ui.Get<Snapshot>(form, "current");
                // This waits until the current snapshot has been replaced by a new sample.
                Ui.Pump(() => Ui.Get<Snapshot>(form, "current") != first, 5000);
                Snapshot s = Ui.Get<Snapshot>(form, "current");
                int self = Process.GetCurrentProcess().Id;
                Assert.Contains(s.Categories, c => c.Processes.Exists(p => p.Pid == self));
                Assert.InRange(s.CpuPercent, 0, 100);
                // The lower bound is 0.01, so a memory reading of 0 fails the test.
                Assert.InRange(s.MemoryPercent, 0.01, 100);
                Assert.Equal(AppSettings.DefaultWriteDrives, s.DriveWrites.Select(d => d.Name));
                Assert.NotEqual(string.Empty, s.WindowsUpdateEvidence);
                Assert.NotEqual(string.Empty, s.MainCauseReason);
            });
        }

        [Fact]
        public void CategoryListExpandsSelectsAndSavesTheSort()
        {
            string icon = CategoryIcons.PathFor(Categorizer.Browser);
            SavePng(icon, Color.Red);
            try
            {
                Ui.Live(form =>
                {
                    // Only the Browser icon file exists, so AiTools must have no icon.
                    Assert.NotNull(CategoryIcons.Get(Categorizer.Browser));
                    Assert.Null(CategoryIcons.Get(Categorizer.AiTools));
                    CategoryListView list = Ui.Find<CategoryListView>(form);
                    Rectangle name = ((Rectangle[])Ui.Call(list, "HeaderCells"))[0];
                    // This clicks 4 px inside the first header cell, halfway down.
                    Ui.Click(list, new Point(name.X + 4, name.Y + name.Height / 2));
                    Assert.Equal(ProcSort.Name, list.SortKey);
                    Assert.False(list.SortDescending);

                    // Theme.S scales for DPI. The point is in the first row under the header,
                    // which the test expects to be Windows Update.
                    Ui.Click(list, new Point(Theme.S(60), list.HeaderHeight + Theme.S(20)));
                    Assert.True(form.TestIsExpanded(Categorizer.WindowsUpdate));
                    Assert.Equal(Categorizer.WindowsUpdate, list.SelectedCategory);
                    // A second click on the same row collapses it again.
                    Ui.Click(list, new Point(Theme.S(60), list.HeaderHeight + Theme.S(20)));
                    Assert.False(form.TestIsExpanded(Categorizer.WindowsUpdate));
                });
                // The sort chosen by the header click must have been saved once the window closed.
                AppSettings saved = AppSettings.Load();
                Assert.Equal(ProcSort.Name, saved.SortKey);
                Assert.False(saved.SortDescending);
            }
            finally
            {
                File.Delete(icon);
                // The icon cache is reloaded so later tests no longer see the deleted icon.
                CategoryIcons.Reload();
            }
        }

        [Fact]
        public void DetailPanelTellsActivityEvidenceAndRecommendation()
        {
            Snapshot s = DemoData.Build();
            CategoryInfo other = s.Categories[Categorizer.OtherApps];
            Assert.StartsWith("6 個のプログラムが動いています。", Analyzer.CurrentActivity(other));
            string evidence = Analyzer.Evidence(other, s);
            // The counts come from the fixed DemoData: 3 same-name executables, one of them
            // unresolved.
            Assert.Contains("同名でも中身が違う実行ファイルが 3 件あり、起動元で区別しています (うち 1 件は判別できないため保護中)。", evidence);
            Assert.Contains("負荷段階は ", evidence);
            Assert.Contains("更新関連のプロセスは常駐", Analyzer.Evidence(s.Categories[Categorizer.WindowsUpdate], s));
            Assert.StartsWith("心当たりのないアプリ", Analyzer.Recommendation(other));
        }

        [Fact]
        public void EndingTheSelectedProcessAsksThenEndsOnlyIt()
        {
            Process child = Process.Start(new ProcessStartInfo("sleep", "300") { UseShellExecute = false });
            // The second sleep is a control process that must survive the kill.
            Process other = Process.Start(new ProcessStartInfo("sleep", "301") { UseShellExecute = false });
            try
            {
                Ui.Live(form =>
                {
                    form.TestSampleNow();
                    form.TestSelect(Categorizer.OtherApps, child.Id);
                    Assert.True(form.TestKillButtonEnabled);
                    Assert.Equal("この 1 件だけを終了できます。", form.TestKillReasonText);
                    string confirm = null, result = null;
                    // Dialog handlers run in order: the first answers the confirmation, the second
                    // answers the result box.
                    Ui.WithDialogs(() => Ui.FindButton(form, "選択プロセスを終了").PerformClick(),
                        box => { confirm = box.Text; Ui.Press(box, DialogResult.Yes); },
                        box => { result = box.Text; Ui.Press(box, DialogResult.OK); });
                    Assert.Equal("プロセスの終了確認", confirm);
                    Assert.Equal("終了しました", result);
                    Assert.True(child.WaitForExit(5000));
                    Assert.False(other.HasExited);
                });
            }
            finally
            {
                // Leftover sleep processes are killed even when an assertion fails.
                if (!other.HasExited) other.Kill();
                if (!child.HasExited) child.Kill();
            }
        }

        [Fact]
        public void TimelineShowsTheHistoryKeptAcrossRestarts()
        {
            Ui.Live(form =>
            {
                Ui.FindButton(form, "タイムライン").PerformClick();
                Assert.True(Ui.Get<Panel>(form, "timelinePanel").Visible);
                Assert.False(Ui.Find<CategoryListView>(form).Visible);
            });
            var saved = new HistoryStore();
            saved.Load();
            Assert.NotEmpty(saved.Snapshot());
            // The second start loads the saved history and adds to it, so it must hold more points
            // than the file had.
            Ui.Live(form => Assert.True(Ui.Get<HistoryStore>(form, "history").Snapshot().Length > saved.Snapshot().Length));
        }

        [Fact]
        public void HistoryDialogListsTheFilesAndOpensTheFolder()
        {
            string bin = Ui.TempDir();
            string opened = Path.Combine(bin, "opened.txt");
            // The fake explorer writes its first argument to opened.txt, so the test can see which
            // folder would have been opened.
            File.WriteAllText(Path.Combine(bin, "explorer.exe"), "#!/bin/sh\nprintf '%s' \"$1\" > \"" + opened + "\"\n");
            Chmod(Path.Combine(bin, "explorer.exe"));
            string text = null;
            // The fake bin folder comes first on PATH, so it is found before any real explorer.
            Ui.WithPath(bin + ":" + Environment.GetEnvironmentVariable("PATH"), () =>
                Ui.Live(form => Ui.WithDialogs(() => Ui.FindButton(form, "更新履歴").PerformClick(), dlg =>
                {
                    Assert.Equal("更新履歴", dlg.Text);
                    text = Ui.Find<TextBox>(dlg).Text;
                    Ui.FindButton(dlg, "保存先を開く").PerformClick();
                    dlg.Close();
                })));
            Assert.Contains("画面表示用: " + HistoryStore.FilePath, text);
            Assert.Contains("日付ごとの記録: " + DailyLog.FolderPath, text);
            Assert.Contains("60 秒ごとに 1 行追記し、30 日を過ぎたファイルは自動で消します。", text);
            // The folder is opened in another process, so the test waits up to 5 s for the file to
            // appear.
            Ui.Pump(() => File.Exists(opened), 5000);
            Assert.Equal(Storage.Root, File.ReadAllText(opened));
        }

        [Fact]
        public void DailyLogWritesARowAndRemovesOldDays()
        {
            // Files 31 days old are removed and files 29 days old are kept, which puts the cutoff
            // at 30 days.
            string old = DailyLog.PathFor(DateTime.Today.AddDays(-31));
            string kept = DailyLog.PathFor(DateTime.Today.AddDays(-29));
            Directory.CreateDirectory(DailyLog.FolderPath);
            File.WriteAllText(old, "old");
            File.WriteAllText(kept, "kept");
            Ui.Live(form => { });
            Assert.False(File.Exists(old));
            Assert.True(File.Exists(kept));
            string[] lines = File.ReadAllLines(DailyLog.PathFor(DateTime.Today));
            // A leading BOM is stripped before the marker is compared.
            Assert.Equal(DailyLog.FormatMarker, lines[0].TrimStart('\uFEFF'));
            Assert.Equal("time,cpu,memory,disk,category,level,writeA,writeB", lines[4]);
            // Six lines means exactly one data row follows the CSV header at index 4.
            Assert.Equal(6, lines.Length);
        }

        [Fact]
        public void SamplingIntervalIsChosenFromTheMenuAndSaved()
        {
            Ui.Live(form =>
            {
                var items = Ui.Get<List<ToolStripMenuItem>>(form, "trayIntervalItems");
                // Each item's Tag is its interval in seconds, in the same order as
                // AllowedIntervals.
                Assert.Equal(AppSettings.AllowedIntervals, items.Select(i => (int)i.Tag));
                items.First(i => (int)i.Tag == 10).PerformClick();
                Assert.Equal("確認頻度 10秒", Ui.Get<Button>(form, "btnInterval").Text);
                // 10 seconds gives a 10000 ms timer.
                Assert.Equal(10000, Ui.Get<Timer>(form, "sampleTimer").Interval);
                Assert.True(items.First(i => (int)i.Tag == 10).Checked);
            });
            Assert.Equal(10, AppSettings.Load().SampleIntervalSeconds);
        }

        [Fact]
        public void NotificationsStopResumeAndWarnOnceWhenOverloaded()
        {
            Ui.Live(form =>
            {
                Button notify = Ui.Get<Button>(form, "btnNotify");
                notify.PerformClick();
                Assert.Equal("通知再開", notify.Text);
                Assert.Equal("通知を再開", Ui.Get<ToolStripMenuItem>(form, "trayNotifyItem").Text);
                Assert.False(AppSettings.Load().NotificationsEnabled);
                notify.PerformClick();
                Assert.Equal("通知停止", notify.Text);

                Snapshot busy = DemoData.Build();
                busy.CpuPercent = 95;
                // Two overloaded checks in a row do not notify yet.
                Ui.Call(form, "CheckNotification", busy);
                Ui.Call(form, "CheckNotification", busy);
                Assert.Equal(DateTime.MinValue, Ui.Get<DateTime>(form, "lastNotification"));
                Ui.Call(form, "CheckNotification", busy);   // 5 秒ごとに 3 回 = 15 秒
                DateTime shown = Ui.Get<DateTime>(form, "lastNotification");
                Assert.NotEqual(DateTime.MinValue, shown);
                // A fourth check right after the notification leaves the timestamp unchanged, so
                // the warning appears once.
                Ui.Call(form, "CheckNotification", busy);
                Assert.Equal(shown, Ui.Get<DateTime>(form, "lastNotification"));
            });
        }

        [Fact]
        public void MascotShowsPicksAndSwitchesInOrder()
        {
            SavePng(Path.Combine(MascotLibrary.FolderPath, "a.png"), Color.Blue);
            SavePng(Path.Combine(MascotLibrary.FolderPath, "b.png"), Color.Green);
            try
            {
                Ui.Live(form =>
                {
                    Assert.True(form.TestMascotAvailable);
                    Assert.True(Ui.Get<Button>(form, "btnMascot").Visible);
                    // a.png sorts first, so it is shown at start.
                    Assert.Equal("a.png", Ui.Get<string>(form, "mascotName"));
                    Ui.Call(form, "ApplyMascotMode", MascotPlayMode.Sequential);
                    Assert.Equal("b.png", Ui.Get<string>(form, "mascotName"));
                    Assert.Equal("キャラクター 順番", Ui.Get<Button>(form, "btnMascot").Text);
                    // With -1 minutes the next sample switches pictures, wrapping from b.png back
                    // to a.png.
                    Ui.Get<AppSettings>(form, "settings").MascotIntervalMinutes = -1;   // 確認するたび
                    form.TestSampleNow();
                    Assert.Equal("a.png", Ui.Get<string>(form, "mascotName"));
                    // Choosing a file directly is saved as Fixed mode with that file.
                    Ui.Call(form, "ApplyMascot", "b.png");
                });
                AppSettings saved = AppSettings.Load();
                Assert.Equal(MascotPlayMode.Fixed, saved.MascotMode);
                Assert.Equal("b.png", saved.MascotFile);
            }
            finally
            {
                Directory.Delete(MascotLibrary.FolderPath, true);
            }
        }

        [Fact]
        public void QuotaChipsShowCodexFromTheCliAndRefreshOnClick()
        {
            string limits = Path.Combine(Ui.TempDir(), "limits.json");
            // resets_at is in epoch seconds, 90 minutes ahead. Used 30 means 70 remaining, and the
            // tooltip rounds down to 1 hour.
            long resets = (long)(DateTime.UtcNow.AddMinutes(90) - new DateTime(1970, 1, 1)).TotalSeconds;
            File.WriteAllText(limits, "{\"primary\":{\"used_percent\":30,\"window_minutes\":300,\"resets_at\":" + resets + "}}");
            // Environment variables are process-wide, so this one is cleared in finally.
            Environment.SetEnvironmentVariable("CODEX_RATE_LIMITS", limits);
            try
            {
                Ui.WithPath(Environment.GetEnvironmentVariable("PATH") + ":;" + Ui.Stub("codex"), () => Ui.Live(form =>
                {
                    QuotaService quota = Ui.Get<QuotaService>(form, "quota");
                    Ui.Pump(() => quota.Codex.Available);
                    string tip = (string)Ui.Call(form, "QuotaTooltip", QuotaService.CodexIndex);
                    Assert.Contains("5時間枠: 残り 70%", tip);
                    Assert.Contains("に回復 (あと 1時間", tip);

                    Panel header = Ui.Get<Panel>(form, "headerPanel");
                    Rectangle[] chips = Ui.Get<Rectangle[]>(form, "chipBounds");
                    // Painting the header fills chipBounds, which start empty.
                    header.Refresh();
                    Assert.True(chips[QuotaService.CodexIndex].Width > 0);
                    DateTime before = quota.LastRefresh;
                    Point at = new Point(chips[0].X + 5, chips[0].Y + 5);
                    Ui.Call(form, "HeaderPanel_MouseClick", header, new MouseEventArgs(MouseButtons.Left, 1, at.X, at.Y, 0));
                    // The refresh runs in the background, so the test waits for LastRefresh to
                    // change.
                    Ui.Pump(() => quota.LastRefresh != before);
                }));
            }
            finally
            {
                Environment.SetEnvironmentVariable("CODEX_RATE_LIMITS", null);
            }
        }

        [Fact]
        public void ClaudeChipOpensTheSetupThatAddsStatusLine()
        {
            string dir = Ui.TempDir();
            string settings = Path.Combine(dir, "settings.json");
            // The original file is checked later: its theme key must survive, and the .bak copy
            // must match it byte for byte.
            File.WriteAllText(settings, "{\n  \"theme\": \"dark\"\n}");
            ClaudeSetup.UseDir(dir);
            try
            {
                Ui.Live(form =>
                {
                    Panel header = Ui.Get<Panel>(form, "headerPanel");
                    header.Refresh();
                    Rectangle chip = Ui.Get<Rectangle[]>(form, "chipBounds")[QuotaService.ClaudeIndex];
                    Assert.True(chip.Width > 0);
                    string message = null;
                    Ui.WithDialogs(() => Ui.Call(form, "HeaderPanel_MouseClick", header, new MouseEventArgs(MouseButtons.Left, 1, chip.X + 5, chip.Y + 5, 0)),
                        dlg =>
                        {
                            Button apply = Ui.FindButton(dlg, "statusLine を設定する");
                            Assert.True(apply.Enabled);
                            // BeginInvoke lets this handler return first, so the message box
                            // opened by the click goes to the next handler.
                            dlg.BeginInvoke((MethodInvoker)apply.PerformClick);
                        },
                        box => { message = box.Text; Ui.Press(box, DialogResult.OK); },
                        dlg => dlg.Close());
                    Assert.Equal("Claude 残量の設定", message);
                });
                Assert.Equal(ClaudeSetup.State.Ours, ClaudeSetup.Inspect());
                Assert.Contains("\"theme\": \"dark\"", File.ReadAllText(settings));
                Assert.Equal("{\n  \"theme\": \"dark\"\n}", File.ReadAllText(settings + ".bak"));
                // statusLine が呼ぶ Windows PowerShell 5.1 は BOM のない .ps1 を ANSI で読み、日本語が化ける
                Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, File.ReadAllBytes(ClaudeSetup.TeeScriptPath).Take(3));
            }
            finally
            {
                // null switches ClaudeSetup back to its normal folder for later tests.
                ClaudeSetup.UseDir(null);
            }
        }

        [Fact]
        public void TrayMenuOpensTheWindowAndExits()
        {
            Ui.Live(form =>
            {
                ToolStripItem[] items = Ui.Get<ContextMenuStrip>(form, "trayMenu").Items.OfType<ToolStripMenuItem>().ToArray();
                var expected = new List<string> { "画面を開く" };
                expected.AddRange(AppSettings.AllowedIntervals.Select(s => "確認頻度 " + s + "秒"));
                expected.AddRange(new[] { "Codex / Claude の残量を取り直す", "Claude 残量の設定...", "通知を停止", "終了" });
                Assert.Equal(expected, items.Select(i => i.Text));
                form.Hide();
                items[0].PerformClick();
                Assert.True(form.Visible);
                items.Last().PerformClick();
                // Exit closes the app and disposes the form.
                Assert.True(form.IsDisposed);
            });
        }

        [Fact]
        public void WindowPositionIsSavedAndRestoredOnlyOnAScreen()
        {
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            // A position inside the working area is restored exactly.
            new AppSettings { WindowX = area.X + 10, WindowY = area.Y + 10, WindowWidth = Theme.S(1100), WindowHeight = Theme.S(760) }.Save();
            Ui.Live(form => Assert.Equal(new Point(area.X + 10, area.Y + 10), form.Location));
            Assert.True(AppSettings.Load().HasWindowBounds);

            // A window saved 5000 px beyond the right edge must be moved back so it overlaps the
            // screen.
            new AppSettings { WindowX = area.Right + 5000, WindowY = 10, WindowWidth = 1100, WindowHeight = 760 }.Save();
            Ui.Live(form => Assert.True(area.IntersectsWith(form.Bounds)));
        }
    }
}
