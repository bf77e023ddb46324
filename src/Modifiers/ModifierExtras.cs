/*
 * Runs several map-modifier effects from one MonoBehaviour that polls four times a second of
 * unscaled time, plus two Harmony postfixes that react to round start and to a player's death.
 * Each polled effect checks MapModifiers.Has for its modifier and keeps a static flag, so one more
 * pass after the modifier is switched off can undo what it changed. Swaps and grenade drops are
 * decided on the server, written as invariant-culture text under SwapTag or GrenadeTag, broadcast,
 * and also handled locally. OnSwapMessage and OnGrenadeMessage are the public entry points for
 * that text. Grenade coroutines start on the instance stored by Awake, so a component must have
 * awoken first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using FishNet;
using FishNet.Object;
using JaldaTor.Weapons;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace JaldaTor.Modifiers;

// The behaviours behind several map modifiers: x-ray bodies, a shared random starting
// weapon, resized players, periodic position swaps and a grenade dropped on death.
internal class ModifierExtras : MonoBehaviour
{
    /// <summary>
    /// Grenade payload is "id|x|y|z", built in DropGrenade and parsed in OnGrenadeMessage.
    /// </summary>
    public const string GrenadeTag = "jaldator.grenade";
    // When set, the local player's own body is affected as well.
    public static bool IncludeSelf;

    private const float TickTime = 0.25f;
    /// <summary>
    /// Set in Awake; static methods use it to start coroutines.
    /// </summary>
    private static ModifierExtras _instance;
    private const string XrayName = "JaldaTorXray";

    /// <summary>
    /// Auto-pickup only grabs a weapon within this many units, and stops trying this many seconds
    /// after a new body appears.
    /// </summary>
    private const float ArmedReach = 2f;
    private const float ArmedGiveUpTime = 4f;
    private const float GrenadeFuse = 1.5f;
    /// <summary>
    /// The radius is measured from a point one unit above each victim's position.
    /// </summary>
    private const float GrenadeRadius = 4f;
    private const float GrenadeRagdollForce = 4f;
    /// <summary>
    /// Taken from a victim on top of its remaining health, so the blast always kills.
    /// </summary>
    private const float GrenadeOverkill = 10f;

    public const string SwapTag = "jaldator.swap";
    private const float TinySize = 0.5f;
    private const float HeadSize = 2f;
    /// <summary>
    /// True while Tanisha or BigHeads is active, so one more Resize pass can restore scale 1 after
    /// both are turned off.
    /// </summary>
    private static bool _resized;
    private const float SwapTime = 10f;
    /// <summary>
    /// Compared against scaled Time.time, unlike the unscaled tick clock.
    /// </summary>
    private static float _nextSwap;

    private static bool _xrayShown;

    /// <summary>
    /// Created lazily once and shared by every renderer it is added to.
    /// </summary>
    private static Material _xray;
    private float _nextTick;

    public static void NewMap()
    {
        // Forces SpawnWeapons to choose a new weapon on the next map; _armedFor needs no reset
        // because its key includes the scene handle.
        _armedWeapon = null;
    }

    private void Awake()
    {
        _instance = this;
    }

    private void Update()
    {
        if (Time.unscaledTime < _nextTick)
        {
            return;
        }

        _nextTick = Time.unscaledTime + TickTime;
        // An exception is logged and later ticks still run, but effects after the throwing one are
        // skipped for that tick.
        try
        {
            ShowXray();
            TakeWeapon();
            Resize();
            SwapPlayers();
        }
        catch (Exception exception)
        {
            Plugin.Log.LogError(exception);
        }
    }

    private static Transform FindHead(FirstPersonController player)
    {
        // Starts at the Head_Col transform and climbs its parents up to the player root. It
        // returns the first node that is a skinned-mesh bone and has "head" in its name; otherwise
        // it returns the collider itself, or null when there is none.
        var candidate = player.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "Head_Col");
        var bones = player.GetComponentsInChildren<SkinnedMeshRenderer>(true)
            .SelectMany(r => r.bones).Where(b => b != null).ToHashSet();
        for (var node = candidate; node != null && node != player.transform; node = node.parent)
        {
            if (bones.Contains(node) && node.name.ToLowerInvariant().Contains("head"))
            {
                return node;
            }
        }

        return candidate;
    }

    private static void Resize()
    {
        var tanisha = MapModifiers.Has(MapModifier.Tanisha);
        var bigHeads = MapModifiers.Has(MapModifier.BigHeads);
        if (!tanisha && !bigHeads && !_resized)
        {
            return;
        }

        _resized = tanisha || bigHeads;
        foreach (var player in FindObjectsOfType<FirstPersonController>())
        {
            // Tanisha on gives (0.5, 0.5, 0.5); off gives (1, 1, 1).
            var scale = Vector3.one * (tanisha ? TinySize : 1f);
            if (player.transform.localScale != scale)
            {
                player.transform.localScale = scale;
            }

            // The local player's own head is left alone unless IncludeSelf is set. The head
            // bone is found once per player and kept.
            if (player.IsOwner && !IncludeSelf)
            {
                continue;
            }

            // A null result is cached too, so the bone search runs once per player. The weak table
            // drops entries when a player object is collected.
            if (!Heads.TryGetValue(player, out var cached))
            {
                cached = new[] { FindHead(player) };
                Heads.Add(player, cached);
            }

            var headScale = Vector3.one * (bigHeads ? HeadSize : 1f);
            // The compare avoids rewriting an unchanged scale every tick.
            if (cached[0] != null && cached[0].localScale != headScale)
            {
                cached[0].localScale = headScale;
            }
        }
    }

    private static string Number(float value)
    {
        // Up to three decimals with no trailing zeros: 12.34567 becomes "12.346" and 3 becomes
        // "3". The invariant culture lets any client's locale parse it back.
        return value.ToString("0.###", CultureInfo.InvariantCulture);
    }

    // The server shuffles the living players and sends each one to the position of the next.
    private static void SwapPlayers()
    {
        var pause = PauseManager.Instance;
        if (!MapModifiers.Has(MapModifier.Swap) || !InstanceFinder.IsServer || pause == null
            || pause.inMainMenu || pause.inVictoryMenu || pause.startRound || PauseManager.BetweenRounds)
        {
            // Outside a running round the clock is reset, so the next swap waits a full interval.
            _nextSwap = Time.time + SwapTime;
            return;
        }

        if (Time.time < _nextSwap)
        {
            return;
        }

        _nextSwap = Time.time + SwapTime;
        // Only living players take part; sorting by a random key shuffles them.
        var players = ClientInstance.playerInstances.Values
            .Where(c => c != null && c.PlayerSpawner != null && c.PlayerSpawner.player != null
                        && c.PlayerSpawner.player.TryGetComponent(out PlayerHealth health)
                        && health.sync___get_value_health() > 0f)
            .OrderBy(_ => UnityEngine.Random.value)
            .ToList();
        // With fewer than two living players nothing moves, and the next try is one full interval
        // later.
        if (players.Count < 2)
        {
            return;
        }

        var plan = new List<string>();
        // Forms a cycle. With shuffled A, B, C, A goes to B's spot, B to C's and C to A's. All
        // positions are read before anyone moves, so every target is a pre-swap position.
        for (var i = 0; i < players.Count; i++)
        {
            var target = players[(i + 1) % players.Count].PlayerSpawner.player.transform.position;
            // Entry format is "id:x,y,z"; entries are joined with ';'.
            plan.Add($"{players[i].PlayerId}:{Number(target.x)},{Number(target.y)},{Number(target.z)}");
        }

        var line = string.Join(";", plan);
        MapModifiers.Broadcast(SwapTag, line);
        // The server applies its own entry directly, alongside the broadcast.
        OnSwapMessage(line);
    }

    /// <summary>
    /// Only the entry whose id matches this client is applied, and the search stops at the first
    /// match. Malformed entries are skipped. Nothing happens while this client has no body.
    /// </summary>
    public static void OnSwapMessage(string text)
    {
        var self = ClientInstance.Instance;
        var player = self != null && self.PlayerSpawner != null ? self.PlayerSpawner.player : null;
        if (player == null)
        {
            return;
        }

        foreach (var entry in text.Split(';'))
        {
            var bits = entry.Split(':');
            var parts = bits.Length == 2 ? bits[1].Split(',') : Array.Empty<string>();
            if (parts.Length == 3 && int.TryParse(bits[0], out var id) && id == self.PlayerId
                && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y)
                && float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var z))
            {
                // The controller is switched off for the teleport and back on after it, so it is
                // not enabled while the position jumps.
                player.characterController.enabled = false;
                player.Teleport(new Vector3(x, y, z), 0f);
                player.characterController.enabled = true;
                return;
            }
        }
    }

    // A see-through material drawn over walls, appended to the renderers of bodies that
    // are not this client's own.
    private static void ShowXray()
    {
        var on = MapModifiers.Has(MapModifier.ICanSeeYou);
        if (!on && !_xrayShown)
        {
            return;
        }

        _xrayShown = on;
        // If the shader is not found, nothing is drawn this tick and creation is retried on the
        // next one.
        if (_xray == null)
        {
            var shader = Shader.Find("Hidden/Internal-Colored");
            if (shader == null)
            {
                return;
            }

            // HideAndDontSave keeps the material out of the hierarchy and out of scene saving and
            // unloading.
            // A late render queue draws it after the ordinary scene geometry.
            _xray = new Material(shader) { name = XrayName, hideFlags = HideFlags.HideAndDontSave, renderQueue = 4000 };
            _xray.SetInt("_SrcBlend", 5);
            _xray.SetInt("_DstBlend", 10);
            _xray.SetInt("_Cull", 2);
            _xray.SetInt("_ZWrite", 0);
            _xray.SetInt("_ZTest", 5);
            // Translucent red tint, alpha 0.55.
            _xray.SetColor("_Color", new Color(1f, 0.15f, 0.15f, 0.55f));
        }

        foreach (var setup in FindObjectsOfType<PlayerSetup>())
        {
            if (setup.IsOwner && !IncludeSelf)
            {
                continue;
            }

            // Reads the private gameObjectsToDisableForMe array; a null array is treated as empty.
            foreach (var body in Bodies(setup) ?? Array.Empty<GameObject>())
            {
                if (body == null || !body.TryGetComponent<SkinnedMeshRenderer>(out var renderer))
                {
                    continue;
                }

                var materials = renderer.sharedMaterials;
                // The material is recognised by its name prefix, which lets it be found later and
                // removed again.
                var marked = materials.Any(m => m != null && m.name.StartsWith(XrayName));
                if (on && !marked)
                {
                    // sharedMaterials returns a copy, so the edited array has to be assigned back.
                    renderer.sharedMaterials = materials.Append(_xray).ToArray();
                }
                else if (!on && marked)
                {
                    renderer.sharedMaterials = materials.Where(m => m == null || !m.name.StartsWith(XrayName)).ToArray();
                }
            }
        }
    }

    /// <summary>
    /// The private-member accessors are built once and reused on every tick.
    /// </summary>
    private static readonly AccessTools.FieldRef<PlayerSetup, GameObject[]> Bodies =
        AccessTools.FieldRefAccess<PlayerSetup, GameObject[]>("gameObjectsToDisableForMe");
    private static readonly AccessTools.FieldRef<PlayerPickup, Camera> PickupCamera =
        AccessTools.FieldRefAccess<PlayerPickup, Camera>("cam");
    private static readonly MethodInfo SetInHand = AccessTools.Method(typeof(PlayerPickup), "SetObjectInHandServer");
    /// <summary>
    /// Marks each PlayerHealth that has already dropped a grenade, so a body drops at most one.
    /// </summary>
    private static readonly ConditionalWeakTable<PlayerHealth, object> Dropped = new();
    private static readonly ConditionalWeakTable<FirstPersonController, Transform[]> Heads = new();
    private static GameObject _armedWeapon;
    // Keyed by the scene and the round, so each round hands out its weapons once.
    private static (int, uint) _armedFor;

    /// <summary>
    /// Local pickup state: the body being watched, when it appeared, and whether its one attempt is
    /// over.
    /// </summary>
    private static FirstPersonController _armedPlayer;
    private static float _armedSince;
    private static readonly List<Weapon> Given = new();
    private static bool _armedDone;

    [HarmonyPatch(typeof(PauseManager), nameof(PauseManager.InvokeRoundStarted))]
    private static class TakeStartedPatch
    {
        private static void Postfix(PauseManager __instance)
        {
            var motor = SceneMotor.Instance;
            // Only the server hands out weapons, and test maps and menus are skipped.
            if (!MapModifiers.Has(MapModifier.CamePrepared) || !InstanceFinder.IsServer || motor == null
                || motor.testMap || __instance.inMainMenu || __instance.inVictoryMenu
                || GameManager.Instance == null)
            {
                return;
            }

            SpawnWeapons();
        }
    }

    private static void SpawnWeapons()
    {
        var round = (SceneManager.GetActiveScene().handle, GameManager.Instance.sync___get_value_currentTakeGeneration());
        if (_armedFor == round)
        {
            return;
        }

        _armedFor = round;
        if (_armedWeapon == null)
        {
            SpawnerManager.PopulateAllWeapons();
            var excluded = WeaponRandomizer.Excluded();
            // Non-lethal weapons are never handed out.
            var candidates = SpawnerManager.AllWeapons
                .Where(w => !excluded.Contains(w.name) && !WeaponSets.NonLethal.Contains(w.name))
                .ToList();
            if (candidates.Count == 0)
            {
                return;
            }

            candidates = WeaponRandomizer.Favoured(candidates);
            _armedWeapon = candidates[UnityEngine.Random.Range(0, candidates.Count)];
            Plugin.Log.LogInfo("Armed: " + _armedWeapon.name);
        }

        // Copies from the last round that nobody picked up are despawned first.
        foreach (var stale in Given.Where(w => w != null && !w.heldOnce && w.IsSpawned))
        {
            stale.Despawn();
        }

        Given.Clear();
        foreach (var client in ClientInstance.playerInstances.Values)
        {
            var player = client.PlayerSpawner != null ? client.PlayerSpawner.player : null;
            if (player == null)
            {
                continue;
            }

            // Spawned just in front of each player at chest height.
            var hold = player.transform.position + Vector3.up + player.transform.forward * 0.8f;
            // Rotated to face the player's right.
            var copy = UnityEngine.Object.Instantiate(_armedWeapon, hold, Quaternion.LookRotation(player.transform.right));
            // Spawned over the network so every client sees it, and kept so next round can despawn
            // it if unclaimed.
            InstanceFinder.ServerManager.Spawn(copy);
            Given.Add(copy.GetComponent<Weapon>());
        }
    }

    private static void TakeWeapon()
    {
        if (!MapModifiers.Has(MapModifier.CamePrepared) || ClientInstance.Instance == null
            || ClientInstance.Instance.PlayerSpawner == null)
        {
            return;
        }

        // Each new body gets one attempt at picking up the nearby weapon.
        var player = ClientInstance.Instance.PlayerSpawner.player;
        if (player == null || !player.TryGetComponent(out PlayerPickup pickup))
        {
            return;
        }

        // A new body resets the pickup window.
        if (player != _armedPlayer)
        {
            _armedPlayer = player;
            _armedSince = Time.unscaledTime;
            _armedDone = false;
        }

        if (_armedDone)
        {
            return;
        }

        // Already holding something, or more than four seconds since the body appeared, ends the
        // attempt.
        if (pickup.sync___get_value_hasObjectInHand() || Time.unscaledTime - _armedSince > ArmedGiveUpTime)
        {
            _armedDone = true;
            return;
        }

        // Picks the nearest spawned, never-held weapon with an ItemBehaviour on layer 7, which
        // need not be one of the copies from SpawnWeapons.
        var nearest = GameObject.FindObjectsOfType<Weapon>()
            .Where(w => w.gameObject.layer == 7 && !w.heldOnce && w.IsSpawned
                        && w.GetComponent<ItemBehaviour>() != null)
            .OrderBy(w => Vector3.Distance(w.transform.position, player.transform.position))
            .FirstOrDefault();
        // For example, if the nearest weapon is 2.5 units away it is skipped, and the search
        // repeats each tick until the timeout.
        if (nearest == null || Vector3.Distance(nearest.transform.position, player.transform.position) > ArmedReach)
        {
            return;
        }

        // Set before the pickup steps so a failure below does not retry every tick.
        _armedDone = true;
        var weapon = nearest.gameObject;
        var behaviour = weapon.GetComponent<ItemBehaviour>();
        var both = nearest.requireBothHands;
        // camChildIndex selects the hold point from either the two-hand or the right-hand array.
        var target = (both ? pickup.pickupPositionBothHand : pickup.pickupPositionRightHand)[behaviour.camChildIndex];

        // The synced hand state is written first. The server hand-setting method then runs, the IK
        // targets are set, and the rig is rebuilt last so it picks up the new targets.
        pickup.sync___set_value_objInHand(weapon, true);
        pickup.sync___set_value_hasObjectInHand(true, true);
        SetInHand.Invoke(pickup, new object[] { weapon, target.position, target.rotation,
            PickupCamera(pickup).gameObject, true });
        pickup.SetRightIKTarget(behaviour.gripRight);
        if (both)
        {
            pickup.SetLeftIKTarget(behaviour.gripLeft);
        }

        Traverse.Create(pickup).Field("RigBuilder").Method("Build").GetValue();
    }

    /// <summary>
    /// Malformed text is ignored. The coroutine starts here on each receiving client, including the
    /// server only if it also receives its own broadcast.
    /// </summary>
    public static void OnGrenadeMessage(string text)
    {
        var bits = text.Split('|');
        if (bits.Length == 4 && int.TryParse(bits[0], out var ownerId)
            && float.TryParse(bits[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
            && float.TryParse(bits[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var y)
            && float.TryParse(bits[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var z))
        {
            _instance.StartCoroutine(Grenade(ownerId, new Vector3(x, y, z)));
        }
    }

    [HarmonyPatch(typeof(PlayerHealth), nameof(PlayerHealth.RpcLogic___ExplodeServer_576886416))]
    private static class DeathPatch
    {
        /// <summary>
        /// Runs after every ExplodeServer call, including the ones Grenade makes on its victims. So
        /// a grenade kill drops a new grenade at each victim, and Dropped limits this to one per
        /// body.
        /// </summary>
        private static void Postfix(PlayerHealth __instance)
        {
            if (!MapModifiers.Has(MapModifier.HappyEnding) || !InstanceFinder.IsServer
                || Dropped.TryGetValue(__instance, out _))
            {
                return;
            }

            Dropped.Add(__instance, null);
            DropGrenade(__instance);
        }
    }

    private static void DropGrenade(PlayerHealth dead)
    {
        // The id comes from the client linked to the dead body's playerValues, or -1 when there is
        // none. Example line: "4|1.5|0|-3.25".
        var at = dead.transform.position + Vector3.up;
        var values = dead.sync___get_value_playerValues();
        var client = values != null ? values.sync___get_value_playerClient() : null;
        var ownerId = client != null ? client.PlayerId : -1;
        var line = string.Join("|", new[] { ownerId.ToString() }
            .Concat(new[] { at.x, at.y, at.z }.Select(Number)));
        MapModifiers.Broadcast(GrenadeTag, line);
        _instance.StartCoroutine(Grenade(ownerId, at));
    }

    private static IEnumerator Grenade(int owner, Vector3 position)
    {
        // The template is a prefab asset, not a scene object, that is neither a frag nor a stun
        // grenade.
        var template = Resources.FindObjectsOfTypeAll<PhysicsGrenade>()
            .FirstOrDefault(g => !g.gameObject.scene.IsValid()
                                 && !Traverse.Create(g).Field("fragGrenade").GetValue<bool>()
                                 && !Traverse.Create(g).Field("stunGrenade").GetValue<bool>());
        var scene = SceneManager.GetActiveScene().handle;
        GameObject dummy = null;
        if (template != null)
        {
            dummy = UnityEngine.Object.Instantiate(template.gameObject, position, Quaternion.identity);
            // Every Behaviour except AudioSource is disabled. Rigidbodies and colliders are not
            // Behaviours, so they stay active.
            foreach (var behaviour in dummy.GetComponents<Behaviour>())
            {
                if (behaviour is not AudioSource)
                {
                    behaviour.enabled = false;
                }
            }
        }
        yield return new WaitForSeconds(GrenadeFuse);
        // Stops if the scene changed during the fuse.
        if (scene != SceneManager.GetActiveScene().handle)
        {
            yield break;
        }

        // The grenade's own explosion effect and sound are played where the dummy came to rest;
        // the damage is applied by the server below.
        if (dummy != null)
        {
            position = dummy.transform.position;
            UnityEngine.Object.Destroy(dummy);
            var vfx = Traverse.Create(template).Field("explosionVfx").GetValue<GameObject>();
            var clip = Traverse.Create(template).Field("explosionClip").GetValue<AudioClip>();
            if (vfx != null)
            {
                UnityEngine.Object.Instantiate(vfx, position, Quaternion.identity);
            }

            if (clip != null && SoundManager.Instance != null)
            {
                SoundManager.Instance.PlaySound(clip);
            }
        }

        // Every client shows the effect, but only the server applies damage, and only during a
        // running round.
        if (!InstanceFinder.IsServer || PauseManager.Instance == null || PauseManager.Instance.inMainMenu || PauseManager.BetweenRounds)
        {
            yield break;
        }

        // Falls back to "someone" for id -1 or for a client that has left.
        var killerName = ClientInstance.playerInstances.TryGetValue(owner, out var client) ? client.PlayerNameTag : "someone";
        foreach (var victim in FindObjectsOfType<PlayerHealth>())
        {
            // Example: a victim at (0,0,0) and a blast at (0,1,3.5) are 3.5 apart, inside the
            // 4-unit radius.
            if (victim.sync___get_value_health() <= 0f
                || Vector3.Distance(victim.transform.position + Vector3.up, position) > GrenadeRadius)
            {
                continue;
            }

            var values = victim.sync___get_value_playerValues();
            var died = values != null ? values.sync___get_value_playerClient() : null;
            // Marks the victim killed, removes more than its remaining health, then triggers the
            // explosion death with the ragdoll pushed away from the blast.
            victim.RpcLogic___ChangeKilledState_1140765316(true);
            victim.RpcLogic___RemoveHealth_431000436(victim.sync___get_value_health() + GrenadeOverkill);
            victim.RpcLogic___ExplodeServer_576886416(false, true, victim.gameObject.name,
                victim.transform.position - position, GrenadeRagdollForce, position);
            if (died != null)
            {
                PauseManager.Instance.WriteLog("<b>" + died.PlayerNameTag + "</b> was blown up by <b>"
                    + killerName + "</b>'s last grenade");
            }
        }
    }
}
