// Stand-in for the maker's public-api contracts (CyneRex.PublicApi), written from what the
// ProjectMaker MCP server reads.
namespace CyneRex.PublicApi.Contracts.Common;

/// <summary>The body of every non-2xx answer of the public-api.</summary>
public class ApiError
{
    /// <summary>Machine code, e.g. <c>not_found</c>, <c>validation_failed</c>, <c>failed_precondition</c>.</summary>
    public string Error { get; set; } = string.Empty;

    public string? Message { get; set; }

    /// <summary>Field name to the problems found with it.</summary>
    public Dictionary<string, string[]>? ValidationErrors { get; set; }

    /// <summary>The tier or scope the operation needs, when the key falls short.</summary>
    public string? Required { get; set; }

    /// <summary>The tier the key has.</summary>
    public string? Current { get; set; }

    public List<string>? MissingScopes { get; set; }
}
