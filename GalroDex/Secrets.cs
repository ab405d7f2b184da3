using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GalroDex.Core.Api;
using GalroDex.Core.Store;

namespace GalroDex.App;

/// <summary>
/// The session cookie, on disk, encrypted with Windows (DPAPI) under the signed-in account: other Windows accounts
/// on the machine can't read it.
/// </summary>
sealed class DpapiSession : ISessionStore
{
    /// <summary>
    /// Entropy is an extra DPAPI input that must match on Unprotect. Changing this string makes
    /// existing session files fail to decrypt, so users would be signed out.
    /// </summary>
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("MelvaFen.GalroDex.session.v1");

    readonly object _lock = new();
    public string? User { get; private set; }
    public string? Cookie { get; private set; }

    public static DpapiSession Load()
    {
        var s = new DpapiSession();
        try
        {
            if (File.Exists(AppInfo.SessionFile))
            {
                var raw = ProtectedData.Unprotect(File.ReadAllBytes(AppInfo.SessionFile), Entropy, DataProtectionScope.CurrentUser);
                var saved = JsonSerializer.Deserialize<Saved>(raw);
                // A file that decrypts but holds implausible values still loads as signed out.
                if (saved is not null && saved.User.Contains('@') && saved.Cookie.Length > 10)
                {
                    s.User = saved.User;
                    s.Cookie = saved.Cookie;
                }
            }
        }
        catch (CryptographicException) { }   // a different Windows account wrote it: behave as signed out and let this one overwrite it
        catch (IOException) { }
        catch (JsonException) { }
        return s;
    }

    public void Save(string user, string cookie)
    {
        lock (_lock)
        {
            // Memory is updated before the disk write, so a failed write still keeps the session
            // for this run.
            User = user;
            Cookie = cookie;
            try
            {
                Directory.CreateDirectory(AppInfo.DataDir);
                var enc = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(new Saved(user, cookie)), Entropy, DataProtectionScope.CurrentUser);
                // Writing to a side file and then renaming over the old one means a crash
                // mid-write leaves the previous session file intact.
                var tmp = AppInfo.SessionFile + ".new";
                File.WriteAllBytes(tmp, enc);
                File.Move(tmp, AppInfo.SessionFile, true);
            }
            catch { }
        }
    }

    public void Clear()
    {
        lock (_lock)
        {
            User = null;
            Cookie = null;
            try { File.Delete(AppInfo.SessionFile); } catch { }
        }
    }

    sealed record Saved(string User, string Cookie);
}

/// <summary>The local mail cache, encrypted the same way under this Windows account.</summary>
sealed class DpapiProtector : IProtector
{
    /// <summary>
    /// This differs from the session entropy, so the two kinds of blob can't be swapped.
    /// </summary>
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("MelvaFen.GalroDex.cache.v1");

    public byte[] Protect(byte[] data) => ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser);
    public byte[] Unprotect(byte[] data) => ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser);
}
