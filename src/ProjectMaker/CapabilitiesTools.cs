/*
 * Exposes one MCP tool that returns the capabilities manifest from the injected capabilities
 * client, wrapped in a success response. The call runs inside the shared invoker together with the
 * logger and the tool name, so its outcome follows the same path as the other tool classes in this
 * namespace.
 */
using System.ComponentModel;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using CyneRex.AI.MCP.ProjectMaker.Abstractions.Interfaces;
using CyneRex.AI.MCP.ProjectMaker.DTOs;

namespace CyneRex.AI.MCP.ProjectMaker.Tools;

[McpServerToolType]
public class CapabilitiesTools
{
    private readonly ICapabilitiesClient _capabilities;
    private readonly ILogger<CapabilitiesTools> _logger;

    public CapabilitiesTools(ICapabilitiesClient capabilities, ILogger<CapabilitiesTools> logger)
    {
        _capabilities = capabilities;
        _logger = logger;
    }

    [McpServerTool]
    [Description(
        "Returns the capabilities manifest for the current key on this host: every served operation " +
        "with its tier, required scope, whether it is available right now, and the reason when it is " +
        "not (missing_scope, tier_too_low, not_implemented). Check this before attempting an operation " +
        "to avoid blind 401/403. Needs only a valid key (T0, no scope).")]
    public McpToolResponse Capabilities() => Invoke(
        "Capabilities",
        () => McpToolResponse.Ok(_capabilities.GetCapabilities().Result));

    /// <summary>
    /// Forwards to the shared invoker with this class's logger. Capabilities passes no parameters,
    /// so the log string stays null.
    /// </summary>
    private McpToolResponse Invoke(string toolName, Func<McpToolResponse> action, string? parameters = null) =>
        McpToolInvoker.Invoke(_logger, toolName, action, parameters);
}
