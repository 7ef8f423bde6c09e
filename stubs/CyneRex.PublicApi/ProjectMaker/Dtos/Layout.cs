// Stand-in for the maker's public-api contracts (CyneRex.PublicApi): schema layout DTOs, written
// from what the ProjectMaker MCP server sends and reads.
namespace CyneRex.PublicApi.ProjectMaker.Dtos;

/// <summary>A rectangle on the schema.</summary>
public class Bounds
{
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
}

/// <summary>A group's frame on the schema.</summary>
public class GroupFrame : Bounds
{
    public string GroupId { get; set; } = string.Empty;
    public string? Label { get; set; }
    public int ActionCount { get; set; }
}

/// <summary>Something on the schema that is not a group, such as Start.</summary>
public class StaticBlock : Bounds
{
    public string Name { get; set; } = string.Empty;
}

public class GetLayoutResult
{
    public List<GroupFrame> Groups { get; set; } = new();
    public List<StaticBlock> StaticBlocks { get; set; } = new();
}

/// <summary>Where a group's top-left corner goes.</summary>
public class GroupPosition
{
    public string GroupId { get; set; } = string.Empty;
    public int X { get; set; }
    public int Y { get; set; }
}

public class SetGroupPositionInput : GroupPosition { }

public class SetGroupPositionResult
{
    public int X { get; set; }
    public int Y { get; set; }
}

public class SetLayoutInput
{
    public List<GroupPosition> Groups { get; set; } = new();
}

public class SetLayoutResult
{
    public int Applied { get; set; }
    public List<GroupFrame> Groups { get; set; } = new();
}

public class CopyGroupInput
{
    public string GroupId { get; set; } = string.Empty;
    public int? X { get; set; }
    public int? Y { get; set; }
}

public class CopyGroupResult : SetGroupPositionResult
{
    public string NewGroupId { get; set; } = string.Empty;
    public List<string> ActionIds { get; set; } = new();
}
