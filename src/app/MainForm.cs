/*
 * Main window of a system load monitor. In normal mode a timer drives TakeSample: the sampler
 * produces a Snapshot, and ApplySample stores it in `current`, feeds the history, list, daily log
 * and overload notification, then invalidates the panels. Every paint handler draws from `current`
 * and `history`: header quota chips, banner, metric cards, category detail with the mascot, or the
 * timeline. Settings are changed by the menus and persisted through SaveSettings. Controls are
 * placed by hand in LayoutHeader, LayoutContent and LayoutAction, and these run again whenever a
 * size or button text changes. Demo mode shows fixed data with no timers, and headless mode takes
 * one synchronous sample without the tray or any persistence.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace PcLoadNavigator
{
    public sealed class MainForm : Form
    {
        /// <summary>
        /// When true, `current` and `history` come from DemoData, no sampler is created, OnLoad
        /// returns before starting timers, chip mouse handling is ignored and SaveSettings does
        /// nothing.
        /// </summary>
        private readonly bool demoMode;
        /// <summary>
        /// When true, OnLoad takes one synchronous sample and the constructor skips the daily log,
        /// history file, tray and startup mascot rotation; settings and window bounds are never
        /// written.
        /// </summary>
        private readonly bool headless;
        /// <summary>
        /// Shared settings object that the menus change directly; changes reach disk only through
        /// SaveSettings or OnFormClosing.
        /// </summary>
        private readonly AppSettings settings;

        /// <summary>
        /// Readonly, but the demo branch of the constructor replaces it with DemoData history; that
        /// assignment is legal only because it happens inside the constructor.
        /// </summary>
        private readonly HistoryStore history = new HistoryStore();
        private readonly QuotaService quota = new QuotaService();
        /// <summary>
        /// A WinForms timer, so SampleTimer_Tick and the synchronous TakeSample it calls run on the
        /// UI thread.
        /// </summary>
        private readonly Timer sampleTimer = new Timer();
        private readonly Timer quotaTimer = new Timer();
        /// <summary>
        /// Stays null in demo mode; TakeSample, TakeSampleAsync, UpdateButtons and BtnKill_Click
        /// all check for null before using it.
        /// </summary>
        private SystemSampler sampler;
        /// <summary>
        /// Starts at MinValue so the first ApplySample after startup saves the history immediately;
        /// after that saves are at least 30 seconds apart.
        /// </summary>
        private DateTime lastHistorySave = DateTime.MinValue;
        private readonly DailyLog dailyLog = new DailyLog();
        /// <summary>
        /// Time of the last sampler.RefreshUpdateLog call; OnLoad sets it, and ApplySample
        /// refreshes again after 10 minutes.
        /// </summary>
        private DateTime lastUpdateLogRead = DateTime.MinValue;
        /// <summary>
        /// Moved forward only when MaybeRefreshQuotaAfterReset actually triggers a refresh.
        /// </summary>
        private DateTime lastQuotaResetCheck = DateTime.MinValue;
        /// <summary>
        /// Latest snapshot; it stays null until the first sample arrives, and every paint method
        /// falls back to placeholder text or zero values while it is null.
        /// </summary>
        private Snapshot current;
        /// <summary>
        /// Sum of sample intervals across consecutive overloaded samples; any sample that is not
        /// overloaded resets it to zero.
        /// </summary>
        private double overloadSeconds;
        /// <summary>
        /// Starts at MinValue so the first qualifying overload can notify at once; later
        /// notifications are at least 20 minutes apart.
        /// </summary>
        private DateTime lastNotification = DateTime.MinValue;
        private bool showTimeline;

        private readonly Panel headerPanel = new Panel();
        private readonly Panel bannerPanel = new Panel();
        private readonly Panel cardsPanel = new Panel();
        private readonly Panel contentPanel = new Panel();
        private readonly CategoryListView listView = new CategoryListView();
        private readonly Panel detailPanel = new Panel();
        private readonly Panel timelinePanel = new Panel();
        private readonly Panel actionPanel = new Panel();
        private readonly Button btnNow = new Button();
        private readonly Button btnTimeline = new Button();
        private readonly Button btnHistory = new Button();
        private readonly Button btnNotify = new Button();
        private readonly Button btnInterval = new Button();
        private readonly Button btnMascot = new Button();
        private readonly Button btnKill = new Button();
        private readonly Label lblKillReason = new Label();
        private readonly ToolTip tips = new ToolTip();
        /// <summary>
        /// Null when BuildTray was not called (demo or headless) or when it failed;
        /// CheckNotification and OnFormClosing test for null.
        /// </summary>
        private NotifyIcon tray;
        private ContextMenuStrip trayMenu;
        private ToolStripMenuItem trayNotifyItem;
        /// <summary>
        /// Tray menu entries for the sampling interval, each holding its seconds value in Tag, so
        /// UpdateButtons can tick the one matching the current setting.
        /// </summary>
        private readonly List<ToolStripMenuItem> trayIntervalItems = new List<ToolStripMenuItem>();
        private Image mascot;
        /// <summary>
        /// Name that MascotLibrary.Load reports for the image actually loaded; it is compared
        /// against file lists when the next mascot is picked and a menu check is set.
        /// </summary>
        private string mascotName = string.Empty;
        private DateTime lastMascotSwitch = DateTime.MinValue;
        private DateTime lastMascotSave = DateTime.MinValue;
        private readonly Random mascotRng = new Random();
        /// <summary>
        /// Number of mascot files found at the last listing; with one or fewer, the mascot button
        /// acts as a plain on/off toggle.
        /// </summary>
        private int mascotChoices;
        /// <summary>
        /// Screen rectangles of the chips drawn by the last HeaderPanel_Paint, indexed like
        /// quota.All; chips that were not drawn hold Rectangle.Empty, so the mouse handlers only
        /// hit chips that are visible.
        /// </summary>
        private readonly Rectangle[] chipBounds = new Rectangle[QuotaService.Count];
        /// <summary>
        /// Index of the chip under the mouse, or -1; used so the tooltip and cursor change only
        /// when the hovered chip changes.
        /// </summary>
        private int hoverChip = -1;
        /// <summary>
        /// Total width of the left button group, written by LayoutHeader and read by MeasureChips,
        /// so LayoutHeader must place those buttons before it measures the chips.
        /// </summary>
        private int leftButtonsWidth;
        /// <summary>
        /// Set in OnShown; until then CaptureWindowBounds ignores the size changes made while the
        /// window is being built and restored.
        /// </summary>
        private bool windowReady;

        /// <summary>
        /// Convenience overload for a normal or demo window that is not headless.
        /// </summary>
        public MainForm(AppSettings appSettings, bool demo) : this(appSettings, demo, false) { }

        public MainForm(AppSettings appSettings, bool demo, bool headlessCapture)
        {
            settings = appSettings;
            demoMode = demo;
            headless = headlessCapture;
            // Categorizer, icons and Theme are prepared first because every Build method and the
            // Theme.S sizes below read Theme fonts, colors and Theme.S.
            Categorizer.Configure(settings);
            CategoryIcons.Reload();
            Theme.Initialize(null);

            // Layout is suspended while properties and child controls are set, then resumed once
            // without an immediate layout pass.
            SuspendLayout();
            AutoScaleMode = AutoScaleMode.None;
            Text = "PC負荷ナビ";
            BackColor = Theme.Background;
            ForeColor = Theme.Text;
            Font = Theme.Base;
            DoubleBuffered = true;
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(Theme.S(1040), Theme.S(720));
            Size = new Size(Theme.S(1280), Theme.S(820));
            // Runs after the default Size and MinimumSize are set, so saved bounds override the
            // default and are clamped to the minimum.
            RestoreWindowBounds();
            TryLoadIcon();

            // If a mascot was loaded, its resolved name is written back to settings so the setting
            // names the file actually shown.
            mascot = MascotLibrary.Load(settings.MascotFile, out mascotName);
            mascotChoices = MascotLibrary.List().Length;
            if (mascotName.Length > 0) settings.MascotFile = mascotName;
            BuildHeader();
            BuildBanner();
            BuildCards();
            BuildContent();
            // Added in reverse visual order, because WinForms docks the last-added control first:
            // header is on top, then banner, then cards, and the Fill content panel takes the
            // rest.
            Controls.Add(contentPanel);
            Controls.Add(cardsPanel);
            Controls.Add(bannerPanel);
            Controls.Add(headerPanel);
            ResumeLayout(false);

            // Demo data is installed here, and no timer is ever started for it because OnLoad
            // returns early in demo mode.
            if (demoMode)
            {
                current = DemoData.Build();
                history = DemoData.BuildHistory();
                listView.SetSnapshot(current);
                // Opens the browser category so demo screenshots show process rows.
                listView.SetExpanded(Categorizer.Browser, true);
                UpdateButtons();
            }
            else
            {
                sampler = new SystemSampler();
                sampler.ConfigureDrives(settings.WriteDrives);
                // The quota cache is read even in headless mode so chips have values without a
                // network refresh.
                quota.LoadCache();
                if (!headless)
                {
                    // The daily log is configured with the interval, retention and drives from
                    // settings, and Cleanup runs once at startup.
                    dailyLog.Configure(settings.LogIntervalSeconds, settings.LogRetentionDays, settings.WriteDrives);
                    dailyLog.Cleanup();
                    history.Load();
                    // The Updated event goes through SafeInvoke, which uses BeginInvoke when it
                    // arrives on a non-UI thread and drops it once the form is disposed.
                    quota.Updated += (s, e) => SafeInvoke(() => headerPanel.Invalidate());
                    BuildTray();
                    // An interval of 0 (labelled as startup only in the mascot menu) means the
                    // rotating modes switch picture once here, at startup.
                    if (settings.MascotMode != MascotPlayMode.Fixed && settings.MascotIntervalMinutes == 0) RotateMascot();
                    lastMascotSwitch = DateTime.Now;
                }
            }

            // Handlers are attached here, but the timers are started only in OnLoad and only in
            // normal mode.
            sampleTimer.Tick += SampleTimer_Tick;
            quotaTimer.Tick += QuotaTimer_Tick;
        }

        /// <summary>
        /// Creates the view tabs and the left button row; their positions come later from
        /// LayoutHeader, and the quota chips are painted directly on the panel.
        /// </summary>
        private void BuildHeader()
        {
            headerPanel.Dock = DockStyle.Top;
            headerPanel.Height = Theme.S(74);
            headerPanel.BackColor = Theme.Surface;
            headerPanel.Paint += HeaderPanel_Paint;

            StyleTab(btnNow, "現在");
            StyleTab(btnTimeline, "タイムライン");
            btnNow.Click += (s, e) => SetView(false);
            btnTimeline.Click += (s, e) => SetView(true);
            headerPanel.Controls.Add(btnNow);
            headerPanel.Controls.Add(btnTimeline);

            StyleButton(btnHistory, "更新履歴");
            StyleButton(btnNotify, "通知停止");
            StyleButton(btnInterval, "確認頻度 5秒");
            StyleButton(btnMascot, "キャラクター表示 ON");
            btnHistory.Click += (s, e) => ShowHistoryDialog();
            btnNotify.Click += (s, e) => ToggleNotifications();
            btnInterval.Click += (s, e) => ShowIntervalMenu();
            btnMascot.Click += (s, e) => ShowMascotMenu();
            headerPanel.Controls.Add(btnHistory);
            headerPanel.Controls.Add(btnNotify);
            headerPanel.Controls.Add(btnInterval);
            headerPanel.Controls.Add(btnMascot);
            // The mascot button is shown only when an image loaded; UpdateButtons applies this
            // rule again after every change.
            btnMascot.Visible = mascot != null;

            // Header layout depends on the panel width, so it reruns on every resize.
            headerPanel.Resize += (s, e) => LayoutHeader();
            headerPanel.MouseClick += HeaderPanel_MouseClick;
            headerPanel.MouseMove += HeaderPanel_MouseMove;
            headerPanel.Cursor = Cursors.Default;
        }

        private void BuildBanner()
        {
            bannerPanel.Dock = DockStyle.Top;
            bannerPanel.Height = Theme.S(80);
            bannerPanel.BackColor = Theme.Background;
            bannerPanel.Paint += BannerPanel_Paint;
        }

        private void BuildCards()
        {
            cardsPanel.Dock = DockStyle.Top;
            cardsPanel.Height = Theme.S(96);
            cardsPanel.BackColor = Theme.Background;
            cardsPanel.Paint += CardsPanel_Paint;
        }

        /// <summary>
        /// The list, detail, action and timeline panels are not docked; LayoutContent sets their
        /// bounds by hand.
        /// </summary>
        private void BuildContent()
        {
            contentPanel.Dock = DockStyle.Fill;
            contentPanel.BackColor = Theme.Background;
            contentPanel.Padding = new Padding(Theme.S(12), 0, Theme.S(12), Theme.S(4));

            listView.Width = Theme.S(500);
            // A new selection changes what the kill button allows and which category the detail
            // panel shows.
            listView.SelectionChanged += (s, e) => { UpdateButtons(); detailPanel.Invalidate(); };
            // Restores the saved sort; any later sort change by the user is written to settings
            // and saved right away.
            listView.SetSort(settings.SortKey, settings.SortDescending);
            listView.SortChanged += (s, e) =>
            {
                settings.SortKey = listView.SortKey;
                settings.SortDescending = listView.SortDescending;
                SaveSettings();
            };

            detailPanel.BackColor = Theme.Background;
            detailPanel.Padding = new Padding(Theme.S(12), 0, 0, 0);
            detailPanel.Paint += DetailPanel_Paint;
            // The detail drawing depends on the panel size, so it is repainted on every resize.
            detailPanel.Resize += (s, e) => detailPanel.Invalidate();

            actionPanel.BackColor = Theme.Background;
            StyleButton(btnKill, "選択プロセスを終了");
            btnKill.Font = Theme.BaseBold;
            btnKill.Click += BtnKill_Click;
            actionPanel.Controls.Add(btnKill);

            // Sized by LayoutAction; UseMnemonic is off so an ampersand in a reason string is
            // shown literally.
            lblKillReason.AutoSize = false;
            lblKillReason.BackColor = Theme.Background;
            lblKillReason.Font = Theme.Small;
            lblKillReason.ForeColor = Theme.TextSub;
            lblKillReason.TextAlign = ContentAlignment.MiddleLeft;
            lblKillReason.UseMnemonic = false;
            actionPanel.Controls.Add(lblKillReason);
            actionPanel.Resize += (s, e) => LayoutAction();

            // Hidden until SetView(true); it covers the same area as the list and detail panels.
            timelinePanel.BackColor = Theme.Background;
            timelinePanel.Visible = false;
            timelinePanel.Paint += TimelinePanel_Paint;

            contentPanel.Controls.Add(actionPanel);
            contentPanel.Controls.Add(detailPanel);
            contentPanel.Controls.Add(listView);
            contentPanel.Controls.Add(timelinePanel);
            contentPanel.Resize += (s, e) => LayoutContent();
        }

        /// <summary>
        /// Builds the tray icon and its menu; if any step throws, tray stays null and the app runs
        /// without one.
        /// </summary>
        private void BuildTray()
        {
            try
            {
                trayMenu = new ContextMenuStrip();
                trayMenu.Font = Theme.Base;
                var openItem = new ToolStripMenuItem("画面を開く");
                openItem.Click += (s, e) => RestoreWindow();
                trayMenu.Items.Add(openItem);
                trayMenu.Items.Add(new ToolStripSeparator());
                // One entry per allowed interval, with the seconds kept in Tag; the click handler
                // reads the value back from the sender, not from the loop variable.
                foreach (int seconds in AppSettings.AllowedIntervals)
                {
                    var item = new ToolStripMenuItem("確認頻度 " + seconds + "秒");
                    item.Tag = seconds;
                    item.Click += (s, e) => { if (s is ToolStripMenuItem m) ApplyInterval((int)m.Tag); };
                    trayIntervalItems.Add(item);
                    trayMenu.Items.Add(item);
                }
                trayMenu.Items.Add(new ToolStripSeparator());
                var refreshQuota = new ToolStripMenuItem("Codex / Claude の残量を取り直す");
                // A refresh is started and the header is invalidated at once; repainting with the
                // fetched values comes from the quota.Updated handler.
                refreshQuota.Click += (s, e) => { quota.RefreshAsync(); headerPanel.Invalidate(); };
                trayMenu.Items.Add(refreshQuota);
                var claudeSetup = new ToolStripMenuItem("Claude 残量の設定...");
                // The window is restored first so the modal dialog has a visible owner.
                claudeSetup.Click += (s, e) => { RestoreWindow(); ShowClaudeSetupDialog(); };
                trayMenu.Items.Add(claudeSetup);
                trayMenu.Items.Add(new ToolStripSeparator());
                trayNotifyItem = new ToolStripMenuItem("通知を停止");
                trayNotifyItem.Click += (s, e) => ToggleNotifications();
                trayMenu.Items.Add(trayNotifyItem);
                trayMenu.Items.Add(new ToolStripSeparator());
                var exitItem = new ToolStripMenuItem("終了");
                exitItem.Click += (s, e) => Close();
                trayMenu.Items.Add(exitItem);

                tray = new NotifyIcon();
                tray.Text = "PC負荷ナビ";
                // Falls back to the system application icon when the form has none.
                tray.Icon = Icon != null ? Icon : SystemIcons.Application;
                tray.ContextMenuStrip = trayMenu;
                tray.Visible = true;
                tray.DoubleClick += (s, e) => RestoreWindow();
            }
            catch (Exception)
            {
                tray = null;
            }
        }

        private void StyleTab(Button b, string text)
        {
            b.Text = text;
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 1;
            b.FlatAppearance.BorderColor = Theme.Border;
            b.BackColor = Theme.Surface;
            b.ForeColor = Theme.Text;
            b.Font = Theme.Base;
            b.UseVisualStyleBackColor = false;
            b.AutoSize = false;
            b.Height = Theme.S(30);
            // Tabs are at least Theme.S(86) wide, or the text width plus Theme.S(26) when that is
            // larger.
            b.Width = Math.Max(Theme.S(86), Theme.Measure(text, Theme.Base).Width + Theme.S(26));
            b.TabStop = true;
        }

        private void StyleButton(Button b, string text)
        {
            b.Text = text;
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 1;
            b.FlatAppearance.BorderColor = Theme.Border;
            b.BackColor = Theme.SurfaceAlt;
            b.ForeColor = Theme.Text;
            b.Font = Theme.Base;
            b.UseVisualStyleBackColor = false;
            b.AutoSize = false;
            b.Height = Theme.S(32);
            // Width is fixed from the text at styling time; FitButton widens it later if the text
            // changes.
            b.Width = Theme.Measure(text, Theme.Base).Width + Theme.S(28);
        }

        // AutoSize を切っているのでテキストに合わせて広げる
        private static void FitButton(Button b)
        {
            // Only ever widens the button. LayoutHeader calls it before scaling, so each layout
            // pass starts again from the full text width and earlier shrinking does not build up.
            int need = Theme.Measure(b.Text, b.Font).Width + Theme.S(28);
            if (b.Width < need) b.Width = need;
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            LayoutHeader();
            LayoutContent();
            LayoutAction();
            // The true argument also invalidates the children, whose painting depends on the new
            // sizes.
            Invalidate(true);
        }

        /// <summary>
        /// Returns the pixel width of the largest number of visible quota chips that fit between
        /// the left buttons and the view tabs, and passes that number out through count.
        /// </summary>
        private int MeasureChips(out int count)
        {
            count = 0;
            bool[] visible = ChipVisibility();
            int need = 0;
            for (int i = 0; i < visible.Length; i++) if (visible[i]) need++;
            // No visible chips gives zero width and a count of zero, so LayoutHeader adds no chip
            // gap.
            if (need == 0) return 0;
            int left = Theme.S(16), gap = Theme.S(6);
            int buttonsWidth = btnNow.Width + Theme.S(8) + btnTimeline.Width;
            // Uses leftButtonsWidth from the current or last LayoutHeader pass, so chip space
            // shrinks when the left buttons are wide.
            int avail = headerPanel.Width - left * 2 - leftButtonsWidth - Theme.S(12) - buttonsWidth - Theme.S(12);
            int chipW = Theme.S(206);
            // Tries every visible chip first and drops one at a time. For example, with three
            // visible but room for only two, count becomes 2 and the width is 2 × chipW + gap.
            for (int n = need; n >= 1; n--)
            {
                int width = n * chipW + (n - 1) * gap;
                if (width <= avail) { count = n; return width; }
            }
            return 0;
        }

        /// <summary>
        /// Lays out the header: the left button group starts at the padding edge and is shrunk in
        /// proportion when the header is too narrow, then the view tabs sit just left of the chip
        /// area without overlapping the left group.
        /// </summary>
        private void LayoutHeader()
        {
            int pad = Theme.S(16), gap = Theme.S(8);
            // Vertically centres the button row within the header.
            int y = (headerPanel.Height - btnTimeline.Height) / 2;

            FitButton(btnHistory);
            FitButton(btnNotify);
            FitButton(btnInterval);
            FitButton(btnMascot);
            var left = new List<Button>();
            left.Add(btnHistory);
            left.Add(btnNotify);
            left.Add(btnInterval);
            // The mascot button takes part in the layout only when it is visible.
            if (btnMascot.Visible) left.Add(btnMascot);
            int buttonsWidth = btnNow.Width + gap + btnTimeline.Width;
            int leftGap = gap * Math.Max(0, left.Count - 1);
            int leftNeed = leftGap;
            for (int i = 0; i < left.Count; i++) leftNeed += left[i].Width;
            int leftAvail = headerPanel.Width - pad * 2 - buttonsWidth - Theme.S(12);
            // Shrinks only when there is room left beyond the gaps. Example: buttons totalling 400
            // px with 24 px of gaps give leftNeed 424; with leftAvail 324, f = 300 / 400 = 0.75
            // and each button gets 75% of its width.
            if (leftNeed > leftAvail && leftAvail > leftGap)
            {
                double f = (double)(leftAvail - leftGap) / Math.Max(1, leftNeed - leftGap);
                leftNeed = leftGap;
                for (int i = 0; i < left.Count; i++)
                {
                    // Each button keeps at least Theme.S(56), so the scaled total can still exceed
                    // leftAvail; leftNeed is recomputed from the actual widths.
                    left[i].Width = Math.Max(Theme.S(56), (int)(left[i].Width * f));
                    leftNeed += left[i].Width;
                }
            }
            int fx = pad;
            for (int i = 0; i < left.Count; i++)
            {
                left[i].Location = new Point(fx, y);
                fx += left[i].Width + gap;
            }
            // Saved before MeasureChips is called on the next line, which reads it.
            leftButtonsWidth = leftNeed;

            int chipTotal;
            int chipsWidth = MeasureChips(out chipTotal);
            // With no chips, the chip area and its Theme.S(12) gap collapse, and the tabs move to
            // the right edge.
            int chipsLeft = headerPanel.Width - pad - chipsWidth - (chipsWidth > 0 ? Theme.S(12) : 0);
            int safeMin = pad + leftNeed + Theme.S(12);
            // The timeline tab goes right before the chips, but it is pushed right when that would
            // put the Now tab over the left buttons.
            btnTimeline.Location = new Point(Math.Max(safeMin + btnNow.Width + gap, chipsLeft - btnTimeline.Width), y);
            // The Now tab sits one gap left of the timeline tab and never at a negative x.
            btnNow.Location = new Point(Math.Max(0, btnTimeline.Left - gap - btnNow.Width), y);
        }

        /// <summary>
        /// Splits the padded content area: the action row across the top, then the list (about 46%
        /// of the width, clamped) and the detail panel taking the remaining width; the timeline
        /// overlays the whole area.
        /// </summary>
        private void LayoutContent()
        {
            Padding pad = contentPanel.Padding;
            int left = pad.Left, top = pad.Top;
            int availW = Math.Max(0, contentPanel.ClientSize.Width - pad.Horizontal);
            int availH = Math.Max(0, contentPanel.ClientSize.Height - pad.Vertical);

            int listW = (int)Math.Round(availW * 0.46);
            int detailMin = Theme.S(440);
            int detailMax = Math.Max(detailMin, availW - Theme.S(420));
            // The list is clamped to [Theme.S(440), availW − Theme.S(420)]; detailMax is never
            // below detailMin, so the lower bound wins when the window is narrow.
            if (listW < detailMin) listW = detailMin;
            if (listW > detailMax) listW = detailMax;
            // A list still wider than the whole area is cut to availW, but not below Theme.S(200).
            if (listW > availW) listW = Math.Max(Theme.S(200), availW);

            // The action row takes no height when it is hidden (timeline view), so the list and
            // detail move up to the top padding.
            int actionH = actionPanel.Visible ? Theme.S(38) : 0;
            int actionGap = actionPanel.Visible ? Theme.S(4) : 0;
            actionPanel.Bounds = new Rectangle(left, top, availW, Math.Max(0, actionH));

            int y = top + actionH + actionGap;
            int h = Math.Max(0, availH - actionH - actionGap);
            listView.Bounds = new Rectangle(left, y, listW, h);
            detailPanel.Bounds = new Rectangle(left + listW, y, Math.Max(0, availW - listW), h);
            // The timeline uses the full area including the action row; in timeline view the other
            // panels are hidden.
            timelinePanel.Bounds = new Rectangle(left, top, availW, availH);
        }

        /// <summary>
        /// Places the kill button at the left, vertically centred, and gives the reason label
        /// everything to its right, at least Theme.S(80).
        /// </summary>
        private void LayoutAction()
        {
            int gap = Theme.S(12);
            // Button text changes between the two kill labels, so the width is refitted before
            // positions are computed.
            FitButton(btnKill);
            Size cs = actionPanel.ClientSize;
            int h = cs.Height;
            btnKill.Location = new Point(0, Math.Max(0, (h - btnKill.Height) / 2));
            int reasonLeft = btnKill.Right + gap;
            int reasonWidth = Math.Max(Theme.S(80), actionPanel.ClientSize.Width - reasonLeft);
            lblKillReason.Bounds = new Rectangle(reasonLeft, 0, reasonWidth, h);
        }

        /// <summary>
        /// Paints the header's bottom border and the quota chips, filling chipBounds for the mouse
        /// handlers.
        /// </summary>
        private void HeaderPanel_Paint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (Pen pen = new Pen(Theme.Border))
                g.DrawLine(pen, 0, headerPanel.Height - 1, headerPanel.Width, headerPanel.Height - 1);
            int pad = Theme.S(16);
            QuotaInfo[] all = quota.All;
            bool[] visible = ChipVisibility();
            int n;
            // Uses the same count as LayoutHeader, so the chips fill exactly the space the tabs
            // were moved clear of.
            MeasureChips(out n);
            int chipW = Theme.S(206), chipH = Theme.S(60);
            int x = headerPanel.Width - pad - chipW, y = (headerPanel.Height - chipH) / 2;
            // Cleared on every paint so chips that no longer fit stop reacting to clicks and
            // hovers.
            for (int i = 0; i < chipBounds.Length; i++) chipBounds[i] = Rectangle.Empty;
            int shown = 0;
            // Walks from the last quota backwards while x moves left, so the highest-index visible
            // quota is rightmost; lower indexes are dropped first when space runs out.
            for (int i = all.Length - 1; i >= 0 && shown < n; i--)
            {
                // Guards against a visibility array shorter than the quota list.
                if (i >= visible.Length || !visible[i]) continue;
                var r = new Rectangle(x, y, chipW, chipH);
                chipBounds[i] = r;
                DrawQuotaChip(g, r, all[i]);
                x -= chipW + Theme.S(6);
                shown++;
            }
        }

        /// <summary>
        /// Marks which quotas have usable data and lets QuotaService.ChipVisibility choose the
        /// visible chips from the chip mode and the installed state; demo mode forces the Always
        /// mode.
        /// </summary>
        private bool[] ChipVisibility()
        {
            QuotaInfo[] all = quota.All;
            bool[] available = new bool[all.Length];
            for (int i = 0; i < all.Length; i++) available[i] = all[i] != null && all[i].Available;
            QuotaChipMode mode = demoMode ? QuotaChipMode.Always : settings.QuotaChips;
            return QuotaService.ChipVisibility(mode, available, quota.Installed);
        }

        /// <summary>
        /// A click on a drawn chip starts a quota refresh, except that an unavailable chip at
        /// QuotaService.ClaudeIndex opens ShowClaudeSetupDialog; demo and headless ignore clicks.
        /// </summary>
        private void HeaderPanel_MouseClick(object sender, MouseEventArgs e)
        {
            if (demoMode || headless) return;
            QuotaInfo[] all = quota.All;
            for (int i = 0; i < chipBounds.Length; i++)
            {
                if (chipBounds[i].Width <= 0 || !chipBounds[i].Contains(e.Location)) continue;
                // Counts as unavailable when the list is too short, the entry is null or its
                // Available flag is false.
                bool claudeLost = i == QuotaService.ClaudeIndex && (all.Length <= i || all[i] == null || !all[i].Available);
                if (claudeLost) { ShowClaudeSetupDialog(); return; }
                // The call takes no index, so a click on any chip asks quota.RefreshAsync for a
                // refresh.
                quota.RefreshAsync();
                headerPanel.Invalidate();
                return;
            }
        }

        /// <summary>
        /// Draws one chip: a label, up to two remaining-percent lines or a message, and a gauge for
        /// the window with the least remaining.
        /// </summary>
        private void DrawQuotaChip(Graphics g, Rectangle r, QuotaInfo q)
        {
            // A negative percent marks a window without a value, so a chip is drawable only if at
            // least one window has a value of zero or more.
            bool ok = q != null && q.Available && (q.PrimaryRemainingPercent >= 0 || q.SecondaryRemainingPercent >= 0);
            double most = -1;
            if (ok)
            {
                most = q.PrimaryRemainingPercent;
                // Keeps the smaller non-negative remaining value. Example: primary 60 and
                // secondary 20 give 20; primary −1 and secondary 30 give 30.
                if (q.SecondaryRemainingPercent >= 0 && (most < 0 || q.SecondaryRemainingPercent < most)) most = q.SecondaryRemainingPercent;
            }
            // GaugeColor receives the used share, so 20% remaining is coloured as 80%; with no
            // value the chip uses the subdued text colour.
            Color accent = most >= 0 ? Theme.GaugeColor(100 - most) : Theme.TextSub;
            Theme.FillRounded(g, r, Theme.S(6), Theme.SurfaceAlt, Theme.Border);
            int pad = Theme.S(8), innerW = r.Width - pad * 2;
            Theme.DrawText(g, q == null ? "-" : q.Label, Theme.Chip, new Rectangle(r.X + pad, r.Y + Theme.S(3), innerW, Theme.S(13)), Theme.TextSub, ContentAlignment.MiddleLeft);
            if (ok)
            {
                // Two fixed rows at Theme.S(17) and Theme.S(33); DrawQuotaLine skips a row whose
                // percent is negative.
                DrawQuotaLine(g, r, pad, innerW, r.Y + Theme.S(17), q.PrimaryWindow, q.PrimaryRemainingPercent, q.PrimaryResetsAt);
                DrawQuotaLine(g, r, pad, innerW, r.Y + Theme.S(33), q.SecondaryWindow, q.SecondaryRemainingPercent, q.SecondaryResetsAt);
            }
            else
            {
                // An unavailable chip shows the service message in place of the percentages.
                string text = q == null ? "-" : q.Message;
                Theme.DrawText(g, text, Theme.SmallBold, new Rectangle(r.X + pad, r.Y + Theme.S(17), innerW, Theme.S(16)), Theme.TextSub, ContentAlignment.MiddleLeft);
            }
            if (most >= 0)
            {
                var bar = new Rectangle(r.X + pad, r.Bottom - Theme.S(9), innerW, Theme.S(3));
                Theme.DrawGauge(g, bar, most, accent);
            }
        }

        /// <summary>
        /// Draws one "window remaining %" line, with an optional reset time aligned to the right.
        /// </summary>
        private static void DrawQuotaLine(Graphics g, Rectangle r, int pad, int innerW, int y, string window, double remaining, DateTime resetsAt)
        {
            if (remaining < 0) return;
            Color c = Theme.GaugeColor(100 - remaining);
            // An empty or null window name falls back to a generic label.
            string w = (window == null || window.Length == 0) ? "残量" : window;
            string pct = w + " 残り" + remaining.ToString("0") + "%";
            string reset = Fmt.ResetAt(resetsAt, DateTime.Now);
            // The reset text takes at most half the inner width; the percent text gets the rest
            // but never less than Theme.S(20).
            int resetW = reset.Length > 0 ? Math.Min(innerW / 2, Theme.Measure(reset, Theme.Chip).Width + Theme.S(2)) : 0;
            Theme.DrawText(g, pct, Theme.SmallBold, new Rectangle(r.X + pad, y, Math.Max(Theme.S(20), innerW - resetW), Theme.S(15)), c, ContentAlignment.MiddleLeft);
            if (resetW > 0) Theme.DrawText(g, reset, Theme.Chip, new Rectangle(r.Right - pad - resetW, y, resetW, Theme.S(15)), Theme.TextSub, ContentAlignment.MiddleRight);
        }

        /// <summary>
        /// Builds the multi-line hover text for a chip; the last line names the same action
        /// HeaderPanel_MouseClick takes for that chip.
        /// </summary>
        private string QuotaTooltip(int index)
        {
            QuotaInfo[] all = quota.All;
            // An out-of-range index or a null entry gives an empty tooltip.
            if (index < 0 || index >= all.Length || all[index] == null) return string.Empty;
            QuotaInfo q = all[index];
            bool isClaude = index == QuotaService.ClaudeIndex;
            var lines = new List<string>();
            lines.Add(q.Label);
            if (!q.Available)
            {
                // Uses the service message, or a generic "cannot get" text when the message is
                // empty.
                lines.Add(q.Message.Length > 0 ? q.Message : "取得できません");
                lines.Add(isClaude ? "クリックで設定画面を開きます" : "クリックで取り直します");
                return string.Join("\r\n", lines.ToArray());
            }
            DateTime now = DateTime.Now;
            AppendQuotaWindow(lines, q.PrimaryWindow, q.PrimaryRemainingPercent, q.PrimaryResetsAt, now);
            AppendQuotaWindow(lines, q.SecondaryWindow, q.SecondaryRemainingPercent, q.SecondaryResetsAt, now);
            // MinValue marks data never fetched, so no last-fetched line is added.
            if (q.UpdatedAt != DateTime.MinValue) lines.Add("最終取得 " + Fmt.Time(q.UpdatedAt));
            lines.Add("クリックで取り直します");
            return string.Join("\r\n", lines.ToArray());
        }

        /// <summary>
        /// Appends one tooltip line per window with a value; the recovery time and the time left
        /// are added only when ResetAt gives a non-empty text.
        /// </summary>
        private static void AppendQuotaWindow(List<string> lines, string window, double remaining, DateTime resets, DateTime now)
        {
            // Windows with a negative percent have no value and add no line.
            if (remaining < 0) return;
            string w = window.Length > 0 ? window : "利用枠";
            string line = w + ": 残り " + remaining.ToString("0") + "%";
            string at = Fmt.ResetAt(resets, now);
            if (at.Length > 0) line += " ・ " + at + " に回復 (" + Fmt.ResetIn(resets, now) + ")";
            lines.Add(line);
        }

        /// <summary>
        /// Tracks which chip is under the mouse and updates the cursor and tooltip only when that
        /// changes, so the tooltip is not reset on every small movement.
        /// </summary>
        private void HeaderPanel_MouseMove(object sender, MouseEventArgs e)
        {
            if (demoMode || headless) return;
            int hit = -1;
            for (int i = 0; i < chipBounds.Length; i++)
            {
                if (chipBounds[i].Width > 0 && chipBounds[i].Contains(e.Location)) { hit = i; break; }
            }
            if (hit == hoverChip) return;
            hoverChip = hit;
            headerPanel.Cursor = hit >= 0 ? Cursors.Hand : Cursors.Default;
            try
            {
                // Moving off all chips clears the tooltip with an empty string; any exception from
                // the tooltip is ignored.
                tips.SetToolTip(headerPanel, hit < 0 ? string.Empty : QuotaTooltip(hit));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Paints the status banner: a coloured stripe, headline and detail text from Analyzer,
        /// plus the update time and sampling interval on the right.
        /// </summary>
        private void BannerPanel_Paint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int pad = Theme.S(12);
            var inner = new Rectangle(pad, Theme.S(8), bannerPanel.Width - pad * 2, bannerPanel.Height - Theme.S(14));
            // Nothing is drawn when the panel is too small for the inset box.
            if (inner.Width <= 0 || inner.Height <= 0) return;
            // Before the first sample the accent is Info, and a calm snapshot uses Stable.
            // Otherwise it uses the main cause's level, or Medium when there is no main cause.
            Color accent = current == null ? Theme.Info : (current.Calm ? Theme.Stable : Theme.LevelColor(current.MainCause == null ? LoadLevel.Medium : current.MainCause.Level));
            Theme.FillRounded(g, inner, Theme.S(8), Theme.Surface, Theme.Border);
            using (var stripe = new SolidBrush(accent))
                g.FillRectangle(stripe, new Rectangle(inner.X + Theme.S(2), inner.Y + Theme.S(6), Theme.S(5), inner.Height - Theme.S(12)));

            int rightW = Theme.S(150);
            int textX = inner.X + Theme.S(18);
            // The text column keeps at least Theme.S(120) even when the right-hand column would
            // leave less.
            int textW = Math.Max(Theme.S(120), inner.Width - Theme.S(30) - rightW);
            string title = Analyzer.BannerTitle(current);
            Theme.DrawText(g, title, Theme.Headline, new Rectangle(textX, inner.Y + Theme.S(6), textW, Theme.S(26)), accent, ContentAlignment.MiddleLeft);
            Theme.DrawText(g, Analyzer.BannerDetail(current), Theme.Small, new Rectangle(textX, inner.Y + Theme.S(32), textW, Theme.S(20)), Theme.TextSub, ContentAlignment.MiddleLeft);

            string updated = current == null ? "更新: -" : "更新 " + Fmt.Time(current.Time);
            Theme.DrawText(g, updated, Theme.Small, new Rectangle(inner.Right - rightW - Theme.S(12), inner.Y + Theme.S(8), rightW, Theme.S(18)), Theme.TextSub, ContentAlignment.MiddleRight);
            Theme.DrawText(g, "確認頻度 " + settings.SampleIntervalSeconds + "秒", Theme.Small, new Rectangle(inner.Right - rightW - Theme.S(12), inner.Y + Theme.S(28), rightW, Theme.S(18)), Theme.TextSub, ContentAlignment.MiddleRight);
        }

        /// <summary>
        /// Paints three equal metric cards (CPU, memory, disk), plus a fourth for per-drive writes
        /// when PresentDrives finds any.
        /// </summary>
        private void CardsPanel_Paint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int pad = Theme.S(12), gap = Theme.S(10);
            int[] shown = PresentDrives();
            int boxes = shown.Length > 0 ? 4 : 3;
            int cardW = (cardsPanel.Width - pad * 2 - gap * (boxes - 1)) / boxes;
            // A window too narrow for positive card widths paints nothing.
            if (cardW <= 0) return;
            int cardH = cardsPanel.Height - Theme.S(14), top = Theme.S(4);
            // Values read as zero with a "measuring" note until the first snapshot arrives.
            double cpu = current == null ? 0 : current.CpuPercent;
            double mem = current == null ? 0 : current.MemoryPercent;
            double disk = current == null ? 0 : current.DiskPercent;
            string memNote = current == null ? "計測中" : Fmt.Bytes(current.MemoryUsedBytes) + " / " + Fmt.Bytes(current.MemoryTotalBytes) + " 使用中";
            // CPU note bands: 85% and above, 45% up to 85%, and below 45%.
            string cpuNote = current == null ? "計測中" : (cpu >= 85 ? "とても混み合っています" : cpu >= 45 ? "やや混み合っています" : "余裕があります");
            string diskNote = current == null ? "計測中" : ("読み書き " + current.TotalIoMBps.ToString("0.#") + " MB毎秒");
            DrawCard(g, new Rectangle(pad, top, cardW, cardH), "CPU (計算の混み具合)", cpu, cpuNote);
            DrawCard(g, new Rectangle(pad + (cardW + gap), top, cardW, cardH), "物理メモリ (作業机の広さ)", mem, memNote);
            DrawCard(g, new Rectangle(pad + (cardW + gap) * 2, top, cardW, cardH), "ディスク (読み書きの混み具合)", disk, diskNote);
            if (shown.Length > 0) DrawDriveCard(g, new Rectangle(pad + (cardW + gap) * 3, top, cardW, cardH), shown);
        }

        /// <summary>
        /// Returns the slot indexes (0 or 1) of present drives among the first two DriveWrites
        /// entries. The indexes rather than the entries are kept so callers can choose the drive
        /// colour and map slot 0 to WriteA and slot 1 to WriteB in history.
        /// </summary>
        private int[] PresentDrives()
        {
            DriveWrite[] drives = current == null ? null : current.DriveWrites;
            // No snapshot or no drive data gives an empty array, which hides the drive card and
            // the drive chart.
            if (drives == null) return new int[0];
            var present = new List<int>();
            for (int i = 0; i < drives.Length && i < 2; i++)
            {
                if (drives[i] != null && drives[i].Present) present.Add(i);
            }
            return present.ToArray();
        }

        /// <summary>
        /// Draws one row per present drive with a colour dot, the name and the write rate. It is
        /// called only when PresentDrives returned entries, which means `current` is not null.
        /// </summary>
        private void DrawDriveCard(Graphics g, Rectangle r, int[] shown)
        {
            Theme.FillRounded(g, r, Theme.S(8), Theme.Surface, Theme.Border);
            int pad = Theme.S(12);
            Theme.DrawText(g, "ドライブ別の書込", Theme.Small, new Rectangle(r.X + pad, r.Y + Theme.S(8), r.Width - pad * 2, Theme.S(18)), Theme.TextSub, ContentAlignment.MiddleLeft);
            DriveWrite[] drives = current.DriveWrites;
            int rowH = Theme.S(24);
            int y0 = r.Y + Theme.S(28);
            for (int k = 0; k < shown.Length; k++)
            {
                int i = shown[k];
                DriveWrite d = drives[i];
                var row = new Rectangle(r.X + pad, y0 + rowH * k, r.Width - pad * 2, rowH);
                using (var dot = new SolidBrush(Theme.DriveColor(i)))
                    g.FillRectangle(dot, new Rectangle(row.X, row.Y + Theme.S(7), Theme.S(10), Theme.S(10)));
                Theme.DrawText(g, d.Name, Theme.SmallBold, new Rectangle(row.X + Theme.S(15), row.Y, Theme.S(26), row.Height), Theme.Text, ContentAlignment.MiddleLeft);
                string valueText = d.Available ? Fmt.MBpsExact(d.WriteMBps) : "-";
                // Rates below 0.05 MB/s, or unavailable rates, are drawn subdued; otherwise the
                // colour reflects the rate as a percentage of DiskMeter.ReferenceMBps.
                Color c = d.Available && d.WriteMBps >= 0.05 ? Theme.GaugeColor(d.WriteMBps / DiskMeter.ReferenceMBps * 100.0) : Theme.TextSub;
                Theme.DrawText(g, valueText, Theme.BaseBold, new Rectangle(row.X + Theme.S(41), row.Y, row.Width - Theme.S(41), row.Height), c, ContentAlignment.MiddleLeft);
            }
        }

        /// <summary>
        /// Draws a metric card: title, the percentage to one decimal, a gauge and a note line, all
        /// coloured by GaugeColor(percent).
        /// </summary>
        private void DrawCard(Graphics g, Rectangle r, string title, double percent, string note)
        {
            Theme.FillRounded(g, r, Theme.S(8), Theme.Surface, Theme.Border);
            int pad = Theme.S(12);
            Color c = Theme.GaugeColor(percent);
            Theme.DrawText(g, title, Theme.Small, new Rectangle(r.X + pad, r.Y + Theme.S(8), r.Width - pad * 2, Theme.S(18)), Theme.TextSub, ContentAlignment.MiddleLeft);
            Theme.DrawText(g, percent.ToString("0.0") + " %", Theme.Title, new Rectangle(r.X + pad, r.Y + Theme.S(24), r.Width - pad * 2, Theme.S(28)), c, ContentAlignment.MiddleLeft);
            Theme.DrawGauge(g, new Rectangle(r.X + pad, r.Y + Theme.S(56), r.Width - pad * 2, Theme.S(6)), percent, c);
            Theme.DrawText(g, note, Theme.Small, new Rectangle(r.X + pad, r.Y + Theme.S(64), r.Width - pad * 2, Theme.S(18)), Theme.TextSub, ContentAlignment.MiddleLeft);
        }

        /// <summary>
        /// Paints the detail of the focused category: icon, name, level badge, description, three
        /// text sections and the mascot on the right.
        /// </summary>
        private void DetailPanel_Paint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int pad = Theme.S(12);
            var inner = new Rectangle(
                detailPanel.Padding.Left,
                Theme.S(2),
                detailPanel.ClientSize.Width - detailPanel.Padding.Left,
                detailPanel.ClientSize.Height - Theme.S(8));
            // Panels at or below Theme.S(40) in either direction paint nothing.
            if (inner.Width <= Theme.S(40) || inner.Height <= Theme.S(40)) return;
            Theme.FillRounded(g, inner, Theme.S(8), Theme.Surface, Theme.Border);

            // The list's focused category indexes both the snapshot and the Categorizer fallback
            // tables used when no snapshot exists yet.
            int selected = listView.FocusedCategory;
            CategoryInfo cat = current == null ? null : current.Categories[selected];

            int left = inner.X + pad, width = inner.Width - pad * 2;
            int y = inner.Y + Theme.S(12);

            int iconExtra = 0;
            Image icon = CategoryIcons.Get(selected);
            // The icon is fitted into a Theme.S(40) square with its aspect ratio kept, and the
            // text moves right by its width plus Theme.S(10).
            if (icon != null && icon.Width > 0 && icon.Height > 0)
            {
                int iconSize = Theme.S(40);
                double scale = Math.Min((double)iconSize / icon.Width, (double)iconSize / icon.Height);
                int iw = Math.Max(1, (int)(icon.Width * scale)), ih = Math.Max(1, (int)(icon.Height * scale));
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(icon, new Rectangle(left, y, iw, ih));
                iconExtra = iw + Theme.S(10);
            }

            int textX = left + iconExtra, textW = width - iconExtra;
            string name = cat != null && !string.IsNullOrEmpty(cat.Name) ? cat.Name : Categorizer.Names[selected];
            string desc = cat != null && !string.IsNullOrEmpty(cat.Description) ? cat.Description : Categorizer.Descriptions[selected];
            // The name area stops Theme.S(110) short of the right edge to leave room for the level
            // badge.
            Theme.DrawText(g, name, Theme.Headline, new Rectangle(textX, y, textW - Theme.S(110), Theme.S(26)), Theme.Text, ContentAlignment.MiddleLeft);
            // Without a snapshot the badge shows the Low level.
            LoadLevel level = cat == null ? LoadLevel.Low : cat.Level;
            string badge = Analyzer.LevelText(level);
            int badgeW = Theme.Measure(badge, Theme.SmallBold).Width + Theme.S(20), badgeH = Theme.S(22);
            var br = new Rectangle(inner.Right - pad - badgeW, y + Theme.S(2), badgeW, badgeH);
            Theme.FillRounded(g, br, Theme.S(11), Theme.LevelColor(level), Color.Empty);
            Theme.DrawText(g, badge, Theme.SmallBold, br, Color.White, ContentAlignment.MiddleCenter);
            y += Theme.S(30);
            Theme.DrawText(g, desc, Theme.Small, new Rectangle(textX, y, textW, Theme.S(18)), Theme.TextSub, ContentAlignment.MiddleLeft);
            y += Theme.S(24);

            int bottomMax = inner.Bottom - Theme.S(12);
            int mascotW = 0;
            // The mascot column is up to Theme.S(150) wide, or a third of the width when that is
            // less; it is zero when the mascot is off or missing.
            if (settings.ShowMascot && mascot != null) mascotW = Math.Min(Theme.S(150), Math.Max(0, width / 3));
            // The text body keeps at least Theme.S(160) even if it then runs under the mascot.
            int bodyW = Math.Max(Theme.S(160), width - mascotW - (mascotW > 0 ? Theme.S(12) : 0));

            string rec = Analyzer.Recommendation(cat);
            // Reserves bottom space for the recommendation: its heading, a gap and its wrapped
            // height plus Theme.S(4), capped at Theme.S(76).
            int cHead = Theme.S(20) + Theme.S(12)
                + Math.Min(Theme.MeasureWrapped(rec, Theme.Base, bodyW).Height + Theme.S(4), Theme.S(76));
            // The first two sections stop at recLimit so the recommendation keeps its reserved
            // space, but they always get at least Theme.S(60) below the current y.
            int recLimit = Math.Max(y + Theme.S(60), bottomMax - cHead);

            y = DrawSection(g, "現在の動き", Analyzer.CurrentActivity(cat), left, y, bodyW, recLimit);
            y = DrawSection(g, "判断材料", Analyzer.Evidence(cat, current), left, y, bodyW, recLimit);
            // The recommendation may run to the true bottom limit.
            DrawSection(g, "おすすめ", rec, left, y, bodyW, bottomMax);

            if (mascotW > 0)
            {
                // The mascot area starts Theme.S(60) below the panel top and ends at the same
                // bottom limit as the text.
                int area = Math.Max(0, bottomMax - (inner.Y + Theme.S(60)));
                var mr = new Rectangle(inner.Right - pad - mascotW, inner.Y + Theme.S(60), mascotW, area);
                DrawMascot(g, mr);
            }
        }

        /// <summary>
        /// Draws a labelled wrapped text block and returns the y for the next section. When fewer
        /// than Theme.S(30) remain above the limit it draws nothing and returns y unchanged.
        /// </summary>
        private int DrawSection(Graphics g, string label, string body, int x, int y, int width, int bottomLimit)
        {
            if (y > bottomLimit - Theme.S(30)) return y;
            Theme.DrawText(g, label, Theme.SmallBold, new Rectangle(x, y, width, Theme.S(18)), Theme.Info, ContentAlignment.MiddleLeft);
            y += Theme.S(20);
            Size need = Theme.MeasureWrapped(body, Theme.Base, width);
            int available = Math.Max(Theme.S(18), bottomLimit - y);
            // A body that does not fit is cut to whole lines. Example: need 100, available 50,
            // line height 18 gives 50 / 18 = 2 lines, so 36 px are drawn.
            int bodyH = Math.Min(need.Height + Theme.S(4), available);
            // The height of one wrapped character serves as the line height.
            int lineH = Theme.MeasureWrapped("あ", Theme.Base, width).Height;
            if (lineH > 0 && bodyH < need.Height)
            {
                int lines = bodyH / lineH;
                if (lines < 1) lines = 1;
                bodyH = lines * lineH;
            }
            Theme.DrawWrapped(g, body, Theme.Base, new Rectangle(x, y, width, bodyH), Theme.Text);
            return y + bodyH + Theme.S(12);
        }

        /// <summary>
        /// Fits the mascot into the area with its aspect ratio kept, no more than 1.5 times its
        /// size, centred horizontally and resting on the bottom edge.
        /// </summary>
        private void DrawMascot(Graphics g, Rectangle area)
        {
            if (mascot == null || area.Width <= 0 || area.Height <= 0) return;
            double scale = Math.Min((double)area.Width / mascot.Width, (double)area.Height / mascot.Height);
            if (scale <= 0) return;
            if (scale > 1.5) scale = 1.5;
            int w = (int)(mascot.Width * scale), h = (int)(mascot.Height * scale);
            int x = area.X + (area.Width - w) / 2, y = area.Bottom - h;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.DrawImage(mascot, new Rectangle(x, y, w, h));
        }

        /// <summary>
        /// Paints the timeline view: category-coloured load bars over the display span, an optional
        /// per-drive write chart and a wrapping legend.
        /// </summary>
        private void TimelinePanel_Paint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int pad = Theme.S(12);
            var inner = new Rectangle(pad, Theme.S(2), timelinePanel.Width - pad * 2, timelinePanel.Height - Theme.S(10));
            // Nothing is drawn when the panel is narrower than Theme.S(60) or shorter than
            // Theme.S(80).
            if (inner.Width <= Theme.S(60) || inner.Height <= Theme.S(80)) return;
            Theme.FillRounded(g, inner, Theme.S(8), Theme.Surface, Theme.Border);

            HistoryPoint[] all = history.Snapshot();
            // The span ends at the newest history point rather than the clock, so history loaded
            // from disk still shows even if it is old; with no history it ends now.
            DateTime end = all.Length > 0 ? all[all.Length - 1].Time : DateTime.Now;
            HistoryPoint[] points = history.Recent(HistoryStore.DisplaySpan, end);

            Theme.DrawText(g, "直近 30 分の主原因と負荷段階", Theme.Headline, new Rectangle(inner.X + Theme.S(14), inner.Y + Theme.S(10), inner.Width - Theme.S(28), Theme.S(26)), Theme.Text, ContentAlignment.MiddleLeft);
            Theme.DrawText(g, points.Length + " 件を表示 (履歴は最大 4000 点・直近 2 時間を保持)", Theme.Small, new Rectangle(inner.X + Theme.S(14), inner.Y + Theme.S(36), inner.Width - Theme.S(28), Theme.S(18)), Theme.TextSub, ContentAlignment.MiddleLeft);

            int[] shown = PresentDrives();
            bool hasDisk = shown.Length > 0;
            int diskH = hasDisk ? Theme.S(122) : 0;
            // The bar chart gives up height for the header, labels and legend, and for the drive
            // chart when present, but keeps at least Theme.S(70).
            var chart = new Rectangle(inner.X + Theme.S(14), inner.Y + Theme.S(62), inner.Width - Theme.S(28), Math.Max(Theme.S(70), inner.Height - Theme.S(170) - diskH));
            using (var bg = new SolidBrush(Theme.SurfaceAlt)) g.FillRectangle(bg, chart);
            using (var pen = new Pen(Theme.Border)) g.DrawRectangle(pen, chart);

            if (points.Length == 0)
            {
                Theme.DrawText(g, "履歴がまだありません。しばらく計測を続けてください。", Theme.Base, chart, Theme.TextSub, ContentAlignment.MiddleCenter);
                return;
            }
            DateTime start = end - HistoryStore.DisplaySpan;
            double span = HistoryStore.DisplaySpan.TotalSeconds;
            // Bars share the chart width equally with at least 1 px each, and they may overlap
            // when points are uneven in time.
            int barW = Math.Max(1, chart.Width / Math.Max(1, points.Length));
            for (int i = 0; i < points.Length; i++)
            {
                HistoryPoint p = points[i];
                double frac = (p.Time - start).TotalSeconds / span;
                // Time maps linearly onto the width minus one bar, so a point exactly at `end`
                // still draws fully inside the chart.
                int x = chart.X + (int)(frac * (chart.Width - barW));
                // Height uses the largest of CPU, disk and half of memory, capped at 100. Example:
                // CPU 30, disk 10, memory 80 gives 40, so the bar is 40% of the chart height.
                int h = (int)(chart.Height * Math.Min(100, Math.Max(p.Cpu, Math.Max(p.Disk, p.Memory * 0.5))) / 100.0);
                var bar = new Rectangle(x, chart.Bottom - h, barW, h);
                // An out-of-range category index is drawn with the OtherApps colour.
                Color col = Theme.CategoryColors[p.Category < 0 || p.Category >= Categorizer.Count ? Categorizer.OtherApps : p.Category];
                // Opacity encodes the level: High 255, Medium 190, anything else 120.
                int alpha = p.Level == LoadLevel.High ? 255 : p.Level == LoadLevel.Medium ? 190 : 120;
                using (var b = new SolidBrush(Color.FromArgb(alpha, col))) g.FillRectangle(b, bar);
            }
            using (var grid = new Pen(Theme.Border))
            {
                // Quarter grid lines are drawn after the bars, so they stay visible over them.
                for (int line = 1; line < 4; line++)
                {
                    int gy = chart.Y + chart.Height * line / 4;
                    g.DrawLine(grid, chart.X, gy, chart.Right, gy);
                }
            }
            Theme.DrawText(g, start.ToString("HH:mm"), Theme.Small, new Rectangle(chart.X, chart.Bottom + Theme.S(2), Theme.S(80), Theme.S(16)), Theme.TextSub, ContentAlignment.MiddleLeft);
            Theme.DrawText(g, end.ToString("HH:mm"), Theme.Small, new Rectangle(chart.Right - Theme.S(80), chart.Bottom + Theme.S(2), Theme.S(80), Theme.S(16)), Theme.TextSub, ContentAlignment.MiddleRight);

            // The legend goes below the time labels, or below the drive chart when one is drawn.
            int legendTop = chart.Bottom + Theme.S(26);
            if (hasDisk)
            {
                var diskArea = new Rectangle(chart.X, chart.Bottom + Theme.S(42), chart.Width, Theme.S(64));
                DrawDriveWriteChart(g, diskArea, points, start, span, shown);
                legendTop = diskArea.Bottom + Theme.S(24);
            }

            int lx = chart.X, ly = legendTop;
            // Legend entries flow left to right and wrap to a new row; drawing stops at the first
            // entry that would pass the panel bottom.
            for (int i = 0; i < Categorizer.Count; i++)
            {
                // Uses the snapshot's category name when there is one, otherwise the Categorizer
                // default.
                string lname = current != null && current.Categories != null && !string.IsNullOrEmpty(current.Categories[i].Name) ? current.Categories[i].Name : Categorizer.Names[i];
                int lw = Theme.Measure(lname, Theme.Small).Width + Theme.S(26);
                if (lx + lw > chart.Right) { lx = chart.X; ly += Theme.S(22); }
                if (ly + Theme.S(18) > inner.Bottom - Theme.S(6)) break;
                using (var b = new SolidBrush(Theme.CategoryColors[i])) g.FillRectangle(b, new Rectangle(lx, ly + Theme.S(4), Theme.S(12), Theme.S(12)));
                Theme.DrawText(g, lname, Theme.Small, new Rectangle(lx + Theme.S(16), ly, lw - Theme.S(16), Theme.S(20)), Theme.TextSub, ContentAlignment.MiddleLeft);
                lx += lw + Theme.S(6);
            }
            if (hasDisk)
            {
                for (int k = 0; k < shown.Length; k++)
                {
                    int i = shown[k];
                    string dname = current.DriveWrites[i].Name + " 書込";
                    int dw = Theme.Measure(dname, Theme.Small).Width + Theme.S(26);
                    if (lx + dw > chart.Right) { lx = chart.X; ly += Theme.S(22); }
                    // Returns from the whole paint method, since the drive entries are the last
                    // thing drawn.
                    if (ly + Theme.S(18) > inner.Bottom - Theme.S(6)) return;
                    using (var pen = new Pen(Theme.DriveColor(i), Theme.S(3))) g.DrawLine(pen, lx, ly + Theme.S(10), lx + Theme.S(12), ly + Theme.S(10));
                    Theme.DrawText(g, dname, Theme.Small, new Rectangle(lx + Theme.S(16), ly, dw - Theme.S(16), Theme.S(20)), Theme.TextSub, ContentAlignment.MiddleLeft);
                    lx += dw + Theme.S(6);
                }
            }
        }

        /// <summary>
        /// Draws one write-rate polyline per present drive, scaled to a rounded-up maximum over all
        /// the points shown.
        /// </summary>
        private void DrawDriveWriteChart(Graphics g, Rectangle chart, HistoryPoint[] points, DateTime start, double span, int[] shown)
        {
            double max = 0;
            for (int i = 0; i < points.Length; i++)
                for (int k = 0; k < shown.Length; k++)
                {
                    // Slot 0 reads WriteA and any other slot reads WriteB, matching PresentDrives,
                    // which returns only 0 or 1.
                    double v = shown[k] == 0 ? points[i].WriteA : points[i].WriteB;
                    if (v > max) max = v;
                }
            // NiceCeiling never returns less than 1, so the v / max division below cannot divide
            // by zero and quiet periods show a 1 MB/s scale.
            max = NiceCeiling(max);
            Theme.DrawText(g, "ドライブ別の書込 (MB/秒)", Theme.Small, new Rectangle(chart.X, chart.Y - Theme.S(20), Math.Max(Theme.S(60), chart.Width - Theme.S(130)), Theme.S(18)), Theme.TextSub, ContentAlignment.MiddleLeft);
            Theme.DrawText(g, "上限 " + max.ToString("0.#") + " MB/s", Theme.Small, new Rectangle(chart.Right - Theme.S(126), chart.Y - Theme.S(20), Theme.S(126), Theme.S(18)), Theme.TextSub, ContentAlignment.MiddleRight);
            using (var bg = new SolidBrush(Theme.SurfaceAlt)) g.FillRectangle(bg, chart);
            using (var pen = new Pen(Theme.Border))
            {
                g.DrawRectangle(pen, chart);
                // The middle line marks half the scale maximum.
                g.DrawLine(pen, chart.X, chart.Y + chart.Height / 2, chart.Right, chart.Y + chart.Height / 2);
            }
            for (int k = 0; k < shown.Length; k++)
            {
                int i = shown[k];
                var pts = new Point[points.Length];
                for (int j = 0; j < points.Length; j++)
                {
                    HistoryPoint p = points[j];
                    double frac = (p.Time - start).TotalSeconds / span;
                    // Clamps points slightly outside the span to the chart edges.
                    if (frac < 0) frac = 0; if (frac > 1) frac = 1;
                    double v = i == 0 ? p.WriteA : p.WriteB;
                    // Negative rates are drawn as zero.
                    if (v < 0) v = 0;
                    int x = chart.X + (int)(frac * (chart.Width - 1));
                    int yy = chart.Bottom - (int)(chart.Height * Math.Min(1.0, v / max));
                    pts[j] = new Point(x, yy);
                }
                // A single point is drawn as a small square, because Graphics.DrawLines needs at
                // least two points.
                if (pts.Length == 1)
                {
                    using (var b = new SolidBrush(Theme.DriveColor(i)))
                        g.FillRectangle(b, new Rectangle(pts[0].X - 1, pts[0].Y - 1, Theme.S(3), Theme.S(3)));
                }
                else
                {
                    using (var pen = new Pen(Theme.DriveColor(i), Theme.S(2)))
                        g.DrawLines(pen, pts);
                }
            }
        }

        /// <summary>
        /// Rounds a positive value up to 1, 2 or 5 times a power of ten. Examples: 0.5 gives 1, 3.7
        /// gives 5, 37 gives 50, 200 stays 200 and 730 gives 1000.
        /// </summary>
        private static double NiceCeiling(double value)
        {
            if (value <= 1.0) return 1.0;
            double magnitude = Math.Pow(10, Math.Floor(Math.Log10(value)));
            double frac = value / magnitude;
            double step = frac <= 1 ? 1 : frac <= 2 ? 2 : frac <= 5 ? 5 : 10;
            return step * magnitude;
        }

        /// <summary>
        /// Runs the first layout pass once the handle exists, then starts sampling according to the
        /// mode.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            LayoutHeader();
            LayoutContent();
            LayoutAction();
            UpdateButtons();
            // Demo mode stops after layout, with no timers and no sampling.
            if (demoMode) return;
            if (headless)
            {
                // Headless mode applies one snapshot synchronously, so data is in place before
                // OnLoad returns.
                TakeSample();
                return;
            }

            // ApplyInterval sets and starts the sample timer and also saves settings.
            ApplyInterval(settings.SampleIntervalSeconds);
            quotaTimer.Interval = (int)QuotaService.RefreshInterval.TotalMilliseconds;
            quotaTimer.Start();
            quota.RefreshAsync();
            // The update log is read before the first sample, and its time is recorded, so
            // ApplySample waits 10 minutes before reading it again.
            sampler.RefreshUpdateLog();
            lastUpdateLogRead = DateTime.Now;
            // The first sample runs on the thread pool so the window can appear without waiting
            // for it.
            TakeSampleAsync();
        }

        /// <summary>
        /// Public entry point for changing the sampling interval: the value is sanitised, the timer
        /// restarted and the setting persisted, then the button label and banner are refreshed.
        /// </summary>
        public void ApplyInterval(int seconds)
        {
            settings.SampleIntervalSeconds = AppSettings.Sanitize(seconds);
            // Stopping before changing Interval and starting again makes the new period count from
            // now.
            sampleTimer.Stop();
            sampleTimer.Interval = settings.SampleIntervalSeconds * 1000;
            sampleTimer.Start();
            SaveSettings();
            UpdateButtons();
            bannerPanel.Invalidate();
        }

        private void SampleTimer_Tick(object sender, EventArgs e)
        {
            TakeSample();
        }

        private void QuotaTimer_Tick(object sender, EventArgs e)
        {
            quota.RefreshAsync();
        }

        /// <summary>
        /// Starts a quota refresh when any available quota has a known reset time that has passed.
        /// Because lastQuotaResetCheck moves only when a refresh is triggered, the next trigger
        /// comes no sooner than 60 seconds later, even if the times still look past due.
        /// </summary>
        private void MaybeRefreshQuotaAfterReset()
        {
            DateTime now = DateTime.Now;
            if ((now - lastQuotaResetCheck).TotalSeconds < 60) return;
            QuotaInfo[] all = quota.All;
            bool due = false;
            for (int i = 0; i < all.Length; i++)
            {
                QuotaInfo q = all[i];
                if (q == null || !q.Available) continue;
                // MinValue means no known reset time and never counts as due.
                if ((q.PrimaryResetsAt != DateTime.MinValue && q.PrimaryResetsAt <= now) ||
                    (q.SecondaryResetsAt != DateTime.MinValue && q.SecondaryResetsAt <= now))
                { due = true; break; }
            }
            if (!due) return;
            lastQuotaResetCheck = now;
            quota.RefreshAsync();
        }

        /// <summary>
        /// Samples on the calling thread (the UI thread from the timer) and applies the result; a
        /// null snapshot is skipped.
        /// </summary>
        private void TakeSample()
        {
            if (sampler == null) return;
            Snapshot s = sampler.Sample();
            if (s == null) return;
            ApplySample(s);
        }

        /// <summary>
        /// Samples on a thread-pool thread and hands the snapshot to the UI thread through
        /// SafeInvoke; nothing is applied if the form is gone by then.
        /// </summary>
        private void TakeSampleAsync()
        {
            if (sampler == null) return;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                Snapshot s = sampler.Sample();
                if (s == null) return;
                SafeInvoke(delegate { ApplySample(s); });
            });
        }

        /// <summary>
        /// Applies one snapshot. `current` is set first because the list, notification and every
        /// paint handler read it; the persistence and refresh steps that follow are skipped in
        /// headless mode.
        /// </summary>
        private void ApplySample(Snapshot s)
        {
            current = s;
            history.Add(s);
            listView.SetSnapshot(s);
            CheckNotification(s);
            if (!headless)
            {
                TimeSpan sinceSave = DateTime.Now - lastHistorySave;
                // History is written only when it changed, and at most once per 30 seconds.
                if (sinceSave.TotalSeconds >= 30) { history.SaveIfDirty(); lastHistorySave = DateTime.Now; }
            }
            // Every applied sample is handed to the daily log.
            if (!headless) dailyLog.Write(s);
            if (!headless)
            {
                TimeSpan since = DateTime.Now - lastUpdateLogRead;
                if (since.TotalMinutes >= 10) { sampler.RefreshUpdateLog(); lastUpdateLogRead = DateTime.Now; }
            }
            if (!headless && settings.MascotMode != MascotPlayMode.Fixed)
            {
                int interval = settings.MascotIntervalMinutes;
                // An interval of −1 (labelled "every check" in the menu) switches picture on every
                // sample; a positive interval switches once that many minutes have passed.
                if (interval == -1) RotateMascot();
                else if (interval > 0 && (DateTime.Now - lastMascotSwitch).TotalMinutes >= interval) RotateMascot();
            }
            if (!headless) MaybeRefreshQuotaAfterReset();
            bannerPanel.Invalidate();
            cardsPanel.Invalidate();
            detailPanel.Invalidate();
            // The timeline is repainted only while it is visible; SetView repaints it on entry.
            if (showTimeline) timelinePanel.Invalidate();
            UpdateButtons();
        }

        /// <summary>
        /// Counts how long the machine stays overloaded (CPU ≥ 85, memory ≥ 92 or disk ≥ 90) and
        /// shows a tray balloon after about 15 seconds, at most once per 20 minutes.
        /// </summary>
        private void CheckNotification(Snapshot s)
        {
            bool overloaded = s.CpuPercent >= 85 || s.MemoryPercent >= 92 || s.DiskPercent >= 90;
            // Adds the configured interval, not the measured elapsed time. With a 5-second
            // interval, three overloaded samples in a row reach 15.
            if (overloaded) overloadSeconds += settings.SampleIntervalSeconds;
            else overloadSeconds = 0;
            // The counter is updated before this check, so the streak keeps counting while
            // notifications are off.
            if (!settings.NotificationsEnabled) return;
            if (overloadSeconds < 15.0) return;
            if ((DateTime.Now - lastNotification).TotalMinutes < 20) return;
            // The timestamp is set even when there is no tray, so the 20-minute gap still applies.
            lastNotification = DateTime.Now;
            string title = Analyzer.BannerTitle(s);
            string body = string.Format("CPU {0:0}% / メモリ {1:0}% / ディスク {2:0}% の状態が約 15 秒以上続いています。", s.CpuPercent, s.MemoryPercent, s.DiskPercent);
            if (tray != null)
            {
                try { tray.ShowBalloonTip(8000, title, body, ToolTipIcon.Warning); }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Switches between the current view and the timeline by toggling visibility, then relays
        /// out and highlights the active tab.
        /// </summary>
        private void SetView(bool timeline)
        {
            showTimeline = timeline;
            listView.Visible = !timeline;
            detailPanel.Visible = !timeline;
            actionPanel.Visible = !timeline;
            timelinePanel.Visible = timeline;
            // Layout is redone because the action row's visibility changes the list and detail
            // heights.
            LayoutContent();
            btnNow.BackColor = timeline ? Theme.Surface : Theme.Selection;
            btnTimeline.BackColor = timeline ? Theme.Selection : Theme.Surface;
            // Raises the timeline above its siblings, since it overlaps their area.
            if (timeline) timelinePanel.BringToFront();
            timelinePanel.Invalidate();
            contentPanel.Invalidate(true);
        }

        /// <summary>
        /// Brings every label, enabled state and tray check mark in line with settings, the mascot
        /// and the selected process; most state changes end by calling it.
        /// </summary>
        private void UpdateButtons()
        {
            btnInterval.Text = "確認頻度 " + settings.SampleIntervalSeconds + "秒";
            btnNotify.Text = settings.NotificationsEnabled ? "通知停止" : "通知再開";
            // The mascot label reflects, in order: off, only one picture available, random mode,
            // sequential mode, the fixed file name, or a generic on label.
            if (!settings.ShowMascot) btnMascot.Text = "キャラクター表示 OFF";
            else if (mascotChoices <= 1) btnMascot.Text = "キャラクター表示 ON";
            else if (settings.MascotMode == MascotPlayMode.Random) btnMascot.Text = "キャラクター ランダム";
            else if (settings.MascotMode == MascotPlayMode.Sequential) btnMascot.Text = "キャラクター 順番";
            else if (mascotName.Length > 0) btnMascot.Text = "キャラクター " + Path.GetFileNameWithoutExtension(mascotName);
            else btnMascot.Text = "キャラクター表示 ON";
            btnMascot.Visible = mascot != null;
            btnNow.BackColor = showTimeline ? Theme.Surface : Theme.Selection;
            btnTimeline.BackColor = showTimeline ? Theme.Selection : Theme.Surface;
            ProcInfo selected = listView.GetSelectedProcess();
            // Without a sampler (demo), the current process id and session 1 are passed to the
            // safety check.
            int selfPid = sampler != null ? sampler.SelfPid : (int)Native.GetCurrentProcessId();
            int selfSession = sampler != null ? sampler.SelfSession : 1;
            SafeTerminator.Decision decision = SafeTerminator.Check(selected, selfPid, selfSession);
            // A selected but protected process gets a distinct disabled label; otherwise the
            // button is enabled exactly when the check allows it.
            if (selected != null && !decision.Allowed)
            {
                btnKill.Text = "重要プロセスを保護";
                btnKill.Enabled = false;
            }
            else
            {
                btnKill.Text = "選択プロセスを終了";
                btnKill.Enabled = decision.Allowed;
            }
            // The danger colour is chosen by comparing the label text, so it must match the string
            // set in the else branch.
            btnKill.ForeColor = btnKill.Text == "選択プロセスを終了" ? Theme.Danger : Theme.TextSub;
            lblKillReason.Text = decision.Reason;
            // The reason is subdued when nothing is selected, Info when termination is allowed and
            // Caution when it is refused.
            lblKillReason.ForeColor = selected == null ? Theme.TextSub : (decision.Allowed ? Theme.Info : Theme.Caution);
            try
            {
                tips.SetToolTip(btnKill, decision.Reason);
                tips.SetToolTip(lblKillReason, decision.Reason);
            }
            catch (Exception) { }
            // Label texts may have changed width, so both button rows are laid out again.
            LayoutHeader();
            LayoutAction();
            // Tray entries exist only when BuildTray succeeded; the interval items are compared
            // through their Tag seconds.
            if (trayNotifyItem != null) trayNotifyItem.Text = settings.NotificationsEnabled ? "通知を停止" : "通知を再開";
            for (int i = 0; i < trayIntervalItems.Count; i++)
                trayIntervalItems[i].Checked = (int)trayIntervalItems[i].Tag == settings.SampleIntervalSeconds;
        }

        private void ToggleNotifications()
        {
            settings.NotificationsEnabled = !settings.NotificationsEnabled;
            SaveSettings();
            UpdateButtons();
        }

        /// <summary>
        /// Does nothing in demo and headless modes; OnFormClosing applies the same guard before its
        /// own direct save.
        /// </summary>
        private void SaveSettings()
        {
            if (demoMode || headless) return;
            settings.Save();
        }

        private void ToggleMascot()
        {
            settings.ShowMascot = !settings.ShowMascot;
            SaveSettings();
            UpdateButtons();
            detailPanel.Invalidate();
        }

        /// <summary>
        /// With one or no mascot files this only toggles display. Otherwise it builds a menu with
        /// an off item, the random and sequential modes, a switch-interval submenu, one item per
        /// file and an open-folder item.
        /// </summary>
        private void ShowMascotMenu()
        {
            string[] files = MascotLibrary.List();
            mascotChoices = files.Length;
            if (files.Length <= 1) { ToggleMascot(); return; }
            var menu = new ContextMenuStrip();
            menu.Font = Theme.Base;
            // Disposal is queued with BeginInvoke so it runs after the current event handling, not
            // inside the menu's own Closed event.
            menu.Closed += (s, e) => BeginInvoke(new MethodInvoker(menu.Dispose));
            var off = new ToolStripMenuItem("表示しない");
            off.Checked = !settings.ShowMascot;
            off.Click += (s, e) => { settings.ShowMascot = false; SaveSettings(); UpdateButtons(); detailPanel.Invalidate(); };
            menu.Items.Add(off);
            menu.Items.Add(new ToolStripSeparator());
            var rnd = new ToolStripMenuItem("ランダムに切り替え");
            rnd.Checked = settings.ShowMascot && settings.MascotMode == MascotPlayMode.Random;
            rnd.Click += (s, e) => ApplyMascotMode(MascotPlayMode.Random);
            menu.Items.Add(rnd);
            var seq = new ToolStripMenuItem("順番に切り替え");
            seq.Checked = settings.ShowMascot && settings.MascotMode == MascotPlayMode.Sequential;
            seq.Click += (s, e) => ApplyMascotMode(MascotPlayMode.Sequential);
            menu.Items.Add(seq);
            var gap = new ToolStripMenuItem("切り替える間隔");
            // Switch intervals matter only for the rotating modes, so the submenu is disabled in
            // Fixed mode.
            gap.Enabled = settings.MascotMode != MascotPlayMode.Fixed;
            for (int i = 0; i < AppSettings.AllowedMascotIntervals.Length; i++)
            {
                int minutes = AppSettings.AllowedMascotIntervals[i];
                // −1 is labelled as every check, 0 as startup only, and other values as that many
                // minutes.
                string label = minutes == -1 ? "確認するたび" : minutes == 0 ? "起動時だけ" : (minutes + " 分ごと");
                var item = new ToolStripMenuItem(label);
                item.Checked = minutes == settings.MascotIntervalMinutes;
                item.Tag = minutes;
                item.Click += (s, e) =>
                {
                    if (!(s is ToolStripMenuItem m)) return;
                    settings.MascotIntervalMinutes = (int)m.Tag;
                    // The new interval counts from now, not from the last switch.
                    lastMascotSwitch = DateTime.Now;
                    SaveSettings();
                    UpdateButtons();
                };
                gap.DropDownItems.Add(item);
            }
            menu.Items.Add(gap);
            menu.Items.Add(new ToolStripSeparator());
            for (int i = 0; i < files.Length; i++)
            {
                string file = files[i];
                var item = new ToolStripMenuItem(Path.GetFileNameWithoutExtension(file));
                // A file is checked only in Fixed mode and when it matches the loaded file name,
                // ignoring case.
                item.Checked = settings.ShowMascot && settings.MascotMode == MascotPlayMode.Fixed
                    && string.Equals(file, mascotName, StringComparison.OrdinalIgnoreCase);
                item.Tag = file;
                item.Click += (s, e) => { if (s is ToolStripMenuItem m) ApplyMascot((string)m.Tag); };
                menu.Items.Add(item);
            }
            menu.Items.Add(new ToolStripSeparator());
            var folder = new ToolStripMenuItem("画像フォルダーを開く");
            folder.Click += (s, e) => OpenMascotFolder();
            menu.Items.Add(folder);
            // Opens upward from the button, using an estimate of Theme.S(24) per item for the menu
            // height.
            menu.Show(btnMascot, new Point(0, -menu.Items.Count * Theme.S(24) - Theme.S(8)));
        }

        /// <summary>
        /// Loads the chosen file and, only if that works, pins it: Fixed mode, the file name saved
        /// and display turned on.
        /// </summary>
        private void ApplyMascot(string fileName)
        {
            if (!SwitchMascotTo(fileName)) return;
            settings.MascotMode = MascotPlayMode.Fixed;
            settings.MascotFile = mascotName;
            settings.ShowMascot = true;
            SaveSettings();
            UpdateButtons();
            detailPanel.Invalidate();
        }

        /// <summary>
        /// Choosing a rotating mode also turns display on and switches picture right away.
        /// </summary>
        private void ApplyMascotMode(MascotPlayMode mode)
        {
            settings.MascotMode = mode;
            settings.ShowMascot = true;
            SaveSettings();
            RotateMascot();
            UpdateButtons();
            detailPanel.Invalidate();
        }

        /// <summary>
        /// Picks the next picture (random other or next in order) and loads it. The name is updated
        /// in settings every time, but settings are written at most once per minute so per-sample
        /// rotation does not rewrite the file constantly.
        /// </summary>
        private void RotateMascot()
        {
            string[] files = MascotLibrary.List();
            mascotChoices = files.Length;
            lastMascotSwitch = DateTime.Now;
            // With one or no files there is nothing to rotate, though the switch time is still
            // reset.
            if (files.Length <= 1) return;
            string next = settings.MascotMode == MascotPlayMode.Random
                ? MascotLibrary.RandomOther(files, mascotName, mascotRng)
                : MascotLibrary.NextAfter(files, mascotName);
            if (!SwitchMascotTo(next)) return;
            settings.MascotFile = mascotName;
            if ((DateTime.Now - lastMascotSave).TotalSeconds >= 60) { SaveSettings(); lastMascotSave = DateTime.Now; }
            if (settings.ShowMascot) detailPanel.Invalidate();
        }

        // 新しい絵が読めたときだけ古い絵を手放す。
        private bool SwitchMascotTo(string fileName)
        {
            // An empty name or a failed load leaves the current picture and name unchanged.
            if (string.IsNullOrEmpty(fileName)) return false;
            string used;
            Image fresh = MascotLibrary.Load(fileName, out used);
            if (fresh == null) return false;
            Image old = mascot;
            mascot = fresh;
            mascotName = used;
            // The reference check avoids disposing an image if Load returned the same object that
            // is now in use.
            if (old != null && !ReferenceEquals(old, fresh))
            {
                try { old.Dispose(); } catch (Exception) { }
            }
            return true;
        }

        private void OpenMascotFolder()
        {
            try
            {
                // The folder is created first so it can be opened even before any picture is
                // added.
                Directory.CreateDirectory(MascotLibrary.FolderPath);
                Process.Start("explorer.exe", "\"" + MascotLibrary.FolderPath + "\"");
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Pops up the allowed sampling intervals above the interval button, with the current one
        /// checked.
        /// </summary>
        private void ShowIntervalMenu()
        {
            var menu = new ContextMenuStrip();
            menu.Font = Theme.Base;
            menu.Closed += (s, e) => BeginInvoke(new MethodInvoker(menu.Dispose));
            for (int i = 0; i < AppSettings.AllowedIntervals.Length; i++)
            {
                int seconds = AppSettings.AllowedIntervals[i];
                var item = new ToolStripMenuItem(seconds + " 秒ごとに確認");
                item.Checked = seconds == settings.SampleIntervalSeconds;
                item.Tag = seconds;
                item.Click += (s, e) => { if (s is ToolStripMenuItem m) ApplyInterval((int)m.Tag); };
                menu.Items.Add(item);
            }
            menu.Show(btnInterval, new Point(0, -menu.Items.Count * Theme.S(24) - Theme.S(8)));
        }

        /// <summary>
        /// Shows a read-only text report of the history (newest first), the storage locations and
        /// the daily log's settings and disk use; the using block disposes the dialog after it
        /// closes.
        /// </summary>
        private void ShowHistoryDialog()
        {
            HistoryPoint[] snap = history.Snapshot();
            using (var dlg = new Form())
            {
                dlg.Text = "更新履歴";
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.Size = new Size(Theme.S(620), Theme.S(460));
                dlg.MinimumSize = new Size(Theme.S(420), Theme.S(300));
                dlg.BackColor = Theme.Background;
                dlg.Font = Theme.Base;
                var box = new TextBox();
                box.Multiline = true;
                box.ReadOnly = true;
                box.ScrollBars = ScrollBars.Both;
                box.WordWrap = false;
                box.Dock = DockStyle.Fill;
                box.Font = Theme.Mono;
                box.BackColor = Theme.Surface;
                var lines = new System.Text.StringBuilder();
                lines.AppendLine("時刻       CPU    メモリ  ディスク 主原因");
                // Walks backwards through the copy so the newest sample comes first; out-of-range
                // categories are shown as OtherApps.
                for (int i = snap.Length - 1; i >= 0; i--)
                {
                    HistoryPoint p = snap[i];
                    lines.AppendLine(string.Format("{0}  {1,5:0.0}%  {2,5:0.0}%  {3,5:0.0}%  {4} ({5})",
                        Fmt.Time(p.Time), p.Cpu, p.Memory, p.Disk, Categorizer.Names[p.Category < 0 || p.Category >= Categorizer.Count ? Categorizer.OtherApps : p.Category], Analyzer.LevelText(p.Level)));
                }
                if (snap.Length == 0) lines.AppendLine("(履歴はまだありません)");
                lines.AppendLine();
                lines.AppendLine("画面表示用: " + HistoryStore.FilePath);
                lines.AppendLine("  直近 2 時間・最大 4000 点だけを保持し、毎回書き直します。");
                // Added only when storage is not in portable mode, naming the fallback root in
                // use.
                if (!Storage.IsPortable) lines.AppendLine("  (EXE の隣に書き込めないため、" + Storage.FallbackRoot + " へ退避しています)");
                lines.AppendLine();
                long logBytes = DailyLog.TotalBytes(out var logFiles);
                lines.AppendLine("日付ごとの記録: " + DailyLog.FolderPath);
                // A log interval of zero or less means no daily records are written.
                if (settings.LogIntervalSeconds <= 0)
                    lines.AppendLine("  記録しない設定です (settings.txt の logIntervalSeconds)。");
                else
                    lines.AppendLine("  " + settings.LogIntervalSeconds + " 秒ごとに 1 行追記し、" + settings.LogRetentionDays + " 日を過ぎたファイルは自動で消します。");
                lines.AppendLine("  いまの使用量: " + logFiles + " ファイル / " + Fmt.Bytes(logBytes));
                box.Text = lines.ToString();
                var row = new Panel();
                row.Dock = DockStyle.Bottom;
                row.Height = Theme.S(46);
                var open = new Button();
                StyleButton(open, "保存先を開く");
                open.Location = new Point(Theme.S(12), Theme.S(7));
                open.Click += (s, e) =>
                {
                    try { Storage.EnsureRoot(); Process.Start("explorer.exe", "\"" + Storage.Root + "\""); }
                    catch (Exception) { }
                };
                row.Controls.Add(open);
                var close = new Button();
                StyleButton(close, "閉じる");
                close.Location = new Point(open.Right + Theme.S(8), Theme.S(7));
                close.Click += (s, e) => dlg.Close();
                row.Controls.Add(close);
                dlg.Controls.Add(box);
                dlg.Controls.Add(row);
                dlg.ShowDialog(this);
            }
        }

        /// <summary>
        /// Explains the current ClaudeSetup state and offers to write the statusLine setting. Only
        /// the OursStale state and the default (unset) case allow configuring; Ours, Other and
        /// NoClaude only explain.
        /// </summary>
        private void ShowClaudeSetupDialog()
        {
            ClaudeSetup.State state = ClaudeSetup.Inspect();
            string summary;
            string buttonText = "statusLine を設定する";
            bool canConfigure = false;
            switch (state)
            {
                case ClaudeSetup.State.Ours: summary = "設定済みです。Claude Code を開くと status-line JSON が渡され、残量が出ます。"; break;
                case ClaudeSetup.State.OursStale: summary = "このアプリの受け渡しスクリプトが設定されていますが、指している場所が古いままです。フォルダーを移動または名前変更したためと思われます。下のボタンで今の場所へ向け直せます (書き換えるのは statusLine の値だけです)。"; buttonText = "statusLine の場所を更新する"; canConfigure = true; break;
                case ClaudeSetup.State.Other: summary = "すでに別の status-line が設定されています。無断で書き換えないため、自動設定は行いません。下の手順 2) を今のスクリプトへ足してください。"; break;
                case ClaudeSetup.State.NoClaude: summary = ClaudeSetup.ClaudeDir + " が見つかりません。Claude Code を一度起動してから、もう一度お試しください。"; break;
                default: summary = "status-line はまだ未設定です。下のボタンで設定できます。追記するのは statusLine の 1 項目だけで、既存の内容は書き換えません (念のため .bak も残します)。"; canConfigure = true; break;
            }
            using (var dlg = new Form())
            {
                dlg.Text = "Claude 残量の設定";
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.MaximizeBox = false; dlg.MinimizeBox = false;
                dlg.ClientSize = new Size(Theme.S(640), Theme.S(420));
                dlg.BackColor = Theme.Background; dlg.Font = Theme.Base;
                var lead = new Label();
                lead.Dock = DockStyle.Top;
                lead.Height = Theme.S(84);
                lead.Padding = new Padding(Theme.S(12), Theme.S(10), Theme.S(12), 0);
                lead.Text = summary;
                lead.ForeColor = Theme.Text;
                lead.UseMnemonic = false;
                var box = new TextBox();
                box.Multiline = true; box.ReadOnly = true;
                box.ScrollBars = ScrollBars.Vertical; box.WordWrap = false;
                box.Dock = DockStyle.Fill; box.Font = Theme.Mono;
                box.BackColor = Theme.Surface;
                box.Text = ClaudeSetup.ManualInstructions();
                var row = new Panel();
                row.Dock = DockStyle.Bottom; row.Height = Theme.S(52);
                row.BackColor = Theme.Background;
                var apply = new Button();
                StyleButton(apply, buttonText);
                // The apply button also needs ClaudeSetup.TeeScriptExists, so a missing script
                // disables it even in a configurable state.
                apply.Enabled = canConfigure && ClaudeSetup.TeeScriptExists;
                apply.Location = new Point(Theme.S(12), Theme.S(10));
                apply.Click += (s, e) =>
                {
                    bool ok = ClaudeSetup.TryConfigure(out var msg);
                    MessageBox.Show(dlg, msg, "Claude 残量の設定", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                    // After success the button is disabled and a quota refresh is started so the
                    // new data source shows up.
                    if (ok) { apply.Enabled = false; quota.RefreshAsync(); headerPanel.Invalidate(); }
                };
                var close = new Button();
                StyleButton(close, "閉じる");
                close.Location = new Point(apply.Right + Theme.S(8), Theme.S(10));
                close.Click += (s, e) => dlg.Close();
                row.Controls.Add(apply);
                row.Controls.Add(close);
                // Added in reverse docking order: the Fill text box first, then the bottom row,
                // and the top label last.
                dlg.Controls.Add(box);
                dlg.Controls.Add(row);
                dlg.Controls.Add(lead);
                // Enter closes the dialog rather than applying.
                dlg.AcceptButton = close;
                dlg.ShowDialog(this);
            }
        }

        /// <summary>
        /// Ends the selected process after checking it again and getting confirmation; success
        /// clears the selection and takes a fresh sample.
        /// </summary>
        private void BtnKill_Click(object sender, EventArgs e)
        {
            ProcInfo selected = listView.GetSelectedProcess();
            int selfPid = sampler != null ? sampler.SelfPid : (int)Native.GetCurrentProcessId();
            int selfSession = sampler != null ? sampler.SelfSession : 1;
            // Checked again at click time, since the selection or snapshot may have changed after
            // UpdateButtons last ran.
            SafeTerminator.Decision check = SafeTerminator.Check(selected, selfPid, selfSession);
            if (!check.Allowed)
            {
                MessageBox.Show(this, check.Reason, "終了できません", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string extra = string.Empty;
            // For a process flagged SharedRuntime, the message names the tool, its parent and its
            // command line so the user can tell which instance will end.
            if (selected.Origin != null && selected.Origin.SharedRuntime)
            {
                extra = "対象のツール: " + selected.Origin.FullLabel + "\r\n";
                if (selected.Origin.ParentName.Length > 0) extra += "起動元: " + selected.Origin.ParentName + " (PID " + selected.Origin.ParentPid + ")\r\n";
                if (selected.Origin.CommandLine.Length > 0) extra += "起動時の引数: " + selected.Origin.CommandLine + "\r\n";
                extra += "同じ " + selected.Name + " でも、他のものは終了しません。\r\n\r\n";
            }
            string message = selected.Name + " (PID " + selected.Pid + ") を終了します。\r\n\r\n実行ファイル: " + selected.ExePath + "\r\n\r\n" + extra + "このプログラムで作業中の内容は、保存していなければ失われる可能性があります。\r\n終了するのはこの 1 件だけです。分類全体やサービス、子プロセスは終了しません。\r\n\r\n終了してよろしいですか？";
            // The second button (No) is the default, so pressing Enter does not end the process.
            DialogResult confirm = MessageBox.Show(this, message, "プロセスの終了確認", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (confirm != DialogResult.Yes) return;
            string result;
            // Execute gets the same pid and session used for the check.
            bool ok = SafeTerminator.Execute(selected, selfPid, selfSession, out result);
            MessageBox.Show(this, result, ok ? "終了しました" : "終了しませんでした", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            if (ok)
            {
                // The selection is cleared before resampling so the ended process is not left
                // selected.
                listView.SelectedPid = -1;
                TakeSample();
            }
        }

        /// <summary>
        /// Shows, un-minimises and focuses the window; used by the tray and before dialogs, with
        /// any exception ignored.
        /// </summary>
        public void RestoreWindow()
        {
            try
            {
                if (!Visible) Show();
                if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                Activate();
                BringToFront();
                Native.SetForegroundWindow(Handle);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Runs the action on the UI thread: directly when already there, through BeginInvoke
        /// otherwise. It is skipped once the form is disposed or has no handle, and exceptions are
        /// ignored.
        /// </summary>
        public void SafeInvoke(MethodInvoker action)
        {
            try
            {
                if (IsDisposed || !IsHandleCreated) return;
                if (InvokeRequired) BeginInvoke(action);
                else action();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Stops both timers and, in normal mode, saves window bounds, history and settings, then
        /// removes the tray icon.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            sampleTimer.Stop();
            quotaTimer.Stop();
            if (!demoMode && !headless)
            {
                // Bounds are captured before settings.Save so the saved file holds the final
                // window position.
                CaptureWindowBounds();
                history.Save();
                settings.Save();
            }
            if (tray != null)
            {
                // Hiding the icon before disposing removes it from the tray area.
                try { tray.Visible = false; tray.Dispose(); }
                catch (Exception) { }
            }
        }

        private void TryLoadIcon()
        {
            try
            {
                // Uses the icon embedded in the executable; any failure leaves the default form
                // icon.
                Icon ico = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                if (ico != null) Icon = ico;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// True when some working area overlaps the rectangle by at least Theme.S(120) by
        /// Theme.S(40). A window saved on a monitor that is no longer attached fails this test and
        /// keeps the default centred position.
        /// </summary>
        public static bool IsUsablePosition(Rectangle want, Rectangle[] screenAreas)
        {
            if (want.Width <= 0 || want.Height <= 0) return false;
            if (screenAreas == null) return false;
            int needW = Theme.S(120), needH = Theme.S(40);
            for (int i = 0; i < screenAreas.Length; i++)
            {
                Rectangle hit = Rectangle.Intersect(screenAreas[i], want);
                if (hit.Width >= needW && hit.Height >= needH) return true;
            }
            return false;
        }

        private static Rectangle[] ScreenAreas()
        {
            try
            {
                Screen[] all = Screen.AllScreens;
                var rects = new Rectangle[all.Length];
                for (int i = 0; i < all.Length; i++) rects[i] = all[i].WorkingArea;
                return rects;
            }
            catch (Exception) { return new Rectangle[0]; }
        }

        /// <summary>
        /// Applies the saved window rectangle in normal mode when it is still reachable on some
        /// screen; saved sizes smaller than MinimumSize are enlarged.
        /// </summary>
        private void RestoreWindowBounds()
        {
            if (demoMode || headless) return;
            if (!settings.HasWindowBounds) return;
            int width = Math.Max(MinimumSize.Width, settings.WindowWidth);
            int height = Math.Max(MinimumSize.Height, settings.WindowHeight);
            var want = new Rectangle(settings.WindowX, settings.WindowY, width, height);
            if (!IsUsablePosition(want, ScreenAreas())) return;
            StartPosition = FormStartPosition.Manual;
            Bounds = want;
            // The maximized state is set after Bounds, so the saved normal rectangle stays as the
            // size to restore to.
            if (settings.WindowMaximized) WindowState = FormWindowState.Maximized;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            windowReady = true;
            // The first capture happens only once the window has been shown.
            CaptureWindowBounds();
        }

        /// <summary>
        /// Copies the window's normal rectangle and maximized flag into settings; nothing is
        /// written to disk here.
        /// </summary>
        private void CaptureWindowBounds()
        {
            if (demoMode || headless || !windowReady) return;
            // Minimized bounds are not stored, so the last normal position survives.
            if (WindowState == FormWindowState.Minimized) return;
            // When maximized, RestoreBounds gives the normal-size rectangle, so un-maximising
            // after the next start returns to it.
            Rectangle b = WindowState == FormWindowState.Maximized ? RestoreBounds : Bounds;
            if (b.Width <= 0 || b.Height <= 0) return;
            settings.WindowX = b.X;
            settings.WindowY = b.Y;
            settings.WindowWidth = b.Width;
            settings.WindowHeight = b.Height;
            settings.WindowMaximized = WindowState == FormWindowState.Maximized;
        }

        protected override void OnResizeEnd(EventArgs e)
        {
            base.OnResizeEnd(e);
            CaptureWindowBounds();
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            CaptureWindowBounds();
        }

        /// <summary>
        /// Loads a mascot with an empty file name and discards the reported name.
        /// </summary>
        public static Image LoadMascot()
        {
            string used;
            return MascotLibrary.Load(string.Empty, out used);
        }

        /// <summary>
        /// Renders the whole form into a new bitmap; the caller owns and must dispose it.
        /// </summary>
        public Bitmap CaptureBitmap()
        {
            var bmp = new Bitmap(Width, Height);
            DrawToBitmap(bmp, new Rectangle(0, 0, Width, Height));
            return bmp;
        }

        /// <summary>
        /// Forces a full layout and returns readable problem messages: visible buttons outside
        /// their parent, too narrow or short for their text, or overlapping a sibling; a kill
        /// reason that overflows or overlaps; and panels below minimum sizes.
        /// </summary>
        public List<string> CheckLayout()
        {
            var problems = new List<string>();
            PerformLayout();
            LayoutHeader();
            LayoutContent();
            LayoutAction();
            var buttons = new List<Button>();
            CollectButtons(this, buttons);
            if (buttons.Count == 0) problems.Add("操作ボタンが 1 つも見つかりません");
            for (int i = 0; i < buttons.Count; i++)
            {
                Button b = buttons[i];
                Control parent = b.Parent;
                if (parent == null) continue;
                Rectangle area = parent.ClientRectangle;
                // Compares against the parent's client rectangle, so each button is checked only
                // within its own container.
                if (b.Left < 0 || b.Top < 0 || b.Right > area.Width || b.Bottom > area.Height)
                    problems.Add("ボタンが親の外にはみ出しています: " + b.Text);
                Size text = Theme.Measure(b.Text, b.Font);
                int needW = text.Width + Theme.S(8);
                if (b.Width < needW)
                    problems.Add("ボタンの文字が入りきりません: " + b.Text + " (幅 " + b.Width + " < 必要 " + needW + ")");
                if (b.Height < text.Height + Theme.S(4))
                    problems.Add("ボタンの高さが足りません: " + b.Text);
                // Each pair is compared once, and only when both share a parent.
                for (int j = i + 1; j < buttons.Count; j++)
                {
                    Button other = buttons[j];
                    if (other.Parent == parent && b.Bounds.IntersectsWith(other.Bounds))
                        problems.Add("ボタンが重なっています: " + b.Text + " / " + other.Text);
                }
            }
            if (btnKill.Visible)
            {
                if (!lblKillReason.Visible) problems.Add("終了ボタンの理由が表示されていません");
                if (lblKillReason.Left < 0 || lblKillReason.Top < 0 || lblKillReason.Right > actionPanel.ClientSize.Width || lblKillReason.Bottom > actionPanel.ClientSize.Height)
                    problems.Add("終了理由の表示が操作行の外にはみ出しています");
                if (lblKillReason.Bounds.IntersectsWith(btnKill.Bounds))
                    problems.Add("終了理由と終了ボタンが重なっています");
                if (lblKillReason.Text.Length > 0)
                {
                    Size reason = Theme.Measure(lblKillReason.Text, lblKillReason.Font);
                    if (reason.Width > lblKillReason.Width)
                        problems.Add("終了理由が 1 行に入りきりません (必要 " + reason.Width + "px / 枠 " + lblKillReason.Width + "px)");
                }
            }
            if (contentPanel.ClientSize.Height < Theme.S(180))
                problems.Add("一覧・詳細の表示領域が狭すぎます (" + contentPanel.ClientSize.Height + "px)");
            if (listView.Width < Theme.S(400))
                problems.Add("左パネルが狭すぎます (" + listView.Width + "px)");
            if (detailPanel.ClientSize.Width < Theme.S(360))
                problems.Add("右パネルが狭すぎます (" + detailPanel.ClientSize.Width + "px)");
            // Assumes the four-card layout, so the check is the strictest case.
            if (cardsPanel.Width / 4 < Theme.S(180))
                problems.Add("指標カードが狭すぎます");
            return problems;
        }

        /// <summary>
        /// Recursively collects visible buttons from the whole control tree.
        /// </summary>
        private static void CollectButtons(Control root, List<Button> found)
        {
            foreach (Control c in root.Controls)
            {
                var b = c as Button;
                if (b != null && b.Visible) found.Add(b);
                if (c.Controls.Count > 0) CollectButtons(c, found);
            }
        }

        /// <summary>
        /// Test hooks from here down expose list state, the kill button and sampling without going
        /// through the mouse.
        /// </summary>
        public void TestExpandAll(bool value)
        {
            listView.ExpandAll(value);
        }

        public void TestExpand(int category, bool value)
        {
            listView.SetExpanded(category, value);
        }

        public int TestMainCauseIndex
        {
            // Returns 0 before any snapshot exists.
            get { return current != null ? current.MainCauseIndex : 0; }
        }

        public bool TestIsExpanded(int category)
        {
            return listView.IsExpanded(category);
        }

        /// <summary>
        /// Sets the selection directly and refreshes the buttons, since changing these properties
        /// may not raise SelectionChanged.
        /// </summary>
        public void TestSelect(int category, int pid)
        {
            listView.SelectedCategory = category;
            listView.SelectedPid = pid;
            UpdateButtons();
        }

        public bool TestKillButtonEnabled
        {
            get { return btnKill.Enabled; }
        }

        public string TestKillButtonText
        {
            get { return btnKill.Text; }
        }

        public string TestKillReasonText
        {
            get { return lblKillReason.Text; }
        }

        public int TestFirstPid(int category)
        {
            // Returns −1 for no snapshot, an out-of-range category or an empty process list.
            if (current == null || category < 0 || category >= current.Categories.Length) return -1;
            List<ProcInfo> procs = current.Categories[category].Processes;
            if (procs.Count <= 0) return -1;
            return procs[0].Pid;
        }

        /// <summary>
        /// Installs a snapshot without touching history, notifications or persistence.
        /// </summary>
        public void TestSetSnapshot(Snapshot s)
        {
            current = s;
            listView.SetSnapshot(s);
            UpdateButtons();
        }

        public void TestShowTimeline(bool value)
        {
            SetView(value);
        }

        public void TestSampleNow()
        {
            TakeSample();
        }

        public bool TestMascotAvailable
        {
            get { return mascot != null; }
        }
    }
}
