using System.Net;

namespace CyneRex.AI.McpHosting;

/// <summary>
/// Same-host sidecar guard: only this machine may call the server, by a local host name.
/// </summary>
public static class SidecarIngress
{
    /// <summary>
    /// 0 lets the request through; else the status code to answer with: 403 for a peer that
    /// is not a loopback address, 400 for a Host that is not localhost or a loopback address.
    /// A request with no peer address (in-process) passes the peer check.
    /// </summary>
    public static int Evaluate(IPAddress? remote, string host)
    {
        if (remote != null && !IPAddress.IsLoopback(remote))
            return StatusCodes.Status403Forbidden;
        if (!string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
            && !(IPAddress.TryParse(host, out var address) && IPAddress.IsLoopback(address)))
            return StatusCodes.Status400BadRequest;
        return 0;
    }
}
