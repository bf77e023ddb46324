/*
 * One spawn spot as JaldaTor.spawns.txt keeps it: where it came from, its position and its yaw.
 */
using UnityEngine;

namespace JaldaTor.Players;

public class SavedSpawn
{
    public SpawnOrigin Origin;
    public Vector3 Position;
    public float Angle;
}
