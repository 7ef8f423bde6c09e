using CyneRex.PublicApi.Contracts.Capabilities;

namespace CyneRex.AI.MCP.ProjectMaker.Abstractions.Interfaces;

/// <summary>
/// Reads the capabilities manifest of the current key from the ProjectMaker public-api.
/// </summary>
public interface ICapabilitiesClient
{
    /// <summary>
    /// Passing no token gives CancellationToken.None, so the request can never be cancelled.
    /// </summary>
    Task<CapabilitiesManifest> GetCapabilities(CancellationToken cancellationToken = default);
}
