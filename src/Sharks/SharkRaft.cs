using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using MelonLoader;
using UnityEngine;

namespace ValvaRel.Sharks;

/// <summary>
/// A shark that comes up under something and hits it takes it apart. This is for the pieces that are joined together rather than sitting
/// apart - a raft, a platform, a few bits nailed to a log. They are found by following the Unity joints between them, never by drawing
/// an invisible box round everything in the room: in a workshop that catches every prop there is. The pieces keep the joints they are not
/// torn off, so a square of boards stays a square of boards and falls apart differently every time.
/// </summary>
public static class SharkRaft
{
    /// <summary>
    /// Joints are gathered from the whole scene with FindObjectsOfType, so the list is reused for
    /// this many seconds rather than rebuilt on every call.
    /// </summary>
    private const float LookEvery = 1.5f;

    private struct Link
    {
        public Joint joint; // a ConfigurableJoint or a FixedJoint - the base type is enough to break it
        public Rigidbody a;
        public Rigidbody b;
    }

    private static readonly List<Link> links = new List<Link>();
    /// <summary>
    /// Far enough in the past that the first call to Look always scans; Forget and TearOff set it
    /// back here to force a fresh scan.
    /// </summary>
    private static float lookedAt = -100f;

    /// <summary>Joints found last time are the best guess there is, kept until the next look.</summary>
    public static void Forget()
    {
        links.Clear();
        lookedAt = -100f;
    }

    /// <summary>
    /// The piece of a raft or platform that is sitting directly below the player, if the player is over this pool. It casts down from
    /// the player's pelvis, skips anything that is part of the player, and only accepts a moving body that is not a shark and whose
    /// centre of mass is near the water's top.
    /// </summary>
    public static Rigidbody Under(Pool pool)
    {
        var rig = BoneLib.Player.PhysicsRig;
        var player = BoneLib.Player.RigManager;
        if (rig == null || player == null || rig.torso == null || rig.torso.rbPelvis == null)
        {
            return null;
        }

        var from = rig.torso.rbPelvis.position;

        // a raft can only be over the water if the water is under it, and it has to be above the pool
        if (pool.FlatDistance(from) > 0f || from.y > pool.Top + 4f)
        {
            return null;
        }

        Rigidbody best = null;
        var bestDistance = float.MaxValue;
        // RaycastAll does not return its hits in order of distance, so the loop below keeps the
        // nearest one itself rather than trusting the first.
        var hits = Physics.RaycastAll(from, Vector3.down, 3.5f, ~0, QueryTriggerInteraction.Ignore);
        for (var i = 0; i < hits.Length; i++)
        {
            var hit = hits[i];
            var collider = hit.collider;
            // A hit further than the best so far is skipped, and so is anything under the player's
            // rig, so her own colliders never count as the raft.
            if (collider == null || hit.distance >= bestDistance || collider.transform.IsChildOf(player.transform))
            {
                continue;
            }

            // The nearest hit wins even when it has no usable body: a static floor or a kinematic
            // piece nearer than a raft resets best to null, so a raft under the floor is not
            // picked.
            bestDistance = hit.distance;
            var body = collider.attachedRigidbody;
            best = body != null && !body.isKinematic && !SharkManager.IsShark(body) ? body : null;
        }

        if (best == null)
        {
            return null;
        }

        // only something near the water's top, a little above it or a little below
        var height = best.worldCenterOfMass.y - pool.Top;
        // Example: with the pool's top at 10, a centre of mass between 8 and 12.5 is accepted, and
        // one at 13 is rejected.
        return height > -2f && height < 2.5f ? best : null;
    }

    private static void Look()
    {
        if (Time.time - lookedAt < LookEvery)
        {
            return;
        }

        lookedAt = Time.time;
        links.Clear();

        // never take a shark apart, and never take the player apart either
        var player = BoneLib.Player.RigManager;
        var playerTransform = player != null ? player.transform : null;
        // A joint without a Rigidbody on its own object, without a connected body, or joined to
        // itself is left out, since there would be no pair of pieces to follow.
        foreach (var joint in Object.FindObjectsOfType<Joint>())
        {
            if (joint == null)
            {
                continue;
            }

            var a = joint.GetComponent<Rigidbody>();
            var b = joint.connectedBody;
            if (a == null || b == null || a == b || SharkManager.IsShark(a) || SharkManager.IsShark(b))
            {
                continue;
            }

            if (playerTransform != null && (a.transform.IsChildOf(playerTransform) || b.transform.IsChildOf(playerTransform)))
            {
                continue;
            }

            links.Add(new Link { joint = joint, a = a, b = b });
        }
    }

    /// <summary>Everything joined to this piece, directly or through other pieces, including the piece itself.</summary>
    public static List<Rigidbody> Pieces(Rigidbody start)
    {
        Look();

        var found = new List<Rigidbody> { start };
        var seen = new HashSet<int> { start.GetInstanceID() };

        // The walk stops adding once 200 pieces are found, so a very large jointed structure
        // cannot make this call run away; a raft bigger than that is only partly returned.
        for (var i = 0; i < found.Count && found.Count < 200; i++)
        {
            var piece = found[i];
            foreach (var link in links)
            {
                if (link.joint == null || link.a == null || link.b == null)
                {
                    continue;
                }

                // A joint is followed from either end, because the piece holding the joint and the
                // connected body can be either way round.
                var other = link.a == piece ? link.b : link.b == piece ? link.a : null;
                if (other == null || !seen.Add(other.GetInstanceID()))
                {
                    continue;
                }

                found.Add(other);
            }
        }

        return found;
    }

    /// <summary>Which piece above the water is struck. Usually not the one under the shark itself: pieces further out from it score higher, pieces far from where the shark comes up score lower, and a little chance decides among similar ones.</summary>
    public static Rigidbody Pick(Rigidbody under, Vector3 from)
    {
        var pieces = Pieces(under);
        if (pieces.Count <= 1)
        {
            return under;
        }

        var centre = under.worldCenterOfMass;
        var best = under;
        var bestScore = float.MinValue;
        for (var i = 0; i < pieces.Count; i++)
        {
            var piece = pieces[i];
            if (piece == null || piece == under || piece.isKinematic)
            {
                continue;
            }

            var here = piece.worldCenterOfMass;
            var lever = (here - centre).magnitude;

            // among similar pieces the shark comes up at a different one each time
            var score = lever - (here - from).magnitude * 0.5f + Random.value * 1.5f;
            if (score > bestScore)
            {
                best = piece;
                bestScore = score;
            }
        }

        return best;
    }

    /// <summary>
    /// Breaks every joint a struck piece is held by, and hands back what was attached to it. The joints are looked up afresh rather
    /// than taken from a list looked at earlier, since an earlier break can have changed them.
    /// </summary>
    public static int TearOff(Rigidbody piece, List<Rigidbody> neighbours)
    {
        // The cached list is thrown away before and after, so joints destroyed here are not handed
        // out again by a later Pieces or Pick within the same interval.
        lookedAt = -100f;
        Look();

        var broken = 0;
        foreach (var link in links)
        {
            if (link.joint == null || (link.a != piece && link.b != piece))
            {
                continue;
            }

            var other = link.a == piece ? link.b : link.a;
            // Neighbours is filled by the caller and may already hold pieces, so duplicates are
            // skipped rather than added twice.
            if (other != null && !neighbours.Contains(other))
            {
                neighbours.Add(other);
            }

            // Object.Destroy takes effect at the end of the frame, so the joint still exists for
            // the rest of this loop.
            Object.Destroy(link.joint);
            broken++;
        }

        lookedAt = -100f;
        return broken;
    }

    /// <summary>
    /// Damages a piece through its ObjectDestructible, which decides whether the thing can break at all - a prop with no
    /// ObjectDestructible on it is left alone. The hit comes from the side the shark came up.
    /// </summary>
    public static void Damage(Rigidbody piece, Vector3 direction, float damage)
    {
        if (piece == null || damage <= 0f)
        {
            return;
        }

        try
        {
            var destructible = piece.GetComponentInChildren<ObjectDestructible>();
            if (destructible != null)
            {
                // The direction is reversed so that the damage comes from the side the shark came
                // up.
                destructible.TakeDamage(-direction, damage, false, AttackType.Blunt);
            }
        }
        catch (System.Exception e)
        {
            MelonLogger.Warning("Shark: a raft piece could not be damaged: " + e.Message);
        }
    }
}
