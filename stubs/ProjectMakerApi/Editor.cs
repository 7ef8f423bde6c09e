// Stand-in for the ProjectMaker editor api: the editor's state, the one project it has open.
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using CyneRex.PublicApi.ProjectMaker.Dtos;

namespace ProjectMakerApi;

/// <summary>A failure the api answers with a status code and an ApiError body.</summary>
public sealed class ApiException(int status, string error, string message) : Exception(message)
{
    public int Status => status;

    public string Error => error;

    public static ApiException NotFound(string message) => new(404, "not_found", message);

    public static ApiException Invalid(string message) => new(400, "validation_failed", message);

    public static ApiException Refused(string message) => new(409, "failed_precondition", message);
}

/// <summary>The editor: on start an empty, never-saved project is open.</summary>
public sealed class Editor
{
    public const string ProductVersion = "7.7.0.0";

    public EditorProject? Project { get; set; } = new();

    /// <summary>The open project, to read.</summary>
    public EditorProject Current => Project ?? throw ApiException.Refused("No project is open.");

    /// <summary>The open project, to change: it then has unsaved changes.</summary>
    public EditorProject Edit()
    {
        Current.HasUnsavedChanges = true;
        return Current;
    }
}

/// <summary>A project; what is not marked JsonIgnore is what its file holds.</summary>
public sealed partial class EditorProject
{
    public string Id { get; set; } = NewId();
    public List<EditorGroup> Groups { get; set; } = new();
    public List<VariableDefinition> Variables { get; set; } = new();
    public List<ListDefinition> Lists { get; set; } = new();
    public List<TableData> Tables { get; set; } = new();
    public List<GoogleSpreadsheetDefinition> GoogleSpreadsheets { get; set; } = new();
    public List<InputSettingDefinition>? InputSettings { get; set; }
    public GetSharedCodeResult? SharedCode { get; set; }
    public List<string>? GacReferences { get; set; }

    [JsonIgnore] public string? Path { get; set; }
    [JsonIgnore] public bool HasUnsavedChanges { get; set; } = true;
    [JsonIgnore] public string Name => Path is null ? "Untitled" : System.IO.Path.GetFileNameWithoutExtension(Path);
    [JsonIgnore] public ActionRef? Cursor { get; set; }
    [JsonIgnore] public bool IsRecording { get; set; }
    [JsonIgnore] public bool IsRunning { get; set; }
    [JsonIgnore] public Dictionary<string, ExecuteActionResult> Outcomes { get; } = new();
    [JsonIgnore] public List<ExecutionLogEntry> Logs { get; } = new();
    [JsonIgnore] public GetLastErrorResult LastError { get; set; } = new();

    public static string NewId() => Guid.NewGuid().ToString("N")[..12];

    /// <summary>The freshness token of the saved file: lowercase hex SHA-256 of its bytes, size and write time.</summary>
    public T FileToken<T>(T result) where T : SaveProjectResult
    {
        var bytes = File.ReadAllBytes(Path!);
        result.ProjectName = Name;
        result.ProjectPath = Path;
        result.FileHash = Convert.ToHexStringLower(SHA256.HashData(bytes));
        result.FileSizeBytes = bytes.Length;
        result.LastWriteTimeUtc = File.GetLastWriteTimeUtc(Path!);
        result.ProjectVersion = Editor.ProductVersion;
        return result;
    }
}

/// <summary>A group of cubes in order, with its caption and its place on the schema.</summary>
public sealed class EditorGroup
{
    public string Id { get; set; } = EditorProject.NewId();
    public string Label { get; set; } = string.Empty;
    public int X { get; set; }
    public int Y { get; set; }
    public List<Cube> Actions { get; set; } = new();
}

/// <summary>A cube: its variant, values, finder, explicit branch targets (action ids) and flags.</summary>
public sealed class Cube
{
    public string Id { get; set; } = EditorProject.NewId();
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    public Dictionary<string, string?> Parameters { get; set; } = new();
    public Dictionary<string, string?> Results { get; set; } = new();
    public BindingsInput? Bindings { get; set; }
    public string? OnSuccess { get; set; }
    public string? OnError { get; set; }
    public bool Disabled { get; set; }
    public bool Breakpoint { get; set; }
    public bool Optional { get; set; }
}

/// <summary>A table and how many columns it has, rows or not.</summary>
public sealed class TableData : TableDefinition
{
    public int ColumnCount { get; set; }
}
