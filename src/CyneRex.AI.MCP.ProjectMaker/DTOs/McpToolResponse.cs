using System.Text.Json;
using System.Text.Json.Serialization;
using CyneRex.AI.MCP.ProjectMaker.Services;

namespace CyneRex.AI.MCP.ProjectMaker.DTOs;

/// <summary>
/// MCP tool-level response envelope. <see cref="Body"/> carries the parsed
/// ProjectMaker API payload so downstream LLMs can read object/array
/// structures directly instead of unwrapping a stringified SDK record.
/// <para>
/// Field order is load-bearing: <see cref="Success"/> surfaces first so the
/// LLM sees outcome before payload fragments (<c>key_parameters</c>,
/// <c>program_script</c>) can trigger unintended action. Do not reorder.
/// </para>
/// </summary>
public class McpToolResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    /// <summary>
    /// Left out when null, so a success response carries no error key.
    /// </summary>
    [JsonPropertyName("error")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Error { get; set; }

    [JsonPropertyName("body")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public JsonElement? Body { get; set; }

    /// <summary>
    /// Web defaults write camelCase names, so a DTO property ActionId appears as actionId inside
    /// body.
    /// </summary>
    internal static readonly JsonSerializerOptions BodyOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Production-path for any payload type that may be <c>null</c> — DTO,
    /// <c>BulkResultDto</c>, scope-check wrapper. Anonymous objects are
    /// never <c>null</c> at runtime so the static type being <c>object?</c>
    /// is purely a hygiene measure.
    /// </summary>
    public static McpToolResponse Ok(object? data = null)
    {
        var r = new McpToolResponse { Success = true };
        // With no data, Body stays null and is left out, so a bare success serialises as
        // {"success":true}.
        if (data is not null)
            r.Body = JsonSerializer.SerializeToElement(data, BodyOptions);
        return r;
    }

    public static McpToolResponse Fail(string error) =>
        new() { Success = false, Error = error };

    /// <summary>
    /// Body is left out when data is null, the same as in Ok.
    /// </summary>
    public static McpToolResponse Fail(string error, object? data) =>
        new() { Success = false, Error = error,
                Body = data is not null ? JsonSerializer.SerializeToElement(data, BodyOptions) : null };

    /// <summary>
    /// Inline ProjectMaker error: <c>error</c> = human-readable
    /// <c>message</c> (fall back to the machine code when message is
    /// absent), <c>body</c> = full envelope shape preserved for dispatch.
    /// Discriminates 422 validation_failed, INSUFFICIENT_SCOPE, and any
    /// future server-side kinds.
    /// </summary>
    public static McpToolResponse Fail(PublicApiCallException ex) =>
        Fail(ex.Error.Message ?? ex.Error.Error,
             new { ex.Error.Error, ex.Error.ValidationErrors,
                   ex.Error.Required, ex.Error.Current, ex.Error.MissingScopes });
}
