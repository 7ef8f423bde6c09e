/*
 * Typed HTTP client for a ProjectMaker REST API that also serves a module capabilities endpoint.
 * Each public method maps one operation to a relative endpoint, an HTTP verb and a request/result
 * DTO type, then calls the shared SendRequestAsync helper. The constructor builds one HttpClient
 * from NeuroBotOptions, with a timeout and an optional Bearer header, and stores the base URL that
 * every call prefixes. Bodies and responses go through one set of camelCase JSON options. Non-2xx
 * answers become PublicApiCallException, and other failures, except cancellation requested by the
 * caller, become InvalidOperationException.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using CyneRex.PublicApi.ProjectMaker;
using CyneRex.PublicApi.ProjectMaker.Dtos;
using Microsoft.Extensions.Options;
using CyneRex.PublicApi.Contracts.Capabilities;
using CyneRex.PublicApi.Contracts.Common;
using CyneRex.AI.MCP.ProjectMaker.Abstractions.Interfaces;
using CyneRex.AI.MCP.ProjectMaker.Options;

namespace CyneRex.AI.MCP.ProjectMaker.Services;

/// <summary>
/// Реализация клиента ProjectMaker REST API (HTTP читает/пишет .zp на сервере) + собственный
/// endpoint модуля (/capabilities).
/// </summary>
public class NeuroBotIntegration : INeuroBotIntegration, ICapabilitiesClient
{
    /// <summary>
    /// Single client per instance; the timeout and Authorization header set in the constructor
    /// apply to every later SendAsync call from any method.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly string _baseUrl;

    /// <summary>
    /// Shared by request serialization, success parsing and error parsing so both directions agree:
    /// properties go out camelCase, come back matched case-insensitively, and enums travel as names
    /// rather than numbers inside JSON bodies.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    /// <summary>
    /// Reads options once; the client keeps the timeout, key and base URL for its whole lifetime,
    /// so later option changes are not picked up.
    /// </summary>
    public NeuroBotIntegration(IOptions<NeuroBotOptions> options)
    {
        var config = options.Value;
        // RequestTimeoutSeconds of 30 gives a 30-second limit per request. When it expires,
        // HttpClient raises a cancellation exception while the caller's token is not cancelled, so
        // SendRequestAsync reports it as InvalidOperationException rather than as cancellation.
        var timeout = TimeSpan.FromSeconds(config.RequestTimeoutSeconds);

        // The timeout must be set here, before the first request, because HttpClient does not
        // accept changes to it once a request has been sent.
        _httpClient = new HttpClient { Timeout = timeout };
        // ApiKey используется как Bearer-токен во всех запросах к ProjectMaker REST API.
        if (!string.IsNullOrWhiteSpace(config.ApiKey))
        {
            // Set only for a non-blank key; otherwise requests go out with no Authorization header
            // at all.
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", config.ApiKey);
        }
        _baseUrl = config.BaseUrl;
    }

    /// <summary>
    /// Выполняет HTTP-запрос к ProjectMaker REST API.
    /// При ответе != 2xx читает тело ответа и бросает <see cref="PublicApiCallException"/> с
    /// конкретным HTTP-кодом и распарсенным <see cref="ApiError"/>.
    /// </summary>
    private async Task<T> SendRequestAsync<T>(string endpoint, HttpMethod method, object? data = null, CancellationToken cancellationToken = default)
    {
        // Endpoint may already carry a query string, e.g.
        // "projects/current/logs?skip=0&take=50&logLevel=2", and it is appended verbatim.
        var fullUrl = $"{_baseUrl}/{endpoint}";
        try
        {
            // Disposing the request also disposes its StringContent once the exchange completes.
            using var request = new HttpRequestMessage(method, fullUrl);
            // GET calls pass null and send no body. Several DELETE and PUT calls pass the whole
            // input, so those requests carry a JSON body even when ids are also in the path.
            if (data != null)
            {
                var jsonContent = JsonSerializer.Serialize(data, _jsonOptions);
                request.Content = new StringContent(jsonContent, Encoding.UTF8, "application/json");
            }

            // The caller's token governs the send. With the default completion option, the
            // response body is buffered before this await returns.
            var response = await _httpClient.SendAsync(request, cancellationToken);
            // Body is read before the status check so the raw text is available for both the error
            // path and the success path.
            var responseContent = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                ApiError? apiError = null;
                try
                {
                    // JSON that parses but lacks the expected fields, e.g. "{}", yields a non-null
                    // ApiError with default values that is used as is. Only a literal "null" body,
                    // or a non-JSON body caught below, leads to the fallback.
                    apiError = JsonSerializer.Deserialize<ApiError>(responseContent, _jsonOptions);
                }
                catch (JsonException)
                {
                    // Тело не является ApiError-объектом (например, голый текст) — оставляем apiError = null.
                }

                // Fallback example: a plain-text 404 for GET "ping" gives the message
                // "ProjectMaker API returned 404 NotFound for GET ping. Response body: ..." with
                // the full body text appended. The error code is "internal_error" regardless of
                // status.
                throw new PublicApiCallException(
                    response.StatusCode,
                    apiError ?? new ApiError
                    {
                        Error = "internal_error",
                        Message = $"ProjectMaker API returned {(int)response.StatusCode} {response.StatusCode} for {method} {endpoint}. Response body: {responseContent}"
                    });
            }

            // An empty success body throws JsonException, which the generic catch turns into
            // InvalidOperationException. A body of "null" returns null despite the null-forgiving
            // operator.
            return JsonSerializer.Deserialize<T>(responseContent, _jsonOptions)!;
        }
        catch (PublicApiCallException)
        {
            // Rethrown unchanged so the generic catch below does not wrap the status-specific
            // exception.
            throw;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Passes through only when the caller's own token was cancelled. Timeout cancellations
            // fail this filter and are wrapped like any other failure.
            throw;
        }
        catch (Exception ex)
        {
            // Covers network errors, timeouts, invalid URLs built from the base URL and success
            // bodies that fail to deserialize. The original exception is kept as the inner
            // exception.
            throw new InvalidOperationException($"Failed to communicate with ProjectMaker API: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Escapes one path segment so ids containing "/" or spaces cannot change the route, e.g. "a
    /// b/c" becomes "a%20b%2Fc". A null becomes empty, producing an empty segment such as
    /// "actions//x".
    /// </summary>
    private string Seg(string value) => Uri.EscapeDataString(value ?? string.Empty);

    /// <summary>
    /// Module's own manifest endpoint, served from the same base URL as the ProjectMaker calls.
    /// </summary>
    public Task<CapabilitiesManifest> GetCapabilities(CancellationToken cancellationToken)
        => SendRequestAsync<CapabilitiesManifest>("capabilities", HttpMethod.Get, null, cancellationToken);

    // --- Actions ---

    public Task<AddActionResult> AddAction(AddActionInput input, CancellationToken cancellationToken)
        => SendRequestAsync<AddActionResult>("projects/current/actions", HttpMethod.Post, input, cancellationToken);

    /// <summary>
    /// Group and action ids identify the action in the path, and the full input is also posted as
    /// the JSON body.
    /// </summary>
    public Task<ExecuteActionResult> ExecuteAction(ExecuteActionInput input, CancellationToken cancellationToken)
        => SendRequestAsync<ExecuteActionResult>($"projects/current/actions/{Seg(input.GroupId)}/{Seg(input.ActionId)}/execute", HttpMethod.Post, input, cancellationToken);

    /// <summary>
    /// Read side of the cursor. SetCursor uses PUT on this same path.
    /// </summary>
    public Task<GetCursourResult> GetCursor(CancellationToken cancellationToken)
        => SendRequestAsync<GetCursourResult>("projects/current/cursor", HttpMethod.Get, null, cancellationToken);

    /// <summary>
    /// Same path as ExecuteAction plus "/status", queried with GET, so a caller can poll after
    /// starting an execution.
    /// </summary>
    public Task<ExecuteActionStatusResult> GetExecuteActionStatus(ExecuteActionStatusInput input, CancellationToken cancellationToken)
        => SendRequestAsync<ExecuteActionStatusResult>($"projects/current/actions/{Seg(input.GroupId)}/{Seg(input.ActionId)}/execute/status", HttpMethod.Get, null, cancellationToken);

    /// <summary>
    /// Skip and take go out as plain integers. The log level is cast to its numeric value, unlike
    /// enums inside JSON bodies, which travel as names.
    /// </summary>
    public Task<GetExecutionLogsResult> GetExecutionLogs(GetExecutionLogsInput input, CancellationToken cancellationToken)
        => SendRequestAsync<GetExecutionLogsResult>($"projects/current/logs?skip={input.SkipCount}&take={input.MaxCount}&logLevel={(int)input.LogLevel}", HttpMethod.Get, null, cancellationToken);

    public Task<GetLastErrorResult> GetLastError(CancellationToken cancellationToken)
        => SendRequestAsync<GetLastErrorResult>("projects/current/last-error", HttpMethod.Get, null, cancellationToken);

    // --- Info / diagram / catalog / code API 

    public Task<GetProductVersionResult> GetProductVersion(CancellationToken cancellationToken)
        => SendRequestAsync<GetProductVersionResult>("product/version", HttpMethod.Get, null, cancellationToken);

    public Task<GetProjectInfoResult> GetProjectInfo(GetProjectInfoInput input, CancellationToken cancellationToken)
        => SendRequestAsync<GetProjectInfoResult>("projects/current", HttpMethod.Get, null, cancellationToken);

    /// <summary>
    /// Null input or an empty GroupId requests the whole structure. Any other value, including
    /// whitespace, is escaped into the groupId query parameter.
    /// </summary>
    public Task<GetProjectStructureResult> GetProjectStructure(GetProjectStructureInput input, CancellationToken cancellationToken)
        => SendRequestAsync<GetProjectStructureResult>(
            string.IsNullOrEmpty(input?.GroupId) ? "projects/current/structure" : "projects/current/structure?groupId=" + Uri.EscapeDataString(input.GroupId),
            HttpMethod.Get, null, cancellationToken);

    /// <summary>
    /// Builds the query incrementally: mode is always sent, while each size or scale option is
    /// added only when positive, e.g. MaxWidth 800, MaxHeight 0 and Scale 0 give
    /// "mode=...&amp;maxWidth=800".
    /// </summary>
    public Task<GetDiagramImageResult> GetDiagramImage(GetDiagramImageInput input, CancellationToken cancellationToken)
    {
        var qs = $"mode={input.Mode}";
        if (input.MaxWidth > 0) qs += $"&maxWidth={input.MaxWidth}";
        if (input.MaxHeight > 0) qs += $"&maxHeight={input.MaxHeight}";
        // Invariant culture keeps the decimal point, so a scale of 1.5 is sent as "1.5" even on
        // machines whose culture would print "1,5".
        if (input.Scale > 0) qs += $"&scale={input.Scale.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
        return SendRequestAsync<GetDiagramImageResult>($"projects/current/diagram?{qs}", HttpMethod.Get, null, cancellationToken);
    }

    /// <summary>
    /// Catalog of available action types, independent of the open project.
    /// </summary>
    public Task<GetActionsCatalogResult> GetActionsCatalog(CancellationToken cancellationToken)
        => SendRequestAsync<GetActionsCatalogResult>("actions/catalog", HttpMethod.Get, null, cancellationToken);

    /// <summary>
    /// Null query or type are sent as empty parameters rather than omitted. maxResults is always
    /// sent, including 0.
    /// </summary>
    public Task<FindActionsResult> FindActions(FindActionsInput input, CancellationToken cancellationToken)
        => SendRequestAsync<FindActionsResult>($"actions/catalog/search?query={Uri.EscapeDataString(input.Query ?? "")}&type={Uri.EscapeDataString(input.Type ?? "")}&maxResults={input.MaxResults}", HttpMethod.Get, null, cancellationToken);

    /// <summary>
    /// Type and action name are separate escaped segments, so either may contain "/" without
    /// altering the route.
    /// </summary>
    public Task<GetActionSchemaResult> GetActionSchema(GetActionSchemaInput input, CancellationToken cancellationToken)
        => SendRequestAsync<GetActionSchemaResult>($"actions/catalog/{Seg(input.Type)}/{Seg(input.Action)}/schema", HttpMethod.Get, null, cancellationToken);

    /// <summary>
    /// Uses a whitespace check, so a TypeName of "  " is treated as absent here, whereas
    /// GetProjectStructure would send a whitespace GroupId.
    /// </summary>
    public Task<GetCodeApiResult> GetCodeApi(GetCodeApiInput input, CancellationToken cancellationToken)
        => SendRequestAsync<GetCodeApiResult>(string.IsNullOrWhiteSpace(input?.TypeName) ? "code-api" : "code-api?typeName=" + Uri.EscapeDataString(input.TypeName), HttpMethod.Get, null, cancellationToken);

    // --- Project lifecycle ---

    public Task<StartProjectResult> StartProject(StartProjectInput input, CancellationToken cancellationToken)
        => SendRequestAsync<StartProjectResult>("projects/current/start", HttpMethod.Post, input, cancellationToken);

    /// <summary>
    /// Stops the running project through the current-project path, posting the input as the body.
    /// </summary>
    public Task<StopProjectResult> StopProject(StopProjectInput input, CancellationToken cancellationToken)
        => SendRequestAsync<StopProjectResult>("projects/current/stop", HttpMethod.Post, input, cancellationToken);

    /// <summary>
    /// Posts to the project collection rather than to "projects/current", since no project needs to
    /// be open yet.
    /// </summary>
    public Task<CreateProjectResult> CreateProject(CreateProjectInput input, CancellationToken cancellationToken)
        => SendRequestAsync<CreateProjectResult>("projects", HttpMethod.Post, input, cancellationToken);

    /// <summary>
    /// Saves the project that is currently open, with options taken from the posted input.
    /// </summary>
    public Task<SaveProjectResult> SaveProject(SaveProjectInput input, CancellationToken cancellationToken)
        => SendRequestAsync<SaveProjectResult>("projects/current/save", HttpMethod.Post, input, cancellationToken);

    /// <summary>
    /// Open is addressed at the collection level; the posted input tells the server which project
    /// to load.
    /// </summary>
    public Task<OpenProjectResult> OpenProject(OpenProjectInput input, CancellationToken cancellationToken)
        => SendRequestAsync<OpenProjectResult>("projects/open", HttpMethod.Post, input, cancellationToken);

    /// <summary>
    /// Closes the currently open project; the posted input carries the close options.
    /// </summary>
    public Task<CloseProjectResult> CloseProject(CloseProjectInput input, CancellationToken cancellationToken)
        => SendRequestAsync<CloseProjectResult>("projects/current/close", HttpMethod.Post, input, cancellationToken);

    // --- Action queries ---

    public Task<GetActionDetailsResult> GetActionDetails(GetActionDetailsInput input, CancellationToken cancellationToken)
        => SendRequestAsync<GetActionDetailsResult>($"projects/current/actions/{Seg(input.GroupId)}/{Seg(input.ActionId)}", HttpMethod.Get, null, cancellationToken);

    /// <summary>
    /// Lightweight GET, useful to check reachability and authentication before heavier calls.
    /// </summary>
    public Task<PingResult> Ping(CancellationToken cancellationToken)
        => SendRequestAsync<PingResult>("ping", HttpMethod.Get, null, cancellationToken);

    /// <summary>
    /// DELETE with ids in the escaped path and the same input repeated as a JSON body.
    /// </summary>
    public Task<RemoveActionResult> RemoveAction(RemoveActionInput input, CancellationToken cancellationToken)
        => SendRequestAsync<RemoveActionResult>($"projects/current/actions/{Seg(input.GroupId)}/{Seg(input.ActionId)}", HttpMethod.Delete, input, cancellationToken);

    /// <summary>
    /// Ids travel only in the posted body, since several actions can move in one call.
    /// </summary>
    public Task<MoveActionsToGroupResult> MoveActionsToGroup(MoveActionsToGroupInput input, CancellationToken cancellationToken)
        => SendRequestAsync<MoveActionsToGroupResult>("projects/current/actions/move", HttpMethod.Post, input, cancellationToken);

    /// <summary>
    /// PUT on the "name" sub-resource of one action; the new name travels in the body.
    /// </summary>
    public Task<RenameActionResult> RenameAction(RenameActionInput input, CancellationToken cancellationToken)
        => SendRequestAsync<RenameActionResult>($"projects/current/actions/{Seg(input.GroupId)}/{Seg(input.ActionId)}/name", HttpMethod.Put, input, cancellationToken);

    /// <summary>
    /// Same pattern at group level, keyed only by the escaped group id.
    /// </summary>
    public Task<RenameGroupResult> RenameGroup(RenameGroupInput input, CancellationToken cancellationToken)
        => SendRequestAsync<RenameGroupResult>($"projects/current/groups/{Seg(input.GroupId)}/name", HttpMethod.Put, input, cancellationToken);

    /// <summary>
    /// Write side of the cursor, using the same path as GetCursor with PUT.
    /// </summary>
    public Task<SetCursourResult> SetCursor(SetCursorInput input, CancellationToken cancellationToken)
        => SendRequestAsync<SetCursourResult>("projects/current/cursor", HttpMethod.Put, input, cancellationToken);

    /// <summary>
    /// Builds the same path shape by concatenation instead of interpolation; both forms escape each
    /// id through Seg.
    /// </summary>
    public Task<UpdateActionResult> UpdateAction(UpdateActionInput input, CancellationToken cancellationToken)
        => SendRequestAsync<UpdateActionResult>("projects/current/actions/" + Seg(input.GroupId) + "/" + Seg(input.ActionId), HttpMethod.Put, input, cancellationToken);

    // --- Lists ---

    public Task<GetListsResult> GetLists(CancellationToken cancellationToken)
        => SendRequestAsync<GetListsResult>("projects/current/lists", HttpMethod.Get, null, cancellationToken);

    /// <summary>
    /// Lists, tables, spreadsheets, variables and input settings share one convention on a
    /// collection path: GET reads, POST adds, PUT updates, DELETE removes, and every write sends
    /// the input as the body.
    /// </summary>
    public Task<AddListsResult> AddLists(AddListsInput input, CancellationToken cancellationToken)
        => SendRequestAsync<AddListsResult>("projects/current/lists", HttpMethod.Post, input, cancellationToken);

    /// <summary>
    /// PUT on the collection path; the body, not the URL, identifies which lists change.
    /// </summary>
    public Task<UpdateListsResult> UpdateLists(UpdateListsInput input, CancellationToken cancellationToken)
        => SendRequestAsync<UpdateListsResult>("projects/current/lists", HttpMethod.Put, input, cancellationToken);

    /// <summary>
    /// DELETE with a JSON body; the lists to remove are named only in the body.
    /// </summary>
    public Task<RemoveListsResult> RemoveLists(RemoveListsInput input, CancellationToken cancellationToken)
        => SendRequestAsync<RemoveListsResult>("projects/current/lists", HttpMethod.Delete, input, cancellationToken);

    // --- Tables ---

    public Task<GetTablesResult> GetTables(CancellationToken cancellationToken)
        => SendRequestAsync<GetTablesResult>("projects/current/tables", HttpMethod.Get, null, cancellationToken);

    /// <summary>
    /// Tables follow the same verb convention as lists on their own collection path.
    /// </summary>
    public Task<AddTablesResult> AddTables(AddTablesInput input, CancellationToken cancellationToken)
        => SendRequestAsync<AddTablesResult>("projects/current/tables", HttpMethod.Post, input, cancellationToken);

    /// <summary>
    /// Updates tables named in the body, with nothing identifying them in the URL.
    /// </summary>
    public Task<UpdateTablesResult> UpdateTables(UpdateTablesInput input, CancellationToken cancellationToken)
        => SendRequestAsync<UpdateTablesResult>("projects/current/tables", HttpMethod.Put, input, cancellationToken);

    /// <summary>
    /// Removal again relies on the DELETE body to name the tables.
    /// </summary>
    public Task<RemoveTablesResult> RemoveTables(RemoveTablesInput input, CancellationToken cancellationToken)
        => SendRequestAsync<RemoveTablesResult>("projects/current/tables", HttpMethod.Delete, input, cancellationToken);

    // --- Google spreadsheets ---

    public Task<GetGoogleSpreadsheetsResult> GetGoogleSpreadsheets(CancellationToken cancellationToken)
        => SendRequestAsync<GetGoogleSpreadsheetsResult>("projects/current/google-spreadsheets", HttpMethod.Get, null, cancellationToken);

    /// <summary>
    /// Spreadsheet bindings use the same add/update/remove convention as lists and tables.
    /// </summary>
    public Task<AddGoogleSpreadsheetsResult> AddGoogleSpreadsheets(AddGoogleSpreadsheetsInput input, CancellationToken cancellationToken)
        => SendRequestAsync<AddGoogleSpreadsheetsResult>("projects/current/google-spreadsheets", HttpMethod.Post, input, cancellationToken);

    /// <summary>
    /// PUT on the spreadsheet collection path, with the changed entries in the body.
    /// </summary>
    public Task<UpdateGoogleSpreadsheetsResult> UpdateGoogleSpreadsheets(UpdateGoogleSpreadsheetsInput input, CancellationToken cancellationToken)
        => SendRequestAsync<UpdateGoogleSpreadsheetsResult>("projects/current/google-spreadsheets", HttpMethod.Put, input, cancellationToken);

    /// <summary>
    /// DELETE with the input body naming the entries to remove.
    /// </summary>
    public Task<RemoveGoogleSpreadsheetsResult> RemoveGoogleSpreadsheets(RemoveGoogleSpreadsheetsInput input, CancellationToken cancellationToken)
        => SendRequestAsync<RemoveGoogleSpreadsheetsResult>("projects/current/google-spreadsheets", HttpMethod.Delete, input, cancellationToken);

    // --- Variables ---

    public Task<GetVariablesResult> GetVariables(CancellationToken cancellationToken)
        => SendRequestAsync<GetVariablesResult>("projects/current/variables", HttpMethod.Get, null, cancellationToken);

    /// <summary>
    /// Adds project variables described in the posted input.
    /// </summary>
    public Task<AddVariablesResult> AddVariables(AddVariablesInput input, CancellationToken cancellationToken)
        => SendRequestAsync<AddVariablesResult>("projects/current/variables", HttpMethod.Post, input, cancellationToken);

    /// <summary>
    /// Updates variable definitions; values are handled separately by SetVariableValue.
    /// </summary>
    public Task<UpdateVariablesResult> UpdateVariables(UpdateVariablesInput input, CancellationToken cancellationToken)
        => SendRequestAsync<UpdateVariablesResult>("projects/current/variables", HttpMethod.Put, input, cancellationToken);

    /// <summary>
    /// DELETE with the variable names carried in the body.
    /// </summary>
    public Task<RemoveVariablesResult> RemoveVariables(RemoveVariablesInput input, CancellationToken cancellationToken)
        => SendRequestAsync<RemoveVariablesResult>("projects/current/variables", HttpMethod.Delete, input, cancellationToken);

    // --- Input settings ---

    public Task<GetInputSettingsResult> GetInputSettings(CancellationToken cancellationToken)
        => SendRequestAsync<GetInputSettingsResult>("projects/current/input-settings", HttpMethod.Get, null, cancellationToken);

    /// <summary>
    /// Input settings follow the same collection convention, with extra order and block sub-paths
    /// below.
    /// </summary>
    public Task<AddInputSettingsResult> AddInputSettings(AddInputSettingsInput input, CancellationToken cancellationToken)
        => SendRequestAsync<AddInputSettingsResult>("projects/current/input-settings", HttpMethod.Post, input, cancellationToken);

    /// <summary>
    /// PUT on the collection path, with the changed settings in the body.
    /// </summary>
    public Task<UpdateInputSettingsResult> UpdateInputSettings(UpdateInputSettingsInput input, CancellationToken cancellationToken)
        => SendRequestAsync<UpdateInputSettingsResult>("projects/current/input-settings", HttpMethod.Put, input, cancellationToken);

    /// <summary>
    /// DELETE with the settings to remove named in the body.
    /// </summary>
    public Task<RemoveInputSettingsResult> RemoveInputSettings(RemoveInputSettingsInput input, CancellationToken cancellationToken)
        => SendRequestAsync<RemoveInputSettingsResult>("projects/current/input-settings", HttpMethod.Delete, input, cancellationToken);

    /// <summary>
    /// Separate "order" sub-resource, so reordering is a PUT distinct from content updates on the
    /// collection path.
    /// </summary>
    public Task<ReorderInputSettingsResult> ReorderInputSettings(ReorderInputSettingsInput input, CancellationToken cancellationToken)
        => SendRequestAsync<ReorderInputSettingsResult>("projects/current/input-settings/order", HttpMethod.Put, input, cancellationToken);

    /// <summary>
    /// Block removal has its own sub-path, with the block chosen by the DELETE body.
    /// </summary>
    public Task<RemoveInputSettingsBlockResult> RemoveInputSettingsBlock(RemoveInputSettingsBlockInput input, CancellationToken cancellationToken)
        => SendRequestAsync<RemoveInputSettingsBlockResult>("projects/current/input-settings/block", HttpMethod.Delete, input, cancellationToken);

    // --- Workflow ---

    public Task<SetActionLinksResult> SetActionLinks(SetActionLinksInput input, CancellationToken cancellationToken)
        => SendRequestAsync<SetActionLinksResult>("projects/current/actions/links", HttpMethod.Post, input, cancellationToken);

    // --- Layout ---

    public Task<GetLayoutResult> GetLayout(CancellationToken cancellationToken)
        => SendRequestAsync<GetLayoutResult>("projects/current/layout", HttpMethod.Get, null, cancellationToken);

    /// <summary>
    /// Group id in the escaped path, and the full input, including the position, sent as the PUT
    /// body.
    /// </summary>
    public Task<SetGroupPositionResult> SetGroupPosition(SetGroupPositionInput input, CancellationToken cancellationToken)
        => SendRequestAsync<SetGroupPositionResult>("projects/current/groups/" + Seg(input.GroupId) + "/position", HttpMethod.Put, input, cancellationToken);

    /// <summary>
    /// Replaces layout data for the current project, the write counterpart of GetLayout.
    /// </summary>
    public Task<SetLayoutResult> SetLayout(SetLayoutInput input, CancellationToken cancellationToken)
        => SendRequestAsync<SetLayoutResult>("projects/current/layout", HttpMethod.Put, input, cancellationToken);

    /// <summary>
    /// Source group in the path; the copy options go in the posted body.
    /// </summary>
    public Task<CopyGroupResult> CopyGroup(CopyGroupInput input, CancellationToken cancellationToken)
        => SendRequestAsync<CopyGroupResult>("projects/current/groups/" + Seg(input.GroupId) + "/copy", HttpMethod.Post, input, cancellationToken);

    /// <summary>
    /// PATCH is used only here among all methods, for partial property updates on one action.
    /// </summary>
    public Task<SetActionPropertiesResult> SetActionProperties(SetActionPropertiesInput input, CancellationToken cancellationToken)
        => SendRequestAsync<SetActionPropertiesResult>($"projects/current/actions/{Seg(input.GroupId)}/{Seg(input.ActionId)}/properties", HttpMethod.Patch, input, cancellationToken);

    // --- Lists items ---

    public Task<GetListItemsResult> GetListItems(GetListItemsInput input, CancellationToken cancellationToken)
        => SendRequestAsync<GetListItemsResult>($"projects/current/lists/{Seg(input.Name)}/items?skip={input.Skip}&take={input.Take}", HttpMethod.Get, null, cancellationToken);

    /// <summary>
    /// List name is escaped into the path, and the items to add are posted in the body.
    /// </summary>
    public Task<AddListItemsResult> AddListItems(AddListItemsInput input, CancellationToken cancellationToken)
        => SendRequestAsync<AddListItemsResult>("projects/current/lists/" + Seg(input.Name) + "/items", HttpMethod.Post, input, cancellationToken);

    // --- Tables columns/rows ---

    public Task<GetTableColumnsResult> GetTableColumns(GetTableColumnsInput input, CancellationToken cancellationToken)
        => SendRequestAsync<GetTableColumnsResult>("projects/current/tables/" + Seg(input.Name) + "/columns", HttpMethod.Get, null, cancellationToken);

    /// <summary>
    /// Adds one column to the table named in the escaped path segment.
    /// </summary>
    public Task<AddTableColumnResult> AddTableColumn(AddTableColumnInput input, CancellationToken cancellationToken)
        => SendRequestAsync<AddTableColumnResult>("projects/current/tables/" + Seg(input.Name) + "/columns", HttpMethod.Post, input, cancellationToken);

    /// <summary>
    /// Skip and take are always sent, including zeros, for paging through rows.
    /// </summary>
    public Task<GetTableRowsResult> GetTableRows(GetTableRowsInput input, CancellationToken cancellationToken)
        => SendRequestAsync<GetTableRowsResult>($"projects/current/tables/{Seg(input.Name)}/rows?skip={input.Skip}&take={input.Take}", HttpMethod.Get, null, cancellationToken);

    /// <summary>
    /// Posts one row to the table named in the path.
    /// </summary>
    public Task<AddTableRowResult> AddTableRow(AddTableRowInput input, CancellationToken cancellationToken)
        => SendRequestAsync<AddTableRowResult>("projects/current/tables/" + Seg(input.Name) + "/rows", HttpMethod.Post, input, cancellationToken);

    // --- Variable values ---

    public Task<GetVariableValueResult> GetVariableValue(GetVariableValueInput input, CancellationToken cancellationToken)
        => SendRequestAsync<GetVariableValueResult>("projects/current/variables/" + Seg(input.Name) + "/value", HttpMethod.Get, null, cancellationToken);

    /// <summary>
    /// Variable name in the escaped path, and the new value in the PUT body.
    /// </summary>
    public Task<SetVariableValueResult> SetVariableValue(SetVariableValueInput input, CancellationToken cancellationToken)
        => SendRequestAsync<SetVariableValueResult>("projects/current/variables/" + Seg(input.Name) + "/value", HttpMethod.Put, input, cancellationToken);

    // --- Recording / shared code / GAC ---

    public Task<GetRecordingResult> GetRecording(CancellationToken cancellationToken)
        => SendRequestAsync<GetRecordingResult>("projects/current/recording", HttpMethod.Get, null, cancellationToken);

    /// <summary>
    /// Recording state is read by GetRecording and written here with PUT on the same path.
    /// </summary>
    public Task<SetRecordingResult> SetRecording(SetRecordingInput input, CancellationToken cancellationToken)
        => SendRequestAsync<SetRecordingResult>("projects/current/recording", HttpMethod.Put, input, cancellationToken);

    /// <summary>
    /// Reads the project's shared code, the counterpart of SetSharedCode.
    /// </summary>
    public Task<GetSharedCodeResult> GetSharedCode(CancellationToken cancellationToken)
        => SendRequestAsync<GetSharedCodeResult>("projects/current/shared-code", HttpMethod.Get, null, cancellationToken);

    /// <summary>
    /// PUT on the same path as GetSharedCode, with the new code in the body.
    /// </summary>
    public Task<SetSharedCodeResult> SetSharedCode(SetSharedCodeInput input, CancellationToken cancellationToken)
        => SendRequestAsync<SetSharedCodeResult>("projects/current/shared-code", HttpMethod.Put, input, cancellationToken);

    /// <summary>
    /// Reads the GAC reference list of the current project.
    /// </summary>
    public Task<GetGacReferencesResult> GetGacReferences(CancellationToken cancellationToken)
        => SendRequestAsync<GetGacReferencesResult>("projects/current/gac-references", HttpMethod.Get, null, cancellationToken);

    /// <summary>
    /// PUT on the same path as GetGacReferences, with the reference list in the body.
    /// </summary>
    public Task<SetGacReferencesResult> SetGacReferences(SetGacReferencesInput input, CancellationToken cancellationToken)
        => SendRequestAsync<SetGacReferencesResult>("projects/current/gac-references", HttpMethod.Put, input, cancellationToken);
}
