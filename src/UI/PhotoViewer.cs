/*
 * Shows one photo at a time from a list of paths, loading each on a background task and painting
 * it through the nested ZoomView control. The form builds a top bar with the file name, an info
 * line and buttons, and routes buttons and keys to Step, Fit, ActualSize and ZoomBy. LoadPhoto
 * increments loadToken, and closing increments it too, so only the latest load's bitmap reaches
 * the view and older results are disposed. ZoomView keeps a zoom factor and an origin in image
 * pixels, clamps panning, and raises ZoomChanged so the form's info line follows the zoom.
 */
using System.Diagnostics;
using SortMyPics.Core;

namespace SortMyPics.UI;

/// <summary>A photo viewer with cursor-anchored zoom, 100% zoom, drag-to-move and photo-to-photo navigation.</summary>
internal sealed class PhotoViewer : Form
{
    private readonly IReadOnlyList<string> paths;
    private int index;
    private readonly ZoomView view;
    private readonly Label title;
    private readonly Label info;
    private readonly Panel bar;
    private readonly FlowLayoutPanel buttons;
    /// <summary>
    /// Captured by each load and compared again before its bitmap is applied; any later load or a
    /// close makes the captured value stale.
    /// </summary>
    private int loadToken;

    private PhotoViewer(IReadOnlyList<string> paths, int start)
    {
        this.paths = paths;
        // Moves an out-of-range start onto the first or last photo, e.g. start 9 with 5 paths
        // gives index 4.
        this.index = Math.Clamp(start, 0, paths.Count - 1);
        SuspendLayout();
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "SortMyPics";
        BackColor = Theme.Window;
        ForeColor = Theme.Text;
        Font = Theme.Body;
        KeyPreview = true;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        MinimumSize = new Size(640, 420);
        // If the icon can't be extracted, the error is ignored and the form keeps its default
        // icon.
        try { Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? Application.ExecutablePath); } catch { }

        bar = new Panel { Dock = DockStyle.Top, BackColor = Theme.Surface, Padding = new Padding(14, 8, 10, 8), Margin = new Padding(0) };
        var labels = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = new Padding(0), BackColor = Theme.Surface };
        title = new Label { Dock = DockStyle.Fill, AutoEllipsis = true, Font = Theme.Semibold, ForeColor = Theme.Text, UseMnemonic = false, Margin = new Padding(0), TextAlign = ContentAlignment.BottomLeft };
        info = new Label { Dock = DockStyle.Fill, AutoEllipsis = true, Font = Theme.Small, ForeColor = Theme.TextMuted, UseMnemonic = false, Margin = new Padding(0), TextAlign = ContentAlignment.TopLeft };
        labels.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        labels.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        labels.Controls.Add(title, 0, 0);
        labels.Controls.Add(info, 0, 1);

        var prev = new ModernButton("‹", ButtonKind.Ghost) { Margin = new Padding(0, 0, 4, 0) };
        var next = new ModernButton("›", ButtonKind.Ghost) { Margin = new Padding(0, 0, 12, 0) };
        var fit = new ModernButton("Fit", ButtonKind.Secondary) { Margin = new Padding(0, 0, 6, 0) };
        var actual = new ModernButton("100%", ButtonKind.Secondary) { Margin = new Padding(0, 0, 6, 0) };
        var show = new ModernButton("Show in folder", ButtonKind.Ghost, Glyph.FolderOpen) { Margin = new Padding(0, 0, 6, 0) };
        var close = new ModernButton("Close", ButtonKind.Ghost, Glyph.Clear) { Margin = new Padding(0) };
        buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Right,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false,
            Margin = new Padding(0),
            BackColor = Theme.Surface,
        };
        buttons.Controls.AddRange([prev, next, fit, actual, show, close]);
        // Buttons are added after the labels, so the right-docked button strip is laid out first
        // and the labels fill the remaining width.
        bar.Controls.Add(labels);
        bar.Controls.Add(buttons);

        view = new ZoomView { Dock = DockStyle.Fill };
        view.ZoomChanged += (_, _) => UpdateInfo();
        // The Fill view is added before the top bar, so the bar is docked first and the view fills
        // only the space below it.
        Controls.Add(view);
        Controls.Add(bar);

        // With a single photo the arrows are hidden; Step also ignores requests in that case.
        prev.Visible = next.Visible = paths.Count > 1;
        prev.Click += (_, _) => Step(-1);
        next.Click += (_, _) => Step(1);
        fit.Click += (_, _) => view.Fit();
        actual.Click += (_, _) => view.ActualSize();
        show.Click += (_, _) => ShowInFolder(paths[index]);
        close.Click += (_, _) => Close();
        ResumeLayout();
    }

    /// <summary>A separate owned window covering most of the working area of the owner's screen.</summary>
    public static void Show(IWin32Window owner, IReadOnlyList<string> paths, int start)
    {
        if (paths.Count == 0) return;
        var viewer = new PhotoViewer(paths, start);
        // Uses the owner's screen when the owner is a Control, otherwise the primary screen.
        var screen = (owner as Control is { } c ? Screen.FromControl(c) : Screen.PrimaryScreen!).WorkingArea;
        // Leaves 1/14 of the working area on the left and top and takes 6/7 of it, e.g. 1920×1040
        // at 0,0 gives x 137, y 74, width 1645, height 891.
        viewer.Bounds = new Rectangle(screen.X + screen.Width / 14, screen.Y + screen.Height / 14, screen.Width * 6 / 7, screen.Height * 6 / 7);
        viewer.Show(owner);
    }

    /// <summary>A standalone viewer window (its own taskbar entry, no parent).</summary>
    public static Form Standalone(IReadOnlyList<string> paths)
    {
        // Returned without being shown, so the caller decides how to show or run it.
        var viewer = new PhotoViewer(paths, 0) { ShowInTaskbar = true };
        var screen = Screen.PrimaryScreen!.WorkingArea;
        viewer.Bounds = new Rectangle(screen.X + screen.Width / 14, screen.Y + screen.Height / 14, screen.Width * 6 / 7, screen.Height * 6 / 7);
        return viewer;
    }

    protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); Native.DarkTitleBar(this, Theme.Surface); }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // The bar must hold two text lines plus 4 scaled pixels, or the tallest button if that is
        // taller; e.g. text 20 + 16 + 4 = 40 against buttons 32 gives 40 plus padding, and pad (40
        // − 32) / 2 = 4 centres the buttons.
        int textHeight = TextRenderer.MeasureText("Ag", Theme.Semibold).Height + TextRenderer.MeasureText("Ag", Theme.Small).Height + Dpi.S(this, 4);
        int buttonsHeight = buttons.Controls.Cast<Control>().Max(c => c.GetPreferredSize(Size.Empty).Height);
        bar.Height = Math.Max(textHeight, buttonsHeight) + bar.Padding.Vertical;
        int pad = Math.Max(0, (bar.ClientSize.Height - bar.Padding.Vertical - buttonsHeight) / 2);
        buttons.Padding = new Padding(0, pad, 0, 0);
        // Loading starts only once the form is shown and laid out, so the view's client size is
        // final when Fit runs.
        LoadPhoto(index);
        view.Focus();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Makes any pending load discard its bitmap; SetImage(null) then disposes the bitmap
        // currently shown.
        loadToken++;
        view.SetImage(null);
        base.OnFormClosed(e);
    }

    /// <summary>
    /// keyData includes modifiers, so only the bare keys listed here are handled; everything else
    /// goes to the base handling.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        switch (keyData)
        {
            case Keys.Escape: Close(); return true;
            case Keys.Left: case Keys.PageUp: Step(-1); return true;
            case Keys.Right: case Keys.PageDown: case Keys.Space: Step(1); return true;
            case Keys.D0: case Keys.NumPad0: view.Fit(); return true;
            case Keys.D1: case Keys.NumPad1: view.ActualSize(); return true;
            // Each step multiplies the zoom by 1.25, anchored at the view centre; ZoomTo clamps
            // the result.
            case Keys.Oemplus: case Keys.Add: view.ZoomBy(1.25f); return true;
            case Keys.OemMinus: case Keys.Subtract: view.ZoomBy(1 / 1.25f); return true;
            default: return base.ProcessCmdKey(ref msg, keyData);
        }
    }

    private void Step(int delta)
    {
        if (paths.Count < 2) return;
        // Adding Count keeps the sum non-negative so stepping wraps, e.g. index 0 of 5 minus 1
        // gives (0 − 1 + 5) % 5 = 4, and index 4 plus 1 gives 0.
        index = (index + delta + paths.Count) % paths.Count;
        LoadPhoto(index);
    }

    private void LoadPhoto(int i)
    {
        string path = paths[i];
        int token = ++loadToken;
        title.Text = Path.GetFileName(path) + (paths.Count > 1 ? $"   ·   {i + 1} of {paths.Count}" : "");
        info.Text = "Loading…";
        Text = Path.GetFileName(path) + " - SortMyPics";
        // Disposes the previous photo at once and shows the loading message until the new bitmap
        // arrives.
        view.SetImage(null);
        view.Message = "Loading the full photo…";
        Task.Run(() =>
        {
            // The lease from CloudFiles.Fetch is held while decoding and released when the lambda
            // returns.
            using var lease = CloudFiles.Fetch(path, CancellationToken.None, true);
            // Decodes the file itself when its type is supported; if that isn't possible or the
            // decoder returns null, falls back to a shell thumbnail of up to 4096 pixels.
            return (MediaTypes.CanDecode(path) ? ImageLoader.Decode(path, int.MaxValue) : null)
                ?? ShellThumbnail.Get(path, 4096, allowShown: false);
        }).ContinueWith(t =>
        {
            // A faulted task is treated like a null bitmap, which later shows the "couldn't be
            // opened" message.
            Bitmap? bmp = t.IsCompletedSuccessfully ? t.Result : null;
            // This continuation runs off the UI thread; results for a disposed form or a
            // superseded load are disposed here instead of being marshalled.
            if (IsDisposed || token != loadToken) { bmp?.Dispose(); return; }
            // A close just after that check makes BeginInvoke throw; the bitmap is disposed then too.
            try
            {
                BeginInvoke(() =>
                {
                    // Checked again on the UI thread, since another load or a close can happen
                    // between the first check and this callback.
                    if (token != loadToken) { bmp?.Dispose(); return; }
                    view.Message = bmp == null ? "This photo couldn't be opened." : null;
                    view.SetImage(bmp);
                    UpdateInfo();
                });
            }
            catch (InvalidOperationException) { bmp?.Dispose(); }
        });
    }

    private void UpdateInfo()
    {
        Bitmap? bmp = view.Image;
        // With no image, the info line mirrors the view's message; if there is no message, the
        // text is left as it was.
        if (bmp == null) { if (view.Message != null) info.Text = view.Message; return; }
        // If the file no longer exists, the size part is left empty.
        string size = File.Exists(paths[index]) ? FileOps.FormatSize(new FileInfo(paths[index]).Length) : "";
        // P0 formats the zoom factor as a whole percentage, e.g. 0.4375 shows as about 44%.
        info.Text = $"{bmp.Width}×{bmp.Height}  ·  {size}  ·  {view.Zoom:P0}   ·   wheel to zoom, drag to move, double-click for fit / 100%, ← → for other photos";
    }

    private static void ShowInFolder(string path)
    {
        // A failure to start Explorer is ignored.
        try { Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true }); } catch { }
    }

    /// <summary>Paints its image with a movable origin and zoom; anchors zoom at the cursor (or view center), clamps panning.</summary>
    private sealed class ZoomView : Control
    {
        /// <summary>
        /// Owned by the view: disposed when replaced through SetImage and when the view is
        /// disposed.
        /// </summary>
        private Bitmap? image;
        /// <summary>
        /// zoom is screen pixels per image pixel; fitZoom is the value the last Fit computed, kept
        /// so zoom limits and double-click can refer to it.
        /// </summary>
        private float zoom = 1f, fitZoom = 1f;
        /// <summary>
        /// Image coordinate shown at the control's top-left corner; negative when the image is
        /// smaller than the view and centred.
        /// </summary>
        private PointF origin;
        /// <summary>
        /// While true, a resize refits the image instead of only re-clamping the current view.
        /// </summary>
        private bool fitted = true;
        private Point? dragFrom;
        private PointF dragOrigin;
        /// <summary>
        /// True during zooming or dragging and for 160 ms after the last such step, when the timer
        /// clears it and repaints.
        /// </summary>
        private bool moving;
        private readonly System.Windows.Forms.Timer settle = new System.Windows.Forms.Timer { Interval = 160 };
        public Bitmap? Image => image;
        public float Zoom => zoom;
        public string? Message;
        public event EventHandler? ZoomChanged;

        public ZoomView()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.Selectable, true);
            BackColor = Theme.Well;
            TabStop = true;
            Cursor = Cursors.Hand;
            settle.Tick += (_, _) => { settle.Stop(); moving = false; Invalidate(); };
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) { settle.Dispose(); image?.Dispose(); }
            base.Dispose(disposing);
        }

        public void SetImage(Bitmap? bmp)
        {
            // SetImage takes ownership of bmp and disposes the previous image.
            image?.Dispose();
            image = bmp;
            Fit();
        }

        public void Fit()
        {
            fitted = true;
            if (image == null) { Invalidate(); return; }
            // Never enlarges beyond 100%, e.g. 4000×3000 in 1000×600 gives min(0.25, 0.2) = 0.2.
            fitZoom = Math.Min(1f, Math.Min((float)ClientSize.Width / image.Width, (float)ClientSize.Height / image.Height));
            // A zero-sized client area would give 0, which would break the divisions below.
            if (fitZoom <= 0) fitZoom = 1f;
            zoom = fitZoom;
            // Centres the image, e.g. the example above gives origin ((4000 − 5000) / 2, (3000 −
            // 3000) / 2) = (−500, 0).
            origin = new PointF((image.Width - ClientSize.Width / zoom) / 2, (image.Height - ClientSize.Height / zoom) / 2);
            Changed();
        }

        public void ActualSize(Point? at = null) => ZoomTo(1f, at);
        public void ZoomBy(float factor, Point? at = null) => ZoomTo(zoom * factor, at);

        private void ZoomTo(float z, Point? at)
        {
            if (image == null) return;
            fitted = false;
            // Zoom can go down to half of the smaller of fit and 100%, and up to 32×.
            float min = Math.Min(fitZoom, 1f) / 2, max = 32f;
            z = Math.Clamp(z, min, max);
            var p = at ?? new Point(ClientSize.Width / 2, ClientSize.Height / 2);
            // Keeps the image point under p fixed, e.g. zoom 0.2, origin (−500, 0) and p (500,
            // 300) give imgAt (2000, 1500); at zoom 1 the new origin is (1500, 1200).
            var imgAt = new PointF(origin.X + p.X / zoom, origin.Y + p.Y / zoom);
            zoom = z;
            origin = new PointF(imgAt.X - p.X / zoom, imgAt.Y - p.Y / zoom);
            Moving();
            Changed();
        }

        private void Changed()
        {
            Clamp();
            Invalidate();
            ZoomChanged?.Invoke(this, EventArgs.Empty);
        }

        private void Clamp()
        {
            if (image == null) return;
            float viewW = ClientSize.Width / zoom, viewH = ClientSize.Height / zoom;
            // When the image is narrower than the view it is centred; otherwise the origin stays
            // between 0 and the image width minus the view width, so no empty margin shows.
            origin.X = image.Width <= viewW ? (image.Width - viewW) / 2 : Math.Clamp(origin.X, 0, image.Width - viewW);
            origin.Y = image.Height <= viewH ? (image.Height - viewH) / 2 : Math.Clamp(origin.Y, 0, image.Height - viewH);
        }

        private void Moving()
        {
            moving = true;
            settle.Stop();
            // Restarting the timer keeps moving true until 160 ms after the latest zoom or drag
            // step.
            settle.Start();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // When not fitted, a resize only re-clamps, keeping the zoom and as much of the
            // current position as the clamp allows.
            if (fitted) Fit(); else Changed();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            ZoomBy(e.Delta > 0 ? 1.25f : 1 / 1.25f, e.Location);
            base.OnMouseWheel(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            Focus();                      // a control doesn't take focus on a mouse-down of its own accord
            // Records where the drag started and the origin at that moment, so every move is
            // computed from the start and not accumulated.
            if (e.Button == MouseButtons.Left) { dragFrom = e.Location; dragOrigin = origin; Cursor = Cursors.SizeAll; }
            base.OnMouseDown(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (dragFrom is Point from && image != null)
            {
                // The origin moves opposite to the mouse, in image pixels, e.g. dragging 100
                // screen pixels right at zoom 2 moves the origin 50 pixels left.
                origin = new PointF(dragOrigin.X - (e.X - from.X) / zoom, dragOrigin.Y - (e.Y - from.Y) / zoom);
                fitted = false;
                Moving();
                Clamp();
                Invalidate();
            }
            base.OnMouseMove(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            dragFrom = null;
            Cursor = Cursors.Hand;
            base.OnMouseUp(e);
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            if (Math.Abs(zoom - fitZoom) < 0.001f && fitZoom < 1f) ActualSize(e.Location);    // from the whole photo, to 100%
            else Fit();                                                                        // otherwise, back to the whole photo
            base.OnMouseDoubleClick(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(BackColor);
            if (image == null)
            {
                if (Message != null) TextRenderer.DrawText(g, Message, Theme.Body, ClientRectangle, Theme.TextMuted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                return;
            }
            // Nearest neighbour at 3× and above keeps pixels sharp; bilinear is used while moving,
            // and high-quality bicubic once the settle timer repaints.
            g.InterpolationMode = zoom >= 3 ? System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor :
                moving ? System.Drawing.Drawing2D.InterpolationMode.Bilinear : System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;

            // Intersects the visible area in image coordinates with the image bounds and draws
            // only that part, scaled back to screen pixels.
            var visible = RectangleF.Intersect(new RectangleF(origin.X, origin.Y, ClientSize.Width / zoom, ClientSize.Height / zoom),
                                               new RectangleF(0, 0, image.Width, image.Height));
            if (visible.IsEmpty) return;
            var dest = new RectangleF((visible.X - origin.X) * zoom, (visible.Y - origin.Y) * zoom, visible.Width * zoom, visible.Height * zoom);
            g.DrawImage(image, dest, visible, GraphicsUnit.Pixel);
        }
    }
}
