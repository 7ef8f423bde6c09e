// Stand-in for the maker's public-api contracts (CyneRex.PublicApi): project, product and run DTOs,
// written from what the ProjectMaker MCP server sends and reads.
namespace CyneRex.PublicApi.ProjectMaker.Dtos;

public class PingResult { }

public class GetProductVersionResult
{
    public string ProductVersion { get; set; } = string.Empty;
    public string ProductVariant { get; set; } = string.Empty;
}

public class CreateProjectInput { }

public class CreateProjectResult
{
    public string ProjectName { get; set; } = string.Empty;
    public string ProjectId { get; set; } = string.Empty;
    public string? ProjectPath { get; set; }
}

public class SaveProjectInput
{
    public string? Path { get; set; }
}

/// <summary>Where the project was saved, with the freshness token of the file on disk.</summary>
public class SaveProjectResult
{
    public string ProjectName { get; set; } = string.Empty;
    public string? ProjectPath { get; set; }
    public string? FileHash { get; set; }
    public long? FileSizeBytes { get; set; }
    public DateTime? LastWriteTimeUtc { get; set; }
    public string? ProjectVersion { get; set; }
}

public class OpenProjectInput
{
    public string Path { get; set; } = string.Empty;
}

public class OpenProjectResult : SaveProjectResult
{
    public string ProjectId { get; set; } = string.Empty;
}

public class CloseProjectInput
{
    public bool DiscardUnsavedChanges { get; set; }
}

public class CloseProjectResult
{
    public string ProjectName { get; set; } = string.Empty;
    public string? ProjectPath { get; set; }
}

public class GetProjectInfoInput { }

/// <summary>The current project; the file fields are set only when nothing is unsaved.</summary>
public class GetProjectInfoResult : OpenProjectResult
{
    public Version? ZennoPosterVersion { get; set; }
    public Version? ProjectMinVersion { get; set; }
    public DateTime? LastModified { get; set; }
    public bool IsZDroid { get; set; }
    public bool IsRealPhone { get; set; }
    public bool HasUnsavedChanges { get; set; }
}

public class StartProjectInput { }

public class StartProjectResult
{
    public bool Started { get; set; }
}

public class StopProjectInput { }
public class StopProjectResult { }

/// <summary>The outcome of a cube's run.</summary>
public enum ExecuteStatus
{
    NotExecuted,
    Success,
    Fail
}

public class ExecuteActionResult
{
    public ExecuteStatus ExecuteStatus { get; set; }
    public string? SuccessActionId { get; set; }
    public string? FailActionId { get; set; }
}

public class ExecuteActionStatusInput
{
    public string ActionId { get; set; } = string.Empty;
    public string? GroupId { get; set; }
}

public class ExecuteActionStatusResult : ExecuteActionResult { }

[Flags]
public enum LogLevel
{
    Info = 1,
    Warning = 2,
    Error = 4
}

public class GetExecutionLogsInput
{
    public LogLevel LogLevel { get; set; }
    public int SkipCount { get; set; }
    public int MaxCount { get; set; }
}

public class GetExecutionLogsResult
{
    public List<ExecutionLogEntry> Logs { get; set; } = new();
}

/// <summary>One line of the run log.</summary>
public class ExecutionLogEntry
{
    public DateTime Time { get; set; }
    public LogLevel Level { get; set; }
    public string Message { get; set; } = string.Empty;
    public string? ActionId { get; set; }
    public string? GroupId { get; set; }
}

public class GetLastErrorResult
{
    public string? ActionId { get; set; }
    public string? GroupId { get; set; }
    public string? LastError { get; set; }
}

public class GetRecordingResult
{
    public bool IsRecording { get; set; }
}

public class SetRecordingInput : GetRecordingResult { }
public class SetRecordingResult { }

public enum DiagramImageMode
{
    Full,
    Visible
}

public class GetDiagramImageInput
{
    public DiagramImageMode Mode { get; set; }
    public int MaxWidth { get; set; }
    public int MaxHeight { get; set; }
    public float Scale { get; set; }
}

/// <summary>The rendered schema and the cubes in it.</summary>
public class GetDiagramImageResult
{
    public string ImageBase64 { get; set; } = string.Empty;
    public string MimeType { get; set; } = "image/png";
    public int Width { get; set; }
    public int Height { get; set; }
    public float Scale { get; set; }
    public DiagramImageMode Mode { get; set; }
    public Bounds? ContentBounds { get; set; }
    public Bounds? ViewportBounds { get; set; }
    public bool IsTruncated { get; set; }
    public List<DiagramAction> ActionsInFrame { get; set; } = new();
    public string? Note { get; set; }
}

/// <summary>A cube in the picture.</summary>
public class DiagramAction : ActionRef
{
    public string Type { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    public string? Name { get; set; }
}
