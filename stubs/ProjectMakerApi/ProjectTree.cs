// Stand-in for the ProjectMaker editor api: finding cubes and groups, their branches and their frames
// on the schema.
using CyneRex.PublicApi.ProjectMaker.Dtos;

namespace ProjectMakerApi;

public sealed partial class EditorProject
{
    public const int GroupWidth = 200, CaptionHeight = 40, CubeHeight = 60, Step = 40;

    /// <summary>The blocks on the schema that are not groups.</summary>
    public static readonly StaticBlock[] StaticBlocks = [new() { Name = "Start", X = 40, Y = 40, Width = 120, Height = 60 }];

    public EditorGroup Group(string? groupId)
        => Groups.FirstOrDefault(g => g.Id == groupId) ?? throw ApiException.NotFound($"No group '{groupId}' in the project.");

    /// <summary>The cube and its group; the group is looked up from the cube when groupId is empty.</summary>
    public (EditorGroup Group, Cube Cube) Find(string? actionId, string? groupId = null)
    {
        var groups = string.IsNullOrEmpty(groupId) ? Groups : [Group(groupId)];
        foreach (var group in groups)
            if (group.Actions.FirstOrDefault(c => c.Id == actionId) is { } cube)
                return (group, cube);
        throw ApiException.NotFound($"No action '{actionId}'{(string.IsNullOrEmpty(groupId) ? "" : $" in group '{groupId}'")}.");
    }

    /// <summary>Where a branch leads: its explicit target, else for OnSuccess the next cube of the group.</summary>
    public (Cube? Target, bool Implicit) Successor(EditorGroup group, Cube cube, string branch)
    {
        var explicitTarget = branch == "OnSuccess" ? cube.OnSuccess : cube.OnError;
        if (explicitTarget != null)
            return (Find(explicitTarget).Cube, false);
        var next = group.Actions.IndexOf(cube) + 1;
        return (branch == "OnSuccess" && next < group.Actions.Count ? group.Actions[next] : null, true);
    }

    public IEnumerable<(EditorGroup Group, Cube Cube)> Cubes()
        => from g in Groups from c in g.Actions select (g, c);

    /// <summary>Drops emptied groups, the branches into removed cubes, and a cursor on a removed cube.</summary>
    public void Tidy()
    {
        Groups.RemoveAll(g => g.Actions.Count == 0);
        var ids = Cubes().Select(x => x.Cube.Id).ToHashSet();
        foreach (var (_, cube) in Cubes())
        {
            if (cube.OnSuccess != null && !ids.Contains(cube.OnSuccess)) cube.OnSuccess = null;
            if (cube.OnError != null && !ids.Contains(cube.OnError)) cube.OnError = null;
        }
        if (Cursor != null && !ids.Contains(Cursor.ActionId)) Cursor = null;
    }

    public static GroupFrame Frame(EditorGroup group, int x, int y) => new()
    {
        GroupId = group.Id, Label = group.Label, X = x, Y = y, ActionCount = group.Actions.Count,
        Width = GroupWidth, Height = CaptionHeight + CubeHeight * Math.Max(group.Actions.Count, 1)
    };

    /// <summary>What a frame would overlap among the static blocks and the other groups at their given places.</summary>
    public IEnumerable<string> InTheWay(Bounds frame, string groupId, IReadOnlyDictionary<string, GroupPosition>? moved = null)
    {
        bool Overlap(Bounds b) => frame.X < b.X + b.Width && b.X < frame.X + frame.Width && frame.Y < b.Y + b.Height && b.Y < frame.Y + frame.Height;
        return StaticBlocks.Where(Overlap).Select(b => $"static block '{b.Name}'")
            .Concat(Groups.Where(g => g.Id != groupId)
                .Select(g => moved?.GetValueOrDefault(g.Id) is { } p ? Frame(g, p.X, p.Y) : Frame(g, g.X, g.Y))
                .Where(Overlap).Select(f => $"group '{f.GroupId}'{(f.Label is { Length: > 0 } l ? $" ({l})" : "")}"));
    }

    /// <summary>Places a group at x/y, refusing a spot that is taken.</summary>
    public void Place(EditorGroup group, int x, int y)
    {
        var conflicts = InTheWay(Frame(group, x, y), group.Id).ToList();
        if (conflicts.Count > 0)
            throw ApiException.Refused($"({x}, {y}) overlaps {string.Join(", ", conflicts)}.");
        (group.X, group.Y) = (x, y);
    }

    /// <summary>Places a group at the first free spot stepping down and to the right of (x, y); by default from the right of Start.</summary>
    public void PlaceFree(EditorGroup group, int x = 200, int y = 40)
    {
        for (var step = 1; step <= 200; step++, x += Step, y += Step)
            if (!InTheWay(Frame(group, x, y), group.Id).Any())
            {
                (group.X, group.Y) = (x, y);
                return;
            }
        throw ApiException.Refused("No free spot was found nearby: pass x and y.");
    }
}
