using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using GalroDex.Core.Api;
using GalroDex.Core.Util;

namespace GalroDex.App.Ui;

/// <summary>
/// A mail page. With the WebView2 runtime it shows ReaderHtml's documents: images from the API fetched through MailApi,
/// mailto links raised as MailtoClicked, other links handed to the browser, and the editor's commands. Without it, a
/// plain text box shows the mail's text: read-only in the reader, editable in compose (the view that makes links).
/// </summary>
internal sealed class HtmlView : Panel
{
    private readonly MailApi _api;
    private readonly ILog _log;
    private readonly bool _allowLinks;
    private readonly WebView2? _web;
    private readonly TextBox? _text;
    private Task? _ready;

    public event Action<string>? MailtoClicked;

    private static bool? _available;

    /// <summary>Whether the WebView2 runtime is installed.</summary>
    public static bool Available
    {
        get
        {
            if (_available is null)
                try { _available = RuntimeVersion() is { Length: > 0 }; }
                catch { _available = false; }   // no runtime, or no loader for this system
            return _available.Value;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static string? RuntimeVersion() => CoreWebView2Environment.GetAvailableBrowserVersionString();

    public HtmlView(MailApi api, ILog log, bool allowLinks)
    {
        _api = api;
        _log = log;
        _allowLinks = allowLinks;
        if (Available)
        {
            _web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Theme.P.Reader };
            Controls.Add(_web);
        }
        else
        {
            _text = new TextBox
            {
                Multiline = true, WordWrap = true, AcceptsReturn = true, ReadOnly = !allowLinks, BorderStyle = BorderStyle.None,
                ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Font = Theme.Font(Theme.Dpi(this), 10.5f)
            };
            Padding = new Padding(Theme.S(this, 24), Theme.S(this, 10), Theme.S(this, 8), Theme.S(this, 8));
            Controls.Add(_text);
        }
        Restyle();
        Theme.Changed += Restyle;
        Disposed += (_, _) => Theme.Changed -= Restyle;
    }

    private void Restyle()
    {
        BackColor = Theme.P.Reader;
        if (_text is null) return;
        _text.BackColor = Theme.P.Reader;
        _text.ForeColor = Theme.P.Ink;
    }

    /// <summary>The page, or in the text box the text.</summary>
    public async Task ShowAsync(string page, bool resourcesYet, string text)
    {
        if (_text is not null)
        {
            _text.Text = (text ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n");
            _text.Select(0, 0);
            return;
        }
        await EnsureReadyAsync();
        _web!.CoreWebView2.NavigateToString(page);
    }

    public void Clear()
    {
        if (_text is not null) _text.Text = "";
        else _web?.CoreWebView2?.NavigateToString("<!doctype html><html></html>");
    }

    public Task EnsureReadyAsync() => _web is null ? Task.CompletedTask : _ready ??= StartAsync();

    private async Task StartAsync()
    {
        var env = await CoreWebView2Environment.CreateAsync(null, AppInfo.WebViewDir);
        await _web!.EnsureCoreWebView2Async(env);
        var core = _web.CoreWebView2;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.AreDefaultContextMenusEnabled = _allowLinks;
        core.NavigationStarting += (_, e) =>
        {
            if (e.Uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase) || e.Uri.StartsWith("about:", StringComparison.OrdinalIgnoreCase)) return;
            e.Cancel = true;
            Follow(e.Uri);
        };
        core.NewWindowRequested += (_, e) => { e.Handled = true; Follow(e.Uri); };
        core.AddWebResourceRequestedFilter("*/app/api/*", CoreWebView2WebResourceContext.Image);
        core.WebResourceRequested += async (_, e) =>
        {
            var deferral = e.GetDeferral();
            try
            {
                var (data, mime, _) = await _api.DownloadAsync(new Uri(e.Request.Uri).PathAndQuery);
                e.Response = core.Environment.CreateWebResourceResponse(new MemoryStream(data), 200, "OK", "Content-Type: " + mime);
            }
            catch (Exception ex)
            {
                _log.Warn("page image: " + ((ex as ApiException)?.Error ?? ex.GetType().Name));
                e.Response = core.Environment.CreateWebResourceResponse(null, 404, "Not Found", "");
            }
            finally { deferral.Complete(); }
        };
    }

    private void Follow(string uri)
    {
        if (uri.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)) MailtoClicked?.Invoke(uri);
        else if (uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); } catch { /* no browser */ }
    }

    private async Task<string> ScriptAsync(string js)
    {
        await EnsureReadyAsync();
        return JsonSerializer.Deserialize<string>(await _web!.ExecuteScriptAsync(js)) ?? "";
    }

    /// <summary>An editing command (bold, lists, createLink...) on the compose page.</summary>
    public async Task CommandAsync(string cmd, string? arg = null)
    {
        if (_web is null) return;
        await _web.ExecuteScriptAsync($"document.execCommand({JsonSerializer.Serialize(cmd)}, false, {JsonSerializer.Serialize(arg)})");
    }

    public async Task<string> EditorTextAsync() =>
        _text is not null ? _text.Text : await ScriptAsync("(document.getElementById('ed') || document.body).innerText");

    public Task<string> EditorHtmlAsync() => ScriptAsync("(document.getElementById('ed') || document.body).innerHTML");

    public void FocusEditor()
    {
        if (_text is not null) { _text.Focus(); _text.Select(0, 0); return; }
        _web!.Focus();
        _ = _web.ExecuteScriptAsync("document.getElementById('ed') && document.getElementById('ed').focus()");
    }
}
