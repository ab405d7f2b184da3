using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalroDex.Core.Api;

/// <summary>Small helpers over System.Text.Json.Nodes. Every accessor tolerates a missing key or
/// the wrong type and returns the supplied default, so nothing here throws on a field.</summary>
internal static class J
{
    public static JsonNode Parse(string text)
    {
        // Blank or malformed text gives null rather than an exception. Every accessor below
        // accepts a null node.
        if (string.IsNullOrWhiteSpace(text)) return null;
        try { return JsonNode.Parse(text); } catch (JsonException) { return null; }
    }

    /// <summary>
    /// Arrays, scalars and null nodes have no keys, so they give null too.
    /// </summary>
    public static JsonNode Get(JsonNode o, string k)
        => o is JsonObject obj && obj.TryGetPropertyValue(k, out var v) ? v : null;

    public static string Str(JsonNode o, string k, string def = "") => StrN(o, k) ?? def;

    /// <summary>
    /// Numbers come back as their JSON text, e.g. 42 gives "42". Blank strings count as missing, so
    /// Str falls back to its default for "" as well.
    /// </summary>
    public static string StrN(JsonNode o, string k) =>
        Get(o, k) is JsonValue v && v.GetValueKind() switch
        {
            JsonValueKind.String => v.GetValue<string>(),
            JsonValueKind.Number => v.ToJsonString(),
            JsonValueKind.True  => "true",
            JsonValueKind.False => "false",
            _ => null // null, array, object
        } is { } s && !string.IsNullOrWhiteSpace(s) ? s : null;

    /// <summary>
    /// A fractional number truncates, e.g. 3.7 gives 3. The string "3.7" fails the integer parse
    /// and gives null.
    /// </summary>
    public static long? LongN(JsonNode o, string k) => Get(o, k) switch
    {
        JsonValue v when v.GetValueKind() == JsonValueKind.String
            => long.TryParse(v.GetValue<string>(), System.Globalization.NumberStyles.Integer,
                             System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : null,
        JsonValue v when v.GetValueKind() == JsonValueKind.Number
            => v.TryGetValue<long>(out var n) ? n : v.TryGetValue<double>(out var d) ? (long)d : null,
        _ => null
    };

    public static long Long(JsonNode o, string k, long def = 0) => LongN(o, k) ?? def;
    public static int  Int (JsonNode o, string k, int  def = 0) => (int)(LongN(o, k) ?? def);

    /// <summary>
    /// Only the exact strings "true" and "1" are true. Any other string, "True" included, is false
    /// rather than the default.
    /// </summary>
    public static bool Bool(JsonNode o, string k, bool def = false) => Get(o, k) switch
    {
        JsonValue v when v.GetValueKind() == JsonValueKind.True  => true,
        JsonValue v when v.GetValueKind() == JsonValueKind.False => false,
        JsonValue v when v.GetValueKind() == JsonValueKind.Number
            => v.TryGetValue<double>(out var n) && n != 0,
        JsonValue v when v.GetValueKind() == JsonValueKind.String
            => v.GetValue<string>() is "true" or "1",
        _ => def
    };

    public static JsonArray Arr(JsonNode o, string k) => Get(o, k) as JsonArray;
    public static JsonObject Obj(JsonNode o, string k) => Get(o, k) as JsonObject;

    /// <summary>
    /// Null entries and non-object items are skipped. A null array gives an empty sequence.
    /// </summary>
    public static IEnumerable<JsonObject> Objs(JsonArray a) => a?.OfType<JsonObject>() ?? [];

    /// <summary>Every non-blank scalar string in an array; everything else skipped.</summary>
    public static List<string> Strings(JsonArray a)
    {
        var r = new List<string>();
        if (a is null) return r;
        foreach (var item in a)
            if (item is JsonValue v && v.GetValueKind() == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(v.GetValue<string>()))
                r.Add(v.GetValue<string>());
        return r;
    }

    /// <summary>A date as ISO-8601 text. Returns unix milliseconds, or 0 when the text
    /// doesn't parse.</summary>
    public static long IsoMs(string s)
    {
        // Text without an offset is read as UTC.
        if (string.IsNullOrWhiteSpace(s)) return 0;
        return DateTimeOffset.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
                                       System.Globalization.DateTimeStyles.AssumeUniversal, out var d)
            ? d.ToUnixTimeMilliseconds() : 0;
    }

    /// <summary>A date field sent either as unix milliseconds or as ISO-8601 text.
    /// Returns unix milliseconds, or 0 when there is none.</summary>
    public static long DateMs(JsonNode o, string k)
        => Get(o, k) is JsonValue v && v.GetValueKind() == JsonValueKind.Number
            ? Long(o, k)
            : IsoMs(StrN(o, k));
}
