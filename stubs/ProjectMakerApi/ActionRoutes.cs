// Stand-in for the ProjectMaker editor api: the action tree (cubes in groups), its links, flags and
// cursor, and the project graph built from it.
using CyneRex.PublicApi.ProjectMaker.Dtos;
using CyneRex.TemplateManipulator.Schema;

namespace ProjectMakerApi;

public static class ActionRoutes
{
    public static void Map(RouteGroupBuilder api)
    {
        api.MapPost("projects/current/actions", (Editor editor, AddActionInput input) =>
        {
            var project = editor.Edit();
            var cube = new Cube();
            Apply(cube, input.Type, input.Action, input.Parameters, input.Results, input.Bindings);
            if ((input.X ?? input.Y) != null && (input.GroupId ?? input.AfterActionId) != null)
                throw ApiException.Invalid("x/y start a new group and cannot be combined with groupId/afterActionId.");
            if (input.X.HasValue != input.Y.HasValue)
                throw ApiException.Invalid("Pass x and y together.");

            EditorGroup group;
            int index;
            var after = input.AfterActionId ?? (input.GroupId is null && input.X is null ? project.Cursor?.ActionId : null);
            if (after != null)
            {
                (group, var anchor) = project.Find(after, input.AfterActionId is null ? null : input.GroupId);
                index = group.Actions.IndexOf(anchor) + 1;
            }
            else if (input.GroupId != null)
            {
                group = project.Group(input.GroupId);
                index = group.Actions.Count;
            }
            else
            {
                group = new EditorGroup();
                if (input.X.HasValue) project.Place(group, input.X.Value, input.Y!.Value);
                else project.PlaceFree(group);
                project.Groups.Add(group);
                index = 0;
            }
            group.Actions.Insert(index, cube);
            project.Cursor = new ActionRef { GroupId = group.Id, ActionId = cube.Id };
            return new AddActionResult { ActionId = cube.Id, GroupId = group.Id };
        });

        api.MapPut("projects/current/actions/{groupId}/{actionId}", (Editor editor, string groupId, string actionId, UpdateActionInput input) =>
        {
            Apply(editor.Edit().Find(actionId, groupId).Cube, input.Type, input.Action, input.Parameters, input.Results, input.Bindings);
            return new UpdateActionResult();
        });

        api.MapDelete("projects/current/actions/{groupId}/{actionId}", (Editor editor, string groupId, string actionId) =>
        {
            var project = editor.Edit();
            var (group, cube) = project.Find(actionId, groupId);
            var index = group.Actions.IndexOf(cube);
            group.Actions.Remove(cube);
            if (project.Cursor?.ActionId == actionId && index > 0)
                project.Cursor = new ActionRef { GroupId = group.Id, ActionId = group.Actions[index - 1].Id };
            project.Tidy();
            return new RemoveActionResult();
        });

        api.MapGet("projects/current/actions/{groupId}/{actionId}", (Editor editor, string groupId, string actionId) =>
        {
            var project = editor.Current;
            var (group, cube) = project.Find(actionId, groupId);
            return new GetActionDetailsResult
            {
                ActionId = cube.Id, GroupId = group.Id, Name = cube.Name, Type = cube.Type, Action = cube.Action,
                Parameters = cube.Parameters, Results = cube.Results, FinderType = cube.Bindings?.Discriminator, Finder = cube.Bindings,
                Links = Links(project, group, cube).Where(l => !l.IsImplicit).ToList(),
                Disabled = cube.Disabled, Breakpoint = cube.Breakpoint, Optional = cube.Optional, Comment = cube.Name
            };
        });

        api.MapPut("projects/current/actions/{groupId}/{actionId}/name", (Editor editor, string groupId, string actionId, RenameActionInput input) =>
        {
            editor.Edit().Find(actionId, groupId).Cube.Name = input.Name;
            return new RenameActionResult { GroupId = groupId, ActionId = actionId, Name = input.Name };
        });

        api.MapPut("projects/current/groups/{groupId}/name", (Editor editor, string groupId, RenameGroupInput input) =>
        {
            editor.Edit().Group(groupId).Label = input.Name;
            return new RenameGroupResult { GroupId = groupId, Name = input.Name };
        });

        api.MapPost("projects/current/actions/move", (Editor editor, MoveActionsToGroupInput input) =>
        {
            var project = editor.Edit();
            var moving = input.Actions.Select(a => project.Find(a.ActionId, a.GroupId).Cube).ToList();
            var target = string.IsNullOrEmpty(input.TargetGroupId) ? null : project.Group(input.TargetGroupId);
            var anchor = string.IsNullOrEmpty(input.AfterActionId) ? null
                : target?.Actions.FirstOrDefault(c => c.Id == input.AfterActionId)
                  ?? throw ApiException.Invalid($"'{input.AfterActionId}' is not in the target group.");
            if (target is null)
            {
                target = new EditorGroup();
                project.PlaceFree(target);
                project.Groups.Add(target);
            }
            foreach (var group in project.Groups)
                group.Actions.RemoveAll(moving.Contains);
            target.Actions.InsertRange(anchor is null ? target.Actions.Count : target.Actions.IndexOf(anchor) + 1, moving);
            project.Cursor = moving.Count > 0 ? new ActionRef { GroupId = target.Id, ActionId = moving[^1].Id } : project.Cursor;
            project.Tidy();
            return new MoveActionsToGroupResult
            {
                TargetGroupId = target.Id,
                MovedActions = moving.Select(c => new ActionRef { GroupId = target.Id, ActionId = c.Id }).ToList()
            };
        });

        api.MapPost("projects/current/actions/links", (Editor editor, SetActionLinksInput input) =>
        {
            var project = editor.Edit();
            return new SetActionLinksResult { Items = input.Links.Select(link => SetLink(project, link)).ToList() };
        });

        api.MapPatch("projects/current/actions/{groupId}/{actionId}/properties", (Editor editor, string groupId, string actionId, SetActionPropertiesInput input) =>
        {
            var project = editor.Edit();
            var cube = project.Find(actionId, groupId).Cube;
            if (input.Comment != null && project.IsRunning)
                throw ApiException.Refused("The comment cannot change while a debug session is running.");
            cube.Disabled = input.Disabled ?? cube.Disabled;
            cube.Breakpoint = input.Breakpoint ?? cube.Breakpoint;
            cube.Optional = input.Optional ?? cube.Optional;
            cube.Name = input.Comment ?? cube.Name;
            return new SetActionPropertiesResult { Disabled = cube.Disabled, Breakpoint = cube.Breakpoint, Optional = cube.Optional, Comment = cube.Name };
        });

        api.MapGet("projects/current/cursor", (Editor editor) => new GetCursourResult { ActionId = editor.Current.Cursor?.ActionId, GroupId = editor.Current.Cursor?.GroupId });

        api.MapPut("projects/current/cursor", (Editor editor, SetCursorInput input) =>
        {
            var (group, cube) = editor.Current.Find(input.ActionId, input.GroupId);
            editor.Current.Cursor = new ActionRef { GroupId = group.Id, ActionId = cube.Id };
            return new SetCursourResult();
        });

        api.MapGet("projects/current/structure", (Editor editor, string? groupId) => Structure(editor.Current, groupId));
    }

    /// <summary>Sets a cube's variant and values; the variant must be in the catalog.</summary>
    private static void Apply(Cube cube, string type, string action, Dictionary<string, string?>? parameters, Dictionary<string, string?>? results, BindingsInput? bindings)
    {
        if (Catalog.Instance.LookupByAddress(type, action) is null)
            throw ApiException.Invalid($"No action '{type}' / '{action}' in the catalog.");
        (cube.Type, cube.Action, cube.Bindings) = (type, action, bindings);
        cube.Parameters = parameters ?? new();
        cube.Results = results ?? new();
    }

    /// <summary>Points one branch at a target given as 'groupId|actionId' or a bare actionId; empty clears it.</summary>
    private static LinkItemResult SetLink(EditorProject project, ActionLink link)
    {
        var item = new LinkItemResult { ActionId = link.ActionId, Branch = link.Branch, TargetActionId = link.TargetActionId };
        try
        {
            if (link.Branch is not ("OnSuccess" or "OnError"))
                throw ApiException.Invalid($"Branch must be 'OnSuccess' or 'OnError', not '{link.Branch}'.");
            var cube = project.Find(link.ActionId, link.GroupId).Cube;
            var parts = (link.TargetActionId ?? string.Empty).Split('|');
            var target = parts[^1].Length == 0 ? null : project.Find(parts[^1], parts.Length > 1 ? parts[0] : null).Cube.Id;
            if (link.Branch == "OnSuccess") cube.OnSuccess = target;
            else cube.OnError = target;
            item.Success = true;
        }
        catch (ApiException ex)
        {
            item.Error = ex.Message;
        }
        return item;
    }

    /// <summary>A cube's outgoing branches: the explicit ones, and the implicit OnSuccess to the next cube of its group.</summary>
    private static IEnumerable<ActionLink> Links(EditorProject project, EditorGroup group, Cube cube)
        => new[] { "OnSuccess", "OnError" }
            .Select(branch => (Branch: branch, Next: project.Successor(group, cube, branch)))
            .Where(x => x.Next.Target != null)
            .Select(x => new ActionLink { ActionId = cube.Id, GroupId = group.Id, TargetActionId = x.Next.Target!.Id, Branch = x.Branch, IsImplicit = x.Next.Implicit });

    /// <summary>The graph: every cube (or one group's) with its flags, and the outgoing links.</summary>
    private static GetProjectStructureResult Structure(EditorProject project, string? groupId)
    {
        var cubes = project.Cubes().ToList();
        var links = cubes.SelectMany(x => Links(project, x.Group, x.Cube)).ToList();
        var onErrorPath = new HashSet<string>();
        var pending = new Queue<string>(cubes.Where(x => x.Cube.OnError != null).Select(x => x.Cube.OnError!));
        while (pending.TryDequeue(out var id))
            if (onErrorPath.Add(id))
                foreach (var link in links.Where(l => l.ActionId == id)) pending.Enqueue(link.TargetActionId!);

        var start = cubes.FirstOrDefault();
        var scope = string.IsNullOrEmpty(groupId) ? cubes : cubes.Where(x => x.Group == project.Group(groupId)).ToList();
        return new GetProjectStructureResult
        {
            Actions = scope.Select(x => new ActionInfo
            {
                ActionId = x.Cube.Id, GroupId = x.Group.Id, GroupLabel = x.Group.Label, Label = x.Cube.Name is { Length: > 0 } name ? name : x.Cube.Action,
                Type = x.Cube.Type, Action = x.Cube.Action, X = x.Group.X, Y = x.Group.Y, IsStart = x.Cube == start.Cube,
                Disabled = x.Cube.Disabled, Breakpoint = x.Cube.Breakpoint, Optional = x.Cube.Optional, OnErrorPath = onErrorPath.Contains(x.Cube.Id)
            }).ToArray(),
            Links = links.Where(l => scope.Any(x => x.Cube.Id == l.ActionId)).ToList(),
            StartActionId = start.Cube?.Id,
            StartGroupId = start.Group?.Id
        };
    }
}
