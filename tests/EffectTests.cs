// Modifier effects through a real match: one modifier possible, the game started, the stand-ins driven by frames.
using System;
using System.Linq;
using JaldaTor.Modifiers;
using UnityEngine;
using Xunit;

namespace JaldaTor.Tests;

public class EffectTests
{
    private static void Start(MapModifier modifier, int frames = 3)
    {
        World.Reset();
        World.Only(modifier);
        GameManager.Instance.StartGame();
        Host.Frames(frames);
        Assert.True(MapModifiers.Has(modifier));
    }

    private static FirstPersonController Body(int id) => ClientInstance.playerInstances[id].PlayerSpawner.player;
    private static PlayerHealth Health(int id) => Body(id).GetComponent<PlayerHealth>();
    private static PlayerPickup Hands(int id) => Body(id).GetComponent<PlayerPickup>();

    private static void Move(FirstPersonController body, Vector3 to)
    {
        body.characterController.enabled = false;
        body.Teleport(to, 0f);
        body.characterController.enabled = true;
    }

    // A weapon lying in the map, taken into the right hand of the given player, with rounds in it.
    private static Weapon Armed(int id)
    {
        var weapon = UnityEngine.Object.FindObjectsOfType<Weapon>().First(w => !w.heldOnce);
        Assert.True(Hands(id).PickUp(weapon.gameObject));
        weapon.currentAmmo = 5;
        return weapon;
    }

    // The bodies made while it is on have double health: from the map's start, or from the take it is added on.
    [Fact]
    public void JuggernautDoublesHealthSoAHundredAndFiftyIsSurvived()
    {
        Start(MapModifier.Juggernaut);
        Assert.All(Enumerable.Range(0, 6), id => Assert.Equal(200f, Health(id).health));
        Assert.All(Enumerable.Range(0, 6), id => Assert.Equal(200f, Health(id).fullHealth));
        Health(1).TakeDamage(150f, Body(0).transform);
        Assert.Equal(50f, Health(1).health);

        // A map with Slow Mo, then one with Kickback and Juggernaut drawn in that order (the seed decides it):
        // Juggernaut comes with the second take.
        World.Only(MapModifier.SlowMo);
        SceneMotor.Instance.ServerRestartGameScene();
        World.Set("Map Modifiers", "Juggernaut", true);
        World.Set("Map Modifiers", "Kickback", true);
        World.Set("Map Modifiers", "MultiplePerMap", true);
        UnityEngine.Random.InitState(0);
        GameManager.Instance.StartGame();
        Assert.False(MapModifiers.Has(MapModifier.Juggernaut));
        GameManager.Instance.EndTake(0);
        Assert.True(MapModifiers.Has(MapModifier.Juggernaut));
        Assert.All(Enumerable.Range(0, 6), id => Assert.Equal(200f, Health(id).health));
    }

    // Magazines hold three rounds, also that of a weapon taken and dropped when a second modifier comes on the next take.
    [Fact]
    public void BestThingsComeInThreeKeepsMagazinesAtThree()
    {
        World.Reset();
        World.Only(MapModifier.BestThingsComeInThree, MapModifier.Kickback, MapModifier.SlowMo);
        World.Set("Map Modifiers", "MultiplePerMap", true);
        for (var seed = 0; !MapModifiers.Has(MapModifier.BestThingsComeInThree); seed++)
        {
            UnityEngine.Random.InitState(seed);
            GameManager.Instance.StartGame();
        }
        var rifle = SpawnerManager.WeaponPrefabs.First(p => p.name == "AK-K").GetComponent<Weapon>();
        (rifle.reloadWeapon, rifle.ammoCharge) = (true, 8);
        var copy = SpawnerManager.SpawnCopy(rifle.gameObject, Body(0).transform.position, Quaternion.identity).GetComponent<Weapon>();
        Assert.Equal(3, copy.ammoCharge);
        Assert.True(Hands(0).PickUp(copy.gameObject));
        Hands(0).RightHandDrop();
        GameManager.Instance.EndTake(0);
        Assert.True(MapModifiers.Has(MapModifier.Kickback) || MapModifiers.Has(MapModifier.SlowMo));
        Assert.Equal(3, copy.ammoCharge);
    }

    // The killer is topped back up to full, once per victim.
    [Fact]
    public void LifestealRefillsTheKillerOncePerVictim()
    {
        Start(MapModifier.Lifesteal);
        Health(0).TakeDamage(60f, Body(2).transform);
        Assert.Equal(40f, Health(0).health);
        Health(1).TakeDamage(100f, Body(0).transform);
        Assert.True(Health(1).health <= 0f);
        Assert.Equal(100f, Health(0).health);
        Health(0).TakeDamage(30f, Body(2).transform);
        Health(1).sync___set_value_killer(Body(0).transform, true);
        Assert.Equal(70f, Health(0).health);

        // The next take of the map: a new body for each life, so the same player killed again pays out again.
        GameManager.Instance.EndTake(0);
        Health(0).TakeDamage(50f, Body(2).transform);
        Health(1).TakeDamage(100f, Body(0).transform);
        Assert.Equal(100f, Health(0).health);
    }

    // A hit makes the owner drop what it holds; other bodies are left to their own clients.
    [Fact]
    public void LooseGripDropsTheOwnersWeaponOnAHit()
    {
        Start(MapModifier.LooseGrip);
        var right = Armed(0);
        var left = Armed(0);
        var theirs = Armed(1);
        Health(0).TakeDamage(10f, Body(1).transform);
        Health(1).TakeDamage(10f, Body(0).transform);
        Assert.False(Hands(0).sync___get_value_hasObjectInHand());
        Assert.Null(Hands(0).sync___get_value_objInHand());
        // Both hands are free again: the two dropped weapons can be taken back, one into each hand.
        Assert.True(Hands(0).PickUp(right.gameObject));
        Assert.True(Hands(0).PickUp(left.gameObject));
        Assert.True(Hands(1).sync___get_value_hasObjectInHand());
        Assert.Same(theirs.gameObject, Hands(1).sync___get_value_objInHand());
    }

    [Fact]
    public void UnlimitedPowerKeepsTheAmmoCount()
    {
        Start(MapModifier.UnlimitedPower);
        var weapon = Armed(0);
        Assert.True(weapon.Fire());
        Host.Frames(30);
        Assert.True(weapon.Fire());
        Assert.Equal(5, weapon.currentAmmo);
    }

    // Each shot pushes the shooter away from where it aims; the round is still used.
    [Fact]
    public void KickbackPushesTheShooterBackward()
    {
        Start(MapModifier.Kickback, 30);
        var weapon = Armed(0);
        var body = Body(0);
        var aim = weapon.cam.transform.forward;
        var before = body.transform.position;
        Assert.True(weapon.Fire());
        Host.Frames(20);
        var moved = body.transform.position - before;
        Assert.True(Vector3.Dot(moved, aim) < -0.5f, "moved " + moved);
        Assert.Equal(4, weapon.currentAmmo);
    }

    // Projectiles fly at half the speed they are launched with.
    [Fact]
    public void SlowMoHalvesProjectileSpeed()
    {
        Start(MapModifier.SlowMo);
        var bullet = Host.Asset("Bullet");
        bullet.AddComponent<BumpBullet>();
        var launcher = new GameObject("Launcher").AddComponent<DualLauncher>();
        launcher.projectile = bullet;
        launcher.needsAmmo = false;
        launcher.throwSpeed = 20f;
        launcher.transform.position = new Vector3(0f, 10f, 0f);
        Assert.True(launcher.Fire());
        var flying = UnityEngine.Object.FindObjectsOfType<BumpBullet>().Single();
        var from = flying.transform.position.z;
        Host.Frames(60);
        Assert.InRange(flying.transform.position.z - from, 9.5f, 10.5f);
    }

    // Low gravity slows a fall to 0.45 of its pace; the multiplier is put back after each movement pass.
    [Fact]
    public void LightOnYourFeetSlowsTheFallAndRestoresGravity()
    {
        Start(MapModifier.LightOnYourFeet, 30);
        var body = Body(0);
        Move(body, new Vector3(0f, 20f, 0f));
        Host.Frames(30);
        Assert.InRange(20f - body.transform.position.y, 0.9f, 1.4f);
        Assert.Equal(1f, body.gravityMultiplier);
    }

    // A jump with 2.25 times the force climbs about five times as high; jumpForce is put back.
    [Fact]
    public void GottaGoHighJumpsHigherAndRestoresJumpForce()
    {
        Start(MapModifier.GottaGoHigh, 30);
        var body = Body(0);
        var ground = body.transform.position.y;
        Host.Press(KeyCode.Space);
        var top = ground;
        for (var i = 0; i < 90; i++)
        {
            Host.Frame();
            top = Math.Max(top, body.transform.position.y);
        }
        Assert.InRange(top - ground, 6f, 9f);
        Assert.Equal(8f, body.jumpForce);
    }

    // In the air against a wall the owner hangs for the 2.5 s budget, then falls; the wall-jump limit is restored.
    [Fact]
    public void SpiderHangsOnAWallUntilTheBudgetRunsOut()
    {
        Start(MapModifier.Spider, 30);
        var body = Body(0);
        body.transform.rotation = Quaternion.identity;
        Move(body, new Vector3(28.8f, 5f, 0f));
        Host.Hold(KeyCode.D, true);
        try
        {
            Host.Frames(60);
            var hanging = body.transform.position.y;
            Assert.True(hanging > 3.5f, "fell to " + hanging);
            Host.Frames(60);
            Assert.Equal(hanging, body.transform.position.y, 2);
            Assert.Equal(1, body.maxWallJumps);
            Host.Frames(120);
            Assert.True(body.transform.position.y < 1f, "still at " + body.transform.position.y);
        }
        finally
        {
            Host.Hold(KeyCode.D, false);
        }
    }

    // Every player gets a copy of one weapon in front of it; the local player picks its copy up.
    [Fact]
    public void CamePreparedGivesEveryoneTheSameWeaponAndTheLocalPlayerTakesIt()
    {
        World.Reset();
        foreach (var prefab in SpawnerManager.WeaponPrefabs) prefab.layer = 7;
        World.Only(MapModifier.CamePrepared);
        GameManager.Instance.StartGame();
        Host.Frames(40);
        var held = Hands(0).sync___get_value_objInHand();
        Assert.NotNull(held);
        Assert.True(Hands(0).sync___get_value_hasObjectInHand());
        var name = held.GetComponent<ItemBehaviour>().weaponName;
        Assert.Same(Body(0), held.GetComponent<Weapon>().playerController);
        var weapons = UnityEngine.Object.FindObjectsOfType<Weapon>();
        Assert.All(Enumerable.Range(1, 5), id => Assert.Contains(weapons, w =>
            w.GetComponent<ItemBehaviour>().weaponName == name && Vector3.Distance(w.transform.position, Body(id).transform.position) < 2f));
    }

    // Within ten seconds of play the local player is moved to the place of another player.
    [Fact]
    public void SwapMovesTheLocalPlayerToAnotherPlayersPlace()
    {
        Start(MapModifier.Swap, 10);
        var before = Enumerable.Range(0, 6).Select(id => Body(id).transform.position).ToArray();
        Host.Frames(230, 0.05f);
        var now = Body(0).transform.position;
        Assert.True(Vector3.Distance(now, before[0]) > 1f, "not moved from " + before[0]);
        Assert.Contains(Enumerable.Range(1, 5), id => Vector3.Distance(new Vector3(now.x, 0f, now.z), new Vector3(before[id].x, 0f, before[id].z)) < 1f);
    }

    // A dead player leaves a copy of the game's plain grenade that goes off after its fuse: its effect and sound
    // where it lies, and the players next to the body killed. Killed again in a later take, the player leaves another.
    [Fact]
    public void HappyEndingGrenadeKillsThoseNearTheBody()
    {
        Start(MapModifier.HappyEnding);
        var template = Resources.FindObjectsOfTypeAll<PhysicsGrenade>().Single(g => !g.gameObject.scene.IsValid());
        var at = new Vector3(20f, 0.1f, 20f);
        for (var take = 0; take < 2; take++)
        {
            Move(Body(2), at);
            Move(Body(3), at + Vector3.right);
            Health(2).TakeDamage(500f, Body(0).transform);
            Host.Frames(30);
            Assert.True(Health(3).health > 0f);
            var rest = UnityEngine.Object.FindObjectsOfType<PhysicsGrenade>().Single().transform.position;
            var played = SoundManager.Instance.played.Count;
            Host.Frames(90);
            Assert.True(Health(3).health <= 0f);
            Assert.Equal(template.explosionClip, SoundManager.Instance.played.Skip(played).Single());
            Assert.Contains(UnityEngine.Object.FindObjectsOfType<Transform>(), t => t.name == "Explosion(Clone)" && t.position == rest);
            var far = Enumerable.Range(0, 6).Where(id => Vector3.Distance(Body(id).transform.position, at) > 6f).ToList();
            Assert.NotEmpty(far);
            Assert.All(far, id => Assert.True(Health(id).health > 0f));
            Assert.Equal(take + 1, PauseManager.Instance.logLines.Count(l => l.Contains("<b>Player4</b> was blown up by <b>Player3</b>")));
            // The grenade that the blown-up player leaves goes off before the next take.
            Host.Frames(90);
            GameManager.Instance.EndTake(0);
        }
    }

    // Bodies of the other players get the see-through material; the local player's own body does not.
    [Fact]
    public void ICanSeeYouAddsTheXrayMaterialToOtherBodies()
    {
        Start(MapModifier.ICanSeeYou, 30);
        var setups = UnityEngine.Object.FindObjectsOfType<PlayerSetup>();
        Assert.Equal(6, setups.Length);
        foreach (var setup in setups)
        {
            var marked = setup.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .Any(r => r.sharedMaterials.Any(m => m != null && m.name.StartsWith("JaldaTorXray")));
            Assert.Equal(!setup.IsOwner, marked);
        }
    }
}
