/*
 * Starts an HTTP-hosted MCP server that exposes the ProjectMaker editor tools, with a per-request
 * ingress guard in front of them. Configuration is built in layers: the usual host sources, an
 * optional URL from the environment, values carried over from a legacy section name, and an API
 * key that can be piped in on stdin. One NeuroBotIntegration instance is shared behind both of its
 * service interfaces. The order matters: every configuration source is added before the options
 * lambdas run, and the guard middleware is registered before the MCP endpoints are mapped.
 */
using System;
using ModelContextProtocol;
using CyneRex.AI.McpHosting;
using CyneRex.AI.MCP.ProjectMaker.Options;
using CyneRex.AI.MCP.ProjectMaker.Services;
using CyneRex.AI.MCP.ProjectMaker.Tools;
using CyneRex.PublicApi.ProjectMaker;

// Setting the content root to the executable's directory makes appsettings files resolve next to
// the binary rather than from the working directory the process was started in.
var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = args,
    ContentRootPath = AppContext.BaseDirectory
});

var urlFromEnv = Environment.GetEnvironmentVariable("ASPNETCORE_URLS");
if (!string.IsNullOrWhiteSpace(urlFromEnv))
{
    // The "urls" key is supplied from ASPNETCORE_URLS as an in-memory source, and command-line
    // arguments are then added again after it. Later sources win, so an explicit --urls argument
    // still overrides the environment value, while the environment value overrides anything from
    // appsettings.
    builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?> { ["urls"] = urlFromEnv });
    if (args.Length != 0)
        builder.Configuration.AddCommandLine(args);
}

builder.Services
    .AddMcpServer(o =>
    {
        // Clients receive this text as the server's instructions, so it describes how the
        // registered tool groups are meant to be used together.
        o.ServerInstructions =
            "You are managing the ProjectMaker EDITOR — the project's action tree (a linear/grouped sequence of cubes), not a running task. " +
            "Discover available cube types via GetActionsCatalog/FindActions/GetActionSchema, then AddAction/UpdateAction/RemoveAction/SetActionLinks/MoveActionsToGroup to edit the tree; " +
            "GetProjectStructure/GetActionDetails/GetCursor/SetCursor to inspect and position edits; " +
            "SearchProjectActions to FIND placed cubes by label/type/action server-side (never search by drilling groups or walking connections). " +
            "Name what you build: RenameAction and RenameGroup set the captions shown on the schema, and a generated project should read as a description of the flow, not as a column of auto-captions. " +
            "GetDiagramImage renders the schema to a PNG for the API caller (its base64 is far too big to repeat back in a reply, so describe layout from GetProjectStructure instead). " +
            "GetLayout/SetGroupPosition/SetLayout/CopyGroup arrange the schema itself: cubes have no coordinates of their own, a group does, so laying out means moving groups. There is no auto-layout, you do the arranging, and coordinates are only valid for the current frame so read GetLayout before every write. " +
            "SetActionProperties handles a cube's own flags — disabled, breakpoint, optional and the caption comment — which AddAction/UpdateAction do not touch. " +
            "GetTables/AddTables/UpdateTables/RemoveTables (+ column/row variants), " +
            "GetLists/AddLists/UpdateLists/RemoveLists/GetListItems/AddListItems, " +
            "GetVariables/AddVariables/UpdateVariables/RemoveVariables/GetVariableValue/SetVariableValue, and " +
            "the Google Sheets bindings manage the project's data; GetCodeApi gives the .NET API surface available inside cubes' code blocks. " +
            "GetInputSettings/AddInputSettings/UpdateInputSettings/RemoveInputSettings/ReorderInputSettings build the form the user fills in before a run, which is how a finished project gets parameterised instead of having its values hard-coded; RemoveInputSettingsBlock drops the whole form. " +
            "GetSharedCode/SetSharedCode read and change the using directives and common code every CSharp cube is compiled with, and GetGacReferences/SetGacReferences manage the extra assembly references those cubes can use. " +
            "StartProject/StopProject/ExecuteAction " +
            "(+ GetExecuteActionStatus/GetExecutionLogs/GetLastError) " +
            "run the project or a single cube for verification — this is the ProjectMaker debug instance, not a ZennoPoster runner task. " +
            "Browser/tab/element interaction is NOT available here — that is served by a separate instance-pm MCP server. " +
            "GetRecording/SetRecording toggles whether edits made through this MCP server are also mirrored into the project's action-recorder cubes. " +
            "Call the Capabilities tool first to see which operations your key can use and why any are blocked.";
    })
    .WithHttpTransport()
    .WithTools<ActionMetadataTools>()
    .WithTools<LayoutTools>()
    .WithTools<ProjectTools>()
    .WithTools<CodeApiTools>()
    .WithTools<SharedCodeTools>()
    .WithTools<GacReferenceTools>()
    .WithTools<GoogleSpreadsheetTools>()
    .WithTools<InputSettingsTools>()
    .WithTools<ListTools>()
    .WithTools<TableTools>()
    .WithTools<VariableTools>()
    .WithTools<CapabilitiesTools>();

// The resolved overrides are appended as the newest source, so for the same keys they take
// precedence over every source added before them.
var legacyOverrides = LegacyConfigSection.ResolveOverrides(builder.Configuration.AsEnumerable(), NeuroBotOptions.LegacySectionName, NeuroBotOptions.SectionName);
if (legacyOverrides.Count > 0)
    builder.Configuration.AddInMemoryCollection(legacyOverrides);

if (LegacyConfigSection.HasValues(builder.Configuration.AsEnumerable(), NeuroBotOptions.LegacySectionName))
{
    // The host's logging is not built yet at this point, so a temporary console logger is created
    // for this one warning and disposed straight afterwards.
    using var loggerFactory = LoggerFactory.Create(b => b.AddConsole());
    loggerFactory.CreateLogger("Program").LogWarning(
        "Configuration section '{LegacySection}' is deprecated and will be removed in a future release; rename it to '{Section}'.",
        NeuroBotOptions.LegacySectionName, NeuroBotOptions.SectionName);
}

// The binding lambda runs only when the options are first resolved, so it sees every configuration
// source added above, including the legacy overrides.
builder.Services.Configure<NeuroBotOptions>(options => builder.Configuration.GetSection(NeuroBotOptions.SectionName).Bind(options));
builder.Services.Configure<ProjectToolsOptions>(options =>
    builder.Configuration.GetSection(ProjectToolsOptions.SectionName).Bind(options));

// When the host spawns this process it passes the inherited (base) key on stdin
// rather than argv or its environment, which are readable by other processes:
// read it once and post-configure it so it takes effect.
if (args.Contains("--host-provisioned-token"))
{
    // PostConfigure runs after all Configure callbacks, so a non-empty stdin token replaces any
    // ApiKey bound from configuration. A null or empty token leaves the configured key in place.
    var hostToken = InheritedTokenReader.ReadFrom(Console.In);
    if (!string.IsNullOrEmpty(hostToken))
        builder.Services.PostConfigure<NeuroBotOptions>(options => options.ApiKey = hostToken);
}

builder.Services.AddSingleton<NeuroBotIntegration>();
// Both interfaces forward to the concrete singleton, so all three registrations resolve to one
// shared instance instead of separate ones.
builder.Services.AddSingleton<INeuroBotIntegration>(sp => sp.GetRequiredService<NeuroBotIntegration>());
builder.Services.AddSingleton<CyneRex.AI.MCP.ProjectMaker.Abstractions.Interfaces.ICapabilitiesClient>(sp => sp.GetRequiredService<NeuroBotIntegration>());

var app = builder.Build();

// Per-request guard for same-host sidecar deployments.
// Registered before MapMcp so it is enforced on every request.
app.Use(async (ctx, next) =>
{
    // A non-zero result is used directly as the HTTP status code. Returning without calling next
    // stops the request before it reaches the MCP endpoints. Zero lets the request through.
    var deny = SidecarIngress.Evaluate(ctx.Connection.RemoteIpAddress, ctx.Request.Host.Host);
    if (deny != 0)
    {
        ctx.Response.StatusCode = deny;
        return;
    }
    await next();
});

app.MapMcp();

app.Run();
