using System.Diagnostics;
using GalroDex.App.Ui;
using GalroDex.Core.Api;

namespace GalroDex.App;

/// <summary>
/// Sign-in: email and password, then a 2-step code (authenticator or recovery code) when the account asks for one.
/// An account that signs in with a passkey only is sent to the web. Every failure is worded by Friendly.
/// </summary>
sealed class SignInForm : Form
{
    private readonly MailApi _api;
    private readonly InputBox _email = new("Email");
    private readonly InputBox _password = new("Password", password: true);
    private readonly InputBox _code = new("Code");
    private readonly MoButton _go = new("Sign in", MoButton.Kinds.Primary);
    private readonly MoButton _forgot = new("Forgot password?", MoButton.Kinds.Link);
    private readonly MoButton _web = new("Open GalroDex on the web", MoButton.Kinds.Link) { Visible = false };
    private readonly Label _title = new() { Text = "Sign in to GalroDex", AutoSize = false };
    private readonly Label _hint = new() { Text = "Use the email and password of your GalroDex account.", AutoSize = false };
    private readonly Label _status = new() { AutoSize = false };
    private string? _ticket;
    private bool _busy;

    /// <summary>The session is saved; the mail window can open.</summary>
    public event Action? SignedIn;

    public SignInForm(MailApi api, string? email = null)
    {
        _api = api;
        Text = "Sign in - GalroDex";
        Icon = Icons.App;
        AutoScaleMode = AutoScaleMode.None;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Font = Theme.FormFont;
        var p = Theme.P;
        BackColor = p.Reader;
        ClientSize = new Size(Theme.S(this, 420), Theme.S(this, 360));

        int x = Theme.S(this, 28), w = Theme.S(this, 364);
        _title.SetBounds(x, Theme.S(this, 24), w, Theme.S(this, 34));
        _title.Font = Theme.Font(Theme.Dpi(this), 15, family: Theme.DisplayFamily);
        _hint.SetBounds(x, Theme.S(this, 62), w, Theme.S(this, 40));
        _email.SetBounds(x, Theme.S(this, 108), w, Theme.S(this, 38));
        _password.SetBounds(x, Theme.S(this, 156), w, Theme.S(this, 38));
        _code.SetBounds(x, Theme.S(this, 108), w, Theme.S(this, 38));
        _code.Visible = false;
        _email.Text = email ?? "";
        _go.Location = new Point(x + w - _go.Width, Theme.S(this, 210));
        _forgot.Location = new Point(x - Theme.S(this, 2), Theme.S(this, 214));
        _status.SetBounds(x, Theme.S(this, 256), w, Theme.S(this, 60));
        _web.Location = new Point(x - Theme.S(this, 2), Theme.S(this, 316));
        foreach (var l in new[] { _title, _hint, _status }) { l.BackColor = p.Reader; l.ForeColor = p.Ink; }
        _hint.ForeColor = p.Muted;

        _go.Click += async (_, _) => await GoAsync();
        _forgot.Click += async (_, _) => await ForgotAsync();
        _web.Click += (_, _) => { try { Process.Start(new ProcessStartInfo(_api.Host + "/app/") { UseShellExecute = true }); } catch { } };
        Controls.AddRange([_title, _hint, _email, _password, _code, _go, _forgot, _status, _web]);
        Theme.ApplyTo(this);
        Shown += (_, _) => (_email.Text.Length > 0 ? _password : _email).Box.Focus();
    }

    private void Say(string text, bool bad = true)
    {
        _status.Text = text;
        _status.ForeColor = bad ? Theme.P.Danger : Theme.P.Muted;
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == Keys.Enter) { _ = GoAsync(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>The password step, or the code step once the server has asked for a code.</summary>
    public async Task GoAsync()
    {
        if (_busy) return;
        _busy = true;
        _go.Enabled = false;
        _web.Visible = false;
        Say("Signing in...", bad: false);
        try
        {
            if (_ticket is null)
            {
                if (_email.Text.Trim().Length == 0 || _password.Text.Length == 0) { Say("Type your email and password."); return; }
                var step = await _api.LoginAsync(_email.Text, _password.Text);
                if (step.Done) { SignedIn?.Invoke(); return; }
                if (step.PasskeyOnly)
                {
                    Say("This account signs in with a passkey, which this app can't use. Sign in to GalroDex on the web.");
                    _web.Visible = true;
                    return;
                }
                CodeStep(step);
            }
            else
            {
                if (_code.Text.Trim().Length == 0) { Say("Type the code."); return; }
                await _api.LoginCodeAsync(_email.Text, _ticket, _code.Text);
                SignedIn?.Invoke();
            }
        }
        catch (ApiException e) when (e.Error == "ticket_expired")
        {
            PasswordStep();
            Say(Friendly.Message(e));
        }
        catch (Exception e) { Say(Friendly.Message(e)); }
        finally
        {
            _busy = false;
            _go.Enabled = true;
        }
    }

    private void CodeStep(LoginStep step)
    {
        _ticket = step.Ticket;
        _hint.Text = step.Totp && step.Recovery ? "Type the 6-digit code from your authenticator app, or one of your recovery codes."
                   : step.Totp ? "Type the 6-digit code from your authenticator app." : "Type one of your recovery codes.";
        _email.Visible = _password.Visible = _forgot.Visible = false;
        _code.Visible = true;
        _code.Text = "";
        _go.Text = "Verify";
        Say("", bad: false);
        _code.Box.Focus();
    }

    private void PasswordStep()
    {
        _ticket = null;
        _hint.Text = "Use the email and password of your GalroDex account.";
        _email.Visible = _password.Visible = _forgot.Visible = true;
        _code.Visible = false;
        _go.Text = "Sign in";
        _password.Text = "";
        _password.Box.Focus();
    }

    private async Task ForgotAsync()
    {
        if (_email.Text.Trim().Length == 0) { Say("Type your email first, then choose Forgot password."); return; }
        try
        {
            await _api.ForgotPasswordAsync(_email.Text);
            Say("If that's a GalroDex account, an email to choose a new password is on its way.", bad: false);
        }
        catch (Exception e) { Say(Friendly.Message(e)); }
    }
}
