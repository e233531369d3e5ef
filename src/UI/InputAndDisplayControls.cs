/*
 * Custom WinForms controls and a modal dialog that draw themselves in the app's dark palette from
 * Theme. Most of them clear to the color from Gfx.ParentBack, then paint rounded shapes and text,
 * and call Invalidate whenever a state field changes, such as hover, focus, error, value or drag,
 * so the next paint shows it. InputBox wraps a borderless TextBox and paints the frame around it;
 * PathPicker combines an InputBox with a Browse button and raises PathChanged whenever the text
 * changes. StarRating and SplitterBar turn mouse input into events. MessageDialog has a private
 * constructor, so callers go through its static helpers, which build, show and dispose an
 * instance.
 */
using SortMyPics.Core;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace SortMyPics.UI;

/// <summary>Single-line input with a soft focus ring.</summary>
internal class InputBox : Panel
{
    /// <summary>
    /// The inner TextBox holds the text and takes the keyboard input; the panel around it only
    /// paints the frame and places the TextBox.
    /// </summary>
    public TextBox Box { get; }
    /// <summary>
    /// Both flags pick the border color in OnPaintBackground. hover is also set from the TextBox's
    /// own mouse enter and leave events, because the TextBox covers most of the panel and takes
    /// those events from it.
    /// </summary>
    bool hover, error;

    public InputBox(string placeholder = "")
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
        BackColor = Theme.Surface2;
        // OnLayout centres the TextBox vertically inside this height.
        Height = 34;
        Margin = new Padding(0);
        Cursor = Cursors.IBeam;

        // No border and the same back color as the panel, so only the painted rounded frame shows
        // around the text.
        Box = new TextBox
        {
            BorderStyle = BorderStyle.None,
            BackColor = Theme.Surface2,
            ForeColor = Theme.Text,
            Font = Theme.Body,
            PlaceholderText = placeholder
        };
        Controls.Add(Box);
        // Focus changes must repaint, because both the border color and the border width depend on
        // Box.Focused.
        Box.GotFocus += (_, _) => Invalidate();
        Box.LostFocus += (_, _) => Invalidate();
        Box.MouseEnter += (_, _) => { hover = true; Invalidate(); };
        Box.MouseLeave += (_, _) => { hover = false; Invalidate(); };
    }

    /// <summary>
    /// Setting null stores an empty string, so the getter never returns null.
    /// </summary>
    public override string Text { get => Box.Text; set => Box.Text = value ?? ""; }
    public string? Placeholder { get => Box.PlaceholderText; set => Box.PlaceholderText = value; }

    public bool Error
    {
        get => error;
        set
        {
            // Assigning the current value returns early, which avoids a needless repaint.
            if (error == value) return;
            error = value;
            Invalidate();
        }
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        // Setting Height in the constructor triggers layout before Box is assigned, so Box can
        // still be null here.
        if (Box is null) return;
        var pad = Dpi.S(this, 11);
        // With Width 200, pad 11 and a 23-pixel TextBox, the bounds are x 11, y (34 - 23) / 2 + 1
        // = 6, width 178. Math.Max keeps the width at 10 or more when the panel is narrower than
        // twice the padding.
        Box.SetBounds(pad, (Height - Box.Height) / 2 + 1, Math.Max(10, Width - pad * 2), Box.Height);
    }

    protected override void OnClick(EventArgs e)
    {
        // Clicking the padding around the text moves focus into the TextBox, so the whole frame
        // behaves as one input.
        Box.Focus();
        base.OnClick(e);
    }

    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        // Uses the same Enabled switch as the fill in OnPaintBackground, so the TextBox stays the
        // same color as the rounded box behind it.
        Box.BackColor = Enabled ? Theme.Surface2 : Theme.Surface;
        Invalidate();
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Gfx.ParentBack(this));
        Gfx.HighQuality(g);

        // The rectangle is inset so the stroke stays inside the control's bounds.
        var rect = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
        var radius = Dpi.S(this, 8f);
        Gfx.FillRound(g, Enabled ? Theme.Surface2 : Theme.Surface, rect, radius);

        // Order of priority: error beats focus, focus beats hover, and hover beats the plain
        // border.
        var border = error ? Theme.Danger
                   : Box.Focused ? Theme.Accent
                   : hover ? Gfx.Mix(Theme.Border, Color.White, .12f)
                   : Theme.Border;
        // Focused or error states get the thicker width from Dpi.S(this, 1.5f). Every other state
        // gets a fixed 1.
        Gfx.StrokeRound(g, border, rect, radius, Box.Focused || error ? Dpi.S(this, 1.5f) : 1f);
    }
}

/// <summary>Read-only path box with a Browse button; optional folder drag-n-drop.</summary>
internal sealed class PathPicker : TableLayoutPanel
{
    readonly InputBox input;
    readonly string dialogTitle;

    public event EventHandler? PathChanged;

    public PathPicker(string dialogTitle, string placeholder = "")
    {
        this.dialogTitle = dialogTitle;
        // The first column takes all remaining width (100 percent) for the input. The second
        // autosizes to fit the Browse button.
        ColumnCount = 2;
        RowCount = 1;
        ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        RowStyles.Add(new RowStyle(SizeType.AutoSize));
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Dock = DockStyle.Fill;
        Margin = new Padding(0);

        input = new InputBox(placeholder) { Dock = DockStyle.Fill, Margin = new Padding(0, 1, 8, 1) };
        var browse = new ModernButton("Browse", ButtonKind.Secondary, Glyph.Folder) { Margin = new Padding(0) };
        browse.Click += (_, _) => Browse();
        Controls.Add(input, 0, 0);
        Controls.Add(browse, 1, 0);

        // Typing, pasting, Browse and drops all change Box.Text, so every one of them raises
        // PathChanged. Typing raises it once per keystroke.
        input.Box.TextChanged += (_, _) => PathChanged?.Invoke(this, EventArgs.Empty);

        // Drop is enabled on the inner TextBox because it covers almost all of the input's area.
        input.Box.AllowDrop = true;
        input.Box.DragEnter += OnDragEnter;
        input.Box.DragDrop += OnDragDrop;
    }

    public string Path
    {
        // Whitespace is trimmed first and then the surrounding quotes, so a pasted ' "C:\Pics" '
        // returns C:\Pics. The setter stores the value as given.
        get => input.Text.Trim().Trim('"');
        set => input.Text = value;
    }

    public TextBox TextBox => input.Box;

    void Browse()
    {
        using var dlg = new FolderBrowserDialog
        {
            Description = dialogTitle,
            UseDescriptionForTitle = true,
            ShowNewFolderButton = true
        };
        // The dialog opens at the current folder only when that folder exists.
        if (Directory.Exists(Path)) dlg.SelectedPath = Path;
        if (dlg.ShowDialog(FindForm()) == System.Windows.Forms.DialogResult.OK)
            Path = dlg.SelectedPath;
    }

    /// <summary>
    /// The Link effect is offered only for file or folder drops. Any other data keeps the effect at
    /// None, so the drop is refused.
    /// </summary>
    static void OnDragEnter(object? sender, DragEventArgs e)
    {
        if (e.Data?.GetDataPresent(DataFormats.FileDrop) == true)
            e.Effect = DragDropEffects.Link;
    }

    void OnDragDrop(object? sender, DragEventArgs e)
    {
        // Only the first dropped item is used. A folder is used as given; a file is replaced by
        // its folder, so C:\Pics\a.jpg becomes C:\Pics. If GetDirectoryName returns null, the
        // dropped path is used as is.
        if (e.Data?.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } paths)
            Path = Directory.Exists(paths[0]) ? paths[0] : System.IO.Path.GetDirectoryName(paths[0]) ?? paths[0];
    }
}

/// <summary>Dark-theme dropdown with the native list popup (flat, accented selection).</summary>
internal sealed class DarkCombo : ComboBox
{
    public DarkCombo(params string[] items)
    {
        // Owner drawing sends every item paint to OnDrawItem. DropDownList makes the box
        // select-only, so the user can't type free text.
        DrawMode = DrawMode.OwnerDrawFixed;
        DropDownStyle = ComboBoxStyle.DropDownList;
        FlatStyle = FlatStyle.Flat;
        BackColor = Theme.Surface2;
        ForeColor = Theme.Text;
        Font = Theme.Body;
        Margin = new Padding(0);
        MaxDropDownItems = 14;
        Items.AddRange(items);
        // An empty item list leaves SelectedIndex at -1.
        if (items.Length > 0) SelectedIndex = 0;
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // This runs each time a handle is created, so the item height is applied again if the
        // handle is recreated.
        ItemHeight = Dpi.S(this, 26);
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        // Index -1 arrives when there is no item to draw, so nothing is drawn.
        if (e.Index < 0) return;
        // ComboBoxEdit marks the closed box's own face, which can also carry the Selected flag.
        // Excluding it keeps the accent highlight on dropdown rows only.
        var closedBox = e.State.HasFlag(DrawItemState.ComboBoxEdit);
        var highlighted = e.State.HasFlag(DrawItemState.Selected) && !closedBox;

        using (var back = new SolidBrush(highlighted ? Theme.Surface3 : Theme.Surface2))
            e.Graphics.FillRectangle(back, e.Bounds);
        // A highlighted row also gets an accent bar 3 units wide, inset 4 pixels from the top and
        // the bottom.
        if (highlighted)
            using (var bar = new SolidBrush(Theme.Accent))
                e.Graphics.FillRectangle(bar, e.Bounds.X, e.Bounds.Y + 4, Dpi.S(this, 3), e.Bounds.Height - 8);

        var text = GetItemText(Items[e.Index]);
        var rect = Rectangle.FromLTRB(e.Bounds.Left + Dpi.S(this, 9), e.Bounds.Top, e.Bounds.Right - 2, e.Bounds.Bottom);
        // NoPrefix draws '&' literally, and EndEllipsis shortens items that are too long.
        TextRenderer.DrawText(e.Graphics, text, Font, rect,
            Enabled ? Theme.Text : Theme.TextDim,
            TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }
}

/// <summary>Thin rounded progress bar with an optional indeterminate sweep.</summary>
internal sealed class ThinProgress : Control
{
    /// <summary>
    /// This timer drives the marquee sweep. It runs only while Marquee is true.
    /// </summary>
    readonly System.Windows.Forms.Timer timer = new() { Interval = 30 };
    double value;
    bool marquee;
    /// <summary>
    /// phase runs from 0 up to 1.3 and sets where the marquee segment sits.
    /// </summary>
    float phase;

    public ThinProgress()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        Height = 8;
        // Each tick adds 0.012 and wraps at 1.3, so one sweep takes about 108 ticks, roughly 3.25
        // seconds at 30 ms per tick.
        timer.Tick += (_, _) => { phase = (phase + .012f) % 1.3f; Invalidate(); };
    }

    public double Value
    {
        get => value;
        // Value is a fraction from 0 to 1, so 1.7 becomes 1 and -0.2 becomes 0. Every set
        // repaints, even when the value is unchanged.
        set { this.value = Math.Clamp(value, 0, 1); Invalidate(); }
    }

    public bool Marquee
    {
        get => marquee;
        // The timer starts and stops with the flag. phase is not reset, so the sweep resumes from
        // where it stopped.
        set { if (marquee == value) return; marquee = value; timer.Enabled = value; Invalidate(); }
    }

    protected override void Dispose(bool disposing)
    {
        // The timer is not in Controls, so it is disposed here together with the control.
        if (disposing) timer.Dispose();
        base.Dispose(disposing);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Gfx.ParentBack(this));
        Gfx.HighQuality(g);

        var track = new RectangleF(0, 0, Width - 1, Height - 1);
        // A radius of half the height gives pill-shaped ends.
        var radius = Height / 2f;
        Gfx.FillRound(g, Theme.Surface3, track, radius);

        if (marquee)
        {
            // The segment is 30 percent of the track, and its left edge is (phase - 0.3) * width.
            // At phase 0 it lies just off the left side, and at 1.3 just off the right. With width
            // 100 and phase 0.15, it spans -15 to 15 and is clipped to 0 to 15.
            var segW = track.Width * .3f;
            var left = (phase - .3f) * track.Width;
            var seg = RectangleF.Intersect(track, new RectangleF(left, 0, segW, track.Height));
            // Slivers 1 pixel wide or less are skipped near the ends of the sweep.
            if (seg.Width > 1)
                Gfx.FillGradientRound(g, Theme.Accent, Theme.Accent2, seg, radius);
        }
        else if (value > 0)
        {
            // The filled width is at least the height, so small values still draw a round cap.
            // With width 200, height 8 and value 0.01, the width is 8 instead of 2.
            var w = Math.Max(Height, (float)(track.Width * value));
            Gfx.FillGradientRound(g, Theme.Accent, Theme.Accent2, new RectangleF(0, 0, w, track.Height), radius);
        }
    }
}

/// <summary>Number + label card for the dashboard strip.</summary>
internal sealed class StatTile : Control
{
    /// <summary>
    /// The tile shows "0" until Value is set. The setter skips the repaint when the text is
    /// unchanged.
    /// </summary>
    string value = "0";
    readonly string caption;
    readonly Color accent;

    public StatTile(string caption, Color accent)
    {
        this.caption = caption;
        this.accent = accent;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        Height = 74;
        Dock = DockStyle.Fill;
        Margin = new Padding(0, 0, 10, 0);
    }

    public string Value
    {
        get => value;
        set { if (this.value == value) return; this.value = value; Invalidate(); }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Gfx.ParentBack(this));
        Gfx.HighQuality(g);

        var rect = new RectangleF(.5f, .5f, Width - 1.5f, Height - 1.5f);
        Gfx.FillRound(g, Theme.Surface2, rect, Dpi.S(this, 10f));

        // The accent dot sits to the left of the caption.
        var dot = Dpi.S(this, 8f);
        using (var brush = new SolidBrush(accent))
            g.FillEllipse(brush, Dpi.S(this, 14f), Dpi.S(this, 15f), dot, dot);

        TextRenderer.DrawText(g, caption, Theme.SmallSemibold, new Point(Dpi.S(this, 28), Dpi.S(this, 11)), Theme.TextMuted,
            TextFormatFlags.NoPadding);
        // The value is drawn below the caption on a single line and gets an ellipsis when it is
        // too wide.
        TextRenderer.DrawText(g, value, Theme.Stat, new Rectangle(Dpi.S(this, 13), Dpi.S(this, 30), Width - Dpi.S(this, 16), Height - Dpi.S(this, 32)),
            Theme.Text, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
    }
}

/// <summary>5-star rating with hover preview. Value 0 = unrated, 1..5 = stars.</summary>
internal sealed class StarRating : Control
{
    int value;
    /// <summary>
    /// When mixed is true and no star is hovered, no stars are filled and "multiple values" is
    /// shown instead of the rating.
    /// </summary>
    bool mixed;
    /// <summary>
    /// hoverIndex is -1 when the pointer is not over a star, and 0 to 4 otherwise.
    /// </summary>
    int hoverIndex = -1;

    public StarRating()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        Height = 30;
        Cursor = Cursors.Hand;
        Margin = new Padding(0);
    }

    public event EventHandler? ValueChanged;

    public int Value
    {
        get => value;
        set { this.value = Math.Clamp(value, 0, 5); Invalidate(); }
    }

    public bool Mixed
    {
        get => mixed;
        set { mixed = value; Invalidate(); }
    }

    /// <summary>
    /// Width of one star cell. The five cells start at x = 0.
    /// </summary>
    float Cell => Dpi.S(this, 26f);

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // With a cell width of 26, X = 60 gives index 2 (the third star). Any X of 130 or more
        // gives -1.
        var i = e.X < Cell * 5 ? (int)(e.X / Cell) : -1;
        if (i != hoverIndex) { hoverIndex = i; Invalidate(); }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e) { hoverIndex = -1; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        // Clicks when disabled or outside the five cells are ignored.
        if (!Enabled || hoverIndex < 0) return;
        var next = hoverIndex + 1;
        // Clicking the current rating clears it to 0, unless mixed is set; then it sets that
        // rating. With value 3, clicking the third star gives 0 and clicking the fourth gives 4.
        Value = next == value && !mixed ? 0 : next;
        // Every accepted click clears mixed and raises ValueChanged, even when Value ends up
        // unchanged.
        Mixed = false;
        ValueChanged?.Invoke(this, EventArgs.Empty);
        base.OnMouseClick(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Gfx.ParentBack(this));
        // A hover preview overrides the stored value. mixed shows zero stars.
        var shown = hoverIndex >= 0 ? hoverIndex + 1 : mixed ? 0 : value;
        var font = Theme.Icon(13);
        for (var i = 0; i < 5; i++)
        {
            var on = i < shown;
            var color = !Enabled ? Theme.TextDim : on ? Theme.Warning : Theme.TextDim;
            TextRenderer.DrawText(g, on ? Glyph.StarFill : Glyph.Star, font, new Rectangle((int)(i * Cell), 0, (int)Cell, Height),
                color, TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
        }
        // hint text for special states
        var hint = mixed && hoverIndex < 0 ? "multiple values" : shown == 0 ? "not rated" : "";
        // "not rated" appears only when nothing is hovered, because hovering always shows at least
        // one star. A hover over a mixed control shows no hint.
        if (hint.Length > 0)
        {
            // The hint starts just after the fifth star cell.
            var x = (int)(Cell * 5) + Dpi.S(this, 6);
            TextRenderer.DrawText(g, hint, Theme.Small, new Rectangle(x, 0, Width, Height), Theme.TextDim,
                TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter);
        }
    }
}

/// <summary>Page title block (title + muted subtitle).</summary>
internal sealed class PageHeader : Control
{
    readonly string title;
    readonly string subtitle;

    public PageHeader(string title, string subtitle)
    {
        this.title = title;
        this.subtitle = subtitle;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        Height = 74;
        Dock = DockStyle.Fill;
        Margin = new Padding(0);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Gfx.ParentBack(this));
        TextRenderer.DrawText(g, title, Theme.H1, new Point(0, Dpi.S(this, 4)), Theme.Text,
            TextFormatFlags.NoPadding);
        // Title and subtitle are drawn at fixed offsets without wrapping, so text wider than the
        // control is cut off.
        TextRenderer.DrawText(g, subtitle, Theme.Body, new Point(Dpi.S(this, 1), Dpi.S(this, 42)), Theme.TextMuted,
            TextFormatFlags.NoPadding);
    }
}

/// <summary>Dark menu renderer - used by the tray icon's context menu.</summary>
internal sealed class DarkMenuRenderer : ToolStripProfessionalRenderer
{
    /// <summary>
    /// Colors come from the nested table. RoundedEdges off gives square menu corners.
    /// </summary>
    public DarkMenuRenderer() : base(new Colors()) { RoundedEdges = false; }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        // Disabled items are drawn in the dim text color.
        e.TextColor = e.Item.Enabled ? Theme.Text : Theme.TextDim;
        base.OnRenderItemText(e);
    }

    protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
    {
        e.ArrowColor = Theme.TextMuted;
        base.OnRenderArrow(e);
    }

    /// <summary>
    /// Selected and pressed items share Surface3, so hovering and pressing look the same. The
    /// image-margin gradient is flattened to Surface2.
    /// </summary>
    sealed class Colors : ProfessionalColorTable
    {
        public override Color MenuItemSelected => Theme.Surface3;
        public override Color MenuItemBorder => Theme.Surface3;
        public override Color MenuBorder => Theme.Border;
        public override Color ToolStripDropDownBackground => Theme.Surface2;
        public override Color ImageMarginGradientBegin => Theme.Surface2;
        public override Color ImageMarginGradientMiddle => Theme.Surface2;
        public override Color ImageMarginGradientEnd => Theme.Surface2;
        public override Color SeparatorDark => Theme.Border;
        public override Color SeparatorLight => Theme.Surface2;
        public override Color MenuItemSelectedGradientBegin => Theme.Surface3;
        public override Color MenuItemSelectedGradientEnd => Theme.Surface3;
        public override Color MenuItemPressedGradientBegin => Theme.Surface3;
        public override Color MenuItemPressedGradientEnd => Theme.Surface3;
    }
}

/// <summary>Rounded card container with inner padding - the page-section surface.</summary>
internal sealed class Well : Panel
{
    public Well(Color? color = null)
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
        // A passed color replaces Theme.Well. BackColor is both the card fill and one input to the
        // border blend.
        BackColor = color ?? Theme.Well;
        Padding = new Padding(10);
        Dock = DockStyle.Fill;
        Margin = new Padding(0);
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        var g = e.Graphics;
        // Clearing to the parent's back color makes the corners outside the rounded card match
        // what lies behind it.
        g.Clear(Gfx.ParentBack(this));
        Gfx.HighQuality(g);
        var rect = new RectangleF(.5f, .5f, Width - 1.5f, Height - 1.5f);
        Gfx.FillRound(g, BackColor, rect, Dpi.S(this, 10f));
        // The border is mixed from Theme.Border and the fill, so it follows a custom card color.
        Gfx.StrokeRound(g, Gfx.Mix(Theme.Border, BackColor, .4f), rect, Dpi.S(this, 10f), 1f);
    }
}

/// <summary>Thin draggable strip between two panels. Reports cursor deltas while dragging.</summary>
internal sealed class SplitterBar : Control
{
    bool hover, dragging;
    /// <summary>
    /// startX is the screen X of the pointer at mouse-down. Every drag delta is measured from it.
    /// </summary>
    int startX;

    public SplitterBar()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        Cursor = Cursors.VSplit;
        Dock = DockStyle.Fill;
        Margin = new Padding(0);
    }

    public event EventHandler? DragStarted;
    /// <summary>
    /// Dragging receives the total offset since the press, not the step since the last move. A
    /// press at 500 followed by moves to 520 and then 510 reports 20, then 10.
    /// </summary>
    public event Action<int>? Dragging;
    public event EventHandler? DragEnded;

    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) return;
        dragging = true;
        // Cursor.Position is in screen coordinates, so the delta stays correct even when the bar
        // itself moves during the drag.
        startX = Cursor.Position.X;
        // Mouse capture keeps mouse moves and the release arriving after the pointer leaves the
        // narrow strip.
        Capture = true;
        DragStarted?.Invoke(this, EventArgs.Empty);
        Invalidate();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (dragging) Dragging?.Invoke(Cursor.Position.X - startX);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // A release without a left-button press, such as a right click, does nothing.
        if (!dragging) return;
        dragging = false;
        Capture = false;
        DragEnded?.Invoke(this, EventArgs.Empty);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Gfx.ParentBack(this));
        Gfx.HighQuality(g);
        var w = Dpi.S(this, 4f);
        // The grip is half the bar's height, capped at Dpi.S(this, 80f).
        var gripH = Math.Min(Height * .5f, Dpi.S(this, 80f));
        var rect = new RectangleF((Width - w) / 2f, (Height - gripH) / 2f, w, gripH);
        Gfx.FillRound(g, dragging ? Theme.Accent : hover ? Theme.TextDim : Theme.Border, rect, w / 2f);
    }
}

/// <summary>Custom dark modal - message dialog with a tone-colored icon stripe. Used by App chrome.</summary>
internal sealed class MessageDialog : Form
{
    MessageDialog(string title, string message, string okText, string? cancelText, DialogTone tone, bool dangerOk)
    {
        SuspendLayout();
        // Layout values in this form are written for 96 DPI and scaled from there by
        // AutoScaleMode.Dpi.
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.Surface;
        ForeColor = Theme.Text;
        Font = Theme.Body;
        // The form grows and shrinks to fit its content, with Padding as the outer margin.
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(22, 20, 22, 18);

        // Warning and Danger share the warning glyph but use different colors. Any other tone,
        // Info included, falls back to the info glyph.
        var (icon, color) = tone switch
        {
            DialogTone.Success => (Glyph.Check, Theme.Success),
            DialogTone.Warning => (Glyph.Warning, Theme.Warning),
            DialogTone.Danger => (Glyph.Warning, Theme.Danger),
            _ => (Glyph.Info, Theme.Accent2)
        };

        // The icon spans rows 0 and 1 in column 0, the title and message sit in column 1, and the
        // buttons fill row 2 across both columns.
        var body = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, RowCount = 3, Dock = DockStyle.Fill };
        body.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        body.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        var iconLabel = new Label
        {
            Text = icon,
            Font = Theme.Icon(20),
            ForeColor = color,
            AutoSize = true,
            Margin = new Padding(0, 2, 16, 0)
        };
        var titleLabel = new Label
        {
            Text = title,
            Font = Theme.H2,
            ForeColor = Theme.Text,
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 8),
            UseMnemonic = false
        };
        var messageLabel = new Label
        {
            Text = message,
            ForeColor = Theme.TextMuted,
            AutoSize = true,
            MaximumSize = new Size(470, 0),
            Margin = new Padding(0, 0, 0, 20),
            UseMnemonic = false
        };

        // Right-to-left flow puts the first button added (OK) at the far right, with Cancel to its
        // left.
        var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, Margin = new Padding(0) };
        var ok = new ModernButton(okText, dangerOk ? ButtonKind.Danger : ButtonKind.Primary) { DialogResult = System.Windows.Forms.DialogResult.OK, Margin = new Padding(8, 0, 0, 0) };
        buttons.Controls.Add(ok);
        // Pressing Enter clicks OK.
        AcceptButton = ok;

        // With no cancel text, OK also serves as CancelButton, so Escape returns OK for one-button
        // dialogs.
        if (cancelText != null)
        {
            var cancel = new ModernButton(cancelText) { DialogResult = System.Windows.Forms.DialogResult.Cancel, Margin = new Padding(0) };
            buttons.Controls.Add(cancel);
            CancelButton = cancel;
        }
        else CancelButton = ok;

        body.Controls.Add(iconLabel, 0, 0); body.SetRowSpan(iconLabel, 2);
        body.Controls.Add(titleLabel, 1, 0);
        body.Controls.Add(messageLabel, 1, 1);
        body.Controls.Add(buttons, 0, 2); body.SetColumnSpan(buttons, 2);
        Controls.Add(body);
        ResumeLayout();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // This runs once the window handle exists, and again if the handle is recreated.
        Native.DarkTitleBar(this, Theme.Surface);
    }

    static DialogResult Show(IWin32Window? owner, string title, string message, string ok, string? cancel, DialogTone tone, bool dangerOk)
    {
        using var dlg = new MessageDialog(title, message, ok, cancel, tone, dangerOk);
        // With no owner the dialog opens without a parent. The using statement disposes the dialog
        // once it closes.
        return owner != null ? dlg.ShowDialog(owner) : dlg.ShowDialog();
    }

    /// <summary>
    /// Info, Success and Error show a single OK button and ignore the result.
    /// </summary>
    public static void Info(IWin32Window? owner, string title, string message) => Show(owner, title, message, "OK", null, DialogTone.Info, false);
    public static void Success(IWin32Window? owner, string title, string message) => Show(owner, title, message, "OK", null, DialogTone.Success, false);
    public static void Error(IWin32Window? owner, string title, string message) => Show(owner, title, message, "OK", null, DialogTone.Danger, false);
    /// <summary>
    /// The default uses the Warning tone. With danger, the tone is Danger and the OK button uses
    /// the danger style. Only OK returns true; Cancel, Escape or closing the window return false.
    /// </summary>
    public static bool Confirm(IWin32Window? owner, string title, string message, string ok = "Continue", bool danger = false)
        => Show(owner, title, message, ok, "Cancel", danger ? DialogTone.Danger : DialogTone.Warning, danger) == DialogResult.OK;
}
