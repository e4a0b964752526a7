/*
 * Picks the display name for an enemy from user rules, a defaults table keyed by data-block id, or
 * the raw name, and decides whether a rule is usable at all.
 */
namespace SelroTra.GTFOEnemyHealthBar;

using System;
using System.Collections.Generic;

internal static class EnemyNamePolicy
{
    /// <summary>
    /// Rules with a matching data-block id win over rules that only match the raw
    /// name; when no rule applies, the defaults table and then the raw name are used.
    /// </summary>
    internal static string Resolve(uint id, string rawName, IReadOnlyList<EnemyNameRule> rules, IReadOnlyDictionary<uint, string> defaults = null)
    {
        // A blank raw name becomes Unknown before matching, so a rule whose RawName is Unknown can
        // rename it.
        rawName = string.IsNullOrWhiteSpace(rawName) ? "Unknown" : rawName;
        rules ??= Array.Empty<EnemyNameRule>();
        // In each pass the first valid match in list order wins. A rule with a nonzero id that
        // differs from this enemy's id is never used, even when its raw name matches.
        foreach (var rule in rules)
            if (Valid(rule) && rule.DataBlockId == id && rule.DataBlockId != 0 && string.Equals(rule.RawName, rawName, StringComparison.Ordinal)) return rule.DisplayName;
        foreach (var rule in rules)
            if (Valid(rule) && rule.DataBlockId == 0 && string.Equals(rule.RawName, rawName, StringComparison.Ordinal)) return rule.DisplayName;
        if (defaults == null || !defaults.TryGetValue(id, out var name) || string.IsNullOrWhiteSpace(name)) return rawName;
        return name;
    }

    /// <summary>
    /// A rule needs both names, at most 256 and 96 characters long, with a single-line display
    /// name; EnemyNames rejects a whole file if any rule fails this check.
    /// </summary>
    internal static bool Valid(EnemyNameRule rule)
        => rule != null && !string.IsNullOrWhiteSpace(rule.RawName) && !string.IsNullOrWhiteSpace(rule.DisplayName)
           && rule.RawName.Length <= 256 && rule.DisplayName.Length <= 96
           && !rule.DisplayName.Contains('\n') && !rule.DisplayName.Contains('\r');
}
