/*
 * Provides the flat-styled WinForms pieces the windows are built from. Painted controls (tiles,
 * cards, header band) redraw from fields whenever a setter invalidates them. Layout panels (Stack,
 * FormGrid, PageHost) position their children. The Widgets factory methods return preconfigured
 * controls. PageHost only raises Navigate on a click; its owner decides when to call ShowPage. All
 * colours and fonts come from Theme, and since its fonts are shared, none of these controls
 * disposes them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace BackupBox.Common
{
    public interface IPageFlow
    {
        IEnumerable<string> PageKeys { get; }
        void NavigateTo(string key);
    }

    public static class Branding
    {
        /// <summary>No artwork exists yet: a blank square in the accent colour stands in for the icon.</summary>
        public static Icon AppIcon(int size)
        {
            // GetHicon makes a separate icon handle, so the returned Icon does not depend on the
            // bitmap that is disposed when the using block ends.
            using (var bmp = new Bitmap(size, size))
            {
                using (Graphics g = Graphics.FromImage(bmp)) g.Clear(Theme.Accent);
                return Icon.FromHandle(bmp.GetHicon());
            }
        }
    }

    public class FlatButton : Button
    {
        /// <summary>
        /// Primary buttons fill with the accent colour and white text. Others are card-coloured
        /// with a line-coloured border. The right margin of 8 spaces buttons that sit in a row.
        /// </summary>
        public FlatButton(bool primary)
        {
            FlatStyle = FlatStyle.Flat;
            Font = Theme.Body();
            Cursor = Cursors.Hand;
            BackColor = primary ? Theme.Accent : Theme.Card;
            ForeColor = primary ? Color.White : Theme.Text1;
            FlatAppearance.BorderColor = primary ? Theme.Accent : Theme.Line;
            Margin = new Padding(0, 0, 8, 0);
        }
    }

    /// <summary>A bordered box that hosts one input control at the given width.</summary>
    public class FieldHost : Panel
    {
        /// <summary>
        /// The hosted control sits 4 px in and gets width - 10, and the box is 8 px taller than the
        /// control. For example, width 200 and a 20 px control give a 200 x 28 box holding a 190 px
        /// field. A TextBox loses its own border so only the host's border shows.
        /// </summary>
        public FieldHost(Control c, int width)
        {
            BorderStyle = BorderStyle.FixedSingle;
            BackColor = Color.White;
            Margin = new Padding(0, 0, 0, 10);
            c.Location = new Point(4, 3);
            c.Width = width - 10;
            if (c is TextBox) ((TextBox)c).BorderStyle = BorderStyle.None;
            Size = new Size(width, c.Height + 8);
            Controls.Add(c);
        }
    }

    public class Badge : Label
    {
        public Badge()
        {
            AutoSize = true;
            Font = Theme.Bold(9.5f);
            Padding = new Padding(10, 3, 10, 3);
            ForeColor = Theme.Text2; BackColor = Theme.Page;
        }
        public void SetOk(string text) { Set(text, Theme.Ok, Theme.OkSoft); }
        public void SetWarn(string text) { Set(text, Theme.Warn, Theme.WarnSoft); }
        public void SetErr(string text) { Set(text, Theme.Err, Theme.ErrSoft); }
        /// <summary>
        /// Every state puts the dot before the text, so Text reads like "● text". The tests compare
        /// against that whole string.
        /// </summary>
        private void Set(string text, Color fore, Color back) { Text = "● " + text; ForeColor = fore; BackColor = back; }
    }

    public class MetricTile : Control
    {
        private string _caption = "", _value = "-", _unit = "";
        private Color _valueColor = Theme.Text1;
        public string Caption { get { return _caption; } set { _caption = value; Invalidate(); } }
        public string Value { get { return _value; } set { _value = value; Invalidate(); } }
        public string Unit { get { return _unit; } set { _unit = value; Invalidate(); } }
        public Color ValueColor { get { return _valueColor; } set { _valueColor = value; Invalidate(); } }

        public MetricTile()
        {
            DoubleBuffered = true; BackColor = Theme.Page;
            Margin = new Padding(0, 0, 10, 0);
        }

        /// <summary>
        /// The unit is drawn right after the measured width of the value and 10 px lower. For
        /// example, a value 120 px wide puts the unit at x 130. Each property setter invalidates,
        /// so a change repaints without the owner asking.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            TextRenderer.DrawText(e.Graphics, _caption, Theme.Body(), new Point(12, 8), Theme.Text2);
            Font big = Theme.Bold(16f);
            TextRenderer.DrawText(e.Graphics, _value, big, new Point(10, 26), _valueColor);
            int w = TextRenderer.MeasureText(_value, big).Width;
            TextRenderer.DrawText(e.Graphics, _unit, Theme.Body(), new Point(10 + w, 36), Theme.Text2);
        }
    }

    /// <summary>White panel with a painted title line; content goes into Body.</summary>
    public class Card : Panel
    {
        private readonly string _title;
        private string _subtitle = "";
        public Panel Body { get; private set; }
        public string Subtitle { get { return _subtitle; } set { _subtitle = value ?? ""; Invalidate(); } }
        public Color BodyColor { get { return Body.BackColor; } set { Body.BackColor = value; } }

        /// <summary>
        /// headerHeight becomes the top padding, which keeps the filling Body below the painted
        /// title.
        /// </summary>
        public Card(string title, int headerHeight)
        {
            _title = title;
            BackColor = Theme.Card;
            Padding = new Padding(18, headerHeight, 18, 8);
            Margin = new Padding(0, 0, 0, 14);
            Body = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Card };
            Controls.Add(Body);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Font f = Theme.Bold(11f);
            TextRenderer.DrawText(e.Graphics, _title, f, new Point(16, 14), Theme.Text1);
            // The subtitle starts 10 px after the measured title width and 3 px lower, to line up
            // with its smaller font.
            int x = 16 + TextRenderer.MeasureText(_title, f).Width + 10;
            TextRenderer.DrawText(e.Graphics, _subtitle, Theme.Body(), new Point(x, 17), Theme.Text2);
            // The outline is drawn at Width - 1 and Height - 1 because a rectangle's outline
            // covers one pixel more than its size.
            using (var p = new Pen(Theme.Line)) e.Graphics.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
        }
    }

    /// <summary>
    /// Lays its children out top to bottom in the order added, honouring their margins. Children
    /// that do not size themselves are stretched to the stack's width; a fill child takes the
    /// remaining height. With AutoSize the stack takes the height of its content.
    /// </summary>
    public class Stack : Panel
    {
        /// <summary>
        /// _items and _fill are parallel lists: entry i of _fill says whether item i takes the
        /// remaining height.
        /// </summary>
        private readonly List<Control> _items = new List<Control>();
        private readonly List<bool> _fill = new List<bool>();

        public void Add(Control c, bool fill)
        {
            _items.Add(c); _fill.Add(fill);
            Controls.Add(c);
            PerformLayout();
        }

        /// <summary>
        /// Reset disposes every child added so far, so controls passed to Add cannot be reused
        /// afterwards.
        /// </summary>
        public void Reset()
        {
            foreach (Control c in _items) c.Dispose();
            _items.Clear(); _fill.Clear();
            Controls.Clear();
            PerformLayout();
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            int y = Padding.Top + AutoScrollPosition.Y;
            // Width less a scroll bar, so showing the vertical bar never needs a horizontal one.
            int w = (AutoScroll ? Width - SystemInformation.VerticalScrollBarWidth : ClientSize.Width) - Padding.Horizontal;
            for (int i = 0; i < _items.Count; i++)
            {
                Control c = _items[i];
                y += c.Margin.Top;
                int cw = w - c.Margin.Horizontal;
                // AutoSize children are asked for their preferred size at the available width, so
                // a wrapping label gets its wrapped height. Other children keep their height and
                // get exactly the available width.
                Size pref = c.AutoSize ? c.GetPreferredSize(new Size(cw, 0)) : new Size(cw, c.Height);
                // A fill child takes what is left between y and the bottom padding and margin,
                // never less than its MinimumSize height. For example, client height 500, y 120
                // and zero bottoms give 380.
                int h = _fill[i] ? Math.Max(c.MinimumSize.Height, ClientSize.Height - Padding.Bottom - c.Margin.Bottom - y) : pref.Height;
                c.SetBounds(Padding.Left + c.Margin.Left, y, pref.Width, h);
                // y advances by c.Height rather than h, so a child that adjusted its own height is
                // stacked by the height it actually took.
                y += c.Height + c.Margin.Bottom;
            }
            // content is the full height in unscrolled terms: the scroll offset is added back and
            // the bottom padding is included.
            int content = y - AutoScrollPosition.Y + Padding.Bottom;
            // With AutoScroll the content height becomes the scroll extent. Otherwise an AutoSize
            // stack resizes itself, but only when the height differs, because setting Height lays
            // it out again.
            if (AutoScroll) AutoScrollMinSize = new Size(0, content);
            else if (AutoSize && Height != content) Height = content;
            base.OnLayout(e);
        }
    }

    /// <summary>Two-column form: fixed-width labels on the left, controls on the right.</summary>
    public class FormGrid : TableLayoutPanel
    {
        /// <summary>
        /// Every Add call takes a new auto-sized row from NextRow, so rows appear in call order.
        /// </summary>
        public FormGrid(int labelWidth)
        {
            ColumnCount = 2;
            ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, labelWidth));
            ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        }

        public void Add(string label, Control c)
        {
            int row = NextRow();
            Controls.Add(new Label { Text = label, AutoSize = true, Font = Theme.Body(), ForeColor = Theme.Text2, Margin = new Padding(0, 6, 0, 0) }, 0, row);
            Controls.Add(c, 1, row);
        }

        public void AddSpan(Control c)
        {
            Controls.Add(c, 0, NextRow());
            SetColumnSpan(c, 2);
        }

        /// <summary>
        /// Leaves the label column empty, so the control lines up under the other controls.
        /// </summary>
        public void AddRight(Control c) { Controls.Add(c, 1, NextRow()); }

        private int NextRow()
        {
            RowStyles.Add(new RowStyle(SizeType.AutoSize));
            return RowCount++;
        }
    }

    public class HeaderBand : Control
    {
        private readonly string _title;
        private string _state = "", _detail = "";
        private Color _color = Theme.Text2;

        public HeaderBand(string title)
        {
            _title = title;
            Dock = DockStyle.Top; Height = 60;
            BackColor = Theme.Head; DoubleBuffered = true;
        }

        public void SetStatus(string state, string detail, Color color)
        {
            _state = state; _detail = detail; _color = color;
            Invalidate();
        }

        /// <summary>
        /// The right side is laid out from the edge inward. The detail text ends 20 px from the
        /// edge, the state text ends 12 px before it, and a 10 px dot in the status colour sits 16
        /// px left of the state. For example, width 800, detail 100 px and state 50 px put the
        /// state at x 618 and the dot at 602.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Font big = Theme.Bold(14f);
            TextRenderer.DrawText(e.Graphics, "BackupBox", big, new Point(20, 16), Color.White);
            int x = 28 + TextRenderer.MeasureText("BackupBox", big).Width;
            TextRenderer.DrawText(e.Graphics, _title, Theme.Body(), new Point(x, 22), Theme.LogText);
            int dw = TextRenderer.MeasureText(_detail, Theme.Body()).Width;
            TextRenderer.DrawText(e.Graphics, _detail, Theme.Body(), new Point(Width - 20 - dw, 22), Theme.LogText);
            int sw = TextRenderer.MeasureText(_state, Theme.Bold(9.5f)).Width;
            int sx = Width - 32 - dw - sw;
            TextRenderer.DrawText(e.Graphics, _state, Theme.Bold(9.5f), new Point(sx, 21), Color.White);
            using (var b = new SolidBrush(_color)) e.Graphics.FillEllipse(b, sx - 16, 25, 10, 10);
        }
    }

    /// <summary>Left navigation plus one page panel per key; only the current page is visible.</summary>
    public class PageHost : Panel
    {
        /// <summary>
        /// All three collections share the page keys, and _keys keeps the order in which pages were
        /// added.
        /// </summary>
        private readonly List<string> _keys = new List<string>();
        private readonly Dictionary<string, Panel> _pages = new Dictionary<string, Panel>();
        private readonly Dictionary<string, Button> _nav = new Dictionary<string, Button>();
        private readonly Panel _navBar;

        public event Action<string> Navigate;
        public string Current { get; private set; }
        public IEnumerable<string> PageKeys { get { return _keys; } }

        public PageHost()
        {
            Dock = DockStyle.Fill; BackColor = Theme.Page;
            _navBar = new Panel { Dock = DockStyle.Left, Width = 150, BackColor = Theme.Card, Padding = new Padding(0, 12, 0, 0) };
            Controls.Add(_navBar);
        }

        /// <summary>
        /// Both the page and its button are brought to the front. The page then docks last and
        /// fills the area beside the nav bar. Top-docked buttons stack in the order added, with the
        /// first at the top.
        /// </summary>
        public void AddPage(string key, string title)
        {
            var page = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Page, Padding = new Padding(20), Visible = false };
            Controls.Add(page);
            page.BringToFront();
            var b = new Button
            {
                Text = title, Dock = DockStyle.Top, Height = 40, FlatStyle = FlatStyle.Flat, Font = Theme.Body(),
                TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(18, 0, 0, 0), Cursor = Cursors.Hand
            };
            b.FlatAppearance.BorderSize = 0;
            // A click only raises Navigate; the visible page does not change until something calls
            // ShowPage.
            b.Click += delegate { if (Navigate != null) Navigate(key); };
            _navBar.Controls.Add(b);
            b.BringToFront();
            _keys.Add(key); _pages[key] = page; _nav[key] = b;
        }

        /// <summary>
        /// An unknown key hides every page and highlights no button, without an error.
        /// </summary>
        public void ShowPage(string key)
        {
            Current = key;
            foreach (string k in _keys)
            {
                _pages[k].Visible = k == key;
                _nav[k].BackColor = k == key ? Theme.Page : Theme.Card;
                _nav[k].ForeColor = k == key ? Theme.Accent : Theme.Text1;
            }
        }

        /// <summary>
        /// AddStack and AddFillCard index _pages directly, so AddPage must already have run for the
        /// key.
        /// </summary>
        public Stack AddStack(string key, string title)
        {
            var s = new Stack { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Page };
            s.Add(new Label { Text = title, AutoSize = true, Font = Theme.Bold(14f), ForeColor = Theme.Text1, Margin = new Padding(0, 0, 0, 12) }, false);
            _pages[key].Controls.Add(s);
            return s;
        }

        public Card AddFillCard(string key, string title)
        {
            var c = new Card(title, 46) { Dock = DockStyle.Fill };
            _pages[key].Controls.Add(c);
            return c;
        }
    }

    public static class Widgets
    {
        public static void ThemeForm(Form f)
        {
            f.BackColor = Theme.Card;
            f.Font = Theme.Body();
            f.ShowInTaskbar = false;
        }

        /// <summary>
        /// The width is the measured text plus 32 px, at a fixed height of 32.
        /// </summary>
        public static FlatButton Button(string text, EventHandler click, bool primary = false)
        {
            var b = new FlatButton(primary) { Text = text };
            b.Size = new Size(TextRenderer.MeasureText(text, b.Font).Width + 32, 32);
            b.Click += click;
            return b;
        }

        public static FlowLayoutPanel ButtonRow(params Control[] buttons)
        {
            var p = new FlowLayoutPanel { AutoSize = true, BackColor = Theme.Card, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
            p.Controls.AddRange(buttons);
            return p;
        }

        public static Control Field(Control c, int width) { return new FieldHost(c, width); }

        public static DataGridView Grid()
        {
            var g = new DataGridView
            {
                Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false, RowHeadersVisible = false, MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect, BackgroundColor = Theme.Card,
                BorderStyle = BorderStyle.None, GridColor = Theme.Line, Font = Theme.Body()
            };
            g.RowTemplate.Height = 30;
            return g;
        }

        /// <summary>A fixed column, or with minWidth a column that shares the spare width.</summary>
        public static DataGridViewColumn Col(string name, string header, int width, int minWidth = 0)
        {
            var c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = width };
            if (minWidth > 0) { c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill; c.FillWeight = width; c.MinimumWidth = minWidth; }
            return c;
        }

        public static DataGridViewColumn ColFit(string name, string header, int minWidth)
        {
            return new DataGridViewTextBoxColumn { Name = name, HeaderText = header, MinimumWidth = minWidth, AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells };
        }

        /// <summary>
        /// Writes rows in place and keeps the current row on the same key (the first cell), so a
        /// periodic refresh does not move the user's selection.
        /// </summary>
        public static void SyncRows(DataGridView g, List<object[]> rows)
        {
            // The selected key is read before any change. Surplus rows are removed from the end
            // and missing rows appended. Cells are written only where the value differs, and
            // values beyond the column count are ignored. If no row holds the old key, the current
            // cell stays wherever the row changes left it.
            object key = g.CurrentRow == null ? null : g.CurrentRow.Cells[0].Value;
            while (g.Rows.Count > rows.Count) g.Rows.RemoveAt(g.Rows.Count - 1);
            while (g.Rows.Count < rows.Count) g.Rows.Add();
            for (int r = 0; r < rows.Count; r++)
                for (int c = 0; c < rows[r].Length && c < g.ColumnCount; c++)
                    if (!Equals(g.Rows[r].Cells[c].Value, rows[r][c])) g.Rows[r].Cells[c].Value = rows[r][c];
            if (key == null) return;
            foreach (DataGridViewRow row in g.Rows)
                if (Equals(row.Cells[0].Value, key)) { g.CurrentCell = row.Cells[0]; return; }
        }

        public static void StyleTree(TreeView t)
        {
            t.BorderStyle = BorderStyle.None; t.BackColor = Theme.Card; t.ForeColor = Theme.Text1;
            // HideSelection false keeps the selected node highlighted while focus is elsewhere,
            // such as on its context menu.
            t.Font = Theme.Body(); t.ItemHeight = 24; t.HideSelection = false;
            // A right click selects the node under the mouse, so the context menu acts on it.
            t.NodeMouseClick += delegate(object s, TreeNodeMouseClickEventArgs e) { if (e.Button == MouseButtons.Right) t.SelectedNode = e.Node; };
        }

        public static void StyleCombo(ComboBox c)
        {
            c.DropDownStyle = ComboBoxStyle.DropDownList; c.FlatStyle = FlatStyle.Flat; c.Font = Theme.Body();
        }

        public static TextBox LogBox()
        {
            return new TextBox
            {
                Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, WordWrap = false, ScrollBars = ScrollBars.Both,
                BorderStyle = BorderStyle.None, BackColor = Theme.LogBg, ForeColor = Theme.LogText, Font = Theme.Mono(9f)
            };
        }

        /// <summary>
        /// Each tile gets an equal percent column, for example 25% each for four tiles, and fills
        /// its cell in a 62 px high row.
        /// </summary>
        public static Control MetricRow(params MetricTile[] tiles)
        {
            var t = new TableLayoutPanel { Height = 62, ColumnCount = tiles.Length, BackColor = Theme.Card, Margin = new Padding(0, 0, 0, 6) };
            foreach (MetricTile m in tiles)
            {
                t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / tiles.Length));
                m.Dock = DockStyle.Fill;
                t.Controls.Add(m);
            }
            return t;
        }

        public static Label Caption(string text)
        {
            return new Label { Text = text, AutoSize = true, Font = Theme.Bold(9.5f), ForeColor = Theme.Text1, Margin = new Padding(0, 0, 0, 8) };
        }

        public static Label Hint(string text)
        {
            // A maximum width of 820 with height 0 makes the auto-sized label wrap at 820 px and
            // grow in height.
            return new Label { Text = text, AutoSize = true, Font = Theme.Body(), ForeColor = Theme.Text2, MaximumSize = new Size(820, 0), Margin = new Padding(0, 4, 0, 8) };
        }

        /// <summary>Read-only text with a button that copies it to the clipboard.</summary>
        public static Control CopyRow(string text, int width, bool mono)
        {
            var box = new TextBox { Text = text, ReadOnly = true, BackColor = Color.White, Font = mono ? Theme.Mono(10f) : Theme.Body() };
            // The button copies the text given at creation, not whatever the box shows later.
            FlatButton copy = Button("复制", delegate { Clipboard.SetText(text); });
            FlowLayoutPanel row = ButtonRow(Field(box, width), copy);
            row.Margin = new Padding(0, 0, 0, 6);
            return row;
        }

        /// <summary>
        /// The same label is returned as the control and handed out through label, so the caller
        /// can change its text later.
        /// </summary>
        public static Control Note(string text, Color fore, Color back, out Label label)
        {
            label = new Label
            {
                Text = text, AutoSize = true, Font = Theme.Body(), ForeColor = fore, BackColor = back,
                Padding = new Padding(10, 8, 10, 8), MaximumSize = new Size(820, 0), Margin = new Padding(0, 8, 0, 8)
            };
            return label;
        }
    }
}
