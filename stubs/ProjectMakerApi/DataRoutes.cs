// Stand-in for the ProjectMaker editor api: the project's variables, lists, tables and Google Sheets
// statics, each a named store with per-item Add/Update/Remove.
using CyneRex.PublicApi.ProjectMaker.Dtos;
using Microsoft.AspNetCore.Mvc;

namespace ProjectMakerApi;

public static class DataRoutes
{
    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("projects/current/variables", (Editor editor) => new GetVariablesResult { Variables = editor.Current.Variables, TotalCount = editor.Current.Variables.Count });
        api.MapPost("projects/current/variables", (Editor editor, AddVariablesInput input) => new AddVariablesResult { Items = Add(editor.Edit().Variables, input.Variables, NewVariable) });
        api.MapPut("projects/current/variables", (Editor editor, UpdateVariablesInput input) => new UpdateVariablesResult { Items = Update(editor.Edit().Variables, input.Variables) });
        api.MapDelete("projects/current/variables", (Editor editor, [FromBody] RemoveVariablesInput input) => new RemoveVariablesResult { Items = Remove(editor.Edit().Variables, input.Names) });
        api.MapGet("projects/current/variables/{name}/value", (Editor editor, string name) =>
        {
            var variable = Named(editor.Current.Variables, name);
            return new GetVariableValueResult { Name = variable.Name, Value = variable.Value, DefaultValue = variable.DefaultValue };
        });
        api.MapPut("projects/current/variables/{name}/value", (Editor editor, string name, SetVariableValueInput input) =>
        {
            Named(editor.Current.Variables, name).Value = input.Value;
            return new SetVariableValueResult();
        });

        api.MapGet("projects/current/lists", (Editor editor) => new GetListsResult { Lists = editor.Current.Lists });
        api.MapPost("projects/current/lists", (Editor editor, AddListsInput input) => new AddListsResult { Items = Add(editor.Edit().Lists, input.Lists ?? new(), l => l) });
        api.MapPut("projects/current/lists", (Editor editor, UpdateListsInput input) => new UpdateListsResult { Items = Update(editor.Edit().Lists, input.Lists ?? new()) });
        api.MapDelete("projects/current/lists", (Editor editor, [FromBody] RemoveListsInput input) => new RemoveListsResult { Items = Remove(editor.Edit().Lists, input.Names) });
        api.MapGet("projects/current/lists/{name}/items", (Editor editor, string name, int skip, int take) =>
        {
            var items = Named(editor.Current.Lists, name).DefaultItems ?? new();
            return new GetListItemsResult { Name = name, Items = items.Skip(skip).Take(take).ToList(), TotalCount = items.Count };
        });
        api.MapPost("projects/current/lists/{name}/items", (Editor editor, string name, AddListItemsInput input) =>
        {
            var list = Named(editor.Edit().Lists, name);
            list.DefaultItems = [.. list.DefaultItems ?? new(), .. input.Items];
            return new AddListItemsResult();
        });

        api.MapGet("projects/current/tables", (Editor editor) => new GetTablesResult { Tables = editor.Current.Tables.Cast<TableDefinition>().ToList() });
        api.MapPost("projects/current/tables", (Editor editor, AddTablesInput input) => new AddTablesResult { Items = Add(editor.Edit().Tables, input.Tables, NewTable) });
        api.MapPut("projects/current/tables", (Editor editor, UpdateTablesInput input) => new UpdateTablesResult { Items = Update(editor.Edit().Tables, input.Tables, Count) });
        api.MapDelete("projects/current/tables", (Editor editor, [FromBody] RemoveTablesInput input) => new RemoveTablesResult { Items = Remove(editor.Edit().Tables, input.Names) });
        api.MapGet("projects/current/tables/{name}/columns", (Editor editor, string name) =>
        {
            var table = Named(editor.Current.Tables, name);
            var headers = table.IsFirstRowContainsHeaders == true;
            return new GetTableColumnsResult { Columns = Keys(table), HasHeaders = headers, ColumnHeaders = headers ? Pad(Rows(table).FirstOrDefault() ?? [], table.ColumnCount).ToList() : null };
        });
        api.MapPost("projects/current/tables/{name}/columns", (Editor editor, string name) =>
        {
            var table = Named(editor.Edit().Tables, name);
            table.ColumnCount++;
            return new AddTableColumnResult { ColumnName = Keys(table)[^1] };
        });
        api.MapGet("projects/current/tables/{name}/rows", (Editor editor, string name, int skip, int take) =>
        {
            var table = Named(editor.Current.Tables, name);
            var rows = Rows(table).Skip(table.IsFirstRowContainsHeaders == true ? 1 : 0).ToList();
            return new GetTableRowsResult { Columns = Keys(table), Rows = rows.Skip(skip).Take(take).Select(r => Pad(r, table.ColumnCount)).ToList(), TotalCount = rows.Count };
        });
        api.MapPost("projects/current/tables/{name}/rows", (Editor editor, string name, AddTableRowInput input) =>
        {
            var table = Named(editor.Edit().Tables, name);
            table.ColumnCount = Math.Max(table.ColumnCount, input.Values.Length);
            var row = string.Join(table.ColSeparator ?? ";", Pad(input.Values, table.ColumnCount));
            table.DefaultItems = string.IsNullOrEmpty(table.DefaultItems) ? row : table.DefaultItems + "\n" + row;
            return new AddTableRowResult();
        });

        api.MapGet("projects/current/google-spreadsheets", (Editor editor) => new GetGoogleSpreadsheetsResult { GoogleSpreadsheets = editor.Current.GoogleSpreadsheets });
        api.MapPost("projects/current/google-spreadsheets", (Editor editor, AddGoogleSpreadsheetsInput input) => new AddGoogleSpreadsheetsResult { Items = Add(editor.Edit().GoogleSpreadsheets, input.GoogleSpreadsheets, s => s) });
        api.MapPut("projects/current/google-spreadsheets", (Editor editor, UpdateGoogleSpreadsheetsInput input) => new UpdateGoogleSpreadsheetsResult { Items = Update(editor.Edit().GoogleSpreadsheets, input.GoogleSpreadsheets) });
        api.MapDelete("projects/current/google-spreadsheets", (Editor editor, [FromBody] RemoveGoogleSpreadsheetsInput input) => new RemoveGoogleSpreadsheetsResult { Items = Remove(editor.Edit().GoogleSpreadsheets, input.Names) });
    }

    public static T Named<T>(List<T> store, string? name) where T : NamedDefinition
        => store.FirstOrDefault(x => x.Name == name) ?? throw ApiException.NotFound($"No {typeof(T).Name.Replace("Definition", "").Replace("Data", "").ToLowerInvariant()} '{name}'.");

    public static VariableDefinition NewVariable(VariableDefinition variable)
    {
        variable.Group ??= "UserDefined";
        variable.Value ??= variable.DefaultValue;
        return variable;
    }

    /// <summary>One outcome per item: a failure on one item leaves the others to go through.</summary>
    public static List<BatchItemResult> Each<T>(IEnumerable<T> items, Func<T, string> name, Action<T> apply)
        => items.Select(item =>
        {
            try
            {
                apply(item);
                return new BatchItemResult { Name = name(item), Success = true };
            }
            catch (ApiException ex)
            {
                return new BatchItemResult { Name = name(item), Error = ex.Message };
            }
        }).ToList();

    public static List<BatchItemResult> Add<TStored, TInput>(List<TStored> store, IEnumerable<TInput> items, Func<TInput, TStored> create)
        where TStored : TInput where TInput : NamedDefinition
        => Each(items, i => i.Name, item =>
        {
            if (string.IsNullOrWhiteSpace(item.Name))
                throw ApiException.Invalid("A name is required.");
            if (store.Any(x => x.Name == item.Name))
                throw ApiException.Invalid($"'{item.Name}' already exists.");
            item.NewName = null;
            store.Add(create(item));
        });

    /// <summary>Patches only the fields sent; NewName renames.</summary>
    public static List<BatchItemResult> Update<TStored, TInput>(List<TStored> store, IEnumerable<TInput> patches, Action<TStored>? after = null)
        where TStored : TInput where TInput : NamedDefinition
        => Each(patches, p => p.Name, patch =>
        {
            var target = Named(store, patch.Name);
            if (!string.IsNullOrEmpty(patch.NewName) && patch.NewName != patch.Name && store.Any(x => x.Name == patch.NewName))
                throw ApiException.Invalid($"'{patch.NewName}' already exists.");
            Patch(target, patch);
            target.Name = string.IsNullOrEmpty(patch.NewName) ? target.Name : patch.NewName;
            after?.Invoke(target);
        });

    /// <summary>Copies the fields that are set, all but the name.</summary>
    public static void Patch<T>(T target, T patch) where T : NamedDefinition
    {
        foreach (var property in typeof(T).GetProperties().Where(p => p.CanWrite && p.Name is not (nameof(NamedDefinition.Name) or nameof(NamedDefinition.NewName))))
            if (property.GetValue(patch) is { } value)
                property.SetValue(target, value);
    }

    public static List<BatchItemResult> Remove<T>(List<T> store, IEnumerable<string> names) where T : NamedDefinition
        => Each(names, n => n, name => store.Remove(Named(store, name)));

    private static TableData NewTable(TableDefinition definition)
    {
        var table = new TableData { Name = definition.Name };
        Patch(table, definition);
        Count(table);
        return table;
    }

    /// <summary>Rows split on '\n', cells on the table's ColSeparator (';' when none is set).</summary>
    private static List<string[]> Rows(TableData table)
        => string.IsNullOrEmpty(table.DefaultItems) ? new()
            : table.DefaultItems.Split('\n').Select(r => r.TrimEnd('\r').Split(table.ColSeparator ?? ";")).ToList();

    private static void Count(TableData table) => table.ColumnCount = Math.Max(table.ColumnCount, Rows(table).Select(r => r.Length).DefaultIfEmpty(0).Max());

    private static string[] Pad(string[] cells, int count) => [.. cells, .. Enumerable.Repeat(string.Empty, Math.Max(0, count - cells.Length))];

    /// <summary>Excel-style column keys: A, B, … Z, AA, AB, …</summary>
    private static List<string> Keys(TableData table) => Enumerable.Range(0, table.ColumnCount).Select(Key).ToList();

    private static string Key(int index) => index < 26 ? ((char)('A' + index)).ToString() : Key(index / 26 - 1) + (char)('A' + index % 26);
}
