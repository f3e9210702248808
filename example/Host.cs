using System;
using System.Reflection;
using BoneLib;
using BoneLib.BoneMenu;
using FluidLab;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;

namespace ValvaRel.Example;

// The host's part, played here in place of the game and MelonLoader: it loads the mod, builds a level (FluidLab water
// over a floor, the player standing in it) and runs the frame loop. The tests build their levels with it too.
public static class Host
{
    public const float Step = 1f / 128f;   // a power of two: the clock adds up exactly
    public const float Surface = 8f;    // the water's top; its floor is at 0

    public static MelonMod Mod { get; private set; }

    // What the game has: a lit shader for the level's own materials, and an unlit one.
    private static readonly Shader lit = new Shader("Universal Render Pipeline/Lit", "_Color", "_MainTex", "_Metallic",
        "_Smoothness", "_MetallicGlossMap", "_BumpMap", "_EmissionMap", "_EmissionColor", "_Cull");
    private static readonly Shader unlit = new Shader("Universal Render Pipeline/Unlit", "_MainTex", "_Surface", "_ZWrite");

    // The mod as MelonLoader loads it: the class that the assembly's MelonInfo names, made and started once.
    public static MelonMod Start()
    {
        if (Mod != null) return Mod;
        MelonInfoAttribute info = Assembly.Load("ValvaRel").GetCustomAttribute<MelonInfoAttribute>();
        Mod = (MelonMod)Activator.CreateInstance(info.SystemType);
        Mod.OnInitializeMelon();
        return Mod;
    }

    // The last level unloaded and a new one loaded: a floor, the water over it unless there is none, and the player
    // standing in it with her chest at the surface.
    public static RigManager Load(bool water = true, int seed = 1)
    {
        Hooking.LevelUnloaded();
        Engine.Unload();
        UnityEngine.Random.InitState(seed);

        GameObject floor = new GameObject("Floor");
        floor.transform.position = new Vector3(0f, -0.5f, 0f);
        floor.AddComponent<BoxCollider>().size = new Vector3(60f, 1f, 60f);
        floor.AddComponent<MeshRenderer>().sharedMaterial = new Material(lit) { name = "Rock" };
        if (water) Water(Vector3.up * (Surface * 0.5f), new Vector3(40f, Surface, 40f));

        Player.RigManager = Rig(new Vector3(0f, Surface - 1.3f, 0f));
        Hooking.LevelLoaded(new LevelInfo());
        return Player.RigManager;
    }

    public static LiquidVolume Water(Vector3 centre, Vector3 size)
    {
        GameObject water = new GameObject("Water");
        water.transform.position = centre;
        water.transform.localScale = size;
        return water.AddComponent<LiquidVolume>();
    }

    // A player's rig, feet at the point: her physics body, her hands, the controllers and headset, her health.
    public static RigManager Rig(Vector3 feet)
    {
        RigManager rig = new GameObject("RigManager").AddComponent<RigManager>();
        rig.transform.position = feet;
        Player_Health health = rig.gameObject.AddComponent<Player_Health>();
        health.max_Health = health.curr_Health = 100f;
        rig.health = health;

        PhysicsRig body = Part<PhysicsRig>("PhysicsRig", rig.transform, Vector3.zero);
        rig.physicsRig = body;
        body.torso = new PhysTorso
        {
            rbPelvis = Body("Pelvis", body.transform, new Vector3(0f, 0.95f, 0f), 0.15f),
            rbChest = Body("Chest", body.transform, new Vector3(0f, 1.3f, 0f), 0.2f),
            rbHead = Body("Head", body.transform, new Vector3(0f, 1.65f, 0f), 0.12f),
        };
        body.legLf = new PhysLeg { _lowerRb = Body("LowerLegLf", body.transform, new Vector3(-0.12f, 0.3f, 0f), 0.08f) };
        body.legRt = new PhysLeg { _lowerRb = Body("LowerLegRt", body.transform, new Vector3(0.12f, 0.3f, 0f), 0.08f) };
        body.leftHand = Body("HandLf", body.transform, new Vector3(-0.35f, 1.1f, 0.3f), 0.05f).gameObject.AddComponent<Hand>();
        body.rightHand = Body("HandRt", body.transform, new Vector3(0.35f, 1.1f, 0.3f), 0.05f).gameObject.AddComponent<Hand>();
        body.leftHand.rb = body.leftHand.GetComponent<Rigidbody>();
        body.rightHand.rb = body.rightHand.GetComponent<Rigidbody>();

        ControllerRig controls = Part<ControllerRig>("ControllerRig", rig.transform, Vector3.zero);
        rig.controllerRig = controls;
        controls.vrRoot = Part<Transform>("VrRoot", controls.transform, Vector3.zero);
        controls.headset = Part<Transform>("Headset", controls.vrRoot, new Vector3(0f, 1.65f, 0.08f));
        controls.leftController = Part<BaseController>("ControllerLf", controls.vrRoot, new Vector3(-0.35f, 1.1f, 0.3f));
        controls.rightController = Part<BaseController>("ControllerRt", controls.vrRoot, new Vector3(0.35f, 1.1f, 0.3f));
        return rig;
    }

    private static T Part<T>(string name, Transform parent, Vector3 at) where T : Component, new()
    {
        GameObject part = new GameObject(name);
        part.transform.SetParent(parent, false);
        part.transform.localPosition = at;
        return part.GetComponent<T>() ?? part.AddComponent<T>();
    }

    // A piece of the body: held up by the game, moved only by what pushes it.
    private static Rigidbody Body(string name, Transform parent, Vector3 at, float radius)
    {
        Rigidbody rb = Part<Rigidbody>(name, parent, at);
        rb.useGravity = false;
        rb.mass = 5f;
        rb.gameObject.AddComponent<SphereCollider>().radius = radius;
        return rb;
    }

    // Frames at 128 a second, as the game runs them: FixedUpdate and the physics step, then Update and LateUpdate.
    // Stops early, and says so, once the condition holds.
    public static bool Run(float seconds, Func<bool> until = null)
    {
        for (int frame = 0; frame < seconds / Step; frame++)
        {
            Time.frameCount++;
            Time.time += Step;
            Time.deltaTime = Time.fixedDeltaTime = Step;
            Mod.OnFixedUpdate();
            Physics.Simulate(Step);
            Mod.OnUpdate();
            Mod.OnLateUpdate();
            if (until != null && until()) return true;
        }
        return false;
    }

    // An element of the mod's menu, found by its name on any page.
    public static T Menu<T>(string name, Page page = null) where T : Element
    {
        foreach (Element element in (page ?? Page.Root).Elements)
        {
            if (element is T found && element.ElementName == name) return found;
            if (element is Page inner && Menu<T>(name, inner) is T deeper) return deeper;
        }
        return null;
    }
}
