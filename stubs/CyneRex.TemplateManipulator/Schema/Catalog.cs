// Stand-in for the maker's action catalog (CyneRex.TemplateManipulator), written from what the
// ProjectMaker MCP server calls. The variants come from the small catalog.json shipped beside it.
using System.Text.Json;

namespace CyneRex.TemplateManipulator.Schema;

/// <summary>The catalog of action variants the engine can create, grouped by category.</summary>
public sealed class Catalog
{
    /// <summary>The catalog loaded from the embedded <c>catalog.json</c>.</summary>
    public static Catalog Instance { get; } = Load();

    public string SchemaVersion { get; set; } = string.Empty;

    public List<ActionCategory> Categories { get; set; } = new();

    /// <summary>Finds a variant by its (type, action) address; null when the catalog does not declare it.</summary>
    public CatalogLookup? LookupByAddress(string type, string action)
        => (from category in Categories
            from actionType in category.Types
            where actionType.Name == type
            from variant in actionType.Variants
            where variant.Action == action
            select new CatalogLookup(category, actionType, variant)).FirstOrDefault();

    private static Catalog Load()
    {
        using var stream = typeof(Catalog).Assembly.GetManifestResourceStream("catalog.json")!;
        return JsonSerializer.Deserialize<Catalog>(stream, new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
    }
}

/// <summary>Where a variant sits in the catalog.</summary>
public sealed record CatalogLookup(ActionCategory Category, ActionType Type, ActionVariant Variant);

/// <summary>A group of action types; an element-finder category names its discriminator and finder kinds.</summary>
public sealed class ActionCategory
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? BindingDiscriminator { get; set; }
    public List<BindingSchema>? Bindings { get; set; }
    public List<ActionType> Types { get; set; } = new();
}

/// <summary>An action type (the category tag of a cube, e.g. 'WebBrowser').</summary>
public sealed class ActionType
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public bool Hidden { get; set; }
    public string? HiddenReason { get; set; }
    public List<ActionVariant> Variants { get; set; } = new();
}

/// <summary>One action of a type, with its parameters, result slots and accepted finder kinds.</summary>
public sealed class ActionVariant
{
    public string Action { get; set; } = string.Empty;
    public string? Description { get; set; }
    public List<ParameterSchema> Parameters { get; set; } = new();
    public List<string> Results { get; set; } = new();
    public List<string>? AcceptedBindings { get; set; }
}

/// <summary>A parameter of a variant.</summary>
public sealed class ParameterSchema
{
    public string Name { get; set; } = string.Empty;
    public string Kind { get; set; } = "String";
    public bool Required { get; set; }
    public List<string>? PossibleValues { get; set; }
    public string? Description { get; set; }
}

/// <summary>One finder kind: its discriminator value and its fields.</summary>
public sealed class BindingSchema
{
    public string DiscriminatorValue { get; set; } = string.Empty;
    public List<BindingField> Fields { get; set; } = new();
}

/// <summary>A field of a finder kind; a nested field holds an array of rows.</summary>
public sealed class BindingField
{
    public string Name { get; set; } = string.Empty;
    public bool Required { get; set; }
    public bool Nested { get; set; }
    public string? Description { get; set; }
}
