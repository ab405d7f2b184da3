/*
 * Shows a modal themed dialog with a label, a field prefilled with the given value, and OK/Cancel
 * buttons. It returns the trimmed text only when the dialog ends with DialogResult.OK. Enter and
 * OK set that result before closing, while Escape and Cancel close without it. All sizes and
 * positions pass through Theme.S against the dialog.
 */
using GalroDex.App.Ui;

namespace GalroDex.App;

/// <summary>
/// Themed single-line text prompt: a small dialog with an accent-bordered field and OK/Cancel.
/// </summary>
internal static class Prompt
{
    /// <summary>The trimmed text, or null when cancelled.</summary>
    public static string? Ask(IWin32Window? owner, string title, string label, string value)
    {
        using var dlg = new Form
        {
            Text = title,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            StartPosition = FormStartPosition.CenterParent,
            AutoScaleMode = AutoScaleMode.None,
            ShowInTaskbar = false,
            Font = Theme.FormFont
        };

        var p = Theme.P;
        dlg.BackColor = p.Reader;
        dlg.ClientSize = new Size(Theme.S(dlg, 420), Theme.S(dlg, 150));

        var prompt = new Label
        {
            Text = label,
            AutoSize = false,
            Bounds = new Rectangle(Theme.S(dlg, 16), Theme.S(dlg, 14), Theme.S(dlg, 388), Theme.S(dlg, 22)),
            ForeColor = p.Ink,
            BackColor = p.Reader
        };

        var box = new InputBox(label, false) { Bounds = new Rectangle(Theme.S(dlg, 16), Theme.S(dlg, 40), Theme.S(dlg, 388), Theme.S(dlg, 38)) };
        box.Text = value;

        var ok = new MoButton("OK", MoButton.Kinds.Primary, null);
        var cancel = new MoButton("Cancel", MoButton.Kinds.Secondary, null);
        // Both buttons' right edges meet at scaled 404, which is 16 in from the 420-wide client
        // area and level with the field's right edge (16 + 388); OK sits to the left of Cancel
        // with a scaled 8 gap.
        ok.Location = new Point(Theme.S(dlg, 404) - ok.Width - cancel.Width - Theme.S(dlg, 8), Theme.S(dlg, 98));
        cancel.Location = new Point(Theme.S(dlg, 404) - cancel.Width, Theme.S(dlg, 98));
        ok.Click += (_, _) => { dlg.DialogResult = DialogResult.OK; dlg.Close(); };
        cancel.Click += (_, _) => { dlg.DialogResult = DialogResult.Cancel; dlg.Close(); };

        // Enter/Esc work straight away.
        box.Box.KeyDown += (_, e) =>
        {
            // SuppressKeyPress keeps the Enter keystroke from being passed on to the field.
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; dlg.DialogResult = DialogResult.OK; dlg.Close(); }
            // A modal form closed without a result reports Cancel from ShowDialog, so Escape makes
            // Ask return null.
            if (e.KeyCode == Keys.Escape) dlg.Close();
        };

        dlg.Controls.AddRange(new Control[] { prompt, box, ok, cancel });
        Theme.ApplyTo(dlg); // the dialog themes itself
        // Focus and selection wait for Shown because the field can only take focus once the dialog
        // is visible; selecting everything lets typing replace the prefilled value.
        dlg.Shown += (_, _) =>
        {
            box.Box.Focus();
            box.Box.SelectAll();
        };

        return dlg.ShowDialog(owner) == DialogResult.OK ? box.Text.Trim() : null;
    }
}
