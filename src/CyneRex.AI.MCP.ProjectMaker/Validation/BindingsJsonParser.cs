/*
 * Converts the flat JSON that MCP tools receive as a string into a BindingsInput, then into the
 * IBindingPayload the codec consumes. Call Parse first and pass its result to ToPayload. Top-level
 * strings, numbers, booleans and nulls become scalars, and arrays of objects become rows of string
 * cells. Anything deeper than one level of rows is dropped.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using CyneRex.PublicApi.ProjectMaker.Dtos;
using CyneRex.TemplateManipulator.Schema.Validation;

namespace CyneRex.AI.MCP.ProjectMaker.Validation;

/// <summary>
/// Parses the flat-JSON bindings payload sent by MCP clients into a BindingsInput DTO.
/// MCP tools receive primitives, not typed input objects, so this parser exists to bridge
/// the JSON wire format to the <c>Dictionary&lt;string, IBindingPayload&gt;</c> the
/// codec expects.
/// </summary>
internal static class BindingsJsonParser
{
    /// <summary>Parses a flat-JSON bindings payload into a <see cref="BindingsInput"/> DTO.</summary>
    public static BindingsInput Parse(string json, string discriminator)
    {
        var input = new BindingsInput
        {
            Discriminator = discriminator,
            Scalars = new Dictionary<string, string>(),
            NestedArrays = new Dictionary<string, IList<IDictionary<string, string>>>(),
        };

        // An empty string or a literal "{}" skips parsing entirely. Malformed JSON still reaches
        // JsonDocument.Parse and throws JsonException there.
        if (string.IsNullOrEmpty(json) || json == "{}")
            return input;

        using var doc = JsonDocument.Parse(json);
        // A root that is not an object, such as an array or a bare string, silently yields the
        // empty input rather than an error.
        if (doc.RootElement.ValueKind != JsonValueKind.Object)
            return input;

        // Null and empty values are kept as empty strings: empty is a value, not an omission.
        foreach (var prop in doc.RootElement.EnumerateObject())
        {
            // Object-valued properties have no case here, so they are dropped. Because the indexer
            // assigns rather than adds, a repeated property name keeps its last value.
            switch (prop.Value.ValueKind)
            {
                case JsonValueKind.String:
                    input.Scalars[prop.Name] = prop.Value.GetString() ?? string.Empty;
                    break;
                case JsonValueKind.Number:
                case JsonValueKind.True:
                case JsonValueKind.False:
                    // Numbers keep their raw JSON text, so 1.50 stays "1.50" and is not normalised
                    // to "1.5".
                    input.Scalars[prop.Name] = prop.Value.ToString();
                    break;

                case JsonValueKind.Null:
                    input.Scalars[prop.Name] = string.Empty;
                    break;

                case JsonValueKind.Array:
                    var rows = new List<IDictionary<string, string>>();
                    foreach (var row in prop.Value.EnumerateArray())
                    {
                        // Array entries that are not objects are skipped, and inside each row any
                        // cell holding an object or array is dropped.
                        if (row.ValueKind != JsonValueKind.Object) continue;
                        var dict = new Dictionary<string, string>();
                        foreach (var cell in row.EnumerateObject())
                        {
                            if (cell.Value.ValueKind == JsonValueKind.String)
                                dict[cell.Name] = cell.Value.GetString() ?? string.Empty;
                            else if (cell.Value.ValueKind == JsonValueKind.Number ||
                                     cell.Value.ValueKind == JsonValueKind.True ||
                                     cell.Value.ValueKind == JsonValueKind.False)
                                dict[cell.Name] = cell.Value.ToString();
                            else if (cell.Value.ValueKind == JsonValueKind.Null)
                                dict[cell.Name] = string.Empty;
                        }
                        // A row is added even when it ends up with no cells, so an entry like {}
                        // still counts as a row.
                        rows.Add(dict);
                    }
                    input.NestedArrays[prop.Name] = rows;
                    break;
            }
        }

        return input;
    }

    /// <summary>Converts a parsed BindingsInput DTO into the IBindingPayload the codec consumes.</summary>
    public static IBindingPayload ToPayload(BindingsInput input)
    {
        // A null input maps to the shared empty payload instead of throwing.
        if (input is null)
            return DictionaryBindingPayload.Empty;

        // The values are copied into fresh dictionaries, so the payload shares no collections with
        // the DTO.
        var scalars = new Dictionary<string, string>();
        if (input.Scalars is not null)
            foreach (var kv in input.Scalars)
                scalars[kv.Key] = kv.Value;

        var nested = new Dictionary<string, IReadOnlyList<IBindingPayload>>();
        if (input.NestedArrays is not null)
        {
            foreach (var kv in input.NestedArrays)
            {
                // A null row list produces an empty list, not a missing key.
                var rows = new List<IBindingPayload>(kv.Value?.Count ?? 0);
                if (kv.Value is not null)
                    foreach (var row in kv.Value)
                    {
                        var d = new Dictionary<string, string>();
                        // A null row becomes an empty payload, so the positions of the rows after
                        // it do not shift.
                        if (row is not null)
                            foreach (var c in row)
                                d[c.Key] = c.Value;
                        // Rows are built with a null nested map, which limits nesting to a single
                        // level of rows.
                        rows.Add(new DictionaryBindingPayload(d, null));
                    }
                nested[kv.Key] = rows;
            }
        }

        return new DictionaryBindingPayload(scalars, nested);
    }
}
