/*
 * Indexes a project structure once so that path and neighbour queries do not rescan the link list.
 * It keeps actions by id, links by source and by target, and the start id. FindPath runs a
 * breadth-first search over the source index and rebuilds the route from a parent map.
 * GetConnections reads both indexes for one action. FindPath does not check that its ids exist, so
 * callers check them first with Contains.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyneRex.PublicApi.ProjectMaker.Dtos;

namespace CyneRex.AI.MCP.ProjectMaker.Projection;

/// <summary>
/// In-process граф связей проекта поверх <see cref="GetProjectStructureResult"/>.
/// Индекс строится один раз при конструировании; BFS/lookup — без повторных
/// проходов по <c>structure.Links</c>.
/// </summary>
internal sealed class ProjectGraph
{
    private readonly Dictionary<string, ActionInfo> _nodesById;
    /// <summary>
    /// This lookup is keyed by source id and keeps only links with both ends set; a missing key
    /// gives an empty sequence.
    /// </summary>
    private readonly ILookup<string, ActionLink> _outgoing;
    private readonly ILookup<string, ActionLink> _incoming;
    private readonly string? _startActionId;

    public ProjectGraph(GetProjectStructureResult? structure)
    {
        var actions = structure?.Actions ?? Array.Empty<ActionInfo>();
        var links = structure?.Links ?? new List<ActionLink>();

        _nodesById = new Dictionary<string, ActionInfo>();
        foreach (var node in actions)
        {
            if (node?.ActionId is null) continue;
            _nodesById[node.ActionId] = node; // last wins — дубликаты в структуре невозможны, но дёшево страхуемся
        }

        _outgoing = links.Where(e => e?.ActionId != null && e.TargetActionId != null)
                         .ToLookup(e => e.ActionId!);
        // The incoming index only requires a target id, so it can hold links that the outgoing
        // index drops.
        _incoming = links.Where(e => e?.TargetActionId != null)
                         .ToLookup(e => e.TargetActionId!);
        _startActionId = structure?.StartActionId;
    }

    /// <summary>
    /// A null id returns false before reaching the dictionary, which would throw on a null key.
    /// </summary>
    public bool Contains(string? actionId) => actionId is not null && _nodesById.ContainsKey(actionId);

    /// <summary>
    /// Кратчайший путь (BFS) по исходящим связям. Found=false, если пути нет.
    /// <paramref name="fromActionId"/> и <paramref name="toActionId"/> предполагаются уже валидны.
    /// </summary>
    public PathResult FindPath(string fromActionId, string toActionId)
    {
        var result = new PathResult();

        // Если from == to — один-шаговый path.
        if (fromActionId == toActionId)
        {
            // Equal ids return at once as a one-step path whose step has no branch.
            result.Found = true;
            result.Steps.Add(NewStep(fromActionId, null, false));
            return result;
        }

        // parent: kid → (parentId, edge)
        var parent = new Dictionary<string, (string? Parent, ActionLink? Edge)>();
        // The parent map also serves as the visited set. Each node is recorded when first
        // enqueued, so the BFS keeps the route with the fewest edges and does not re-enter cycles.
        // The source maps to (null, null), which ends the walk back.
        var queue = new Queue<string>();
        queue.Enqueue(fromActionId);
        parent[fromActionId] = (null, null);

        bool found = false;
        while (queue.Count > 0)
        {
            var cur = queue.Dequeue();
            if (cur == toActionId) { found = true; break; }
            foreach (var edge in _outgoing[cur])
            {
                var next = edge.TargetActionId;
                if (next is null || parent.ContainsKey(next)) continue;
                parent[next] = (cur, edge);
                queue.Enqueue(next);
            }
        }

        // For an unreachable target, Steps stays empty and Found stays false.
        if (!found && !parent.ContainsKey(toActionId))
            return result; // Found=false

        // Собираем reversed-path и разворачиваем.
        var reversed = new List<PathStep>();
        // Walks parent links from the target back to the source, and each step takes the branch
        // and implicit flag of the edge that entered it. For links A-Default->B and B-OnError->C,
        // this gives C(OnError), B(Default), A(no branch), which is reversed to A, B, C.
        for (string? cur = toActionId; cur is not null; cur = parent[cur].Parent)
        {
            var (_, edge) = parent[cur];
            reversed.Add(NewStep(cur, edge?.Branch, edge?.IsImplicit ?? false));
        }

        reversed.Reverse();
        result.Found = true;
        result.Steps = reversed;
        return result;
    }

    /// <summary>
    /// Непосредственные соседи: children (исходящие по ветвям), parents (входящие),
    /// группа action'а (для подсветки namespace).
    /// </summary>
    public ConnectionsResult GetConnections(string actionId)
    {
        var result = new ConnectionsResult { ActionId = actionId };
        // An unknown id returns Found=false, with only ActionId set and empty edge lists.
        if (!_nodesById.TryGetValue(actionId, out var node))
            return result;

        result.Found = true;
        result.GroupId = node.GroupId;
        // An action counts as the start either by its own flag or by matching the structure's
        // start id.
        result.IsStart = node.IsStart || actionId == _startActionId;

        foreach (var edge in _outgoing[actionId])
        {
            // The group of an outgoing neighbour comes from the target's indexed action, or null
            // if that target is not indexed.
            result.Outgoing.Add(new ConnectionEdge
            {
                Branch = edge.Branch,
                ActionId = edge.TargetActionId!,
                GroupId = GroupOf(edge.TargetActionId),
                Implicit = edge.IsImplicit,
            });
        }

        foreach (var edge in _incoming[actionId])
        {
            // The group of an incoming neighbour is read from the link's own GroupId, not looked
            // up in the action index.
            result.Incoming.Add(new ConnectionEdge
            {
                Branch = edge.Branch,
                ActionId = edge.ActionId!,
                GroupId = edge.GroupId,
                Implicit = edge.IsImplicit,
            });
        }

        return result;
    }

    private string? GroupOf(string? actionId) =>
        actionId is not null && _nodesById.TryGetValue(actionId, out var n) ? n.GroupId : null;

    private PathStep NewStep(string actionId, string? branch, bool isImplicit)
    {
        // A missing action leaves node null, so the step is still built, with a null GroupId.
        _nodesById.TryGetValue(actionId, out var node);
        return new PathStep
        {
            ActionId = actionId,
            GroupId = node?.GroupId,
            Branch = branch,
            Implicit = isImplicit,
        };
    }

    /// <summary>
    /// Branch and Implicit describe the edge that led into this step, and both are empty on the
    /// first step.
    /// </summary>
    public sealed class PathStep
    {
        public string ActionId { get; set; } = null!;
        public string? GroupId { get; set; }
        public string? Branch { get; set; }
        public bool Implicit { get; set; }
    }

    public sealed class PathResult
    {
        public bool Found { get; set; }
        public List<PathStep> Steps { get; set; } = new();
    }

    public sealed class ConnectionEdge
    {
        public string? Branch { get; set; }
        public string? ActionId { get; set; }
        public string? GroupId { get; set; }
        public bool Implicit { get; set; }
    }

    public sealed class ConnectionsResult
    {
        public bool Found { get; set; }
        public string? ActionId { get; set; }
        public string? GroupId { get; set; }
        public bool IsStart { get; set; }
        public List<ConnectionEdge> Outgoing { get; set; } = new();
        public List<ConnectionEdge> Incoming { get; set; } = new();
    }
}
