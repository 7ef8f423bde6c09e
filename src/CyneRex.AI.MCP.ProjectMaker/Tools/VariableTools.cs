/*
 * Exposes the current project's variables as MCP server tools: listing them, adding, updating and
 * removing them in batches, and reading or setting one variable's runtime value. Each tool body
 * runs as a lambda passed to Invoke with a short parameter summary; it calls the injected
 * integration, blocks on the task's Result and wraps the outcome in an McpToolResponse. Batch
 * tools first turn their JsonElement argument into raw JSON text, so the same text feeds both the
 * deserialiser inside the lambda and the element count in the summary. A parse failure returns a
 * failed response, and the integration is not called.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using CyneRex.AI.MCP.ProjectMaker.DTOs;
using CyneRex.PublicApi.ProjectMaker;
using CyneRex.PublicApi.ProjectMaker.Dtos;

namespace CyneRex.AI.MCP.ProjectMaker.Tools;

public class VariableTools(INeuroBotIntegration neuroBotIntegration, ILogger<VariableTools> logger)
{
    private readonly INeuroBotIntegration _neuroBotIntegration = neuroBotIntegration;
    private readonly ILogger<VariableTools> _logger = logger;
    /// <summary>
    /// Web defaults match property names without regard to case and use camelCase, so keys such as
    /// "name", "defaultValue" or "newName" bind to VariableDefinition's properties.
    /// </summary>
    private static readonly JsonSerializerOptions VariableJsonOptions = new(JsonSerializerDefaults.Web);

    [McpServerTool]
    [Description("Returns every variable in the current project together with its full settings (Value — the current runtime value, DefaultValue, Comment, Group). Read this BEFORE writing OwnCode|CSharp that touches variables — values are accessed in C# as `project.Variables[\"Name\"].Value` (runtime) or `.DefaultValue` (project-level default).")]
    public McpToolResponse GetVariables() =>
        Invoke(nameof(GetVariables), () =>
        {
            GetVariablesResult result = _neuroBotIntegration.GetVariables().Result;
            // TotalCount is passed along next to the list, exactly as the integration reports it.
            return McpToolResponse.Ok(new { result.Variables, result.TotalCount });
        });

    [McpServerTool]
    [Description("Adds one or more variables in a single batch. The 'variables' argument is a JSON array of VariableDefinition objects (Name is required; DefaultValue, Value, Comment, Group are optional; Group defaults to 'UserDefined'). Items are processed independently; per-item outcomes come back in 'items'.")]
    public McpToolResponse AddVariables(
        [Description("JSON array of VariableDefinition, e.g. '[{\"name\":\"Counter\",\"defaultValue\":\"0\"},{\"name\":\"Url\"}]'")]
        JsonElement variables)
    {
        // Read before Invoke so that the count summary, evaluated as an argument before the lambda
        // runs, and the parser share the same text.
        string variablesJson = McpToolInvoker.AsRawJson(variables);
        return Invoke(nameof(AddVariables), () =>
        {
            // Variable definitions need no pre-processing and go straight through the generic list
            // parse.
            if (!TryParseDefinitions<VariableDefinition>(variablesJson, out List<VariableDefinition>? defs, out string? parseError))
            {
                return McpToolResponse.Fail(parseError!);
            }

            AddVariablesResult result = _neuroBotIntegration.AddVariables(new AddVariablesInput { Variables = defs! }).Result;
            return McpToolResponse.Ok(new { result.Items });
        }, $"count={CountOrZero(variablesJson)}");
    }

    [McpServerTool]
    [Description("Updates one or more variables in a single batch. Same DTO as AddVariables: Name identifies the target; supply NewName to rename; any other field is optional and null means 'do not change'. Renaming updates references throughout the project.")]
    public McpToolResponse UpdateVariables(
        [Description("JSON array of VariableDefinition. Set 'newName' to rename. Other fields are optional patches.")]
        JsonElement variables)
    {
        string variablesJson = McpToolInvoker.AsRawJson(variables);
        return Invoke(nameof(UpdateVariables), () =>
        {
            if (!TryParseDefinitions<VariableDefinition>(variablesJson, out List<VariableDefinition>? defs, out string? parseError))
            {
                return McpToolResponse.Fail(parseError!);
            }

            // Fields absent or null in the JSON stay null in the DTOs, and the integration
            // receives them that way.
            UpdateVariablesResult result = _neuroBotIntegration.UpdateVariables(new UpdateVariablesInput { Variables = defs! }).Result;
            return McpToolResponse.Ok(new { result.Items });
        }, $"count={CountOrZero(variablesJson)}");
    }

    [McpServerTool]
    [Description("Removes one or more variables. Pass a JSON array of names. Per-item outcomes come back in 'items'.")]
    public McpToolResponse RemoveVariables(
        [Description("JSON array of variable names, e.g. '[\"Counter\",\"Url\"]'")]
        JsonElement names)
    {
        string namesJson = McpToolInvoker.AsRawJson(names);
        return Invoke(nameof(RemoveVariables), () =>
        {
            if (!TryParseNames(namesJson, out List<string>? parsedNames, out string? parseError))
            {
                return McpToolResponse.Fail(parseError!);
            }

            // A JSON null for names yields an empty list, which is still sent to the integration.
            RemoveVariablesResult result = _neuroBotIntegration.RemoveVariables(new RemoveVariablesInput { Names = parsedNames! }).Result;
            return McpToolResponse.Ok(new { result.Items });
        }, $"count={CountOrZero(namesJson)}");
    }

    [McpServerTool]
    [Description("Gets the current runtime value and default value of a variable. The runtime value may differ from the default value during an active debug session.")]
    public McpToolResponse GetVariableValue([Description("Name of the variable")] string name) =>
        Invoke(nameof(GetVariableValue), () =>
        {
            GetVariableValueResult result = _neuroBotIntegration.GetVariableValue(new GetVariableValueInput { Name = name }).Result;
            // Setting the names explicitly in lowercase fixes the payload keys as name, value and
            // defaultValue.
            return McpToolResponse.Ok(new { name = result.Name, value = result.Value, defaultValue = result.DefaultValue });
        }, $"name={name}");

    [McpServerTool]
    [Description("Sets the current runtime value of a variable. This affects the active debug session but does not change the project's default value.")]
    public McpToolResponse SetVariableValue(
        [Description("Name of the variable")] string name,
        [Description("The runtime value to set")] string value) =>
        Invoke(nameof(SetVariableValue), () =>
        {
            // Only the runtime value is sent; the integration's result is discarded and success
            // carries no payload. The summary records the name but not the value.
            _ = _neuroBotIntegration.SetVariableValue(new SetVariableValueInput { Name = name, Value = value }).Result;
            return McpToolResponse.Ok(null);
        }, $"name={name}");

    private static bool TryParseDefinitions<T>(string raw, out List<T>? defs, out string? error)
    {
        defs = null;
        error = null;
        try
        {
            // A JSON null gives an empty list; malformed JSON or mismatched types become an
            // "Invalid JSON:" error instead of an exception.
            defs = JsonSerializer.Deserialize<List<T>>(raw, VariableJsonOptions) ?? [];
            return true;
        }
        catch (JsonException jsonEx)
        {
            error = "Invalid JSON: " + jsonEx.Message;
            return false;
        }
    }

    private static bool TryParseNames(string raw, out List<string>? names, out string? error)
    {
        names = null;
        error = null;
        try
        {
            // A JSON null gives an empty list; any non-string element raises JsonException and
            // becomes an "Invalid names JSON:" error.
            names = JsonSerializer.Deserialize<List<string>>(raw, VariableJsonOptions) ?? [];
            return true;
        }
        catch (JsonException jsonEx)
        {
            error = "Invalid names JSON: " + jsonEx.Message;
            return false;
        }
    }

    private static int CountOrZero(string raw)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(raw);
            // Returns the length of the top-level array for the summary; a non-array or
            // unparseable text gives 0, and the bare catch swallows every kind of exception.
            return doc.RootElement.ValueKind == JsonValueKind.Array ? doc.RootElement.GetArrayLength() : 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// A single funnel that hands the class logger, tool name, body and summary to McpToolInvoker.
    /// </summary>
    private McpToolResponse Invoke(string toolName, Func<McpToolResponse> action, string? parameters = null) =>
        McpToolInvoker.Invoke(_logger, toolName, action, parameters);
}
