// Stand-in for the game's weapon classes (weapon list, spawners, dispenser, droppers, weapons, projectiles, grenades,
// sound): plain working replacement written from the plug-in's needs, not the game's code.
// The host registers weapon prefabs (prefab assets, see Host.Asset) in SpawnerManager.WeaponPrefabs; spawners copy
// them into the map with Instantiate and spawn them on the network.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using static System.Runtime.CompilerServices.MethodImplOptions;
using FishNet;
using FishNet.Object;
using UnityEngine;

public class SpawnerManager : MonoBehaviour
{
    public static SpawnerManager Instance;
    public static List<GameObject> WeaponPrefabs = new List<GameObject>();
    public static GameObject[] AllWeapons; // null until populated
    public static Dictionary<string, GameObject> NameToWeaponDict = new Dictionary<string, GameObject>();
    public bool randomiseWeapons;

    private void Awake()
    {
        Instance = this;
        if (transform.parent == null) DontDestroyOnLoad(gameObject);
    }

    [MethodImpl(NoInlining)]
    public static void PopulateAllWeapons()
    {
        AllWeapons = WeaponPrefabs.Where(w => w != null).Distinct().ToArray();
        NameToWeaponDict = new Dictionary<string, GameObject>();
        foreach (var weapon in AllWeapons) NameToWeaponDict[weapon.name] = weapon;
    }

    [MethodImpl(NoInlining)]
    public GameObject GetRandomSpawnableWeapon()
    {
        if (AllWeapons == null) PopulateAllWeapons();
        return AllWeapons.Length == 0 ? null : AllWeapons[Random.Range(0, AllWeapons.Length)];
    }

    // A copy of the prefab at the given place, spawned on the network when there is one.
    public static GameObject SpawnCopy(GameObject prefab, Vector3 position, Quaternion rotation)
    {
        var copy = Instantiate(prefab, position, rotation);
        if (InstanceFinder.ServerManager != null) InstanceFinder.ServerManager.Spawn(copy);
        return copy;
    }
}

// A pad that holds one item until someone takes it.
public class Spawner : NetworkBehaviour
{
    private ItemBehaviour ItemBehaviour;
    public GameObject item; // given when weapons are not randomised; with none set a random weapon is given

    protected bool Empty => ItemBehaviour == null || (ItemBehaviour.TryGetComponent(out Weapon weapon) && weapon.heldOnce);

    protected void Give()
    {
        var manager = SpawnerManager.Instance;
        var prefab = item != null && (manager == null || !manager.randomiseWeapons) ? item
            : manager != null ? manager.GetRandomSpawnableWeapon() : null;
        if (prefab == null) return;
        ItemBehaviour = SpawnerManager.SpawnCopy(prefab, transform.position, transform.rotation).GetComponent<ItemBehaviour>();
    }
}

public class ItemSpawner : Spawner
{
    [MethodImpl(NoInlining)]
    public void Spawn()
    {
        if (Empty) Give();
    }
}

// Drops a weapon every `interval` seconds while a take runs.
public class WeaponDropper : NetworkBehaviour
{
    public GameObject[] weapons = new GameObject[0]; // dropped when weapons are not randomised
    public float interval = 15f;
    private float next;

    private void Update()
    {
        if (PauseManager.BetweenRounds || !InstanceFinder.IsServer) next = Time.time + interval;
        else if (Time.time >= next)
        {
            next = Time.time + interval;
            Spawn();
        }
    }

    [MethodImpl(NoInlining)]
    public void Spawn()
    {
        var manager = SpawnerManager.Instance;
        var prefab = weapons.Length > 0 && (manager == null || !manager.randomiseWeapons) ? weapons[Random.Range(0, weapons.Length)]
            : manager != null ? manager.GetRandomSpawnableWeapon() : null;
        if (prefab != null) SpawnerManager.SpawnCopy(prefab, transform.position, Quaternion.identity);
    }
}

// Gives a weapon at its spawn point each time it is used.
public class ItemDispenser : NetworkBehaviour
{
    public Transform spawnPoint;

    [MethodImpl(NoInlining)]
    public void RpcLogic___SpawnWeapon_1934289915(GameObject item)
    {
        if (item == null) return;
        var at = spawnPoint != null ? spawnPoint : transform;
        SpawnerManager.SpawnCopy(item, at.position, at.rotation);
    }
}

public class ItemBehaviour : MonoBehaviour
{
    public string weaponName;
    public int camChildIndex; // index of the hold point in PlayerPickup's pickupPosition arrays
    public Transform gripRight, gripLeft;
}

// A gun: Fire uses a round and casts a ray from the holder's camera; a hit on a player removes damage
// (times headMultiplier on a collider named Head_Col).
public class Weapon : NetworkBehaviour
{
    public bool heldOnce, requireBothHands, needsAmmo = true, reloadWeapon, isReloading;
    public float damage = 20f, movementFactor = 1f, jumpFactor = 1f, timeBetweenFire = 0.2f, minSpread, maxSpread, headMultiplier = 2f, range = 100f;
    public int maxWallJumps = 1, ammoCharge = 10, currentAmmo;
    public FirstPersonController playerController;
    public Camera cam;
    private float nextFire;

    [MethodImpl(NoInlining)]
    private void Awake()
    {
        if (reloadWeapon) currentAmmo = ammoCharge;
    }

    [MethodImpl(NoInlining)]
    public void sync___set_value_currentAmmo(int value, bool asServer) => currentAmmo = value;

    public bool Fire()
    {
        if (isReloading || Time.time < nextFire || (needsAmmo && currentAmmo <= 0)) return false;
        nextFire = Time.time + timeBetweenFire;
        if (needsAmmo) sync___set_value_currentAmmo(currentAmmo - 1, true);
        var aim = cam != null ? cam.transform : transform;
        var spread = Random.Range(minSpread, maxSpread);
        Shoot(aim.position, aim.forward + aim.right * Random.Range(-spread, spread) + aim.up * Random.Range(-spread, spread));
        return true;
    }

    protected virtual void Shoot(Vector3 from, Vector3 direction)
    {
        direction = direction.normalized;
        // Starts a little ahead of the eye, outside the holder's own body.
        if (!Physics.Raycast(from + direction, direction, out var hit, range)) return;
        var victim = hit.collider.GetComponentInParent<PlayerHealth>();
        if (victim == null) return;
        var shooter = playerController != null ? playerController.transform : transform;
        victim.TakeDamage(hit.collider.name == "Head_Col" ? damage * headMultiplier : damage, shooter);
    }
}

// A throwing weapon: each shot launches a copy of `projectile` (a prefab with a Projectile component).
public class DualLauncher : Weapon
{
    public GameObject projectile;
    public float throwSpeed = 20f, projectileLife = 3f;

    protected override void Shoot(Vector3 from, Vector3 direction)
    {
        if (projectile == null) return;
        var thrown = SpawnerManager.SpawnCopy(projectile, from + direction.normalized, Quaternion.identity);
        var body = playerController != null ? playerController.gameObject : null;
        var flying = thrown.GetComponent<Projectile>();
        if (flying != null) flying.Initialize(direction.normalized, throwSpeed, projectileLife, body, gameObject);
    }
}

// Flies in a straight line at `speed` for `life` seconds; a player it hits loses the launching weapon's damage.
public abstract class Projectile : MonoBehaviour
{
    private Vector3 direction;
    private float speed, life;
    private GameObject owner, weapon;

    public abstract void Initialize(Vector3 direction, float speed, float life, GameObject owner, GameObject weapon);

    protected void Launch(Vector3 direction, float speed, float life, GameObject owner, GameObject weapon)
    {
        this.direction = direction.normalized;
        this.speed = speed;
        this.life = life;
        this.owner = owner;
        this.weapon = weapon;
    }

    private void Update()
    {
        if (speed <= 0f) return;
        var step = speed * Time.deltaTime;
        if (Physics.Raycast(transform.position, direction, out var hit, step)
            && (owner == null || !hit.transform.IsChildOf(owner.transform)))
        {
            var victim = hit.collider.GetComponentInParent<PlayerHealth>();
            var gun = weapon != null ? weapon.GetComponent<Weapon>() : null;
            if (victim != null && gun != null) victim.TakeDamage(gun.damage, owner != null ? owner.transform : null);
            Destroy(gameObject);
            return;
        }
        transform.position += direction * step;
        life -= Time.deltaTime;
        if (life <= 0f) Destroy(gameObject);
    }
}

public class BumpBullet : Projectile
{
    [MethodImpl(NoInlining)]
    public override void Initialize(Vector3 d, float speed, float life, GameObject owner, GameObject weapon) => Launch(d, speed, life, owner, weapon);
}

public class HandGrenade : Projectile
{
    [MethodImpl(NoInlining)]
    public override void Initialize(Vector3 d, float speed, float life, GameObject owner, GameObject weapon) => Launch(d, speed, life, owner, weapon);
}

public class HandGrenadeTwo : Projectile
{
    [MethodImpl(NoInlining)]
    public override void Initialize(Vector3 d, float speed, float life, GameObject owner, GameObject weapon) => Launch(d, speed, life, owner, weapon);
}

public class PredictedProjectile : Projectile
{
    [MethodImpl(NoInlining)]
    public override void Initialize(Vector3 d, float speed, float life, GameObject owner, GameObject weapon) => Launch(d, speed, life, owner, weapon);
}

public class RebondBalle : Projectile
{
    [MethodImpl(NoInlining)]
    public override void Initialize(Vector3 d, float speed, float life, GameObject owner, GameObject weapon) => Launch(d, speed, life, owner, weapon);
}

// A grenade of the game's (frag, stun or plain), with its explosion effect and sound.
public class PhysicsGrenade : MonoBehaviour
{
    private bool fragGrenade, stunGrenade;
    public GameObject explosionVfx;
    public AudioClip explosionClip;
}

// Plays the game's one-shot sounds through its AudioSource; `played` lists them in order.
public class SoundManager : MonoBehaviour
{
    public static SoundManager Instance;
    public readonly List<AudioClip> played = new List<AudioClip>();
    private AudioSource source;

    private void Awake()
    {
        Instance = this;
        source = GetComponent<AudioSource>();
        if (source == null) source = gameObject.AddComponent<AudioSource>();
    }

    public void PlaySound(AudioClip clip)
    {
        played.Add(clip);
        source.PlayOneShot(clip);
    }
}
