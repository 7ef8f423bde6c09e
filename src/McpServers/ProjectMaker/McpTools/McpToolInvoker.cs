/*
 * Holds the shared plumbing for the MCP tool classes: argument helpers that turn JSON text into
 * values, and the Invoke wrapper that runs each tool body. Invoke logs the call with its parameter
 * summary, times the body, and logs either success or a returned failure. It also converts any
 * thrown exception into a failure response, keeping PublicApiCallException structured.
 */
using System;
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using CyneRex.AI.MCP.ProjectMaker.DTOs;
using CyneRex.AI.MCP.ProjectMaker.Services;
using CyneRex.PublicApi.ProjectMaker;

namespace CyneRex.AI.MCP.ProjectMaker.Tools;

/// <summary>
/// String-array parsing with Web options that treats a JSON null as an error, unlike
/// ListTools.TryParseNames, which turns null into an empty list.
/// </summary>
internal static class McpToolArguments
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    public static bool TryParseStringArray(string raw, string argumentName, out System.Collections.Generic.List<string>? values, out string? error)
    {
        values = null;
        error = null;
        try
        {
            values = JsonSerializer.Deserialize<System.Collections.Generic.List<string>>(raw, Options);
            if (values == null)
            {
                error = $"Invalid '{argumentName}' JSON: expected an array of strings but got null. Pass an empty array [] for an empty list.";
                return false;
            }

            return true;
        }
        catch (JsonException ex)
        {
            error = $"Invalid '{argumentName}' JSON: {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// Returns the number of top-level array entries, or 0 for any other JSON kind or for
    /// unparsable input.
    /// </summary>
    public static int CountOrZero(string raw)
    {
        try
        {
            using var document = JsonDocument.Parse(raw);
            return document.RootElement.ValueKind == JsonValueKind.Array ? document.RootElement.GetArrayLength() : 0;
        }
        catch
        {
            return 0;
        }
    }
}

internal static class McpToolInvoker
{
    /// <summary>
    /// Undefined is the kind of a default JsonElement, so an omitted argument becomes an empty
    /// string. A JSON string is unwrapped, so '"[1,2]"' yields the text [1,2], and any other kind
    /// keeps its raw text.
    /// </summary>
    public static string AsRawJson(JsonElement value)
        => value.ValueKind switch
        {
            JsonValueKind.Undefined => string.Empty,
            JsonValueKind.String => value.GetString() ?? string.Empty,
            _ => value.GetRawText()
        };

    /// <summary>
    /// Only "1", "true" and "yes" count as set, the last two in any letter case. Surrounding
    /// spaces, "on" or null give false.
    /// </summary>
    public static bool ParseFlag(string? s)
        => !string.IsNullOrWhiteSpace(s) &&
           (s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase) ||
            s.Equals("yes", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Wraps a tool body so HTTP errors from the PublicApi surface as a structured
    /// <see cref="PublicApiCallException"/> the upstream caller can branch on, while
    /// every other failure still produces a plain failure response with the message.
    /// </summary>
    public static McpToolResponse Invoke(ILogger logger, string toolName, Func<McpToolResponse> action, string? parameters = null)
    {
        logger.LogInformation("[McpTool] {ToolName} invoked{Params}",
            toolName, parameters != null ? $" with: {parameters}" : "");

        var sw = Stopwatch.StartNew();
        try
        {
            var result = action();
            sw.Stop();
            // Body size is the length of Body's string form, or 0 when Body is null, and it is
            // only used for logging.
            var bodySize = result.Body?.ToString()?.Length ?? 0;
            // A failure returned by the body is logged as a warning and passed back unchanged;
            // only thrown exceptions reach the catch.
            if (result.Success)
                logger.LogInformation("[McpTool] {ToolName} completed in {ElapsedMs}ms, response body size: {BodySize} chars",
                    toolName, sw.ElapsedMilliseconds, bodySize);
            else
                logger.LogWarning("[McpTool] {ToolName} returned failure in {ElapsedMs}ms: {Error}",
                    toolName, sw.ElapsedMilliseconds, result.Error);
            return result;
        }
        catch (Exception ex)
        {
            sw.Stop();
            // .Result wraps inner exceptions in AggregateException; unwrap to reach our typed exception.
            var inner = ex is System.AggregateException ae && ae.InnerException != null ? ae.InnerException : ex;
            // Only one level of AggregateException is unwrapped, and only its first inner
            // exception is considered.
            if (inner is PublicApiCallException apiEx)
            {
                logger.LogWarning(apiEx, "[McpTool] {ToolName} got {StatusCode} from PublicApi after {ElapsedMs}ms",
                    toolName, (int)apiEx.StatusCode, sw.ElapsedMilliseconds);
                return McpToolResponse.Fail(apiEx);
            }
            // Any other exception is logged as an error with its stack and reduced to its message,
            // so the tool call still returns a response instead of throwing.
            logger.LogError(inner, "[McpTool] {ToolName} FAILED after {ElapsedMs}ms", toolName, sw.ElapsedMilliseconds);
            return McpToolResponse.Fail(inner.Message);
        }
    }
}
