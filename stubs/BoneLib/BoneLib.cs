// Stand-in for BoneLib, a library mod (a small working replacement, see README): the local player and what
// hangs off her rig, and the game's hooks. The game's side (the host) sets the rig and raises the hooks.
using System;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib
{
    public static class Player
    {
        // The local player's rig, set by the game's side when a level has one.
        public static RigManager RigManager { get; set; }

        public static PhysicsRig PhysicsRig => RigManager != null ? RigManager.physicsRig : null;
        public static ControllerRig ControllerRig => RigManager != null ? RigManager.controllerRig : null;
        public static Transform Head => ControllerRig != null ? ControllerRig.headset : null;
        public static Hand LeftHand => PhysicsRig != null ? PhysicsRig.leftHand : null;
        public static Hand RightHand => PhysicsRig != null ? PhysicsRig.rightHand : null;
        public static BaseController LeftController => ControllerRig != null ? ControllerRig.leftController : null;
        public static BaseController RightController => ControllerRig != null ? ControllerRig.rightController : null;

        public static GameObject GetObjectInHand(Hand hand) => hand != null ? hand.attached : null;
    }

    public struct LevelInfo { }

    public static class Hooking
    {
        public static event Action<LevelInfo> OnLevelLoaded;
        public static event Action OnLevelUnloaded;
        public static event Action<Gun> OnPostFireGun;

        // Raised by the game's side.
        public static void LevelLoaded(LevelInfo level) => OnLevelLoaded?.Invoke(level);
        public static void LevelUnloaded() => OnLevelUnloaded?.Invoke();
        public static void GunFired(Gun gun) => OnPostFireGun?.Invoke(gun);
    }
}
