using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyneRex.AI.MCP.ProjectMaker.Tools;

/// <summary>
/// Shared JSON helpers for MCP tool wrappers that receive arguments as JSON arrays.
/// </summary>
internal static class ToolJson
{
    /// <summary>
    /// Web defaults, the same settings as the options in the tool classes: camelCase names read
    /// case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Deserializes a JSON array into a typed list. Returns false and fills
    /// <paramref name="error"/> with a "Invalid &lt;what&gt; JSON: …" prefix on
    /// any parse failure.
    /// </summary>
    public static bool TryParseList<T>(string raw, string what, out List<T>? parsed, out string? error)
    {
        parsed = null;
        error = null;
        try
        {
            // A literal JSON null yields an empty list rather than a failure.
            parsed = JsonSerializer.Deserialize<List<T>>(raw, Options) ?? new List<T>();
            return true;
        }
        catch (JsonException jsonEx)
        {
            error = "Invalid " + what + " JSON: " + jsonEx.Message;
            return false;
        }
    }

    /// <summary>Best-effort item count for logging; never throws.</summary>
    public static int CountOrZero(string raw)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(raw);
            // Non-array roots count as 0, as does input that does not parse.
            return doc.RootElement.ValueKind == JsonValueKind.Array ? doc.RootElement.GetArrayLength() : 0;
        }
        catch
        {
            return 0;
        }
    }
}
