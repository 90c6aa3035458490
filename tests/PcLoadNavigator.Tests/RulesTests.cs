/*
 * Covers the non-UI rules one at a time, mostly through pure or static calls. Settings and history
 * are saved under a fresh storage root, then reloaded or rewritten with bad values. Small CPU,
 * memory and rounding sums check the accounting, and one base snapshot is varied one field at a
 * time for the analyzer. The daily log and mascot order are exercised through their file names and
 * lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace PcLoadNavigator.Tests
{
    /// <summary>The rules under the window: settings, history, JSON, accounting, analysis, daily log, mascot order.</summary>
    public class RulesTests
    {
        [Fact]
        public void SettingsRoundTripAndBadValuesAreSanitized()
        {
            // FreshRoot gives this test empty storage, so the settings file written here is the
            // only one Load can read.
            Ui.FreshRoot();
            var s = new AppSettings
            {
                SampleIntervalSeconds = 30, NotificationsEnabled = false, MascotMode = MascotPlayMode.Random, MascotIntervalMinutes = -1,
                SortKey = ProcSort.Memory, SortDescending = false, WriteDrives = new[] { "C:", "E:" }, LogIntervalSeconds = 0,
                QuotaChips = QuotaChipMode.Never, WindowX = -1200, WindowWidth = 1100, WindowHeight = 700, ExtraAiArtEvidence = new[] { "my-sd" }
            };
            s.Save();
            AppSettings back = AppSettings.Load();
            Assert.Equal(30, back.SampleIntervalSeconds);
            Assert.False(back.NotificationsEnabled);
            Assert.Equal(MascotPlayMode.Random, back.MascotMode);
            Assert.Equal(-1, back.MascotIntervalMinutes);
            Assert.Equal(ProcSort.Memory, back.SortKey);
            Assert.False(back.SortDescending);
            Assert.Equal(new[] { "C:", "E:" }, back.WriteDrives);
            Assert.Equal(0, back.LogIntervalSeconds);
            Assert.Equal(QuotaChipMode.Never, back.QuotaChips);
            Assert.Equal(-1200, back.WindowX);
            Assert.Equal(new[] { "my-sd" }, back.ExtraAiArtEvidence);

            // Hand-written key=value lines with out-of-range or unparsable values. Each one should
            // fall back as asserted below rather than stop loading.
            File.WriteAllText(AppSettings.FilePath, "sampleIntervalSeconds=7\nnotificationsEnabled=perhaps\nmascotIntervalMinutes=13\n"
                + "sortKey=99\nwriteDrives=C:,nope\nlogIntervalSeconds=3\nlogRetentionDays=-4\nquotaChips=Loud\nextraBrowserNames= Arc.exe ,,arc\n");
            AppSettings bad = AppSettings.Load();
            // Worked values: 7 seconds becomes 5, "perhaps" leaves the default true, 13 minutes
            // becomes 10, and a log interval of 3 becomes 10. A retention of -4 becomes 1, and
            // unknown enum values fall back to Load and Auto.
            Assert.Equal(5, bad.SampleIntervalSeconds);
            Assert.True(bad.NotificationsEnabled);
            Assert.Equal(10, bad.MascotIntervalMinutes);
            Assert.Equal(ProcSort.Load, bad.SortKey);
            // One invalid drive ("nope") makes the whole list revert to the default drives, not
            // just drop that entry.
            Assert.Equal(AppSettings.DefaultWriteDrives, bad.WriteDrives);
            Assert.Equal(10, bad.LogIntervalSeconds);
            Assert.Equal(1, bad.LogRetentionDays);
            Assert.Equal(QuotaChipMode.Auto, bad.QuotaChips);
            // " Arc.exe ", an empty entry and "arc" collapse to one entry: trimmed, lowercased,
            // without ".exe", blanks dropped and duplicates merged.
            Assert.Equal(new[] { "arc" }, bad.ExtraBrowserNames);
            // The file has no window keys, so no saved bounds are reported, and an absent
            // extra-name list loads as empty rather than null.
            Assert.False(bad.HasWindowBounds);
            Assert.Empty(bad.ExtraCodexNames);
        }

        [Fact]
        public void HistoryKeepsTwoHoursAndAtMost4000PointsAndReloads()
        {
            Ui.FreshRoot();
            var store = new HistoryStore();
            DateTime start = DateTime.Now.AddHours(-3);
            // Adds 181 points one minute apart, starting three hours ago. Only those within the
            // last two hours survive: minutes 60 to 180 inclusive, which is 121 points.
            for (int i = 0; i <= 180; i++)
                store.Add(new HistoryPoint { Time = start.AddMinutes(i), Cpu = i % 100, Category = i % 8, Level = LoadLevel.Medium, WriteB = 1.5 });
            HistoryPoint[] kept = store.Snapshot();
            Assert.Equal(121, kept.Length);
            Assert.Equal(start.AddMinutes(60), kept[0].Time);
            // Counted back from the newest point, the display span covers 31 of these one-minute
            // points.
            Assert.Equal(31, store.Recent(HistoryStore.DisplaySpan, kept.Last().Time).Length);

            // 4100 points a millisecond apart all fall inside the time window, so only the
            // point-count cap limits what is kept.
            for (int i = 0; i < 4100; i++) store.Add(new HistoryPoint { Time = kept.Last().Time.AddMilliseconds(i) });
            Assert.Equal(HistoryStore.MaxPoints, store.Snapshot().Length);

            var small = new HistoryStore();
            foreach (HistoryPoint p in kept) small.Add(p);
            small.Save();
            // An unparsable line appended to the saved file must be skipped on load, and the 121
            // good points still read back.
            File.AppendAllText(HistoryStore.FilePath, "broken,line\n");
            var back = new HistoryStore();
            back.Load();
            HistoryPoint[] loaded = back.Snapshot();
            Assert.Equal(121, loaded.Length);
            // Times are compared to the second ("s" format), the precision the reload is expected
            // to keep.
            Assert.Equal(kept.Last().Time.ToString("s"), loaded.Last().Time.ToString("s"));
            Assert.Equal(LoadLevel.Medium, loaded[0].Level);
            Assert.Equal(1.5, loaded[0].WriteB);
        }

        [Fact]
        public void JsonReadsACodexAnswerAndThrowsOnMalformedText()
        {
            object root = Json.Parse("{\"jsonrpc\":\"2.0\",\"id\":2,\"result\":{\"rateLimits\":{\"primary\":{\"used_percent\":12.5,\"window_minutes\":300,"
                + "\"resets_at\":1765400000},\"secondary\":null,\"plan\":\"pro \\\"x\\\" \\u65e5\",\"flags\":[true,false,-1e2]}}}");
            Assert.Equal(2.0, Json.Number(Json.Path(root, "id")));
            Assert.Equal(12.5, Json.Number(Json.Path(root, "result.rateLimits.primary.used_percent")));
            // Path returns null both for a JSON null and for a path that goes through a missing
            // key.
            Assert.Null(Json.Path(root, "result.rateLimits.secondary"));
            Assert.Null(Json.Path(root, "result.missing.deeper"));
            Assert.Equal("pro \"x\" 日", Json.Text(Json.Path(root, "result.rateLimits.plan")));
            Assert.Equal(new object[] { true, false, -100.0 }, (List<object>)Json.Path(root, "result.rateLimits.flags"));
            // Number only accepts numeric values, so the string "12" gives null rather than 12.
            Assert.Null(Json.Number("12"));
            // Str escapes quotes, backslashes and newlines so that Parse then Text returns the
            // original string.
            Assert.Equal("a\"b\\c\n", Json.Text(Json.Parse(Json.Str("a\"b\\c\n"))));
            Assert.Equal("-0.25", Json.Num(-0.25));

            // Each input is malformed in a different way, from empty input and unclosed containers
            // to trailing commas, extra text, partial literals and unquoted keys. Each must raise
            // FormatException, not return a partial value.
            foreach (string bad in new[] { "", "{", "{\"a\" 1}", "[1,]", "{\"a\":1} x", "\"open", "tru", "{a:1}" })
                Assert.Throws<FormatException>(() => Json.Parse(bad));
        }

        [Fact]
        public void AccountingMatchesTheMachineTotals()
        {
            CategoryInfo[] c = Categorizer.CreateEmpty();
            c[Categorizer.Browser].CpuPercent = 30;
            c[Categorizer.OtherApps].CpuPercent = 10;
            // Categories add up to 40% against a machine total of 60%. The missing 20 is returned
            // and booked to WindowsFeature.
            Assert.Equal(20, Accounting.ReconcileCpu(c, 60), 6);
            Assert.Equal(20, c[Categorizer.WindowsFeature].CpuPercent, 6);
            // Now the categories add up to 60% against a total of 30%, so each is halved (Browser
            // 30 to 15) and nothing is left over.
            Assert.Equal(0, Accounting.ReconcileCpu(c, 30), 6);
            Assert.Equal(15, c[Categorizer.Browser].CpuPercent, 6);

            c[Categorizer.Browser].MemoryBytes = 300;
            c[Categorizer.OtherApps].MemoryBytes = 100;
            // Memory works the same way: 400 bytes against a total of 200 halves each category, so
            // Browser goes from 300 to 150.
            Assert.Equal(0, Accounting.ReconcileMemory(c, 200));
            Assert.Equal(150, c[Categorizer.Browser].MemoryBytes);

            // Values are rounded to 0.1 steps that still add up to 1.0: 0.34, 0.33 and 0.33 become
            // 0.4, 0.3 and 0.3. With step 1 and total 2, the inputs 1 and 3 become 1 and 1.
            double[] rounded = Accounting.RoundToSum(new[] { 0.34, 0.33, 0.33 }, 1.0, 0.1);
            Assert.Equal(1.0, rounded.Sum(), 6);
            Assert.Equal(new[] { 0.4, 0.3, 0.3 }, rounded.Select(v => Math.Round(v, 6)));
            Assert.Equal(new[] { 1.0, 1.0 }, Accounting.RoundToSum(new[] { 1.0, 3.0 }, 2, 1));
        }

        [Fact]
        public void AnalyzerPicksTheMainCauseByWhatIsBusy()
        {
            // Each call builds a new base snapshot, so every case below starts from the same state
            // and the changes do not add up across cases.
            Func<Snapshot> make = () =>
            {
                var s = new Snapshot { Categories = Categorizer.CreateEmpty(), MemoryTotalBytes = 1000, CpuPercent = 20, MemoryPercent = 40, DiskPercent = 10 };
                s.Categories[Categorizer.Browser].CpuPercent = 40;
                s.Categories[Categorizer.CloudSync].IoMBps = 30;
                s.Categories[Categorizer.AiArt].MemoryBytes = 600;
                return s;
            };
            Snapshot calm = make();
            Analyzer.Evaluate(calm);
            // At 20% CPU, 40% memory and 10% disk the machine counts as calm. A main cause is
            // still named (AiArt, which holds 600 of 1000 memory bytes), and Browser's 40% CPU
            // rates High on its own.
            Assert.True(calm.Calm);
            Assert.Equal("PCは落ち着いています", Analyzer.BannerTitle(calm));
            Assert.Equal(Categorizer.AiArt, calm.MainCauseIndex);
            Assert.Equal(LoadLevel.High, calm.Categories[Categorizer.Browser].Level);
            Assert.Equal(LoadLevel.Low, calm.Categories[Categorizer.Antivirus].Level);

            // Each case raises one machine-wide figure or flag, and the main cause must move to
            // the category active in that resource: update activity, memory, disk I/O or CPU.
            var cases = new[]
            {
                Tuple.Create<Action<Snapshot>, int>(s => s.WindowsUpdateActive = true, Categorizer.WindowsUpdate),
                Tuple.Create<Action<Snapshot>, int>(s => s.MemoryPercent = 90, Categorizer.AiArt),
                Tuple.Create<Action<Snapshot>, int>(s => s.DiskPercent = 70, Categorizer.CloudSync),
                Tuple.Create<Action<Snapshot>, int>(s => s.CpuPercent = 70, Categorizer.Browser),
            };
            foreach (var c in cases)
            {
                Snapshot s = make();
                c.Item1(s);
                Analyzer.Evaluate(s);
                Assert.Equal(c.Item2, s.MainCauseIndex);
            }
            // With no snapshot yet, the banner shows the measuring title.
            Assert.Equal("計測中です", Analyzer.BannerTitle(null));
        }

        [Fact]
        public void DailyLogKeepsItsIntervalAndOnlyItsOwnFiles()
        {
            Ui.FreshRoot();
            Snapshot s = DemoData.Build();
            s.Time = DateTime.Now;
            var log = new DailyLog();
            // Configured with 60 and 30 and two drives. After two writes 30 seconds apart, the
            // day's file has 6 lines, its second line lists the drives, and its last line ends
            // with the demo figures.
            log.Configure(60, 30, new[] { "C:", "E:" });
            log.Write(s);
            s.Time = s.Time.AddSeconds(30);
            log.Write(s);
            string[] lines = File.ReadAllLines(DailyLog.PathFor(DateTime.Today));
            Assert.Equal("# drives=C:,E:", lines[1]);
            Assert.Equal(6, lines.Length);
            Assert.EndsWith(",52.4,63.0,38.0,4,2,3.40,28.60", lines[5]);

            var off = new DailyLog();
            // An interval of 0 turns the log off.
            off.Configure(0, 30, null);
            Assert.False(off.Enabled);

            // Only history-yyyy-MM-dd.csv names with a real date parse; February 30 and another
            // prefix are rejected.
            Assert.True(DailyLog.TryParseDate("history-2026-02-28.csv", out DateTime day));
            Assert.Equal(new DateTime(2026, 2, 28), day);
            Assert.False(DailyLog.TryParseDate("history-2026-02-30.csv", out _));
            Assert.False(DailyLog.TryParseDate("notes-2026-02-28.csv", out _));
            string other = Path.Combine(DailyLog.FolderPath, "history-old.csv");
            File.WriteAllText(other, "x");
            File.WriteAllText(DailyLog.PathFor(new DateTime(2020, 1, 1)), "x");
            // With 30 days of retention, only the 2020 file is deleted, and the count of 1
            // confirms it. history-old.csv has the right prefix but no date, so it is left alone.
            Assert.Equal(1, DailyLog.Cleanup(DailyLog.FolderPath, 30, DateTime.Today));
            Assert.True(File.Exists(other));
        }

        [Fact]
        public void MascotOrderWrapsAndRandomPicksAnother()
        {
            string[] names = { "a.png", "b.png", "c.png" };
            // Next after the last name wraps to the first, and a current name that is no longer in
            // the list also starts over at the first.
            Assert.Equal("a.png", MascotLibrary.NextAfter(names, "c.png"));
            Assert.Equal("a.png", MascotLibrary.NextAfter(names, "gone.png"));
            var rng = new Random(1);
            // The seeded Random makes the 20 draws repeatable; none may return the current name.
            for (int i = 0; i < 20; i++) Assert.NotEqual("b.png", MascotLibrary.RandomOther(names, "b.png", rng));
            // Names that climb out of the folder or are absolute paths give null, not a path.
            Assert.Null(MascotLibrary.PathOf(@"..\secret.png"));
            Assert.Null(MascotLibrary.PathOf("/etc/passwd"));
        }
    }
}
