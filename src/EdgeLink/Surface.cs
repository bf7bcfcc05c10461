using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace EdgeLink
{
    // The EdgeLink UI is custom-painted: one Control, everything in "logical" coordinates
    // that GDI+ scales by Dpi.K.
    internal abstract class Surface : Control
    {
        /// <summary>
        /// Custom painting with double buffering keeps drags from flickering; turning off
        /// Selectable stops a click from moving keyboard focus onto the surface.
        /// </summary>
        protected Surface()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
        }

        // Widths/heights the drawing code speaks in.
        protected int LW { get { return (int)Math.Round(Width / Dpi.K); } }
        /// <summary>
        /// LW and LH round, while P truncates. At Dpi.K 1.5, a 601px width is 401 logical units.
        /// </summary>
        protected int LH { get { return (int)Math.Round(Height / Dpi.K); } }

        // Show the surface with the colour of whatever panel it sits on.
        protected Color ParentBack { get { return Parent != null ? Parent.BackColor : Theme.Bg; } }

        /// <summary>
        /// Turns mouse pixels back into logical units by truncating. At Dpi.K 1.5, X 150 and X 151
        /// both become 100.
        /// </summary>
        protected Point P(MouseEventArgs e) { return new Point((int)(e.X / Dpi.K), (int)(e.Y / Dpi.K)); }

        /// <summary>
        /// Left empty because OnPaint clears with the parent colour itself, so a separate
        /// background pass would only paint twice.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e) { }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Clear fills the whole area regardless of the transform. ScaleTransform must come
            // before Paint96 so its logical coordinates are scaled.
            g.Clear(ParentBack);
            g.ScaleTransform(Dpi.K, Dpi.K);
            Gfx.Quality(g);
            Paint96(g);
        }
        /// <summary>
        /// Overrides draw in logical units with the scale transform already applied.
        /// </summary>
        protected abstract void Paint96(Graphics g);
    }

    // The screen-layout editor: a grid of positions - drag a tile to move it to another
    // cell, right-click an offline device to forget it - the main screen (the device that
    // owns the keyboard/mouse) is marked, and devices cut off from it are flagged.
    internal sealed class LayoutCanvas : Surface
    {
        /// <summary>
        /// The grid stride is CellW+Gap by CellH+Gap, which is 128 by 100. CellRect and HitCell
        /// hard-code those sums, so changing a size or the gap means changing them too.
        /// </summary>
        const int CellW = 118, CellH = 90, Gap = 10;
        const int Cols = Config.GridCols, Rows = Config.GridRows;
        readonly Config cfg;
        readonly Func<string, Peer> find;
        public event Action Changed;

        // Fixed cell size: the whole grid.
        public static Size LogicalSize { get { return new Size(632, 292); } }

        int hoverCol = -1, hoverRow = -1;
        public LayoutCanvas(Config cfg, Func<string, Peer> find)
        {
            this.cfg = cfg;
            this.find = find;
            // 632 x 292 is the grid plus a 1px margin on each side: 1 + 4*128 + 118 + 1 = 632, and
            // 1 + 2*100 + 90 + 1 = 292.
            Size = LogicalSize;
        }

        // Tile rectangle for absolute grid cell (col, row): 118x90 tiles, 10 apart, 1px inset.
        Rectangle CellRect(int col, int row) { return new Rectangle(1 + col * 128, 1 + row * 100, CellW, CellH); }

        /// <summary>
        /// The out values are written even when this returns false, so callers that store them
        /// directly must reset them on a miss.
        /// </summary>
        bool HitCell(Point p, out int col, out int row)
        {
            // Division truncates toward zero, so X from -126 to 0 also gives col 0. That is why
            // the p.X < 1 test follows.
            col = (p.X - 1) / 128;
            row = (p.Y - 1) / 100;
            if (p.X < 1 || p.Y < 1 || col < 0 || col >= Cols || row < 0 || row >= Rows) return false;
            // Contains rejects the gaps. X 125 gives col 0, but tile 0 only spans X 1 to 118.
            return CellRect(col, row).Contains(p);
        }

        // Devices with a link route to the main screen through other screens - only
        // those can take input.
        HashSet<int> Reachable()
        {
            // Breadth-first search from the main cell through occupied cells that share an edge;
            // diagonal neighbours do not link. Keys are row*Cols+col, so cell (2,1) is key 7.
            HashSet<int> seen = new HashSet<int>();
            Queue<int> queue = new Queue<int>();
            // The main cell is seeded without an occupancy check, so it is always in the result.
            int startKey = cfg.MainRow * Cols + cfg.MainCol;
            seen.Add(startKey); queue.Enqueue(startKey);
            int[] dx = { 1, -1, 0, 0 }, dy = { 0, 0, 1, -1 };
            while (queue.Count > 0)
            {
                int key = queue.Dequeue();
                int c = key % Cols, r = key / Cols;
                for (int dir = 0; dir < 4; dir++)
                {
                    int nc = c + dx[dir], nr = r + dy[dir];
                    if (nc < 0 || nr < 0 || nc >= Cols || nr >= Rows) continue;
                    int nkey = nr * Cols + nc;
                    if (seen.Contains(nkey) || cfg.WhoIsAt(nc, nr) == null) continue;
                    seen.Add(nkey); queue.Enqueue(nkey);
                }
            }
            return seen;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            Point p = P(e);
            int col, row;
            // Any occupied cell starts a drag, the main screen included.
            if (e.Button == MouseButtons.Left && HitCell(p, out col, out row) && cfg.WhoIsAt(col, row) != null)
            {
                dragging = true; dragCol = col; dragRow = row;
                Rectangle rect = CellRect(col, row);
                // The grab offset keeps the ghost anchored at the point where the tile was picked
                // up.
                grab = new Point(p.X - rect.X, p.Y - rect.Y);
                mouse = p;
                // Capture keeps mouse moves and the release arriving even when the cursor leaves
                // the control.
                Cursor = Cursors.SizeAll; Capture = true;
                Invalidate();
            }
            else if (e.Button == MouseButtons.Right && HitCell(p, out col, out row))
            {
                string who = cfg.WhoIsAt(col, row);
                // An empty id is the main screen, and a null from find means offline, so only
                // offline devices get the menu.
                if (!String.IsNullOrEmpty(who) && find(who) == null)
                {
                    ContextMenuStrip menu = new ContextMenuStrip();
                    string forgetId = who;
                    // Forget is saved before Changed fires, so listeners see the persisted layout.
                    menu.Items.Add("Forget this device", null, delegate { cfg.Forget(forgetId); cfg.Save(); Invalidate(); if (Changed != null) Changed(); });
                    // Disposed once closed, after any click on it has run.
                    menu.Closed += delegate { BeginInvoke(new MethodInvoker(menu.Dispose)); };
                    menu.Show(this, e.Location);
                }
            }
            base.OnMouseDown(e);
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            Point p = P(e);
            int col, row;
            if (dragging)
            {
                mouse = p;
                // HitCell has already written the hover fields. They are reset on a miss so a gap
                // or an off-grid point highlights no cell.
                if (!HitCell(p, out hoverCol, out hoverRow)) { hoverCol = hoverRow = -1; }
                Invalidate();
            }
            else
            {
                bool onTile = HitCell(p, out col, out row) && cfg.WhoIsAt(col, row) != null;
                Cursor = onTile ? Cursors.Hand : Cursors.Default;
            }
            base.OnMouseMove(e);
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (dragging)
            {
                dragging = false; Capture = false; Cursor = Cursors.Default;
                int col, row;
                // Dropping on the source cell, in a gap, or outside the grid moves and saves
                // nothing.
                if (HitCell(P(e), out col, out row) && (col != dragCol || row != dragRow))
                {
                    cfg.MoveCell(dragCol, dragRow, col, row);
                    cfg.Save();
                    if (Changed != null) Changed();
                }
                hoverCol = hoverRow = -1;
                Invalidate();
            }
            base.OnMouseUp(e);
        }

        protected override void Paint96(Graphics g)
        {
            // Reachability is computed from the saved layout, so during a drag it reflects the
            // positions before the drop.
            HashSet<int> reachable = Reachable();
            List<Slot> slots = cfg.SlotsSnapshot();
            for (int r = 0; r < Rows; r++) for (int c = 0; c < Cols; c++)
            {
                Rectangle rect = CellRect(c, r);
                string who = cfg.WhoIsAt(c, r);
                // The picked tile's own cell is drawn as an empty placeholder so the tile looks
                // lifted out.
                bool picked = dragging && c == dragCol && r == dragRow;
                bool dropHere = dragging && c == hoverCol && r == hoverRow && !picked;

                if (who == null || picked)
                {
                    // Placeholder cell - the drop targets while dragging.
                    using (Pen pen = new Pen(dropHere ? Theme.Accent2 : Theme.Border, dropHere ? 2 : 1))
                    {
                        pen.DashStyle = DashStyle.Dash;
                        Gfx.DrawRound(g, pen, new RectangleF(rect.X + 0.5f, rect.Y + 0.5f, rect.Width - 1, rect.Height - 1), 12);
                    }
                    if (dropHere) { using (SolidBrush b = new SolidBrush(Color.FromArgb(28, Theme.Accent2))) Gfx.FillRound(g, b, rect, 12); }
                    continue;
                }
                DrawTile(g, rect, who, slots, reachable.Contains(r * Cols + c), dropHere, 255);
            }
            // The ghost is drawn after the loop so it sits above every tile. It is passed
            // reachable=true, so it never shows the amber flag.
            if (dragging)
            {
                // Chase ghost, drawn above the grid following the cursor exactly.
                string ghost = cfg.WhoIsAt(dragCol, dragRow);
                if (ghost != null)
                {
                    Rectangle moved = new Rectangle(mouse.X - grab.X, mouse.Y - grab.Y, CellW, CellH);
                    DrawTile(g, moved, ghost, slots, true, false, 215);
                }
            }
        }

        // One placed device (or the main screen when `who` is empty), with the given alpha.
        void DrawTile(Graphics g, Rectangle rect, string who, List<Slot> slots, bool reachable, bool dropTarget, int alpha)
        {
            // An empty id denotes the main screen.
            bool main = who.Length == 0;
            string name, status;
            Color dot;
            Peer peer = null;
            bool onlineClaimed = false;
            if (main)
            {
                name = cfg.DeviceName; status = "This PC · main"; dot = Theme.Green;
                onlineClaimed = true;
            }
            else
            {
                name = "Device";
                // Falls back to "Device" when no slot has this id; if several slots match, the
                // last one wins.
                foreach (Slot s in slots) if (s.Id == who) name = s.Name;
                peer = find(who);
                onlineClaimed = peer != null;
                status = onlineClaimed ? peer.W + " × " + peer.H : "Offline";
                dot = onlineClaimed ? Theme.Green : Theme.Muted;
            }

            RectangleF fill = new RectangleF(rect.X + 0.5f, rect.Y + 0.5f, rect.Width - 1, rect.Height - 1);
            if (main)
            {
                using (LinearGradientBrush b = new LinearGradientBrush(fill,
                           Color.FromArgb(alpha, Theme.Accent), Color.FromArgb(alpha, Theme.Accent2), 40))
                    Gfx.FillRound(g, b, fill, 12);
            }
            else
            {
                // A dim fill marks offline devices. The amber border and text separately flag
                // cells cut off from the main one.
                using (SolidBrush b = new SolidBrush(Color.FromArgb(alpha, onlineClaimed ? Theme.Card2 : Color.FromArgb(24, 28, 50))))
                    Gfx.FillRound(g, b, fill, 12);
                using (Pen pen = new Pen(Color.FromArgb(alpha, !reachable ? Theme.Amber : (dropTarget ? Theme.Accent2 : Theme.Border)), !reachable ? 1.6f : 1))
                    Gfx.DrawRound(g, pen, fill, 12);
            }
            Color iconColor = Color.FromArgb(alpha, main ? Color.White : (onlineClaimed ? Theme.Accent2 : Theme.Muted));
            Gfx.Text(g, main ? Theme.GMonitor : Theme.GLaptop, Theme.Icons(15), iconColor,
                new RectangleF(rect.X + Gap, rect.Y + 8, 26, 26), StringAlignment.Center, StringAlignment.Center);
            using (SolidBrush b = new SolidBrush(Color.FromArgb(alpha, dot)))
                g.FillEllipse(b, rect.Right - 20, rect.Y + 15, 9, 9);

            Gfx.Text(g, name, Theme.Font(10f, true), Color.FromArgb(alpha, onlineClaimed ? Color.White : Theme.Muted),
                new RectangleF(rect.X + Gap, rect.Y + 40, rect.Width - 16, 22), StringAlignment.Near, StringAlignment.Center);
            Gfx.Text(g, !reachable ? "Not connected to the others" : status, Theme.Font(8.5f, false),
                Color.FromArgb(alpha, !reachable ? Theme.Amber : (main ? Color.FromArgb(225, 255, 255, 255) : Theme.Muted)),
                new RectangleF(rect.X + Gap, rect.Y + 62, rect.Width - 14, 20), StringAlignment.Near, StringAlignment.Center);
        }

        // Drags and clicks
        int dragCol = -1, dragRow = -1;
        bool dragging;
        Point mouse, grab;
    }

    // A row of the device table: name, status dot, text, right-side text or button.
    internal sealed class DeviceRow
    {
        public object Tag;
        public string Name = "", Sub = "", Right = "";
        public Color Dot = Theme.Muted;
        public string ButtonText; // null = no button
    }

    // Rows painted on the sunken card fill; a pill button on buttoned rows.
    internal sealed class DeviceList : Surface
    {
        public const int RowH = 56;

        // Raised with the row whose button was clicked.
        public event Action<DeviceRow> ButtonClicked;

        public List<DeviceRow> Rows = new List<DeviceRow>();
        public string EmptyTitle = "", EmptyText = "";

        /// <summary>
        /// The button is right-aligned 16 from the edge and centred vertically in the 56 row: 12 +
        /// 32 + 12. For example, at w 600, row 2 gives (466, 124, 118, 32).
        /// </summary>
        RectangleF ButtonRect(int row, int w) { return new RectangleF(w - 134, row * RowH + 12, 118, 32); }

        int HitButton(Point p)
        {
            // Uses LW, the same width Paint96 uses, so the hit area matches the drawn button.
            int w = LW;
            for (int i = 0; i < Rows.Count; i++)
                if (Rows[i].ButtonText != null && ButtonRect(i, w).Contains(p)) return i;
            return -1;
        }

        int hoverRow = -1;
        protected override void OnMouseMove(MouseEventArgs e)
        {
            int hit = HitButton(P(e));
            // Repaints only when the hovered button changes, not on every move.
            if (hit != hoverRow) { hoverRow = hit; Cursor = hit >= 0 ? Cursors.Hand : Cursors.Default; Invalidate(); }
            base.OnMouseMove(e);
        }
        protected override void OnMouseLeave(EventArgs e)
        {
            if (hoverRow != -1) { hoverRow = -1; Cursor = Cursors.Default; Invalidate(); }
            base.OnMouseLeave(e);
        }
        protected override void OnMouseClick(MouseEventArgs e)
        {
            int idx = HitButton(P(e));
            if (idx >= 0 && ButtonClicked != null) ButtonClicked(Rows[idx]);
            base.OnMouseClick(e);
        }

        protected override void Paint96(Graphics g)
        {
            int w = LW;
            if (Rows.Count == 0)
            {
                Gfx.Text(g, Theme.GLaptop, Theme.Icons(22), Color.FromArgb(120, Theme.Muted),
                    new RectangleF(0, 4, w, 40), StringAlignment.Center, StringAlignment.Center);
                Gfx.Text(g, EmptyTitle, Theme.Font(10.5f, true), Theme.Text,
                    new RectangleF(0, 46, w, 22), StringAlignment.Center, StringAlignment.Center);
                Gfx.Paragraph(g, EmptyText, Theme.Font(9f, false), Theme.Muted,
                    new RectangleF(24, 70, w - 48, 60), StringAlignment.Center);
                return;
            }
            for (int i = 0; i < Rows.Count; i++)
            {
                DeviceRow row = Rows[i];
                int y = i * RowH;
                // Each row is inset to 50 high, leaving a 6-unit gap between rows.
                RectangleF rect = new RectangleF(0.5f, y + 2.5f, w - 1.5f, RowH - 6);
                using (SolidBrush b = new SolidBrush(Theme.Card2)) Gfx.FillRound(g, b, rect, 12);
                using (SolidBrush b = new SolidBrush(row.Dot)) g.FillEllipse(b, 16, y + RowH / 2f - 5, 10, 10);
                Gfx.Text(g, Theme.GLaptop, Theme.Icons(15), Theme.Accent2,
                    new RectangleF(38, y, 30, RowH), StringAlignment.Center, StringAlignment.Center);

                // On buttoned rows, the right-side text ends at w-144, 10 units before the button
                // starting at w-134.
                float textWidth = w - (row.ButtonText != null ? 330 : 250);
                Gfx.Text(g, row.Name, Theme.Font(10.5f, true), Theme.Text,
                    new RectangleF(76, y + 8, textWidth, 22), StringAlignment.Near, StringAlignment.Center);
                Gfx.Text(g, row.Sub, Theme.Font(9, false), Theme.Muted,
                    new RectangleF(76, y + 29, textWidth, 18), StringAlignment.Near, StringAlignment.Center);

                if (row.ButtonText != null)
                {
                    RectangleF r = ButtonRect(i, w);
                    using (LinearGradientBrush b = new LinearGradientBrush(r, Theme.Accent, Theme.Accent2, 0f))
                        Gfx.FillRound(g, b, r, 9);
                    // The hover highlight is a translucent white layer over the gradient, drawn
                    // before the label so the label stays on top.
                    if (hoverRow == i) { using (SolidBrush b = new SolidBrush(Color.FromArgb(34, 255, 255, 255))) Gfx.FillRound(g, b, r, 9); }
                    Gfx.Text(g, row.ButtonText, Theme.Font(9, true), Color.White, r, StringAlignment.Center, StringAlignment.Center);
                    Gfx.Text(g, row.Right, Theme.Font(9.5f, true), Theme.Muted,
                        new RectangleF(w - 330, y, 186, RowH), StringAlignment.Far, StringAlignment.Center);
                }
                else
                {
                    Gfx.Text(g, row.Right, Theme.Font(9.5f, true), Theme.Muted,
                        new RectangleF(w - 180, y, 164, RowH), StringAlignment.Far, StringAlignment.Center);
                }
            }
        }
    }
}
