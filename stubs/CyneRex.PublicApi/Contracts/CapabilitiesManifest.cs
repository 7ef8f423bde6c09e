// Stand-in for the maker's public-api contracts (CyneRex.PublicApi), written from what the
// ProjectMaker MCP server reads.
namespace CyneRex.PublicApi.Contracts.Capabilities;

/// <summary>What the current key can use on this host.</summary>
public class CapabilitiesManifest
{
    public List<CapabilityOperation> Operations { get; set; } = new();
}

/// <summary>One served operation, and whether the key can use it now.</summary>
public class CapabilityOperation
{
    public string Name { get; set; } = string.Empty;

    /// <summary>T0 (key only) to T3 (code authoring).</summary>
    public string Tier { get; set; } = string.Empty;

    public string? RequiredScope { get; set; }

    public bool Available { get; set; }

    /// <summary>missing_scope, tier_too_low or not_implemented when not available.</summary>
    public string? Reason { get; set; }
}
