using GalroDex.Core.Api;
using GalroDex.Core.Util;

namespace GalroDex.Core.Store;

/// <summary>Data protection.</summary>
public interface IProtector
{
    byte[] Protect(byte[] data);
    byte[] Unprotect(byte[] data);
}
