/*
 * Adds spawn points on the host when the lobby needs more than the game's current list holds, by
 * patching PlayerManager.SetActiveSpawnPoints and appending extra points to that list. LoadExtra
 * runs once per loaded scene. It rebuilds Extra from saved spots that still have floor, and while
 * there are fewer than eight, FindMore adds the map's other set and then spots found by walking
 * out from those already taken. Every extra point keeps its origin, and Move lets the host
 * reposition one, which marks it placed and saves the scene's list. Prepared and PreparedScene
 * record the last list handed to the game and its scene.
 */
using System.Collections.Generic;
using System.Linq;
using FishNet;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace JaldaTor.Players;

/// <summary>
/// Fills a map out to eight spawn points when the lobby has more players than the
/// game's list holds, and lets the host place them.
///
/// Saved spots come first, then the map's other set, then spots walked out from the
/// ones already there, each far enough from all the others. A spot the host places is
/// saved and handed out from then on; a saved spot with no floor under it any more is
/// skipped.
/// </summary>
internal static class ExtraSpawns
{
    /// <summary>A worked out spot has to be this far from every place already there.</summary>
    private const float MinDistance = 3f;

    /// <summary>
    /// Steps per direction in WalkFrom. Each step moves at most one unit ahead, so a walk reaches
    /// about 14 units out.
    /// </summary>
    private const int WalkDistance = 14;

    /// <summary>
    /// Pairs an extra point with how it was made. Move can change Origin to Placed.
    /// </summary>
    private class Added
    {
        public SpawnPoint Point;
        public SpawnOrigin Origin;
    }

    /// <summary>
    /// Extra points for the current scene only. LoadExtra clears it when the scene handle changes.
    /// </summary>
    private static readonly List<Added> Extra = new List<Added>();

    /// <summary>
    /// Handle of the scene Extra was built for. Every load gets a new handle, so reloading the same
    /// map builds the list again.
    /// </summary>
    private static int _scene;
    private static bool Simulating => false;

    /// <summary>The spawn points last handed to the game, extra ones included.</summary>
    public static SpawnPoint[] Prepared { get; private set; } = new SpawnPoint[0];

    /// <summary>The scene <see cref="Prepared"/> was worked out on.</summary>
    public static int PreparedScene { get; private set; }

    /// <summary>How the given spawn point was made.</summary>
    public static SpawnOrigin OriginOf(SpawnPoint point)
        => Extra.FirstOrDefault(a => a.Point == point)?.Origin ?? SpawnOrigin.Map;

    /// <summary>
    /// Places an extra spawn point where it is given and remembers where that was,
    /// so it is handed out from now on instead of being worked out again.
    /// Returns false for points the map already has.
    /// </summary>
    public static bool Move(SpawnPoint point, Vector3 position, float angle)
    {
        var added = Extra.FirstOrDefault(a => a.Point == point);
        // Points not in Extra, such as the map's own, are never moved or saved.
        if (added == null || point == null) return false;

        point.transform.SetPositionAndRotation(position, Quaternion.Euler(0f, angle, 0f));
        added.Origin = SpawnOrigin.Placed;
        Save();
        return true;
    }

    /// <summary>
    /// Destroyed points are left out. Each remaining point stores its position, yaw and origin
    /// under the active scene's name.
    /// </summary>
    private static void Save() => SpawnList.Set(SceneManager.GetActiveScene().name,
        Extra.Where(a => a.Point != null)
             .Select(a => new SavedSpawn
             {
                 Origin = a.Origin,
                 Position = a.Point.transform.position,
                 Angle = a.Point.transform.eulerAngles.y
             }).ToList());

    /// <summary>
    /// Once per scene: the saved spots are used where there is still floor, and if that
    /// leaves fewer than eight, more are worked out, which are saved when nothing was
    /// saved before.
    /// </summary>
    private static void LoadExtra(SpawnPoint[] own, SpawnPoint[] otherSet)
    {
        var scene = SceneManager.GetActiveScene();
        if (scene.handle == _scene) return;
        _scene = scene.handle;
        Extra.Clear();
        // Makes the raycasts below see transforms moved since the last physics step.
        Physics.SyncTransforms();

        var saved = SpawnList.Get(scene.name);
        foreach (var spot in saved ?? new List<SavedSpawn>())
        {
            // The ray starts half a unit above the spot and reaches 2 units down, so floor up to
            // 1.5 units below counts. Triggers and layer 2 are ignored.
            if (!Physics.Raycast(spot.Position + Vector3.up * 0.5f, Vector3.down, out _, 2f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            {
                Plugin.Log.LogWarning(scene.name + ": the saved spawn point at " + spot.Position + " has no floor any more, using another for now.");
                continue;
            }
            Create(spot.Position, spot.Angle, spot.Origin);
        }

        // Four own points plus three saved spots with floor make 7, so one more is found.
        if (own.Length + Extra.Count < 8)
        {
            FindMore(own, otherSet, 8);
            // Only a scene with no saved list gets saved here, so a saved list missing a floorless
            // spot stays as it was rather than taking the replacements.
            if (saved == null) Save();
        }
        Plugin.Log.LogInfo("Spawn points on " + scene.name + ": " + own.Length + " from the map, "
            + Extra.Count + " added (" + (saved != null ? "from the list" : "worked out and saved") + ")");
    }

    private static void FindMore(SpawnPoint[] current, IEnumerable<SpawnPoint> fromMap, int needed)
    {
        // taken includes the current points, so needed is a total, not a count to add.
        var taken = current.Concat(Extra.Select(a => a.Point)).Select(p => p.transform.position).ToList();
        // Clearance is the distance to the nearest taken spot.
        float Clearance(Vector3 spot) => taken.Min(t => Vector3.Distance(t, spot));

        // The map's own points come first, where there is room for them
        foreach (var point in fromMap)
        {
            if (taken.Count >= needed || !point.gameObject.activeInHierarchy) continue;
            if (Clearance(point.transform.position) < MinDistance) continue;

            Create(point.transform.position, point.transform.eulerAngles.y, SpawnOrigin.OtherSet);
            taken.Add(point.transform.position);
        }

        // Then from wherever can be walked to from one that is already there
        if (taken.Count < needed)
        {
            // Average of the current points' positions; every walked-out spot is turned to face
            // it.
            var centre = current.Aggregate(Vector3.zero, (sum, p) => sum + p.transform.position) / current.Length;
            // The frontier is built once, from the spots taken so far; spots added later start no
            // walks of their own.
            var frontier = taken.SelectMany(WalkFrom).ToList();

            while (taken.Count < needed && frontier.Count > 0)
            {
                // Each pass takes the candidate farthest from everything taken. Once taken, its
                // clearance is 0, so it is not picked again.
                var spot = frontier.OrderByDescending(Clearance).First();
                // If even the farthest candidate is too close, none can do better, so the search
                // stops.
                if (Clearance(spot) < MinDistance) break;

                var towards = centre - spot;
                // Lifted 0.2 units. Atan2(x, z) gives the yaw with 0 along +Z, so a direction of
                // (1, 0, 0) gives 90 degrees, facing +X.
                Create(spot + Vector3.up * 0.2f, Mathf.Atan2(towards.x, towards.z) * Mathf.Rad2Deg, SpawnOrigin.New);
                taken.Add(spot);
            }
        }
    }

    // =============================================== Walking out from a point

    private static IEnumerable<Vector3> WalkFrom(Vector3 start)
    {
        // Eighteen directions, 20 degrees apart. Every step's ground point is yielded, so each
        // direction adds up to 14 candidates.
        for (int angle = 0; angle < 360; angle += 20)
        {
            var direction = Quaternion.Euler(0f, angle, 0f) * Vector3.forward;
            var position = start;

            for (int step = 0; step < WalkDistance; step++)
            {
                // Checks run from 1.2 units above the ground, so low steps do not block the line
                // ahead.
                var eyes = position + Vector3.up * 1.2f;
                var ahead = eyes + direction;
                if (Blocked(eyes, ahead)) break;

                // Only ever onto something that can be walked on
                if (!Physics.Raycast(ahead, Vector3.down, out var down, 1.9f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) break;
                // Casting down from eye height for 1.9 units finds ground from 1.2 above to 0.7
                // below the current step. A normal with y under 0.75 is a slope steeper than about
                // 41 degrees.
                if (down.normal.y < 0.75f) break;
                if (down.collider.CompareTag("MovingObject")) break;
                if (!HasRoom(down.point)) break;

                // The next step starts from the ground just found, so walks follow stairs and
                // slopes.
                position = down.point;
                yield return position;
            }
        }
    }

    /// <summary>
    /// Any non-trigger collider outside layer 2 between the two points blocks the step.
    /// </summary>
    private static bool Blocked(Vector3 from, Vector3 to) => Physics.Linecast(from, to, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);

    /// <summary>
    /// Room for a standing player, with no kill, damage or teleport zone close by.
    /// </summary>
    private static bool HasRoom(Vector3 ground)
    {
        // The capsule runs from 0.25 to 2.2 units above the ground with radius 0.5, so the solid
        // check stays clear of the floor just hit.
        var feet = ground + Vector3.up * 0.75f;
        var head = ground + Vector3.up * 1.7f;

        if (Physics.CheckCapsule(feet, head, 0.5f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) return false;
        // A wider radius over every layer, with triggers included, so tagged trigger zones are
        // found too.
        return !Physics.OverlapCapsule(feet, head, 0.8f, Physics.AllLayers, QueryTriggerInteraction.Collide)
            .Any(c => c.CompareTag("Killz") || c.CompareTag("DamageZone") || c.CompareTag("Teleport"));
    }

    // =============================================== Making the spawn points

    private static void Create(Vector3 position, float angle, SpawnOrigin origin)
    {
        // Rotated about Y only. The object is made in the active scene.
        var point = new GameObject("JaldaTorSpawnPoint").AddComponent<SpawnPoint>();
        point.transform.SetPositionAndRotation(position, Quaternion.Euler(0f, angle, 0f));
        Extra.Add(new Added { Point = point, Origin = origin });
    }

    /// <summary>
    /// Called after the game's own list is chosen, before any player is sent to one.
    /// Only ever on the host.
    /// </summary>
    [HarmonyPatch(typeof(PlayerManager), nameof(PlayerManager.SetActiveSpawnPoints))]
    private static class SpawnPointsPatch
    {
        /// <summary>
        /// Harmony fills the ___ parameters from PlayerManager's fields of the same names, and
        /// assigning ___CurrentSpawnPoints replaces the game's list.
        /// </summary>
        private static void Postfix(ref SpawnPoint[] ___CurrentSpawnPoints, SpawnPoint[] ___SpawnPoint1v1, SpawnPoint[] ___SpawnPoint4v4)
        {
            if (!InstanceFinder.IsServer || SteamLobby.Instance == null || SceneManager.GetActiveScene().name == "MainMenu") return;

            // A list still pointing at last scene's map is left alone, since filling
            // that out would put the new one's spawn points into a dead scene
            if (___CurrentSpawnPoints.Any(p => p == null || p.gameObject.scene != SceneManager.GetActiveScene())) return;

            // Number of players in the Steam lobby.
            var players = SteamLobby.Instance.players.Count;
            if (Simulating)
            {
                // Filled out to eight from the map's own four-a-side set
                players = 8;
                if (___SpawnPoint4v4.Length != 0) ___CurrentSpawnPoints = ___SpawnPoint4v4;
            }
            else if (players > 2) players = Mathf.Max(players, MorePlayers.HighestSlot());
            // With more than two players, the count is first raised to MorePlayers.HighestSlot()
            // when that is larger. Only a non-empty list shorter than the count is extended, so 6
            // players on a 4-point list get up to 4 extra points appended.
            if (___CurrentSpawnPoints.Length != 0 && ___CurrentSpawnPoints.Length < players)
            {
                // The map's larger set counts as its own, the duel set as the other
                LoadExtra(___SpawnPoint4v4.Length != 0 ? ___SpawnPoint4v4 : ___SpawnPoint1v1, ___SpawnPoint1v1);
                // Destroyed extra points are left out of the list.
                ___CurrentSpawnPoints = ___CurrentSpawnPoints.Concat(Extra.Where(a => a.Point != null).Select(a => a.Point)).ToArray();
            }

            if (___CurrentSpawnPoints.Length != 0)
            {
                // Recorded whenever the list is non-empty, whether it was extended or not.
                Prepared = ___CurrentSpawnPoints;
                PreparedScene = SceneManager.GetActiveScene().handle;
            }
        }
    }
}
