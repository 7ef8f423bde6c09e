namespace CyneRex.AI.McpHosting;

/// <summary>
/// Keeps a renamed configuration section working: keys written under the legacy
/// section still reach the new one, and the new section wins where both are set.
/// </summary>
public static class LegacyConfigSection
{
    /// <summary>
    /// For each key under <paramref name="legacySection"/> whose counterpart under
    /// <paramref name="section"/> has no value, the counterpart key with the legacy value.
    /// </summary>
    public static Dictionary<string, string?> ResolveOverrides(IEnumerable<KeyValuePair<string, string?>> pairs, string legacySection, string section)
    {
        var all = pairs.ToList();
        var current = all.Where(p => p.Value != null).Select(p => p.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var overrides = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, value) in all.Where(p => p.Value != null && IsUnder(p.Key, legacySection)))
        {
            var counterpart = section + key.Substring(legacySection.Length);
            if (!current.Contains(counterpart))
                overrides[counterpart] = value;
        }
        return overrides;
    }

    /// <summary>Whether any key under <paramref name="section"/> has a value.</summary>
    public static bool HasValues(IEnumerable<KeyValuePair<string, string?>> pairs, string section)
        => pairs.Any(p => p.Value != null && IsUnder(p.Key, section));

    private static bool IsUnder(string key, string section)
        => key.StartsWith(section + ":", StringComparison.OrdinalIgnoreCase);
}
