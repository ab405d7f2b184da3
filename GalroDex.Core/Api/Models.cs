namespace GalroDex.Core.Api;

public sealed record Address(string Name, string Email)
{
    // given to the client so the UI never rebuilds these strings itself
    public string Display => string.IsNullOrWhiteSpace(Name) ? Email : $"{Name} <{Email}>";
    public string Short => string.IsNullOrWhiteSpace(Name) ? Email : Name;
}

/// <summary>
/// With the default "/" delimiter, "Work/Clients/Acme" has Depth 2; a null or empty delimiter gives
/// 0.
/// </summary>
public sealed record MailFolder(
    string Path,
    string Name,
    string Special,
    int Unseen,
    int Total,
    string? Parent = null,
    string? Delimiter = "/")
{
    /// <summary>
    /// Unknown or null roles show the folder's own Name, and \Junk is labelled "Spam".
    /// </summary>
    public string Label => Special switch
    {
        @"\Inbox" => "Inbox",
        @"\Sent" => "Sent",
        @"\Drafts" => "Drafts",
        @"\Junk" => "Spam",
        @"\Trash" => "Trash",
        @"\Archive" => "Archive",
        _ => Name
    };

    public bool Outgoing => Special is @"\Sent" or @"\Drafts";

    /// <summary>
    /// A null Special counts as a user folder and shows its unread count; Sent, Drafts, Junk and
    /// Trash do not.
    /// </summary>
    public bool ShowsUnread => Special is null or @"\Inbox" or @"\Archive";

    // depth in a "Parent/Child/Grandchild" style hierarchy (IMAP, JMAP or local)
    public int Depth => string.IsNullOrEmpty(Delimiter) ? 0 : Path.Split(Delimiter).Length - 1;

    // the sidebar groups only children of mailboxes it knows about, so sorting "system first
    // by role, then user folders by name" keeps every folder findable
    public static int Order(string? special) => special switch
    {
        @"\Inbox" => 0,
        @"\Drafts" => 1,
        @"\Sent" => 2,
        @"\Archive" => 3,
        @"\Junk" => 4,
        @"\Trash" => 5,
        _ => 10
    };
}

/// <summary>
/// One mail in a list. The shape is the same whether it came from IMAP, JMAP or the Hub.
/// </summary>
public sealed class MailItem
{
    public long? HubId { get; set; }      // null for real messages
    public long? Uid { get; set; }        // null until persisted
    public string Key { get; set; } = ""; // stable identity: hub:{id} or mb:{mailbox}:{uid}
    /// <summary>
    /// When Keys differ, SameAs compares Mailbox ignoring case but Folder exactly, and only when
    /// both Uids are set and equal.
    /// </summary>
    public string Mailbox { get; set; } = "";
    public string MailboxName { get; set; } = "";
    public string Folder { get; set; } = "INBOX";

    public string FromName { get; set; } = "";
    public string FromAddr { get; set; } = "";
    public string ToText { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Preview { get; set; } = "";

    // unix seconds
    public long Date { get; set; }
    public long Size { get; set; }

    public bool Seen { get; set; }
    public bool Flagged { get; set; }
    public bool Answered { get; set; }
    public bool HasAttachments { get; set; }
    /// <summary>
    /// LooksDifferent ignores Muted, Bulk, Draft and Size, so a change to only these does not
    /// repaint the row.
    /// </summary>
    public bool Muted { get; set; }

    public bool Bulk { get; set; }
    public bool Draft { get; set; }

    // the name to show in the list
    public string Sender => string.IsNullOrWhiteSpace(FromName) ? FromAddr : FromName;

    /// <summary>
    /// MemberwiseClone is shallow, which is enough while every field is a string, number or bool; a
    /// list or other mutable field added later would be shared with the original.
    /// </summary>
    public MailItem Copy() => (MailItem)MemberwiseClone();

    // same row, so watching does not touch the screen again
    public bool SameAs(MailItem o) =>
        Key == o.Key || (Uid != null && Uid == o.Uid &&
            string.Equals(Mailbox, o.Mailbox, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(Folder, o.Folder, StringComparison.Ordinal));

    // something in this row changed, so repaint it
    public bool LooksDifferent(MailItem o) =>
        Seen != o.Seen || Flagged != o.Flagged || Answered != o.Answered ||
        Subject != o.Subject || Preview != o.Preview || FromName != o.FromName ||
        FromAddr != o.FromAddr || Date != o.Date || HasAttachments != o.HasAttachments ||
        ToText != o.ToText;
}

public sealed record Attachment(string Id, string Name, string ContentType, long Size, bool Inline = false);

/// <summary>
/// A message with its body, used by the reader and for replying and forwarding.
/// </summary>
public sealed class FullMail
{
    public MailItem Mail { get; set; } = new();
    /// <summary>
    /// Unlike the other strings it has no default, so it is null until assigned.
    /// </summary>
    public string MessageId { get; set; }
    public string Html { get; set; } = "";
    public string Text { get; set; } = "";

    public List<Address> From { get; set; } = [];
    public List<Address> To { get; set; } = [];
    public List<Address> Cc { get; set; } = [];
    public List<Address> ReplyTo { get; set; } = [];
    public List<string> References { get; set; } = [];
    public List<Attachment> Attachments { get; set; } = [];

    public List<string> Trackers { get; set; } = [];
    public List<string> Warnings { get; set; } = [];

    public bool HasRemoteImages { get; set; }
    public bool RemoteLoaded { get; set; }
    public bool TooLarge { get; set; }
    public bool Newsletter { get; set; }
}

public sealed record HubLink(string Mailbox, string Name, string Org, bool Notify, int Unread);

/// <summary>
/// UnreadTotal is passed in, not summed from Links.
/// </summary>
public sealed record HubSummary(bool Enabled, List<HubLink> Links, int UnreadTotal)
{
    public static readonly HubSummary Off = new(false, [], 0);
}
