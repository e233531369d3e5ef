/*
 * Lets the user choose a signed time offset, as a direction plus days, hours, minutes and seconds,
 * and previews its effect on a sample date. Offset is computed on demand from the four number
 * boxes and the direction control. Every change to any of them redraws the preview through
 * UpdateExample. The constructor creates all these controls before the first UpdateExample call,
 * because that call reads them all. The dialog changes no dates itself; it only exposes Offset
 * alongside the OK or Cancel result.
 */
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace SortMyPics.UI;

/// <summary>Moves the capture date of the selected images by a fixed amount (days/hours/minutes/seconds, later or earlier).</summary>
internal sealed class ShiftDateDialog : Form
{
    private readonly Segmented direction;
    private readonly NumericUpDown days, hours, minutes, seconds;
    private readonly Label example;
    /// <summary>
    /// Date shown in the preview; when it is null, UpdateExample falls back to a fixed example
    /// date.
    /// </summary>
    private readonly DateTime? sample;

    public TimeSpan Offset
    {
        get
        {
            // Each box value is cast to int; for example, 1 day and 2 hours gives a span of 26
            // hours.
            var span = new TimeSpan((int)days.Value, (int)hours.Value, (int)minutes.Value, (int)seconds.Value);
            // Index 1 is "Earlier", so the span is negated; for example, 3 hours earlier gives
            // -03:00:00.
            return direction.SelectedIndex == 1 ? -span : span;
        }
    }

    public ShiftDateDialog(int count, DateTime? sample)
    {
        direction = new Segmented("Later", "Earlier");
        days = UiFactory.Number(0, 36500, 0, 90);
        hours = UiFactory.Number(0, 23, 1, 70);
        minutes = UiFactory.Number(0, 59, 0, 70);
        seconds = UiFactory.Number(0, 59, 0, 70);
        this.sample = sample;

        SuspendLayout();
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;

        Text = "Shift date taken";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.Surface;
        ForeColor = Theme.Text;
        Font = Theme.Body;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(22, 18, 22, 18);

        var panel = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Fill };
        panel.Controls.Add(new Label { Text = "Shift date taken", Font = Theme.H2, AutoSize = true, Margin = new Padding(0, 0, 0, 6) });
        // N0 groups the thousands in the count, and the plural "s" is dropped only when exactly
        // one photo is selected.
        panel.Controls.Add(new Label
            { Text = $"Moves the date of {count:N0} photo{(count == 1 ? "" : "s")} by the same amount. Handy when the camera clock was wrong or set to another time zone.",
                ForeColor = Theme.TextMuted, AutoSize = true, MaximumSize = new Size(430, 0), Margin = new Padding(0, 0, 0, 14) });
        panel.Controls.Add(direction);

        var grid = new TableLayoutPanel { AutoSize = true, ColumnCount = 4, RowCount = 2,
            Margin = new Padding(0, 14, 0, 0) };
        // The loop adds the four labels first, which fills the top row of the four-column grid,
        // and it also sets each box's right margin. The boxes added afterwards fill the second
        // row, so each box sits under its own label.
        foreach (var (title, box) in new[] { ("Days", days), ("Hours", hours), ("Minutes", minutes), ("Seconds", seconds) })
        {
            grid.Controls.Add(UiFactory.FieldLabel(title, 0));
            box.Margin = new Padding(0, 0, 12, 0);
        }
        grid.Controls.Add(days);
        grid.Controls.Add(hours);
        grid.Controls.Add(minutes);
        grid.Controls.Add(seconds);
        panel.Controls.Add(grid);

        example = new Label { AutoSize = true, ForeColor = Theme.AccentText, Font = Theme.Mono, Margin = new Padding(0, 14, 0, 18) };
        panel.Controls.Add(example);

        var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, Margin = new Padding(0) };
        var apply = new ModernButton("Shift dates", ButtonKind.Primary, Glyph.Clock) { DialogResult = DialogResult.OK, Margin = new Padding(8, 0, 0, 0) };
        var cancel = new ModernButton("Cancel", ButtonKind.Secondary, null) { DialogResult = DialogResult.Cancel, Margin = new Padding(0) };
        buttons.Controls.Add(apply);
        buttons.Controls.Add(cancel);
        panel.Controls.Add(buttons);

        AcceptButton = apply;
        CancelButton = cancel;
        Controls.Add(panel);

        // Any change to a number or to the direction redraws the preview.
        foreach (var box in new[] { days, hours, minutes, seconds })
            box.ValueChanged += (_, _) => UpdateExample();
        direction.SelectedIndexChanged += (_, _) => UpdateExample();
        // No change event has fired yet, so this first call fills in the preview before the dialog
        // is shown.
        UpdateExample();
        ResumeLayout();
    }

    private void UpdateExample()
    {
        // The fallback means the preview always shows a pair of dates, even when no sample is
        // given.
        var s = sample ?? new DateTime(2023, 5, 14, 15, 30, 12);
        // Shows the before and after values in the same format; for example, 15:30:12 shifted 2
        // hours earlier reads 13:30:12 on the same day.
        example.Text = $"{s:yyyy-MM-dd HH:mm:ss}  →  {s + Offset:yyyy-MM-dd HH:mm:ss}";
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Runs after the base call, once the native window exists.
        Native.DarkTitleBar(this, Theme.Surface);
    }
}
