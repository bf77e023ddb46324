/*
 * Chooses per-map modifiers on the host and keeps clients in step. Harmony prefixes on the scene
 * motor call Roll when a game scene starts, restarts or changes, and Clear when it ends or is
 * left. Each new take calls Advance, which activates further drawn modifiers when stacking is on.
 * The host sends the active set as comma-separated integers in a chat broadcast, and clients parse
 * it in OnMessage. Every change goes through Set, which fills the shared Active list and calls
 * ModifierEffects.ApplyAll; Update and the tab patch show the names on screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using FishNet;
using FishNet.Managing;
using FishNet.Transporting;
using UnityEngine;
using UnityEngine.SceneManagement;
using TMPro;
using HarmonyLib;

namespace JaldaTor.Modifiers;

/// <summary>
/// Random rules for a whole map, drawn by the host and sent to every client over the chat
/// broadcast.
/// </summary>
internal class MapModifiers : MonoBehaviour
{
    /// <summary>
    /// The chat username the host's modifier list is sent under.
    /// </summary>
    private const string Tag = "jaldator.modifier";

    /// <summary>
    /// Upper bound on modifiers drawn for one map when MultiplePerMap is on.
    /// </summary>
    private const int MaxStacked = 3;

    /// <summary>
    /// Display name and description for each modifier. Its keys also create the config switches, so
    /// a modifier absent here can never be drawn.
    /// </summary>
    private static readonly Dictionary<MapModifier, (string Name, string Description)> Info = new()
    {
        { MapModifier.LightOnYourFeet, ("Light on your Feet", "low gravity") },
        { MapModifier.HeavySoles, ("Heavy Soles", "heavy gravity") },
        { MapModifier.GottaGoFast, ("Gotta Go Fast", "everyone moves faster") },
        { MapModifier.Spider, ("Spider", "stick to walls") },
        { MapModifier.SpreadIt, ("Spread It", "faster fire, wider spread") },
        { MapModifier.UnlimitedPower, ("Unlimited Power", "ammo never runs out") },
        { MapModifier.BestThingsComeInThree, ("Best things come in Three", "three rounds per magazine") },
        { MapModifier.Headhunter, ("Headhunter", "headshots hit harder, body shots softer") },
        { MapModifier.BodyDemon, ("Body demon", "headshots hit softer than body shots") },
        { MapModifier.OneShotOneKill, ("One Shot, One Kill", "one hit kills") },
        { MapModifier.Juggernaut, ("Juggernaut", "double health") },
        { MapModifier.CamePrepared, ("Came Prepared", "everyone spawns with the same weapon") },
        { MapModifier.ICanSeeYou, ("I Can See You", "everyone is visible through walls") },
        { MapModifier.HappyEnding, ("Happy Ending", "the dead leave a live grenade") },
        { MapModifier.Lifesteal, ("Lifesteal", "a kill restores your health") },
        { MapModifier.BigHeads, ("Big Heads", "everyone has a huge head") },
        { MapModifier.Tanisha, ("Tanisha", "everyone is half size") },
        { MapModifier.GottaGoHigh, ("Gotta Go High", "much higher jumps") },
        { MapModifier.IceTime, ("Ice Time", "the ground is slippery") },
        { MapModifier.SlowMo, ("Slow Mo", "projectiles fly at half speed") },
        { MapModifier.Kickback, ("Kickback", "every shot pushes you back") },
        { MapModifier.LooseGrip, ("Loose Grip", "getting hit makes you drop your weapon") },
        { MapModifier.Swap, ("Swap", "everyone swaps places every 10 seconds") },
    };

    /// <summary>
    /// Reads the private mapText fields of the game's pause and tab screens by name.
    /// </summary>
    private static readonly AccessTools.FieldRef<PauseManager, TextMeshProUGUI>
        BannerMapText = AccessTools.FieldRefAccess<PauseManager, TextMeshProUGUI>("mapText");
    
    private static readonly AccessTools.FieldRef<TabScreen, TextMeshProUGUI>
        TabMapText = AccessTools.FieldRefAccess<TabScreen, TextMeshProUGUI>("mapText");

    /// <summary>
    /// One enabled switch per modifier in Info, filled in Init; Roll draws only from those set to
    /// true.
    /// </summary>
    private static readonly Dictionary<MapModifier, ConfigEntry<bool>>
        Pool = new();
    
    /// <summary>
    /// The modifiers drawn for the map, in the order they become active.
    /// </summary>
    private static readonly List<MapModifier>
        Rolled = new();
    
    /// <summary>
    /// The modifiers in effect right now.
    /// </summary>
    private static readonly List<MapModifier>
        Active = new();

    private static ConfigEntry<bool> _enabled;
    private static ConfigEntry<ModifierChance> _chance;
    private static ConfigEntry<bool> _multiple;

    /// <summary>
    /// First modifier of the previous draw, left out of the next draw; it starts as MapModifier's
    /// default value.
    /// </summary>
    private static MapModifier _last;

    // The network manager the chat listener is registered on; a new one gets registered again.
    private static NetworkManager _listeningOn;

    /// <summary>
    /// Checks the active list, not the drawn one, so a modifier waiting for a later take reads
    /// false.
    /// </summary>
    public static bool Has(MapModifier modifier) => Active.Contains(modifier);

    public static void Init(ConfigFile config)
    {
        _enabled = config.Bind("Map Modifiers", "Enabled", false,
            "Each map gets one random rule that applies to every player.");
        
        _chance = config.Bind("Map Modifiers", "Chance", ModifierChance.EveryMap,
            "How often a map gets a modifier.");
        
        _multiple = config.Bind("Map Modifiers", "MultiplePerMap", false,
            "Each take adds another modifier, up to three per map.");
        
        // The description becomes the config text with its first letter upper-cased and a full
        // stop added, so "low gravity" becomes "Low gravity.".
        foreach (var (modifier, (_, description)) in Info)
            Pool[modifier] = config.Bind("Map Modifiers", modifier.ToString(), true,
                $"{char.ToUpper(description[0])}{description[1..]}.");

        // A single hidden object survives scene loads and carries both this component and
        // ModifierExtras, so Update keeps running across maps.
        var go = new GameObject("JaldaTor.MapModifiers") { hideFlags = HideFlags.HideAndDontSave };
        DontDestroyOnLoad(go);
        go.AddComponent<MapModifiers>();
        go.AddComponent<ModifierExtras>();

        // Back in the main menu, nothing is left over from the last match.
        SceneManager.sceneLoaded += (scene, _) =>
        {
            // Runs on host and clients alike and only clears locally, without sending anything.
            if (scene.name == "MainMenu")
            {
                Rolled.Clear();
                Set(new List<MapModifier>());
            }
        };
    }

    private static string Label(MapModifier modifier) => Info[modifier].Name + ": " + Info[modifier].Description;

    private void Update()
    {
        var network = InstanceFinder.NetworkManager;
        // Registers the broadcast handler once per network manager instance; a replaced manager is
        // picked up on the next frame.
        if (network != null && network != _listeningOn)
        {
            network.ClientManager.RegisterBroadcast<ChatBroadcast.Message>(OnMessage);
            _listeningOn = network;
        }

        var pause = PauseManager.Instance;
        if (Active.Count == 0 || pause == null || pause.inMainMenu) return;
        
        // The banner shows the map's name; the active modifiers go under it in small text, added
        // again whenever the game sets it back to the bare name.
        var banner = BannerMapText(pause);
        var map = SceneManager.GetActiveScene().name;

        // Only the bare map name is extended, so lines aren't appended again to an already
        // extended banner; each active modifier adds one small lower-case line.
        if (banner != null && banner.text == map)
            banner.text = map + string.Concat(Active.Select(m => "\n<size=55%>" + Label(m).ToLower() + "</size>"));
    }

    /// <summary>
    /// On clients, takes the host's modifier list and passes the extras' messages on.
    /// </summary>
    private static void OnMessage(ChatBroadcast.Message message)
    {
        // The host sets its own list directly, so it ignores the broadcasts it receives.
        if (InstanceFinder.IsServer) return;

        if (message.username == Tag)
        {
            var set = new List<MapModifier>();

            // Entries that aren't integers, are zero or aren't MapModifier values are skipped, so
            // the host's "0" for an empty set becomes an empty list.
            foreach (var raw in message.message.Split(','))
                if (int.TryParse(raw, out var value) && value != 0 && Enum.IsDefined(typeof(MapModifier), value))
                    set.Add((MapModifier)value);

            Set(set);
        }
        else if (message.username == ModifierExtras.GrenadeTag) ModifierExtras.OnGrenadeMessage(message.message);
        else if (message.username == ModifierExtras.SwapTag) ModifierExtras.OnSwapMessage(message.message);
    }

    /// <summary>
    /// Sends a tagged message from the host to every client over the chat broadcast.
    /// </summary>
    public static void Broadcast(string tag, string text)
    {
        // Only the server sends; on a client this does nothing.
        if (InstanceFinder.IsServer)
            InstanceFinder.ServerManager.Broadcast(new ChatBroadcast.Message { username = tag, message = text });
    }

    /// <summary>
    /// Makes a new set of modifiers active and applies their effects.
    /// </summary>
    private static void Set(List<MapModifier> modifiers)
    {
        // An unchanged list returns early, so repeated resends don't reapply effects or log again.
        if (modifiers.SequenceEqual(Active)) return;

        Active.Clear();
        Active.AddRange(modifiers);
        ModifierEffects.ApplyAll();
        
        Plugin.Log.LogInfo("Map modifiers: " + (Active.Count == 0 ? "none" : string.Join(", ", Active)));
    }

    /// <summary>
    /// An empty set is sent as "0" so clients still get a message that clears theirs; two modifiers
    /// with values 3 and 7 would be sent as "3,7".
    /// </summary>
    private static void Send() => Broadcast(Tag, Active.Count == 0 ? "0" : string.Join(",", Active.Select(m => ((int)m).ToString())));

    /// <summary>
    /// How likely a map is to get a modifier at all, from the host's config.
    /// </summary>
    private static float Odds()
    {
        // Any value other than the two fractions gives every map a modifier.
        switch (_chance.Value)
        {
            case ModifierChance.HalfTheMaps: return 0.5f;
            case ModifierChance.QuarterOfTheMaps: return 0.25f;
            default: return 1;
        }
    }

    /// <summary>
    /// On the host, draws the new map's modifiers and makes the first of them active.
    /// </summary>
    private static void Roll()
    {
        if (!InstanceFinder.IsServer) return;

        ModifierExtras.NewMap();

        // Cleared even when nothing is drawn below, so a map without a modifier ends with an empty
        // set sent to clients.
        Rolled.Clear();

        var pool = Pool.Where(p => p.Value.Value).Select(p => p.Key).ToList();

        // All three conditions must hold; with QuarterOfTheMaps, a draw happens only when
        // Random.value is below 0.25.
        if (_enabled.Value && pool.Count > 0 && UnityEngine.Random.value < Odds())
        {
            // The last map's first modifier is left out, so it doesn't come up twice in a row.
            if (pool.Count > 1) pool.Remove(_last);

            // Draws up to this many without repeats, or fewer if the pool is smaller.
            var wanted = _multiple.Value ? MaxStacked : 1;

            while (Rolled.Count < wanted && pool.Count > 0)
            {
                var at = UnityEngine.Random.Range(0, pool.Count);
                Rolled.Add(pool[at]);
                pool.RemoveAt(at);
            }

            // Rolled has at least one entry here, since the pool still held at least one after the
            // removal.
            _last = Rolled[0];
        }

        // Only the first drawn modifier is active at the start; Advance adds the rest on later
        // takes.
        Set(Rolled.Take(1).ToList());
        Send();
    }

    /// <summary>
    /// With several per map, makes the next drawn modifier active with each new take.
    /// </summary>
    private static void Advance()
    {
        // Stops once every drawn modifier is active.
        if (!InstanceFinder.IsServer || ScoreManager.Instance == null || Active.Count >= Rolled.Count) return;

        // While TakeIndex is 0 the target is 2 active modifiers, and at 1 it is 3, capped at the
        // number drawn.
        var target = Mathf.Min(Rolled.Count, ScoreManager.Instance.TakeIndex + 2);
        if (target <= Active.Count) return;

        // Kept apart so only the newly added modifiers are written to the game log.
        var added = Rolled.Skip(Active.Count).Take(target - Active.Count).ToList();

        Set(Rolled.Take(target).ToList());
        Send();
        
        if (PauseManager.Instance != null)
            foreach (var modifier in added)
                PauseManager.Instance.WriteLog("Map modifier added: " + Label(modifier));
    }

    /// <summary>
    /// On the host, drops the map's modifiers and tells the clients.
    /// </summary>
    private static void Clear()
    {
        if (!InstanceFinder.IsServer) return;
        Rolled.Clear();
        Set(new List<MapModifier>());
        Send();
    }

    /// <summary>
    /// A new map is drawn when the network scene changes.
    /// </summary>
    [HarmonyPatch(typeof(SceneMotor), nameof(SceneMotor.ChangeNetworkScene))]
    private static class NextMapPatch
    {
        /// <summary>
        /// As a prefix, the draw and broadcast happen before the game's own scene change runs.
        /// </summary>
        private static void Prefix() => Roll();
    }

    /// <summary>
    /// A new map is drawn when the game scene starts.
    /// </summary>
    [HarmonyPatch(typeof(SceneMotor), nameof(SceneMotor.ServerStartGameScene))]
    private static class FirstMapPatch
    {
        private static void Prefix() => Roll();
    }

    /// <summary>
    /// A new map is drawn when the game scene restarts.
    /// </summary>
    [HarmonyPatch(typeof(SceneMotor), nameof(SceneMotor.ServerRestartGameScene))]
    private static class RestartPatch
    {
        private static void Prefix() => Roll();
    }

    /// <summary>
    /// The modifiers go when the game scene ends.
    /// </summary>
    [HarmonyPatch(typeof(SceneMotor), nameof(SceneMotor.ServerEndGameScene))]
    private static class EndPatch
    {
        private static void Prefix() => Clear();
    }

    /// <summary>
    /// The modifiers go when the game scene is left.
    /// </summary>
    [HarmonyPatch(typeof(SceneMotor), nameof(SceneMotor.ServerLeaveGameScene))]
    private static class LeavePatch
    {
        private static void Prefix() => Clear();
    }

    /// <summary>
    /// Each new take may add the next drawn modifier.
    /// </summary>
    [HarmonyPatch(typeof(GameManager), nameof(GameManager.ProgressToNextTake))]
    private static class NextTakePatch
    {
        private static void Prefix() => Advance();
    }

    /// <summary>
    /// The modifier list is sent again whenever the start time is set, so late joiners get it too.
    /// </summary>
    [HarmonyPatch(typeof(GameManager), nameof(GameManager.SetStartTime))]
    private static class ResendPatch
    {
        /// <summary>
        /// Send checks for the server itself, so on clients this prefix sends nothing.
        /// </summary>
        private static void Prefix() => Send();
    }

    /// <summary>
    /// Announces the map's modifier in the log when the first take's round starts.
    /// </summary>
    [HarmonyPatch(typeof(PauseManager), nameof(PauseManager.InvokeRoundStarted))]
    private static class AnnouncePatch
    {
        private static void Postfix(PauseManager __instance)
        {
            var scene = SceneMotor.Instance;
            // Logged only on the host, outside test maps and menus, and only while the take index
            // is 0.
            if (Active.Count == 0 || !InstanceFinder.IsServer || scene == null || scene.testMap
                || __instance.inMainMenu || __instance.inVictoryMenu || ScoreManager.Instance.TakeIndex != 0) return;

            __instance.WriteLog("Map modifier: " + Label(Active[0]));
        }
    }

    /// <summary>
    /// Adds the active modifiers' names after the map's name on the tab screen.
    /// </summary>
    [HarmonyPatch(typeof(TabScreen), "Update")]
    private static class TabPatch
    {
        private static void Postfix(TabScreen __instance)
        {
            var pause = PauseManager.Instance;
            if (Active.Count == 0 || pause == null || pause.inMainMenu) return;

            var names = string.Join(", ", Active.Select(m => Info[m].Name.ToLower()));
            var mapText = TabMapText(__instance);
            // Two active modifiers, for example, append "     modifiers :  spider, big heads" to
            // the tab's map text.
            mapText.text = mapText.text + "     "
                + (Active.Count > 1 ? "modifiers" : "modifier") + " :  " + names;
        }
    }
}
