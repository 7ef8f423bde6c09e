// Stand-in for the ProjectMaker editor api: project files (create, save, open, close, info).
using System.Text.Json;
using CyneRex.PublicApi.ProjectMaker.Dtos;
using Microsoft.AspNetCore.Http.Json;
using Microsoft.Extensions.Options;

namespace ProjectMakerApi;

public static class ProjectRoutes
{
    public const string Extension = ".droid";

    public static void Map(RouteGroupBuilder api)
    {
        api.MapPost("projects", (Editor editor) =>
        {
            var project = editor.Project = new EditorProject();
            return new CreateProjectResult { ProjectName = project.Name, ProjectId = project.Id };
        });

        api.MapPost("projects/current/save", (Editor editor, SaveProjectInput input, IOptions<JsonOptions> json) =>
        {
            var project = editor.Current;
            var path = string.IsNullOrWhiteSpace(input.Path) ? project.Path : Path.ChangeExtension(Path.GetFullPath(input.Path), Extension);
            if (path is null)
                throw ApiException.Invalid("The project has never been saved: a path is required.");
            if (!Directory.Exists(Path.GetDirectoryName(path)))
                throw ApiException.Invalid($"Directory not found: '{Path.GetDirectoryName(path)}'.");
            File.WriteAllBytes(path, JsonSerializer.SerializeToUtf8Bytes(project, json.Value.SerializerOptions));
            project.Path = path;
            project.HasUnsavedChanges = false;
            return project.FileToken(new SaveProjectResult());
        });

        api.MapPost("projects/open", (Editor editor, OpenProjectInput input, IOptions<JsonOptions> json) =>
        {
            if (!File.Exists(input.Path))
                throw ApiException.NotFound($"No project file at '{input.Path}'.");
            var project = JsonSerializer.Deserialize<EditorProject>(File.ReadAllBytes(input.Path), json.Value.SerializerOptions)!;
            project.Path = Path.GetFullPath(input.Path);
            project.HasUnsavedChanges = false;
            editor.Project = project;
            return project.FileToken(new OpenProjectResult { ProjectId = project.Id });
        });

        api.MapPost("projects/current/close", (Editor editor, CloseProjectInput input) =>
        {
            var project = editor.Current;
            if (project.HasUnsavedChanges && !input.DiscardUnsavedChanges)
                throw ApiException.Refused($"'{project.Name}' has unsaved changes: save it first, or close with discardUnsavedChanges.");
            editor.Project = null;
            return new CloseProjectResult { ProjectName = project.Name, ProjectPath = project.Path };
        });

        api.MapGet("projects/current", (Editor editor) =>
        {
            var project = editor.Current;
            var info = new GetProjectInfoResult
            {
                ProjectName = project.Name, ProjectPath = project.Path, ProjectId = project.Id,
                ZennoPosterVersion = Version.Parse(Editor.ProductVersion), HasUnsavedChanges = project.HasUnsavedChanges
            };
            return project.HasUnsavedChanges ? info : project.FileToken(info);
        });
    }
}
