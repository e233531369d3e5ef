/*
 * Asks for one line of text in a modal dialog and hands it back trimmed, but only when the user
 * confirms and the text is not empty. Ask builds the dialog, shows it over the owner, disposes it,
 * and yields the name or null. The constructor stacks a heading, a muted message, the input box
 * with suggestions drawn from the given names, and a row of buttons in a single column. The
 * confirm button stays disabled while the trimmed text is empty.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace SortMyPics.UI;

/// <summary>A small themed dialog asking for a single line of text, with autocomplete over existing people.</summary>
internal sealed class NameDialog : Form
{
    private readonly InputBox input;
    /// <summary>
    /// Trimmed on every read, so whitespace-only input counts as empty; for example "  Ana " gives
    /// "Ana".
    /// </summary>
    public string PersonName => input.Text.Trim();

    public NameDialog(string title, string message, string initial, IEnumerable<string> existing, string okText = "Save")
    {
        // Layout stays suspended until ResumeLayout at the end, so the auto-sized form is measured
        // after all its controls are added.
        SuspendLayout();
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
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(22, 18, 22, 18);

        var panel = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Fill };

        // UseMnemonic is off so an ampersand in the title shows as written instead of underlining
        // the next character.
        panel.Controls.Add(new Label
        { Text = title, Font = Theme.H2, AutoSize = true, Margin = new Padding(0, 0, 0, 6), UseMnemonic = false });
        panel.Controls.Add(new Label
        { Text = message, ForeColor = Theme.TextMuted, AutoSize = true, MaximumSize = new Size(420, 0), Margin = new Padding(0, 0, 0, 12), UseMnemonic = false });

        input = new InputBox("Name") { Width = 420, Margin = new Padding(0, 0, 0, 18) };
        input.Text = initial;
        var autoComplete = new AutoCompleteStringCollection();
        // The names are copied into the suggestion list once, here; later changes to the caller's
        // sequence do not reach the suggestions.
        autoComplete.AddRange(existing.ToArray());
        input.Box.AutoCompleteCustomSource = autoComplete;
        input.Box.AutoCompleteSource = AutoCompleteSource.CustomSource;
        input.Box.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
        panel.Controls.Add(input);

        // Right-to-left flow puts the first-added confirm button at the right edge, with Cancel to
        // its left.
        var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, Margin = new Padding(0) };
        var ok = new ModernButton(okText, ButtonKind.Primary, Glyph.Check) { DialogResult = DialogResult.OK, Margin = new Padding(8, 0, 0, 0) };
        var cancel = new ModernButton("Cancel", ButtonKind.Secondary, null) { DialogResult = DialogResult.Cancel, Margin = new Padding(0) };
        buttons.Controls.Add(ok);
        buttons.Controls.Add(cancel);
        panel.Controls.Add(buttons);

        AcceptButton = ok;
        CancelButton = cancel;
        Controls.Add(panel);
        // Sets the starting state from the initial text, and the handler below keeps it in step;
        // an empty initial value starts disabled.
        ok.Enabled = PersonName.Length > 0;
        input.Box.TextChanged += (_, _) => ok.Enabled = PersonName.Length > 0;
        // Focusing and selecting on Shown lets the first keystroke replace the initial name.
        Shown += (_, _) => { input.Box.Focus(); input.Box.SelectAll(); };
        ResumeLayout();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Runs after the base call, once the native window exists.
        Native.DarkTitleBar(this, Theme.Surface);
    }

    public static string? Ask(IWin32Window owner, string title, string message, string initial, IEnumerable<string> existing, string okText = "Save")
    {
        using var dialog = new NameDialog(title, message, initial, existing, okText);
        // Gives null both on cancel and on an empty trimmed name, so callers need to test only for
        // null.
        return dialog.ShowDialog(owner) == DialogResult.OK && dialog.PersonName.Length > 0 ? dialog.PersonName : null;
    }
}
