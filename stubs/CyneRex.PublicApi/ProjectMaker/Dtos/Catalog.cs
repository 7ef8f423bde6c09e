// Stand-in for the maker's public-api contracts (CyneRex.PublicApi): action catalog and code API
// DTOs, written from what the ProjectMaker MCP server sends and reads.
using CyneRex.TemplateManipulator.Schema;

namespace CyneRex.PublicApi.ProjectMaker.Dtos;

public class GetActionsCatalogResult
{
    public List<ActionCategory> Categories { get; set; } = new();
}

public class FindActionsInput
{
    public string? Query { get; set; }
    public string? Type { get; set; }
    public int MaxResults { get; set; }
}

public class FindActionsResult
{
    public int TotalMatches { get; set; }
    public bool Truncated { get; set; }
    public List<ActionMatch> Results { get; set; } = new();
}

/// <summary>One variant found by a catalog search.</summary>
public class ActionMatch
{
    public string Type { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    public string? Description { get; set; }
    public List<string> ParameterNames { get; set; } = new();
}

public class GetActionSchemaInput
{
    public string Type { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
}

/// <summary>A variant's parameters, results and the finder kinds it accepts.</summary>
public class GetActionSchemaResult : ActionMatch
{
    public string? ActionTypeDescription { get; set; }
    public string SchemaVersion { get; set; } = string.Empty;
    public List<ParameterSchema> Parameters { get; set; } = new();
    public List<string> Results { get; set; } = new();
    public string? BindingDiscriminator { get; set; }
    public List<string>? AcceptedBindings { get; set; }
    public List<BindingSchema>? Bindings { get; set; }
}

public class GetCodeApiInput
{
    public string? TypeName { get; set; }
}

/// <summary>The type index (Sources, Types), or one type with its members (Type).</summary>
public class GetCodeApiResult
{
    public CodeApiType? Type { get; set; }
    public List<string>? Sources { get; set; }
    public List<CodeApiType>? Types { get; set; }
}

/// <summary>A .NET type callable from code cubes; Members is empty in the index.</summary>
public class CodeApiType
{
    public string Name { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public string Ns { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    public string? Summary { get; set; }
    public string? BaseType { get; set; }
    public List<string>? Interfaces { get; set; }
    public List<CodeApiMember>? Members { get; set; }
}

public class CodeApiMember
{
    public string Kind { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Signature { get; set; } = string.Empty;
    public string? Summary { get; set; }
}
