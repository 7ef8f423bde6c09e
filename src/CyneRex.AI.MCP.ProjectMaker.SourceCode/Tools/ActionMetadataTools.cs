/*
 * Exposes project editing, inspection and execution operations as MCP server tools. Each tool is a
 * thin wrapper: it builds an input DTO, calls the injected integration service, blocks on .Result
 * for the reply, and copies only selected fields into an McpToolResponse. Every tool body runs
 * through the private Invoke, which passes the tool name, the body and a short argument summary to
 * McpToolInvoker together with the class logger. AddAction and UpdateAction parse their JSON
 * string arguments and run PreflightValidate against the schema catalog, so a bad request fails
 * before the integration is called. The graph tools fetch the project structure and filter or
 * reshape it locally, and GetProjectStructure falls back to an overview when the configured size
 * cap is exceeded.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using ModelContextProtocol.Server;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using CyneRex.AI.MCP.ProjectMaker.DTOs;
using CyneRex.AI.MCP.ProjectMaker.Options;
using CyneRex.AI.MCP.ProjectMaker.Projection;
using CyneRex.AI.MCP.ProjectMaker.Validation;
using CyneRex.PublicApi.ProjectMaker;
using CyneRex.PublicApi.ProjectMaker.Dtos;
using CyneRex.TemplateManipulator.Schema;
using CyneRex.TemplateManipulator.Schema.Validation;

namespace CyneRex.AI.MCP.ProjectMaker.Tools;

/// <summary>
/// Holds no per-call state of its own beyond the three injected dependencies, so the order in which
/// tools are called matters only through the project state behind the integration service.
/// </summary>
public class ActionMetadataTools
{
    /// <summary>
    /// Backend for every tool here; each of its calls is waited on with .Result, so a tool call
    /// holds its thread until the integration answers.
    /// </summary>
    private readonly INeuroBotIntegration _neuroBotIntegration;
    private readonly ILogger<ActionMetadataTools> _logger;
    /// <summary>
    /// Options snapshot; only FullStructureMaxChars is read, by GetProjectStructure, to cap the
    /// size of a detailed response.
    /// </summary>
    private readonly ProjectToolsOptions _projectToolsOptions;

    public ActionMetadataTools(INeuroBotIntegration neuroBotIntegration, ILogger<ActionMetadataTools> logger, IOptions<ProjectToolsOptions> projectToolsOptions)
    {
        _neuroBotIntegration = neuroBotIntegration;
        _logger = logger;
        // Value is read once here, so this instance keeps using the same options object for its
        // whole lifetime.
        _projectToolsOptions = projectToolsOptions.Value;
    }

    [McpServerTool]
    [Description("Returns the FULL catalog of available action TYPES (variants the engine can create), grouped by category. This is a static reference dump — it does NOT describe the actions placed in the current project; for that use GetProjectStructure (inventory) and GetActionDetails (parameters of one cube). The response is large; prefer FindActions(query, type) for targeted discovery and only call this when you genuinely need the full catalog.")]
    public McpToolResponse GetActionsCatalog()
        => Invoke(nameof(GetActionsCatalog), () =>
        {
            // Only Categories is copied into the response; any other members of the catalog result
            // are not exposed by this tool.
            var result = _neuroBotIntegration.GetActionsCatalog().Result;
            return McpToolResponse.Ok(new { result.Categories });
        });

    [McpServerTool]
    [Description("Search the action catalog by free-text query and/or action-type filter. Use this BEFORE AddAction to discover actions efficiently — the response is much smaller than GetActionsCatalog. Each result is a single variant with its type, action, description and parameter names. Follow up with GetActionSchema to fetch full parameter details before calling AddAction. If the response sets truncated=true and totalMatches is high (e.g. >15), narrow the search by passing a more specific query and/or a type filter rather than raising maxResults.")]
    public McpToolResponse FindActions(
        [Description("Free-text query — matches against type, action, descriptions, and parameter names (case-insensitive; any term may match — variants matching more terms, and matching in higher-weight fields, rank higher). Empty for no text filter.")]
        string? query = null,
        [Description("Action type filter (e.g. 'WebBrowser', 'Logic'). Empty for all types.")]
        string? type = null,
        [Description("Maximum number of variants to return. Default 10. Keep small; if you need broader exploration, narrow the query/type instead of raising this.")]
        int maxResults = 10
    )
        => Invoke(nameof(FindActions), () =>
        {
            // query, type and maxResults are forwarded exactly as received; no trimming or
            // clamping happens here, so a zero or negative maxResults reaches the integration
            // unchanged.
            var result = _neuroBotIntegration.FindActions(new FindActionsInput
            {
                Query = query,
                Type = type,
                MaxResults = maxResults
            }).Result;

            // TotalMatches and Truncated let the caller see how many variants fell outside
            // maxResults without fetching them.
            return McpToolResponse.Ok(new
            {
                result.TotalMatches,
                result.Truncated,
                result.Results
            });
        },
        parameters: $"query={query}, type={type}, maxResults={maxResults}");

    [McpServerTool]
    [Description("Get the full schema (parameters and result variables) for a single action variant identified by its (type, action) pair. Use this after FindActions to learn the exact parameter names, kinds, required-flags, possibleValues, and RequiredWhen rules before calling AddAction.")]
    public McpToolResponse GetActionSchema(
        [Description("Action type (category tag), e.g. 'WebBrowser'.")]
        string type,
        [Description("Action tag within that type, e.g. 'CMD_NAVIGATE'.")]
        string action
    )
        => Invoke(nameof(GetActionSchema), () =>
        {
            // The (type, action) pair is not checked against the local catalog here, unlike
            // AddAction and UpdateAction; the integration resolves it.
            var result = _neuroBotIntegration.GetActionSchema(new GetActionSchemaInput
            {
                Type = type,
                Action = action
            }).Result;

            // Fields are listed one by one, so a new member on the schema result stays out of the
            // tool output until it is added here.
            return McpToolResponse.Ok(new
            {
                result.Type,
                result.Action,
                result.Description,
                result.ActionTypeDescription,
                result.SchemaVersion,
                result.Parameters,
                result.Results,
                result.BindingDiscriminator,
                result.AcceptedBindings,
                Bindings = result.Bindings
            });
        },
        parameters: "type=" + type + ", action=" + action);

    /// <summary>
    /// Parses the parameters and results JSON, validates the variant, parameters and finder through
    /// PreflightValidate, and only then asks the integration to create the cube. Placement
    /// arguments (groupId, afterActionId, x, y) are forwarded as given; this method does not check
    /// that x/y and groupId/afterActionId are used exclusively.
    /// </summary>
    [McpServerTool]
    [Description("Adds an action to the project. Call FindActions / GetActionSchema first to learn valid (type, action) pairs and parameter names. By default the cube lands next to the cursor; name where it should go instead with groupId/afterActionId to slot it into an existing group, or with x/y to start a new group at a point on the schema (read GetLayout first to pick a free spot). Those two ways are mutually exclusive.")]
    public McpToolResponse AddAction(
        [Description("Action type (category tag), e.g. 'VariableOperations'. Use the value returned by FindActions / GetActionSchema verbatim.")]
        string type,
        [Description("Action tag within the type, e.g. 'SetValue'. Use the value returned by FindActions / GetActionSchema verbatim.")]
        string action,
        [Description("JSON with parameter values, e.g. '{\"Url\":\"https://example.com\"}'. Null if no parameters. If there are possible values then you can pass only one of those values for that specific parameter")]
        string? parameters = null,
        [Description("JSON mapping result types to variable names, e.g. '{\"OutputVariable\":\"myVar\"}'. Null if not needed. Use ONLY for output-variable results (OutputVariable / OutputVariable2 / OutputList / OutputTable). Do NOT set OnSuccess / OnError here — branch links are set via SetActionLinks, which writes the required 'groupId|actionId' target format.")]
        string? results = null,
        [Description("Optional. Element-finder JSON for HTML/Calabash actions. Required key `FinderType` selects the finder kind (DomFinder | XPathFinder | IntelliSearch | RawCoordinatesFinder | ElementFinderCalabash); other top-level keys are the finder's scalar fields, arrays are nested elements. Examples: DomFinder — '{\"FinderType\":\"DomFinder\",\"Tag\":\"div\",\"SearchCondition\":[{\"AttrName\":\"id\",\"AttrValue\":\"main\",\"SearchKind\":\"text\"}]}'. XPathFinder — '{\"FinderType\":\"XPathFinder\",\"XPath\":\"//div[@id=\\\"main\\\"]\"}'. Do NOT put FinderType in `parameters`; everything finder-related lives here. Use GetActionSchema to see which FinderType values the variant accepts and the field shape of each.")]
        string? finder = null,
        [Description("Optional. Put the cube in this existing group instead of using the cursor. On its own the cube goes last in the group; combine with afterActionId to pick the slot. Cannot be combined with x/y.")]
        string? groupId = null,
        [Description("Optional. Put the cube straight after this one, inside its group. Implies the group, so groupId can be left out. Nothing can follow a Switch, which is always last in its group. Cannot be combined with x/y.")]
        string? afterActionId = null,
        [Description("Optional left edge for the NEW group this cube starts. Pass together with y. Only meaningful when starting a new group, so it cannot be combined with groupId/afterActionId. Read GetLayout first: coordinates are only valid for the current frame, and an occupied spot is refused with what is in the way, the same as moving a group there would be.")]
        int? x = null,
        [Description("Optional top edge for the NEW group this cube starts. Pass together with x.")]
        int? y = null
    )
        => Invoke(nameof(AddAction), () =>
        {
            // A null, empty or literal "{}" argument leaves parsedParams null, so the integration
            // receives null rather than an empty dictionary; for example parameters="{}" gives
            // null, while "{ }" with a space is parsed and yields an empty dictionary.
            Dictionary<string, string?>? parsedParams = null;
            if (!string.IsNullOrEmpty(parameters) && parameters != "{}")
            {
                try
                {
                    // Values must be JSON strings or null: {"Count":5} throws JsonException
                    // because a number cannot bind to string, and a bare JSON null literal
                    // deserializes to a null dictionary.
                    parsedParams = JsonSerializer.Deserialize<Dictionary<string, string?>>(parameters);
                }
                catch (JsonException ex)
                {
                    // Returning a Fail from inside the lambda ends the call before validation or
                    // any integration request, so nothing in the project changes.
                    return McpToolResponse.Fail("Invalid parameters JSON: " + ex.Message);
                }
            }

            // Same empty/"{}" rule as parameters: a missing results map reaches validation and the
            // integration as null.
            Dictionary<string, string?>? parsedResults = null;
            if (!string.IsNullOrEmpty(results) && results != "{}")
            {
                try
                {
                    parsedResults = JsonSerializer.Deserialize<Dictionary<string, string?>>(results);
                }
                catch (JsonException ex)
                {
                    return McpToolResponse.Fail("Invalid results JSON: " + ex.Message);
                }
            }

            // PreflightValidate returns either a failure response or the parsed finder bindings;
            // bindings stays null when no finder JSON was supplied.
            var (validationFailure, bindings) = PreflightValidate(type, action, parsedParams, parsedResults, finderJson: finder);
            // Any preflight failure short-circuits here, so the integration is only reached with a
            // catalog-known, non-hidden variant whose parameters and finder passed validation.
            if (validationFailure is not null) return validationFailure;

            // The validated dictionaries and bindings go to the integration exactly as parsed;
            // placement fields are passed through without local resolution.
            var result = _neuroBotIntegration.AddAction(new AddActionInput
            {
                Type = type,
                Action = action,
                Parameters = parsedParams,
                Results = parsedResults,
                Bindings = bindings,
                GroupId = groupId,
                AfterActionId = afterActionId,
                X = x,
                Y = y
            }).Result;

            // The returned GroupId is the group the cube actually landed in, which can differ from
            // the groupId argument when afterActionId or x/y decided placement.
            return McpToolResponse.Ok(new
            {
                result.ActionId,
                result.GroupId
            });
        },
        parameters: "type=" + type + ", action=" + action);

    /// <summary>
    /// Follows the same parse-then-validate path as AddAction but targets an existing cube by
    /// actionId and groupId; the reply from the integration is discarded and only a bare success is
    /// returned.
    /// </summary>
    [McpServerTool]
    [Description("Updates an action in the project.")]
    public McpToolResponse UpdateAction(
        [Description("ID of an action to update")]
        string actionId,
        [Description("ID of a group where the action is located.")]
        string groupId,
        [Description("Action type (category tag), e.g. 'VariableOperations'. Use the value returned by FindActions / GetActionDetails verbatim.")]
        string type,
        [Description("Action tag within the type, e.g. 'SetValue'. Use the value returned by FindActions / GetActionDetails verbatim.")]
        string action,
        [Description("JSON with parameter values, e.g. '{\"Url\":\"https://example.com\"}'. Null if no parameters. If there are possible values then you can pass only one of those values for that specific parameter")]
        string? parameters = null,
        [Description("JSON mapping result types to variable names, e.g. '{\"OutputVariable\":\"myVar\"}'. Null if not needed. Use ONLY for output-variable results (OutputVariable / OutputVariable2 / OutputList / OutputTable). Do NOT set OnSuccess / OnError here — branch links are set via SetActionLinks, which writes the required 'groupId|actionId' target format.")]
        string? results = null,
        [Description("Optional. Element-finder JSON (same shape as in AddAction). Required key `FinderType`; other keys are the finder's scalar fields, arrays are nested elements. Validated pre-flight, then applied to the cube's element-finder.")]
        string? finder = null
    )
        => Invoke(nameof(UpdateAction), () =>
        {
            // Parsing rules match AddAction: null, empty or "{}" leaves the dictionary null, and
            // any non-string value fails the call.
            Dictionary<string, string?>? parsedParams = null;
            if (!string.IsNullOrEmpty(parameters) && parameters != "{}")
            {
                try
                {
                    parsedParams = JsonSerializer.Deserialize<Dictionary<string, string?>>(parameters);
                }
                catch (JsonException ex)
                {
                    return McpToolResponse.Fail("Invalid parameters JSON: " + ex.Message);
                }
            }

            Dictionary<string, string?>? parsedResults = null;
            if (!string.IsNullOrEmpty(results) && results != "{}")
            {
                try
                {
                    parsedResults = JsonSerializer.Deserialize<Dictionary<string, string?>>(results);
                }
                catch (JsonException ex)
                {
                    return McpToolResponse.Fail("Invalid results JSON: " + ex.Message);
                }
            }

            // Validation uses the type and action given by the caller, not the ones stored on the
            // cube, so the caller has to repeat the cube's current pair (or pass the new one) for
            // the parameter checks to apply to the right schema.
            var (validationFailure, bindings) = PreflightValidate(type, action, parsedParams, parsedResults, finderJson: finder);
            if (validationFailure is not null) return validationFailure;

            // The integration result is discarded; success is reported whenever the call completes
            // without the lambda returning a failure.
            _ = _neuroBotIntegration.UpdateAction(new UpdateActionInput
            {
                ActionId = actionId,
                GroupId = groupId,
                Type = type,
                Action = action,
                Parameters = parsedParams,
                Results = parsedResults,
                Bindings = bindings
            }).Result;

            return McpToolResponse.Ok();
        },
        parameters: $"actionId={actionId}, groupId={groupId}, type={type}, action={action}");

    [McpServerTool]
    [Description("Renames a single cube: sets the caption drawn on it in the schema and shown in the properties panel (the editor labels this field 'Comment'; it is the only name a cube has). Use it right after AddAction so the schema reads as a description of the flow instead of a wall of auto-captions like 'Navigate' or 'Pause'. Pass an empty string to clear the name and let the cube fall back to its auto-caption. Free text: no length limit, no forbidden characters, duplicates are fine, because names are never identifiers and links, the cursor and breakpoints all keep working through a rename. Read the current name back with GetActionDetails ('name') or GetProjectStructure ('label'). One caveat for localized projects: translations are stored per cube id against the previous text, so renaming leaves them pointing at the old string, exactly as renaming from the editor does.")]
    public McpToolResponse RenameAction(
        [Description("ID of the action to rename (from GetProjectStructure).")]
        string actionId,
        [Description("ID of the group containing the action (from GetProjectStructure).")]
        string groupId,
        [Description("The new name. Required: pass an empty string to clear the name rather than omitting the argument.")]
        string name
    )
        => Invoke(nameof(RenameAction), () =>
        {
            // name is forwarded untouched, so an empty string reaches the integration as a clear
            // request and surrounding whitespace is kept.
            var result = _neuroBotIntegration.RenameAction(new RenameActionInput
            {
                ActionId = actionId,
                GroupId = groupId,
                Name = name
            }).Result;

            // Echoes the stored name back, letting the caller confirm what was written.
            return McpToolResponse.Ok(new
            {
                result.ActionId,
                result.GroupId,
                result.Name
            });
        },
        parameters: $"actionId={actionId}, groupId={groupId}");

    [McpServerTool]
    [Description("Renames a group: sets the caption drawn above its frame on the schema. Groups have exactly one name and it works like a cube's: free text, empty string clears it, duplicates allowed, never used as an identifier. Name the groups you create with MoveActionsToGroup ('login', 'parse results', 'error handling') so the schema is readable at a glance. The frame grows to fit the caption, so the cubes inside shift down when it becomes taller and coordinates read from the schema before the rename go stale. Read the current name back from GetProjectStructure ('groupLabel').")]
    public McpToolResponse RenameGroup(
        [Description("ID of the group to rename (from GetProjectStructure, or the targetGroupId returned by MoveActionsToGroup).")]
        string groupId,
        [Description("The new name. Required: pass an empty string to clear the name rather than omitting the argument.")]
        string name
    )
        => Invoke(nameof(RenameGroup), () =>
        {
            // Like RenameAction, the name is not trimmed or checked here; an empty string is
            // forwarded as given.
            var result = _neuroBotIntegration.RenameGroup(new RenameGroupInput
            {
                GroupId = groupId,
                Name = name
            }).Result;

            // Only GroupId and Name are returned; group coordinates are not, so positions read
            // before the rename have to be fetched again.
            return McpToolResponse.Ok(new
            {
                result.GroupId,
                result.Name
            });
        },
        parameters: $"groupId={groupId}");

    /// <summary>
    /// Uses a block body because the raw actions JSON is taken out of the JsonElement before Invoke
    /// runs, so the same text feeds both the deserializer and the item count in the logged
    /// parameter summary.
    /// </summary>
    [McpServerTool]
    [Description("Moves one or more actions into either an existing group OR a freshly created group, and PARKS THE EDITOR CURSOR on the last moved cube so that the next AddAction lands AFTER it (i.e. inside the target group). Semantics: ONE call resolves AT MOST ONE target group and puts every action from the `actions` array into it. Two common workflows: (1) **Batch wrap** — collect N existing cubes into one new group in a single call: pass the whole N-item array with `targetGroupId=null`. (2) **Grow-and-isolate** — add a chunk of cubes via AddAction, then move that whole chunk (or just its last cube) into a new group with `targetGroupId=null`; because the cursor follows the last moved cube into the new group, subsequent AddAction calls keep landing in that new group, growing it chunk by chunk. Use this for things like splitting a long flat sequence into chunks of N cubes per group, or wrapping a loop body. Actions retain their IDs but report the target GroupId after the move. Empty source groups are removed by the engine automatically. A group is identified by its Id, but it does have a display name — call RenameGroup afterwards to caption the group you just created.")]
    public McpToolResponse MoveActionsToGroup(
        [Description("JSON array of {groupId, actionId} pairs identifying actions to move. Order matters — that is the order they will appear in the target group. To wrap N existing cubes into one new group in a single shot, pass all N items with `targetGroupId=null`. Example: `[{\"groupId\":\"src-id\",\"actionId\":\"a1\"},{\"groupId\":\"src-id\",\"actionId\":\"a2\"}, ...]`. To switch the cursor context for the grow-and-isolate workflow you can pass a single anchor cube and continue with AddAction afterwards.")]
        System.Text.Json.JsonElement actions,
        [Description("Existing target group ID. Leave empty / null to create a NEW group and put ALL actions from the `actions` array there. The new group's Id is returned in the response.")]
        string? targetGroupId = null,
        [Description("Within the target group, insert the moved actions immediately AFTER this action ID. Empty / null = append to the end (or place at the start of a freshly created group). The anchor must already exist in the target group BEFORE the move.")]
        string? afterActionId = null)
    {
        // actionsJson is computed once outside the lambda; CountOrZero in the summary and the
        // Deserialize call below both read this same string.
        var actionsJson = McpToolInvoker.AsRawJson(actions);
        return Invoke("MoveActionsToGroup", () =>
        {
            List<ActionRef> parsed;
            try
            {
                // Web defaults make property matching case-insensitive with camelCase names, so
                // keys like groupId and actionId bind regardless of case; an empty string is
                // replaced by "[]" and a JSON null falls back to an empty list through ??.
                parsed = JsonSerializer.Deserialize<List<ActionRef>>(
                    string.IsNullOrEmpty(actionsJson) ? "[]" : actionsJson,
                    new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? new List<ActionRef>();
            }
            catch (JsonException ex)
            {
                // Malformed JSON or a wrong shape (for example an object instead of an array)
                // fails here before any move is attempted.
                return McpToolResponse.Fail($"Invalid actions JSON: {ex.Message}");
            }

            // An empty list is still forwarded; only the integration decides what a move of zero
            // actions does.
            var result = _neuroBotIntegration.MoveActionsToGroup(new MoveActionsToGroupInput
            {
                Actions = parsed,
                TargetGroupId = targetGroupId,
                AfterActionId = afterActionId
            }).Result;

            // TargetGroupId is the only place the id of a freshly created group comes back when
            // targetGroupId was null.
            return McpToolResponse.Ok(new
            {
                result.TargetGroupId,
                result.MovedActions
            });
        }, parameters: $"count={CountOrZero(actionsJson)}, target={targetGroupId ?? "<new>"}");
    }

    /// <summary>
    /// Counts top-level array items for the logging summary and never throws: "[{},{}]" gives 2,
    /// "{}" gives 0 because the root is not an array, and malformed or empty text makes
    /// JsonDocument.Parse throw, which is swallowed and yields 0.
    /// </summary>
    private static int CountOrZero(string raw)
    {
        try
        {
            // The null fallback to "[]" means a null argument counts as 0; the using disposes the
            // document so its pooled buffers are returned.
            using var doc = JsonDocument.Parse(raw ?? "[]");
            return doc.RootElement.ValueKind == JsonValueKind.Array
                ? doc.RootElement.GetArrayLength()
                : 0;
        }
        catch
        {
            return 0;
        }
    }

    [McpServerTool]
    [Description("Removes an action from the project.")]
    public McpToolResponse RemoveAction(
        [Description("ID of the action to remove")]
        string actionId,
        [Description("ID of the group where the action is located")]
        string groupId
    )
        => Invoke(nameof(RemoveAction), () =>
        {
            // The integration result is discarded, so the response carries no information about
            // the removed cube beyond success.
            _ = _neuroBotIntegration.RemoveAction(new RemoveActionInput
            {
                ActionId = actionId,
                GroupId = groupId
            }).Result;

            return McpToolResponse.Ok();
        },
        parameters: "actionId=" + actionId + ", groupId=" + groupId);

    [McpServerTool]
    [Description("Gets the current cursor position in the project diagram.")]
    public McpToolResponse GetCursor()
        => Invoke(nameof(GetCursor), () =>
        {
            // Returns the cube the cursor sits on, which AddAction uses as its default insertion
            // point when no placement argument is given.
            var result = _neuroBotIntegration.GetCursor().Result;
            return McpToolResponse.Ok(new
            {
                result.ActionId,
                result.GroupId
            });
        });

    [McpServerTool]
    [Description("Sets the cursor to a specific action in the project diagram.")]
    public McpToolResponse SetCursor(
        [Description("ID of the action to set the cursor to")]
        string actionId,
        [Description("ID of the group where the action is located")]
        string? groupId = null
    )
        => Invoke(nameof(SetCursor), () =>
        {
            // groupId may be null and is forwarded as null; the integration is left to resolve the
            // group from actionId.
            _ = _neuroBotIntegration.SetCursor(new SetCursorInput
            {
                ActionId = actionId,
                GroupId = groupId
            }).Result;

            return McpToolResponse.Ok();
        },
        parameters: "actionId=" + actionId + ", groupId=" + groupId);

    [McpServerTool]
    [Description("Executes a single action in the project at the current cursor position.")]
    public McpToolResponse ExecuteAction(
        [Description("ID of the action to execute")]
        string actionId,
        [Description("ID of the group where the action is located")]
        string groupId
    )
        => Invoke(nameof(ExecuteAction), () =>
        {
            // The description says the action runs at the cursor position, but the request carries
            // the explicit actionId and groupId given here.
            var result = _neuroBotIntegration.ExecuteAction(new ExecuteActionInput
            {
                ActionId = actionId,
                GroupId = groupId
            }).Result;

            // ExecuteStatus is converted with ToString, so the enum goes out as its member name
            // rather than its numeric value.
            return McpToolResponse.Ok(new
            {
                ExecuteStatus = result.ExecuteStatus.ToString(),
                result.SuccessActionId,
                result.FailActionId
            });
        },
        parameters: "actionId=" + actionId + ", groupId=" + groupId);

    [McpServerTool]
    [Description("Gets the execution status of an action.")]
    public McpToolResponse GetExecuteActionStatus(
        [Description("ID of the action to get the status of")]
        string actionId,
        [Description("ID of the group where the action is located")]
        string? groupId = null
    )
        => Invoke(nameof(GetExecuteActionStatus), () =>
        {
            // Same input shape as SetCursor: groupId is optional and passed through as null when
            // omitted.
            var result = _neuroBotIntegration.GetExecuteActionStatus(new ExecuteActionStatusInput
            {
                ActionId = actionId,
                GroupId = groupId
            }).Result;

            // The reply shape matches ExecuteAction, so the status and both branch targets read
            // the same way from either tool.
            return McpToolResponse.Ok(new
            {
                ExecuteStatus = result.ExecuteStatus.ToString(),
                result.SuccessActionId,
                result.FailActionId
            });
        },
        parameters: "actionId=" + actionId + ", groupId=" + groupId);

    [McpServerTool]
    [Description("Gets execution logs from the project. LogLevel flags: Info=1, Warning=2, Error=4. Combine with addition (e.g. 7 for all).")]
    public McpToolResponse GetExecutionLogs(
        [Description("Log level flags: Info=1, Warning=2, Error=4. Combine with addition (e.g. 7 for all)")]
        uint logLevel = 7,
        [Description("Number of log entries to skip")]
        int skipCount = 0,
        [Description("Maximum number of log entries to return")]
        int maxCount = 50
    )
        => Invoke(nameof(GetExecutionLogs), () =>
        {
            // The uint is cast straight to the LogLevel enum without a range check; flags combine
            // by addition because they are distinct bits, so Warning plus Error is 2 + 4 = 6 and
            // the default 7 selects all three.
            var result = _neuroBotIntegration.GetExecutionLogs(new GetExecutionLogsInput
            {
                LogLevel = (CyneRex.PublicApi.ProjectMaker.Dtos.LogLevel)logLevel,
                SkipCount = skipCount,
                MaxCount = maxCount
            }).Result;

            // Only Logs is returned; skipCount and maxCount paging is applied by the integration.
            return McpToolResponse.Ok(new { result.Logs });
        },
        parameters: $"logLevel={logLevel}, skipCount={skipCount}, maxCount={maxCount}");

    [McpServerTool]
    [Description("Gets the last error that occurred during project execution.")]
    public McpToolResponse GetLastError()
        => Invoke(nameof(GetLastError), () =>
        {
            // ActionId and GroupId identify the cube tied to the last error, so the caller can
            // inspect it with GetActionDetails.
            var result = _neuroBotIntegration.GetLastError().Result;
            return McpToolResponse.Ok(new
            {
                result.ActionId,
                result.GroupId,
                result.LastError
            });
        });

    [McpServerTool]
    [Description("Gets information about the current project, INCLUDING a freshness check of its project file on disk. 'hasUnsavedChanges' is true when the project open in ProjectMaker has edits that have NOT been written to disk yet — in that case you MUST call SaveProject before running the project in ZennoPoster, or it will run the stale on-disk version. 'fileHash' (lowercase hex SHA-256 of the project file bytes on disk), 'fileSizeBytes' and 'lastWriteTimeUtc' describe the SAVED file and match the token returned by SaveProject/OpenProject for the same unchanged file. The hash is computed lazily and is ONLY populated when hasUnsavedChanges is false — when there are unsaved edits (or the project was never saved) these three fields are null, because the on-disk file no longer represents the current project; save first, then re-read to get a matching hash.")]
    public McpToolResponse GetProjectInfo()
        => Invoke(nameof(GetProjectInfo), () =>
        {
            // The versions are converted with ?.ToString(), so a missing version is returned as
            // null instead of failing the call.
            var result = _neuroBotIntegration.GetProjectInfo(new GetProjectInfoInput()).Result;
            // FileHash, FileSizeBytes and LastWriteTimeUtc are copied as returned; whether they
            // are null for unsaved projects is decided by the integration, not here.
            return McpToolResponse.Ok(new
            {
                result.ProjectName,
                result.ProjectPath,
                result.ProjectId,
                ZennoPosterVersion = result.ZennoPosterVersion?.ToString(),
                ProjectMinVersion = result.ProjectMinVersion?.ToString(),
                result.LastModified,
                result.IsZDroid,
                result.IsRealPhone,
                result.HasUnsavedChanges,
                result.FileHash,
                result.FileSizeBytes,
                result.LastWriteTimeUtc
            });
        });

    [McpServerTool]
    [Description("Reads the project graph, built from the domain model. To keep the payload small on large projects it is TIERED:\n• DEFAULT (no args) → an OVERVIEW only: 'groups' (each: groupId, label, actionCount; x/y added only when you drill in), 'startActionId'/'startGroupId', 'goodEndActionId'/'goodEndGroupId' and 'badEndActionId'/'badEndGroupId' (the first cube wired AFTER the Good End / Bad End static block, i.e. the chain that runs once the flow finishes or fails; null when nothing is wired there, which is normal and not an error; the blocks themselves have no id and no input port, so they are never a link target: a cube reaches Bad End by failing with an EMPTY OnError branch), 'endActionIds' (the flow's terminal cubes — to add something \"at the very end\", pick one of them and use AddAction with afterActionId; do NOT search for the end by walking connections or reading layout coordinates), and 'summary' (groupCount/actionCount/linkCount). No per-cube nodes or links. Start here.\n• groupId set → the OVERVIEW plus 'nodes' and 'links' for THAT group only (outgoing links included, even cross-group). Use this to drill into one group.\n• full=true → the WHOLE graph at once. LAST RESORT: on a large project this is huge (tens of thousands of tokens) and usually wasteful. To understand or explain a project, DON'T dump it all — read the overview, then drill into the relevant groups with groupId (a handful of scoped reads is far cheaper than full). Reserve full=true for when you truly must see every cube and edge together.\nNode fields: actionId, groupId, type, action, label (present only when set), and the flags isStart/isSwitch/disabled/breakpoint/optional/onErrorPath (present only when true). onErrorPath is broader than \"reachable via an OnError link\": it also covers every cube on the chain wired after Bad End, even though no OnError edge points into that chain directly — treat it as \"belongs to the failure/cleanup path\", not as proof of an incoming OnError link. Link fields: actionId (source), targetActionId, branch ('OnSuccess'/'OnError'/'Default'/'Case:N'), implicit (present only when true). Parameter VALUES are NOT included — call GetActionDetails for one cube. To FIND a placed cube by name/meaning/type, use SearchProjectActions instead of drilling groups. Then FindPath / GetActionConnections to navigate.")]
    public McpToolResponse GetProjectStructure(
        [Description("Optional. Drill into this single group — returns its nodes + outgoing links (plus the overview). Empty/null = overview only, unless full=true.")]
        string? groupId = null,
        [Description("Optional LAST-RESORT flag. Pass \"true\" ONLY when you must see the entire graph at once — on large projects this is very large and usually wasteful. To explain/understand a project, leave this off and drill groups with groupId instead. Ignored when groupId is set. Default false.")]
        string? full = null
    )
        => Invoke(nameof(GetProjectStructure), () =>
        {
            // scoped is true when groupId is non-empty; groupId is forwarded to the integration
            // and whatever actions and links come back are reshaped below.
            var scoped = !string.IsNullOrEmpty(groupId);
            // full is parsed by McpToolInvoker.ParseFlag; it only changes the outcome for unscoped
            // reads, because a scoped read already sets includeDetail.
            var wantFull = McpToolInvoker.ParseFlag(full);
            var result = _neuroBotIntegration.GetProjectStructure(new GetProjectStructureInput
            {
                GroupId = groupId
            }).Result;

            // Null collections become empty ones so the grouping, counting and link scans below
            // never dereference null.
            var actions = result.Actions ?? Array.Empty<ActionInfo>();
            var links = result.Links ?? new List<ActionLink>();
            // includeDetail decides both whether groups carry x/y and whether nodes and links are
            // added to the body.
            var includeDetail = scoped || wantFull;

            // The null-conditional filter drops null entries and actions without a group; GroupBy
            // keeps groups in the order their first action appears in the structure.
            var slimGroups = actions.Where(a => a?.GroupId != null)
                .GroupBy(a => a.GroupId!)
                .Select(g => SlimGroup(g, includeDetail))
                .ToArray();
            // A dictionary is used so keys such as endActionIds, nodes, links and truncated can be
            // added or replaced conditionally.
            var body = new Dictionary<string, object?>
            {
                ["groups"] = slimGroups,
                ["startActionId"] = result.StartActionId,
                ["startGroupId"] = result.StartGroupId,
                ["goodEndActionId"] = result.GoodEndActionId,
                ["goodEndGroupId"] = result.GoodEndGroupId,
                ["badEndActionId"] = result.BadEndActionId,
                ["badEndGroupId"] = result.BadEndGroupId,
                ["summary"] = new
                {
                    groupCount = slimGroups.Length,
                    actionCount = actions.Length,
                    linkCount = links.Count,
                    includeDetail
                }
            };

            // Terminal cubes: those with no outgoing link other than OnError.
            // Reported on every read except a single-group drill-in.
            object? endActionIds = null;
            if (!scoped)
            {
                // Collects the source id of every link whose branch is not OnError, so OnSuccess,
                // Default, Case:N and implicit links all mark a cube as continuing; for example a
                // cube A whose only link is OnError to B is terminal.
                var continuing = new HashSet<string>(
                    links.Where(l => l != null && l.Branch != "OnError" && !string.IsNullOrEmpty(l.ActionId))
                         .Select(l => l!.ActionId!));
                // Any action whose id is missing from continuing is reported, with its group, as
                // an end of the flow.
                endActionIds = actions
                    .Where(a => a?.ActionId != null && !continuing.Contains(a.ActionId!))
                    .Select(a => new { ActionId = a!.ActionId, GroupId = a.GroupId })
                    .ToArray();
                // Stored in endActionIds as well as in the body so the degraded response below can
                // put the same list back.
                body["endActionIds"] = endActionIds;
            }

            if (includeDetail)
            {
                // Nodes and links are reduced by SlimNode and SlimLink, which drop false flags and
                // empty labels to keep the payload small.
                body["nodes"] = actions.Select(SlimNode).ToArray();
                body["links"] = links.Select(SlimLink).ToArray();

                // A FullStructureMaxChars of zero or less disables the cap, and then the body is
                // not serialized just to be measured.
                var maxChars = _projectToolsOptions.FullStructureMaxChars;
                // Size is the character length of the whole body, including the nodes and links
                // just added, serialized with McpToolResponse.BodyOptions; for example with a
                // limit of 200000 a 350000-character body is degraded.
                var size = maxChars > 0 ? JsonSerializer.Serialize(body, DTOs.McpToolResponse.BodyOptions).Length : 0;
                if (maxChars > 0 && size > maxChars)
                {
                    // The warning records the measured size, the limit and whether the read was
                    // scoped, so an oversized response can be traced in the logs.
                    _logger.LogWarning("GetProjectStructure: detailed body ({Size} chars) exceeds ProjectTools:FullStructureMaxChars ({Limit}); degrading to overview (scoped={Scoped}).",
                        size, maxChars, scoped);
                    // Groups are rebuilt with includeDetail false, so they lose their x/y
                    // coordinates as well as the per-cube nodes and links.
                    var overview = actions.Where(a => a?.GroupId != null)
                        .GroupBy(a => a.GroupId!)
                        .Select(g => SlimGroup(g, false))
                        .ToArray();
                    // The whole body is replaced rather than edited: nodes and links disappear,
                    // summary reports includeDetail false, and truncated explains which limit was
                    // hit.
                    body = new Dictionary<string, object?>
                    {
                        ["groups"] = overview,
                        ["startActionId"] = result.StartActionId,
                        ["startGroupId"] = result.StartGroupId,
                        ["goodEndActionId"] = result.GoodEndActionId,
                        ["goodEndGroupId"] = result.GoodEndGroupId,
                        ["badEndActionId"] = result.BadEndActionId,
                        ["badEndGroupId"] = result.BadEndGroupId,
                        ["summary"] = new { groupCount = overview.Length, actionCount = actions.Length, linkCount = links.Count, includeDetail = false },
                        ["truncated"] = scoped
                            ? new
                            {
                                reason = "group-too-large",
                                groupId,
                                actionCount = actions.Length,
                                limit = maxChars,
                                hint = "This group is too large to return in full. Use GetActionDetails(actionId) for a specific cube (groupId is resolved automatically), or GetActionConnections to navigate around it."
                            }
                            : (object)new
                            {
                                // The unscoped variant omits groupId and tells the caller to drill
                                // into groups instead of retrying full=true.
                                reason = "full-graph-too-large",
                                actionCount = actions.Length,
                                limit = maxChars,
                                hint = "Full graph omitted: it exceeds the response size limit. Read the groups you need with groupId, or use GetActionDetails(actionId) for a specific cube — its groupId is resolved automatically."
                            }
                    };
                    // Keep the ends on the reduced response.
                    if (endActionIds != null)
                    {
                        // endActionIds is null for scoped reads, so a degraded drill-in carries no
                        // ends key, just as an undegraded drill-in does not.
                        body["endActionIds"] = endActionIds;
                    }
                }
            }

            // The body dictionary is serialized as-is, so its keys appear in the response exactly
            // as spelled here.
            return McpToolResponse.Ok(body);
        },
        parameters: "groupId=" + groupId + ", full=" + full);

    [McpServerTool]
    [Description("Searches the cubes PLACED in the current project — by cube label, group label, cube type or action name (case-insensitive substring for 'query', exact match for 'type'/'action'). Computed server-side over the whole graph in one call: ALWAYS use this to locate a cube by meaning/name/type instead of drilling groups with GetProjectStructure or walking GetActionConnections — those burn tokens on large projects. Returns compact matches: actionId, groupId, groupLabel, label, type, action. NOT the same as FindActions, which searches the CATALOG of available cube types and never finds a placed cube.")]
    public McpToolResponse SearchProjectActions(
        [Description("Case-insensitive substring matched against the cube's label, its group's label, its type and its action name. Optional when 'type' or 'action' is given.")]
        string? query = null,
        [Description("Optional. Exact cube type to filter by (e.g. 'Logic', 'WebBrowser').")]
        string? type = null,
        [Description("Optional. Exact action name to filter by (e.g. 'Pause', 'CMD_NAVIGATE').")]
        string? action = null,
        [Description("Optional. Maximum matches to return, default 30.")]
        int maxResults = 30)
        => Invoke(nameof(SearchProjectActions), () =>
        {
            // Whitespace-only arguments count as absent, so type="  " applies no type filter.
            var hasQuery = !string.IsNullOrWhiteSpace(query);
            var hasType = !string.IsNullOrWhiteSpace(type);
            var hasAction = !string.IsNullOrWhiteSpace(action);
            // At least one filter is required, which keeps the tool from returning every cube in
            // the project.
            if (!hasQuery && !hasType && !hasAction)
            {
                return McpToolResponse.Fail("Provide a query and/or a type/action filter.");
            }

            // The whole-project structure is requested (no GroupId), so a search covers all groups
            // in one call.
            var result = _neuroBotIntegration.GetProjectStructure(new GetProjectStructureInput()).Result;
            var actions = result.Actions ?? Array.Empty<ActionInfo>();

            // A null or empty field never matches; otherwise the comparison is a case-insensitive
            // ordinal substring test.
            bool Contains(string? haystack, string needle) =>
                !string.IsNullOrEmpty(haystack) &&
                haystack.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;

            // All filters combine with AND; type and action compare whole strings ignoring case,
            // while query matches if any of label, group label, type or action contains it, so
            // "nav" finds an action named CMD_NAVIGATE.
            var matches = actions.Where(a => a?.ActionId != null)
                .Where(a => !hasType || string.Equals(a.Type, type, StringComparison.OrdinalIgnoreCase))
                .Where(a => !hasAction || string.Equals(a.Action, action, StringComparison.OrdinalIgnoreCase))
                .Where(a => !hasQuery ||
                            Contains(a.Label, query!) || Contains(a.GroupLabel, query!) ||
                            Contains(a.Type, query!) || Contains(a.Action, query!))
                .ToList();

            // A zero or negative maxResults falls back to 30.
            var limit = maxResults > 0 ? maxResults : 30;
            // Take keeps the order of the structure's action list, so results come back in project
            // order, not ranked.
            var slim = matches.Take(limit).Select(a => new
            {
                actionId = a.ActionId,
                groupId = a.GroupId,
                groupLabel = a.GroupLabel,
                label = a.Label,
                type = a.Type,
                action = a.Action
            }).ToArray();

            // totalMatches counts every match before the limit; with 45 matches and a limit of 30,
            // 30 are returned and truncated is true.
            return McpToolResponse.Ok(new
            {
                totalMatches = matches.Count,
                truncated = matches.Count > slim.Length,
                matches = slim
            });
        },
        parameters: $"query={query}, type={type}, action={action}, maxResults={maxResults}");

    // -----------------------------------------------------------------------
    // Shared helpers for the tools above
    // -----------------------------------------------------------------------

    private static bool TryParseOptionalFlag(string? raw, string name, out bool? value, out string? error)
    {
        // Three outcomes: a null or blank argument returns true with value null (leave unchanged),
        // a recognised token returns true with a bool, and anything else returns false with an
        // error message.
        value = null;
        error = null;
        if (string.IsNullOrWhiteSpace(raw))
            return true;
        // The input is trimmed, so " Yes " is accepted; only 1/true/yes and 0/false/no are
        // recognised, with the words compared ignoring case.
        var s = raw.Trim();
        if (s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase) || s.Equals("yes", StringComparison.OrdinalIgnoreCase))
        {
            value = true;
            return true;
        }
        if (s == "0" || s.Equals("false", StringComparison.OrdinalIgnoreCase) || s.Equals("no", StringComparison.OrdinalIgnoreCase))
        {
            value = false;
            return true;
        }
        // The message quotes the original untrimmed argument and the parameter name, so the caller
        // sees exactly what was rejected.
        error = $"'{name}' must be true or false (got '{raw}').";
        return false;
    }

    /// <summary>
    /// Builds one group entry from a grouping; GroupBy never yields an empty grouping, so First()
    /// cannot throw, and label and x/y are read from that first action.
    /// </summary>
    private static Dictionary<string, object?> SlimGroup(System.Linq.IGrouping<string, ActionInfo> g, bool includeDetail)
    {
        var first = g.First();
        var slim = new Dictionary<string, object?>
        {
            ["groupId"] = g.Key,
            ["actionCount"] = g.Count()
        };
        // The label key is left out when empty, so an unnamed group carries only groupId and
        // actionCount.
        if (!string.IsNullOrEmpty(first.GroupLabel)) slim["label"] = first.GroupLabel;
        if (includeDetail)
        {
            // Coordinates come from the first action's X and Y and are included only on detailed
            // reads.
            slim["x"] = first.X;
            slim["y"] = first.Y;
        }
        return slim;
    }

    /// <summary>
    /// Flags are written only when true and label only when non-empty; a plain cube with no caption
    /// yields just actionId, groupId, type and action.
    /// </summary>
    private static Dictionary<string, object?> SlimNode(ActionInfo n)
    {
        var node = new Dictionary<string, object?>
        {
            ["actionId"] = n.ActionId,
            ["groupId"] = n.GroupId,
            ["type"] = n.Type,
            ["action"] = n.Action
        };
        if (!string.IsNullOrEmpty(n.Label)) node["label"] = n.Label;
        if (n.IsStart) node["isStart"] = true;
        if (n.IsSwitch) node["isSwitch"] = true;
        if (n.Disabled) node["disabled"] = true;
        if (n.Breakpoint) node["breakpoint"] = true;
        if (n.Optional) node["optional"] = true;
        if (n.OnErrorPath) node["onErrorPath"] = true;
        return node;
    }

    /// <summary>
    /// Produces the three always-present link fields; implicit is added only when IsImplicit is
    /// true.
    /// </summary>
    private static Dictionary<string, object?> SlimLink(ActionLink l)
    {
        var link = new Dictionary<string, object?>
        {
            ["actionId"] = l.ActionId,
            ["targetActionId"] = l.TargetActionId,
            ["branch"] = l.Branch
        };
        // Leaving implicit out when false keeps explicit links, which are the common case, to
        // three keys.
        if (l.IsImplicit) link["implicit"] = true;
        return link;
    }

    [McpServerTool]
    [Description("Finds the shortest execution route between two cubes by following outgoing branches (OnSuccess/OnError/Default/Case, including the implicit next-in-group). Returns found=true with an ordered 'steps' list — each step is {actionId, groupId, branch, implicit}, where 'branch' is the branch taken from the PREVIOUS step to reach this cube (null for the source). 'length' is the number of hops. Returns found=false when no route exists. Use GetProjectStructure first to discover cube ids.")]
    public McpToolResponse FindPath(
        [Description("Source cube actionId (from GetProjectStructure).")]
        string fromActionId,
        [Description("Destination cube actionId (from GetProjectStructure).")]
        string toActionId
    )
        => Invoke(nameof(FindPath), () =>
        {
            // The full structure is fetched and a new ProjectGraph is built on each call; nothing
            // is cached between tool calls.
            var structure = _neuroBotIntegration.GetProjectStructure(new GetProjectStructureInput()).Result;
            var graph = new ProjectGraph(structure);
            // Both endpoints are checked before searching, so an unknown id gives a specific
            // failure instead of a plain found=false.
            if (!graph.Contains(fromActionId))
            {
                return McpToolResponse.Fail($"Source action '{fromActionId}' not found in the project graph.");
            }
            if (!graph.Contains(toActionId))
            {
                return McpToolResponse.Fail($"Destination action '{toActionId}' not found in the project graph.");
            }

            // The route search itself is done by ProjectGraph.FindPath; this method only validates
            // ids and projects the result.
            var result = graph.FindPath(fromActionId, toActionId);
            // length counts hops, so steps [A, B, C] give length 2; the anonymous member is named
            // implicit_ because implicit is a C# keyword.
            return McpToolResponse.Ok(new
            {
                found = result.Found,
                fromActionId,
                toActionId,
                length = result.Found ? result.Steps!.Count - 1 : 0,
                steps = result.Steps!.Select(s => new
                    {
                        actionId = s.ActionId,
                        groupId = s.GroupId,
                        branch = s.Branch,
                        implicit_ = s.Implicit
                    }).ToArray()
            });
        },
        parameters: $"from={fromActionId}, to={toActionId}");

    [McpServerTool]
    [Description("Returns every link touching a single cube: 'outgoing' branches (its OnSuccess/OnError/Default/Case, including the implicit next-in-group) and 'incoming' edges (every cube that points at it). Each edge is {branch, actionId, groupId, implicit}, where actionId is the OTHER endpoint (target for outgoing, source for incoming). 'isStart' is true when this cube is the project entry point. Use this to see how a cube is wired before rerouting links with SetActionLinks.")]
    public McpToolResponse GetActionConnections(
        [Description("Cube actionId to inspect (from GetProjectStructure).")]
        string actionId
    )
        => Invoke(nameof(GetActionConnections), () =>
        {
            // As in FindPath, the graph is rebuilt from a fresh whole-project structure on every
            // call.
            var structure = _neuroBotIntegration.GetProjectStructure(new GetProjectStructureInput()).Result;
            var graph = new ProjectGraph(structure);

            // Lookup failure is reported through conn.Found rather than an exception, so an
            // unknown id becomes a Fail response.
            var conn = graph.GetConnections(actionId);
            if (!conn.Found)
            {
                return McpToolResponse.Fail($"Action '{actionId}' not found in the project graph.");
            }

            // Outgoing and incoming edges use the same four-field shape; actionId is always the
            // other endpoint of the edge.
            return McpToolResponse.Ok(new
            {
                actionId = conn.ActionId,
                groupId = conn.GroupId,
                isStart = conn.IsStart,
                outgoing = conn.Outgoing.Select(e => new
                {
                    branch = e.Branch,
                    actionId = e.ActionId,
                    groupId = e.GroupId,
                    implicit_ = e.Implicit
                }).ToArray(),
                incoming = conn.Incoming.Select(e => new
                {
                    branch = e.Branch,
                    actionId = e.ActionId,
                    groupId = e.GroupId,
                    implicit_ = e.Implicit
                }).ToArray()
            });
        },
        parameters: "actionId=" + actionId);

    [McpServerTool]
    [Description("Returns the name, parameters, results and active element-finder currently set on a single action in the project, identified by actionId and groupId. Use this to inspect what an existing cube does before changing it — then call UpdateAction with the same (type, action) and modified parameters. Prefer this flow over RemoveAction + AddAction when the user asks to fix or tweak an existing cube. The 'finder' field (when present) shows the active selector and its fields — e.g. for HtmlElement cubes with XPathFinder it includes the XPath expression. 'name' is the stored name that RenameAction writes, so it is empty for any cube nobody has named. The 'label' in GetProjectStructure is what the schema actually draws and can differ from it, so answer from 'label' when the user asks what a cube is called. Also returns the cube's four user flags — disabled, breakpoint, optional and comment — which are written with SetActionProperties, not with UpdateAction.")]
    public McpToolResponse GetActionDetails(
        [Description("ID of the action to inspect (from GetProjectStructure).")]
        string actionId,
        [Description("Optional. ID of the group containing the action. Omit it when you only know the actionId — the group is resolved from the project graph automatically.")]
        string? groupId = null
    )
        => Invoke(nameof(GetActionDetails), () =>
        {
            // When groupId is omitted, the full structure is fetched and the first action with an
            // exactly equal id supplies the group, at the cost of an extra structure read.
            if (string.IsNullOrEmpty(groupId))
            {
                var structure = _neuroBotIntegration.GetProjectStructure(new GetProjectStructureInput()).Result;
                // The id comparison is ordinal and case-sensitive, so the caller must pass the id
                // exactly as GetProjectStructure reported it.
                var found = (structure.Actions ?? Array.Empty<ActionInfo>()).FirstOrDefault(a => a != null && a.ActionId == actionId);
                if (found == null)
                {
                    return McpToolResponse.Fail($"Action '{actionId}' not found in the project graph.");
                }
                // The resolved group replaces the captured groupId parameter, so the parameter
                // summary logged for this call shows the resolved value.
                groupId = found.GroupId;
            }

            // The null-forgiving operator reflects that groupId is either caller-supplied or
            // filled in from the structure above.
            var result = _neuroBotIntegration.GetActionDetails(new GetActionDetailsInput
            {
                ActionId = actionId,
                GroupId = groupId!
            }).Result;
            // Name is the stored name and can differ from the label GetProjectStructure shows; the
            // four flags are returned alongside for use with SetActionProperties.
            return McpToolResponse.Ok(new
            {
                result.ActionId,
                result.GroupId,
                result.Name,
                result.Type,
                result.Action,
                result.Parameters,
                result.Results,
                result.FinderType,
                finder = result.Finder,
                result.Links,
                // The per-cube user flags, written with SetActionProperties.
                result.Disabled,
                result.Breakpoint,
                result.Optional,
                result.Comment
            });
        },
        parameters: "actionId=" + actionId + ", groupId=" + groupId);

    [McpServerTool]
    [Description("Sets the four user flags a cube has whatever its type: 'disabled' (skipped at run time), 'breakpoint' (the debugger pauses before it), 'optional' (an error here does not fail the project) and 'comment' (the caption shown on the schema). Leave a parameter out to keep its current value — this never touches the cube's own parameters (that is UpdateAction) or its OnSuccess/OnError branches (that is SetActionLinks). Two things worth knowing: disabling a captcha cube also disables its paired cube, and setting disabled=true raises the project's MinVersion to 7.2.1.0, so older ZennoPoster builds will not open it. Four states refuse the call rather than half applying it, and retrying will not help until each is resolved: the project is protected from editing (only 'breakpoint' is allowed then), the project is not open in the editor at all, 'disabled' was asked for on a cube that is not on the open diagram, or 'comment' was asked for while a debug session is running. Returns all four values as they stand after the call.")]
    public McpToolResponse SetActionProperties(
        [Description("ID of the action to change (from GetProjectStructure).")]
        string actionId,
        [Description("ID of the group containing the action (from GetProjectStructure).")]
        string groupId,
        [Description("Pass \"true\" or \"false\" to skip this cube at run time. A disabled cube always counts as successful and the flow continues down its OnSuccess branch. This one needs the cube to be on the diagram that is currently open, because a captcha cube's pair has to be switched with it. Omit entirely to leave unchanged.")]
        string? disabled = null,
        [Description("Pass \"true\" or \"false\" to pause the debugger before this cube runs. Omit entirely to leave unchanged.")]
        string? breakpoint = null,
        [Description("Pass \"true\" or \"false\" to stop an error in this cube from failing the project. Omit entirely to leave unchanged.")]
        string? optional = null,
        [Description("Caption shown under the cube on the schema. Pass an empty string to clear it; omit to leave unchanged.")]
        string? comment = null
    )
        => Invoke(nameof(SetActionProperties), () =>
        {
            // The three flags are parsed in order and the first invalid one fails the whole call
            // before anything is sent; for example disabled="yes" passes, then breakpoint="maybe"
            // returns "'breakpoint' must be true or false (got 'maybe')."
            if (!TryParseOptionalFlag(disabled, nameof(disabled), out var disabledValue, out var flagError))
            {
                return McpToolResponse.Fail(flagError!);
            }
            // flagError is reused as the out variable for each parse, and it holds a message only
            // when that parse failed.
            if (!TryParseOptionalFlag(breakpoint, nameof(breakpoint), out var breakpointValue, out flagError))
            {
                return McpToolResponse.Fail(flagError!);
            }
            if (!TryParseOptionalFlag(optional, nameof(optional), out var optionalValue, out flagError))
            {
                return McpToolResponse.Fail(flagError!);
            }

            // Omitted flags are forwarded as null, and comment is passed as given, so null and an
            // empty string reach the integration as different requests.
            var result = _neuroBotIntegration.SetActionProperties(new SetActionPropertiesInput
            {
                ActionId = actionId,
                GroupId = groupId,
                Disabled = disabledValue,
                Breakpoint = breakpointValue,
                Optional = optionalValue,
                Comment = comment
            }).Result;

            // Values come from the integration's reply, so they reflect the state after the call
            // rather than echoing the input.
            return McpToolResponse.Ok(new
            {
                result.Disabled,
                result.Breakpoint,
                result.Optional,
                result.Comment
            });
        },
        parameters: "actionId=" + actionId + ", groupId=" + groupId);

    [McpServerTool]
    [Description("Sets one or more outgoing links between actions in a single batch. Each link points an action's branch (OnSuccess or OnError) at a target action — use this to build cycles (e.g. body → counter → back to If) or to redirect error handling. Pass targetActionId=null/empty to clear an explicit link and fall back to the implicit next-action-in-group rule (which is 'next by position' for OnSuccess and 'no successor / propagate error' for OnError). An EMPTY OnError is how a failing cube reaches the Bad End static block: the task fails and the chain wired after Bad End (GetProjectStructure 'badEndActionId', if any) runs; an empty OnSuccess on the LAST cube of its group reaches Good End the same way. Good End and Bad End have no id, so they cannot be passed as targetActionId, and linking a branch to 'badEndActionId' only runs the cleanup chain without failing the task. Items are processed independently; per-item outcomes come back in 'items'.")]
    public McpToolResponse SetActionLinks(
        [Description("JSON array of link items, e.g. '[{\"actionId\":\"<counter-id>\",\"groupId\":\"<group-id>\",\"branch\":\"OnSuccess\",\"targetActionId\":\"<if-id>\"}]'. Branch must be 'OnSuccess' or 'OnError'. targetActionId is the destination action, accepted either as the canonical 'groupId|actionId' path or as a bare actionId (resolved automatically); null/empty clears the explicit link and reverts to the implicit next-in-group rule. This is the ONLY supported way to set OnSuccess/OnError — never write them through the AddAction/UpdateAction 'results' map.")]
        System.Text.Json.JsonElement links
    )
    {
        // Taken out before Invoke for the same reason as in MoveActionsToGroup: one string feeds
        // both parsing and the logged count.
        var linksJson = McpToolInvoker.AsRawJson(links);
        return Invoke(nameof(SetActionLinks), () =>
        {
            List<ActionLink> parsed;
            try
            {
                // Unlike MoveActionsToGroup there is no "[]" substitution, so an empty string
                // makes Deserialize throw JsonException and the call fails with an invalid-JSON
                // message; a JSON null yields an empty list.
                parsed = JsonSerializer.Deserialize<List<ActionLink>>(linksJson, new JsonSerializerOptions(JsonSerializerDefaults.Web))
                         ?? new List<ActionLink>();
            }
            catch (JsonException ex)
            {
                return McpToolResponse.Fail("Invalid links JSON: " + ex.Message);
            }

            // All items go to the integration in one request; it reports per-item outcomes rather
            // than failing the batch as a whole.
            var result = _neuroBotIntegration.SetActionLinks(new SetActionLinksInput
            {
                Links = parsed
            }).Result;

            // items is returned as received, so each entry's success or error comes from the
            // integration unchanged.
            return McpToolResponse.Ok(new { items = result.Items });
        },
        parameters: $"count={CountOrZero(linksJson)}");
    }

    [McpServerTool]
    [Description("Pings the ZennoPoster integration to check connectivity.")]
    public McpToolResponse Ping()
        => Invoke(nameof(Ping), () =>
        {
            // Only completion matters: the ping reply is discarded and a bare success means the
            // integration answered.
            _ = _neuroBotIntegration.Ping().Result;
            return McpToolResponse.Ok();
        });

    [McpServerTool]
    [Description("Returns the current ZennoPoster product version and name.")]
    public McpToolResponse GetProductVersion()
        => Invoke(nameof(GetProductVersion), () =>
        {
            // Only ProductVersion and ProductVariant are copied from the version result.
            var result = _neuroBotIntegration.GetProductVersion().Result;
            return McpToolResponse.Ok(new
            {
                result.ProductVersion,
                result.ProductVariant
            });
        });

    [McpServerTool]
    [Description("Gets the current recording state of the project.")]
    public McpToolResponse GetRecording()
        => Invoke(nameof(GetRecording), () =>
        {
            // Returns the single recording flag as reported by the integration.
            var result = _neuroBotIntegration.GetRecording().Result;
            return McpToolResponse.Ok(new { result.IsRecording });
        });

    [McpServerTool]
    [Description("Turns recording on or off in the project.")]
    public McpToolResponse SetRecording(
        [Description("True to start recording, false to stop recording")]
        string isRecording
    )
        => Invoke(nameof(SetRecording), () =>
        {
            // bool.TryParse accepts "true" or "false" in any case with surrounding whitespace, but
            // unlike TryParseOptionalFlag it rejects "1" and "yes".
            if (!bool.TryParse(isRecording, out var parsedBool))
            {
                return McpToolResponse.Fail($"Invalid value for isRecording: '{isRecording}'. Expected 'true' or 'false'.");
            }

            // The integration result is discarded; the response does not confirm the new recording
            // state.
            _ = _neuroBotIntegration.SetRecording(new SetRecordingInput { IsRecording = parsedBool }).Result;
            return McpToolResponse.Ok();
        },
        parameters: "isRecording=" + isRecording);

    /// <summary>
    /// Runs in a fixed order: catalog lookup, hidden check, parameter validation, optional finder
    /// parse with discriminator extraction, binding validation, then a combined verdict. It returns
    /// (failure, null) when the request is rejected and (null, bindings) when it passes, with
    /// bindings null if no finder JSON was given.
    /// </summary>
    private static (McpToolResponse? Failure, BindingsInput? Bindings) PreflightValidate(
        string type,
        string action,
        IDictionary<string, string?>? parameters,
        IDictionary<string, string?>? results,
        string? finderJson = null
    )
    {
        // The catalog is a shared singleton and the lookup is by the exact (type, action) address
        // the caller passed.
        var lookup = global::CyneRex.TemplateManipulator.Schema.Catalog.Instance.LookupByAddress(type, action);
        if (lookup is null)
        {
            var hint = $"Action variant not found in the catalog. type='{type}', action='{action}'. " +
                       "Use FindActions/GetActionSchema to discover available variants.";
            // Failures use the same errors-array shape as the combined verdict below; got joins
            // the pair with '|', so type 'WebBrowser' and action 'CMD_X' give "WebBrowser|CMD_X".
            return (
                McpToolResponse.Fail(
                    hint,
                    new
                    {
                        errors = new[]
                        {
                            new
                            {
                                paramName = (string?)null,
                                code = "UNKNOWN_ACTION",
                                message = $"(type, action) pair ('{type}' / '{action}') is not declared in the catalog.",
                                expected = (string[]?)null,
                                got = type + "|" + action
                            }
                        }
                    }
                ),
                null);
        }

        // A variant that exists in the catalog but is marked hidden is rejected with its
        // HiddenReason, so existence alone does not make a variant usable.
        if (lookup.Type.Hidden)
        {
            return (
                McpToolResponse.Fail(
                    $"Action '{type}' / '{action}' is hidden from AI: {lookup.Type.HiddenReason}",
                    new
                    {
                        errors = new[]
                        {
                            new
                            {
                                paramName = (string?)null,
                                code = "ACTION_HIDDEN",
                                message = lookup.Type.HiddenReason,
                                expected = (string[]?)null,
                                got = type + "|" + action
                            }
                        }
                    }
                ),
                null);
        }

        var category = lookup.Category;
        var variant = lookup.Variant;

        // The parameter verdict is computed here but returned only after the finder checks, so a
        // finder parse error or missing discriminator is reported on its own, without the
        // parameter errors.
        var paramVerdict = ParameterValidator.Validate(category, variant, parameters, results);

        // With no finder JSON these defaults stay in place and only the parameter verdict decides
        // the outcome.
        ValidationResult bindVerdict = ValidationResult.Success;
        BindingsInput? bindings = null;
        if (!string.IsNullOrEmpty(finderJson))
        {
            try
            {
                // Parsed with an empty discriminator first, because the real value is read from
                // the finder's own keys just below.
                bindings = BindingsJsonParser.Parse(finderJson, discriminator: string.Empty);
            }
            catch (JsonException ex)
            {
                // An unparseable finder stops validation here and returns no bindings.
                return (McpToolResponse.Fail("Invalid finder JSON: " + ex.Message), null);
            }

            // The discriminator comes from the `finder` JSON itself, as a
            // top-level key inside the JSON.
            if (!string.IsNullOrEmpty(category?.BindingDiscriminator) &&
                bindings.Scalars.TryGetValue(category!.BindingDiscriminator!, out var inlineDisc))
            {
                // A null value for the key becomes an empty string; for a category whose
                // discriminator is FinderType, {"FinderType":"XPathFinder","XPath":"//div"} yields
                // discriminator XPathFinder and leaves only XPath in Scalars.
                bindings.Discriminator = inlineDisc ?? string.Empty;
                // Once we pull it out as the discriminator, drop it from
                // Scalars so the binding payload doesn't carry it as an
                // unknown key.
                bindings.Scalars.Remove(category.BindingDiscriminator!);
            }

            // Applies only when the category declares a discriminator; if the category has none,
            // the finder goes on to binding validation with an empty discriminator.
            if (string.IsNullOrEmpty(bindings.Discriminator) &&
                !string.IsNullOrEmpty(category?.BindingDiscriminator))
            {
                // The error lists every DiscriminatorValue from the category's bindings in both
                // the message and expected, so the caller can choose a valid finder kind.
                var message = "Finder requires a discriminator.";
                return (
                    McpToolResponse.Fail(
                        message,
                        new
                        {
                            errors = new[]
                            {
                                new
                                {
                                    paramName = category!.BindingDiscriminator,
                                    code = "BINDING_DISCRIMINATOR_REQUIRED",
                                    message = $"`finder` was provided but '{category.BindingDiscriminator}' is missing. " +
                                              "Add it as a top-level key inside the finder JSON. " +
                                              $"Allowed values: {string.Join(", ", category.Bindings!.Select(b => b.DiscriminatorValue))}.",
                                    expected = category.Bindings!.Select(b => b.DiscriminatorValue).ToArray(),
                                    got = (string?)null
                                }
                            }
                        }
                    ),
                    null);
            }

            var discriminator = bindings.Discriminator;
            // The payload is built after the discriminator key is removed from Scalars, so binding
            // validation sees only the finder's own fields.
            var payload = BindingsJsonParser.ToPayload(bindings);
            // Binding validation runs against the same category and variant as the parameters,
            // using the discriminator taken from the finder JSON.
            bindVerdict = ParameterValidator.ValidateBindings(category, variant, discriminator, payload);
        }

        // On success the parsed bindings are returned for the integration request; they are null
        // when no finder was supplied.
        if (paramVerdict.IsValid && bindVerdict.IsValid) return (null, bindings);

        // Parameter errors come first, then binding errors, so the caller sees every reported
        // problem from both checks in one response.
        var combined = paramVerdict.Errors.Concat(bindVerdict.Errors);
        // Each validation error is mapped to the same five-field shape used by the catalog
        // failures above, so callers can read every preflight rejection the same way.
        return (
            McpToolResponse.Fail(
                "Parameter validation failed before sending to ProjectMaker.",
                new
                {
                    errors = combined.Select(e => new
                    {
                        paramName = e.ParameterName,
                        code = e.Code,
                        message = e.Message,
                        expected = e.Expected,
                        got = e.Got
                    }).ToArray()
                }
            ),
            null);
    }

    /// <summary>
    /// Single entry point for all tools: the tool name and the optional argument summary go to
    /// McpToolInvoker.Invoke along with this class's logger and the tool body.
    /// </summary>
    private McpToolResponse Invoke(string toolName, Func<McpToolResponse> action, string? parameters = null)
        => McpToolInvoker.Invoke(_logger, toolName, action, parameters);
}
