using System;
using BoneLib;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;

namespace ValvaRel.Sharks;

/// <summary>
/// Makes the player go limp while the shark has her out of the water, and lets the view follow her head while she is limp.
///
/// Begin shuts the rig down, ragdolls it and makes the legs physical. Stop puts the view upright again, turns the rig back on and
/// un-ragdolls it. It stops when the shark lets go, when the shark is gone or dead, or after a set longest time.
/// </summary>
public static class SharkRagdoll
{
    /// <summary>
    /// Seconds after Begin at which the player is stood up again even if the shark is still holding
    /// her.
    /// </summary>
    private const float Longest = 45f;
    /// <summary>
    /// How fast the view follows the limp head, per second.
    /// </summary>
    private const float Follow = 16f;

    private static Shark owner;
    private static float began;

    // Where the eyes are, in the head's own space, and what the player is looking along in it, taken from her real head while she is still up. Stored relative to the head rather than in the room, because the head is what moves when her body does.
    private static bool eyes;
    private static Vector3 eyeAt;
    private static Quaternion eyeTurn;
    private static Quaternion view;

    public static bool Active
    {
        get { return owner != null; }
    }

    public static bool HeldBy(Shark shark)
    {
        // ReferenceEquals compares the Shark objects themselves, so only the shark that began the
        // hold can end it.
        return owner != null && ReferenceEquals(owner, shark);
    }

    public static bool Begin(Shark shark)
    {
        // Only one shark can hold the player at a time; a second Begin is refused until Stop or
        // Forget clears owner.
        if (owner != null)
        {
            return false;
        }

        var player = BoneLib.Player.RigManager;
        var body = player != null ? player.physicsRig : null;
        if (body == null || body.torso == null)
        {
            return false;
        }

        try
        {
            // where the eyes are going to be, in the head's own space, taken now while she still has a head to look along
            eyes = false;
            var head = body.torso.rbHead != null ? body.torso.rbHead.transform : null;
            var rig = BoneLib.Player.ControllerRig;
            var headset = rig != null ? rig.headset : null;
            if (SharkManager.RagdollEyes && head != null && headset != null)
            {
                eyeAt = Quaternion.Inverse(head.rotation) * (headset.position - head.position);
                eyeTurn = Quaternion.Inverse(head.rotation) * headset.rotation;

                // a headset this far off the head is not on it; zero holds the eyes where the head is
                if (eyeAt.magnitude > 0.35f)
                {
                    eyeAt = Vector3.zero;
                }

                view = headset.rotation;
                eyes = true;
            }

            body.ShutdownRig();
            body.RagdollRig();

            if (body._legsKinematic)
            {
                body.PhysicalLegs();
            }
            // owner is set only after the rig calls succeed, so a failure leaves the player with
            // no holder and LateUpdate does nothing.
            owner = shark;
            began = Time.time;
            return true;
        }
        catch (Exception e)
        {
            MelonLogger.Warning("Shark: the player could not be made limp: " + e.Message);
            owner = null;
            return false;
        }
    }

    public static void End(Shark shark)
    {
        if (owner == null || !ReferenceEquals(owner, shark))
        {
            return;
        }

        Stop();
    }

    private static void Stop()
    {
        // Cleared first so that a throw below still leaves the player no longer held.
        owner = null;

        try
        {
            var player = BoneLib.Player.RigManager;
            var body = player != null ? player.physicsRig : null;
            if (body == null)
            {
                return;
            }

            // the view is put upright first, then the body is put back together
            if (eyes)
            {
                // This runs while the rig is still limp and before TurnOnRig, so the room is
                // upright when the body is put back together.
                Upright(body);
            }

            body.TurnOnRig();
            body.UnRagdollRig();
        }
        catch (Exception e)
        {
            MelonLogger.Warning("Shark: the player could not be stood up again: " + e.Message);
        }

        eyes = false;
    }

    /// <summary>Drops whatever is held without touching the body, for when the rig is already gone.</summary>
    public static void Forget()
    {
        owner = null;
        eyes = false;
    }

    public static void LateUpdate()
    {
        if (owner == null)
        {
            return;
        }

        if (owner.Gone || owner.Dead || Time.time - began > Longest)
        {
            Stop();
            return;
        }

        if (!eyes)
        {
            return;
        }

        try
        {
            var player = BoneLib.Player.RigManager;
            var body = player != null ? player.physicsRig : null;
            var rig = BoneLib.Player.ControllerRig;
            if (body == null || body.torso == null || body.torso.rbHead == null || rig == null)
            {
                return;
            }

            // where her face is, and where the player's head already is: the room is moved so the headset lands on her eyes
            var head = body.torso.rbHead.transform;
            var room = rig.vrRoot;
            var headset = rig.headset;
            if (room == null || headset == null)
            {
                return;
            }

            // eased towards the head's turn rather than snapped to it, so the shaking of the limp body is smoothed out
            var wanted = head.rotation * eyeTurn;
            // Example: at 90 frames a second, 1 - e^(-16/90) is about 0.16, so each frame closes
            // about a sixth of the gap, whatever the frame rate.
            view = Quaternion.Slerp(view, wanted, 1f - Mathf.Exp(-Follow * Time.deltaTime));
            Place(room, headset, head.position + head.rotation * eyeAt, view);
        }
        catch (Exception e)
        {
            MelonLogger.Warning("Shark: the view could not follow the head: " + e.Message);
            // One failure turns following off for the rest of this hold, so the warning is not
            // logged every frame.
            eyes = false;
        }
    }

    /// <summary>Moves and turns the room so that the headset, where it is inside the room, ends up at the given position and rotation.</summary>
    private static void Place(Transform room, Transform headset, Vector3 position, Quaternion rotation)
    {
        var localPose = Quaternion.Inverse(room.rotation) * headset.rotation;
        var localOffset = Quaternion.Inverse(room.rotation) * (headset.position - room.position);

        // The room is turned so the headset's rotation within the room gives the wanted rotation,
        // and then moved so its offset within the room lands on the position.
        var newRotation = rotation * Quaternion.Inverse(localPose);
        room.rotation = newRotation;
        room.position = position - newRotation * localOffset;
    }

    /// <summary>
    /// Turns the room upright again about the vertical axis, keeping the headset where it is and keeping the direction it faces across
    /// the floor.
    /// </summary>
    private static void Upright(PhysicsRig body)
    {
        var rig = BoneLib.Player.ControllerRig;
        if (rig == null || rig.vrRoot == null || rig.headset == null)
        {
            return;// nothing to put her onto, so nothing is moved
        }

        var room = rig.vrRoot;
        var headset = rig.headset;

        // where the headset is now, which is where it stays
        var at = headset.position;

        var forward = headset.forward;
        forward.y = 0f;
        if (forward.sqrMagnitude < 0.01f)
        {
            forward = headset.up;// headset pitched all the way over: its up is used for the facing instead
            forward.y = 0f;
        }

        // the offset and the facing are measured in the room's own space
        var poseLocal = Quaternion.Inverse(room.rotation) * headset.rotation;
        var offsetLocal = Quaternion.Inverse(room.rotation) * (headset.position - room.position);

        var facingDelta = poseLocal * Vector3.forward;
        facingDelta.y = 0f;

        // When either facing has no flat part to measure, the room keeps its current heading.
        var yaw = facingDelta.sqrMagnitude > 0.01f && forward.sqrMagnitude > 0.01f
            ? Vector3.SignedAngle(facingDelta, forward, Vector3.up)
            : room.eulerAngles.y;
        var newRotation = Quaternion.AngleAxis(yaw, Vector3.up);

        room.rotation = newRotation;
        // The headset's offset in the room is turned by the new rotation, so it stays where it was
        // measured.
        room.position = at - newRotation * offsetLocal;
    }
}
