/*
 * Changes weapon stats, health, projectile speed and player movement according to which
 * MapModifiers flags are set. Weapon stats go through Apply, which snapshots a weapon the first
 * time it sees it, writes that snapshot back and then scales it for each active flag, so ApplyAll
 * can be rerun without compounding; Weapon.Awake calls it for new spawns. Movement patches save a
 * field as Harmony state in a prefix, change it for that one call and restore it in the postfix.
 * Health and ammo patches hook the game's sync setters, with the server pushing values and the
 * owning client handling its own recoil, dropping and wall sticking.
 */
using System.Runtime.CompilerServices;
using FishNet;
using HarmonyLib;
using UnityEngine;

namespace JaldaTor.Modifiers
{
    /// <summary>Vanilla-mechanic modifier effects layered on the game's own systems, applied while their map modifier is active.</summary>
    internal static class ModifierEffects
    {
        /// <summary>Weapon stats as the game's own scripts set them, restored before the modifiers are applied again.</summary>
        private class Saved
        {
            public float TimeBetweenFire;
            public float MinSpread;
            public float MaxSpread;
            public float Damage;
            public float HeadMultiplier;
            public int AmmoCharge;
        }

        /// <summary>
        /// Weak tables attach data to game objects without keeping destroyed weapons or players
        /// alive. Originals holds each weapon's first snapshot, and Healed marks victims whose kill
        /// has already paid out lifesteal.
        /// </summary>
        private static readonly ConditionalWeakTable<Weapon, Saved> Originals = new ConditionalWeakTable<Weapon, Saved>();
        private static readonly ConditionalWeakTable<PlayerHealth, object> Healed = new ConditionalWeakTable<PlayerHealth, object>();

        /// <summary>
        /// Harmony field refs read and write these private movement fields by name, so IcePatch can
        /// scale and restore them.
        /// </summary>
        private static readonly AccessTools.FieldRef<FirstPersonController, float> Acceleration =
            AccessTools.FieldRefAccess<FirstPersonController, float>("globalAcceleration");
        private static readonly AccessTools.FieldRef<FirstPersonController, float> Deceleration =
            AccessTools.FieldRefAccess<FirstPersonController, float>("globalDeceleration");
        private static readonly AccessTools.FieldRef<FirstPersonController, Vector3> WallNormal =
            AccessTools.FieldRefAccess<FirstPersonController, Vector3>("wallPointNormal");

        /// <summary>
        /// Most of these are multipliers on the game's own values. FewBullets, BodyDemonHead, the
        /// kick values and the stick values are used as absolute numbers.
        /// </summary>
        private const float LightOnYourFeetGravity = 0.45f;
        private const float HeavySolesGravity = 1.7f;
        private const float GottaGoFastSpeed = 1.6f;
        private const float SpreadItInterval = 0.6f;
        private const float SpreadItSpread = 1.5f;
        private const float SpreadItExtraSpread = 0.02f;
        private const int FewBullets = 3;
        private const float HeadhunterBody = 0.6f;
        private const float HeadhunterHead = 2.5f;
        private const float BodyDemonHead = 0.5f;
        private const float OneShotOneKillDamage = 100f;
        private const float JuggernautHealth = 2f;
        private const float HighJump = 2.25f;
        private const float IceAcceleration = 0.08f;
        private const float IceDeceleration = 0.015f;
        private const float SlowProjectiles = 0.5f;
        private const float KickForce = 5f;
        private const float KickDecel = 4f;
        private const float StickTime = 2.5f;
        private const float StickReach = 1.2f;

        /// <summary>
        /// Wall-stick state is shared by every caller and tracks one player at a time, the owner
        /// whose movement pass last asked.
        /// </summary>
        private static FirstPersonController _stickPlayer;
        private static float _stickLeft;

        /// <summary>
        /// Every Weapon in the scene is reset to its snapshot and then modified again, so calling
        /// this after the active flags change leaves each weapon matching the new set.
        /// </summary>
        public static void ApplyAll()
        {
            foreach (var weapon in Object.FindObjectsOfType<Weapon>())
                Apply(weapon);
        }

        private static Saved Snapshot(Weapon weapon) => new Saved
        {
            TimeBetweenFire = weapon.timeBetweenFire, MinSpread = weapon.minSpread, MaxSpread = weapon.maxSpread,
            Damage = weapon.damage, HeadMultiplier = weapon.headMultiplier, AmmoCharge = weapon.ammoCharge
        };

        private static void Apply(Weapon weapon)
        {
            // GetValue runs Snapshot only on the first call for a weapon. When that call comes
            // from the Awake postfix, the snapshot holds unmodified stats.
            var saved = Originals.GetValue(weapon, Snapshot);
            weapon.timeBetweenFire = saved.TimeBetweenFire;
            weapon.minSpread = saved.MinSpread;
            weapon.maxSpread = saved.MaxSpread;
            weapon.damage = saved.Damage;
            weapon.headMultiplier = saved.HeadMultiplier;
            weapon.ammoCharge = saved.AmmoCharge;

            // With SpreadIt, a 0.5 s fire interval becomes 0.3 s, and a spread of 0.1 becomes 0.1
            // × 1.5 + 0.02 = 0.17.
            if (MapModifiers.Has(MapModifier.SpreadIt))
            {
                weapon.timeBetweenFire *= SpreadItInterval;
                weapon.minSpread = weapon.minSpread * SpreadItSpread + SpreadItExtraSpread;
                weapon.maxSpread = weapon.maxSpread * SpreadItSpread + SpreadItExtraSpread;
            }
            // With Headhunter, damage 30 becomes 18 and a head multiplier of 2 becomes 5.
            // BodyDemon runs next and overwrites the head multiplier with 0.5 when it is also
            // active.
            if (MapModifiers.Has(MapModifier.Headhunter))
            {
                weapon.damage *= HeadhunterBody;
                weapon.headMultiplier *= HeadhunterHead;
            }
            if (MapModifiers.Has(MapModifier.BodyDemon))
                weapon.headMultiplier = BodyDemonHead;
            if (MapModifiers.Has(MapModifier.BestThingsComeInThree))
                LimitAmmo(weapon);
            // This runs after Headhunter, so with both flags damage 30 ends up as 18 × 100 = 1800.
            if (MapModifiers.Has(MapModifier.OneShotOneKill))
                weapon.damage *= OneShotOneKillDamage;
        }

        /// <summary>
        /// Caps every magazine, but lowers currentAmmo only on a weapon nobody has taken, and never
        /// raises it. currentAmmo is not in Saved, so a lowered count stays lowered when the weapon
        /// is reapplied later.
        /// </summary>
        private static void LimitAmmo(Weapon weapon)
        {
            if (!weapon.needsAmmo) return;
            var limit = FewBullets;
            // For reloading weapons, the magazine size is capped at 3 and the carried limit is two
            // magazines. A charge of 8 becomes 3 with a limit of 6, and a charge of 2 stays 2 with
            // a limit of 4. Other weapons get a flat limit of 3.
            if (weapon.reloadWeapon && weapon.ammoCharge > 0)
            {
                weapon.ammoCharge = Mathf.Min(weapon.ammoCharge, FewBullets);
                limit = weapon.ammoCharge * 2;
            }
            if (weapon.currentAmmo <= limit || weapon.heldOnce) return;
            weapon.currentAmmo = limit;
            // currentAmmo is assigned before this call, so AmmoPatch sees the new value as no
            // decrease and lets the setter run without kicking or blocking.
            if (InstanceFinder.IsServer && weapon.IsSpawned)
                weapon.sync___set_value_currentAmmo(limit, true);
        }

        /// <summary>
        /// Pushes the owning player opposite to where they aim, using the camera's forward when
        /// there is one. The third BForce argument is true when the push is more than half
        /// vertical, for example when firing straight down.
        /// </summary>
        private static void Kick(Weapon weapon)
        {
            var player = weapon.playerController;
            if (player == null || !player.IsOwner || weapon.isReloading) return;
            var aim = weapon.cam != null ? weapon.cam.transform.forward : player.transform.forward;
            var push = -aim;
            player.BForce(push, KickForce, Mathf.Abs(push.y) > 0.5f, false, KickDecel, true);
        }

        /// <summary>
        /// Returns true while the player should hang on a wall. The 2.5 s budget resets when a
        /// different player is tracked or when the player is grounded or has no wall jump. Moving
        /// upward or an empty budget ends the stick. The raycast goes into the wall, against its
        /// stored normal, with a reach that scales with the player's x scale; a miss also clears
        /// CanWallJump. At 60 fps the budget lasts about 150 frames.
        /// </summary>
        private static bool Sticking(FirstPersonController player)
        {
            if (player != _stickPlayer)
            {
                _stickPlayer = player;
                _stickLeft = StickTime;
            }
            if (!player.CanWallJump || player.characterController.isGrounded)
            {
                _stickLeft = StickTime;
                return false;
            }
            if (_stickLeft <= 0f || player.moveDirection.y > 0f) return false;
            if (!Physics.Raycast(player.transform.position, -WallNormal(player),
                    StickReach * player.transform.localScale.x, 16385))
            {
                player.CanWallJump = false;
                return false;
            }
            _stickLeft -= Time.deltaTime;
            return true;
        }

        [HarmonyPatch(typeof(PlayerHealth), "Awake")]
        private static class NewPlayerPatch
        {
            /// <summary>
            /// With Juggernaut, a player whose health is 100 at Awake gets 200, and the full bar is
            /// raised to match so later refills use the doubled value.
            /// </summary>
            static void Postfix(PlayerHealth __instance)
            {
                if (MapModifiers.Has(MapModifier.Juggernaut))
                {
                    __instance.health *= JuggernautHealth;
                    __instance.fullHealth = __instance.health;
                }
            }
        }

        /// <summary>The server sends the doubled health again once the player has started on the client.</summary>
        [HarmonyPatch(typeof(FirstPersonController), "OnStartClient")]
        private static class PlayerStartedPatch
        {
            static void Postfix(FirstPersonController __instance)
            {
                // Only the server pushes the value, and only when the PlayerHealth sits on the
                // same object as the controller.
                if (MapModifiers.Has(MapModifier.Juggernaut) && InstanceFinder.IsServer
                    && __instance.TryGetComponent<PlayerHealth>(out var health))
                    health.sync___set_value_health(health.health, true);
            }
        }

        /// <summary>The first killer set on a player gets its health topped back up to its full bar.</summary>
        [HarmonyPatch(typeof(PlayerHealth), "sync___set_value_killer")]
        private static class LifestealPatch
        {
            static void Prefix(PlayerHealth __instance, Transform __0, bool __1)
            {
                // Only a synced, non-null killer on the server counts. A victim already in Healed
                // is skipped, so a repeated killer assignment does not heal twice.
                if (!MapModifiers.Has(MapModifier.Lifesteal) || !__1 || __0 == null || !InstanceFinder.IsServer
                    || Healed.TryGetValue(__instance, out _)) return;
                // The killer is found by searching up from the given transform. Self-kills and
                // killers who are already dead get nothing.
                var killer = __0.GetComponentInParent<PlayerHealth>();
                if (killer == null || killer == __instance || killer.sync___get_value_health() <= 0f) return;
                // The victim is marked before the health check, so a killer already at full health
                // still uses up that victim's payout.
                Healed.Add(__instance, null);
                if (killer.sync___get_value_health() < killer.fullHealth)
                    killer.sync___set_value_health(killer.fullHealth, true);
            }
        }

        /// <summary>A hit makes the owner drop what both hands hold.</summary>
        [HarmonyPatch(typeof(PlayerHealth), "RpcLogic___HitFeedbackObservers_2166136261")]
        private static class LooseGripPatch
        {
            static void Postfix(PlayerHealth __instance)
            {
                // Only the owner's client drops items, once for each hit feedback it receives.
                if (MapModifiers.Has(MapModifier.LooseGrip) && __instance.IsOwner
                    && __instance.TryGetComponent<PlayerPickup>(out var hands))
                {
                    hands.RightHandDrop();
                    hands.LeftHandDrop();
                }
            }
        }

        /// <summary>New weapon spawns take their stats from the start.</summary>
        [HarmonyPatch(typeof(Weapon), "Awake")]
        private static class NewWeaponPatch
        {
            static void Postfix(Weapon __instance) => ModifierEffects.Apply(__instance);
        }

        [HarmonyPatch(typeof(Weapon), "sync___set_value_currentAmmo")]
        private static class AmmoPatch
        {
            /// <summary>
            /// Returning false skips the game's setter. Only a synced decrease to a non-negative
            /// value is affected: Kickback pushes the shooter, and UnlimitedPower blocks the
            /// decrease so the count stays put. Increases, equal values and negative values pass
            /// through.
            /// </summary>
            static bool Prefix(Weapon __instance, int __0, bool __1)
            {
                if (!__1 || __0 < 0 || __0 >= __instance.currentAmmo) return true;
                if (MapModifiers.Has(MapModifier.Kickback)) ModifierEffects.Kick(__instance);
                return !MapModifiers.Has(MapModifier.UnlimitedPower);
            }
        }

        /// <summary>Slow-Mo scales the first float the projectiles' Initialize calls receive.</summary>
        [HarmonyPatch]
        private static class SlowMoPatch
        {
            /// <summary>
            /// Yields Initialize only where a type declares it with exactly these parameter types,
            /// so a type without that overload is skipped instead of failing the patch.
            /// </summary>
            static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                var types = new[] { typeof(BumpBullet), typeof(HandGrenade), typeof(HandGrenadeTwo),
                    typeof(PredictedProjectile), typeof(RebondBalle) };
                var arguments = new[] { typeof(Vector3), typeof(float), typeof(float), typeof(GameObject), typeof(GameObject) };
                foreach (var type in types)
                {
                    var method = AccessTools.Method(type, "Initialize", arguments);
                    if (method != null) yield return method;
                }
            }

            /// <summary>
            /// __1 is the second parameter. With SlowMo, a value of 40 becomes 20.
            /// </summary>
            static void Prefix(ref float __1)
            {
                if (MapModifiers.Has(MapModifier.SlowMo)) __1 *= SlowProjectiles;
            }
        }

        /// <summary>
        /// Carries the pre-patch gravity and jump values from the prefix to the postfix.
        /// </summary>
        private struct Movement
        {
            public float Gravity;
            public float Jump;
        }

        /// <summary>Gravity, jump and wall stickiness are changed for the whole movement pass and restored after it.</summary>
        [HarmonyPatch(typeof(FirstPersonController), "ApplyFinalMovements")]
        private static class FinalMovementPatch
        {
            /// <summary>
            /// LightOnYourFeet and HeavySoles stack when both are set: 0.45 × 1.7 gives 0.765 times
            /// gravity.
            /// </summary>
            static void Prefix(FirstPersonController __instance, out Movement __state)
            {
                __state = new Movement { Gravity = __instance.gravityMultiplier, Jump = __instance.jumpForce };
                if (MapModifiers.Has(MapModifier.LightOnYourFeet))
                    __instance.gravityMultiplier *= LightOnYourFeetGravity;
                if (MapModifiers.Has(MapModifier.HeavySoles))
                    __instance.gravityMultiplier *= HeavySolesGravity;
                if (MapModifiers.Has(MapModifier.GottaGoHigh))
                    __instance.jumpForce *= HighJump;
                // While sticking, zeroing gravity and vertical motion holds the owner in place.
                // Only the multiplier is restored afterwards, and moveDirection.y keeps the zero.
                if (MapModifiers.Has(MapModifier.Spider) && __instance.IsOwner && Sticking(__instance))
                {
                    __instance.gravityMultiplier = 0f;
                    __instance.moveDirection.y = 0f;
                }
            }

            /// <summary>
            /// Without this restore, the multipliers would compound every frame.
            /// </summary>
            static void Postfix(FirstPersonController __instance, Movement __state)
            {
                __instance.gravityMultiplier = __state.Gravity;
                __instance.jumpForce = __state.Jump;
            }
        }

        [HarmonyPatch(typeof(FirstPersonController), "Jump")]
        private static class JumpPatch
        {
            static void Prefix(FirstPersonController __instance, out float __state)
            {
                // jumpForce is scaled only for the Jump call and then put back, just as the
                // movement pass does.
                __state = __instance.jumpForce;
                if (MapModifiers.Has(MapModifier.GottaGoHigh))
                    __instance.jumpForce *= HighJump;
            }

            static void Postfix(FirstPersonController __instance, float __state) => __instance.jumpForce = __state;
        }

        /// <summary>On the ground, ice lowers acceleration and deceleration for the input pass and restores them after it.</summary>
        [HarmonyPatch(typeof(FirstPersonController), "CalculateMovementInput")]
        private static class IcePatch
        {
            static void Prefix(FirstPersonController __instance, out Vector2 __state)
            {
                // Both original values travel in one Vector2, with acceleration in x and
                // deceleration in y.
                __state = new Vector2(Acceleration(__instance), Deceleration(__instance));
                // Ice applies only on the ground. An acceleration of 10 becomes 0.8 and a
                // deceleration of 10 becomes 0.15, so stopping takes far longer than starting.
                if (MapModifiers.Has(MapModifier.IceTime) && __instance.characterController.isGrounded)
                {
                    Acceleration(__instance) *= IceAcceleration;
                    Deceleration(__instance) *= IceDeceleration;
                }
            }

            static void Postfix(FirstPersonController __instance, Vector2 __state)
            {
                Acceleration(__instance) = __state.x;
                Deceleration(__instance) = __state.y;
            }
        }

        [HarmonyPatch(typeof(FirstPersonController), "HandleMovementInput")]
        private static class SpeedPatch
        {
            static void Prefix(FirstPersonController __instance, out float __state)
            {
                // With GottaGoFast, a movement factor of 5 becomes 8 for this input pass.
                __state = __instance.movementFactor;
                if (MapModifiers.Has(MapModifier.GottaGoFast))
                    __instance.movementFactor *= GottaGoFastSpeed;
            }

            static void Postfix(FirstPersonController __instance, float __state) => __instance.movementFactor = __state;
        }

        [HarmonyPatch(typeof(FirstPersonController), "OnControllerColliderHit")]
        private static class WallJumpPatch
        {
            static void Prefix(FirstPersonController __instance, out int __state)
            {
                __state = __instance.maxWallJumps;
                // With Spider, the wall-jump limit is lifted for this collision only, and the
                // saved limit is put back afterwards.
                if (MapModifiers.Has(MapModifier.Spider)) __instance.maxWallJumps = int.MaxValue;
            }

            static void Postfix(FirstPersonController __instance, int __state) => __instance.maxWallJumps = __state;
        }
    }
}
