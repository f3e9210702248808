// Stand-in for the Unity engine's physics (a plain stand-in of the engine, see README). Rigidbodies keep
// their state on their transform; Physics.Simulate moves the non-kinematic ones by their velocity (and
// gravity where they use it) and applies MovePosition/MoveRotation. Queries are answered from the world
// bounds of the scene's sphere, capsule and box colliders. There is no collision response and no joint
// solving: joints hold what is set on them.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ConfigurableJointMotion { Locked, Limited, Free }
    public enum JointProjectionMode { None, PositionAndRotation }
    public enum PhysicMaterialCombine { Average, Minimum, Multiply, Maximum }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public Vector3 angularVelocity;
        public float mass = 1f;
        /// <summary>
        /// drag is stored but Step never applies it, while Unity slows the body by it every physics
        /// step.
        /// </summary>
        public float drag;
        public bool useGravity = true;
        public bool isKinematic;
        public bool freezeRotation;
        public RigidbodyInterpolation interpolation;
        public int solverIterations = 6;
        public int solverVelocityIterations = 1;
        private Vector3? movingTo;
        private Quaternion? turningTo;

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// Taken as the transform's position, whereas Unity by default computes the centre of mass
        /// from the attached colliders, so AddForceAtPosition and GetPointVelocity work about the
        /// pivot here.
        /// </summary>
        public Vector3 worldCenterOfMass => transform.position;

        public void MovePosition(Vector3 p) { movingTo = p; }
        public void MoveRotation(Quaternion r) { turningTo = r; }

        public void AddForce(Vector3 force, ForceMode mode) { velocity += Change(force, mode); }

        public void AddForceAtPosition(Vector3 force, Vector3 point, ForceMode mode)
        {
            velocity += Change(force, mode);
            if (!freezeRotation) angularVelocity += Change(Vector3.Cross(point - worldCenterOfMass, force), mode);
        }

        public void AddTorque(Vector3 torque, ForceMode mode)
        {
            // Torque goes through Change and so is divided by mass, where Unity divides it by the
            // inertia tensor.
            if (!freezeRotation) angularVelocity += Change(torque, mode);
        }

        private Vector3 Change(Vector3 push, ForceMode mode)
        {
            switch (mode)
            {
                case ForceMode.Force: return push / mass * Time.fixedDeltaTime;
                case ForceMode.Acceleration: return push * Time.fixedDeltaTime;
                case ForceMode.Impulse: return push / mass;
                default: return push;
            }
        }

        public Vector3 GetPointVelocity(Vector3 point) => velocity + Vector3.Cross(angularVelocity, point - worldCenterOfMass);

        public Vector3 ClosestPointOnBounds(Vector3 point)
        {
            Bounds? all = null;
            foreach (Collider c in Physics.Colliders(false))
            {
                if (c.attachedRigidbody != this) continue;
                Bounds b = c.bounds;
                if (all == null) all = b;
                else { b.Encapsulate(all.Value); all = b; }
            }
            return all == null ? position : all.Value.ClosestPoint(point);
        }

        internal void Step(float dt)
        {
            if (movingTo != null) position = movingTo.Value;
            if (turningTo != null) rotation = turningTo.Value;
            movingTo = null;
            turningTo = null;
            if (isKinematic) return;
            if (useGravity) velocity += Physics.gravity * dt;
            position += velocity * dt;
            if (!freezeRotation && angularVelocity.sqrMagnitude > 1e-8f)
                rotation = Quaternion.AngleAxis(angularVelocity.magnitude * dt * Mathf.Rad2Deg, angularVelocity) * rotation;
        }
    }

    public class PhysicMaterial : Object
    {
        public float dynamicFriction, staticFriction, bounciness;
        public PhysicMaterialCombine frictionCombine;

        public PhysicMaterial(string name) { this.name = name; }
    }

    public abstract class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public PhysicMaterial sharedMaterial;

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        // The box in the world that holds the collider.
        public abstract Bounds bounds { get; }

        internal float Scale
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
            }
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;

        public override Bounds bounds
        {
            get
            {
                Vector3 c = transform.TransformPoint(center), r = Vector3.one * (radius * Scale);
                return new Bounds(c - r, c + r);
            }
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        public int direction = 1;   // 0 x, 1 y, 2 z

        public override Bounds bounds
        {
            get
            {
                Vector3 axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
                Vector3 half = axis * Mathf.Max(height * 0.5f - radius, 0f);
                Vector3 a = transform.TransformPoint(center + half), b = transform.TransformPoint(center - half);
                Vector3 r = Vector3.one * (radius * Scale);
                return new Bounds(Vector3.Min(a, b) - r, Vector3.Max(a, b) + r);
            }
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        public override Bounds bounds
        {
            get
            {
                Bounds all = new Bounds(Vector3.one * float.MaxValue, Vector3.one * float.MinValue);
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = center + Vector3.Scale(size * 0.5f,
                        new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                    Vector3 p = transform.TransformPoint(corner);
                    all.Encapsulate(new Bounds(p, p));
                }
                return all;
            }
        }
    }

    public struct RaycastHit
    {
        public Collider collider;
        public float distance;
        public Vector3 point;
        public Vector3 normal;
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody;
        public Vector3 anchor, connectedAnchor;
        public bool autoConfigureConnectedAnchor = true;
        public bool enableCollision;
        public float breakForce = float.PositiveInfinity, breakTorque = float.PositiveInfinity;
        public float massScale = 1f, connectedMassScale = 1f;
    }

    public struct JointDrive
    {
        public float positionSpring, positionDamper, maximumForce;
    }

    public class ConfigurableJoint : Joint
    {
        public ConfigurableJointMotion xMotion, yMotion, zMotion, angularXMotion, angularYMotion, angularZMotion;
        public JointDrive xDrive, yDrive, zDrive;
        public JointProjectionMode projectionMode;
        public float projectionDistance = 0.1f, projectionAngle = 180f;
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);

        // One physics step: what the host's loop calls after FixedUpdate.
        public static void Simulate(float step)
        {
            foreach (Rigidbody body in Object.FindObjectsOfType<Rigidbody>()) body.Step(step);
        }

        internal static IEnumerable<Collider> Colliders(bool skipTriggers)
        {
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
                if (c.enabled && !(skipTriggers && c.isTrigger)) yield return c;
        }

        private static bool Skip(QueryTriggerInteraction triggers) => triggers == QueryTriggerInteraction.Ignore;

        // Where a ray first enters a box grown by a radius, with the face's normal; a ray that starts inside meets nothing.
        private static bool Enter(Bounds box, float grow, Vector3 origin, Vector3 direction, float maxDistance, out float at, out Vector3 normal)
        {
            Vector3 min = box.min - Vector3.one * grow, max = box.max + Vector3.one * grow;
            at = 0f;
            normal = Vector3.zero;
            float near = float.MinValue, far = float.MaxValue;
            bool inside = true;
            for (int axis = 0; axis < 3; axis++)
            {
                float o = Get(origin, axis), d = Get(direction, axis), lo = Get(min, axis), hi = Get(max, axis);
                if (o < lo || o > hi) inside = false;
                if (Mathf.Abs(d) < 1e-9f)
                {
                    if (o < lo || o > hi) return false;
                    continue;
                }
                float t1 = (lo - o) / d, t2 = (hi - o) / d;
                float enter = Mathf.Min(t1, t2), leave = Mathf.Max(t1, t2);
                if (enter > near)
                {
                    near = enter;
                    normal = Vector3.zero;
                    Set(ref normal, axis, d > 0f ? -1f : 1f);
                }
                far = Mathf.Min(far, leave);
            }
            if (inside || near > far || near < 0f || near > maxDistance) return false;
            at = near;
            return true;
        }

        private static float Get(Vector3 v, int axis) => axis == 0 ? v.x : axis == 1 ? v.y : v.z;

        private static void Set(ref Vector3 v, int axis, float value)
        {
            if (axis == 0) v.x = value; else if (axis == 1) v.y = value; else v.z = value;
        }

        /// <summary>
        /// No query here reads layerMask, so colliders on every layer are found, while Unity
        /// reports only colliders whose layer is in the mask.
        /// </summary>
        private static List<RaycastHit> Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, QueryTriggerInteraction triggers)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            direction = direction.normalized;
            foreach (Collider c in Colliders(Skip(triggers)))
            {
                Bounds box = c.bounds;
                if (!Enter(box, radius, origin, direction, maxDistance, out float at, out Vector3 normal)) continue;
                Vector3 centre = origin + direction * at;
                hits.Add(new RaycastHit { collider = c, distance = at, normal = normal, point = box.ClosestPoint(centre) });
            }
            return hits;
        }

        private static bool Nearest(List<RaycastHit> hits, out RaycastHit hit)
        {
            hit = default;
            foreach (RaycastHit h in hits)
                if (hit.collider == null || h.distance < hit.distance) hit = h;
            return hit.collider != null;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
            => Cast(origin, 0f, direction, maxDistance, triggers).ToArray();

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
            => Cast(origin, 0f, direction, maxDistance, triggers).Count > 0;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
            => Nearest(Cast(origin, 0f, direction, maxDistance, triggers), out hit);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
            => Nearest(Cast(origin, radius, direction, maxDistance, triggers), out hit);

        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction triggers)
        {
            foreach (Collider c in Colliders(Skip(triggers)))
                if ((c.bounds.ClosestPoint(position) - position).sqrMagnitude <= radius * radius) return true;
            return false;
        }

        // Every collider, triggers included, within the radius of the segment from a to b.
        public static Collider[] OverlapCapsule(Vector3 a, Vector3 b, float radius)
        {
            List<Collider> found = new List<Collider>();
            foreach (Collider c in Colliders(false))
            {
                Bounds box = c.bounds;
                // The distance to a box along a segment is convex, so a narrowing search finds its least.
                float lo = 0f, hi = 1f;
                for (int i = 0; i < 40; i++)
                {
                    float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                    if (Gap(box, Vector3.Lerp(a, b, m1)) <= Gap(box, Vector3.Lerp(a, b, m2))) hi = m2;
                    else lo = m1;
                }
                if (Gap(box, Vector3.Lerp(a, b, (lo + hi) * 0.5f)) <= radius) found.Add(c);
            }
            return found.ToArray();
        }

        private static float Gap(Bounds box, Vector3 p) => (box.ClosestPoint(p) - p).magnitude;
    }
}
