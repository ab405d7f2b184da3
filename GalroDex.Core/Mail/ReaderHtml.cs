using System.Text.RegularExpressions;

namespace GalroDex.Core.Mail;

/// <summary>
/// Builds the HTML documents the message view and the compose view render.
/// Message bodies carry relative "/app/..." URLs, so we prepend the server host and
/// lock the document down with a strict CSP.
/// </summary>
public static class ReaderHtml
{
    /// <summary>
    /// The .invalid top-level domain never resolves, so relative URLs against this origin can't
    /// reach any real host.
    /// </summary>
    public const string ReaderOrigin = "https://reader.galrodex.invalid";
    public const string ReaderUrl    = ReaderOrigin + "/message";
    public const string EditorUrl    = ReaderOrigin + "/compose";

    /// <summary>Host-absolute every "/app/..." URL, or the browser would resolve it
    /// against our fake sandbox origin and fail.</summary>
    public static string AbsoluteApiUrls(string html, string host) =>
        Regex.Replace(html ?? "", "(\\b(?:src|href|background)\\s*=\\s*)([\"'])/app/",
            m => $"{m.Groups[1].Value}{m.Groups[2].Value}{host}/app/",
            RegexOptions.IgnoreCase);

    /// <summary>Strict CSP for a message document. No script ever; remote images
    /// only when the user asks to load them.</summary>
    public static string Csp(string host, bool remote)
    {
        // Remote content opens images to http and https, but styles and fonts only to https.
        var img = remote ? " https: http:" : "";
        return "default-src 'none'; script-src 'none'; object-src 'none'; frame-src 'none'; "
            + "child-src 'none'; form-action 'none'; base-uri 'none'; "
            + $"img-src {host} data: cid:{img}; "
            + $"style-src 'unsafe-inline'{(remote ? " https:" : "")}; font-src data:{(remote ? " https:" : "")}; "
            + "media-src 'none'; connect-src 'none'";
    }

    // The colour palettes for the light and the dark theme.
    public sealed record Colors(string Text, string Background, string Link, string Muted, string Quote);
    /// <summary>
    /// Muted colours quoted text and the editor placeholder. Quote is the blockquote rule.
    /// </summary>
    public static readonly Colors Light = new("#261B10", "#FFFFFF", "#8A4D00", "#7A6A52", "#D9CDB4");
    public static readonly Colors Dark  = new("#F3EBDD", "#221C15", "#E8A95C", "#B0A18B", "#4A3F30");

    /// <summary>The message document. Only plain-text (or empty) mail follows the dark
    /// theme; HTML mail stays light, because most of it hard-codes its own colours.</summary>
    public static string Page(string bodyHtml, string host, bool remote, bool dark,
                              string fontFamily = "'Segoe UI Variable Text','Segoe UI',sans-serif")
    {
        var body = AbsoluteApiUrls(bodyHtml, host);
        // Leading whitespace and letter case are ignored, but the body must start with exactly
        // <div class="plain". A whitespace-only body counts as plain.
        bool plain = Regex.IsMatch(body.TrimStart(), "^<div class=\"plain\"", RegexOptions.IgnoreCase)
                     || body.Trim().Length == 0;
        var c = plain && dark ? Dark : Light;
        // Keep color-scheme in step with the palette so the engine's own controls and scrollbars
        // match the page.
        var scheme = plain && dark ? "dark" : "light";

        // The server wraps plain text in div.plain whose CSS is white-space:pre, which
        // renders every hard wrap as a line break — long paragraphs overflow the
        // window. Override only that.
        return "<!doctype html><html><head><meta charset=\"utf-8\">"
            + $"<meta http-equiv=\"Content-Security-Policy\" content=\"{Csp(host, remote)}\">"
            + "<meta name=\"referrer\" content=\"no-referrer\">"
            + $"<meta name=\"color-scheme\" content=\"{scheme}\">"
            + "<style>"
            + $"html,body{{margin:0;padding:0;background:{c.Background};color:{c.Text};}}"
            + "body{font-family:" + fontFamily + ";font-size:14.5px;line-height:1.5;padding:4px 24px 32px 24px;word-wrap:break-word;overflow-wrap:anywhere;}"
            + "img{max-width:100%;height:auto;} table{max-width:100%;} pre{white-space:pre-wrap;}"
            + $"a{{color:{c.Link};}} .plain{{white-space:normal;}} .plain .q,blockquote{{color:{c.Muted};}}"
            + "blockquote{margin:0 0 0 .8ex;border-left:2px solid " + c.Quote + ";padding-left:1ex;}"
            + "</style></head><body>"
            + body
            + "</body></html>";
    }

    /// <summary>The compose document: one editable area; images only as data URLs.</summary>
    public static string EditorPage(string initialHtml, bool dark)
    {
        // Unlike Page, the editor follows the dark theme whatever the content is.
        var c = dark ? Dark : Light;
        // Images render only as data URLs. initialHtml goes into the editable div unescaped.
        return "<!doctype html><html><head><meta charset=\"utf-8\">"
            + "<meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; "
            + "script-src 'none'; img-src data:; style-src 'unsafe-inline'; base-uri 'none'; "
            + "form-action 'none'\"><meta name=\"color-scheme\" content=\"" + (dark ? "dark" : "light") + "\">"
            + "<style>html,body{margin:0;height:100%;background:" + c.Background + ";color:" + c.Text + ";}"
            + "body{font-family:'Segoe UI Variable Text','Segoe UI',sans-serif;font-size:14.5px;line-height:1.5;}"
            + "#ed{min-height:100%;box-sizing:border-box;padding:14px 20px 40px 20px;outline:none;}"
            + "#ed:empty:before{content:'Write your message';color:" + c.Muted + ";}"
            + " a{color:" + c.Link + ";} img{max-width:100%;}"
            + "blockquote{margin:0 0 0 .8ex;border-left:2px solid " + c.Quote + ";padding-left:1ex;color:" + c.Muted + ";}"
            + " .mo-signature{color:" + c.Muted + ";}"
            + "</style></head><body><div id=\"ed\" contenteditable=\"true\" spellcheck=\"true\">"
            + (initialHtml ?? "")
            + "</div></body></html>";
    }
}
