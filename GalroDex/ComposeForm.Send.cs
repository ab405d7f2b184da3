using GalroDex.App.Ui;
using GalroDex.Core.Api;
using GalroDex.Core.Mail;

namespace GalroDex.App;

internal sealed partial class ComposeForm
{
    /// <summary>
    /// Checks the recipients, then sends as the kind of window says: a new email from the chosen address, a reply or
    /// a forward. A DLP warning asks first and, on yes, sends again acknowledged.
    /// </summary>
    private async Task SendAsync(bool dlpAck)
    {
        // Guards against a double click and against sending again after a successful send.
        if (_sending || _sent) return;
        var to = MailText.SplitAddresses(_to.Text);
        // When the Cc/Bcc fields are hidden, their text is ignored even if it holds addresses.
        var cc = _showCc ? MailText.SplitAddresses(_cc.Text) : [];
        var bcc = _showCc && _bccAllowed ? MailText.SplitAddresses(_bcc.Text) : [];
        if (to.Count + cc.Count + bcc.Count == 0)
        {
            Status("Add someone to send this to.", bad: true);
            _to.Box.Focus();
            return;
        }
        // The first invalid address is reported and nothing is sent.
        if (to.Concat(cc).Concat(bcc).FirstOrDefault(a => !MailText.IsAddress(a)) is { } wrong)
        {
            Status($"\"{wrong}\" isn't an email address.", bad: true);
            return;
        }

        _sending = true;
        _send.Enabled = false;
        Status("Sending...");
        var retry = false;
        try
        {
            var html = HtmlView.Available ? await _editor.EditorHtmlAsync() : MailText.ToHtml(await _editor.EditorTextAsync());
            var subject = _subject.Text.Trim();
            var result = _kind switch
            {
                ComposeKind.New => await _api.SendNewAsync(FromAddress, to, cc, bcc, subject, html, _files, dlpAck),
                ComposeKind.Forward => await _api.ForwardAsync(_orig!, to, cc, bcc, subject, html, _files, dlpAck),
                _ => await _api.ReplyAsync(_orig!, _kind == ComposeKind.ReplyAll, to, cc, bcc, subject, html, _files, dlpAck),
            };
            _sent = true;
            _log.Info("sent (" + _kind + ")");
            Sent?.Invoke(result, _orig, _kind);
            Close();
        }
        catch (ApiException e) when (e.Error == "dlp_warn" && !dlpAck)
        {
            Status(Friendly.Message(e), bad: true);
            retry = MessageBox.Show(this, Friendly.Message(e) + "\n\nSend it anyway?", "GalroDex",
                MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK;
        }
        catch (Exception e)
        {
            _log.Warn("send: " + ((e as ApiException)?.Error ?? e.GetType().Name));
            Status(Friendly.Message(e), bad: true);
        }
        finally
        {
            _sending = false;
            // After a successful send the button stays disabled.
            _send.Enabled = !_sent;
        }
        // The retry runs after the finally has cleared _sending; otherwise the guard at the top
        // would return at once.
        if (retry) await SendAsync(true);
    }
}
