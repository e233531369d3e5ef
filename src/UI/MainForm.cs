using System.Diagnostics;
using SortMyPics.Core;

namespace SortMyPics.UI;

/// <summary>
/// Window shell: the left nav rail with the logo switches between the pages. All pages stay alive
/// (hidden) while they are not shown, so later page loads don't resize this window under the
/// cursor. The shell also owns the app-level handoffs between pages:
/// <list type="bullet">
/// <item>a finished sort tells the tag editor to reload and the tools page to refresh its runs;</item>
/// <item>an Undo on the tools page makes the tag editor reload;</item>
/// <item>closing the app mid-sort asks first and cancels cleanly rather than orphaning half-moved files.</item>
/// </list>
/// </summary>
internal sealed class MainForm : Form
{
    private readonly AppSettings settings;
    private readonly SortPage sortPage;
    private readonly EditorPage editorPage;
    private readonly SimilarPage similarPage;
    private readonly PeoplePage peoplePage;
    private readonly ToolsPage toolsPage;
    private readonly HelpPage helpPage;
    private readonly Control[] pages;
    private readonly NavButton[] nav;
    private bool closingAfterCancel;   // set once the close prompt has cancelled the running sort

    public MainForm()
    {
        settings = AppSettings.Load();

        SuspendLayout();

        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "SortMyPics";
        Font = Theme.Body;
        BackColor = Theme.Window;
        ForeColor = Theme.Text;
        MinimumSize = new Size(1120, 700);
        Size = new Size(1360, 860);
        StartPosition = FormStartPosition.CenterScreen;
        // A failed icon lookup only leaves the default icon, so its exception is ignored.
        try { Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? Application.ExecutablePath); } catch { }

        sortPage = new SortPage(settings);
        editorPage = new EditorPage(settings, sortPage);
        similarPage = new SimilarPage(settings);
        peoplePage = new PeoplePage(settings);
        toolsPage = new ToolsPage(settings);
        helpPage = new HelpPage();
        pages = [sortPage, editorPage, similarPage, peoplePage, toolsPage, helpPage];

        Panel content = new()
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(26, 14, 26, 22),
            BackColor = Theme.Window,
        };
        // Pages start hidden and ShowPage reveals exactly one.
        foreach (Control p in pages)
        {
            p.Visible = false;
            content.Controls.Add(p);
        }

        SidebarPanel side = new() { Dock = DockStyle.Left, Width = 224 };
        nav =
        [
            new NavButton("Sort photos", Glyph.Sort),
            new NavButton("Tag editor", Glyph.Tag),
            new NavButton("Similar photos", Glyph.Similar),
            new NavButton("People", Glyph.People),
            new NavButton("Tools", Glyph.Tools),
            new NavButton("Help", Glyph.Help),
        ];
        Panel navPanel = new() { Dock = DockStyle.Top, Height = 276, BackColor = Theme.Sidebar };
        // Top-docked children stack in reverse order of adding, so adding from last to first puts
        // nav[0] at the top.
        for (int i = nav.Length - 1; i >= 0; i--)   // Bottom-up stacking keeps the listed order
        {
            // The lambda captures a copy, because capturing the loop variable would give every
            // button the final value of i.
            int index = i;
            nav[i].Height = 46;
            nav[i].Click += (_, _) => ShowPage(index);
            navPanel.Controls.Add(nav[i]);
        }
        NavButton logs = new("Logs folder", Glyph.Document) { Dock = DockStyle.Bottom };
        logs.Click += (_, _) => Process.Start(new ProcessStartInfo("explorer.exe", $"\"{AppPaths.LogFolder}\"") { UseShellExecute = true });
        side.Controls.Add(logs);
        side.Controls.Add(navPanel);

        // Fill is added before the Left sidebar; docking gives the sidebar its strip first and the
        // content panel takes the rest.
        Controls.Add(content);
        Controls.Add(side);

        sortPage.RunFinished += (_, _) =>
        {
            editorPage.NeedsReload = true;
            toolsPage.RefreshRuns();
        };
        editorPage.FilesSorted += (_, _) => { toolsPage.RefreshRuns(); };
        toolsPage.UndoCompleted += (_, _) => editorPage.NeedsReload = true;
        sortPage.CloudOptionChanged += (_, _) => editorPage.NeedsReload = true;
        similarPage.TagsSaved += (_, _) => editorPage.NeedsReload = true;
        RestoreWindow();

        ResumeLayout();
        // LastPage comes from settings and may be out of range, so it is clamped to a valid page
        // index.
        ShowPage(Math.Clamp(settings.LastPage, 0, pages.Length - 1));
    }

    private void ShowPage(int index)
    {
        // nav and pages must stay the same length and in the same order; each index ties one
        // button to one page.
        for (int i = 0; i < pages.Length; i++)
        {
            nav[i].Selected = i == index;
            pages[i].Visible = i == index;
        }

        // Stored on every switch; it is written to disk only when the form closes.
        settings.LastPage = index;
        if (pages[index] is EditorPage editor)
        {
            editor.Activate();
        }
        if (pages[index] is ToolsPage tools)
        {
            tools.Activate();
        }
        if (pages[index] is PeoplePage people)
        {
            people.Activate();
        }
    }

    /// <summary>Restores the saved window rectangle if it still lands on a connected screen.</summary>
    private void RestoreWindow()
    {
        int[]? bounds = settings.WindowBounds;
        if (bounds is not { Length: 4 })
        {
            return;
        }

        Rectangle saved = new(bounds[0], bounds[1], bounds[2], bounds[3]);
        // Saved sizes below 600x400 are ignored and the 1360x860 default is kept.
        if (saved.Width < 600 || saved.Height < 400)
        {
            return;
        }

        // The window must overlap some working area by more than 200 pixels of width, so a
        // rectangle saved on a monitor that is now unplugged falls back to the centred default.
        bool onScreen = Screen.AllScreens.Any(s =>
            s.WorkingArea.IntersectsWith(saved) && Rectangle.Intersect(s.WorkingArea, saved).Width > 200);
        if (!onScreen)
        {
            return;
        }

        // Manual is required, or CenterScreen would override the restored location once the window
        // is shown.
        StartPosition = FormStartPosition.Manual;
        Bounds = saved;
        // Maximized is applied after Bounds, so un-maximizing returns to the saved rectangle.
        if (settings.WindowMaximized)
        {
            WindowState = FormWindowState.Maximized;
        }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Native.DarkTitleBar(this, Theme.Window);
    }

    /// <summary>
    /// Async void: the first pass always cancels the close and returns at the await, so the form
    /// stays open until the sort has stopped. Close() then re-enters and, with the sort stopped,
    /// falls through to the save path.
    /// </summary>
    protected override async void OnFormClosing(FormClosingEventArgs e)
    {
        if (sortPage.IsRunning)
        {
            e.Cancel = true;
            // A second close request during the wait is turned away without asking again.
            if (closingAfterCancel) return;
            bool stop = MessageDialog.Confirm(this, "A sort is running",
                "Stop it and close SortMyPics? The file being processed right now is finished first; nothing is left half-moved.",
                "Stop and close", danger: false);
            if (!stop)
            {
                return;
            }
            // Set before awaiting so a second close request during the wait is cancelled
            // instead of asking again.
            closingAfterCancel = true;
            await sortPage.CancelAndWaitAsync();
            Close();
            return;
        }

        // The similar and people pages are cancelled without waiting; only the sort gets a prompt
        // and an awaited stop.
        similarPage.Cancel();
        peoplePage.Cancel();
        sortPage.SaveSettings();
        similarPage.SaveSettings();
        peoplePage.SaveSettings();
        toolsPage.SaveSettings();
        // When maximized or minimized, Bounds is not the normal-state rectangle, so RestoreBounds
        // is saved and the next launch reopens at the user's own size.
        Rectangle b = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        settings.WindowBounds = [b.X, b.Y, b.Width, b.Height];
        settings.WindowMaximized = WindowState == FormWindowState.Maximized;
        settings.Save();
        PhotoIndex.CloseShared();   // release the SQLite handle so the DB file is idle for the next launch
        base.OnFormClosing(e);
    }

    /// <summary>
    /// Left nav rail: dark surface behind the rail with the logo above the nav,
    /// and the version stamped quietly at the bottom.
    /// </summary>
    private sealed class SidebarPanel : Panel
    {
        public SidebarPanel()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
            BackColor = Theme.Sidebar;
            Padding = new Padding(12, 200, 12, 14);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            float logo = Dpi.S(this, 172f);
            Logo.Draw(g, new RectangleF((Width - logo) / 2f, Dpi.S(this, 14f), logo, logo));
            using Pen border = new Pen(Theme.Border);
            g.DrawLine(border, Width - 1, 0, Width - 1, Height);
            // ProductVersion may carry a "+metadata" suffix, so only the part before '+' is shown.
            string version = "v" + Application.ProductVersion.Split('+')[0];
            TextRenderer.DrawText(g, version, Theme.Small, new Point(Dpi.S(this, 24), Height - Dpi.S(this, 78)),
                Theme.TextDim, TextFormatFlags.NoPadding);
        }
    }
}
