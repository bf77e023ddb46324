// The host's part for the tests: the plug-in is loaded once (as BepInEx loads it once per game), and each test
// gets fresh game managers and players from the example's Session, with the settings back at their defaults.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using JaldaTor.Example;
using JaldaTor.Modifiers;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JaldaTor.Tests;

internal static class World
{
    public static readonly string Folder = Path.Combine(Path.GetTempPath(), "jaldator-tests-" + System.Environment.ProcessId);
    public static Plugin Plugin;
    private static HashSet<GameObject> _kept;

    // A lobby host with `players` players in the main menu.
    public static void Reset(int players = 6)
    {
        if (Plugin == null)
        {
            Directory.CreateDirectory(Folder);
            Paths.ConfigPath = Folder;
            Plugin = Session.LoadPlugin();
            Host.Frames(2);
            _kept = Roots().ToHashSet();
        }
        else
        {
            foreach (var root in Roots().Where(r => !_kept.Contains(r))) Object.DestroyImmediate(root);
        }
        SteamLobby.ownDlc0 = false;
        SpawnerManager.WeaponPrefabs.Clear();
        SpawnerManager.AllWeapons = null;
        foreach (var entry in Plugin.Config.Select(e => e.Value)) entry.BoxedValue = entry.DefaultValue;
        Session.StartHost(players);
        SceneManager.LoadScene(SceneMotor.MainMenuScene);
        Host.Frames(2);
    }

    // The root objects of the scenes and the prefab assets.
    public static IEnumerable<GameObject> Roots() =>
        Resources.FindObjectsOfTypeAll<Transform>().Where(t => t.parent == null).Select(t => t.gameObject).ToList();

    public static ConfigEntry<T> Entry<T>(string section, string key) =>
        (ConfigEntry<T>)Plugin.Config.First(e => e.Key.Section == section && e.Key.Key == key).Value;

    public static void Set<T>(string section, string key, T value) => Entry<T>(section, key).Value = value;

    // Only the given modifiers can be rolled, on every map.
    public static void Only(params MapModifier[] modifiers)
    {
        Set("Map Modifiers", "Enabled", true);
        foreach (var entry in Plugin.Config.Where(e => e.Key.Section == "Map Modifiers" && e.Value.SettingType == typeof(bool) && System.Enum.IsDefined(typeof(MapModifier), e.Key.Key)))
            entry.Value.BoxedValue = modifiers.Any(m => entry.Key.Key == m.ToString());
    }
}
