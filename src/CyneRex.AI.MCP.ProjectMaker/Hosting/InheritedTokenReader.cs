namespace CyneRex.AI.McpHosting;

/// <summary>
/// Reads the key a host hands to the process it spawns on stdin, so the key never
/// shows in argv or the environment.
/// </summary>
public static class InheritedTokenReader
{
    /// <summary>The first line, trimmed; null or empty when the reader is empty or closed.</summary>
    public static string? ReadFrom(TextReader reader)
        => reader.ReadLine()?.Trim();
}
