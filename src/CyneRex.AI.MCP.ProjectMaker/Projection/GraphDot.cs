/*
 * Renders a project structure as Graphviz DOT text. Actions become boxes, placed in one dashed
 * cluster per group. Links become edges labelled and coloured by branch. A synthetic Start oval
 * points at the start action. RenderJson only deserializes and calls Render, which writes the
 * header, start node, clusters and edges into one StringBuilder in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using CyneRex.PublicApi.ProjectMaker.Dtos;

namespace CyneRex.AI.MCP.ProjectMaker.Projection;

/// <summary>
/// Рендерер <see cref="GetProjectStructureResult"/> в Graphviz DOT. Результат
/// вставляется в GitHub-флаворный ```dot блок, который Glama автоматически
/// рендерит как картинку.
/// </summary>
internal static class GraphDot
{
    private const string StartNodeId = "__start__";

    public static string RenderJson(string json)
    {
        // A JSON literal null yields a null structure, and Render turns that into an empty
        // digraph.
        var structure = JsonSerializer.Deserialize<GetProjectStructureResult>(json, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        return Render(structure);
    }

    public static string Render(GetProjectStructureResult structure)
    {
        var sb = new StringBuilder();
        sb.AppendLine("digraph project {");
        sb.AppendLine("  rankdir=TB;");
        sb.AppendLine("  node [shape=box, style=\"rounded,filled\", fillcolor=\"#f5f5f5\", fontname=\"Segoe UI\", fontsize=10];");
        sb.AppendLine("  edge [fontname=\"Segoe UI\", fontsize=9];");
        sb.AppendLine();

        var actions = structure?.Actions ?? Array.Empty<ActionInfo>();
        var links = structure?.Links ?? new List<ActionLink>();
        var startId = structure?.StartActionId;

        if (!string.IsNullOrEmpty(startId))
        {
            sb.AppendLine($"  \"{StartNodeId}\" [label=\"Start\", shape=oval, fillcolor=\"#d5f5d5\"];");
        }

        // Кластеры по GroupId (actions без группы попадают в кластер с пустым ключом).
        foreach (var group in actions.Where(n => n?.ActionId != null).GroupBy(n => n.GroupId ?? string.Empty))
        {
            var groupId = group.Key;
            // The caption is the first non-empty GroupLabel in the group, or else the group id cut
            // to 8 characters.
            var groupLabelLocalized = group.Select(n => n.GroupLabel).FirstOrDefault(l => !string.IsNullOrEmpty(l));
            var clusterCaption = string.IsNullOrEmpty(groupLabelLocalized) ? Short(groupId) : groupLabelLocalized;
            sb.AppendLine($"  subgraph \"cluster_{groupId}\" {{");
            sb.AppendLine($"    label=\"group {Esc(clusterCaption)}\"; style=\"rounded,dashed\"; color=\"#9e9e9e\"; fontsize=9;");
            foreach (var node in group)
            {
                var label = node.Type + "/" + node.Action;
                if (node.Disabled) label += " (off)";
                // The C# "\\n" writes a literal \n, which DOT reads as a line break between the
                // label and the short id.
                var title = Esc(label) + "\\n" + Esc(Short(node.ActionId));
                // IsSwitch is checked before OnErrorPath, so a switch on the error path stays
                // blue.
                var fill = node.IsSwitch ? "#e3f2fd" : node.OnErrorPath ? "#fdecea" : "#f5f5f5";
                sb.AppendLine($"    \"{node.ActionId}\" [label=\"{title}\", fillcolor=\"{fill}\"];");
            }
            sb.AppendLine("  }");
        }

        sb.AppendLine();
        if (!string.IsNullOrEmpty(startId))
        {
            sb.AppendLine($"  \"{StartNodeId}\" -> \"{startId}\" [label=\"Start\", color=\"#2e7d32\", fontcolor=\"#2e7d32\"];");
        }

        // An endpoint never declared in a cluster still appears, because Graphviz creates a
        // default node for it.
        foreach (var edge in links.Where(e => e?.ActionId != null && e.TargetActionId != null))
        {
            var attrs = new List<string> { "label=\"" + Esc(edge.Branch) + "\"" };
            // The match is ordinal and case-sensitive: "OnError" is red, and "Default" or any name
            // starting with "Case" is blue.
            if (Eq(edge.Branch, "OnError"))
                attrs.Add("color=\"#c62828\", fontcolor=\"#c62828\"");
            else if (Eq(edge.Branch, "Default") || (edge.Branch != null && edge.Branch.StartsWith("Case")))
                attrs.Add("color=\"#1565c0\", fontcolor=\"#1565c0\"");
            if (edge.IsImplicit)
                attrs.Add("style=dashed, color=\"#9e9e9e\", fontcolor=\"#9e9e9e\"");

            sb.AppendLine($"  \"{edge.ActionId}\" -> \"{edge.TargetActionId}\" [{string.Join(", ", attrs)}];");
        }

        sb.AppendLine("}");
        return sb.ToString();
    }

    private static bool Eq(string a, string b) => string.Equals(a, b, StringComparison.Ordinal);
    /// <summary>
    /// Keeps the first 8 characters of longer ids, so "a1b2c3d4e5" gives "a1b2c3d4"; null becomes
    /// "".
    /// </summary>
    private static string Short(string id) => !string.IsNullOrEmpty(id) && id.Length > 8 ? id.Substring(0, 8) : id ?? "";
    /// <summary>
    /// Backslashes are doubled first, because escaping quotes first would double the backslashes
    /// just added for them.
    /// </summary>
    private static string Esc(string s) => (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
}
