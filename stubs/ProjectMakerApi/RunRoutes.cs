// Stand-in for the ProjectMaker editor api: debug runs and recording. Nothing is really executed: a
// cube's run checks its parameters against its catalog variant and follows its branches.
using CyneRex.PublicApi.ProjectMaker.Dtos;
using CyneRex.TemplateManipulator.Schema;
using CyneRex.TemplateManipulator.Schema.Validation;
using LogLevel = CyneRex.PublicApi.ProjectMaker.Dtos.LogLevel;

namespace ProjectMakerApi;

public static class RunRoutes
{
    public static void Map(RouteGroupBuilder api)
    {
        api.MapPost("projects/current/actions/{groupId}/{actionId}/execute", (Editor editor, string groupId, string actionId) =>
        {
            var project = editor.Current;
            var (group, cube) = project.Find(actionId, groupId);
            return Run(project, group, cube);
        });

        api.MapGet("projects/current/actions/{groupId}/{actionId}/execute/status", (Editor editor, string groupId, string actionId) => Status(editor, actionId, groupId));
        // An omitted group arrives as an empty path segment: 'actions//{actionId}/execute/status'.
        api.MapGet("projects/current/actions/{**rest}", (Editor editor, string rest) => rest.Split('/') is ["", var actionId, "execute", "status"]
            ? Status(editor, actionId, null) : throw ApiException.NotFound($"No route 'actions/{rest}'."));

        api.MapPost("projects/current/start", (Editor editor) =>
        {
            var project = editor.Current;
            project.IsRunning = true;
            var visited = new HashSet<Cube>();
            var next = project.Cubes().FirstOrDefault();
            while (next.Cube != null && visited.Add(next.Cube))
            {
                var outcome = Run(project, next.Group, next.Cube);
                var to = outcome.ExecuteStatus == ExecuteStatus.Success ? outcome.SuccessActionId : outcome.FailActionId;
                next = to is null ? default : project.Find(to);
            }
            return new StartProjectResult { Started = true };
        });

        api.MapPost("projects/current/stop", (Editor editor) =>
        {
            editor.Current.IsRunning = false;
            return new StopProjectResult();
        });

        api.MapGet("projects/current/logs", (Editor editor, int skip, int take, int logLevel) => new GetExecutionLogsResult
        {
            Logs = editor.Current.Logs.Where(l => ((int)l.Level & logLevel) != 0).Skip(skip).Take(take).ToList()
        });

        api.MapGet("projects/current/last-error", (Editor editor) => editor.Current.LastError);

        api.MapGet("projects/current/recording", (Editor editor) => new GetRecordingResult { IsRecording = editor.Current.IsRecording });

        api.MapPut("projects/current/recording", (Editor editor, SetRecordingInput input) =>
        {
            editor.Current.IsRecording = input.IsRecording;
            return new SetRecordingResult();
        });
    }

    private static ExecuteActionStatusResult Status(Editor editor, string actionId, string? groupId)
    {
        var outcome = editor.Current.Outcomes.GetValueOrDefault(editor.Current.Find(actionId, groupId).Cube.Id);
        return new ExecuteActionStatusResult
        {
            ExecuteStatus = outcome?.ExecuteStatus ?? ExecuteStatus.NotExecuted, SuccessActionId = outcome?.SuccessActionId, FailActionId = outcome?.FailActionId
        };
    }

    /// <summary>Valid (or disabled) cubes succeed towards their OnSuccess successor; others fail towards OnError with the message as the last error.</summary>
    private static ExecuteActionResult Run(EditorProject project, EditorGroup group, Cube cube)
    {
        var found = Catalog.Instance.LookupByAddress(cube.Type, cube.Action)!;
        var verdict = cube.Disabled ? ValidationResult.Success : ParameterValidator.Validate(found.Category, found.Variant, cube.Parameters, cube.Results);
        var message = string.Join(" ", verdict.Errors.Select(e => e.Message));
        var outcome = verdict.IsValid
            ? new ExecuteActionResult { ExecuteStatus = ExecuteStatus.Success, SuccessActionId = project.Successor(group, cube, "OnSuccess").Target?.Id }
            : new ExecuteActionResult { ExecuteStatus = ExecuteStatus.Fail, FailActionId = cube.OnError };
        if (!verdict.IsValid)
            project.LastError = new GetLastErrorResult { ActionId = cube.Id, GroupId = group.Id, LastError = message };
        project.Outcomes[cube.Id] = outcome;
        project.Logs.Add(new ExecutionLogEntry
        {
            Time = DateTime.UtcNow, Level = verdict.IsValid ? LogLevel.Info : LogLevel.Error, ActionId = cube.Id, GroupId = group.Id,
            Message = $"{cube.Type}/{cube.Action} '{(cube.Name is { Length: > 0 } ? cube.Name : cube.Action)}': {(verdict.IsValid ? "done" : message)}"
        });
        return outcome;
    }
}
