// Stand-in for the ProjectMaker editor api: the schema's layout (group frames) and its picture. A
// renderer is not rebuilt: the picture is a blank PNG of the size the request asks for.
using System.Buffers.Binary;
using System.IO.Compression;
using CyneRex.PublicApi.ProjectMaker.Dtos;

namespace ProjectMakerApi;

public static class LayoutRoutes
{
    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("projects/current/layout", (Editor editor) => new GetLayoutResult
        {
            Groups = Frames(editor.Current), StaticBlocks = EditorProject.StaticBlocks.ToList()
        });

        api.MapPut("projects/current/groups/{groupId}/position", (Editor editor, string groupId, SetGroupPositionInput input) =>
        {
            var project = editor.Edit();
            var group = project.Group(groupId);
            project.Place(group, input.X, input.Y);
            return new SetGroupPositionResult { X = group.X, Y = group.Y };
        });

        api.MapPut("projects/current/layout", (Editor editor, SetLayoutInput input) =>
        {
            var project = editor.Edit();
            if (input.Groups.GroupBy(p => p.GroupId).FirstOrDefault(g => g.Count() > 1) is { } twice)
                throw ApiException.Invalid($"Group '{twice.Key}' is listed more than once.");
            var moved = input.Groups.ToDictionary(p => project.Group(p.GroupId).Id);
            var conflicts = input.Groups
                .SelectMany(p => project.InTheWay(EditorProject.Frame(project.Group(p.GroupId), p.X, p.Y), p.GroupId, moved)
                    .Select(what => $"group '{p.GroupId}' at ({p.X}, {p.Y}) overlaps {what}"))
                .ToList();
            if (conflicts.Count > 0)
                throw ApiException.Refused("Nothing moved: " + string.Join("; ", conflicts) + ".");
            foreach (var p in input.Groups)
                (project.Group(p.GroupId).X, project.Group(p.GroupId).Y) = (p.X, p.Y);
            return new SetLayoutResult { Applied = input.Groups.Count, Groups = Frames(project) };
        });

        api.MapPost("projects/current/groups/{groupId}/copy", (Editor editor, string groupId, CopyGroupInput input) =>
        {
            var project = editor.Edit();
            var source = project.Group(groupId);
            var ids = source.Actions.ToDictionary(c => c.Id, _ => EditorProject.NewId());
            var copy = new EditorGroup
            {
                Label = source.Label,
                Actions = source.Actions.Select(c => new Cube
                {
                    Id = ids[c.Id], Name = c.Name, Type = c.Type, Action = c.Action, Parameters = new(c.Parameters), Results = new(c.Results),
                    Bindings = c.Bindings, OnSuccess = Remap(c.OnSuccess), OnError = Remap(c.OnError),
                    Disabled = c.Disabled, Breakpoint = c.Breakpoint, Optional = c.Optional
                }).ToList()
            };
            string? Remap(string? target) => target is null ? null : ids.GetValueOrDefault(target, target);
            if (input.X.HasValue != input.Y.HasValue)
                throw ApiException.Invalid("Pass x and y together, or leave both out.");
            if (input.X.HasValue) project.Place(copy, input.X.Value, input.Y!.Value);
            else project.PlaceFree(copy, source.X + EditorProject.Step, source.Y + EditorProject.Step);
            project.Groups.Add(copy);
            return new CopyGroupResult { NewGroupId = copy.Id, ActionIds = ids.Values.ToList(), X = copy.X, Y = copy.Y };
        });

        api.MapGet("projects/current/diagram", (Editor editor, DiagramImageMode mode, int maxWidth = 0, int maxHeight = 0, float scale = 0) =>
        {
            var project = editor.Current;
            if ((maxWidth > 0 || maxHeight > 0) && scale > 0)
                throw ApiException.Invalid("'scale' cannot be combined with maxWidth/maxHeight.");
            var blocks = Frames(project).Cast<Bounds>().Concat(EditorProject.StaticBlocks).ToList();
            var content = new Bounds { X = blocks.Min(b => b.X), Y = blocks.Min(b => b.Y) };
            (content.Width, content.Height) = (blocks.Max(b => b.X + b.Width) - content.X, blocks.Max(b => b.Y + b.Height) - content.Y);
            var fit = new[] { maxWidth > 0 ? Math.Min(maxWidth, 4000f) / content.Width : float.MaxValue, maxHeight > 0 ? Math.Min(maxHeight, 4000f) / content.Height : float.MaxValue }.Min();
            var s = scale > 0 ? scale : fit < float.MaxValue ? fit : 1280f / Math.Max(content.Width, content.Height);
            var (width, height) = (Math.Min((int)Math.Ceiling(content.Width * s), 4000), Math.Min((int)Math.Ceiling(content.Height * s), 4000));
            return new GetDiagramImageResult
            {
                ImageBase64 = Convert.ToBase64String(BlankPng(width, height)), Width = width, Height = height, Scale = s, Mode = mode,
                ContentBounds = content, ViewportBounds = content,
                ActionsInFrame = project.Cubes().Select(x => new DiagramAction
                {
                    ActionId = x.Cube.Id, GroupId = x.Group.Id, Type = x.Cube.Type, Action = x.Cube.Action, Name = x.Cube.Name
                }).ToList(),
                Note = "Stand-in editor api: the picture is a blank placeholder; read the cubes from actionsInFrame."
            };
        });
    }

    private static List<GroupFrame> Frames(EditorProject project)
        => project.Groups.Select(g => EditorProject.Frame(g, g.X, g.Y)).ToList();

    /// <summary>A white 8-bit grayscale PNG of the given size.</summary>
    private static byte[] BlankPng(int width, int height)
    {
        using var png = new MemoryStream();
        png.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A]);
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8;
        Chunk(png, "IHDR", header);
        using (var pixels = new MemoryStream())
        {
            using (var zlib = new ZLibStream(pixels, CompressionLevel.Optimal, leaveOpen: true))
            {
                var row = Enumerable.Repeat((byte)0xFF, width + 1).ToArray();
                row[0] = 0;
                for (var y = 0; y < height; y++) zlib.Write(row);
            }
            Chunk(png, "IDAT", pixels.ToArray());
        }
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void Chunk(Stream png, string type, byte[] data)
    {
        var chunk = new byte[data.Length + 12];
        BinaryPrimitives.WriteInt32BigEndian(chunk, data.Length);
        System.Text.Encoding.ASCII.GetBytes(type, chunk.AsSpan(4));
        data.CopyTo(chunk, 8);
        uint crc = 0xFFFFFFFF;
        foreach (var b in chunk.AsSpan(4, data.Length + 4))
        {
            crc ^= b;
            for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
        }
        BinaryPrimitives.WriteUInt32BigEndian(chunk.AsSpan(data.Length + 8), ~crc);
        png.Write(chunk);
    }
}
