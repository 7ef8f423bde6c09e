/*
 * Exposes the current project's tables as MCP server tools. Each tool is a thin wrapper: it parses
 * its JSON arguments, calls the matching method on the injected integration, blocks on the task's
 * Result and wraps the outcome in an McpToolResponse. Every tool body runs as a lambda handed to
 * Invoke, together with a short parameter summary string. Batch tools first turn their JsonElement
 * argument into raw JSON text, so the same text feeds both the parser inside the lambda and the
 * element count in the summary. Table definitions take their own parsing path, which turns a 2-D
 * defaultItems array into the engine's flat string before the rest of each object is deserialised.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using CyneRex.AI.MCP.ProjectMaker.DTOs;
using CyneRex.PublicApi.ProjectMaker;
using CyneRex.PublicApi.ProjectMaker.Dtos;

namespace CyneRex.AI.MCP.ProjectMaker.Tools;

/// <summary>
/// The constructor parameters are captured into fields, and apart from the static serializer
/// options the class holds no other state, so tool calls share nothing beyond what the integration
/// keeps.
/// </summary>
public class TableTools(INeuroBotIntegration neuroBotIntegration, ILogger<TableTools> logger)
{
    private readonly INeuroBotIntegration _neuroBotIntegration = neuroBotIntegration;
    private readonly ILogger<TableTools> _logger = logger;
    /// <summary>
    /// Web defaults match property names without regard to case and use camelCase, so keys like
    /// "name" or "colSeparator" bind to the DTO's properties; TryGetPropertyIgnoreCase and
    /// StripDefaultItems match case-insensitively by hand to line up with this.
    /// </summary>
    private static readonly JsonSerializerOptions TableJsonOptions = new(JsonSerializerDefaults.Web);

    [McpServerTool]
    [Description("Returns every table in the current project together with its full settings (ColSeparator, RowSeparator, CsvSeparator, IsFirstRowContainsHeaders, BindToFile/SyncWithFile/BindedFile, UseSpecializedFormat, LeaveBlankFile, TryParseType, IsCorrectDisplayInExcel, DefaultItems). Read this BEFORE writing OwnCode|CSharp that touches tables — values are accessed in C# as `project.Tables[\"Name\"]` and per-table settings (ColSeparator, RowSeparator, CsvSeparator) live on the table object. There is NO `project.Separator` property.")]
    public McpToolResponse GetTables() =>
        Invoke(nameof(GetTables), () =>
        {
            // Blocks until the integration answers; only the Tables member is exposed, wrapped in
            // an anonymous object.
            GetTablesResult result = _neuroBotIntegration.GetTables().Result;
            return McpToolResponse.Ok(new { result.Tables });
        });

    [McpServerTool]
    [Description("Adds one or more tables in a single batch. CANONICAL way to seed a table with both columns and headers: pass `defaultItems` as a 2-D array where the FIRST row is the header names and `isFirstRowContainsHeaders=true`. Tables created this way already have all columns AND headers in one call — no need for follow-up AddTableColumn / AddTableRow. Other fields are optional (Name required; ColSeparator, ColSeparatorType, RowSeparator, RowSeparatorType, CsvSeparator, BindToFile, SyncWithFile, BindedFile, UseSpecializedFormat, LeaveBlankFile, TryParseType, IsCorrectDisplayInExcel). Per-item outcomes come back in 'items'.")]
    public McpToolResponse AddTables(
        [Description("JSON array of TableDefinition. To create a table with headers in one call: '[{\"name\":\"Products\",\"colSeparator\":\";\",\"isFirstRowContainsHeaders\":true,\"defaultItems\":[[\"Title\",\"Price\",\"Url\"]]}]'. defaultItems accepts a 2-D array of strings (rows × cells); the MCP layer flattens it to the engine's string format using the table's separators.")]
        JsonElement tables)
    {
        // Converted before Invoke so the text is available both to the lambda and to the count
        // summary, which is built as an argument and therefore evaluated before the lambda runs.
        string tablesJson = McpToolInvoker.AsRawJson(tables);
        return Invoke(nameof(AddTables), () =>
        {
            // A parse failure is returned as a failed response rather than thrown, so the
            // integration is never called with a partial list.
            if (!TryParseTableDefinitions(tablesJson, out List<TableDefinition>? defs, out string? parseError))
            {
                return McpToolResponse.Fail(parseError!);
            }

            // By this point each definition's defaultItems is already a flat string; per-item
            // success or failure is decided by the integration and passed back as Items.
            AddTablesResult result = _neuroBotIntegration.AddTables(new AddTablesInput { Tables = defs! }).Result;
            return McpToolResponse.Ok(new { result.Items });
        }, $"count={CountOrZero(tablesJson)}");
    }

    [McpServerTool]
    [Description("Updates one or more tables in a single batch. Same DTO as AddTables: Name identifies the target; supply NewName to rename; any other field is optional and null means 'do not change'. Renaming updates references throughout the project.")]
    public McpToolResponse UpdateTables(
        [Description("JSON array of TableDefinition. Set 'newName' to rename. Other fields are optional patches.")]
        JsonElement tables)
    {
        string tablesJson = McpToolInvoker.AsRawJson(tables);
        return Invoke(nameof(UpdateTables), () =>
        {
            if (!TryParseTableDefinitions(tablesJson, out List<TableDefinition>? defs, out string? parseError))
            {
                return McpToolResponse.Fail(parseError!);
            }

            // Uses the same defaultItems flattening as AddTables; fields absent or null in the
            // JSON stay null in the DTOs handed to the integration.
            UpdateTablesResult result = _neuroBotIntegration.UpdateTables(new UpdateTablesInput { Tables = defs! }).Result;
            return McpToolResponse.Ok(new { result.Items });
        }, $"count={CountOrZero(tablesJson)}");
    }

    [McpServerTool]
    [Description("Removes one or more tables. Pass a JSON array of names. Per-item outcomes come back in 'items'.")]
    public McpToolResponse RemoveTables(
        [Description("JSON array of table names, e.g. '[\"Products\",\"Orders\"]'")]
        JsonElement names)
    {
        string namesJson = McpToolInvoker.AsRawJson(names);
        return Invoke(nameof(RemoveTables), () =>
        {
            // A JSON null parses to an empty list, which is still sent to the integration.
            if (!TryParseNames(namesJson, out List<string>? parsedNames, out string? parseError))
            {
                return McpToolResponse.Fail(parseError!);
            }

            RemoveTablesResult result = _neuroBotIntegration.RemoveTables(new RemoveTablesInput { Names = parsedNames! }).Result;
            return McpToolResponse.Ok(new { result.Items });
        }, $"count={CountOrZero(namesJson)}");
    }

    [McpServerTool]
    [Description("Gets the columns of a table. Returns column keys (A, B, C...), whether the first row contains headers, and the header values if applicable.")]
    public McpToolResponse GetTableColumns([Description("Name of the table")] string name) =>
        Invoke(nameof(GetTableColumns), () =>
        {
            GetTableColumnsResult result = _neuroBotIntegration.GetTableColumns(new GetTableColumnsInput { Name = name }).Result;
            // HasHeaders and ColumnHeaders are passed through as the integration reports them; no
            // header logic runs here.
            return McpToolResponse.Ok(new { result.Columns, result.HasHeaders, result.ColumnHeaders });
        }, $"name={name}");

    [McpServerTool]
    [Description("Appends a single empty column to an existing table; the new column gets the next Excel-style key (A, B, C...). Columns have no name field — when `IsFirstRowContainsHeaders=true` the header text is the value at row 0 / column N. Prefer creating tables with `AddTables` + `defaultItems` (one call seeds columns AND headers) over calling this N times.")]
    public McpToolResponse AddTableColumn(
        [Description("Name of the table to append a column to.")] string name) =>
        Invoke(nameof(AddTableColumn), () =>
        {
            AddTableColumnResult result = _neuroBotIntegration.AddTableColumn(new AddTableColumnInput { Name = name }).Result;
            // Only the key the integration assigned to the new column is returned.
            return McpToolResponse.Ok(new { result.ColumnName });
        }, $"name={name}");

    [McpServerTool]
    [Description("Gets rows of a table. Returns up to 'take' rows starting from 'skip'. Each row is an array of cell values ordered by column (A, B, C...). Use totalCount in the response to determine if more pages exist.")]
    public McpToolResponse GetTableRows(
        [Description("Name of the table")] string name,
        [Description("Number of rows to skip for pagination. Default is 0.")] int skip = 0,
        [Description("Maximum number of rows to return. Default is 1000.")] int take = 1000) =>
        Invoke(nameof(GetTableRows), () =>
        {
            // skip and take pass through unchanged; nothing here checks their range, so negative
            // or zero values reach the integration as given.
            GetTableRowsResult result = _neuroBotIntegration.GetTableRows(new GetTableRowsInput { Name = name, Skip = skip, Take = take }).Result;
            return McpToolResponse.Ok(new { result.Columns, result.Rows, result.TotalCount });
        }, $"name={name}, skip={skip}, take={take}");

    [McpServerTool]
    [Description("Appends a single row to a table. Values map to columns A, B, C... in order; missing values default to empty string. NOT for setting headers on a brand-new table — use `AddTables` with `defaultItems` for that.")]
    public McpToolResponse AddTableRow(
        [Description("Name of the table")] string name,
        [Description("JSON array of cell values for the new row ordered by column (A, B, C...), e.g. '[\"val1\", \"val2\"]'")]
        JsonElement values)
    {
        string valuesJson = McpToolInvoker.AsRawJson(values);
        return Invoke(nameof(AddTableRow), () =>
        {
            string[] cellValues;
            try
            {
                // Uses default serializer options, not TableJsonOptions. A JSON null becomes an
                // empty row, and a non-string element such as a number raises JsonException and
                // produces a failed response.
                cellValues = JsonSerializer.Deserialize<string[]>(valuesJson) ?? [];
            }
            catch (JsonException jsonEx)
            {
                return McpToolResponse.Fail("Invalid values JSON: " + jsonEx.Message);
            }

            // The integration's result is discarded, and success is reported with an empty
            // payload.
            _ = _neuroBotIntegration.AddTableRow(new AddTableRowInput { Name = name, Values = cellValues }).Result;
            return McpToolResponse.Ok(null);
        }, $"name={name}");
    }

    private static bool TryParseDefinitions<T>(string raw, out List<T>? defs, out string? error)
    {
        defs = null;
        error = null;
        try
        {
            // A JSON null yields an empty list; a malformed or mismatched payload becomes an
            // "Invalid JSON:" error instead of an exception.
            defs = JsonSerializer.Deserialize<List<T>>(raw, TableJsonOptions) ?? [];
            return true;
        }
        catch (JsonException jsonEx)
        {
            error = "Invalid JSON: " + jsonEx.Message;
            return false;
        }
    }

    /// <summary>
    /// Walks the array element by element: reads <c>defaultItems</c> as
    /// <c>JsonElement</c>, flattens it if it is an array, deserialises the rest of the
    /// element without it and then puts the flattened string in its place.
    /// </summary>
    private static bool TryParseTableDefinitions(string raw, out List<TableDefinition>? defs, out string? error)
    {
        defs = null;
        error = null;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(raw);
            // A top-level object or scalar is rejected with its own message rather than a
            // JsonException.
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
            {
                error = "Expected a JSON array of TableDefinition objects.";
                return false;
            }

            List<TableDefinition> parsed = [];
            foreach (JsonElement element in doc.RootElement.EnumerateArray())
            {
                string? flatItems = null;
                if (element.ValueKind == JsonValueKind.Object &&
                    TryGetPropertyIgnoreCase(element, "defaultItems", out JsonElement defaultItemsEl))
                {
                    if (defaultItemsEl.ValueKind == JsonValueKind.Array)
                    {
                        // The separator comes only from this element's own colSeparator, and only
                        // when that value is a JSON string; an absent or non-string value falls
                        // back to ";". Rows are joined by \n whatever rowSeparator says.
                        string? colSeparator = TryGetPropertyIgnoreCase(element, "colSeparator", out JsonElement colSep)
                            && colSep.ValueKind == JsonValueKind.String
                                ? colSep.GetString()
                                : ";";
                        flatItems = FlattenMatrix(defaultItemsEl, colSeparator ?? ";");
                    }
                    else if (defaultItemsEl.ValueKind == JsonValueKind.String)
                    {
                        // A string defaultItems is taken as it is. Any other kind (null, number,
                        // object) leaves flatItems null, so DefaultItems keeps whatever
                        // deserialising the stripped object gives it.
                        flatItems = defaultItemsEl.GetString();
                    }
                }

                // Strip defaultItems from the element and deserialise the rest cleanly.
                using JsonDocument withoutDefaultItems = JsonDocument.Parse(StripDefaultItems(element));
                // DefaultItems is assigned a string below, so deserialising an element that still
                // held an array there would fail; the property is stripped first to avoid that.
                TableDefinition? single = JsonSerializer.Deserialize<TableDefinition>(
                    withoutDefaultItems.RootElement.GetRawText(), TableJsonOptions);
                if (single is null) continue;

                // An empty matrix flattens to "" rather than null, so it still overwrites
                // DefaultItems.
                if (flatItems is not null)
                {
                    single.DefaultItems = flatItems;
                }

                parsed.Add(single);
            }

            defs = parsed;
            return true;
        }
        catch (JsonException jsonEx)
        {
            error = "Invalid JSON: " + jsonEx.Message;
            return false;
        }
    }

    /// <summary>
    /// Flattens a 2-D JSON matrix into the engine's <c>defaultItems</c> string format
    /// (rows joined by <c>\n</c>, cells within a row joined by <c>colSeparator</c>).
    /// </summary>
    private static string FlattenMatrix(JsonElement matrix, string colSeparator)
    {
        StringBuilder sb = new();
        bool firstRow = true;
        foreach (JsonElement rowEl in matrix.EnumerateArray())
        {
            // A newline goes before every row but the first, so the result has no trailing
            // newline. A row that is neither an array nor a string still gets its newline and adds
            // an empty line: [["a"],5,["b"]] gives "a\n\nb".
            if (!firstRow) sb.Append('\n');
            firstRow = false;

            if (rowEl.ValueKind == JsonValueKind.Array)
            {
                bool firstCell = true;
                foreach (JsonElement cell in rowEl.EnumerateArray())
                {
                    if (!firstCell) sb.Append(colSeparator);
                    firstCell = false;
                    // String cells are written without quotes via GetString, while other kinds use
                    // ToString, so the number 2 is written as 2. With ";",
                    // [["Title","Price"],["Pen",2]] gives "Title;Price\nPen;2".
                    sb.Append(cell.ValueKind == JsonValueKind.String
                        ? cell.GetString()
                        : cell.ToString());
                }
            }
            else if (rowEl.ValueKind == JsonValueKind.String)
            {
                sb.Append(rowEl.GetString());
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Re-serialises a JSON object while dropping the <c>defaultItems</c> property —
    /// lets us deserialise the rest of the DTO cleanly and patch in the flattened
    /// string version afterwards.
    /// </summary>
    private static string StripDefaultItems(JsonElement obj)
    {
        using MemoryStream ms = new();
        // The writer sits in its own using block so that it is disposed, flushing its buffered
        // output into the stream, before ms.ToArray reads the bytes.
        using (Utf8JsonWriter writer = new(ms))
        {
            writer.WriteStartObject();
            foreach (JsonProperty prop in obj.EnumerateObject())
            {
                // Every property whose name matches case-insensitively is dropped, duplicates
                // included.
                if (string.Equals(prop.Name, "defaultItems", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // WriteTo copies each remaining name and value as they are, so the other fields
                // reach the deserializer unchanged.
                prop.WriteTo(writer);
            }
            writer.WriteEndObject();
        }
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>
    /// <see cref="JsonElement.TryGetProperty(string, out JsonElement)"/> without regard to case,
    /// as <see cref="TableJsonOptions"/> reads the rest of the DTO.
    /// </summary>
    private static bool TryGetPropertyIgnoreCase(JsonElement obj, string name, out JsonElement value)
    {
        // Scans the properties in document order, so if several names differ only in case, the
        // first one wins.
        foreach (JsonProperty prop in obj.EnumerateObject())
        {
            if (string.Equals(prop.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = prop.Value;
                return true;
            }
        }
        value = default;
        return false;
    }

    private static bool TryParseNames(string raw, out List<string>? names, out string? error)
    {
        names = null;
        error = null;
        try
        {
            // A JSON null gives an empty list; a non-string element raises JsonException and
            // becomes an "Invalid names JSON:" error.
            names = JsonSerializer.Deserialize<List<string>>(raw, TableJsonOptions) ?? [];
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
            // Parses the text a second time just for the summary; the bare catch makes any
            // failure, not only JsonException, yield 0.
            return doc.RootElement.ValueKind == JsonValueKind.Array ? doc.RootElement.GetArrayLength() : 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Every tool funnels through here, so the class logger, tool name, body and summary reach
    /// McpToolInvoker together.
    /// </summary>
    private McpToolResponse Invoke(string toolName, Func<McpToolResponse> action, string? parameters = null) =>
        McpToolInvoker.Invoke(_logger, toolName, action, parameters);
}
