/*
 * Keeps spawn points per map from two sources: an embedded resource whose name ends in spawns.txt,
 * and a text file in the BepInEx config folder. Both are parsed on the first Get or Set into
 * dictionaries keyed by the name between square brackets. Get chooses between the two per map, and
 * Set rewrites the whole config file from the saved dictionary.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace JaldaTor.Players;

/// <summary>
/// Spawn points for the maps: a list built into the mod, and the ones saved in JaldaTor.spawns.txt
/// in the config folder.
/// </summary>
internal static class SpawnList
{
    private static string FilePath => Path.Combine(Paths.ConfigPath, "JaldaTor.spawns.txt");

    /// <summary>
    /// A null _own means nothing has been loaded yet, and Load fills both dictionaries at once. Set
    /// also writes into _own, so the saved file always holds every map read from it plus any set
    /// since.
    /// </summary>
    private static Dictionary<string, List<SavedSpawn>> _builtIn, _own;

    /// <summary>
    /// A map's saved points win when any of them was placed by hand; otherwise the built-in ones,
    /// if the map has them, and the saved ones if not.
    /// </summary>
    public static List<SavedSpawn> Get(string map)
    {
        Load();
        _own.TryGetValue(map, out var saved);

        // For example, saved points with at least one Placed entry are returned even when the map
        // also has built-in points; with no Placed entry the built-in list wins.
        if (saved != null && saved.Any(s => s.Origin == SpawnOrigin.Placed)) return saved;
        
        // With no built-in entry the saved list is returned, which is null when the map is in
        // neither source.
        return _builtIn.TryGetValue(map, out var points) ? points : saved;
    }

    /// <summary>
    /// Saves a map's points to the file in the config folder, along with every other map saved
    /// there; the built-in ones stay out of it.
    /// </summary>
    public static void Set(string map, List<SavedSpawn> spawns)
    {
        Load();
        
        _own[map] = spawns;

        var text = new StringBuilder();
        
        text.AppendLine("# JaldaTor: spawn points added to the maps' own, used with more players than the map has room for.");
        text.AppendLine("# Each line: kind, x, y, z, direction in degrees. Remove a map to have its points worked out again.");
        
        // Maps are written in name order, ignoring case, so the file's layout does not depend on
        // dictionary order.
        foreach (var pair in _own.OrderBy(e => e.Key, System.StringComparer.OrdinalIgnoreCase))
        {
            text.AppendLine().AppendLine($"[{pair.Key}]");
            
            foreach (var s in pair.Value)
                text.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0} {1:0.00} {2:0.00} {3:0.00} {4:0}",
                    s.Origin, s.Position.x, s.Position.y, s.Position.z, s.Angle));
        }

        // A failed write is only logged; the new list still stays in memory for this session.
        try { File.WriteAllText(FilePath, text.ToString()); }
        
        catch (System.Exception e)
        {
            Plugin.Log.LogError($"Could not save {FilePath}: {e.Message}");
        }
    }
    
    private static void Load()
    {
        if (_own != null) return;

        _builtIn = new Dictionary<string, List<SavedSpawn>>();
        var assembly = typeof(SpawnList).Assembly;
        
        // The first embedded resource whose name ends in spawns.txt is used; without one, the
        // built-in list stays empty.
        var resource = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("spawns.txt"));
        if (resource != null)
            using (var reader = new StreamReader(assembly.GetManifestResourceStream(resource)))
                _builtIn = Parse(reader.ReadToEnd(), "the built-in spawn list");

        _own = File.Exists(FilePath)
            ? Parse(File.ReadAllText(FilePath), FilePath)
            : new Dictionary<string, List<SavedSpawn>>();

        Plugin.Log.LogInfo($"Spawn list: {_builtIn.Count} maps built in, {_own.Count} in the config folder");
    }

    private static Dictionary<string, List<SavedSpawn>> Parse(string text, string source)
    {
        var all = new Dictionary<string, List<SavedSpawn>>();
        List<SavedSpawn> points = null;
        var line = 0;

        // Splits on newline only; the Trim below removes the carriage return that Windows line
        // endings leave behind.
        foreach (var raw in text.Split('\n'))
        {
            line++;
            var trimmed = raw.Trim();
            
            if (trimmed == "" || trimmed.StartsWith("#")) continue;

            if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
            {
                // A header starts a new list under the name between the brackets; a repeated name
                // replaces the earlier list.
                all[trimmed[1..^1]] = points = new List<SavedSpawn>();
                continue;
            }

            var parts = trimmed.Split(new[] { ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries);
            var fields = new float[4];
            // A point needs a header before it, exactly five fields, and a kind that parses as a
            // SpawnOrigin ignoring case; anything else is logged with its line number and skipped.
            var valid = points != null && parts.Length == 5 && System.Enum.TryParse<SpawnOrigin>(parts[0], true, out _);

            // The loop stops at the first number that fails to parse.
            for (var i = 0; valid && i < 4; i++)
                valid = float.TryParse(parts[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out fields[i]);

            if (!valid)
            {
                Plugin.Log.LogWarning($"Line {line} of {source} is not a spawn point: {trimmed}");
                continue;
            }

            points.Add(new SavedSpawn
            {
                Origin = System.Enum.Parse<SpawnOrigin>(parts[0], true),
                Position = new Vector3(fields[0], fields[1], fields[2]),
                Angle = fields[3]
            });
        }

        return all;
    }
}
