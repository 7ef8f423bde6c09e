// Stand-in for the maker's public-api contracts (CyneRex.PublicApi): the client interface of the
// ProjectMaker editor's REST public-api, as the ProjectMaker MCP server calls it.
using CyneRex.PublicApi.Contracts.Capabilities;
using CyneRex.PublicApi.ProjectMaker.Dtos;

namespace CyneRex.PublicApi.ProjectMaker;

/// <summary>Client of the ProjectMaker editor's public-api: one method per operation.</summary>
public interface INeuroBotIntegration
{
    Task<CapabilitiesManifest> GetCapabilities(CancellationToken cancellationToken = default);
    Task<AddActionResult> AddAction(AddActionInput input, CancellationToken cancellationToken = default);
    Task<ExecuteActionResult> ExecuteAction(ExecuteActionInput input, CancellationToken cancellationToken = default);
    Task<GetCursourResult> GetCursor(CancellationToken cancellationToken = default);
    Task<ExecuteActionStatusResult> GetExecuteActionStatus(ExecuteActionStatusInput input, CancellationToken cancellationToken = default);
    Task<GetExecutionLogsResult> GetExecutionLogs(GetExecutionLogsInput input, CancellationToken cancellationToken = default);
    Task<GetLastErrorResult> GetLastError(CancellationToken cancellationToken = default);
    Task<GetProductVersionResult> GetProductVersion(CancellationToken cancellationToken = default);
    Task<GetProjectInfoResult> GetProjectInfo(GetProjectInfoInput input, CancellationToken cancellationToken = default);
    Task<GetProjectStructureResult> GetProjectStructure(GetProjectStructureInput input, CancellationToken cancellationToken = default);
    Task<GetDiagramImageResult> GetDiagramImage(GetDiagramImageInput input, CancellationToken cancellationToken = default);
    Task<GetActionsCatalogResult> GetActionsCatalog(CancellationToken cancellationToken = default);
    Task<FindActionsResult> FindActions(FindActionsInput input, CancellationToken cancellationToken = default);
    Task<GetActionSchemaResult> GetActionSchema(GetActionSchemaInput input, CancellationToken cancellationToken = default);
    Task<GetCodeApiResult> GetCodeApi(GetCodeApiInput input, CancellationToken cancellationToken = default);
    Task<StartProjectResult> StartProject(StartProjectInput input, CancellationToken cancellationToken = default);
    Task<StopProjectResult> StopProject(StopProjectInput input, CancellationToken cancellationToken = default);
    Task<CreateProjectResult> CreateProject(CreateProjectInput input, CancellationToken cancellationToken = default);
    Task<SaveProjectResult> SaveProject(SaveProjectInput input, CancellationToken cancellationToken = default);
    Task<OpenProjectResult> OpenProject(OpenProjectInput input, CancellationToken cancellationToken = default);
    Task<CloseProjectResult> CloseProject(CloseProjectInput input, CancellationToken cancellationToken = default);
    Task<GetActionDetailsResult> GetActionDetails(GetActionDetailsInput input, CancellationToken cancellationToken = default);
    Task<PingResult> Ping(CancellationToken cancellationToken = default);
    Task<RemoveActionResult> RemoveAction(RemoveActionInput input, CancellationToken cancellationToken = default);
    Task<MoveActionsToGroupResult> MoveActionsToGroup(MoveActionsToGroupInput input, CancellationToken cancellationToken = default);
    Task<RenameActionResult> RenameAction(RenameActionInput input, CancellationToken cancellationToken = default);
    Task<RenameGroupResult> RenameGroup(RenameGroupInput input, CancellationToken cancellationToken = default);
    Task<SetCursourResult> SetCursor(SetCursorInput input, CancellationToken cancellationToken = default);
    Task<UpdateActionResult> UpdateAction(UpdateActionInput input, CancellationToken cancellationToken = default);
    Task<GetListsResult> GetLists(CancellationToken cancellationToken = default);
    Task<AddListsResult> AddLists(AddListsInput input, CancellationToken cancellationToken = default);
    Task<UpdateListsResult> UpdateLists(UpdateListsInput input, CancellationToken cancellationToken = default);
    Task<RemoveListsResult> RemoveLists(RemoveListsInput input, CancellationToken cancellationToken = default);
    Task<GetTablesResult> GetTables(CancellationToken cancellationToken = default);
    Task<AddTablesResult> AddTables(AddTablesInput input, CancellationToken cancellationToken = default);
    Task<UpdateTablesResult> UpdateTables(UpdateTablesInput input, CancellationToken cancellationToken = default);
    Task<RemoveTablesResult> RemoveTables(RemoveTablesInput input, CancellationToken cancellationToken = default);
    Task<GetGoogleSpreadsheetsResult> GetGoogleSpreadsheets(CancellationToken cancellationToken = default);
    Task<AddGoogleSpreadsheetsResult> AddGoogleSpreadsheets(AddGoogleSpreadsheetsInput input, CancellationToken cancellationToken = default);
    Task<UpdateGoogleSpreadsheetsResult> UpdateGoogleSpreadsheets(UpdateGoogleSpreadsheetsInput input, CancellationToken cancellationToken = default);
    Task<RemoveGoogleSpreadsheetsResult> RemoveGoogleSpreadsheets(RemoveGoogleSpreadsheetsInput input, CancellationToken cancellationToken = default);
    Task<GetVariablesResult> GetVariables(CancellationToken cancellationToken = default);
    Task<AddVariablesResult> AddVariables(AddVariablesInput input, CancellationToken cancellationToken = default);
    Task<UpdateVariablesResult> UpdateVariables(UpdateVariablesInput input, CancellationToken cancellationToken = default);
    Task<RemoveVariablesResult> RemoveVariables(RemoveVariablesInput input, CancellationToken cancellationToken = default);
    Task<GetInputSettingsResult> GetInputSettings(CancellationToken cancellationToken = default);
    Task<AddInputSettingsResult> AddInputSettings(AddInputSettingsInput input, CancellationToken cancellationToken = default);
    Task<UpdateInputSettingsResult> UpdateInputSettings(UpdateInputSettingsInput input, CancellationToken cancellationToken = default);
    Task<RemoveInputSettingsResult> RemoveInputSettings(RemoveInputSettingsInput input, CancellationToken cancellationToken = default);
    Task<ReorderInputSettingsResult> ReorderInputSettings(ReorderInputSettingsInput input, CancellationToken cancellationToken = default);
    Task<RemoveInputSettingsBlockResult> RemoveInputSettingsBlock(RemoveInputSettingsBlockInput input, CancellationToken cancellationToken = default);
    Task<SetActionLinksResult> SetActionLinks(SetActionLinksInput input, CancellationToken cancellationToken = default);
    Task<GetLayoutResult> GetLayout(CancellationToken cancellationToken = default);
    Task<SetGroupPositionResult> SetGroupPosition(SetGroupPositionInput input, CancellationToken cancellationToken = default);
    Task<SetLayoutResult> SetLayout(SetLayoutInput input, CancellationToken cancellationToken = default);
    Task<CopyGroupResult> CopyGroup(CopyGroupInput input, CancellationToken cancellationToken = default);
    Task<SetActionPropertiesResult> SetActionProperties(SetActionPropertiesInput input, CancellationToken cancellationToken = default);
    Task<GetListItemsResult> GetListItems(GetListItemsInput input, CancellationToken cancellationToken = default);
    Task<AddListItemsResult> AddListItems(AddListItemsInput input, CancellationToken cancellationToken = default);
    Task<GetTableColumnsResult> GetTableColumns(GetTableColumnsInput input, CancellationToken cancellationToken = default);
    Task<AddTableColumnResult> AddTableColumn(AddTableColumnInput input, CancellationToken cancellationToken = default);
    Task<GetTableRowsResult> GetTableRows(GetTableRowsInput input, CancellationToken cancellationToken = default);
    Task<AddTableRowResult> AddTableRow(AddTableRowInput input, CancellationToken cancellationToken = default);
    Task<GetVariableValueResult> GetVariableValue(GetVariableValueInput input, CancellationToken cancellationToken = default);
    Task<SetVariableValueResult> SetVariableValue(SetVariableValueInput input, CancellationToken cancellationToken = default);
    Task<GetRecordingResult> GetRecording(CancellationToken cancellationToken = default);
    Task<SetRecordingResult> SetRecording(SetRecordingInput input, CancellationToken cancellationToken = default);
    Task<GetSharedCodeResult> GetSharedCode(CancellationToken cancellationToken = default);
    Task<SetSharedCodeResult> SetSharedCode(SetSharedCodeInput input, CancellationToken cancellationToken = default);
    Task<GetGacReferencesResult> GetGacReferences(CancellationToken cancellationToken = default);
    Task<SetGacReferencesResult> SetGacReferences(SetGacReferencesInput input, CancellationToken cancellationToken = default);
}

/// <summary>The names of the <see cref="DiagramImageMode"/> values, as tools take them.</summary>
public static class DiagramImageModes
{
    public const string Full = nameof(DiagramImageMode.Full);
    public const string Visible = nameof(DiagramImageMode.Visible);
}
