using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValvaRel.Tools;

/// <summary>
/// Keeps pieces that are joined together firm with each other.
///
/// The load is spread by mass rather than wound tighter: a joint is kept whatever it is set to, and its mass scales are shared over what
/// it connects, each piece scaled by its share of the heaviest piece in its group. Masses can change between physics steps, so the
/// balance is rebuilt every physics step.
/// </summary>
public static class JointFirm
{
    /// <summary>Most a joint's mass scale is lowered by: no piece is scaled below 1/MostBoost.</summary>
    private const float MostBoost = 500f;

    private static readonly List<Firm> joints = new List<Firm>();
    private static bool hooked;

    private class Firm
    {
        public ConfigurableJoint joint;
        public Rigidbody body;
    }

    /// <summary>Remembers a joint between two pieces being joined, until the level is unloaded or the joint is gone.</summary>
    public static void Add(ConfigurableJoint joint, bool project = true)
    {
        if (joint == null)
        {
            return;
        }

        if (!hooked)
        {
            hooked = true;
            // The handler is added once only, however many joints are added.
            BoneLib.Hooking.OnLevelUnloaded += () => joints.Clear();
        }

        var body = joint.GetComponent<Rigidbody>();
        if (body == null)
        {
            return;
        }

        if (project)
        {
            // A joint with no projection yet is given tight defaults before the clamps, so it does
            // not keep Unity's wider ones.
            if (joint.projectionMode == JointProjectionMode.None)
            {
                joint.projectionDistance = 0.005f;
                joint.projectionAngle = 1f;
            }

            joint.projectionMode = JointProjectionMode.PositionAndRotation;
            // Projection snaps pieces back once they drift past 1 to 10 mm or 0.5 to 2 degrees,
            // which keeps long chains from visibly pulling apart.
            joint.projectionDistance = Mathf.Clamp(joint.projectionDistance, 0.001f, 0.01f);
            joint.projectionAngle = Mathf.Clamp(joint.projectionAngle, 0.5f, 2f);
        }

        Thorough(body);
        Thorough(joint.connectedBody);

        joints.Add(new Firm { joint = joint, body = body });
        // Balanced straight away so the new joint has its mass scales before the next physics
        // step.
        Balance();
    }

    /// <summary>How much a joint boosts its own body: the inverse of its mass scale, or 1 without one.</summary>
    public static float Boost(ConfigurableJoint joint)
    {
        return joint != null && joint.massScale > 0f ? 1f / joint.massScale : 1f;
    }

    private static void Thorough(Rigidbody body)
    {
        if (body == null)
        {
            return;
        }

        // what lets a long run of joints still stand up to one another; never lowering what was asked for
        if (body.solverIterations < 30)
        {
            body.solverIterations = 30;
        }

        if (body.solverVelocityIterations < 10)
        {
            body.solverVelocityIterations = 10;
        }
    }

    /// <summary>Drops joints that are gone and rebuilds the balance, once every physics step.</summary>
    public static void FixedUpdate()
    {
        // Walked backwards so that RemoveAt does not skip the entry after one that is removed.
        for (var i = joints.Count - 1; i >= 0; i--)
        {
            var firm = joints[i];
            if (firm.joint == null || firm.body == null)
            {
                joints.RemoveAt(i);
            }
        }

        if (joints.Count > 0)
        {
            Balance();
        }
    }

    private static bool Moving(Rigidbody body)
    {
        return body != null && !body.isKinematic;
    }

    private static readonly Dictionary<int, int> group = new Dictionary<int, int>();
    private static readonly Dictionary<int, float> heaviest = new Dictionary<int, float>();

    private static int Root(int id)
    {
        // Roots are not compressed as they are found; the groups are rebuilt from nothing every
        // step, so chains stay short.
        while (group.TryGetValue(id, out int parent) && parent != id)
        {
            id = parent;
        }

        return id;
    }

    private static void Join(int a, int b)
    {
        if (!group.ContainsKey(a))
        {
            group[a] = a;
        }

        if (!group.ContainsKey(b))
        {
            group[b] = b;
        }

        var rootA = Root(a);
        var rootB = Root(b);
        if (rootA != rootB)
        {
            group[rootA] = rootB;
        }
    }

    private static void Balance()
    {
        group.Clear();
        heaviest.Clear();

        foreach (var firm in joints)
        {
            if (firm.joint == null || !Moving(firm.body))
            {
                continue;
            }

            var a = firm.body.GetInstanceID();
            var other = firm.joint.connectedBody;
            if (Moving(other))
            {
                Join(a, other.GetInstanceID());
            }
            else if (!group.ContainsKey(a))
            {
                group[a] = a;
            }
        }

        foreach (var firm in joints)
        {
            if (firm.joint == null || !Moving(firm.body))
            {
                continue;
            }

            Weigh(firm.body);
            if (Moving(firm.joint.connectedBody))
            {
                Weigh(firm.joint.connectedBody);
            }
        }

        foreach (var firm in joints)
        {
            var joint = firm.joint;
            if (joint == null)
            {
                continue;
            }

            var other = joint.connectedBody;
            float scaleA = 1f;
            float scaleB = 1f;
            if (Moving(firm.body) && Moving(other))
            {
                // Both ends are moving, so Join put them in the same group and Weigh gave that
                // group a heaviest entry.
                var most = heaviest[Root(firm.body.GetInstanceID())];
                scaleA = Scale(firm.body.mass, most);
                scaleB = Scale(other.mass, most);
            }

            // A mass scale is written only when it moves by more than 1%, so the joint is not
            // touched every step for changes too small to matter.
            if (Mathf.Abs(joint.massScale - scaleA) > scaleA * 0.01f)
            {
                joint.massScale = scaleA;
            }

            if (Mathf.Abs(joint.connectedMassScale - scaleB) > scaleB * 0.01f)
            {
                joint.connectedMassScale = scaleB;
            }
        }
    }

    private static void Weigh(Rigidbody body)
    {
        var root = Root(body.GetInstanceID());
        if (!heaviest.TryGetValue(root, out float most) || body.mass > most)
        {
            heaviest[root] = body.mass;
        }
    }

    /// <summary>A piece's mass scale among the ones it is joined to, as its share of the heaviest: the heaviest keeps 1, lighter ones go down to no less than 1/MostBoost.</summary>
    private static float Scale(float mass, float most)
    {
        if (mass <= 0f || most <= mass)
        {
            return 1f;
        }

        // Example: a 2 kg board in a group whose heaviest piece is 40 kg gets 0.05; a 0.01 kg
        // piece is held at 0.002 rather than 0.00025.
        return Mathf.Max(mass / most, 1f / MostBoost);
    }

    /// <summary>A direction square to an axis.</summary>
    public static Vector3 Square(Vector3 axis)
    {
        // Up is swapped for forward when the axis is nearly vertical, so the cross product never
        // comes out near zero.
        var pick = Mathf.Abs(Vector3.Dot(axis.normalized, Vector3.up)) < 0.9f ? Vector3.up : Vector3.forward;
        return Vector3.Cross(Vector3.Cross(axis, pick), axis).normalized;
    }

    /// <summary>The part of a rotation that is about an axis (the twist of a swing-twist decomposition), or identity when there is none.</summary>
    public static Quaternion Twist(Quaternion rotation, Vector3 axis)
    {
        var v = Vector3.Project(new Vector3(rotation.x, rotation.y, rotation.z), axis);
        var q = new Quaternion(v.x, v.y, v.z, rotation.w);
        var magnitude = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
        // When the axis is square to the rotation's axis and w is zero, the projected quaternion
        // has no length, and identity is returned.
        return magnitude < 1e-4f ? Quaternion.identity : new Quaternion(q.x / magnitude, q.y / magnitude, q.z / magnitude, q.w / magnitude);
    }
}
