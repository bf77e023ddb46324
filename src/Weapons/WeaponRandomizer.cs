/*
 * Takes over the weapons handed out while hosting in any mode but Vanilla. Every spawn request
 * goes through NextWeapon, which first calls PickForRound; on a new scene or take generation that
 * rebuilds the round state: pool, throwables, round and partner weapons, and Given. NextWeapon
 * then returns the round weapon, alternates a pair, or picks afresh, and records the name in Given
 * so the dispenser patch can tell this round's weapons from stale ones. Other patches clear
 * unclaimed weapons at each round start and write the weapon list once.
 */
using BepInEx.Configuration;
using FishNet;
using HarmonyLib;
using JaldaTor.Modifiers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace JaldaTor.Weapons;

/// <summary>
/// Replaces the weapons spawners give, depending on the chosen mode, and re-picks them every round.
/// </summary>
internal static class WeaponRandomizer
{
    /// <summary>
    /// Separate pickers keep combo keys and weapon names apart, so the counts and cycles of one
    /// never affect the other.
    /// </summary>
    private static readonly WeaponPicker Picker = new(() => UnityEngine.Random.value);
    private static readonly WeaponPicker ComboPicker = new(() => UnityEngine.Random.value);
    internal static ConfigEntryBase ModeEntry => _mode;
    private static ConfigEntry<RandomMode> _mode;
    private static ConfigEntry<string> _sameWeaponExcluded;
    private static ConfigEntry<WeaponTheme> _theme;
    private static ConfigEntry<PickOrder> _order;

    /// <summary>
    /// The mode copied at the start of a round; NextWeapon reads this instead of the setting, so a
    /// changed mode only takes effect in the next round.
    /// </summary>
    private static RandomMode _roundMode;
    private static readonly HashSet<string> Given = [];  // weapons handed out this round

    public static void Init(ConfigFile config)
    {
        _mode = config.Bind("Weapons", "Mode", RandomMode.Vanilla,
            "Vanilla = the game's own weapons and settings. " +
            "SameWeaponPerRound = every spawner gives the same weapon, re-picked each round. " +
            "MixedWeapons = every spawner gives its own random weapon. " +
            "Combos = two weapons per round that work well together. Weapons that cannot kill always come with one that can.");
        _theme = config.Bind("Weapons", "Theme", WeaponTheme.AllWeapons,
            "Which weapons SameWeaponPerRound and MixedWeapons choose from.");
        _order = config.Bind("Weapons", "RandomType", PickOrder.FullRandom,
            "FullRandom = every weapon is always equally likely. " +
            "WeightedRandom = the more often a weapon came up, the less likely it gets. " +
            "CycleRandom = no repeats until every weapon had its turn.");
        _sameWeaponExcluded = config.Bind("Weapons", "SameWeaponExcluded", "",
            "Comma-separated weapon names that are never given in any mode except Vanilla. Use the names from JaldaTor.weapons.txt in this config folder.");
    }

    /// <summary>Whether an option has any effect in the current mode.</summary>
    internal static bool IsUsed(ConfigEntryBase entry)
    {
        // Theme counts only in SameWeaponPerRound and MixedWeapons, RandomType and
        // SameWeaponExcluded count in every mode but Vanilla, and any other entry always counts;
        // Theme under Combos, for example, returns false.
        if (entry == _theme) return _mode.Value is RandomMode.SameWeaponPerRound or RandomMode.MixedWeapons;
        return (entry != _order && entry != _sameWeaponExcluded) || _mode.Value != RandomMode.Vanilla;
    }

    internal static ConfigEntryBase SameWeaponExcludedEntry => _sameWeaponExcluded;

    /// <summary>
    /// Names are trimmed and compared ignoring case, so " katana" excludes Katana, and empty pieces
    /// between commas are dropped.
    /// </summary>
    internal static HashSet<string> Excluded() => new(_sameWeaponExcluded.Value.Split(',',
        StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()), StringComparer.OrdinalIgnoreCase);

    internal static void SetExcluded(IEnumerable<string> names) =>
        _sameWeaponExcluded.Value = string.Join(",", names.OrderBy(n => n));

    internal static string DisplayName(GameObject weapon)
    {
        var item = weapon.GetComponent<ItemBehaviour>();
        return item != null && !string.IsNullOrEmpty(item.weaponName) ? item.weaponName : weapon.name;
    }

    /// <summary>
    /// Only the server replaces weapons, and only with SteamLobby.ownDlc0 set; every patch here
    /// except the weapon list dump checks this first.
    /// </summary>
    private static bool Active => _mode.Value != RandomMode.Vanilla && InstanceFinder.IsServer && SteamLobby.ownDlc0;

    /// <summary>A takeGeneration is a round, so this changes only once per round.</summary>
    private static (int scene, uint take) CurrentRound()
    {
        // The scene handle is part of the key, so a new scene counts as a new round even if the
        // take generation (0 without a GameManager) stays the same.
        var take = GameManager.Instance != null ? (uint)GameManager.Instance.sync___get_value_currentTakeGeneration() : 0u;
        return (SceneManager.GetActiveScene().handle, take);
    }

    private static (int, uint) _pickedFor;

    private static GameObject _roundWeapon;    // for mode SameWeaponPerRound
    private static GameObject _partnerWeapon;  // for mode Combos
    private static bool _partnerNext;          // for mode Combos
    private static bool _lethalNext;           // for mode MixedWeapons

    private static void PickForRound()
    {
        // Only the first call after the round key changes resets the pair alternation and the
        // lethal flag, clears Given and picks anew; later calls in that round return at once.
        var round = CurrentRound();
        if (_pickedFor == round) return;
        _pickedFor = round;
        _roundMode = _mode.Value;
        _partnerWeapon = _roundWeapon = null;
        _lethalNext = _partnerNext = true;
        Given.Clear();

        SpawnerManager.PopulateAllWeapons();
        var excluded = Excluded();
        var allowed = SpawnerManager.AllWeapons.Select(w => w.name).Where(n => !excluded.Contains(n)).ToList();
        // If no combo qualifies, the round falls through to a single weapon from the whole allowed
        // pool; _roundMode stays Combos, so the theme is skipped.
        if (_roundMode == RandomMode.Combos && PickCombo(allowed)) return;

        _pool = allowed;
        if (_roundMode != RandomMode.Combos && WeaponSets.Themes.TryGetValue(_theme.Value, out var themed))
        {
            _pool = allowed.Where(themed.Contains).ToList();
            if (_pool.Count == 0)
            {
                Plugin.Log.LogWarning($"No weapon of {_theme.Value} is ticked, using all ticked weapons.");
                _pool = [.. allowed];
            }
        }
        // Throwables, weapons with a DualLauncher component, are favoured by BiasedPool only while
        // SlowMo is on, which may come with a later take of the round.
        _throwables = [.. _pool.Where(IsThrowable)];

        if (_roundMode == RandomMode.MixedWeapons)
        {
            Plugin.Log.LogInfo($"Mixed weapons: {_theme.Value}, {_pool.Count} allowed, {_order.Value}");
            return;
        }

        // A non-lethal first pick gets a second weapon from outside NonLethal, drawn from the
        // unbiased pool, as its partner; NextWeapon hands the partner out first and then
        // alternates.
        var first = Picker.Pick(BiasedPool(), _order.Value, WeaponSets.NonLethal, true);
        var second = first != null && WeaponSets.NonLethal.Contains(first) ? Picker.Pick(_pool, _order.Value, WeaponSets.NonLethal, false) : null;
        _roundWeapon = Prefab(first);
        _partnerWeapon = Prefab(second);
        Plugin.Log.LogInfo($"Round weapon: {first ?? "none (no weapons ticked)"}{(second == null ? "" : " + " + second)}, from {_pool.Count} allowed, {_order.Value}");
    }

    private static bool PickCombo(List<string> allowed)
    {
        // A combo qualifies only if both names are in the allowed list by exact name and neither
        // weapon needs both hands; keys look like "SawedOff + Taser".
        var combos = WeaponSets.Combos.Where(c => allowed.Contains(c.Item1) && allowed.Contains(c.Item2) && OneHanded(c.Item1) && OneHanded(c.Item2))
            .ToDictionary(c => c.Item1 + " + " + c.Item2);
        var pick = ComboPicker.Pick(combos.Keys, _order.Value);
        if (pick == null)
        {
            Plugin.Log.LogWarning("No combo has both its weapons ticked, using one weapon for the round.");
            return false;
        }
        // Item1 becomes the partner and so comes first: for SawedOff + Taser the spawns go
        // SawedOff, Taser, SawedOff and so on.
        _partnerWeapon = Prefab(combos[pick].Item1);
        _roundWeapon = Prefab(combos[pick].Item2);
        Plugin.Log.LogInfo($"Round combo: {pick}, from {combos.Count} allowed, {_order.Value}");
        return true;
    }

    private const float ThrowableChance = 0.6f;
    private static List<string> _pool = [];
    private static List<string> _throwables = [];

    private static bool IsThrowable(string name)
    {
        var weapon = Prefab(name);
        return weapon != null && weapon.GetComponent<DualLauncher>() != null;
    }

    /// <summary>With SlowMo, a throwable is asked for about 60% of the time, not in proportion to the pool.</summary>
    private static List<string> BiasedPool() => MapModifiers.Has(MapModifier.SlowMo) && _throwables.Count > 0 && UnityEngine.Random.value < ThrowableChance ? _throwables : _pool;

    /// <summary>Same 60%, for the weapon Came Prepared hands out. The whole list if the roll decides against it.</summary>
    internal static List<GameObject> Favoured(List<GameObject> weapons)
    {
        if (!MapModifiers.Has(MapModifier.SlowMo) || UnityEngine.Random.value >= ThrowableChance) return weapons;
        // If the list holds no DualLauncher weapon, the roll has no effect and every weapon stays
        // possible.
        var favoured = weapons.Where(w => w.GetComponent<DualLauncher>() != null).ToList();
        return favoured.Count > 0 ? favoured : weapons;
    }

    private static bool OneHanded(string name)
    {
        var weapon = Prefab(name).GetComponent<Weapon>();
        return weapon == null || !weapon.requireBothHands;
    }

    /// <summary>
    /// Null for a null name or one the dictionary doesn't know, so a failed pick passes straight
    /// through as no weapon.
    /// </summary>
    private static GameObject Prefab(string name) =>
        name != null && SpawnerManager.NameToWeaponDict.TryGetValue(name, out var prefab) ? prefab : null;

    /// <summary>Picks the weapon for the next spawn and remembers it as given this round.</summary>
    private static GameObject NextWeapon()
    {
        PickForRound();
        var weapon = _roundWeapon;
        if (_roundMode == RandomMode.MixedWeapons)
        {
            // _lethalNext starts true, so the first mixed pick of a round is never from NonLethal;
            // after a NonLethal pick the next must be outside it, and otherwise either kind may
            // come. If that filter leaves nothing, the pick is retried on the whole pool, and then
            // on the whole pool without it.
            var name = Picker.Pick(BiasedPool(), _order.Value, WeaponSets.NonLethal, !_lethalNext)
                       ?? Picker.Pick(_pool, _order.Value, WeaponSets.NonLethal, !_lethalNext)
                       ?? Picker.Pick(_pool, _order.Value);
            _lethalNext = name != null && WeaponSets.NonLethal.Contains(name);
            weapon = Prefab(name);
        }
        else if (_partnerWeapon != null)
        {
            // The alternation runs over all spawns of the round, so with two spawners the first
            // gets the partner and the second gets the round weapon.
            weapon = _partnerNext ? _partnerWeapon : _roundWeapon;
            _partnerNext = !_partnerNext;
        }

        if (weapon != null) Given.Add(weapon.name);
        return weapon;
    }

    /// <summary>Picks the weapon a spawner gives.</summary>
    [HarmonyPatch(typeof(SpawnerManager), nameof(SpawnerManager.GetRandomSpawnableWeapon))]
    private static class GetRandomSpawnableWeaponPatch
    {
        private static bool Prefix(ref GameObject __result)
        {
            // Returning false skips the game's own pick and uses __result; when inactive, the
            // original method runs.
            if (!Active) return true;
            __result = NextWeapon();
            return false;
        }
    }

    /// <summary>Turns the game's weapon randomising on for the length of these calls.</summary>
    [HarmonyPatch]
    private static class ForceRandomWeaponsPatch
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(ItemSpawner), nameof(ItemSpawner.Spawn));
            yield return AccessTools.Method(typeof(WeaponDropper), nameof(WeaponDropper.Spawn));
            yield return AccessTools.Method(typeof(GameManager), nameof(GameManager.StartCompetitiveMatchTracking));
        }

        private static void Prefix(out bool __state)
        {
            // __state records whether this prefix turned the flag on, so the finalizer undoes only
            // its own change and leaves a flag the game had set itself.
            __state = false;
            var manager = SpawnerManager.Instance;
            if (manager != null && !manager.randomiseWeapons && Active)
            {
                manager.randomiseWeapons = true;
                __state = true;
            }
        }

        /// <summary>
        /// As a finalizer this also runs when the patched method throws, so the flag is reset even
        /// then.
        /// </summary>
        private static void Finalizer(bool __state)
        {
            if (__state && SpawnerManager.Instance != null) SpawnerManager.Instance.randomiseWeapons = false;
        }
    }

    /// <summary>Hands out the round weapon, and replaces whatever weapon was already there, from another round or another mode.</summary>
    [HarmonyPatch(typeof(ItemDispenser), nameof(ItemDispenser.RpcLogic___SpawnWeapon_1934289915))]
    private static class DispenserPatch
    {
        private static bool Prefix(ref GameObject item)
        {
            if (!Active) return true;
            PickForRound();
            // PickForRound runs first, so on a new round Given is already empty and a weapon left
            // from an earlier round is swapped; returning false when no weapon could be picked
            // skips the spawn.
            if (item == null || !Given.Contains(item.name)) item = NextWeapon();
            return item != null;
        }
    }

    /// <summary>The item a Spawner currently holds.</summary>
    private static readonly AccessTools.FieldRef<Spawner, ItemBehaviour> SpawnerItem = AccessTools.FieldRefAccess<Spawner, ItemBehaviour>("ItemBehaviour");

    [HarmonyPatch(typeof(PauseManager), nameof(PauseManager.InvokeBeforeSpawn))]
    private static class ClearLeftoversPatch
    {
        /// <summary>
        /// A round key of its own, so the clearing runs once per round whether or not weapons were
        /// picked yet.
        /// </summary>
        private static (int, uint) _clearedFor;

        private static void Postfix()
        {
            if (!Active || _clearedFor == CurrentRound()) return;
            _clearedFor = CurrentRound();

            var removed = 0;
            foreach (var weapon in UnityEngine.Object.FindObjectsOfType<Weapon>())
            {
                // Weapons someone has held, weapons not spawned on the network and scene objects
                // are kept; only spawned weapons that were never held are despawned.
                if (weapon.heldOnce || !weapon.IsSpawned || weapon.NetworkObject.IsSceneObject) continue;
                weapon.Despawn();
                removed++;
            }
            // Every spawner's item field is then set to null through the field reference.
            foreach (var spawner in UnityEngine.Object.FindObjectsOfType<Spawner>()) SpawnerItem(spawner) = null;
            Plugin.Log.LogInfo($"New round: removed {removed} unclaimed weapons");
        }
    }

    /// <summary>Writes each weapon and its type beside the settings file, so JaldaTor's weapon names and values can be looked up.</summary>
    [HarmonyPatch(typeof(SpawnerManager), nameof(SpawnerManager.PopulateAllWeapons))]
    private static class DumpWeaponsPatch
    {
        /// <summary>
        /// Static, so the list is written once per game session, on the first PopulateAllWeapons
        /// that has weapons; WriteAllText replaces any earlier file.
        /// </summary>
        private static bool _dumped;

        private static void Postfix()
        {
            if (_dumped || SpawnerManager.AllWeapons == null || SpawnerManager.AllWeapons.Length == 0) return;
            _dumped = true;

            var lines = new StringBuilder("# name used in config | name shown in game | weapon type | hands | damage | speed | jump | wall jumps\n");
            foreach (var prefab in SpawnerManager.AllWeapons.OrderBy(w => w.name))
            {
                var item = prefab.GetComponent<ItemBehaviour>();
                var weapon = prefab.GetComponent<Weapon>();
                var type = weapon != null ? weapon.GetType().Name : "(no Weapon component)";
                var values = weapon != null ? $"{(weapon.requireBothHands ? 2 : 1)} | {weapon.damage} | {weapon.movementFactor} | {weapon.jumpFactor} | {weapon.maxWallJumps}" : "? | ? | ? | ? | ?";
                lines.Append(prefab.name + " | " + (item != null ? item.weaponName : "?") + " | " + type + " | " + values + "\n");
            }
            var path = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "JaldaTor.weapons.txt");
            System.IO.File.WriteAllText(path, lines.ToString());
            Plugin.Log.LogInfo($"Wrote {SpawnerManager.AllWeapons.Length} weapons to {path}");
        }
    }
}
