// Random weapons: what the map's spawners get by mode, pick order, theme and excluded set (a host without the DLC
// keeps the game's own), the non-lethal and combo rules, and the weapon list written to a file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using BepInEx.Logging;
using JaldaTor.Example;
using JaldaTor.Modifiers;
using JaldaTor.Weapons;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

namespace JaldaTor.Tests;

public class WeaponTests
{
    private const string W = "Weapons";
    private static readonly string[] Shotguns = { "Shotgun", "SawedOff" };

    // One take wins a round; the match runs long.
    private static void Host(RandomMode mode, bool paid = true)
    {
        World.Reset();
        SteamLobby.ownDlc0 = paid;
        World.Set(W, "Mode", mode);
        ScoreManager.Instance.takesToWinRound = 1;
        SceneMotor.Instance.roundAmount = 1000;
    }

    private static void NextRound() => GameManager.Instance.EndTake(0);

    private static int Mark => ManualLogSource.Lines.Count;
    private static List<string> LinesSince(int mark) => ManualLogSource.Lines.Skip(mark).ToList();
    private static bool Logged(int mark, string text) => LinesSince(mark).Any(l => l.Contains(text));

    private static string Give() => SpawnerManager.Instance.GetRandomSpawnableWeapon()?.name;
    private static List<string> Gives(int n) => Enumerable.Range(0, n).Select(_ => Give()).ToList();

    // Weapons in the map (copies are active, prefabs not).
    private static List<string> Spawned() => Object.FindObjectsOfType<ItemBehaviour>().Select(i => i.name.Replace("(Clone)", "")).ToList();

    private static GameObject Prefab(string name) => SpawnerManager.WeaponPrefabs.First(p => p.name == name);

    private static string Excluding(params string[] kept) => string.Join(",", Session.WeaponNames.Except(kept));

    // Starts the match; the map's spawners hold `mapWeapon` as their own item.
    private static void StartMatchWithMapWeapon(string mapWeapon)
    {
        UnityEngine.Events.UnityAction<Scene, LoadSceneMode> setItems = (_, _) =>
            Array.ForEach(Object.FindObjectsOfType<ItemSpawner>(), s => s.item = Prefab(mapWeapon));
        SceneManager.sceneLoaded += setItems;
        try { GameManager.Instance.StartGame(); }
        finally { SceneManager.sceneLoaded -= setItems; }
    }

    // Job: a paid host replaces the map's own weapon with the round weapon from the allowed pool.
    [Fact]
    public void StartingAMatchGivesTheSpawnersTheRoundWeaponFromTheAllowedPool()
    {
        Host(RandomMode.SameWeaponPerRound);
        World.Set(W, "SameWeaponExcluded", "Glock");
        var mark = Mark;

        StartMatchWithMapWeapon("Glock");

        var line = Assert.Single(LinesSince(mark), l => l.Contains("Round weapon:"));
        Assert.EndsWith(", from 9 allowed, FullRandom", line);
        var picked = line.Substring(line.IndexOf("Round weapon: ") + 14).Split(',')[0].Split(" + ");
        Assert.DoesNotContain("Glock", picked);
        // A lone weapon fills all spawners; a non-lethal one goes partner, weapon, partner.
        var expected = picked.Length == 1 ? new[] { picked[0], picked[0], picked[0] } : new[] { picked[1], picked[0], picked[1] };
        var given = Spawned();
        Assert.Equal(expected.Order(), given.Order());
        Assert.DoesNotContain("Glock", given);
        Assert.False(SpawnerManager.Instance.randomiseWeapons);
        Assert.True(Logged(mark, "New round: removed 0 unclaimed weapons"));
    }

    // Unpaid: same settings, the game's own weapons and pick stay.
    [Fact]
    public void WithoutTheDlcTheGameKeepsItsOwnWeapons()
    {
        Host(RandomMode.SameWeaponPerRound, paid: false);
        World.Set(W, "SameWeaponExcluded", "Glock");
        var mark = Mark;

        StartMatchWithMapWeapon("Glock");

        Assert.Equal(new[] { "Glock", "Glock", "Glock" }, Spawned());
        var given = Gives(60);
        Assert.Contains("Glock", given); // excluded, yet given
        Assert.False(Logged(mark, "Round weapon:") || Logged(mark, "New round: removed"));
    }

    // Tallies the pick after `history` over evenly spread draws.
    private static Dictionary<string, int> Sweep(string[] pool, PickOrder order, double[] history, ISet<string> nonLethal, int steps = 1000)
    {
        var tally = pool.ToDictionary(n => n, _ => 0);
        for (var i = 0; i < steps; i++)
        {
            var draws = new Queue<double>(history.Append((i + 0.5) / steps));
            var picker = new WeaponPicker(() => draws.Dequeue());
            foreach (var _ in history) picker.Pick(pool, order, nonLethal, true);
            tally[picker.Pick(pool, order, nonLethal, true)]++;
        }
        return tally;
    }

    [Fact]
    public void PickOrdersKeepTheirPromises()
    {
        var pool = new[] { "A", "B", "C", "D" };
        var none = new HashSet<string>();

        // FullRandom: always equally likely.
        Assert.All(Sweep(pool, PickOrder.FullRandom, new[] { 0.0, 0.0, 0.3 }, none).Values, c => Assert.Equal(250, c));

        // WeightedRandom: draws 0, 0, 0.3 pick A, A, B; each count above the fewest divides a weight by 4.
        var weighted = Sweep(pool, PickOrder.WeightedRandom, new[] { 0.0, 0.0, 0.3 }, none);
        Assert.Equal(weighted["C"], weighted["D"], 1.0);
        Assert.Equal(4.0, weighted["C"] / (double)weighted["B"], 1);
        Assert.Equal(4.0, weighted["B"] / (double)weighted["A"], 0);

        // CycleRandom: no repeat until all had a turn, nor across a cycle's end.
        var names = new[] { "Glock", "SMG", "AK-K", "Katana", "Shotgun" };
        for (var seed = 0; seed < 20; seed++)
        {
            var picker = new WeaponPicker(new System.Random(seed).NextDouble);
            var picks = Enumerable.Range(0, 40).Select(_ => picker.Pick(names, PickOrder.CycleRandom)).ToList();
            for (var start = 0; start < picks.Count; start += names.Length)
                Assert.Equal(names.Order(), picks.Skip(start).Take(names.Length).Order());
            for (var i = 1; i < picks.Count; i++) Assert.NotEqual(picks[i - 1], picks[i]);
        }

        // CycleRandom with non-lethal names: 2 of 4 left offers only those 2; 1 of 3 left keeps all 3.
        var mixed = new[] { "Glock", "Taser", "SMG", "StunMine" };
        var first = Sweep(mixed, PickOrder.CycleRandom, new double[0], WeaponSets.NonLethal);
        Assert.Equal(0, first["Glock"] + first["SMG"]);
        Assert.Equal(500, first["Taser"]);
        var second = Sweep(mixed, PickOrder.CycleRandom, new[] { 0.0 }, WeaponSets.NonLethal); // Taser first
        Assert.Equal(0, second["Taser"]);
        Assert.All(new[] { "Glock", "SMG", "StunMine" }, n => Assert.InRange(second[n], 330, 337));
    }

    [Fact]
    public void ThemeNarrowsThePoolAndFallsBackToAllTickedWeapons()
    {
        Host(RandomMode.MixedWeapons);
        World.Set(W, "Theme", WeaponTheme.ShotgunsOnly);
        var mark = Mark;
        GameManager.Instance.StartGame();
        Assert.True(Logged(mark, "Mixed weapons: ShotgunsOnly, 2 allowed, FullRandom"));
        var given = Gives(30).Concat(Spawned()).ToList();
        Assert.All(given, g => Assert.Contains(g, Shotguns));
        Assert.Equal(Shotguns.Order(), given.Distinct().Order());

        // No shotgun ticked: the next round warns and uses every ticked weapon.
        World.Set(W, "SameWeaponExcluded", "shotgun, SawedOff");
        mark = Mark;
        NextRound();
        Assert.True(Logged(mark, "No weapon of ShotgunsOnly is ticked, using all ticked weapons."));
        Assert.True(Logged(mark, "Mixed weapons: ShotgunsOnly, 8 allowed, FullRandom"));
        given = Gives(80);
        Assert.Equal(Session.WeaponNames.Except(Shotguns).Order(), given.Distinct().Order());
    }

    [Fact]
    public void ExcludedWeaponsAreNeverGivenInAnyMode()
    {
        Host(RandomMode.SameWeaponPerRound);
        // Trimmed, any case, empty pieces dropped.
        World.Set(W, "SameWeaponExcluded", " glock ,REVOLVER,,Shotgun, katana");
        var excluded = new[] { "Glock", "Revolver", "Shotgun", "Katana" };
        GameManager.Instance.StartGame();
        var given = new List<string>();
        foreach (var mode in new[] { RandomMode.SameWeaponPerRound, RandomMode.MixedWeapons, RandomMode.Combos })
        {
            World.Set(W, "Mode", mode);
            for (var round = 0; round < 8; round++)
            {
                NextRound();
                given.AddRange(Spawned());
                given.AddRange(Gives(5));
            }
        }
        Assert.Equal(24 * 8, given.Count);
        Assert.DoesNotContain(null, given);
        Assert.Empty(given.Intersect(excluded));

        // A dispenser handed an excluded weapon gives an allowed one.
        var dispenser = new GameObject("Dispenser").AddComponent<ItemDispenser>();
        var before = Spawned().Count;
        dispenser.RpcLogic___SpawnWeapon_1934289915(Prefab("Glock"));
        Assert.Equal(before + 1, Spawned().Count);
        Assert.Empty(Spawned().Intersect(excluded));
    }

    // The game's spawn request results, in order, while recording.
    private static List<string> _requests;
    private static void Record(GameObject __result) => _requests?.Add(__result?.name);

    // A new round's requests: the three spawners, then `more`.
    private static List<string> RoundRequests(int more)
    {
        var round = _requests = new List<string>();
        NextRound();
        Gives(more);
        _requests = null;
        return round;
    }

    [Fact]
    public void NonLethalWeaponsAlwaysComeWithALethalOne()
    {
        var harmony = new Harmony("JaldaTor.Tests.WeaponTests");
        harmony.Patch(typeof(SpawnerManager).GetMethod(nameof(SpawnerManager.GetRandomSpawnableWeapon)),
            postfix: new HarmonyMethod(typeof(WeaponTests).GetMethod(nameof(Record), BindingFlags.NonPublic | BindingFlags.Static)));
        try
        {
            // Same: a Taser round gets Glock as partner, given first, then in turn.
            Host(RandomMode.SameWeaponPerRound);
            World.Set(W, "SameWeaponExcluded", Excluding("Glock", "Taser"));
            GameManager.Instance.StartGame();
            var taserRounds = 0;
            for (var round = 0; round < 30; round++)
            {
                var mark = Mark;
                var given = RoundRequests(3);
                var line = Assert.Single(LinesSince(mark), l => l.Contains("Round weapon:"));
                if (line.Contains("Round weapon: Taser"))
                {
                    taserRounds++;
                    Assert.Contains("Round weapon: Taser + Glock,", line);
                    Assert.Equal(new[] { "Glock", "Taser", "Glock", "Taser", "Glock", "Taser" }, given);
                }
                else Assert.Equal(Enumerable.Repeat("Glock", 6), given);
            }
            Assert.InRange(taserRounds, 1, 29);

            // Mixed: a round opens lethal; a non-lethal pick is followed by a lethal one, also when Slow-Mo favours
            // a throwable Taser.
            World.Set(W, "Mode", RandomMode.MixedWeapons);
            Prefab("Taser").AddComponent<DualLauncher>();
            World.Only(MapModifier.SlowMo);
            var tasers = 0;
            for (var round = 0; round < 10; round++)
            {
                var given = RoundRequests(9);
                Assert.Equal("Glock", given[0]);
                for (var i = 1; i < given.Count; i++)
                    if (given[i - 1] == "Taser") Assert.Equal("Glock", given[i]);
                tasers += given.Count(g => g == "Taser");
            }
            Assert.True(tasers > 0);
        }
        finally
        {
            _requests = null;
            harmony.UnpatchAll("JaldaTor.Tests.WeaponTests");
        }
    }

    // Slow-Mo drawn second on a map favours the throwable from the take it comes on.
    [Fact]
    public void SlowMoFavoursThrowablesFromTheTakeItComesOn()
    {
        Host(RandomMode.MixedWeapons);
        ScoreManager.Instance.takesToWinRound = 3;
        Prefab("HandGrenade").AddComponent<DualLauncher>();
        World.Only(MapModifier.Kickback, MapModifier.Juggernaut, MapModifier.SlowMo);
        World.Set("Map Modifiers", "MultiplePerMap", true);
        bool added;
        do
        {
            GameManager.Instance.StartGame();
            var before = MapModifiers.Has(MapModifier.SlowMo);
            NextRound();
            added = !before && MapModifiers.Has(MapModifier.SlowMo);
        } while (!added);
        Assert.InRange(Gives(200).Count(w => w == "HandGrenade"), 100, 200);
    }

    [Fact]
    public void CombosAreGivenOnlyWhenBothWeaponsAreTickedAndOneHanded()
    {
        // Only SawedOff + Taser is a combo here; the theme does not count.
        Host(RandomMode.Combos);
        World.Set(W, "Theme", WeaponTheme.MeleeOnly);
        var mark = Mark;
        GameManager.Instance.StartGame();
        Assert.True(Logged(mark, "Round combo: SawedOff + Taser, from 1 allowed, FullRandom"));
        Assert.Equal(new[] { "SawedOff", "SawedOff", "Taser" }, Spawned().Order());
        Assert.Equal(new[] { "Taser", "SawedOff", "Taser" }, Gives(3));

        // Taser not ticked: one weapon from the whole allowed pool.
        World.Set(W, "SameWeaponExcluded", "Taser");
        mark = Mark;
        NextRound();
        var lines = LinesSince(mark);
        Assert.True(Logged(mark, "No combo has both its weapons ticked, using one weapon for the round."));
        Assert.Contains(lines, l => l.Contains("Round weapon: ") && l.EndsWith(", from 9 allowed, FullRandom"));
        var weapon = Give();
        Assert.NotEqual("Taser", weapon);
        Assert.All(Gives(4), g => Assert.Equal(weapon, g));

        // SawedOff two-handed: no combo either.
        World.Set(W, "SameWeaponExcluded", "");
        Prefab("SawedOff").GetComponent<Weapon>().requireBothHands = true;
        mark = Mark;
        NextRound();
        Assert.True(Logged(mark, "No combo has both its weapons ticked"));
    }

    [Fact]
    public void TheWeaponListIsWrittenOnceWithEachWeaponsValues()
    {
        World.Reset();
        typeof(Plugin).Assembly.GetType("JaldaTor.Weapons.WeaponRandomizer+DumpWeaponsPatch")
            .GetField("_dumped", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false); // a new game session
        var path = Path.Combine(World.Folder, "JaldaTor.weapons.txt");
        File.Delete(path);
        var k = Prefab("Katana").GetComponent<Weapon>();
        (k.requireBothHands, k.damage, k.movementFactor, k.jumpFactor, k.maxWallJumps) = (true, 55f, 1.5f, 0.5f, 3);
        var thrower = new GameObject("Thrower", typeof(DualLauncher));
        thrower.AddComponent<ItemBehaviour>().weaponName = "Big Thrower";
        var plain = new GameObject("Plain");
        // A populate with no weapons yet writes nothing, so the first one that has them still does.
        var stored = SpawnerManager.WeaponPrefabs.ToList();
        SpawnerManager.WeaponPrefabs.Clear();
        SpawnerManager.PopulateAllWeapons();
        Assert.False(File.Exists(path));
        SpawnerManager.WeaponPrefabs.AddRange(stored);
        SpawnerManager.WeaponPrefabs.AddRange(new[] { thrower, plain });

        SpawnerManager.PopulateAllWeapons();

        var lines = File.ReadAllLines(path);
        Assert.Equal("# name used in config | name shown in game | weapon type | hands | damage | speed | jump | wall jumps", lines[0]);
        var rows = lines.Skip(1).ToList();
        Assert.Equal(rows.OrderBy(r => r.Split(" | ")[0], StringComparer.CurrentCulture), rows);
        Assert.Contains("Katana | Katana | Weapon | 2 | 55 | 1.5 | 0.5 | 3", rows);
        Assert.Contains("Glock | Glock | Weapon | 1 | 20 | 1 | 1 | 1", rows);
        Assert.Contains("Thrower | Big Thrower | DualLauncher | 1 | 20 | 1 | 1 | 1", rows);
        Assert.Contains("Plain | ? | (no Weapon component) | ? | ? | ? | ? | ?", rows);
        Assert.Equal(Session.WeaponNames.Concat(new[] { "Thrower", "Plain" }).Order(), rows.Select(r => r.Split(" | ")[0]).Order());
        Assert.Contains(ManualLogSource.Lines, l => l.Contains("Wrote 12 weapons to " + path));

        // Once per session.
        SpawnerManager.WeaponPrefabs.Remove(plain);
        SpawnerManager.PopulateAllWeapons();
        Assert.Equal(lines, File.ReadAllLines(path));
    }

}
