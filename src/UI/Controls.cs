/*
 * Owner-drawn dark-theme controls and small layout helpers: a button with an optional glyph, a
 * sidebar button with a selection rail, a titled rounded card, a wrapping label, a pill toggle and
 * a segmented picker. Each painted control first clears to Gfx.ParentBack(this), then draws
 * rounded shapes through Gfx and text through TextRenderer. Hover, pressed, selected and focus
 * state live in fields, and every change to that state calls Invalidate so OnPaint redraws from
 * the fields alone. Where a control paints more than its base class measures, it overrides
 * GetPreferredSize so AutoSize and table layouts reserve that room. Pixel constants pass through
 * Dpi.S before use.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace SortMyPics.UI;

/// <summary>
/// Owner-drawn controls for the dark theme: rounded corners, gradients and hover effects
/// that the stock controls do not draw. They paint over their parent's background.
/// </summary>

internal class ModernButton:Button
{
    public ModernButton(string text,ButtonKind kind=ButtonKind.Secondary,string? glyph=null)
    {
        // UserPaint with AllPaintingInWmPaint and double buffering lets OnPaint draw the whole
        // face in one pass; SupportsTransparentBackColor is required before BackColor can be set
        // to Transparent below.
        SetStyle(ControlStyles.UserPaint|ControlStyles.OptimizedDoubleBuffer|ControlStyles.AllPaintingInWmPaint
            |ControlStyles.ResizeRedraw|ControlStyles.SupportsTransparentBackColor,true);
        Text=text; this.kind=kind; this.glyph=glyph;
        FlatStyle=FlatStyle.Flat; FlatAppearance.BorderSize=0;
        UseVisualStyleBackColor=false; BackColor=Color.Transparent;
        Cursor=Cursors.Hand; Font=Theme.Semibold;
        // With AutoSize on, layout asks GetPreferredSize below, and GrowAndShrink lets the button
        // narrow again when its text or glyph gets shorter.
        AutoSize=true;
        AutoSizeMode=AutoSizeMode.GrowAndShrink;
        // Right margin only, so buttons in a row sit evenly spaced.
        Margin=new Padding(0,0,8,0);
    }

    ButtonKind kind;
    public ButtonKind Kind { get=>kind; set{kind=value; Invalidate();} }

    /// <summary>
    /// Computed on each access from the current Font, so a font change also resizes the glyph,
    /// which is kept 0.75 pt larger than the label.
    /// </summary>
    Font GlyphFont => Theme.Icon(Font.SizeInPoints+0.75f);

    string? glyph;
    public string? GlyphText { get=>glyph; set{glyph=value; Invalidate();} }

    public bool Stretch { get; set; }

    /// <summary>
    /// Measuring and drawing share these flags so the measured width equals the painted width;
    /// NoPrefix keeps an ampersand literal.
    /// </summary>
    const TextFormatFlags Flags=TextFormatFlags.SingleLine|TextFormatFlags.NoPrefix
        |TextFormatFlags.VerticalCenter|TextFormatFlags.NoPadding;

    /// <summary>The content size alone.</summary>
    public override Size GetPreferredSize(Size proposedSize)
    {
        // proposedSize is ignored: the result depends only on text, glyph and fixed padding, and
        // the height is always the Dpi.S-adjusted 36.
        var text=string.IsNullOrEmpty(Text)?Size.Empty:TextRenderer.MeasureText(Text,Font,Size.Empty,Flags);
        // The 8 px gap is added only when there is also text, so an icon-only button has no
        // trailing gap.
        int glyphWidth=glyph==null?0
            :TextRenderer.MeasureText(glyph,GlyphFont,Size.Empty,Flags).Width+(text.Width>0?Dpi.S(this,8):0);
        // Example with Dpi.S leaving values unchanged: text 60 wide and glyph 16 wide give
        // 16+8+60+16*2 = 116; an icon-only button uses padding 10 on each side.
        int pad=Dpi.S(this,text.Width>0?16:10);
        return new Size(glyphWidth+text.Width+pad*2,Dpi.S(this,36));
    }

    /// <summary>
    /// down is set only by the left button and cleared on release or leave; both flags affect
    /// painting only.
    /// </summary>
    bool hover, down;
    protected override void OnMouseEnter(EventArgs e) { hover=true; Invalidate(); base.OnMouseEnter(e); }
    /// <summary>
    /// Leaving also clears down, so a press dragged off the button is not left drawn as pressed.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { hover=down=false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { if (e.Button==MouseButtons.Left) { down=true; Invalidate(); } base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { down=false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnEnabledChanged(EventArgs e)
    {
        // Resets both flags so a button re-enabled later does not paint a stale hover or pressed
        // look.
        hover=down=false;
        Invalidate(); base.OnEnabledChanged(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Clearing to the parent's colour first fills the corners outside the rounded shape, which
        // the shape itself never covers.
        var g=e.Graphics; g.Clear(Gfx.ParentBack(this)); Gfx.HighQuality(g);
        // The half-pixel offset and the 1.5 reduction keep the 1 px antialiased outline fully
        // inside the client area.
        var r=new RectangleF(0.5f,0.5f,Width-1.5f,Height-1.5f);
        float rad=Dpi.S(this,8f);
        Color fore;
        switch (kind)
        {
            case ButtonKind.Primary:
                // A disabled Primary or Danger button jumps to the default branch and gets the
                // shared disabled look.
                if (Enabled)
                {
                    var a=Theme.Accent; var b=Theme.Accent2;
                    // Pressed darkens both gradient ends by 18%, hover lightens them by 12%;
                    // pressed takes precedence.
                    if (down) { a=Gfx.Mix(a,Color.Black,0.18f); b=Gfx.Mix(b,Color.Black,0.18f); }
                    else if (hover) { a=Gfx.Mix(a,Color.White,0.12f); b=Gfx.Mix(b,Color.White,0.12f); }
                    Gfx.FillGradientRound(g,a,b,r,rad); fore=Color.White;
                }
                else goto default;
                break;
            case ButtonKind.Danger:
                if (Enabled)
                {
                    // At rest a faint alpha-40 tint; on hover solid Danger, darkened 20% while
                    // also pressed. A press shows only while hovered, because down is checked
                    // inside the hover case.
                    Gfx.FillRound(g,hover?(down?Gfx.Mix(Theme.Danger,Color.Black,0.2f):Theme.Danger)
                        :Color.FromArgb(40,Theme.Danger),r,rad);
                    fore=hover?Color.White:Theme.Danger;
                }
                else goto default;
                break;
            case ButtonKind.Ghost:
                // Ghost draws no fill at rest, only a surface while hovered or pressed.
                if (Enabled && (hover||down)) Gfx.FillRound(g,down?Theme.Surface3:Theme.Surface2,r,rad);
                fore=Enabled?(hover?Theme.Text:Theme.TextMuted):Theme.TextDim;
                break;
            default:
                if (Enabled==false)
                {
                    Gfx.FillRound(g,Color.FromArgb(120,Theme.Surface2),r,rad); fore=Theme.TextDim;
                }
                else
                {
                    Gfx.FillRound(g,down?Gfx.Mix(Theme.Surface3,Color.Black,0.12f)
                        :hover?Theme.Surface3:Theme.Surface2,r,rad);
                    Gfx.StrokeRound(g,hover?Gfx.Mix(Theme.Border,Color.White,0.1f):Theme.Border,r,rad,1f);
                    fore=Theme.Text;
                }
                break;
        }
        // The focus ring is inset 1 px inside the body and shown only when Windows asks for
        // keyboard cues.
        if (Focused && ShowFocusCues)
            Gfx.StrokeRound(g,Color.FromArgb(200,Theme.Accent2),
                RectangleF.Inflate(r,-1f,-1f),rad,Dpi.S(this,1.5f));

        // Glyph and text are centred as a pair, so an icon sits beside its label.
        var text=string.IsNullOrEmpty(Text)?Size.Empty:TextRenderer.MeasureText(g,Text,Font,Size.Empty,Flags);
        int glw=glyph==null?0:TextRenderer.MeasureText(g,glyph,GlyphFont,Size.Empty,Flags).Width;
        int gap=glyph!=null && text.Width>0?Dpi.S(this,8):0;
        // Example: width 100, glyph 16, gap 8, text 60 gives x = (100-84)/2 = 8. Content wider
        // than the button is clamped to the left margin, and the label is cut with an ellipsis.
        int x=Math.Max(Dpi.S(this,8),(Width-glw-gap-text.Width)/2);
        if (glyph!=null)
        {
            // The glyph's box starts at y=1, one pixel lower than the label's.
            TextRenderer.DrawText(g,glyph,GlyphFont,new Rectangle(x,1,glw,Height),fore,Flags);
            x+=glw+gap;
        }
        if (text.Width>0)
            TextRenderer.DrawText(g,Text,Font,new Rectangle(x,0,Width-x,Height),fore,Flags|TextFormatFlags.EndEllipsis);
    }
}

/// <summary>A sidebar destination: icon + label, accent rail when selected.</summary>
internal sealed class NavButton:Button
{
    public NavButton(string text,string glyph)
    {
        SetStyle(ControlStyles.UserPaint|ControlStyles.OptimizedDoubleBuffer
            |ControlStyles.AllPaintingInWmPaint|ControlStyles.ResizeRedraw,true);
        Text=text; this.glyph=glyph; FlatStyle=FlatStyle.Flat; FlatAppearance.BorderSize=0;
        // Docked to the top, so several NavButtons in one parent stack vertically, with the last
        // one added placed highest.
        Cursor=Cursors.Hand; Font=Theme.Semibold; Height=44; Dock=DockStyle.Top;
    }

    bool selected;
    /// <summary>
    /// The setter only repaints; clearing Selected on the other buttons is up to the owner.
    /// </summary>
    public bool Selected { get=>selected; set{selected=value; Invalidate();} }

    bool hover;
    readonly string glyph;

    protected override void OnMouseEnter(EventArgs e) { hover=true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover=false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g=e.Graphics; g.Clear(Gfx.ParentBack(this)); Gfx.HighQuality(g);
        // The highlight is inset 2 px horizontally and 3 px vertically, so neighbouring selected
        // or hovered buttons do not touch.
        var r=new RectangleF(Dpi.S(this,2f),Dpi.S(this,3f),Width-Dpi.S(this,4f),Height-Dpi.S(this,6f));
        float rad=Dpi.S(this,9f);
        if (selected)
        {
            Gfx.FillRound(g,Theme.Surface2,r,rad);
            // The rail starts 22% down the highlight and spans 56% of its height, leaving 22%
            // below, so it is vertically centred.
            var rail=new RectangleF(r.X,r.Y+r.Height*0.22f,Dpi.S(this,3.5f),r.Height*0.56f);
            using var b=new LinearGradientBrush(rail,Theme.Accent,Theme.Accent2,LinearGradientMode.Vertical);
            // A radius of half the rail's width gives it fully rounded ends.
            using var p=Gfx.Round(rail,rail.Width/2);
            g.FillPath(b,p);
        }
        else if (hover) Gfx.FillRound(g,Theme.Surface,r,rad);

        var fore=selected||hover?Theme.Text:Theme.TextMuted;
        const TextFormatFlags fl=TextFormatFlags.SingleLine|TextFormatFlags.NoPrefix|TextFormatFlags.VerticalCenter|TextFormatFlags.NoPadding;
        // The glyph sits in a 24 px column at x=18 and the label starts at x=50, so labels line up
        // whether or not an icon is narrow.
        TextRenderer.DrawText(g,glyph,Theme.Icon(12),
            new Rectangle(Dpi.S(this,18),1,Dpi.S(this,24),Height),selected?Theme.AccentText:fore,fl);
        TextRenderer.DrawText(g,Text,Font,new Rectangle(Dpi.S(this,50),0,Width-Dpi.S(this,54),Height),fore,
            fl|TextFormatFlags.EndEllipsis);
    }
}

/// <summary>Rounded panel with an optional heading, for grouping settings.</summary>
internal class Card:TableLayoutPanel
{
    public Card(string? title=null,bool autoSize=true)
    {
        this.title=title;
        DoubleBuffered=true; ResizeRedraw=true; BackColor=Theme.Surface;
        ColumnCount=1; ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
        // The 50 px top padding on titled cards reserves the strip where OnPaintBackground draws
        // the heading at y=16, so rows never cover it.
        Padding=new Padding(18,title!=null?50:16,18,16);
        Margin=new Padding(0,0,0,14);
        // Docked to the top with GrowAndShrink, the card's height follows its rows while its width
        // follows the parent.
        AutoSize=autoSize; AutoSizeMode=AutoSizeMode.GrowAndShrink;
        Dock=DockStyle.Top;
    }

    readonly string? title;
    string? badge;
    public string? Badge { get=>badge; set{badge=value; Invalidate();} }

    /// <summary>Adds a row. Percent rows share height, Absolute/AutoSize take their natural.</summary>
    public T Add<T>(T control,SizeType sizing=SizeType.AutoSize,float height=0) where T:Control
    {
        // height is ignored for AutoSize rows; for Percent rows it is the share. Two Percent rows
        // of 50 split the leftover height equally.
        RowStyles.Add(sizing==SizeType.AutoSize?new RowStyle(SizeType.AutoSize):new RowStyle(sizing,height));
        // Each call appends a new row and places the control in column 0 of it, and RowCount is
        // kept equal to RowStyles.Count.
        Controls.Add(control,0,RowStyles.Count-1);
        RowCount=RowStyles.Count;
        return control;
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // Drawing the card in the background pass lets child controls paint on top of it.
        var g=e.Graphics; g.Clear(Gfx.ParentBack(this)); Gfx.HighQuality(g);
        var rr=new RectangleF(0.5f,0.5f,Width-1.5f,Height-1.5f);
        float rad=Dpi.S(this,12f);
        // The fill uses BackColor, so setting BackColor on a card recolours its body.
        Gfx.FillRound(g,BackColor,rr,rad);
        Gfx.StrokeRound(g,Theme.Border,rr,rad,1f);
        if (title==null) return;

        int x=Dpi.S(this,18),y=Dpi.S(this,16);
        TextRenderer.DrawText(g,title,Theme.H2,new Point(x,y),Theme.Text,TextFormatFlags.NoPrefix);
        if (badge!=null)
        {
            // The badge starts 10 px after the title's measured width and 3 px lower, so the
            // smaller text sits beside the heading.
            int tw=TextRenderer.MeasureText(g,title,Theme.H2,Size.Empty,TextFormatFlags.NoPrefix).Width;
            TextRenderer.DrawText(g,badge,Theme.Small,new Point(x+tw+Dpi.S(this,10),y+Dpi.S(this,3)),Theme.TextMuted,TextFormatFlags.NoPrefix);
        }
    }
}

/// <summary>
/// Explanatory text that wraps to the width of its parent.
/// </summary>
internal sealed class WrapLabel:Label
{
    public WrapLabel(string text,Color? color=null,Font? font=null)
    {
        // AutoSize wraps only once Fit sets MaximumSize.Width; the height limit stays 0, meaning
        // unlimited.
        Text=text; AutoSize=true; ForeColor=color??Theme.TextMuted;
        Font=font??Theme.Small; Margin=new Padding(0,6,0,4);
        UseMnemonic=false; // user-visible names can contain an ampersand
    }
    Control? host; // the parent whose Resize is handled, so a new parent takes the handler over
    protected override void OnParentChanged(EventArgs e)
    {
        base.OnParentChanged(e);
        // Unhooking the old parent stops it resizing this label after it has moved elsewhere.
        if (host!=null) host.Resize-=HostResized;
        host=Parent;
        if (Parent==null) return;
        Parent.Resize+=HostResized;
        Fit();
    }
    void HostResized(object? sender,EventArgs e)=>Fit();
    void Fit()
    {
        if (Parent==null) return;
        // Example: client width 400, padding 18+18, no margin gives 400-36-0-2 = 362.
        int w=Parent.ClientSize.Width-Parent.Padding.Horizontal
            -Margin.Horizontal-2; // slack for the host's own padding and scrollbar
        // Widths of 40 or less are skipped, keeping the previous limit during tiny or
        // not-yet-laid-out parents; the limit is never removed once set.
        if (w>40) MaximumSize=new Size(w,0);
    }
}

/// <summary>Small form-building helpers shared across dialogs.</summary>
internal static class UiFactory
{
    /// <summary>
    /// The default top margin of 12 separates a field from the group above it.
    /// </summary>
    public static Label FieldLabel(string text,int top=12)=>new()
    { Text=text,AutoSize=true,ForeColor=Theme.TextMuted,Font=Theme.SmallSemibold,Margin=new Padding(0,top,0,6),UseMnemonic=false };

    /// <summary>A wrapping row of controls that sizes to its content.</summary>
    public static FlowLayoutPanel Flow(params Control[] controls)
    {
        // Filling its cell gives the panel a width to wrap against inside a table column.
        var f=new FlowLayoutPanel
        { AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,WrapContents=true,
          Margin=new Padding(0),Padding=new Padding(0),Dock=DockStyle.Fill };
        f.Controls.AddRange(controls);
        return f;
    }

    /// <summary>
    /// Callers need min ≤ max, or Math.Clamp throws; clamping keeps an out-of-range starting value
    /// from reaching NumericUpDown.Value.
    /// </summary>
    public static NumericUpDown Number(int min,int max,int value,int width=80)=>new()
    { Minimum=min,Maximum=max,Value=Math.Clamp(value,min,max),Width=width,
      BackColor=Theme.Surface2,ForeColor=Theme.Text,BorderStyle=BorderStyle.FixedSingle,
      Margin=new Padding(0,0,8,0),TextAlign=HorizontalAlignment.Right };

    public static Label Inline(string text)=>new()
    { Text=text,AutoSize=true,ForeColor=Theme.Text,Margin=new Padding(0,5,8,0),UseMnemonic=false };
}

/// <summary>Pill-style on/off switch replacing default CheckBoxes.</summary>
internal sealed class ToggleSwitch:CheckBox
{
    public ToggleSwitch(string text,bool on=false)
    {
        SetStyle(ControlStyles.UserPaint|ControlStyles.OptimizedDoubleBuffer|ControlStyles.AllPaintingInWmPaint
            |ControlStyles.ResizeRedraw|ControlStyles.SupportsTransparentBackColor,true);
        Text=text; Checked=on;
        AutoSize=true; Cursor=Cursors.Hand;
        Margin=new Padding(0,3,18,3);
        ForeColor=Theme.Text;
        UseMnemonic=false;
    }

    // TableLayout measures through this, and AutoSize's default only counts the text:
    // 48px of knob and gap lands outside that and overlaps the next cell.
    public override Size GetPreferredSize(Size proposedSize)
    {
        // Measured with the same NoPrefix and NoPadding flags used when the label is drawn.
        var text=TextRenderer.MeasureText(Text,Font,Size.Empty,TextFormatFlags.NoPrefix|TextFormatFlags.NoPadding);
        // 48 px covers the 36 px track plus the gap before the label drawn at x=46; the height is
        // at least 28 so the track fits.
        return new Size(Dpi.S(this,48)+text.Width+2,Math.Max(Dpi.S(this,28),text.Height+4));
    }

    bool hover;
    protected override void OnMouseEnter(EventArgs e) { hover=true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover=false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g=e.Graphics; g.Clear(Gfx.ParentBack(this)); Gfx.HighQuality(g);
        // The track is 36 by 20, vertically centred, and starts at x=1 so its outline is not
        // clipped.
        float w=Dpi.S(this,36f),h=Dpi.S(this,20f);
        var track=new RectangleF(1,(Height-h)/2,w,h);
        if (Checked)
        {
            var a=Enabled?Theme.Accent:Theme.Surface3;
            var b=Enabled?Theme.Accent2:Theme.Surface3;
            Gfx.FillGradientRound(g,hover?Gfx.Mix(a,Color.White,0.1f):a,
                hover?Gfx.Mix(b,Color.White,0.1f):b,track,h/2);
        }
        else
        {
            Gfx.FillRound(g,hover&&Enabled?Theme.Surface3:Theme.Surface2,track,h/2);
            Gfx.StrokeRound(g,Theme.Border,track,h/2,1f);
        }

        // Example with h=20: knob 14, leaving 3 px around it; checked gives kx = 1+36-14-3 = 20,
        // unchecked gives 4.
        float knob=h-Dpi.S(this,6f);
        float kx=Checked?track.Right-knob-Dpi.S(this,3f):track.X+Dpi.S(this,3f);
        using var kb=new SolidBrush(Checked?Color.White:Enabled?Theme.TextMuted:Theme.TextDim);
        g.FillEllipse(kb,kx,track.Y+Dpi.S(this,3f),knob,knob);

        // The focus ring is 2 px outside the track with a matching radius.
        if (Focused && ShowFocusCues)
            Gfx.StrokeRound(g,Theme.Accent2,RectangleF.Inflate(track,2,2),h/2+2,1.2f);

        TextRenderer.DrawText(g,Text,Font,new Rectangle(Dpi.S(this,46),0,Width-Dpi.S(this,46),Height),
            Enabled?ForeColor:Theme.TextDim,TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter|TextFormatFlags.NoPrefix|TextFormatFlags.NoPadding);
    }
}

/// <summary>
/// Segmented picker replacing RadioButton rows: the chosen segment is filled with the
/// accent gradient.
/// </summary>
internal sealed class Segmented:Control
{
    public Segmented(params string[] items)
    {
        this.items=items;
        SetStyle(ControlStyles.UserPaint|ControlStyles.OptimizedDoubleBuffer|ControlStyles.AllPaintingInWmPaint
            |ControlStyles.ResizeRedraw|ControlStyles.SupportsTransparentBackColor|ControlStyles.Selectable,true);
        TabStop=true; Font=Theme.SmallSemibold; Cursor=Cursors.Hand;
        AutoSize=true; Margin=new Padding(0);
        // The initial Size comes from the preferred size, so the control has its natural width
        // before any layout runs.
        Size=GetPreferredSize(Size.Empty);
    }

    readonly string[] items;
    /// <summary>
    /// SelectedIndex needs at least one item: with none, Math.Clamp gets max -1 below min 0 and
    /// throws.
    /// </summary>
    int selected;
    public int SelectedIndex
    {
        get=>selected;
        set
        {
            // Clamping makes Left and Right stop at the ends, and an unchanged value raises no
            // event.
            value=Math.Clamp(value,0,items.Length-1);
            if (value==selected) return;
            selected=value; Invalidate();
            // The event is raised synchronously on every real change, whether it comes from a
            // click, a key or code.
            SelectedIndexChanged?.Invoke(this,EventArgs.Empty);
        }
    }
    public event EventHandler? SelectedIndexChanged;

    /// <summary>
    /// Each natural segment width is the label width plus 18 px, measured with TextRenderer's
    /// default flags.
    /// </summary>
    int[] Widths()=>items.Select(t=>TextRenderer.MeasureText(t,Font).Width+Dpi.S(this,18)).ToArray();

    public override Size GetPreferredSize(Size proposedSize)
        =>new(Widths().Sum()+Dpi.S(this,8),Dpi.S(this,34));

    RectangleF[] Segments()
    {
        var w=Widths();
        float inner=Dpi.S(this,4f);
        // Fill the control so its hit region and its paint region are the same rectangle
        float flex=Math.Max(0,(Width-inner*2-w.Sum())/items.Length);
        var r=new RectangleF[items.Length];
        float x=inner;
        for (int i=0;i<items.Length;i++) { r[i]=new RectangleF(x,inner,w[i]+flex,Height-inner*2); x+=w[i]+flex; }
        return r;
    }

    int hoverIndex=-1;
    int Hit(Point p)
    {
        var s=Segments();
        // -1 means the point is in the 4 px inner border or past the last segment.
        for (int i=0;i<s.Length;i++) if (s[i].Contains(p)) return i;
        return -1;
    }
    protected override void OnMouseMove(MouseEventArgs e)
    {
        // Repaints only when the hovered segment changes, not on every mouse move.
        int h=Hit(e.Location); if (h!=hoverIndex) { hoverIndex=h; Invalidate(); }
        base.OnMouseMove(e);
    }
    protected override void OnMouseLeave(EventArgs e) { hoverIndex=-1; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e)
    {
        // Taking focus on click lets the arrow keys work right after a mouse selection.
        Focus();
        int h=Hit(e.Location);
        // A disabled control still takes focus but ignores the click.
        if (h>=0 && Enabled) SelectedIndex=h;
        base.OnMouseDown(e);
    }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

    // A Selectable control gets no arrow keys from the focus manager, so the usual left/right
    // traversal has to be claimed here or keyboard users could not change this at all.
    protected override bool IsInputKey(Keys keyData)
        =>keyData is Keys.Left or Keys.Right || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // The setter clamps, so pressing Left at index 0 changes nothing and raises no event.
        if (e.KeyCode==Keys.Left) SelectedIndex--;
        if (e.KeyCode==Keys.Right) SelectedIndex++;
        base.OnKeyDown(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g=e.Graphics; g.Clear(Gfx.ParentBack(this)); Gfx.HighQuality(g);
        var track=new RectangleF(0.5f,0.5f,Width-1.5f,Height-1.5f);
        float rad=Dpi.S(this,9f);
        Gfx.FillRound(g,Theme.Surface2,track,rad);
        // Focus is shown by switching the track border to the accent colour instead of drawing a
        // separate ring.
        Gfx.StrokeRound(g,Focused&&ShowFocusCues?Theme.Accent2:Theme.Border,track,rad,1f);
        var segs=Segments();
        for (int i=0;i<segs.Length;i++)
        {
            Color fore;
            if (i==selected)
            {
                // Segments use a radius 2 less than the track, so they nest inside its corners.
                if (Enabled) Gfx.FillGradientRound(g,Theme.Accent,Theme.Accent2,segs[i],rad-2);
                else Gfx.FillRound(g,Theme.Surface3,segs[i],rad-2);
                fore=Enabled?Color.White:Theme.TextMuted;
            }
            else
            {
                if (i==hoverIndex && Enabled) Gfx.FillRound(g,Theme.Surface3,segs[i],rad-2);
                fore=Enabled?(i==hoverIndex?Theme.Text:Theme.TextMuted):Theme.TextDim;
            }
            // Rectangle.Round converts the float segment bounds for TextRenderer, which centres
            // the label in each one.
            TextRenderer.DrawText(g,items[i],Font,Rectangle.Round(segs[i]),fore,
                TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter|TextFormatFlags.SingleLine|TextFormatFlags.NoPrefix);
        }
    }
}
