/*
 * Describes which mail an inbox view shows: either all inboxes or one folder of one mailbox, each
 * giving a Key string and a display Title.
 */
namespace GalroDex.Core.Api;

public sealed record Contact(string Email, string Name);

/// <summary>Discriminated union for the inbox scope.</summary>
public abstract record MailScope
{
    public abstract string Key { get; }
    public abstract string Title { get; }
}

public sealed record AllInboxesScope : MailScope
{
    public override string Key => "all";
    public override string Title => "All inboxes";
}

public sealed record FolderScope(
    string Mailbox,
    string MailboxName,
    string Folder,
    string FolderLabel,
    string? Special) : MailScope
{
    /// <summary>
    /// Mailbox is lowercased but Folder keeps its case, so mailboxes Box and box with folder Inbox
    /// both give box|box|Inbox.
    /// </summary>
    public override string Key => $"box|{Mailbox.ToLowerInvariant()}|{Folder}";
    public override string Title => FolderLabel;
    /// <summary>True for the Sent and Drafts special folders.</summary>
    public bool Outgoing => Special is "\\Sent" or "\\Drafts";
}
