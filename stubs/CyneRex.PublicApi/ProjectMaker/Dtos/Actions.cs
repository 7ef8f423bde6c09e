// Stand-in for the maker's public-api contracts (CyneRex.PublicApi): the action tree DTOs, written
// from what the ProjectMaker MCP server sends and reads.
namespace CyneRex.PublicApi.ProjectMaker.Dtos;

/// <summary>A cube's element-finder: its kind (the discriminator), scalar fields and nested rows.</summary>
public class BindingsInput
{
    public string Discriminator { get; set; } = string.Empty;
    public Dictionary<string, string> Scalars { get; set; } = new();
    public Dictionary<string, IList<IDictionary<string, string>>> NestedArrays { get; set; } = new();
}

/// <summary>A new cube, placed after the cursor, in a group, or in a new group at x/y.</summary>
public class AddActionInput
{
    public string Type { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    public Dictionary<string, string?>? Parameters { get; set; }
    public Dictionary<string, string?>? Results { get; set; }
    public BindingsInput? Bindings { get; set; }
    public string? GroupId { get; set; }
    public string? AfterActionId { get; set; }
    public int? X { get; set; }
    public int? Y { get; set; }
}

public class AddActionResult
{
    public string ActionId { get; set; } = string.Empty;
    public string GroupId { get; set; } = string.Empty;
}

/// <summary>A cube's new type, action, parameters, results and finder.</summary>
public class UpdateActionInput : ActionRef
{
    public string Type { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    public Dictionary<string, string?>? Parameters { get; set; }
    public Dictionary<string, string?>? Results { get; set; }
    public BindingsInput? Bindings { get; set; }
}

public class UpdateActionResult { }

/// <summary>A placed cube, by its group and its id.</summary>
public class ActionRef
{
    public string GroupId { get; set; } = string.Empty;
    public string ActionId { get; set; } = string.Empty;
}

public class RemoveActionInput : ActionRef { }
public class RemoveActionResult { }
public class GetActionDetailsInput : ActionRef { }
public class ExecuteActionInput : ActionRef { }

public class MoveActionsToGroupInput
{
    public List<ActionRef> Actions { get; set; } = new();
    public string? TargetGroupId { get; set; }
    public string? AfterActionId { get; set; }
}

public class MoveActionsToGroupResult
{
    public string TargetGroupId { get; set; } = string.Empty;
    public List<ActionRef> MovedActions { get; set; } = new();
}

public class RenameActionInput : ActionRef
{
    public string Name { get; set; } = string.Empty;
}

public class RenameActionResult : RenameActionInput { }

public class RenameGroupInput
{
    public string GroupId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}

public class RenameGroupResult : RenameGroupInput { }

/// <summary>The cube the edit cursor is on; both null when there is none.</summary>
public class GetCursourResult
{
    public string? ActionId { get; set; }
    public string? GroupId { get; set; }
}

public class SetCursorInput : GetCursourResult { }
public class SetCursourResult { }

/// <summary>One cube of the project graph, with its group's label and position.</summary>
public class ActionInfo
{
    public string ActionId { get; set; } = string.Empty;
    public string GroupId { get; set; } = string.Empty;
    public string? GroupLabel { get; set; }
    public string? Label { get; set; }
    public string Type { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    public int X { get; set; }
    public int Y { get; set; }
    public bool IsStart { get; set; }
    public bool IsSwitch { get; set; }
    public bool Disabled { get; set; }
    public bool Breakpoint { get; set; }
    public bool Optional { get; set; }
    public bool OnErrorPath { get; set; }
}

/// <summary>A branch from one cube to another; as SetActionLinks input the target may be 'groupId|actionId' or empty.</summary>
public class ActionLink
{
    public string ActionId { get; set; } = string.Empty;
    public string? GroupId { get; set; }
    public string? TargetActionId { get; set; }
    public string Branch { get; set; } = string.Empty;
    public bool IsImplicit { get; set; }
}

public class GetProjectStructureInput
{
    public string? GroupId { get; set; }
}

/// <summary>The project graph: its cubes, links and the cubes after Start, Good End and Bad End.</summary>
public class GetProjectStructureResult
{
    public ActionInfo[] Actions { get; set; } = Array.Empty<ActionInfo>();
    public List<ActionLink> Links { get; set; } = new();
    public string? StartActionId { get; set; }
    public string? StartGroupId { get; set; }
    public string? GoodEndActionId { get; set; }
    public string? GoodEndGroupId { get; set; }
    public string? BadEndActionId { get; set; }
    public string? BadEndGroupId { get; set; }
}

/// <summary>A cube's four user flags; null leaves one as it is.</summary>
public class SetActionPropertiesInput : ActionRef
{
    public bool? Disabled { get; set; }
    public bool? Breakpoint { get; set; }
    public bool? Optional { get; set; }
    public string? Comment { get; set; }
}

public class SetActionPropertiesResult
{
    public bool Disabled { get; set; }
    public bool Breakpoint { get; set; }
    public bool Optional { get; set; }
    public string Comment { get; set; } = string.Empty;
}

/// <summary>Everything set on one cube.</summary>
public class GetActionDetailsResult : SetActionPropertiesResult
{
    public string ActionId { get; set; } = string.Empty;
    public string GroupId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    public Dictionary<string, string?> Parameters { get; set; } = new();
    public Dictionary<string, string?> Results { get; set; } = new();
    public string? FinderType { get; set; }
    public BindingsInput? Finder { get; set; }
    public List<ActionLink> Links { get; set; } = new();
}

public class SetActionLinksInput
{
    public List<ActionLink> Links { get; set; } = new();
}

public class SetActionLinksResult
{
    public List<LinkItemResult> Items { get; set; } = new();
}

/// <summary>The outcome of one link item.</summary>
public class LinkItemResult
{
    public string ActionId { get; set; } = string.Empty;
    public string Branch { get; set; } = string.Empty;
    public string? TargetActionId { get; set; }
    public bool Success { get; set; }
    public string? Error { get; set; }
}
