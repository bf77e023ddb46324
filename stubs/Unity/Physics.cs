// Stand-in for Unity's physics queries (Collider, BoxCollider, CharacterController, Physics, RaycastHit): plain
// working replacement written from the plug-in's calls, not Unity's code. Queries are answered from the enabled
// colliders on active objects: box colliders as oriented boxes, character controllers as upright boxes around
// their capsule. Layers and masks as in Unity: a collider counts when bit `layer` of the mask is set.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider != null ? collider.transform : null;
    }

    public class ControllerColliderHit
    {
        public CharacterController controller;
        public Collider collider;
        public Vector3 point, normal, moveDirection;
        public float moveLength;
    }

    public abstract class Collider : Component
    {
        public bool enabled = true, isTrigger;

        // The collider as an oriented box: world centre, rotation and half extents.
        internal abstract void Box(out Vector3 center, out Quaternion rotation, out Vector3 half);

        internal bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Box(out var c, out var r, out var h);
            var inv = Quaternion.Inverse(r);
            Vector3 o = inv * (origin - c), d = inv * direction;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            var axis = -1;
            var sign = 0f;
            for (var i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < -h[i] || o[i] > h[i]) return false;
                    continue;
                }
                float t1 = (-h[i] - o[i]) / d[i], t2 = (h[i] - o[i]) / d[i];
                var s = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); s = 1f; }
                if (t1 > near) { near = t1; axis = i; sign = s; }
                if (t2 < far) far = t2;
                if (near > far) return false;
            }
            // A ray starting inside a collider does not hit it, as in Unity.
            if (near < 0f || near > maxDistance || axis < 0) return false;
            var n = Vector3.zero;
            n[axis] = sign;
            hit = new RaycastHit { point = origin + direction * near, normal = (r * n).normalized, distance = near, collider = this };
            return true;
        }

        internal float Distance(Vector3 point)
        {
            Box(out var c, out var r, out var h);
            var p = Quaternion.Inverse(r) * (point - c);
            var q = new Vector3(Mathf.Clamp(p.x, -h.x, h.x), Mathf.Clamp(p.y, -h.y, h.y), Mathf.Clamp(p.z, -h.z, h.z));
            return (p - q).magnitude;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;

        internal override void Box(out Vector3 c, out Quaternion r, out Vector3 h)
        {
            c = transform.TransformPoint(center);
            r = transform.rotation;
            var s = Vector3.Scale(size * 0.5f, transform.lossyScale);
            h = new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
        }
    }

    // Moves its object with collisions: against the walls ahead, onto the ground below, under the ceiling above.
    public class CharacterController : Collider
    {
        public float height = 2f, radius = 0.5f, skinWidth = 0.08f;
        /// <summary>
        /// velocity is a public field here, so callers can overwrite it, while Unity's
        /// CharacterController.velocity is read-only; Move sets it from the actual displacement
        /// divided by Time.deltaTime.
        /// </summary>
        public Vector3 center, velocity;
        public bool isGrounded { get; private set; }

        internal override void Box(out Vector3 c, out Quaternion r, out Vector3 h)
        {
            c = transform.TransformPoint(center);
            r = Quaternion.identity;
            h = new Vector3(radius, Mathf.Max(height / 2f, radius), radius);
        }

        /// <summary>
        /// Unity's Move returns CollisionFlags and applies slopeLimit and stepOffset; this one
        /// returns nothing and has neither setting.
        /// </summary>
        public void Move(Vector3 motion)
        {
            var start = transform.position;
            var hits = new List<RaycastHit>();
            var flat = new Vector3(motion.x, 0f, motion.z);
            var mid = transform.TransformPoint(center);
            if (flat.sqrMagnitude > 0f)
            {
                var length = flat.magnitude;
                if (Cast(mid, flat / length, length + radius, out var wall))
                {
                    hits.Add(wall);
                    flat = flat / length * Mathf.Max(0f, wall.distance - radius);
                }
                transform.position += flat;
                mid += flat;
            }
            var half = Mathf.Max(height / 2f, radius);
            var grounded = false;
            if (motion.y <= 0f)
            {
                if (Cast(mid, Vector3.down, half - motion.y + skinWidth, out var ground))
                {
                    hits.Add(ground);
                    grounded = true;
                    var drop = Mathf.Max(0f, ground.distance - half);
                    transform.position += Vector3.down * Mathf.Min(drop, -motion.y);
                }
                else transform.position += Vector3.up * motion.y;
            }
            else
            {
                var rise = motion.y;
                if (Cast(mid, Vector3.up, half + rise, out var ceiling))
                {
                    hits.Add(ceiling);
                    rise = Mathf.Max(0f, ceiling.distance - half);
                }
                transform.position += Vector3.up * rise;
            }
            isGrounded = grounded;
            velocity = Time.deltaTime > 0f ? (transform.position - start) / Time.deltaTime : Vector3.zero;
            foreach (var h in hits)
            {
                var report = new ControllerColliderHit
                {
                    controller = this, collider = h.collider, point = h.point, normal = h.normal,
                    moveDirection = motion.normalized, moveLength = motion.magnitude
                };
                foreach (var b in GetComponents<MonoBehaviour>().Where(b => b.isActiveAndEnabled))
                    Host.Send(b, "OnControllerColliderHit", report);
            }
        }

        private bool Cast(Vector3 from, Vector3 direction, float distance, out RaycastHit hit)
        {
            var me = transform;
            hit = Physics.All(from, direction, distance, -1, QueryTriggerInteraction.Ignore)
                .Where(h => !h.collider.transform.IsChildOf(me)).OrderBy(h => h.distance).FirstOrDefault();
            return hit.collider != null;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5, AllLayers = -1;

        /// <summary>
        /// UseGlobal is treated like Ignore, so triggers count only when Collide is passed. In
        /// Unity, UseGlobal follows Physics.queriesHitTriggers, which is true by default, so there
        /// the default Raycast and overlap calls do hit triggers.
        /// </summary>
        private static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction triggers) =>
            Object.FindObjectsOfType<Collider>().Where(c => c.enabled && (mask & (1 << c.gameObject.layer)) != 0
                                                            && (!c.isTrigger || triggers == QueryTriggerInteraction.Collide));

        internal static IEnumerable<RaycastHit> All(Vector3 origin, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction triggers)
        {
            direction = direction.normalized;
            foreach (var c in Colliders(mask, triggers))
                if (c.Raycast(origin, direction, maxDistance, out var hit)) yield return hit;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = All(origin, direction, maxDistance, layerMask, queryTriggerInteraction).OrderBy(h => h.distance).FirstOrDefault();
            return hitInfo.collider != null;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, (end - start).magnitude, layerMask, queryTriggerInteraction);

        // The capsule as spheres along its axis, no further apart than half the radius.
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var steps = Mathf.Max(1, Mathf.CeilToInt((point1 - point0).magnitude / Mathf.Max(radius * 0.5f, 0.01f)));
            return Colliders(layerMask, queryTriggerInteraction)
                .Where(c => Enumerable.Range(0, steps + 1).Any(i => c.Distance(Vector3.Lerp(point0, point1, i / (float)steps)) <= radius))
                .ToArray();
        }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            OverlapCapsule(start, end, radius, layerMask, queryTriggerInteraction).Length > 0;

        // Queries here always read the transforms as they are.
        public static void SyncTransforms() { }
    }
}
