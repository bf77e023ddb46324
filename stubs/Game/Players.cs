// Stand-in for the game's player classes (client instances, player bodies: movement, health, hands, setup; spawn
// points and the player manager): plain working replacement written from the plug-in's needs, not the game's code.
// A ClientInstance (kept across scene loads) stands for a connected player; its PlayerSpawner makes the player's
// body in the map at the start of each take (a new one for each life), built here. RigBuilder
// (UnityEngine.Animations.Rigging) stands in for the animation rig builder the hands rebuild on a pickup.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using static System.Runtime.CompilerServices.MethodImplOptions;
using FishNet;
using FishNet.Object;
using UnityEngine;
using UnityEngine.Animations.Rigging;
using UnityEngine.SceneManagement;

public class ClientInstance : NetworkBehaviour
{
    public static Dictionary<int, ClientInstance> playerInstances = new Dictionary<int, ClientInstance>();
    public static ClientInstance Instance; // the local player's
    public int PlayerId;
    public string PlayerNameTag;
    public ulong PlayerSteamID;
    public PlayerSpawner PlayerSpawner;

    private void Awake()
    {
        if (transform.parent == null) DontDestroyOnLoad(gameObject);
        PlayerSpawner = GetComponent<PlayerSpawner>();
        if (PlayerSpawner == null) PlayerSpawner = gameObject.AddComponent<PlayerSpawner>();
    }

    // Registered when spawned on the network, or at the latest on its first frame.
    public override void OnStartClient() => Register();
    private void Start() => Register();

    private void Register()
    {
        playerInstances[PlayerId] = this;
        if (IsOwner) Instance = this;
    }

    private void OnDestroy()
    {
        if (playerInstances.TryGetValue(PlayerId, out var registered) && ReferenceEquals(registered, this)) playerInstances.Remove(PlayerId);
        if (ReferenceEquals(Instance, this)) Instance = null;
    }
}

public class PlayerSpawner : NetworkBehaviour
{
    public FirstPersonController player;

    // Makes a new body at the given place for each life, as the game does; the body of the last life is despawned.
    public void SpawnPlayer(Vector3 position, Quaternion rotation)
    {
        if (player != null) player.Despawn();
        var body = NewBody(position, rotation);
        player = body.GetComponent<FirstPersonController>();
        player.IsOwner = IsOwner;
        var values = body.GetComponent<PlayerValues>();
        if (values != null) values.sync___set_value_playerClient(GetComponent<ClientInstance>(), true);
        if (InstanceFinder.ServerManager != null) InstanceFinder.ServerManager.Spawn(body);
    }

    // A body: a character controller, a camera at eye height with hold points, a skinned body with a head bone
    // carrying the Head_Col hit box, a body hit box, and the player components.
    private GameObject NewBody(Vector3 position, Quaternion rotation)
    {
        var client = GetComponent<ClientInstance>();
        var go = new GameObject("Player" + (client != null ? client.PlayerId : 0));
        go.transform.SetPositionAndRotation(position, rotation);
        go.AddComponent<NetworkObject>();
        var controller = go.AddComponent<CharacterController>();
        controller.height = 2f;
        controller.radius = 0.4f;
        controller.center = Vector3.up;
        var hitBox = Child(go.transform, "Body_Col", new Vector3(0f, 0.9f, 0f)).gameObject.AddComponent<BoxCollider>();
        hitBox.size = new Vector3(0.6f, 1.6f, 0.6f);
        var head = Child(Child(go.transform, "Armature", Vector3.zero), "Head", new Vector3(0f, 1.7f, 0f));
        Child(head, "Head_Col", Vector3.zero).gameObject.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.3f);
        Child(go.transform, "Body", Vector3.zero).gameObject.AddComponent<SkinnedMeshRenderer>().bones = new[] { head };
        var eye = Child(go.transform, "Camera", new Vector3(0f, 1.6f, 0f));
        eye.gameObject.AddComponent<Camera>();
        go.AddComponent<RigBuilder>();
        go.AddComponent<PlayerValues>();
        go.AddComponent<PlayerHealth>();
        var hands = go.AddComponent<PlayerPickup>();
        hands.pickupPositionRightHand = Enumerable.Range(0, 3).Select(i => Child(eye, "Right" + i, new Vector3(0.3f, -0.3f, 0.5f + 0.1f * i))).ToArray();
        hands.pickupPositionBothHand = Enumerable.Range(0, 3).Select(i => Child(eye, "Both" + i, new Vector3(0f, -0.3f, 0.5f + 0.1f * i))).ToArray();
        go.AddComponent<PlayerSetup>();
        go.AddComponent<FirstPersonController>();
        return go;
    }

    private static Transform Child(Transform parent, string name, Vector3 localPosition)
    {
        var child = new GameObject(name).transform;
        child.SetParent(parent, false);
        child.localPosition = localPosition;
        return child;
    }
}

// The body's link to the player it belongs to.
public class PlayerValues : NetworkBehaviour
{
    private ClientInstance playerClient;

    public ClientInstance sync___get_value_playerClient() => playerClient;
    public void sync___set_value_playerClient(ClientInstance value, bool asServer) => playerClient = value;
}

// Movement of the owner's body from the keys W, A, S, D and Space, through its CharacterController.
public class FirstPersonController : NetworkBehaviour
{
    private float globalAcceleration = 10f, globalDeceleration = 10f;
    private Vector3 wallPointNormal;
    public float walkSpeed = 6f, gravity = 20f, gravityMultiplier = 1f, jumpForce = 8f, movementFactor = 1f;
    public Vector3 moveDirection;
    public int maxWallJumps = 1;
    public bool CanWallJump;
    public CharacterController characterController;
    private Vector2 input;          // smoothed input, x sideways, y forward
    private Vector3 push;           // velocity from BForce, fading by pushDeceleration per second
    private float pushDeceleration;
    private int wallJumps;

    private void Awake()
    {
        characterController = GetComponent<CharacterController>();
        if (characterController == null) characterController = gameObject.AddComponent<CharacterController>();
    }

    [MethodImpl(NoInlining)]
    public override void OnStartClient()
    {
        if (!IsOwner) return;
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }

    private void Update()
    {
        if (!IsOwner) return;
        CalculateMovementInput();
        HandleMovementInput();
        if (Input.GetKeyDown(KeyCode.Space)) Jump();
        ApplyFinalMovements();
    }

    // Moves the smoothed input toward the keys held: by globalAcceleration per second while a key is held,
    // by globalDeceleration per second when released.
    [MethodImpl(NoInlining)]
    private void CalculateMovementInput()
    {
        var wanted = new Vector2((Input.GetKey(KeyCode.D) ? 1f : 0f) - (Input.GetKey(KeyCode.A) ? 1f : 0f),
                                 (Input.GetKey(KeyCode.W) ? 1f : 0f) - (Input.GetKey(KeyCode.S) ? 1f : 0f));
        if (wanted.sqrMagnitude > 1f) wanted = wanted.normalized;
        var step = (wanted.sqrMagnitude > 0f ? globalAcceleration : globalDeceleration) * Time.deltaTime;
        var gap = wanted - input;
        input = gap.magnitude <= step ? wanted : input + gap.normalized * step;
    }

    [MethodImpl(NoInlining)]
    private void HandleMovementInput()
    {
        var flat = (transform.right * input.x + transform.forward * input.y) * (walkSpeed * movementFactor);
        moveDirection = new Vector3(flat.x, moveDirection.y, flat.z);
    }

    // From the ground a jump; in the air, touching a wall, a wall jump away from it (up to maxWallJumps).
    [MethodImpl(NoInlining)]
    private void Jump()
    {
        if (characterController.isGrounded) moveDirection.y = jumpForce;
        else if (CanWallJump && wallJumps < maxWallJumps)
        {
            wallJumps++;
            CanWallJump = false;
            push += wallPointNormal * jumpForce;
            moveDirection.y = jumpForce;
        }
    }

    [MethodImpl(NoInlining)]
    private void ApplyFinalMovements()
    {
        if (characterController.isGrounded && moveDirection.y < 0f) moveDirection.y = -1f;
        else moveDirection.y -= gravity * gravityMultiplier * Time.deltaTime;
        characterController.Move((moveDirection + push) * Time.deltaTime);
        var fade = pushDeceleration * Time.deltaTime;
        push = push.magnitude <= fade ? Vector3.zero : push - push.normalized * fade;
        if (characterController.isGrounded)
        {
            wallJumps = 0;
            CanWallJump = false;
        }
    }

    [MethodImpl(NoInlining)]
    private void OnControllerColliderHit(ControllerColliderHit hit)
    {
        if (characterController.isGrounded || Mathf.Abs(hit.normal.y) > 0.3f || wallJumps >= maxWallJumps) return;
        CanWallJump = true;
        wallPointNormal = hit.normal;
    }

    // Pushes the body: `vertical` also sets the upward speed, `replace` drops the earlier pushes, the push fades by
    // `deceleration` per second, and `stopFall` cancels a fall in progress.
    public void BForce(Vector3 direction, float force, bool vertical, bool replace, float deceleration, bool stopFall)
    {
        if (stopFall && moveDirection.y < 0f) moveDirection.y = 0f;
        var velocity = direction.normalized * force;
        if (replace) push = Vector3.zero;
        push += new Vector3(velocity.x, 0f, velocity.z);
        if (vertical) moveDirection.y = velocity.y;
        pushDeceleration = deceleration;
    }

    // Moves the body at once; `keptSpeed` is the share of its speed it keeps (0 stops it).
    public void Teleport(Vector3 position, float keptSpeed)
    {
        transform.position = position;
        moveDirection *= keptSpeed;
        push *= keptSpeed;
    }
}

public class PlayerHealth : NetworkBehaviour
{
    public float health = 100f, fullHealth = 100f;
    public float lastHitTime = -1f;
    public Vector3 ragdollForce;
    private Transform killer;
    private bool isKilled;
    private PlayerValues playerValues;

    [MethodImpl(NoInlining)]
    private void Awake()
    {
        health = fullHealth;
        playerValues = GetComponent<PlayerValues>();
    }

    public float sync___get_value_health() => health;
    public void sync___set_value_health(float value, bool asServer) => health = value;

    [MethodImpl(NoInlining)]
    public void sync___set_value_killer(Transform value, bool asServer) => killer = value;

    public PlayerValues sync___get_value_playerValues() => playerValues;

    // A hit from an attacker (a player's transform, or null): teammates are spared unless friendly fire is on,
    // and the attacker is recorded as killer when the hit is lethal.
    public void TakeDamage(float amount, Transform attacker)
    {
        if (isKilled || amount <= 0f) return;
        var from = attacker != null ? attacker.GetComponentInParent<PlayerHealth>() : null;
        if (from != null && from != this && SameTeam(from) && (GameManager.Instance == null || !GameManager.Instance.friendlyFire)) return;
        if (attacker != null && health - amount <= 0f) sync___set_value_killer(attacker, true);
        RpcLogic___HitFeedbackObservers_2166136261();
        RpcLogic___RemoveHealth_431000436(amount);
    }

    private bool SameTeam(PlayerHealth other)
    {
        var mine = playerValues != null ? playerValues.sync___get_value_playerClient() : null;
        var theirs = other.playerValues != null ? other.playerValues.sync___get_value_playerClient() : null;
        var score = ScoreManager.Instance;
        return mine != null && theirs != null && score != null && score.GetTeamId(mine.PlayerId) == score.GetTeamId(theirs.PlayerId);
    }

    [MethodImpl(NoInlining)]
    public void RpcLogic___HitFeedbackObservers_2166136261() => lastHitTime = Time.time;

    [MethodImpl(NoInlining)]
    public void RpcLogic___RemoveHealth_431000436(float amount)
    {
        sync___set_value_health(health - amount, true);
        if (health > 0f || isKilled) return;
        RpcLogic___ChangeKilledState_1140765316(true);
        RpcLogic___ExplodeServer_576886416(false, false, gameObject.name,
            killer != null ? transform.position - killer.position : Vector3.zero, amount, transform.position);
    }

    [MethodImpl(NoInlining)]
    public void RpcLogic___ChangeKilledState_1140765316(bool killed)
    {
        isKilled = killed;
        if (TryGetComponent(out FirstPersonController controller)) controller.enabled = !killed;
    }

    // The death: the body drops as a ragdoll pushed along `direction` with `force`.
    [MethodImpl(NoInlining)]
    public void RpcLogic___ExplodeServer_576886416(bool headshot, bool explosion, string victimName, Vector3 direction, float force, Vector3 point)
    {
        if (health > 0f) sync___set_value_health(0f, true);
        ragdollForce = direction.sqrMagnitude > 0f ? direction.normalized * force : Vector3.zero;
    }
}

// The hands: what the right hand (or both) and the left hand hold, the hold points in front of the camera and
// the IK targets of the grips.
public class PlayerPickup : NetworkBehaviour
{
    public Transform[] pickupPositionBothHand = new Transform[0], pickupPositionRightHand = new Transform[0];
    public Transform rightIKTarget, leftIKTarget;
    private Camera cam;
    private RigBuilder RigBuilder;
    private GameObject objInHand, objInLeftHand;
    private bool hasObjectInHand, hasObjectInLeftHand;

    private void Awake()
    {
        cam = GetComponentInChildren<Camera>(true);
        RigBuilder = GetComponent<RigBuilder>();
        if (RigBuilder == null) RigBuilder = gameObject.AddComponent<RigBuilder>();
    }

    public GameObject sync___get_value_objInHand() => objInHand;
    public void sync___set_value_objInHand(GameObject value, bool asServer) => objInHand = value;
    public bool sync___get_value_hasObjectInHand() => hasObjectInHand;
    public void sync___set_value_hasObjectInHand(bool value, bool asServer) => hasObjectInHand = value;
    public void SetRightIKTarget(Transform target) => rightIKTarget = target;
    public void SetLeftIKTarget(Transform target) => leftIKTarget = target;

    // Puts the object on the holder (the camera) at the given pose; a weapon now belongs to this player.
    private void SetObjectInHandServer(GameObject obj, Vector3 position, Quaternion rotation, GameObject holder, bool rightHand)
    {
        obj.transform.SetParent(holder.transform, true);
        obj.transform.SetPositionAndRotation(position, rotation);
        if (rightHand)
        {
            objInHand = obj;
            hasObjectInHand = true;
        }
        else
        {
            objInLeftHand = obj;
            hasObjectInLeftHand = true;
        }
        if (obj.TryGetComponent(out Weapon weapon))
        {
            weapon.heldOnce = true;
            weapon.playerController = GetComponent<FirstPersonController>();
            weapon.cam = holder.GetComponent<Camera>();
        }
    }

    // Takes an object into the free right hand (both hands when the weapon needs them), else into the free left hand.
    public bool PickUp(GameObject obj)
    {
        var item = obj.GetComponent<ItemBehaviour>();
        var weapon = obj.GetComponent<Weapon>();
        var both = weapon != null && weapon.requireBothHands;
        var right = !hasObjectInHand;
        if (!right && (both || hasObjectInLeftHand || (objInHand != null && objInHand.TryGetComponent(out Weapon held) && held.requireBothHands))) return false;
        var at = (both ? pickupPositionBothHand : pickupPositionRightHand)[item != null ? item.camChildIndex : 0];
        SetObjectInHandServer(obj, at.position, at.rotation, cam.gameObject, right);
        if (item != null && right) SetRightIKTarget(item.gripRight);
        if (item != null && (both || !right)) SetLeftIKTarget(item.gripLeft);
        RigBuilder.Build();
        return true;
    }

    public void RightHandDrop()
    {
        Drop(objInHand);
        objInHand = null;
        hasObjectInHand = false;
        SetRightIKTarget(null);
    }

    public void LeftHandDrop()
    {
        Drop(objInLeftHand);
        objInLeftHand = null;
        hasObjectInLeftHand = false;
        SetLeftIKTarget(null);
    }

    private void Drop(GameObject obj)
    {
        if (obj == null) return;
        obj.transform.SetParent(null, true);
        obj.transform.position = transform.position + transform.forward;
        if (!obj.TryGetComponent(out Weapon weapon)) return;
        weapon.playerController = null;
        weapon.cam = null;
    }
}

// Hides the owner's own body parts (its skinned meshes) from the owner.
public class PlayerSetup : NetworkBehaviour
{
    private GameObject[] gameObjectsToDisableForMe;

    private void Awake() =>
        gameObjectsToDisableForMe = GetComponentsInChildren<SkinnedMeshRenderer>(true).Select(r => r.gameObject).ToArray();

    public override void OnStartClient()
    {
        foreach (var part in gameObjectsToDisableForMe)
            if (part != null && part.TryGetComponent(out SkinnedMeshRenderer renderer)) renderer.enabled = !IsOwner;
    }
}

// Chooses the map's spawn points (the duel set for two players or fewer, else the team set) and puts players on them.
public class PlayerManager : NetworkBehaviour
{
    public static PlayerManager Instance;
    private SpawnPoint[] CurrentSpawnPoints = new SpawnPoint[0], SpawnPoint1v1 = new SpawnPoint[0], SpawnPoint4v4 = new SpawnPoint[0];

    private void Awake()
    {
        Instance = this;
        if (transform.parent == null) DontDestroyOnLoad(gameObject);
    }

    [MethodImpl(NoInlining)]
    public void SetActiveSpawnPoints()
    {
        var scene = SceneManager.GetActiveScene();
        var points = FindObjectsOfType<SpawnPoint>().Where(p => p.gameObject.scene == scene).ToArray();
        SpawnPoint1v1 = points.Where(p => p.duelSet).ToArray();
        SpawnPoint4v4 = points.Where(p => p.teamSet).ToArray();
        var duel = ClientInstance.playerInstances.Count <= 2 && SpawnPoint1v1.Length > 0;
        CurrentSpawnPoints = duel || SpawnPoint4v4.Length == 0 ? SpawnPoint1v1 : SpawnPoint4v4;
    }

    // Player i (in id order) goes to spawn point i, wrapping around when there are more players than points.
    public void SpawnPlayers()
    {
        var points = CurrentSpawnPoints.Where(p => p != null).ToArray();
        if (points.Length == 0) return;
        var clients = ClientInstance.playerInstances.Values.Where(c => c != null).OrderBy(c => c.PlayerId).ToList();
        for (var i = 0; i < clients.Count; i++)
            clients[i].PlayerSpawner.SpawnPlayer(points[i % points.Length].transform.position, points[i % points.Length].transform.rotation);
    }
}

// A place players start from; the map marks it as part of its duel set, its team set, or both.
public class SpawnPoint : MonoBehaviour
{
    public bool duelSet, teamSet;
}

namespace UnityEngine.Animations.Rigging
{
    // Stand-in for the animation rigging builder: Build rebuilds the rig (counted in `builds`) while enabled.
    public class RigBuilder : MonoBehaviour
    {
        public int builds;

        public bool Build()
        {
            if (!enabled) return false;
            builds++;
            return true;
        }
    }
}
