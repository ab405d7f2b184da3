/*
 * The settings dialog is laid out top to bottom with a running y coordinate that the local Section
 * and Switch helpers read and advance. The four checkboxes start from the Settings object passed
 * in. They are copied back and saved only when Done is clicked, so Escape or closing leaves
 * Settings untouched. Sign out confirms first, then closes with DialogResult.OK without saving the
 * checkboxes. Both Done and Sign out return OK, so the caller tells them apart through
 * SignOutChosen.
 */
using System.Diagnostics;
using GalroDex.App.Ui;

namespace GalroDex.App;

/// <summary>The small settings window. Closing or Escape keeps what was there before; Done saves the checkboxes.</summary>
sealed class SettingsForm : Form
{
    /// <summary>
    /// This becomes true only after the user confirms the sign-out prompt.
    /// </summary>
    public bool SignOutChosen { get; private set; }

    public SettingsForm(Settings s, string account, string logDir)
    {
        Text = "Settings - GalroDex";
        Icon = Icons.App;
        AutoScaleMode = AutoScaleMode.None;            // sizes below are physical pixels; no scaling can skew the layout
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = false;
        Font = Theme.FormFont;
        BackColor = Theme.P.Reader;
        ClientSize = new Size(Theme.S(this, 480), Theme.S(this, 500));

        // Every helper places its control at the current y and then moves y down, so the order of
        // the calls below sets the vertical order.
        int y = Theme.S(this, 20);
        Label Section(string t)
        {
            var l = new Label { Text = t, AutoSize = false,
                Bounds = new Rectangle(Theme.S(this, 24), y, Theme.S(this, 430), Theme.S(this, 26)),
                ForeColor = Theme.P.Ink, BackColor = Theme.P.Reader, Font = Theme.Semibold(Theme.Dpi(this), 11) };
            // The heading is 26 tall and moves y down by 32, which leaves a 6 gap.
            y += Theme.S(this, 32);
            Controls.Add(l);
            return l;
        }
        // A plain row moves y down by 28 plus 4, for 32 in total. A row with sub text also gets an
        // indented line that overlaps the row by 4 and adds 20, for 52 in total.
        CheckBox Switch(string t, bool on, string? sub = null)
        {
            var c = new CheckBox { Text = t, Checked = on, AutoSize = false, Bounds = new Rectangle(Theme.S(this, 24), y, Theme.S(this, 430), Theme.S(this, 26)),
                ForeColor = Theme.P.Ink, BackColor = Theme.P.Reader, FlatStyle = FlatStyle.System };
            Controls.Add(c);
            y += Theme.S(this, 28);
            if (sub is not null)
            {
                Controls.Add(new Label { Text = sub, AutoSize = false, Bounds = new Rectangle(Theme.S(this, 44), y - Theme.S(this, 4), Theme.S(this, 410), Theme.S(this, 20)),
                    ForeColor = Theme.P.Muted, BackColor = Theme.P.Reader, Font = Theme.Font(Theme.Dpi(this), 8.5f) });
                y += Theme.S(this, 20);
            }
            y += Theme.S(this, 4);
            return c;
        }

        Section("Account");
        Controls.Add(new Label { Text = account, AutoSize = false, Bounds = new Rectangle(Theme.S(this, 24), y, Theme.S(this, 300), Theme.S(this, 24)),
            ForeColor = Theme.P.Muted, BackColor = Theme.P.Reader });
        var signOut = new MoButton("Sign out", MoButton.Kinds.Secondary);
        // The button's right edge lines up at 456 and it sits 4 above the account label, on the
        // same row.
        signOut.Location = new Point(Theme.S(this, 456) - signOut.Width, y - Theme.S(this, 4));
        signOut.Click += (_, _) =>
        {
            if (MessageBox.Show(this, "Sign out of GalroDex on this PC?\n\nThe mail saved on this PC for quick opening is removed too.",
                "GalroDex", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            SignOutChosen = true;
            // The form closes without copying the checkboxes into s, so any changes made to them
            // are dropped.
            DialogResult = DialogResult.OK;
            Close();
        };
        Controls.Add(signOut);
        y += Theme.S(this, 44);

        Section("Starting and closing");
        var auto = Switch("Start GalroDex when I sign in to Windows", s.StartWithWindows);
        var min = Switch("Start in the notification area (no window)", s.StartMinimized, "When Windows starts it. Opening it yourself always shows the window.");
        var tray = Switch("Keep running in the notification area when I close the window", s.CloseToTray, "So new mail still shows a notification. Quit from the icon by the clock.");
        y += Theme.S(this, 8);

        Section("Notifications");
        var notes = Switch("Show a notification for new mail", s.Notifications, "Muted mailboxes in All inboxes stay quiet.");

        // The footer is placed from ClientSize.Height rather than from y, so it stays pinned to
        // the bottom however much room the sections take.
        var rule = new Panel { Bounds = new Rectangle(Theme.S(this, 24), ClientSize.Height - Theme.S(this, 76), ClientSize.Width - Theme.S(this, 48), 1), BackColor = Theme.P.Line };
        Controls.Add(rule);
        var version = new Label { Text = "GalroDex for Windows " + AppInfo.Version + "  ·  MelvaFen Inc",
            AutoSize = false, Bounds = new Rectangle(Theme.S(this, 24), ClientSize.Height - Theme.S(this, 60), Theme.S(this, 300), Theme.S(this, 20)), ForeColor = Theme.P.Faint, BackColor = Theme.P.Reader,
            Font = Theme.Font(Theme.Dpi(this), 8.5f) };
        Controls.Add(version);
        var log = new MoButton("Open the log folder", MoButton.Kinds.Link) { TextPoints = 8.5f };
        log.Location = new Point(Theme.S(this, 22), ClientSize.Height - Theme.S(this, 38));
        // The folder opens through the shell, and a failure, such as a folder that doesn't exist,
        // is ignored.
        log.Click += (_, _) => { try { Process.Start(new ProcessStartInfo(logDir) { UseShellExecute = true }); } catch { } };
        Controls.Add(log);

        var ok = new MoButton("Done", MoButton.Kinds.Primary);
        ok.Location = new Point(ClientSize.Width - Theme.S(this, 24) - ok.Width, ClientSize.Height - Theme.S(this, 56));
        ok.Click += (_, _) =>
        {
            // This is the only place the checkbox values reach the Settings object, and Save then
            // persists them.
            s.StartWithWindows = auto.Checked; s.StartMinimized = min.Checked; s.CloseToTray = tray.Checked; s.Notifications = notes.Checked;
            s.Save();
            DialogResult = DialogResult.OK;
            Close();
        };
        Controls.Add(ok);
        // No accept button is set, so the form doesn't route Enter to Done.
        AcceptButton = null;
        Shown += (_, _) => ok.Focus();
        Theme.ApplyTo(this);
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Handling Escape here works whichever control has focus. Returning true stops further
        // handling of the key, and the dialog closes with Cancel and saves nothing.
        if (keyData == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
