/*
 * Exposes the project's lists as MCP tools: reading list settings, adding, updating and removing
 * lists in batches, and reading or appending list items. Tools that take structured arguments
 * receive a JsonElement and turn it into raw JSON text with McpToolInvoker.AsRawJson before the
 * body runs. They parse that text and send the parsed objects to INeuroBotIntegration, blocking on
 * Result. Batch calls return the integration's per-item outcomes unchanged under 'items'. Every
 * body runs through Invoke, so parse errors come back as Fail responses, and thrown exceptions are
 * logged and converted by McpToolInvoker.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using CyneRex.AI.MCP.ProjectMaker.DTOs;
using CyneRex.AI.MCP.ProjectMaker.Services;
using CyneRex.PublicApi.ProjectMaker;
using CyneRex.PublicApi.ProjectMaker.Dtos;

namespace CyneRex.AI.MCP.ProjectMaker.Tools;

public class ListTools
{
    private readonly INeuroBotIntegration _neuroBotIntegration;
    private readonly ILogger<ListTools> _logger;

    /// <summary>
    /// Shared Web-default options (camel-case, case-insensitive names) are reused by every
    /// definition and name parse. Reusing one instance lets System.Text.Json keep its type metadata
    /// cache instead of rebuilding it on each call.
    /// </summary>
    private static readonly JsonSerializerOptions ListJsonOptions =
        new(JsonSerializerDefaults.Web);

    public ListTools(INeuroBotIntegration neuroBotIntegration, ILogger<ListTools> logger)
    {
        _neuroBotIntegration = neuroBotIntegration;
        _logger = logger;
    }

    [McpServerTool]
    [Description(
        "Returns every list in the current project together with its full settings " +
        "(Splitter, SplitterType, BindToFile/SyncWithFile/BindedFile, LeaveBlankFile, DefaultItems). " +
        "Read this BEFORE writing OwnCode|CSharp that touches lists — values are accessed in C# as " +
        "`project.Lists[\"Name\"]` and the list-level settings (e.g. Splitter) live on each list, not on `project`.")]
    public McpToolResponse GetLists()
        => Invoke("GetLists", () =>
        {
            var result = _neuroBotIntegration.GetLists().Result;
            return McpToolResponse.Ok(new { lists = result.Lists });
        });

    [McpServerTool]
    [Description(
        "Adds one or more lists to the current project in a single batch. The 'lists' argument is a JSON array of " +
        "ListDefinition objects (Name is required; Splitter, SplitterType, BindToFile, SyncWithFile, BindedFile, " +
        "LeaveBlankFile, DefaultItems are optional). Items are processed independently — a failure on one does " +
        "not abort the rest; per-item outcomes come back in 'items'.")]
    public McpToolResponse AddLists(
        [Description("JSON array of ListDefinition, e.g. '[{\"name\":\"Names\"},{\"name\":\"Prices\",\"splitter\":\";\",\"splitterType\":\"Text\"}]'")]
        JsonElement lists)
    {
        // Converted outside the lambda so the same text feeds both the parse and the count in the
        // log parameters. A JSON string argument is unwrapped to its content, so a caller may send
        // the array itself or a string holding it.
        var listsJson = McpToolInvoker.AsRawJson(lists);
        return Invoke("AddLists", () =>
        {
            // An omitted argument becomes an empty string, which Deserialize rejects with a
            // JsonException, so the call returns a failure. The text 'null' instead parses to an
            // empty list, and an empty batch is sent.
            if (!TryParseDefinitions<ListDefinition>(listsJson, out var defs, out var err))
                return McpToolResponse.Fail(err!);

            var result = _neuroBotIntegration.AddLists(new AddListsInput { Lists = defs }).Result;
            return McpToolResponse.Ok(new { items = result.Items });
        }, $"count={CountOrZero(listsJson)}");
    }

    [McpServerTool]
    [Description(
        "Updates one or more existing lists in a single batch. Same DTO as AddLists: Name identifies the target list; " +
        "supply NewName to rename; any other field is optional and null means 'do not change'. Renaming updates " +
        "references throughout the project.")]
    public McpToolResponse UpdateLists(
        [Description("JSON array of ListDefinition. Set 'newName' to rename. Other fields are optional patches.")]
        JsonElement lists)
    {
        var listsJson = McpToolInvoker.AsRawJson(lists);
        return Invoke("UpdateLists", () =>
        {
            // Same parsing as AddLists. Fields that are null or absent in the JSON stay null in
            // each ListDefinition.
            if (!TryParseDefinitions<ListDefinition>(listsJson, out var defs, out var err))
                return McpToolResponse.Fail(err!);

            var result = _neuroBotIntegration.UpdateLists(new UpdateListsInput { Lists = defs }).Result;
            return McpToolResponse.Ok(new { items = result.Items });
        }, $"count={CountOrZero(listsJson)}");
    }

    [McpServerTool]
    [Description("Removes one or more lists from the current project. Pass a JSON array of names. Per-item outcomes come back in 'items'.")]
    public McpToolResponse RemoveLists(
        [Description("JSON array of list names, e.g. '[\"Names\",\"Prices\"]'")]
        JsonElement names)
    {
        var namesJson = McpToolInvoker.AsRawJson(names);
        return Invoke("RemoveLists", () =>
        {
            // Every name must be a JSON string. An array such as '[1]' raises JsonException and
            // fails the whole call before the integration is reached.
            if (!TryParseNames(namesJson, out var nameList, out var err))
                return McpToolResponse.Fail(err!);

            var result = _neuroBotIntegration.RemoveLists(new RemoveListsInput { Names = nameList }).Result;
            return McpToolResponse.Ok(new { items = result.Items });
        }, $"count={CountOrZero(namesJson)}");
    }

    [McpServerTool]
    [Description(
        "Gets the current items of a list — this is the LIVE runtime state. After cubes like HtmlElement|ParsePage, " +
        "List|Add or OwnCode|CSharp run via ExecuteAction, the items they appended are returned here. Before any " +
        "execution the list contains its project-level default items (the same ones AddListItems writes to). " +
        "Returns up to 'take' items starting from 'skip'; consult totalCount for paging.")]
    public McpToolResponse GetListItems(
        [Description("Name of the list")] string name,
        [Description("Number of items to skip for pagination. Default is 0.")] int skip = 0,
        [Description("Maximum number of items to return. Default is 1000.")] int take = 1000)
        => Invoke("GetListItems", () =>
        {
            // Skip and take are forwarded without range checks, so negative or zero values reach
            // the integration as given.
            var result = _neuroBotIntegration.GetListItems(new GetListItemsInput
            {
                Name = name,
                Skip = skip,
                Take = take
            }).Result;
            // The reply echoes the list name from the result and pairs the page of items with
            // totalCount, which the caller uses to choose the next skip.
            return McpToolResponse.Ok(new
            {
                name = result.Name,
                items = result.Items,
                totalCount = result.TotalCount
            });
        }, $"name={name}, skip={skip}, take={take}");

    [McpServerTool]
    [Description("Adds items to an existing list in the current project. Appends to any items already in the list.")]
    public McpToolResponse AddListItems(
        [Description("Name of the list")] string name,
        [Description("JSON array of items to add to the list, e.g. '[\"item1\", \"item2\"]'")] JsonElement items)
    {
        var itemsJson = McpToolInvoker.AsRawJson(items);
        return Invoke("AddListItems", () =>
        {
            string[] itemsArray;
            try
            {
                // Uses default options rather than ListJsonOptions, which makes no difference for
                // a plain string array. Any non-string element, such as a number, makes this
                // throw, and 'null' becomes an empty array.
                itemsArray = JsonSerializer.Deserialize<string[]>(itemsJson) ?? System.Array.Empty<string>();
            }
            catch (System.Text.Json.JsonException ex)
            {
                return McpToolResponse.Fail("Invalid items JSON: " + ex.Message);
            }
            // The reply is discarded, but Result still waits for completion and rethrows any
            // failure into Invoke. On success the response carries no body.
            _ = _neuroBotIntegration.AddListItems(new AddListItemsInput
            {
                Name = name,
                Items = itemsArray
            }).Result;
            return McpToolResponse.Ok();
        }, "name=" + name);
    }

    /// <summary>
    /// Returns false only for malformed JSON, with a message prefixed 'Invalid JSON'. Valid JSON
    /// null yields an empty list and true, unlike McpToolArguments.TryParseStringArray, which
    /// rejects null.
    /// </summary>
    private static bool TryParseDefinitions<T>(string raw, out List<T>? defs, out string? error)
    {
        defs = null;
        error = null;
        try
        {
            defs = JsonSerializer.Deserialize<List<T>>(raw, ListJsonOptions) ?? new List<T>();
            return true;
        }
        catch (JsonException ex)
        {
            error = "Invalid JSON: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Same contract as TryParseDefinitions, but for a list of strings, with an error prefixed
    /// 'Invalid names JSON'.
    /// </summary>
    private static bool TryParseNames(string raw, out List<string>? names, out string? error)
    {
        names = null;
        error = null;
        try
        {
            names = JsonSerializer.Deserialize<List<string>>(raw, ListJsonOptions) ?? new List<string>();
            return true;
        }
        catch (JsonException ex)
        {
            error = "Invalid names JSON: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Log-only count of top-level array entries, and it never throws. For example, '["a","b"]'
    /// gives 2, while an object, a bare string or unparsable text gives 0.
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
    /// Hands each body to McpToolInvoker with this class's logger.
    /// </summary>
    private McpToolResponse Invoke(string toolName, System.Func<McpToolResponse> action, string? parameters = null)
        => McpToolInvoker.Invoke(_logger, toolName, action, parameters);
}
