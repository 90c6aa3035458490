/*
 * Checks how remaining Codex and Claude usage is read and shown, and how the Claude Code settings
 * file is edited. Claude figures come from a claude_status.json file under Storage.Root. Codex
 * figures come from a codex command found on PATH, here a stub whose rate-limit file is named by
 * the CODEX_RATE_LIMITS environment variable. These tests change PATH, that variable and the
 * settings folder, and put each one back in a finally block or through a scoped helper.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace PcLoadNavigator.Tests
{
    /// <summary>Codex / Claude usage left, and the Claude Code settings that bring it.</summary>
    public class QuotaTests
    {
        /// <summary>
        /// Subscribes to Updated before calling RefreshAsync so a fast refresh cannot fire the
        /// event before anyone is listening. It waits up to 30 seconds and returns the service with
        /// its new figures.
        /// </summary>
        private static QuotaService Refresh()
        {
            var quota = new QuotaService();
            using (var done = new ManualResetEvent(false))
            {
                quota.Updated += (s, e) => done.Set();
                quota.RefreshAsync();
                Assert.True(done.WaitOne(30000));
            }
            return quota;
        }

        [Fact]
        public void ClaudeStatusJsonGivesBothWindows()
        {
            Ui.FreshRoot();
            // FreshRoot leaves no status file, so reading Claude reports the not-configured
            // message rather than failing.
            Assert.Equal("未設定", new QuotaService().TestReadClaude().Message);
            // resets_at is written as Unix seconds three hours ahead. The check below allows a 178
            // to 181 minute window in local time to absorb the delay between writing and reading.
            long at = (long)(DateTime.UtcNow.AddHours(3) - new DateTime(1970, 1, 1)).TotalSeconds;
            File.WriteAllText(Path.Combine(Storage.Root, "claude_status.json"),
                "{\"model\":{\"id\":\"x\"},\"rate_limits\":{\"five_hour\":{\"used_percentage\":12,\"resets_at\":" + at + "},\"seven_day\":{\"used_percentage\":140}}}");
            QuotaInfo q = new QuotaService().TestReadClaude();
            Assert.True(q.Available);
            // Remaining is 100 minus used: 12 used gives 88. In the seven-day window, 140 used
            // would give -40, which is expected to show as 0.
            Assert.Equal(88, q.PrimaryRemainingPercent);
            Assert.Equal("5時間枠", q.PrimaryWindow);
            Assert.Equal(0, q.SecondaryRemainingPercent);
            Assert.Equal("7日枠", q.SecondaryWindow);
            Assert.InRange((q.PrimaryResetsAt - DateTime.Now).TotalMinutes, 178, 181);

            // The file parses but has no rate_limits, which yields the no-usage-data message
            // instead of the not-configured one.
            File.WriteAllText(Path.Combine(Storage.Root, "claude_status.json"), "{\"model\":{}}");
            Assert.Equal("残量情報なし", new QuotaService().TestReadClaude().Message);
        }

        [Fact]
        public void CodexComesFromTheCliOnPathAndIsCached()
        {
            Ui.FreshRoot();
            string limits = Path.Combine(Ui.TempDir(), "limits.json");
            File.WriteAllText(limits, "{\"primary\":{\"used_percent\":25,\"window_minutes\":300,\"resets_in_seconds\":600},"
                + "\"secondary\":{\"used_percent\":60,\"window_minutes\":10080}}");
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("CODEX_RATE_LIMITS", limits);
            try
            {
                // The stub folder is appended after the existing PATH with both ':' and ';' in
                // front, so it is found whichever separator the platform uses.
                Ui.WithPath(path + ":;" + Ui.Stub("codex"), () =>
                {
                    QuotaInfo q = Refresh().Codex;
                    Assert.True(q.Available, q.Message);
                    // Primary: 25 used gives 75 left, and 300 minutes is named as the five-hour
                    // window. Secondary: 60 used gives 40 left, and 10080 minutes as the seven-day
                    // window.
                    Assert.Equal(75, q.PrimaryRemainingPercent);
                    Assert.Equal("5時間枠", q.PrimaryWindow);
                    Assert.Equal(40, q.SecondaryRemainingPercent);
                    Assert.Equal("7日枠", q.SecondaryWindow);

                    // A fresh service that only loads the cache must show the same figures and
                    // installed flag without running the CLI. Reset times are compared through
                    // Fmt.Iso, at that format's precision.
                    var cached = new QuotaService();
                    cached.LoadCache();
                    Assert.True(cached.Codex.Available);
                    Assert.Equal(75, cached.Codex.PrimaryRemainingPercent);
                    Assert.Equal(Fmt.Iso(q.PrimaryResetsAt), Fmt.Iso(cached.Codex.PrimaryResetsAt));
                    Assert.True(cached.Installed[QuotaService.CodexIndex]);
                });
                // The stub is still found but its limits file is gone, so the CLI is detected
                // while no usage data comes back.
                Environment.SetEnvironmentVariable("CODEX_RATE_LIMITS", limits + ".missing");
                Ui.WithPath(path + ":;" + Ui.Stub("codex"), () => Assert.Equal("残量情報なし", Refresh().Codex.Message));
            }
            finally
            {
                Environment.SetEnvironmentVariable("CODEX_RATE_LIMITS", null);
            }
            // With the original PATH and no stub, the codex command is reported as not found.
            Ui.WithPath(path, () => Assert.Equal("codex 未検出", Refresh().Codex.Message));
        }

        [Fact]
        public void ChipsFollowTheSettingAndWindowsGetShortNames()
        {
            // Index 0 has data but is not installed, and index 1 is installed without data; this
            // separates how the Auto mode weighs each input.
            bool[] data = { true, false }, installed = { false, true };
            Assert.Equal(new[] { false, false }, QuotaService.ChipVisibility(QuotaChipMode.Never, data, installed));
            Assert.Equal(new[] { true, true }, QuotaService.ChipVisibility(QuotaChipMode.Always, data, installed));
            // Auto shows a chip when either data or the installed flag is true. With installed
            // passed as null, only data decides, so index 1 is hidden.
            Assert.Equal(new[] { true, true }, QuotaService.ChipVisibility(QuotaChipMode.Auto, data, installed));
            Assert.Equal(new[] { true, false }, QuotaService.ChipVisibility(QuotaChipMode.Auto, data, null));
            Assert.Equal("15分枠", QuotaService.DescribeWindow(15));
            Assert.Equal("5時間枠", QuotaService.DescribeWindow(300));
            Assert.Equal("7日枠", QuotaService.DescribeWindow(10080));
            // Both calls are expected to give the same time: 1765400000000 is read as milliseconds
            // and 1765400000 as seconds. Zero maps to DateTime.MinValue rather than 1970.
            Assert.Equal(QuotaService.FromEpoch(1765400000), QuotaService.FromEpoch(1765400000000));
            Assert.Equal(DateTime.MinValue, QuotaService.FromEpoch(0));
        }

        [Fact]
        public void ClaudeSetupOnlyAddsAndNeverOverwritesAnotherStatusLine()
        {
            Assert.True(ClaudeSetup.TryInsert(string.Empty, "cmd", out string fresh));
            Assert.True(ClaudeSetup.TryInsert("{ }", "cmd", out string empty));
            // The input starts with a byte order mark, and the command holds a backslash and
            // quotes. The insert must still produce valid JSON whose command reads back unchanged,
            // and it must keep the existing model key.
            Assert.True(ClaudeSetup.TryInsert("\uFEFF{\"model\":\"opus\"}", "c:\\x \"y\"", out string kept));
            foreach (string text in new[] { fresh, empty, kept }) Json.Parse(text);
            Assert.Equal("c:\\x \"y\"", Json.Text(Json.Path(Json.Parse(kept), "statusLine.command")));
            Assert.Equal("opus", Json.Text(Json.Path(Json.Parse(kept), "model")));
            // A settings file whose root is an array is refused rather than rewritten.
            Assert.False(ClaudeSetup.TryInsert("[1]", "cmd", out _));

            Assert.True(ClaudeSetup.TryReplace("{\"a\":1,\"statusLine\":{\"type\":\"command\",\"command\":\"old {x}\"},\"b\":2}", "new", out string replaced));
            Assert.Equal("new", Json.Text(Json.Path(Json.Parse(replaced), "statusLine.command")));
            Assert.Equal(2.0, Json.Number(Json.Path(Json.Parse(replaced), "b")));
            // Replacement only works when statusLine is an object; a number there is refused.
            Assert.False(ClaudeSetup.TryReplace("{\"statusLine\": 5}", "new", out _));
            // Slashes in the current command line are swapped for backslashes here, so the check
            // below must match either path separator. The same tee script in another folder does
            // not count as current.
            Assert.True(ClaudeSetup.PointsAtCurrent(ClaudeSetup.CommandLine().Replace('\\', '/')));
            Assert.False(ClaudeSetup.PointsAtCurrent("powershell -File D:\\old\\tools\\" + ClaudeSetup.TeeScriptName));

            string dir = Ui.TempDir();
            // UseDir points SettingsPath at a temp folder for this block; passing null in the
            // finally block restores the normal location for other tests.
            ClaudeSetup.UseDir(dir);
            try
            {
                string other = "{\"statusLine\":{\"type\":\"command\",\"command\":\"mine.sh\"}}";
                File.WriteAllText(ClaudeSetup.SettingsPath, other);
                Assert.Equal(ClaudeSetup.State.Other, ClaudeSetup.Inspect());
                Assert.False(ClaudeSetup.TryConfigure(out string refused));
                Assert.Equal("すでに別の status-line が設定されています。無断では書き換えません。", refused);
                // After the refusal, the other tool's file must be byte-for-byte unchanged.
                Assert.Equal(other, File.ReadAllText(ClaudeSetup.SettingsPath));

                // A command naming this app's tee script at an old path is classed as OursStale.
                // Configuring then rewrites it to the current command, and the state becomes Ours.
                File.WriteAllText(ClaudeSetup.SettingsPath, "{\"statusLine\":{\"command\":\"powershell -File \\\"D:\\\\old\\\\tools\\\\" + ClaudeSetup.TeeScriptName + "\\\"\"}}");
                Assert.Equal(ClaudeSetup.State.OursStale, ClaudeSetup.Inspect());
                Assert.True(ClaudeSetup.TryConfigure(out _));
                Assert.Equal(ClaudeSetup.State.Ours, ClaudeSetup.Inspect());
            }
            finally
            {
                ClaudeSetup.UseDir(null);
            }
        }
    }
}
