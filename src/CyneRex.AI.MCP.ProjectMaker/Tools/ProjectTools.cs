/*
 * Exposes project-level operations of the ProjectMaker editor as MCP server tools: starting and
 * stopping a run, creating, opening, saving and closing a project, and rendering the schema to a
 * PNG. Each public method builds an input DTO from its arguments and passes it to the injected
 * INeuroBotIntegration. It then blocks on the returned task with .Result and copies selected
 * result fields into an anonymous object wrapped by McpToolResponse.Ok. Every body runs as a
 * delegate through the private Invoke helper, together with the tool name and an optional
 * parameter summary. The Description attributes are the text MCP clients read, and they set the
 * expected call order, such as SaveProject with a path right after CreateProject.
 */
using System.ComponentModel;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using CyneRex.AI.MCP.ProjectMaker.DTOs;
using CyneRex.PublicApi.ProjectMaker;
using CyneRex.PublicApi.ProjectMaker.Dtos;

namespace CyneRex.AI.MCP.ProjectMaker.Tools;

public class ProjectTools
{
    private const string ExampleProjectExt = ".droid";
    /// <summary>
    /// Shared by every tool method. Each call on it returns a task that the method waits on
    /// synchronously.
    /// </summary>
    private readonly INeuroBotIntegration _neuroBotIntegration;
    private readonly ILogger<ProjectTools> _logger;

    /// <summary>
    /// Stores both dependencies for use by every tool method.
    /// </summary>
    public ProjectTools(INeuroBotIntegration neuroBotIntegration, ILogger<ProjectTools> logger)
    {
        _neuroBotIntegration = neuroBotIntegration;
        _logger = logger;
    }

    /// <summary>
    /// Returns as soon as the integration's task completes, without waiting for the run to finish.
    /// Started is passed through as returned, so a false value still comes back inside an Ok
    /// response, not as a Fail.
    /// </summary>
    [McpServerTool, Description("Runs the ENTIRE current project from the start — the equivalent of clicking 'Play from start' ('С начала') in ProjectMaker. This is different from ExecuteAction, which runs only a single cube at the cursor. IMPORTANT: before calling this, ALWAYS call GetProjectStructure (and GetProjectInfo) first to read the project's actual contents. The user may have added or edited actions manually in ProjectMaker outside this conversation, so do NOT assume the project is empty or reason about it from memory — the project on screen is the source of truth, and an empty GetProjectStructure response is the only reliable signal that there is nothing to run. The run is triggered asynchronously and this tool returns once execution has started; it does NOT wait for the project to finish. To observe progress and completion, poll GetExecutionLogs, GetLastError, and/or GetProjectStructure (each action's ExecutionState). Use StopProject to abort a run. Requires a project to be open.")]
    public McpToolResponse StartProject()
    {
        return Invoke(nameof(StartProject), () =>
        {
            // .Result blocks this thread until the integration answers. If the task faults, the
            // exception (wrapped in an AggregateException) propagates out of this delegate into
            // McpToolInvoker.Invoke.
            var result = _neuroBotIntegration.StartProject(new StartProjectInput()).Result;
            return McpToolResponse.Ok(new { Started = result.Started });
        });
    }

    [McpServerTool, Description("Stops the currently running project — the equivalent of clicking 'Stop' in ProjectMaker. Safe to call even if nothing is running. Use this to abort a run previously started with StartProject.")]
    public McpToolResponse StopProject()
    {
        return Invoke(nameof(StopProject), () =>
        {
            // The result object is discarded, so any call that does not throw is reported as Ok
            // with a null payload.
            _ = _neuroBotIntegration.StopProject(new StopProjectInput()).Result;
            return McpToolResponse.Ok(null);
        });
    }

    /// <summary>
    /// The flag arrives as a string rather than a bool, so clients that send "true" as text are
    /// accepted. McpToolInvoker.ParseFlag turns it into the boolean sent to the integration.
    /// </summary>
    [McpServerTool, Description("Closes the current project — the equivalent of closing its tab in ProjectMaker. By default a project with unsaved changes is NOT closed and the call fails with failed_precondition, so no work is lost silently: call SaveProject first, or pass discardUnsavedChanges=\"true\" to drop the changes on purpose. Returns the closed project's name and file path (null for a never-saved project). Requires a project to be open.")]
    public McpToolResponse CloseProject(
        [Description("Pass \"true\" to close even if the project has unsaved changes, discarding them. Default (omitted/\"false\"): an unsaved project is left open and the call fails.")] string? discardUnsavedChanges = null)
    {
        // Parsed before Invoke is called, so this step runs outside the delegate that
        // McpToolInvoker.Invoke wraps. The summary records both the raw text and the parsed value:
        // an omitted argument interpolates as discardUnsavedChanges="" followed by whatever
        // ParseFlag returned for null.
        var discard = McpToolInvoker.ParseFlag(discardUnsavedChanges);

        return Invoke(nameof(CloseProject), () =>
        {
            var result = _neuroBotIntegration.CloseProject(new CloseProjectInput { DiscardUnsavedChanges = discard }).Result;
            // ProjectPath is echoed exactly as the integration returned it, including null for a
            // project that never had a file.
            return McpToolResponse.Ok(new { result.ProjectName, result.ProjectPath });
        }, $"discardUnsavedChanges=\"{discardUnsavedChanges}\" -> {discard}");
    }

    /// <summary>
    /// Takes no input. ProjectPath is returned even though a freshly created project has no file
    /// yet, so callers should not treat its value as a saved location.
    /// </summary>
    [McpServerTool, Description("Creates a new, empty project and opens it as the current project — the equivalent of File > New in ProjectMaker. The new project exists in memory ONLY and has no file on disk. IMPORTANT: immediately after CreateProject you MUST call SaveProject with a full file 'path' to persist it — until you do, the project is not saved anywhere and cannot be reliably opened or run. Choose a path whose parent DIRECTORY ALREADY EXISTS (e.g. the user's Desktop, 'C:\\\\Users\\\\<user>\\\\Desktop\\\\MyBot.droid'); do not invent folders like 'C:\\\\Projects' that may not exist, or the save will fail with a directory-not-found error. If unsure where to save, ask the user for the target path. Returns the new project's name and id.")]
    public McpToolResponse CreateProject()
    {
        return Invoke(nameof(CreateProject), () =>
        {
            var result = _neuroBotIntegration.CreateProject(new CreateProjectInput()).Result;
            return McpToolResponse.Ok(new { result.ProjectName, result.ProjectId, result.ProjectPath });
        });
    }

    /// <summary>
    /// path is forwarded unchanged, null included. Deciding between save in place and Save As is
    /// left to the integration, not to this method.
    /// </summary>
    [McpServerTool, Description("Saves the current project to disk. Leave 'path' empty to save in place to the project's existing file (File > Save). Provide 'path' to save to a specific file ('Save As'); a path is REQUIRED the first time a freshly created project is saved, since it has no file yet. The parent directory of 'path' must already exist. NOTE: the FIRST time a freshly created project is saved, if a file with the same name already exists at the target path, ProjectMaker shows the user a confirmation dialog asking whether to overwrite it (mirroring the Save dialog). If the user declines, the project is NOT saved and this returns a failure saying so — choose a different 'path' or ask the user. Saving an already-opened/previously-saved project never prompts. WARNING: that overwrite confirmation is a MODAL dialog shown on the ProjectMaker machine and it BLOCKS this call until a human clicks Yes/No. On an unattended/headless host where nobody can respond, the call will block until the HTTP request times out and then fail — to avoid this, save NEW projects to a 'path' that does not already exist. The file extension of 'path' is corrected to this product's project extension if it differs, so always read the returned path rather than assuming the one you passed. Returns the path the project was saved to plus a FRESHNESS TOKEN: 'fileHash' (lowercase hex SHA-256 of the project file bytes, read back from disk AFTER the save), 'fileSizeBytes', 'lastWriteTimeUtc' and 'projectVersion' (the product version stamped into the file). Use it to verify the file on disk really reflects your edits: after editing and saving, the hash differs from the previous save's hash, and OpenProject on the same unchanged file returns the IDENTICAL hash. Note the hash identifies the raw file bytes — re-saving may change it even without logical edits (the project file is a zip archive), so compare hashes between operations, not for logical project equality. 'fileHash' can be null in the rare case the saved file could not be read back — treat that as unverified and retry the save.")]
    public McpToolResponse SaveProject(
        [Description("Optional. Full target file path in an EXISTING directory, e.g. 'C:\\\\Users\\\\<user>\\\\Desktop\\\\MyBot.droid'. Empty/null = save in place to the existing file. Required when the current project has never been saved. Do not point at folders that may not exist (e.g. 'C:\\\\Projects') — the save will fail if the directory is missing.")] string? path = null)
    {
        return Invoke(nameof(SaveProject), () =>
        {
            // The returned ProjectPath can differ from the path passed in, because the extension
            // may be corrected. The hash, size, write time and version fields are relayed
            // untouched.
            var result = _neuroBotIntegration.SaveProject(new SaveProjectInput { Path = path }).Result;
            return McpToolResponse.Ok(new
            {
                result.ProjectName, result.ProjectPath,
                result.FileHash, result.FileSizeBytes, result.LastWriteTimeUtc, result.ProjectVersion
            });
        }, $"path={path}");
    }

    /// <summary>
    /// Unlike SaveProject, an empty path is rejected here before any call to the integration.
    /// </summary>
    [McpServerTool, Description("Opens an existing project file and makes it the current project — the equivalent of File > Open in ProjectMaker. The file must exist on disk. Returns the opened project's name, id and path, plus the same FRESHNESS TOKEN as SaveProject: 'fileHash' (lowercase hex SHA-256 of the project file bytes on disk), 'fileSizeBytes', 'lastWriteTimeUtc' and 'projectVersion' (the product version stamped into the file). Opening a file that has not changed since SaveProject returns the IDENTICAL fileHash and projectVersion, so you can verify the file on disk is the version that was saved.")]
    public McpToolResponse OpenProject(
        [Description("Full path to the project file to open, e.g. 'C:\\\\Projects\\\\MyBot.droid'.")] string path)
    {
        return Invoke(nameof(OpenProject), () =>
        {
            // Null, empty or whitespace-only input such as "  " returns a Fail response from
            // inside the delegate, so it still goes through Invoke and its logging. The parameter
            // summary is built by concatenation, so a null path shows as "path=".
            if (string.IsNullOrWhiteSpace(path))
            {
                return McpToolResponse.Fail("Project path is required.");
            }
            var result = _neuroBotIntegration.OpenProject(new OpenProjectInput { Path = path }).Result;
            return McpToolResponse.Ok(new
            {
                result.ProjectName, result.ProjectId, result.ProjectPath,
                result.FileHash, result.FileSizeBytes, result.LastWriteTimeUtc, result.ProjectVersion
            });
        }, "path=" + path);
    }

    /// <summary>
    /// The mode string defaults to the DiagramImageModes.Full constant, while the response reports
    /// the enum name. Both are expected to match the DiagramImageMode member names, since parsing
    /// below is by name.
    /// </summary>
    [McpServerTool, Description("Draws the current project's schema and returns it as a PNG, base64-encoded in 'imageBase64'. The picture is drawn from the project model, NOT captured from the screen, so it is the same whether the ProjectMaker window is on top, hidden behind something, or minimised. Two modes: 'Visible' draws only the part the user is looking at right now, at their current zoom; 'Full' draws every cube, group and static block, scaled down to fit the size limit. START WITH 'Visible' — every render costs tokens in proportion to its size, and the visible part is the smaller and cheaper of the two; only ask for 'Full' when you actually need the whole canvas, e.g. to check a layout you just changed. IMPORTANT, and it depends on what you get back. If 'imageBase64' says the image was omitted and attached to the conversation instead, then the host has given you the render as a real picture: look at it and answer from what you see. If 'imageBase64' instead holds actual base64 characters, you CANNOT see the image at all, so you must not say what it looks like, must not call it empty, and must not claim to be judging anything 'by the image' — the user is looking at the schema and a guess will mislead them. Either way NEVER copy base64 into your reply, as text or as a markdown image: one render is far more of it than a reply can hold, so it would be cut off mid-string and the user would see broken characters instead of a picture. Either way, ANSWER WITH THE CUBES, NOT THE COORDINATES. 'actionsInFrame' lists exactly which cubes are in the picture, in reading order, each with its id, group, type, action and name — that is what the user means by 'what do I see', so name those cubes and say how they relate. Raw coordinates on their own answer nothing. 'contentBounds' and 'viewportBounds' are there for when you need to reason about position, and GetProjectStructure gives the branches and the rest of the project around what is in frame. Pass maxWidth/maxHeight for a smaller, cheaper render when a rough look is enough. Requires a project with an open schema tab.")]
    public McpToolResponse GetDiagramImage(
        [Description("'Full' for the whole schema, 'Visible' for the part on screen right now. Defaults to 'Full'.")] string mode = DiagramImageModes.Full,
        [Description("Optional. Largest image width in pixels, capped at 4000. 0 = no width-specific limit. Cannot be combined with 'scale'.")] int maxWidth = 0,
        [Description("Optional. Largest image height in pixels, capped at 4000. 0 = no height-specific limit. Cannot be combined with 'scale'.")] int maxHeight = 0,
        [Description("Optional. Pixels per schema unit; 1 matches the schema window at 100% zoom. 0 = choose automatically (fits the long side into 1280 by default). Cannot be combined with maxWidth/maxHeight.")] double scale = 0)
    {
        return Invoke(nameof(GetDiagramImage), () =>
        {
            // Both checks are needed: TryParse is case-insensitive, so "visible" is accepted, but
            // it also accepts numeric text. For example, "7" parses to an undefined value;
            // IsDefined then rejects it, and the caller gets the list of valid names instead.
            if (!Enum.TryParse<DiagramImageMode>(mode, ignoreCase: true, out var parsedMode)
                || !Enum.IsDefined(typeof(DiagramImageMode), parsedMode))
            {
                return McpToolResponse.Fail($"Unknown mode '{mode}'. Use '{DiagramImageModes.Full}' or '{DiagramImageModes.Visible}'.");
            }

            // maxWidth, maxHeight and scale are copied without any range or combination check in
            // this method. scale is narrowed from double to float, so very precise values lose
            // digits.
            var input = new GetDiagramImageInput
            {
                Mode = parsedMode,
                MaxWidth = maxWidth,
                MaxHeight = maxHeight,
                Scale = (float)scale
            };
            // Blocks until the integration has rendered the image; rendering errors surface here
            // as exceptions.
            var result = _neuroBotIntegration.GetDiagramImage(input).Result;
            // Mode is turned into its name, so the client sees "Full" or "Visible" rather than a
            // number. ActionsInFrame, the bounds, IsTruncated and Note are relayed as returned,
            // alongside the base64 image.
            return McpToolResponse.Ok(new
            {
                result.ImageBase64,
                result.MimeType,
                result.Width,
                result.Height,
                result.Scale,
                Mode = result.Mode.ToString(),
                result.ContentBounds,
                result.ViewportBounds,
                result.IsTruncated,
                result.ActionsInFrame,
                result.Note
            });
        }, $"mode={mode}, maxWidth={maxWidth}, maxHeight={maxHeight}, scale={scale}");
    }

    /// <summary>
    /// The single route from every tool body to McpToolInvoker.Invoke. parameters is a readable
    /// summary of the arguments and is left null by the parameterless tools.
    /// </summary>
    private McpToolResponse Invoke(string toolName, Func<McpToolResponse> action, string? parameters = null)
        => McpToolInvoker.Invoke(_logger, toolName, action, parameters);
}
