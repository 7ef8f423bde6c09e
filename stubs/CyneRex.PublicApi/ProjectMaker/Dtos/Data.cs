// Stand-in for the maker's public-api contracts (CyneRex.PublicApi): the project's data DTOs
// (variables, lists, tables, Google Sheets, input form, shared code, assembly references), written
// from what the ProjectMaker MCP server sends and reads.
using System.Text.Json.Serialization;

namespace CyneRex.PublicApi.ProjectMaker.Dtos;

/// <summary>An item of a batch: Name says which one, NewName renames it; other null fields are left as they are.</summary>
public abstract class NamedDefinition
{
    public string Name { get; set; } = string.Empty;
    public string? NewName { get; set; }
}

/// <summary>The outcome of one item of a batch.</summary>
public class BatchItemResult
{
    public string Name { get; set; } = string.Empty;
    public bool Success { get; set; }
    public string? Error { get; set; }
}

/// <summary>Per-item outcomes of a batch.</summary>
public class BatchResult
{
    public List<BatchItemResult> Items { get; set; } = new();
}

/// <summary>A list of names.</summary>
public class NameList
{
    public List<string> Names { get; set; } = new();
}

public class VariableDefinition : NamedDefinition
{
    /// <summary>The runtime value.</summary>
    public string? Value { get; set; }
    public string? DefaultValue { get; set; }
    public string? Comment { get; set; }
    public string? Group { get; set; }
}

public class GetVariablesResult
{
    public List<VariableDefinition> Variables { get; set; } = new();
    public int TotalCount { get; set; }
}

public class AddVariablesInput
{
    public List<VariableDefinition> Variables { get; set; } = new();
}

public class UpdateVariablesInput : AddVariablesInput { }
public class RemoveVariablesInput : NameList { }
public class AddVariablesResult : BatchResult { }
public class UpdateVariablesResult : BatchResult { }
public class RemoveVariablesResult : BatchResult { }

public class GetVariableValueInput
{
    public string Name { get; set; } = string.Empty;
}

public class SetVariableValueInput : GetVariableValueInput
{
    public string? Value { get; set; }
}

public class GetVariableValueResult : SetVariableValueInput
{
    public string? DefaultValue { get; set; }
}

public class SetVariableValueResult { }

public class ListDefinition : NamedDefinition
{
    public string? Splitter { get; set; }
    public string? SplitterType { get; set; }
    public bool? BindToFile { get; set; }
    public bool? SyncWithFile { get; set; }
    public string? BindedFile { get; set; }
    public bool? LeaveBlankFile { get; set; }
    public List<string>? DefaultItems { get; set; }
}

public class GetListsResult
{
    public List<ListDefinition> Lists { get; set; } = new();
}

public class AddListsInput
{
    public List<ListDefinition>? Lists { get; set; }
}

public class UpdateListsInput : AddListsInput { }
public class RemoveListsInput : NameList { }
public class AddListsResult : BatchResult { }
public class UpdateListsResult : BatchResult { }
public class RemoveListsResult : BatchResult { }

/// <summary>A page of items: skip, then at most take.</summary>
public class GetListItemsInput : GetVariableValueInput
{
    public int Skip { get; set; }
    public int Take { get; set; }
}

public class GetListItemsResult
{
    public string Name { get; set; } = string.Empty;
    public List<string> Items { get; set; } = new();
    public int TotalCount { get; set; }
}

public class AddListItemsInput : GetVariableValueInput
{
    public string[] Items { get; set; } = Array.Empty<string>();
}

public class AddListItemsResult { }

/// <summary>A static of rows and cells; DefaultItems holds rows split by '\n', cells by ColSeparator.</summary>
public abstract class GridDefinition : NamedDefinition
{
    public string? ColSeparator { get; set; }
    public string? ColSeparatorType { get; set; }
    public string? RowSeparator { get; set; }
    public string? RowSeparatorType { get; set; }
    public bool? IsFirstRowContainsHeaders { get; set; }
    public string? DefaultItems { get; set; }
}

public class TableDefinition : GridDefinition
{
    public string? CsvSeparator { get; set; }
    public bool? BindToFile { get; set; }
    public bool? SyncWithFile { get; set; }
    public string? BindedFile { get; set; }
    public bool? UseSpecializedFormat { get; set; }
    public bool? LeaveBlankFile { get; set; }
    public bool? TryParseType { get; set; }
    public bool? IsCorrectDisplayInExcel { get; set; }
}

public class GetTablesResult
{
    public List<TableDefinition> Tables { get; set; } = new();
}

public class AddTablesInput
{
    public List<TableDefinition> Tables { get; set; } = new();
}

public class UpdateTablesInput : AddTablesInput { }
public class RemoveTablesInput : NameList { }
public class AddTablesResult : BatchResult { }
public class UpdateTablesResult : BatchResult { }
public class RemoveTablesResult : BatchResult { }

public class GetTableColumnsInput : GetVariableValueInput { }

public class GetTableColumnsResult
{
    public List<string> Columns { get; set; } = new();
    public bool HasHeaders { get; set; }
    public List<string>? ColumnHeaders { get; set; }
}

public class AddTableColumnInput : GetVariableValueInput { }

public class AddTableColumnResult
{
    public string ColumnName { get; set; } = string.Empty;
}

public class GetTableRowsInput : GetListItemsInput { }

public class GetTableRowsResult
{
    public List<string> Columns { get; set; } = new();
    public List<string[]> Rows { get; set; } = new();
    public int TotalCount { get; set; }
}

public class AddTableRowInput : GetVariableValueInput
{
    public string[] Values { get; set; } = Array.Empty<string>();
}

public class AddTableRowResult { }

public class GoogleSpreadsheetDefinition : GridDefinition
{
    public string? BindedURL { get; set; }
    public bool? SyncWithGoogle { get; set; }
    public bool? IsUseAtomicAppending { get; set; }
    public bool? IsMemorizePinnedRowsAndCols { get; set; }
}

public class GetGoogleSpreadsheetsResult
{
    public List<GoogleSpreadsheetDefinition> GoogleSpreadsheets { get; set; } = new();
}

public class AddGoogleSpreadsheetsInput
{
    public List<GoogleSpreadsheetDefinition> GoogleSpreadsheets { get; set; } = new();
}

public class UpdateGoogleSpreadsheetsInput : AddGoogleSpreadsheetsInput { }
public class RemoveGoogleSpreadsheetsInput : NameList { }
public class AddGoogleSpreadsheetsResult : BatchResult { }
public class UpdateGoogleSpreadsheetsResult : BatchResult { }
public class RemoveGoogleSpreadsheetsResult : BatchResult { }

/// <summary>Which form the project shows before a run.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<InputSettingsType>))]
public enum InputSettingsType
{
    None,
    InputSettings,
    BotUI
}

/// <summary>The kind of an input field.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<InputSettingType>))]
public enum InputSettingType
{
    Boolean,
    Select,
    Text,
    FileName,
    Number,
    Label,
    DropDown,
    Tab,
    Comment,
    DropDownMultiSelect,
    CaptchaModules,
    SmsServices,
    TranslateServices,
    Password
}

/// <summary>A field of the input form; Variable is where the entered value lands.</summary>
public class InputSettingDefinition : NamedDefinition
{
    public string? DisplayName { get; set; }
    public InputSettingType? Type { get; set; }
    public string? DefaultValue { get; set; }
    public string? Help { get; set; }
    public string? Variable { get; set; }
    public List<InputSettingValue>? Values { get; set; }
}

/// <summary>An option of a choice field: what reaches the variable, and what the user sees.</summary>
public class InputSettingValue
{
    public string Value { get; set; } = string.Empty;
    public string? Label { get; set; }
}

public class GetInputSettingsResult
{
    public List<InputSettingDefinition> Settings { get; set; } = new();
    public int TotalCount { get; set; }
    public InputSettingsType SettingsType { get; set; }
}

public class AddInputSettingsInput
{
    public List<InputSettingDefinition> Settings { get; set; } = new();
}

public class UpdateInputSettingsInput : AddInputSettingsInput { }
public class RemoveInputSettingsInput : NameList { }
public class ReorderInputSettingsInput : NameList { }
public class ReorderInputSettingsResult : NameList { }
public class AddInputSettingsResult : BatchResult { }
public class UpdateInputSettingsResult : BatchResult { }
public class RemoveInputSettingsResult : BatchResult { }
public class RemoveInputSettingsBlockInput { }

public class RemoveInputSettingsBlockResult
{
    public bool Removed { get; set; }
    public InputSettingsType SettingsType { get; set; }
}

/// <summary>The using directives and common code every CSharp cube is compiled with.</summary>
public class GetSharedCodeResult
{
    public string Usings { get; set; } = string.Empty;
    public string CommonCode { get; set; } = string.Empty;
    public bool LoadCodeFromFile { get; set; }
    public string LocalPath { get; set; } = string.Empty;
}

/// <summary>Each field that is set replaces that part; null leaves it.</summary>
public class SetSharedCodeInput
{
    public string? Usings { get; set; }
    public string? CommonCode { get; set; }
    public bool? LoadCodeFromFile { get; set; }
    public string? LocalPath { get; set; }
}

public class SetSharedCodeResult
{
    public bool BlockCreated { get; set; }
}

public class GetGacReferencesResult
{
    public List<string> References { get; set; } = new();
    public int TotalCount { get; set; }
}

public class SetGacReferencesInput
{
    public List<string> References { get; set; } = new();
}

public class SetGacReferencesResult : GetGacReferencesResult
{
    public bool BlockCreated { get; set; }
}
