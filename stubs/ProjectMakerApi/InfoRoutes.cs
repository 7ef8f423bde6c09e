// Stand-in for the ProjectMaker editor api: connectivity, product, capabilities, action catalog and
// the C# API index for code cubes.
using System.Text.Json;
using CyneRex.PublicApi.Contracts.Capabilities;
using CyneRex.PublicApi.ProjectMaker;
using CyneRex.PublicApi.ProjectMaker.Dtos;
using CyneRex.TemplateManipulator.Schema;
using CyneRex.TemplateManipulator.Schema.Validation;

namespace ProjectMakerApi;

public static class InfoRoutes
{
    private static readonly GetCodeApiResult CodeApi = JsonSerializer.Deserialize<GetCodeApiResult>(
        typeof(InfoRoutes).Assembly.GetManifestResourceStream("codeapi.json")!, new JsonSerializerOptions(JsonSerializerDefaults.Web))!;

    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("ping", () => new PingResult());
        api.MapGet("product/version", () => new GetProductVersionResult { ProductVersion = Editor.ProductVersion, ProductVariant = "ProjectMaker editor api (stand-in)" });
        api.MapGet("capabilities", () => new CapabilitiesManifest
        {
            Operations = typeof(INeuroBotIntegration).GetMethods().Select(m => Operation(m.Name)).ToList()
        });

        api.MapGet("actions/catalog", () => new GetActionsCatalogResult
        {
            Categories = Catalog.Instance.Categories.Select(c => new ActionCategory
            {
                Name = c.Name, Description = c.Description, BindingDiscriminator = c.BindingDiscriminator, Bindings = c.Bindings,
                Types = c.Types.Where(t => !t.Hidden).ToList()
            }).Where(c => c.Types.Count > 0).ToList()
        });
        api.MapGet("actions/catalog/search", (string? query, string? type, int maxResults) => Search(query, type, maxResults > 0 ? maxResults : 10));
        api.MapGet("actions/catalog/{type}/{action}/schema", (string type, string action) =>
        {
            var found = Catalog.Instance.LookupByAddress(type, action) ?? throw ApiException.NotFound($"No action '{type}' / '{action}' in the catalog.");
            var bindings = ParameterValidator.AcceptedBindings(found.Category, found.Variant).ToList();
            return new GetActionSchemaResult
            {
                Type = type, Action = action, Description = found.Variant.Description, ActionTypeDescription = found.Type.Description,
                SchemaVersion = Catalog.Instance.SchemaVersion, Parameters = found.Variant.Parameters, Results = found.Variant.Results,
                BindingDiscriminator = found.Category.BindingDiscriminator,
                AcceptedBindings = bindings.Count > 0 ? bindings.Select(b => b.DiscriminatorValue).ToList() : null,
                Bindings = bindings.Count > 0 ? bindings : null
            };
        });

        api.MapGet("code-api", (string? typeName) =>
        {
            if (string.IsNullOrWhiteSpace(typeName))
                return new GetCodeApiResult
                {
                    Sources = CodeApi.Sources,
                    Types = CodeApi.Types!.Select(t => new CodeApiType { Name = t.Name, FullName = t.FullName, Ns = t.Ns, Kind = t.Kind, Summary = t.Summary }).ToList()
                };
            return new GetCodeApiResult
            {
                Type = CodeApi.Types!.FirstOrDefault(t => t.Name == typeName || t.FullName == typeName)
                       ?? throw ApiException.NotFound($"No type '{typeName}' in the code API.")
            };
        });
    }

    /// <summary>Tier and scope by what an operation does: reading, editing, running or authoring code.</summary>
    private static CapabilityOperation Operation(string name)
    {
        var (tier, scope) = name switch
        {
            "Ping" or "GetProductVersion" or "GetCapabilities" => ("T0", null),
            "SetSharedCode" or "SetGacReferences" => ("T3", "code:author"),
            "StartProject" or "StopProject" or "ExecuteAction" => ("T2", "project:run"),
            _ when name.StartsWith("Get") || name.StartsWith("Find") => ("T1", "project:read"),
            _ => ("T2", (string?)"project:write")
        };
        return new CapabilityOperation { Name = name, Tier = tier, RequiredScope = scope, Available = true };
    }

    /// <summary>Any term may match; terms found in the type or action weigh more than in descriptions and parameter names.</summary>
    private static FindActionsResult Search(string? query, string? type, int maxResults)
    {
        var terms = (query ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        bool Has(string? text, string term) => text?.Contains(term, StringComparison.OrdinalIgnoreCase) == true;
        var matches =
            (from category in Catalog.Instance.Categories
             from actionType in category.Types
             where !actionType.Hidden && (string.IsNullOrEmpty(type) || actionType.Name.Equals(type, StringComparison.OrdinalIgnoreCase))
             from variant in actionType.Variants
             let score = terms.Sum(t => Has(actionType.Name, t) || Has(variant.Action, t) ? 3
                 : Has(variant.Description, t) || Has(actionType.Description, t) || variant.Parameters.Any(p => Has(p.Name, t)) ? 1 : 0)
             where terms.Length == 0 || score > 0
             orderby score descending
             select new ActionMatch
             {
                 Type = actionType.Name, Action = variant.Action, Description = variant.Description,
                 ParameterNames = variant.Parameters.Select(p => p.Name).ToList()
             }).ToList();
        return new FindActionsResult { TotalMatches = matches.Count, Truncated = matches.Count > maxResults, Results = matches.Take(maxResults).ToList() };
    }
}
