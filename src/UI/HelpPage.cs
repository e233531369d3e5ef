/*
 * Builds a help page with a filterable topic list on the left and one topic's text on the right.
 * Typing in the search box runs Filter, which refills the list from HelpContent.Topics and picks a
 * topic to show. Both Filter and the list's selection event send that topic through ShowTopic and
 * Show to the inner TopicView. TopicView measures every block into a rectangle and sets its own
 * height, so the surrounding panel's scroll range follows the text. OnPaint then draws from the
 * same rectangles.
 */
namespace SortMyPics.UI;

/// <summary>
/// The help topics: a searchable list on the left, the chosen topic's text on the right, with
/// notes, warnings and "Key | Text" rows drawn as their own blocks.
/// </summary>
internal sealed class HelpPage : Control
{
    private readonly InputBox search = new("Search help, e.g. duplicates");
    /// <summary>
    /// Owner-drawn at a fixed row height, so DrawTopic paints every row at the ItemHeight set in
    /// the constructor; IntegralHeight off lets the list fill its well exactly.
    /// </summary>
    private readonly ListBox list = new()
    {
        Dock = DockStyle.Fill,
        BorderStyle = BorderStyle.None,
        BackColor = Theme.Well,
        ForeColor = Theme.Text,
        DrawMode = DrawMode.OwnerDrawFixed,
        IntegralHeight = false,
    };
    /// <summary>
    /// AutoScroll starts off here and is switched on in OnVisibleChanged, which also reads it as
    /// the sign that the first-show work is done.
    /// </summary>
    private readonly Panel scroller = new() { Dock = DockStyle.Fill, BackColor = Theme.Surface, Padding = new Padding(22, 16, 22, 16) };
    /// <summary>
    /// Docked to the top, so its width follows the panel while Arrange sets its height; when that
    /// height exceeds the panel, the panel scrolls.
    /// </summary>
    private readonly TopicView view = new() { Dock = DockStyle.Top };

    public HelpPage()
    {
        Dock = DockStyle.Fill;
        BackColor = Theme.Window;
        list.ItemHeight = Dpi.S(this, 38);
        list.DrawItem += DrawTopic;
        // Filter also calls ShowTopic after setting the selection, so one topic can be arranged
        // twice; Show only replaces state, so this does no harm.
        list.SelectedIndexChanged += (_, _) => ShowTopic(list.SelectedItem as HelpTopic);
        search.Dock = DockStyle.Top;
        search.Box.TextChanged += (_, _) => Filter(search.Text.Trim());
        scroller.Controls.Add(view);

        var left = new Well { Padding = new Padding(10) };
        // The Fill-docked list is added before the Top-docked spacer and search box, so it takes
        // only the space they leave.
        left.Controls.Add(list);
        left.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 10, BackColor = Theme.Well });
        left.Controls.Add(search);

        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 2, BackColor = Theme.Window };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Dpi.S(this, 280)));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Dpi.S(this, 16)));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, Dpi.S(this, 74)));
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        grid.Controls.Add(new PageHeader("Help", "How each page works, and what every option does."), 0, 0);
        // The header spans all three columns; the middle 16-pixel column stays empty as a gutter
        // between list and text.
        grid.SetColumnSpan(grid.GetControlFromPosition(0, 0), 3);
        grid.Controls.Add(left, 0, 1);
        grid.Controls.Add(scroller, 2, 1);
        Controls.Add(grid);
        // Fills the list with an empty query so a topic is open before any typing.
        Filter("");
    }

    /// <summary>Lists the topics that mention <paramref name="query"/>, keeping the open one if it still matches.</summary>
    private void Filter(string query)
    {
        var current = list.SelectedItem as HelpTopic;
        // The previous topic survives only if it is among the new matches, as checked below.
        var found = HelpContent.Topics.Where(t => t.Matches(query)).ToArray();
        list.BeginUpdate();
        list.Items.Clear();
        list.Items.AddRange(found);
        list.EndUpdate();
        // With no matches the list stays empty and a one-paragraph message takes the view's place.
        if (found.Length == 0)
        {
            ShowMessage($"No help topic mentions \"{query}\". Try another word.");
            return;
        }
        // For example, if the open topic no longer mentions the query, the first match is selected
        // instead.
        list.SelectedItem = current != null && found.Contains(current) ? current : found[0];
        ShowTopic(list.SelectedItem as HelpTopic);
    }

    /// <summary>
    /// Scrolling is turned on, and the topics listed again, once the page is first shown: under
    /// Mono a scroll range, the list's first item and the open topic, laid out at no size, break
    /// when the page is resized.
    /// </summary>
    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        // BeginInvoke runs the work after the visibility change finishes; once AutoScroll is true
        // the condition fails, so this runs once per page.
        if (Visible && !scroller.AutoScroll) BeginInvoke(() => { scroller.AutoScroll = true; Filter(search.Text.Trim()); });
    }

    private void ShowMessage(string text) => Show([new HelpBlock(HelpBlockKind.Paragraph, text)]);

    private void ShowTopic(HelpTopic? topic)
    {
        if (topic != null) Show(topic.Blocks);
    }

    private void Show(IReadOnlyList<HelpBlock> blocks)
    {
        view.Blocks = blocks;
        // A new topic starts at the top, and PerformLayout makes the panel recompute its scroll
        // range from the view's new height.
        scroller.AutoScrollPosition = Point.Empty;
        scroller.PerformLayout();
    }

    private void DrawTopic(object? sender, DrawItemEventArgs e)
    {
        // An index of -1 can arrive when the list is empty.
        if (e.Index < 0) return;
        var topic = (HelpTopic)list.Items[e.Index];
        var g = e.Graphics;
        bool selected = (e.State & DrawItemState.Selected) != 0;
        using (var back = new SolidBrush(Theme.Well)) g.FillRectangle(back, e.Bounds);
        Gfx.HighQuality(g);
        // Inset by 1 pixel sideways and 2 vertically, so neighbouring rows keep a gap around the
        // highlight.
        if (selected) Gfx.FillRound(g, Theme.Surface3, RectangleF.Inflate(e.Bounds, -1, -2), Dpi.S(this, 8f));
        var glyph = new Rectangle(e.Bounds.X + Dpi.S(this, 8), e.Bounds.Y, Dpi.S(this, 26), e.Bounds.Height);
        TextRenderer.DrawText(g, topic.Glyph, Theme.Icon(12), glyph, selected ? Theme.Accent : Theme.TextMuted,
            TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
        // The title starts 8 pixels right of the glyph and ends 4 pixels before the row's right
        // edge.
        var text = new Rectangle(glyph.Right + Dpi.S(this, 8), e.Bounds.Y, e.Bounds.Right - glyph.Right - Dpi.S(this, 12), e.Bounds.Height);
        TextRenderer.DrawText(g, topic.Title, selected ? Theme.Semibold : Theme.Body, text, Theme.Text,
            TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }

    /// <summary>
    /// Draws a topic's blocks one under another, wrapped to its width, and takes the height they
    /// need so the scrolling panel around it can scroll.
    /// </summary>
    private sealed class TopicView : Control
    {
        private const TextFormatFlags Flags = TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;
        private IReadOnlyList<HelpBlock> blocks = [];
        /// <summary>
        /// Each block with the rectangle Arrange gave it; OnPaint draws from this list and
        /// OnSizeChanged checks it.
        /// </summary>
        private readonly List<(HelpBlock Block, Rectangle Box)> laid = new();

        public TopicView()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            BackColor = Theme.Surface;
        }

        public IReadOnlyList<HelpBlock> Blocks
        {
            set { blocks = value; Arrange(); }
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            // Arrange sets Height, which raises this event again; by then the width matches and
            // the height covers the last block, so it does not loop.
            base.OnSizeChanged(e);
            // Also when cut shorter than its blocks: Mono can hand back a stale height after the first show.
            if (laid.Count == 0 || laid[0].Box.Width != Width || Height < laid[^1].Box.Bottom) Arrange();
        }

        private static Font FontOf(HelpBlockKind kind) => kind switch
        {
            HelpBlockKind.Title => Theme.H1, HelpBlockKind.Heading => Theme.H2, _ => Theme.Body
        };

        /// <summary>
        /// Width is kept at least 1 and height unbounded, so only word wrapping limits the text;
        /// only the height is returned.
        /// </summary>
        private int Measure(string text, Font font, int width) =>
            TextRenderer.MeasureText(text, font, new Size(Math.Max(1, width), int.MaxValue), Flags).Height;

        /// <summary>Places every block and sets the height they take together.</summary>
        private void Arrange()
        {
            laid.Clear();
            // A page that was never shown has no width yet; it is arranged once it gets one.
            if (Width <= 0) { Height = 0; return; }
            // Row keys take 32% of the width: at 600 pixels the key column is 192 wide and its
            // text wraps at 178, while the value fills 192 to 600.
            int w = Width, y = 0, pad = Dpi.S(this, 14), indent = Dpi.S(this, 22), key = w * 32 / 100;
            foreach (var b in blocks)
            {
                // Space above each block, in unscaled pixels; headings get the most, notes and
                // warnings a little less.
                int top = b.Kind switch { HelpBlockKind.Heading => 16, HelpBlockKind.Tip or HelpBlockKind.Warning => 10, _ => 4 };
                y += Dpi.S(this, top);
                // Notes and warnings are measured with their prefix, inside a pad on every side:
                // at width 600 and pad 14 the text wraps at 572 and the box is 28 taller. A row is
                // as tall as the taller of its two columns.
                int h = b.Kind switch
                {
                    HelpBlockKind.Bullet => Measure(b.Text, Theme.Body, w - indent),
                    HelpBlockKind.Tip or HelpBlockKind.Warning => Measure(Prefix(b) + b.Text, Theme.Body, w - 2 * pad) + 2 * pad,
                    HelpBlockKind.Row => Math.Max(Measure(b.Key, Theme.Semibold, key - pad), Measure(b.Text, Theme.Body, w - key)),
                    _ => Measure(b.Text, FontOf(b.Kind), w),
                };
                laid.Add((b, new Rectangle(0, y, w, h)));
                // A title gets 8 pixels below it; every other block gets 2.
                y += h + Dpi.S(this, b.Kind == HelpBlockKind.Title ? 8 : 2);
            }
            Height = y + Dpi.S(this, 16);
            Invalidate();
        }

        private static string Prefix(HelpBlock b) => b.Kind == HelpBlockKind.Warning ? "Warning: " : "Note: ";

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(BackColor);
            Gfx.HighQuality(g);
            // These must use the same formulas as Arrange, or text would be drawn wider or
            // narrower than the box it was measured for.
            int pad = Dpi.S(this, 14), indent = Dpi.S(this, 22), key = Width * 32 / 100;
            foreach (var (b, r) in laid)
            {
                switch (b.Kind)
                {
                    case HelpBlockKind.Bullet:
                        // The bullet sits at 8 pixels; its text starts at the indent, matching the
                        // width Arrange measured it with.
                        TextRenderer.DrawText(g, "•", Theme.Body, new Point(Dpi.S(this, 8), r.Y), Theme.Text, Flags);
                        TextRenderer.DrawText(g, b.Text, Theme.Body, new Rectangle(indent, r.Y, r.Width - indent, r.Height), Theme.Text, Flags);
                        break;
                    case HelpBlockKind.Tip:
                    case HelpBlockKind.Warning:
                        var tone = b.Kind == HelpBlockKind.Warning ? Theme.Warning : Theme.Accent;
                        // The box is the surface tinted 14% toward the tone; one pixel less width
                        // keeps its right edge inside the control.
                        Gfx.FillRound(g, Gfx.Mix(Theme.Surface, tone, .14f), new RectangleF(r.X, r.Y, r.Width - 1, r.Height), Dpi.S(this, 10f));
                        TextRenderer.DrawText(g, Prefix(b) + b.Text, Theme.Body, Rectangle.Inflate(r, -pad, -pad),
                            b.Kind == HelpBlockKind.Warning ? Theme.Warning : Theme.Text, Flags);
                        break;
                    case HelpBlockKind.Row:
                        TextRenderer.DrawText(g, b.Key, Theme.Semibold, new Rectangle(0, r.Y, key - pad, r.Height), Theme.Text, Flags);
                        TextRenderer.DrawText(g, b.Text, Theme.Body, new Rectangle(key, r.Y, r.Width - key, r.Height), Theme.TextMuted, Flags);
                        break;
                    default:
                        TextRenderer.DrawText(g, b.Text, FontOf(b.Kind), r, Theme.Text, Flags);
                        break;
                }
            }
        }
    }
}
