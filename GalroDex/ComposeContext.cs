using GalroDex.Core.Api;

namespace GalroDex.App;

/// <summary>
/// Everything a compose surface needs to know about the mailbox it is acting for.
/// Signatures are fetched through an async callback rather than passed as a string.
/// </summary>
internal sealed class ComposeContext
{
    public required string Account { get; init; }
    public required string DisplayName { get; init; }  // default From display name
    public required List<(string Address, string Name)> FromChoices { get; init; }
    public required Func<IEnumerable<Contact>> KnownContacts { get; init; }
    /// <summary>
    /// Invoked only when signatures are needed, so building the context never waits on a fetch.
    /// </summary>
    public required Func<Task<Dictionary<string, Signature>>> Signatures { get; init; }
}
