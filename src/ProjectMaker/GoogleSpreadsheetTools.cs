/*
 * Exposes four MCP tools that list, add, update and remove GoogleSpreadsheet statics through the
 * integration service. The three write tools take their argument as a JsonElement and turn it into
 * a string once. They then use that string both for the logged item count and for deserializing
 * into DTO lists inside the invoked action. A deserialization failure becomes a failure response
 * before the service is touched; otherwise the service's per-item outcomes are returned under
 * 'items'.
 */
using System.ComponentModel;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using CyneRex.AI.MCP.ProjectMaker.DTOs;
using CyneRex.PublicApi.ProjectMaker;
using CyneRex.PublicApi.ProjectMaker.Dtos;

namespace CyneRex.AI.MCP.ProjectMaker.Tools;

[McpServerToolType]
public class GoogleSpreadsheetTools
{
    /// <summary>
    /// Web defaults match property names case-insensitively with camelCase naming, so an item like
    /// {"name":"Sales","colSeparator":";"} binds to the DTO properties. One static instance is
    /// shared by every parse so its metadata cache is reused.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly INeuroBotIntegration _neuroBotIntegration;
    private readonly ILogger<GoogleSpreadsheetTools> _logger;

    public GoogleSpreadsheetTools(INeuroBotIntegration neuroBotIntegration, ILogger<GoogleSpreadsheetTools> logger)
    {
        _neuroBotIntegration = neuroBotIntegration;
        _logger = logger;
    }

    [McpServerTool]
    [Description(
        "Returns every GoogleSpreadsheet static in the current project together with its full settings " +
        "(BindedURL, SyncWithGoogle, ColSeparator, RowSeparator, IsFirstRowContainsHeaders, " +
        "IsUseAtomicAppending, IsMemorizePinnedRowsAndCols, DefaultItems). GoogleSpreadsheet statics are " +
        "DISTINCT from regular Table statics (see GetTables) — they are the only valid target for the " +
        "BindToGoogle and Reload actions; regular Tables use BindToFile.")]
    public McpToolResponse GetGoogleSpreadsheets() => Invoke(
        "GetGoogleSpreadsheets",
        () =>
        {
            var result = _neuroBotIntegration.GetGoogleSpreadsheets().Result;
            return McpToolResponse.Ok(new { googleSpreadsheets = result.GoogleSpreadsheets });
        });

    [McpServerTool]
    [Description(
        "Adds one or more GoogleSpreadsheet statics in a single batch. Required: Name. Optional: " +
        "BindedURL, SyncWithGoogle, ColSeparator, ColSeparatorType, RowSeparator, RowSeparatorType, " +
        "IsFirstRowContainsHeaders, IsUseAtomicAppending, IsMemorizePinnedRowsAndCols, DefaultItems. " +
        "Use this BEFORE emitting a BindToGoogle action: the action's Table parameter must reference a " +
        "GoogleSpreadsheet static (created here) — pointing at a regular Table static causes ProjectMaker " +
        "to silently rewrite the action to BindToFile. Per-item outcomes come back in 'items'.")]
    public McpToolResponse AddGoogleSpreadsheets(
        [Description("JSON array of GoogleSpreadsheetDefinition, e.g. '[{\"name\":\"Sales\",\"colSeparator\":\";\",\"isFirstRowContainsHeaders\":true}]'.")]
        JsonElement googleSpreadsheets)
    {
        // Converted outside the lambda so the count in the parameters string and the parse inside
        // the action read the same text.
        var json = McpToolInvoker.AsRawJson(googleSpreadsheets);
        return Invoke(
            "AddGoogleSpreadsheets",
            () =>
            {
                if (!TryParseDefinitions(json, out var defs, out var parseError))
                    return McpToolResponse.Fail(parseError!);

                // The parsed list goes to the service as one batch, and its per-item results are
                // passed through unchanged under items.
                var result = _neuroBotIntegration.AddGoogleSpreadsheets(
                    new AddGoogleSpreadsheetsInput { GoogleSpreadsheets = defs! }).Result;
                return McpToolResponse.Ok(new { items = result.Items });
            },
            parameters: $"count={CountOrZero(json)}");
    }

    [McpServerTool]
    [Description(
        "Updates one or more GoogleSpreadsheet statics in a single batch. Same DTO as " +
        "AddGoogleSpreadsheets: Name identifies the target; supply NewName to rename; any other field is " +
        "optional and null means 'do not change'. Renaming updates references throughout the project.")]
    public McpToolResponse UpdateGoogleSpreadsheets(
        [Description("JSON array of GoogleSpreadsheetDefinition. Set 'newName' to rename. Other fields are optional patches.")]
        JsonElement googleSpreadsheets)
    {
        var json = McpToolInvoker.AsRawJson(googleSpreadsheets);
        return Invoke(
            "UpdateGoogleSpreadsheets",
            () =>
            {
                if (!TryParseDefinitions(json, out var defs, out var parseError))
                    return McpToolResponse.Fail(parseError!);

                // Same parse path as add. Here Name selects the existing static, and how null
                // fields are treated is up to the service, not this method.
                var result = _neuroBotIntegration.UpdateGoogleSpreadsheets(
                    new UpdateGoogleSpreadsheetsInput { GoogleSpreadsheets = defs! }).Result;
                return McpToolResponse.Ok(new { items = result.Items });
            },
            parameters: $"count={CountOrZero(json)}");
    }

    [McpServerTool]
    [Description(
        "Removes one or more GoogleSpreadsheet statics. Pass a JSON array of names. Per-item outcomes " +
        "come back in 'items'.")]
    public McpToolResponse RemoveGoogleSpreadsheets(
        [Description("JSON array of GoogleSpreadsheet names, e.g. '[\"Sales\",\"Inventory\"]'")]
        JsonElement names)
    {
        var json = McpToolInvoker.AsRawJson(names);
        return Invoke(
            "RemoveGoogleSpreadsheets",
            () =>
            {
                // Names use a separate parser so the error text reads 'Invalid names JSON', and
                // each element must be a JSON string; a number element raises JsonException and
                // fails the call.
                if (!TryParseNames(json, out var nameList, out var parseError))
                    return McpToolResponse.Fail(parseError!);

                var result = _neuroBotIntegration.RemoveGoogleSpreadsheets(
                    new RemoveGoogleSpreadsheetsInput { Names = nameList! }).Result;
                return McpToolResponse.Ok(new { items = result.Items });
            },
            parameters: $"count={CountOrZero(json)}");
    }

    /// <summary>
    /// Returns true with a list, or false with an error message built from the JsonException text.
    /// The JSON literal null deserializes to null and is turned into an empty list, so the call
    /// goes ahead with zero items. A top-level object or malformed text fails.
    /// </summary>
    private static bool TryParseDefinitions(
        string raw,
        out List<GoogleSpreadsheetDefinition>? defs,
        out string? error)
    {
        defs = null;
        error = null;
        try
        {
            defs = JsonSerializer.Deserialize<List<GoogleSpreadsheetDefinition>>(raw, JsonOptions)
                   ?? new List<GoogleSpreadsheetDefinition>();
            return true;
        }
        catch (JsonException ex)
        {
            error = $"Invalid JSON: {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// Works like TryParseDefinitions for a list of strings: '["Sales","Inventory"]' gives two
    /// names and 'null' gives an empty list.
    /// </summary>
    private static bool TryParseNames(string raw, out List<string>? names, out string? error)
    {
        names = null;
        error = null;
        try
        {
            names = JsonSerializer.Deserialize<List<string>>(raw, JsonOptions) ?? new List<string>();
            return true;
        }
        catch (JsonException ex)
        {
            error = $"Invalid names JSON: {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// Counts top-level array entries for the log only: '[{},{}]' gives 2, and an object or scalar
    /// gives 0. Text that does not parse is caught and also gives 0, so counting cannot throw out
    /// of this helper.
    /// </summary>
    private static int CountOrZero(string raw)
    {
        try
        {
            using var doc = JsonDocument.Parse(raw);
            return doc.RootElement.ValueKind == JsonValueKind.Array ? doc.RootElement.GetArrayLength() : 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Shared by all four tools, so each passes only its name, its action and an optional count
    /// string to the invoker.
    /// </summary>
    private McpToolResponse Invoke(string toolName, Func<McpToolResponse> action, string? parameters = null) =>
        McpToolInvoker.Invoke(_logger, toolName, action, parameters);
}
