/*
 * Turns any failure into one short sentence for the user. The general overload sends an
 * ApiException to the specific overload, and it gives one connection sentence for HTTP, IO,
 * cancellation and timeout exceptions. Any other exception gets a generic line. The specific
 * overload first matches the server's error code exactly, then checks prefixes of codes that carry
 * a value, and last falls back on the HTTP status, so a known code always wins over its status.
 */
using System.Net.Http;
using System.IO;

namespace GalroDex.Core.Api;

/// <summary>Maps any failure to one short, plain sentence. Never shows a stack trace or an error
/// code; the server's own message is used only for device statuses, which are already written
/// for humans.</summary>
public static class Friendly
{
    /// <summary>
    /// Only an exception whose runtime type is ApiException takes the first arm. A transport
    /// failure that is already wrapped as an ApiException with status 0 and an unknown code still
    /// ends on the connection sentence, through the status-0 arm of the other overload.
    /// </summary>
    public static string Message(Exception e) => e switch
    {
        ApiException a                              => Message(a),
        HttpRequestException or IOException
          or TaskCanceledException or TimeoutException => "No connection to GalroDex. Check your internet.",
        _ => "Something went wrong. Try again."
    };

    /// <summary>
    /// Arms are tried top to bottom. A 401 whose code is "invalid_credentials" therefore gets the
    /// credentials sentence, not the signed-out one. For "password_too_short:12" no exact arm
    /// matches, and the prefix arm takes the text after the first colon, giving "Use at least 12
    /// characters." A 503 with an unknown code lands on the 5xx arm before the status-0 arm is
    /// tried. DLP and device wording uses StrN, which returns null for a missing or blank field, so
    /// the fixed fallback text shows in that case.
    /// </summary>
    public static string Message(ApiException e) => e.Error switch
    {
        "invalid_credentials" => "That email or password isn't right.",
        "use_sso"             => "Your company signs in with its own account (Microsoft, Okta or Google). Sign in at galrodex.com in your browser.",
        "dlp_warn" or "dlp_protect" or "dlp_block" => $"This has sensitive information ({J.StrN(e.Body, "summary") ?? "like an SSN or card number"}).",
        "signin_unavailable"    => "Sign-in is busy right now. Try again in a minute.",
        "mail_unavailable"      => "GalroDex can't reach your mailbox right now. Try again in a minute.",
        "invalid_code"          => "That code isn't right.",
        "ticket_expired"        => "That took too long. Sign in again.",
        "account_inactive"      => "This organization's subscription isn't active. Ask your administrator.",
        "network_restricted"    => "Your organization only allows sign-in from its company network.",
        "not_admin" or "console_only" => "That's an admin-console account without a mailbox.",
        "http_401" or "unauthenticated" => "You were signed out. Sign in again.",
        "not_found" or "message_gone"    => "That message was moved or deleted.",
        "not_linked"                     => "That address isn't in your All inboxes any more.",
        "read_only_delegate"             => "You can only read this mailbox.",
        "http_413" or "too_large" => "That's too big. Keep attachments under 25 MB.",
        "too_far"                 => "That's too far ahead. Pick a sooner time.",
        "bad_wake_time"           => "Pick a time in the future.",
        "body_required"           => "Write the message first.",
        "too_late"                => "Too late, it was already sent.",
        "pending_enroll2sv"       => "Turn on 2-step verification for this account first (at galrodex.com).",
        "pending_changepw"        => "Choose a new password for this account first (at galrodex.com).",
        "too_many_attempts"       => "Too many tries. Wait 15 minutes and try again.",
        "device_pending"          => e.ServerMessage ?? "Your admin has to approve this computer first.",
        "device_blocked"          => e.ServerMessage ?? "Your company doesn't allow this computer to open work mail right now.",
        "device_wipe"             => e.ServerMessage ?? "Your company removed work mail from this computer.",
        "download_failed"         => "Couldn't download that file. Try again.",
        "nothing_selected"        => "Choose an email first.",
        "system_folder"           => "That folder can't be changed.",
        "approval_required_protected" => "This email needs approval from your company first.",
        "no_session"              => "Sign-in didn't finish. Try again.",
        "hub_not_enabled"         => "All inboxes isn't turned on for this account.",
        "http_403"                => "You don't have access to that.",
        "http_408" or "http_504"  => "GalroDex took too long to answer. Try again.",
        "http_429"                => "Too many tries at once. Wait a moment and try again.",
        "network"                 => "No connection to GalroDex. Check your internet.",
        _ when e.Error.StartsWith("password_too_short:", StringComparison.Ordinal)
            => $"Use at least {e.Error[(e.Error.IndexOf(':') + 1)..]} characters.",
        _ when e.Error.StartsWith("attachment_blocked:", StringComparison.Ordinal)
            => "Your company doesn't allow one of these attachments to be sent.",
        _ when e.Status >= 500 || e.Error.StartsWith("http_5", StringComparison.Ordinal)
            => "GalroDex isn't answering right now. Try again in a minute.",
        _ when e.Status == 0      => "No connection to GalroDex. Check your internet.",
        _                         => "Something went wrong. Try again."
    };
}
