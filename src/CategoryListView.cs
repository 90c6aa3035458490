/*
 * Paints a scrollable list of category cards under a fixed, clickable column header; an expanded
 * card is followed by its processes, sorted by the current key. Changes to the snapshot,
 * expansion, sort or size go through Rebuild. Rebuild lays out a flat list of Row entries with
 * unscrolled Top offsets and sizes the vertical scroll bar. Painting and hit testing both read
 * that list, shifting each row by the scroll offset and the header height. Header clicks change
 * the sort and raise SortChanged, while row clicks toggle a card or select a process and raise
 * SelectionChanged.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PcLoadNavigator
{
    // Custom-painted scrollable list: 8 category cards, each expandable into its processes.
    public sealed class CategoryListView : Control
    {
        /// <summary>
        /// Null until SetSnapshot is called; in that state cards draw placeholder text and expanded
        /// categories get no process rows.
        /// </summary>
        private Snapshot snapshot;
        /// <summary>
        /// One flag per category index, kept across snapshots so expansion survives refreshes;
        /// IsExpanded and SetExpanded ignore indexes outside the array.
        /// </summary>
        private readonly bool[] expanded = new bool[Categorizer.Count];
        private readonly VScrollBar scroll = new VScrollBar();
        /// <summary>
        /// Rows in display order, cleared and refilled by every Rebuild; hoverRow and HitTest
        /// results are indexes into this list, so after a Rebuild an old hoverRow can point at a
        /// different row until the mouse moves again.
        /// </summary>
        private readonly List<Row> rows = new List<Row>();
        private int hoverRow = -1;
        /// <summary>
        /// Plain field: writing it directly neither repaints nor raises SelectionChanged, so
        /// outside callers must Invalidate themselves.
        /// </summary>
        public int SelectedCategory;
        public int SelectedPid = -1;          // -1 = whole category
        private ProcSort sortKey;
        private bool sortDescending = true;

        public event EventHandler SelectionChanged;
        public event EventHandler SortChanged;

        public CategoryListView()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Background;
            TabStop = true;
            scroll.Width = Theme.S(17);
            scroll.SmallChange = Theme.S(28);
            scroll.LargeChange = Theme.S(120);
            // Only a repaint is needed, because rows keep unscrolled positions and Offset is read
            // at paint time.
            scroll.Scroll += delegate { Invalidate(); };
            Controls.Add(scroll);
        }

        public int HeaderHeight { get { return Theme.S(24); } }
        public ProcSort SortKey { get { return sortKey; } }
        public bool SortDescending { get { return sortDescending; } }

        /// <summary>
        /// Unlike ClickHeader, this does not raise SortChanged, so code that sets the sort is not
        /// notified of its own change.
        /// </summary>
        public void SetSort(ProcSort key, bool descending)
        {
            sortKey = key;
            sortDescending = descending;
            Rebuild();
            Invalidate();
        }

        public int RowHeightCategory { get { return Theme.S(48); } }
        public int RowHeightProcess { get { return Theme.S(28); } }

        public bool IsExpanded(int category)
        {
            if (category < 0 || category >= expanded.Length) return false;
            return expanded[category];
        }

        public void SetExpanded(int category, bool value)
        {
            if (category < 0 || category >= expanded.Length) return;
            expanded[category] = value;
            Rebuild();
            Invalidate();
        }

        public void ExpandAll(bool value)
        {
            for (int i = 0; i < expanded.Length; i++) expanded[i] = value;
            Rebuild();
            Invalidate();
        }

        public void SetSnapshot(Snapshot s)
        {
            snapshot = s;
            Rebuild();
            Invalidate();
        }

        public ProcInfo GetSelectedProcess()
        {
            // Returns null when no snapshot is set, the whole category is selected, the category
            // index is out of range, or the pid is no longer in that category of the current
            // snapshot.
            if (snapshot == null || SelectedPid < 0) return null;
            if (SelectedCategory < 0 || SelectedCategory >= snapshot.Categories.Length) return null;
            List<ProcInfo> ps = snapshot.Categories[SelectedCategory].Processes;
            for (int i = 0; i < ps.Count; i++) if (ps[i].Pid == SelectedPid) return ps[i];
            return null;
        }

        public int FocusedCategory
        {
            // Falls back to category 0 when SelectedCategory is out of range.
            get { return (SelectedCategory >= 0 && SelectedCategory < Categorizer.Count) ? SelectedCategory : 0; }
        }

        /// <summary>
        /// Lays rows out in content coordinates. At scale 1 the first card has Top 6 and height 48,
        /// and the next item starts 4 below, at 58; three process rows then fill 58 to 142, and a 6
        /// gap puts the next card at 148.
        /// </summary>
        private void Rebuild()
        {
            rows.Clear();
            int top = Theme.S(6);
            for (int c = 0; c < Categorizer.Count; c++)
            {
                Row cat = new Row();
                cat.IsCategory = true; cat.CategoryIndex = c; cat.Top = top; cat.Height = RowHeightCategory;
                rows.Add(cat);
                top += cat.Height + Theme.S(4);
                if (expanded[c] && snapshot != null)
                {
                    // Sorts a copy, so the snapshot's own process list keeps its order.
                    List<ProcInfo> ps = new List<ProcInfo>(snapshot.Categories[c].Processes);
                    ps.Sort(ProcInfo.Comparer(sortKey, sortDescending));
                    for (int i = 0; i < ps.Count; i++)
                    {
                        Row p = new Row();
                        p.IsCategory = false; p.CategoryIndex = c; p.Process = ps[i]; p.Top = top; p.Height = RowHeightProcess;
                        rows.Add(p);
                        top += p.Height;
                    }
                    // An expanded category with no processes still gets one row with a null
                    // Process; PaintProcess draws it as a message, and OnMouseDown changes no
                    // selection for it.
                    if (ps.Count == 0)
                    {
                        Row empty = new Row();
                        empty.IsCategory = false; empty.CategoryIndex = c; empty.Process = null;
                        empty.Top = top; empty.Height = RowHeightProcess;
                        rows.Add(empty);
                        top += empty.Height;
                    }
                    top += Theme.S(6);
                }
            }
            int totalHeight = top + Theme.S(6);
            // The viewport is the area below the header, kept at least 1 so LargeChange stays
            // valid.
            int viewH = Math.Max(1, ClientSize.Height - HeaderHeight);
            scroll.Bounds = new Rectangle(Math.Max(0, ClientSize.Width - scroll.Width), HeaderHeight, scroll.Width, viewH);
            if (totalHeight > viewH)
            {
                scroll.Visible = true;
                scroll.Minimum = 0;
                // With Maximum set to totalHeight and LargeChange set to viewH, a WinForms scroll
                // bar lets the user reach at most totalHeight - viewH + 1. For example, a total of
                // 600 with a view of 400 gives values 0 to 201.
                scroll.Maximum = totalHeight;
                scroll.LargeChange = Math.Max(1, viewH);
                // Pulls the value back when the content shrinks, for example after a collapse, so
                // the view does not stay scrolled past the end.
                if (scroll.Value > totalHeight - viewH) scroll.Value = Math.Max(0, totalHeight - viewH);
            }
            else
            {
                scroll.Visible = false;
                scroll.Value = 0;
            }
        }

        /// <summary>
        /// Rebuild re-sizes the scroll bar for the new height; the ResizeRedraw style handles the
        /// repaint.
        /// </summary>
        protected override void OnResize(EventArgs e) { base.OnResize(e); Rebuild(); }

        private Rectangle RowRect(int top, int height)
        {
            // Takes the client width, minus the scroll bar while it is visible, minus 6 margins on
            // each side, with a floor of 120 so very narrow windows clip on the right instead of
            // collapsing.
            int w = ClientSize.Width - (scroll.Visible ? scroll.Width : 0) - Theme.S(12);
            return new Rectangle(Theme.S(6), top, Math.Max(Theme.S(120), w), height);
        }

        private static Rectangle InnerRect(Rectangle rowRect)
        {
            // The 24 indent puts process rows and header cells to the right of the card's
            // expander.
            return new Rectangle(rowRect.X + Theme.S(24), rowRect.Y, rowRect.Width - Theme.S(24), rowRect.Height);
        }

        // Column geometry for process rows and the matching headers.
        private struct Columns
        {
            public Rectangle Name, Pid, Cpu, Io, Memory;
        }

        /// <summary>
        /// HeaderLabels, HeaderKeys and HeaderCells are parallel: index i in each means the same
        /// column, so all three must keep the same length and order.
        /// </summary>
        private static readonly string[] HeaderLabels = { "名前", "負荷", "PID", "CPU", "読み書き", "メモリ" };
        private static readonly ProcSort[] HeaderKeys =
            { ProcSort.Name, ProcSort.Load, ProcSort.Pid, ProcSort.Cpu, ProcSort.Io, ProcSort.Memory };

        /// <summary>
        /// The numeric columns have fixed widths, and the name column takes what is left, at least
        /// 70. At scale 1 with an inner width of 500, the name gets 500 - 72 - 70 - 52 - 46 - 16 =
        /// 244. Memory loses 8 of its 72 as right padding.
        /// </summary>
        private static Columns ColumnsOf(Rectangle inner)
        {
            int pad = Theme.S(8);
            int memW = Theme.S(72), ioW = Theme.S(70), cpuW = Theme.S(52), pidW = Theme.S(46);
            int nameW = Math.Max(Theme.S(70), inner.Width - memW - ioW - cpuW - pidW - pad * 2);
            Columns c = new Columns();
            int x = inner.X + pad;
            c.Name = new Rectangle(x, inner.Y, nameW, inner.Height); x += nameW;
            c.Pid = new Rectangle(x, inner.Y, pidW, inner.Height); x += pidW;
            c.Cpu = new Rectangle(x, inner.Y, cpuW, inner.Height); x += cpuW;
            c.Io = new Rectangle(x, inner.Y, ioW, inner.Height); x += ioW;
            c.Memory = new Rectangle(x, inner.Y, memW - pad, inner.Height);
            return c;
        }

        // Cell rects in HeaderKeys order. The name column is split so the second
        // cell takes its right-hand part.
        private Rectangle[] HeaderCells()
        {
            // Built from a row at y 0 through the same RowRect, InnerRect and ColumnsOf as process
            // rows, so header cells line up with the rows below and move when the scroll bar
            // appears.
            Columns c = ColumnsOf(InnerRect(RowRect(0, HeaderHeight)));
            int tagW = Theme.S(58);
            // The first cell keeps at least 28 wide; the second cell takes the rest of the name
            // column.
            Rectangle nm = new Rectangle(c.Name.X, c.Name.Y, Math.Max(Theme.S(28), c.Name.Width - tagW), c.Name.Height);
            Rectangle tag = new Rectangle(nm.Right, c.Name.Y, c.Name.Right - nm.Right, c.Name.Height);
            return new Rectangle[] { nm, tag, c.Pid, c.Cpu, c.Io, c.Memory };
        }

        private void ClickHeader(int cell)
        {
            if (cell < 0 || cell >= HeaderKeys.Length) return;
            ProcSort key = HeaderKeys[cell];
            // Clicking the active column flips the direction; a new column starts in the direction
            // ProcInfo.DefaultDescending gives for it.
            if (key == sortKey) sortDescending = !sortDescending;
            else
            {
                sortKey = key;
                sortDescending = ProcInfo.DefaultDescending(key);
            }
            Rebuild();
            Invalidate();
            if (SortChanged != null) SortChanged(this, EventArgs.Empty);
        }

        private int HeaderHitTest(Point p)
        {
            // The header band is fixed at the top and does not scroll, so the raw Y is tested.
            if (p.Y < 0 || p.Y >= HeaderHeight) return -1;
            Rectangle[] cells = HeaderCells();
            for (int i = 0; i < cells.Length; i++)
                if (p.X >= cells[i].Left && p.X < cells[i].Right) return i;
            return -1;
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            if (!scroll.Visible) return;
            // Each wheel event moves 48 scaled pixels in the sign's direction, whatever the size
            // of Delta; scrolling down gives a negative Delta and so a larger value.
            int delta = Theme.S(48) * Math.Sign(e.Delta) * -1;
            // Clamps to the same reachable limit as dragging; WinForms throws if Value is set
            // outside Minimum and Maximum.
            int max = Math.Max(0, scroll.Maximum - scroll.LargeChange + 1);
            int v = scroll.Value + delta;
            if (v < 0) v = 0;
            if (v > max) v = max;
            scroll.Value = v;
            Invalidate();
        }

        private int hoverHeader = -1;

        /// <summary>
        /// Taking focus on hover lets the control receive wheel messages without a click first.
        /// </summary>
        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); if (CanFocus) Focus(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hoverRow = -1; hoverHeader = -1; Invalidate(); }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int header = HeaderHitTest(e.Location);
            // Header hover and row hover exclude each other, so only one highlight shows.
            int h = header >= 0 ? -1 : HitTest(e.Y);
            // Repaints only when a hover target changes, not on every mouse move.
            if (h != hoverRow || header != hoverHeader)
            {
                hoverRow = h;
                hoverHeader = header;
                Cursor = header >= 0 ? Cursors.Hand : Cursors.Default;
                Invalidate();
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (CanFocus) Focus();
            int header = HeaderHitTest(e.Location);
            // A header click only sorts and leaves the selection untouched.
            if (header >= 0) { ClickHeader(header); return; }
            int idx = HitTest(e.Y);
            if (idx < 0) return;
            Row r = rows[idx];
            if (r.IsCategory)
            {
                // A card click toggles expansion and selects the whole category (pid -1). Rebuild
                // is needed because the set of rows changes.
                expanded[r.CategoryIndex] = !expanded[r.CategoryIndex];
                SelectedCategory = r.CategoryIndex;
                SelectedPid = -1;
                Rebuild();
            }
            else if (r.Process != null)
            {
                // Selecting a process leaves the layout unchanged, so no Rebuild is needed.
                SelectedCategory = r.CategoryIndex;
                SelectedPid = r.Process.Pid;
            }
            Invalidate();
            // Raised for any row hit, including card toggles, even when the selection values end
            // up unchanged.
            if (SelectionChanged != null) SelectionChanged(this, EventArgs.Empty);
        }

        private int HitTest(int mouseY)
        {
            if (mouseY < HeaderHeight) return -1;
            // Converts a window Y to a content Y. For example, a mouse Y of 100 with a 24 header
            // and an offset of 50 gives 126, which is compared against the stored Tops.
            int y = mouseY - HeaderHeight + Offset;
            for (int i = 0; i < rows.Count; i++)
                if (y >= rows[i].Top && y < rows[i].Top + rows[i].Height) return i;
            return -1;
        }

        private int Offset { get { return scroll.Visible ? scroll.Value : 0; } }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Theme.Background);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int off = Offset;
            int headerH = HeaderHeight;
            int viewH = Math.Max(0, ClientSize.Height - headerH);
            Rectangle clip = new Rectangle(0, headerH, ClientSize.Width, viewH);
            // The clip keeps rows scrolled up under the header from showing; the header is painted
            // last, after the clip is reset.
            g.SetClip(clip);
            for (int i = 0; i < rows.Count; i++)
            {
                Row r = rows[i];
                int y = r.Top - off + headerH;
                // Skips rows that lie wholly above the header or below the client area.
                if (y + r.Height < headerH || y > ClientSize.Height) continue;
                Rectangle rect = RowRect(y, r.Height);
                if (r.IsCategory) PaintCategory(g, rect, r, i == hoverRow);
                else PaintProcess(g, rect, r, i == hoverRow);
            }
            g.ResetClip();
            PaintHeader(g);
        }

        private void PaintHeader(Graphics g)
        {
            Rectangle header = new Rectangle(0, 0, ClientSize.Width, HeaderHeight);
            using (SolidBrush bg = new SolidBrush(Theme.Surface)) g.FillRectangle(bg, header);
            using (Pen line = new Pen(Theme.Border)) g.DrawLine(line, 0, header.Bottom - 1, header.Right, header.Bottom - 1);

            Rectangle[] cells = HeaderCells();
            for (int i = 0; i < cells.Length; i++)
            {
                bool active = HeaderKeys[i] == sortKey;
                if (i == hoverHeader)
                    using (SolidBrush hov = new SolidBrush(Theme.Hover)) g.FillRectangle(hov, cells[i]);

                string label = HeaderLabels[i];
                if (active) label += sortDescending ? " ▼" : " ▲";
                ContentAlignment align = i >= 3 ? ContentAlignment.MiddleRight : ContentAlignment.MiddleLeft;
                if (i == 1) align = ContentAlignment.MiddleRight;   // right-align to match the numeric cells
                Theme.DrawText(g, label, active ? Theme.SmallBold : Theme.Small, cells[i],
                    active ? Theme.Info : Theme.TextSub, align);
            }
        }

        private void PaintCategory(Graphics g, Rectangle rect, Row r, bool hover)
        {
            CategoryInfo cat = snapshot != null ? snapshot.Categories[r.CategoryIndex] : null;
            // The card for the snapshot's main cause gets the Info border, unless the snapshot is
            // flagged calm.
            bool main = snapshot != null && !snapshot.Calm && snapshot.MainCauseIndex == r.CategoryIndex;
            Color border = main ? Theme.Info : Theme.Border;
            Color fill = hover ? Theme.Hover : Theme.Surface;
            // The selection fill shows only when the whole category is selected, not one of its
            // processes.
            if (SelectedCategory == r.CategoryIndex && SelectedPid < 0) fill = Theme.Selection;
            Theme.FillRounded(g, rect, Theme.S(6), fill, border);

            int barX = rect.X + Theme.S(10);
            DrawExpander(g, new Rectangle(rect.X + Theme.S(10), rect.Y + rect.Height / 2 - Theme.S(6), Theme.S(12), Theme.S(12)), expanded[r.CategoryIndex]);
            using (SolidBrush bar = new SolidBrush(Theme.CategoryColors[r.CategoryIndex]))
                g.FillRectangle(bar, new Rectangle(barX + Theme.S(16), rect.Y + Theme.S(10), Theme.S(4), rect.Height - Theme.S(20)));

            int bodyX = barX + Theme.S(26);

            int iconRight = bodyX;
            // The icon is scaled to fit a 24 box, keeping its aspect ratio: a 48x32 icon gets
            // scale min(0.5, 0.75) = 0.5, giving 24x16, centred vertically. The text then starts
            // after the full box plus 8 gap, whatever the icon's shape. Without an icon, text
            // starts at bodyX.
            Image icon = CategoryIcons.Get(r.CategoryIndex);
            if (icon != null && icon.Width > 0 && icon.Height > 0)
            {
                int box = Theme.S(24);
                double scale = Math.Min((double)box / icon.Width, (double)box / icon.Height);
                int w = Math.Max(1, (int)(icon.Width * scale));
                int h = Math.Max(1, (int)(icon.Height * scale));
                int y = rect.Y + (rect.Height - h) / 2;
                g.DrawImage(icon, new Rectangle(bodyX, y, w, h));
                iconRight = bodyX + box + Theme.S(8);
            }

            // 200 on the right is kept for the CPU and memory figures; the title and status text
            // get the rest, at least 90.
            int rightW = Theme.S(200);
            int textW = Math.Max(Theme.S(90), rect.Right - rightW - iconRight - Theme.S(10));
            // Uses the name from Categorizer when the snapshot gives no name for the category.
            string title = cat != null && !string.IsNullOrEmpty(cat.Name) ? cat.Name : Categorizer.Names[r.CategoryIndex];
            Theme.DrawText(g, title, Theme.BaseBold, new Rectangle(iconRight, rect.Y + Theme.S(6), textW, Theme.S(20)), Theme.Text, ContentAlignment.MiddleLeft);

            string sub = cat == null ? "計測中" : cat.Count + " 件 ・ " + Analyzer.LevelText(cat.Level);
            // While no data exists, the status line is grey; otherwise it shows the count and
            // level text, coloured by level.
            Color subColor = cat == null ? Theme.TextSub : Theme.LevelColor(cat.Level);
            Theme.DrawText(g, sub, Theme.Small, new Rectangle(iconRight, rect.Y + rect.Height - Theme.S(22), textW, Theme.S(18)), subColor, ContentAlignment.MiddleLeft);

            // The stats area holds two columns, CPU at statsX and memory 96 to the right, each
            // with a small label above a bold value.
            int statsX = rect.Right - rightW - Theme.S(10);
            string cpu = cat == null ? "-" : cat.CpuPercent.ToString("0.0") + " %";
            string mem = cat == null ? "-" : Fmt.Bytes(cat.MemoryBytes);
            Theme.DrawText(g, "CPU", Theme.Small, new Rectangle(statsX, rect.Y + Theme.S(6), Theme.S(90), Theme.S(16)), Theme.TextSub, ContentAlignment.MiddleLeft);
            Theme.DrawText(g, cpu, Theme.BaseBold, new Rectangle(statsX, rect.Y + rect.Height - Theme.S(26), Theme.S(90), Theme.S(20)), Theme.Text, ContentAlignment.MiddleLeft);
            Theme.DrawText(g, "メモリ", Theme.Small, new Rectangle(statsX + Theme.S(96), rect.Y + Theme.S(6), Theme.S(100), Theme.S(16)), Theme.TextSub, ContentAlignment.MiddleLeft);
            Theme.DrawText(g, mem, Theme.BaseBold, new Rectangle(statsX + Theme.S(96), rect.Y + rect.Height - Theme.S(26), Theme.S(100), Theme.S(20)), Theme.Text, ContentAlignment.MiddleLeft);
        }

        private static void DrawExpander(Graphics g, Rectangle box, bool open)
        {
            Point[] pts;
            // When open, the triangle points down; when closed, it points right.
            if (open)
                pts = new Point[] { new Point(box.Left, box.Top + box.Height / 4), new Point(box.Right, box.Top + box.Height / 4), new Point(box.Left + box.Width / 2, box.Bottom - box.Height / 6) };
            else
                pts = new Point[] { new Point(box.Left + box.Width / 4, box.Top), new Point(box.Right - box.Width / 6, box.Top + box.Height / 2), new Point(box.Left + box.Width / 4, box.Bottom) };
            using (SolidBrush b = new SolidBrush(Theme.TextSub)) g.FillPolygon(b, pts);
        }

        private void PaintProcess(Graphics g, Rectangle rect, Row r, bool hover)
        {
            ProcInfo p = r.Process;
            Rectangle inner = InnerRect(rect);
            // Both pid and category must match, so the same pid under another category is not
            // highlighted.
            bool selected = p != null && SelectedPid == p.Pid && SelectedCategory == r.CategoryIndex;
            Color fill = selected ? Theme.Selection : (hover ? Theme.Hover : Theme.SurfaceAlt);
            using (SolidBrush b = new SolidBrush(fill)) g.FillRectangle(b, inner);
            using (Pen sep = new Pen(Theme.Border)) g.DrawLine(sep, inner.Left, inner.Bottom - 1, inner.Right, inner.Bottom - 1);

            if (p == null)
            {
                Theme.DrawText(g, "動作中のプログラムはありません", Theme.Small, new Rectangle(inner.X + Theme.S(8), inner.Y, inner.Width - Theme.S(16), inner.Height), Theme.TextSub, ContentAlignment.MiddleLeft);
                return;
            }

            Columns c = ColumnsOf(inner);

            string origin = p.OriginLabel;
            if (origin.Length > 0)
            {
                // Draw the name with its real width plus a small gap, then let the
                // grey origin tag fill the rest of the cell.
                int nameW = Math.Min(Theme.Measure(p.Name, Theme.Base).Width + Theme.S(6), Math.Max(Theme.S(40), c.Name.Width / 2));
                Theme.DrawText(g, p.Name, Theme.Base, new Rectangle(c.Name.X, c.Name.Y, nameW, c.Name.Height), Theme.Text, ContentAlignment.MiddleLeft);
                // An origin that is present but not resolved gets an extra suffix and is drawn in
                // the caution colour.
                bool abstained = p.Origin != null && !p.Origin.Resolved;
                Theme.DrawText(g, abstained ? (origin + " (保護中)") : origin, Theme.Small,
                    new Rectangle(c.Name.X + nameW, c.Name.Y, c.Name.Width - nameW, c.Name.Height),
                    abstained ? Theme.Caution : Theme.TextSub, ContentAlignment.MiddleLeft);
            }
            else Theme.DrawText(g, p.Name, Theme.Base, c.Name, Theme.Text, ContentAlignment.MiddleLeft);
            Theme.DrawText(g, p.Pid.ToString(), Theme.Small, c.Pid, Theme.TextSub, ContentAlignment.MiddleLeft);
            // The gauge colour is driven by three times the CPU percent, so 33.3% CPU reaches 100
            // on the gauge scale.
            Theme.DrawText(g, p.CpuPercent.ToString("0.0") + "%", Theme.Small, c.Cpu, Theme.GaugeColor(p.CpuPercent * 3), ContentAlignment.MiddleRight);
            // Below 0.05 MB/s the figure is grey; above it, the colour comes from the rate as a
            // percent of DiskMeter.ReferenceMBps.
            bool hasIo = p.IoMBps >= 0.05;
            Theme.DrawText(g, Fmt.MBps(p.IoMBps), Theme.Small, c.Io, hasIo ? Theme.GaugeColor(p.IoMBps / DiskMeter.ReferenceMBps * 100) : Theme.TextSub, ContentAlignment.MiddleRight);
            Theme.DrawText(g, Fmt.Bytes(p.WorkingSet), Theme.Small, c.Memory, Theme.Text, ContentAlignment.MiddleRight);
        }

        /// <summary>
        /// One layout entry; Top is in content coordinates, before the scroll offset and header
        /// height are applied.
        /// </summary>
        private sealed class Row
        {
            public bool IsCategory;
            public int CategoryIndex;
            public ProcInfo Process;
            public int Top, Height;
        }
    }
}
