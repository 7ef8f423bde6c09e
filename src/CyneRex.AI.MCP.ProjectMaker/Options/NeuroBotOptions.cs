namespace CyneRex.AI.MCP.ProjectMaker.Options;

/// <summary>
/// Settings for connecting to the ProjectMaker public-api.
/// Bound from configuration section <see cref="SectionName"/>:
/// <code>
/// "ProjectMaker": {
///   "BaseUrl": "http://localhost:5299/api/v1",
///   "ApiKey": "&lt;tk_…&gt;",
///   "RequestTimeoutSeconds": 100
/// }
/// </code>
/// </summary>
public class NeuroBotOptions
{
    /// <summary>
    /// This is the primary section. Binding falls back to LegacySectionName when this one is
    /// absent.
    /// </summary>
    public const string SectionName = "ProjectMaker";

    /// <summary>Legacy section name accepted as fallback during configuration binding.</summary>
    public const string LegacySectionName = "NeuroBot";

    public string BaseUrl { get; set; } = "http://localhost:5299/api/v1";

    public string ApiKey { get; set; } = string.Empty;

    /// <summary>
    /// 100 seconds matches HttpClient's own default timeout.
    /// </summary>
    public int RequestTimeoutSeconds { get; set; } = 100;
}

/// <summary>
/// Tool-output shaping for the ProjectMaker MCP server. Avoids overflowing LLM
/// tool-result limits on large projects.
/// </summary>
public class ProjectToolsOptions
{
    public const string SectionName = "ProjectTools";

    /// <summary>
    /// Max characters a tool may return before it falls back from the raw structure
    /// to the derived SDK-shape model. &lt;= 0 disables the guard. Env override:
    /// <c>ProjectTools__FullStructureMaxChars</c>.
    /// </summary>
    public int FullStructureMaxChars { get; set; } = 40_000;
}
