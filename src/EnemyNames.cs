/*
 * Holds the name rules and the id-to-name defaults that EnemyNamePolicy resolves against, loaded
 * from an embedded JSON table and an optional JSON file in the config directory. Initialize must
 * run first: it stores the log callbacks and the file path, reads the embedded groups and forces a
 * first load. Tick is then called with a clock value and checks the file's write time at most
 * every two seconds. Every successful reload replaces the rules, defaults and enable flag
 * together, while a failed reload leaves all three as they were.
 */
namespace SelroTra.GTFOEnemyHealthBar;

using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Shared enemy-name mapping. Using the identical file name and schema as
/// SelroTra.KillFeed.EnemyNames lets both mods share one table.
/// </summary>
internal static class EnemyNames
{
    internal const string SharedFileName = "SelroTra.KillFeed.EnemyNames.json";
    private const string DefaultsResource = "EnemyHealthBar.EnemyNames.defaults.json";
    /// <summary>
    /// Caps on the number of rules, the file size (256 KiB) and the number of groups stop an
    /// oversized file from being loaded.
    /// </summary>
    private const int MaxRules = 1024, MaxFileBytes = 256 * 1024, MaxGroups = 1024;
    /// <summary>
    /// Parsing is lenient: property names match in any case, and comments and trailing commas are
    /// allowed.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private static List<EnemyNameRule> _rules = new();
    private static Dictionary<uint, string> _defaults = new();
    private static List<NameGroup> _bundledGroups = new();
    /// <summary>
    /// Last write time seen; MinValue means no file is loaded, which also decides whether a removal
    /// gets logged.
    /// </summary>
    private static DateTime _stamp = DateTime.MinValue;
    /// <summary>
    /// Next clock value at which Tick may look at the file; it starts at 0, so the first Tick at a
    /// non-negative time checks at once.
    /// </summary>
    private static float _checkAt;
    private const float CheckIntervalSeconds = 2f;
    private static string _configPath;
    private static Action<string> _info, _warn;
    /// <summary>
    /// Whether the id-to-name defaults take part in resolving; set from the file's
    /// UseHikariaDefaults flag.
    /// </summary>
    private static bool _useDefaults = true;

    internal static string FilePath => _configPath;
    internal static int DefaultCount => _defaults.Count;
    internal static int OverrideCount => _rules.Count;
    internal static bool UsingDefaults => _useDefaults;

    internal static void Initialize(string configDirectory, Action<string> info, Action<string> warn)
    {
        _info = info;
        _warn = warn;
        // A blank directory leaves no file path, so only the bundled table is used.
        _configPath = string.IsNullOrWhiteSpace(configDirectory) ? null : Path.Combine(configDirectory, SharedFileName);
        try
        {
            using var stream = typeof(EnemyNames).Assembly.GetManifestResourceStream(DefaultsResource);
            if (stream != null)
            {
                var file = JsonSerializer.Deserialize<NameFile>(stream, JsonOptions);
                // A resource that parses without a Names list leaves the bundled groups empty, so
                // the defaults table stays empty unless the user file supplies one.
                if (file?.Names != null) _bundledGroups = file.Names;
            }
            else Warn("bundled name table missing; falling back to the game's own data-block names");
            // Forced, so the file is read even if its write time happens to match the stored
            // stamp.
            Reload(true);
            Info($"defaults={_defaults.Count};enabled={_useDefaults};overrides={_rules.Count};file={_configPath ?? "(none)"};name rules match KillFeed.");
        }
        catch (Exception ex) { Warn("initialization failed: " + ex.Message); }
    }

    internal static void Tick(float now)
    {
        // For example, a call at 10.0 reloads and sets the next check to 12.0, so calls before
        // then return at once.
        if (now < _checkAt) return;
        _checkAt = now + CheckIntervalSeconds;
        Reload(false);
    }

    internal static string Resolve(uint id, string rawName)
        => EnemyNamePolicy.Resolve(id, rawName, _rules, _useDefaults ? _defaults : null);

    private static void Reload(bool force)
    {
        try
        {
            // Without a path, only the bundled groups apply and there are no user rules.
            if (_configPath == null) { _rules = new List<EnemyNameRule>(); _defaults = BuildDefaults(_bundledGroups); _useDefaults = true; return; }
            var info = new FileInfo(_configPath);
            if (!info.Exists)
            {
                // A removal is logged only when a file had been loaded before and this is not the
                // forced first load.
                if (!force && _stamp != DateTime.MinValue) Info("shared name file removed; using bundled defaults only");
                _stamp = DateTime.MinValue; _rules = new List<EnemyNameRule>(); _defaults = BuildDefaults(_bundledGroups); _useDefaults = true; return;
            }
            // An unchanged write time means there is nothing to do, which is the usual outcome of
            // each periodic check.
            if (!force && info.LastWriteTimeUtc == _stamp) return;
            // The stamp is stored before parsing, so a bad file is reported once and not retried
            // until it is written again; the previous mappings stay in use meanwhile.
            _stamp = info.LastWriteTimeUtc;
            if (info.Length > MaxFileBytes) throw new FormatException($"Name file exceeds {MaxFileBytes / 1024} KiB.");
            var parsed = JsonSerializer.Deserialize<NameFile>(File.ReadAllText(_configPath), JsonOptions);
            var loaded = parsed?.Rules ?? new List<EnemyNameRule>();
            if (loaded.Count > MaxRules) throw new FormatException($"Rules must contain at most {MaxRules} entries.");
            // A single invalid rule rejects the whole file rather than dropping only that rule.
            foreach (var rule in loaded) if (!EnemyNamePolicy.Valid(rule)) throw new FormatException("Rules need RawName and a single-line DisplayName up to 96 characters.");
            // A Names list in the user file replaces the bundled groups entirely; without one the
            // bundled groups are used.
            var defaults = BuildDefaults(parsed?.Names ?? _bundledGroups);
            // UseHikariaDefaults is true when the key is missing, because NameFile sets it to true
            // before deserializing.
            _rules = loaded; _defaults = defaults; _useDefaults = parsed?.UseHikariaDefaults ?? true;
        }
        catch (Exception ex) { Warn("keeping previous valid mappings: " + ex.Message); }
    }

    private static Dictionary<uint, string> BuildDefaults(List<NameGroup> groups)
    {
        var result = new Dictionary<uint, string>();
        // More than 1024 groups yields an empty table rather than a partial one.
        if (groups == null || groups.Count > MaxGroups) return result;
        foreach (var group in groups)
        {
            // Groups with too many ids or with a blank, overlong or multi-line name are skipped
            // one at a time.
            if (group?.IDs == null || group.IDs.Count > MaxGroups || string.IsNullOrWhiteSpace(group.Name) || group.Name.Length > 96 || group.Name.Contains('\n') || group.Name.Contains('\r')) continue;
            // Id 0 is ignored, and an id listed in several groups takes the name of the last of
            // them.
            foreach (uint id in group.IDs) if (id != 0) result[id] = group.Name;
        }
        return result;
    }

    private sealed class NameFile { public string Source { get; set; } public bool UseHikariaDefaults { get; set; } = true; public List<NameGroup> Names { get; set; } public List<EnemyNameRule> Rules { get; set; } = new(); }
    private sealed class NameGroup { public List<uint> IDs { get; set; } public string Name { get; set; } }
    /// <summary>
    /// Exceptions from the log callbacks are swallowed so logging can never break loading.
    /// </summary>
    private static void Info(string message) { try { _info?.Invoke("[NAMES] " + message); } catch { } }
    private static void Warn(string message) { try { _warn?.Invoke("[NAMES] " + message); } catch { } }
}
