/*
 * Contract for a stored user and cookie, set by Save and removed by Clear.
 */
namespace GalroDex.Core.Api;

/// <summary>Persistent session store.</summary>
public interface ISessionStore
{
    string? User { get; }
    string? Cookie { get; }
    void Save(string user, string cookie);
    void Clear();
}
