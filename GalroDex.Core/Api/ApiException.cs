using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalroDex.Core.Api;

/// <summary>A non-2xx reply or a transport failure. Carries the server's own error code so the
/// Friendly mapper can pick specific wording (password rules, DLP warnings…).</summary>
public sealed class ApiException(int status, string error, JsonNode body = null, Exception inner = null)
    : Exception(error, inner)
{
    /// <summary>
    /// The server's own code. Friendly.Message matches on it exactly, and IsDlp and Friendly call
    /// StartsWith on it, so it must not be null.
    /// </summary>
    public int      Status { get; } = status;
    public string   Error  { get; } = error;
    public JsonNode Body   { get; } = body;

    /// <summary>A timeout, a dropped connection, throttling or a 502/503/504 worth one quiet retry.
    /// Transport failures are status 0 (they never got a reply at all).</summary>
    public bool Transient => Status == 0 || Status == 408 || Status == 429
                          || Status == 502 || Status == 503 || Status == 504;

    /// <summary>401: the cookie is gone; the session has to be dropped and sign-in shown.</summary>
    public bool SignedOut => Status == 401;

    /// <summary>The requires-approval/blocked/wipe family: no second call will clear it.</summary>
    public bool DeviceHeld => Status == 403 && Error is "device_pending" or "device_blocked" or "device_wipe";

    /// <summary>A DLP warning or block on a send.</summary>
    public bool IsDlp => Status == 409 && Error.StartsWith("dlp_", StringComparison.Ordinal);

    /// <summary>
    /// Null when the body is missing or isn't an object. Also null when its message is blank or not
    /// a scalar.
    /// </summary>
    public string ServerMessage => J.StrN(Body, "message");
}
