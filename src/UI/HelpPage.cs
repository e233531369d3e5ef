namespace SortMyPics.UI;

/// <summary>
/// The help topics: a searchable list on the left, the chosen topic's text on the right, with
/// notes, warnings and "Key | Text" rows drawn as their own blocks.
/// </summary>
internal sealed class HelpPage : Control
{
    private readonly InputBox search = new("Search help, e.g. duplicates");
    private readonly ListBox list = new()
    {
        Dock = DockStyle.Fill,
        BorderStyle = BorderStyle.None,
        BackColor = Theme.Well,
        ForeColor = Theme.Text,
        DrawMode = DrawMode.OwnerDrawFixed,
        IntegralHeight = false,
    };
    private readonly Panel scroller = new() { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Surface, Padding = new Padding(22, 16, 22, 16) };
    private readonly TableLayoutPanel body = new()
    {
        Dock = DockStyle.Top,
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        ColumnCount = 1,
        BackColor = Theme.Surface,
    };

    public HelpPage()
    {
        Dock = DockStyle.Fill;
        BackColor = Theme.Window;
        list.ItemHeight = Dpi.S(this, 38);
        list.DrawItem += DrawTopic;
        list.SelectedIndexChanged += (_, _) => ShowTopic(list.SelectedItem as HelpTopic);
        search.Dock = DockStyle.Top;
        search.Box.TextChanged += (_, _) => Filter(search.Text.Trim());
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        scroller.Controls.Add(body);

        var left = new Well { Padding = new Padding(10) };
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
        grid.SetColumnSpan(grid.GetControlFromPosition(0, 0), 3);
        grid.Controls.Add(left, 0, 1);
        grid.Controls.Add(scroller, 2, 1);
        Controls.Add(grid);
        Filter("");
    }

    /// <summary>Lists the topics that mention <paramref name="query"/>, keeping the open one if it still matches.</summary>
    private void Filter(string query)
    {
        var current = list.SelectedItem as HelpTopic;
        var found = HelpContent.Topics.Where(t => t.Matches(query)).ToArray();
        list.BeginUpdate();
        list.Items.Clear();
        list.Items.AddRange(found);
        list.EndUpdate();
        if (found.Length == 0)
        {
            ShowMessage($"No help topic mentions \"{query}\". Try another word.");
            return;
        }
        list.SelectedItem = current != null && found.Contains(current) ? current : found[0];
        ShowTopic(list.SelectedItem as HelpTopic);
    }

    private void ShowMessage(string text)
    {
        body.SuspendLayout();
        ClearBody();
        Add(new WrapLabel(text, Theme.TextMuted, Theme.Body));
        body.ResumeLayout();
    }

    private void ShowTopic(HelpTopic? topic)
    {
        if (topic == null) return;
        body.SuspendLayout();
        ClearBody();
        TableLayoutPanel? table = null;
        foreach (var b in topic.Blocks)
        {
            if (b.Kind != HelpBlockKind.Row) table = null;
            switch (b.Kind)
            {
                case HelpBlockKind.Title:
                    Add(new Label { Text = b.Text, AutoSize = true, Font = Theme.H1, ForeColor = Theme.Text, Margin = new Padding(0, 0, 0, 8), UseMnemonic = false });
                    break;
                case HelpBlockKind.Heading:
                    Add(new Label { Text = b.Text, AutoSize = true, Font = Theme.H2, ForeColor = Theme.Text, Margin = new Padding(0, 16, 0, 4), UseMnemonic = false });
                    break;
                case HelpBlockKind.Bullet:
                    Add(new WrapLabel("•  " + b.Text, Theme.Text, Theme.Body) { Margin = new Padding(12, 3, 0, 3) });
                    break;
                case HelpBlockKind.Tip:
                case HelpBlockKind.Warning:
                    bool warn = b.Kind == HelpBlockKind.Warning;
                    var box = new Card { BackColor = Gfx.Mix(Theme.Surface, warn ? Theme.Warning : Theme.Accent, .14f), Margin = new Padding(0, 10, 0, 6) };
                    box.Add(new WrapLabel((warn ? "Warning: " : "Note: ") + b.Text, warn ? Theme.Warning : Theme.Text, Theme.Body) { Margin = new Padding(0) });
                    Add(box);
                    break;
                case HelpBlockKind.Row:
                    if (table == null)
                    {
                        table = new TableLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Top, ColumnCount = 2, Margin = new Padding(0, 6, 0, 6), BackColor = Theme.Surface };
                        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32));
                        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 68));
                        Add(table);
                    }
                    table.Controls.Add(new WrapLabel(b.Key, Theme.Text, Theme.Semibold) { Margin = new Padding(0, 4, 12, 4) });
                    table.Controls.Add(new WrapLabel(b.Text, Theme.TextMuted, Theme.Body) { Margin = new Padding(0, 4, 0, 4) });
                    break;
                default:
                    Add(new WrapLabel(b.Text, Theme.Text, Theme.Body));
                    break;
            }
        }
        body.ResumeLayout();
        scroller.AutoScrollPosition = Point.Empty;
    }

    private void ClearBody()
    {
        foreach (Control c in body.Controls.Cast<Control>().ToArray()) c.Dispose();
        body.Controls.Clear();
        body.RowStyles.Clear();
        body.RowCount = 0;
    }

    private void Add(Control c)
    {
        body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        body.Controls.Add(c, 0, body.RowStyles.Count - 1);
        body.RowCount = body.RowStyles.Count;
    }

    private void DrawTopic(object? sender, DrawItemEventArgs e)
    {
        if (e.Index < 0) return;
        var topic = (HelpTopic)list.Items[e.Index];
        var g = e.Graphics;
        bool selected = (e.State & DrawItemState.Selected) != 0;
        using (var back = new SolidBrush(Theme.Well)) g.FillRectangle(back, e.Bounds);
        Gfx.HighQuality(g);
        if (selected) Gfx.FillRound(g, Theme.Surface3, RectangleF.Inflate(e.Bounds, -1, -2), Dpi.S(this, 8f));
        var glyph = new Rectangle(e.Bounds.X + Dpi.S(this, 8), e.Bounds.Y, Dpi.S(this, 26), e.Bounds.Height);
        TextRenderer.DrawText(g, topic.Glyph, Theme.Icon(12), glyph, selected ? Theme.Accent : Theme.TextMuted,
            TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
        var text = new Rectangle(glyph.Right + Dpi.S(this, 8), e.Bounds.Y, e.Bounds.Right - glyph.Right - Dpi.S(this, 12), e.Bounds.Height);
        TextRenderer.DrawText(g, topic.Title, selected ? Theme.Semibold : Theme.Body, text, Theme.Text,
            TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }
}
