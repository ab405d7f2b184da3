namespace GalroDex.Core.Api;

/// <summary>An ISessionStore that keeps the signed-in user and cookie in memory only.</summary>
public sealed class MemorySession : ISessionStore
{
    public string User   { get; private set; }
    public string Cookie { get; private set; }

    /// <summary>
    /// Both values change together, and nothing outlives the process.
    /// </summary>
    public void Save(string user, string cookie) { User = user; Cookie = cookie; }
    public void Clear() { User = null; Cookie = null; }
}
