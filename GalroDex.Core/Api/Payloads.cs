/*
 * Immutable records hold API payloads; the login step record also derives, from its flags, which
 * kinds of second factor remain.
 */
using System.Collections.Generic;

namespace GalroDex.Core.Api;

public sealed record Me(string User, string? DisplayName, string? Pending,
                        List<string> SendAs, int? IdleMinutes, string? WebmailUrl);
public sealed record MailPage(List<MailItem> Items, bool More, long? Next, int Page, int Total);
public sealed record SendResult(string Status, long? Id, long? SendAt, string? From);

public sealed record LoginStep(bool Done, string? Ticket = null,
                               bool Totp = false, bool Passkey = false,
                               bool Recovery = false, string? Pending = null) {
    public bool CodeAccepted => Totp || Recovery;
    /// <summary>
    /// True when login is unfinished and neither code flag is set, whatever Passkey holds:
    /// Done=false, Totp=false, Recovery=false gives true even with Passkey false.
    /// </summary>
    public bool PasskeyOnly => !Done && !CodeAccepted;
}

public sealed record OutFile(string Name, string ContentType, byte[] Data);
public sealed record Delegation(string Mailbox, string Name, bool CanSend);
public sealed record Signature(string Text, bool OnReply);
