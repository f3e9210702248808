using System.Collections.Generic;
using UnityEngine;

namespace ValvaRel.Sharks;

// The shark <-> Fusion boundary, and nothing else in the mod talks to the server. The host swims each shark and
// tells the others where it is; the others show it.
//
// Everything in here that names a LabFusion type lives in SharkFusion.cs, and is reached through one named call,
// so that without Fusion installed that file is never loaded.
public static class SharkNet
{
    // what happens to a shark, told to the other players
    public const byte Bite = 1;          // at whoever is in its mouth
    public const byte Release = 2;       // drops its mouthful
    public const byte Remove = 3;        // a shark is gone: the others take it out too
    public const byte Hurt = 4;          // a shot at it by a player who is not the host
    public const byte RemoveAll = 5;     // the host removed them all
    public const byte PleaseSpawn = 6;   // a player who is not the host asks for one
    public const byte Blood = 7;         // blood at a point

    private static bool? installed;
    public static bool Installed
    {
        get
        {
            if (installed != null) return installed.Value;
            // Set to false before scanning, so the answer is cached even when LabFusion is absent.
            // Start may later clear it if registration fails.
            installed = false;
            foreach (System.Reflection.Assembly assembly in System.AppDomain.CurrentDomain.GetAssemblies())
                if (assembly.GetName().Name == "LabFusion") installed = true;
            return installed.Value;
        }
    }

    private static bool started;
    public static void Start()
    {
        if (started || !Installed) return;
        started = true;
        try { Register(); }
        catch (System.Exception e)
        {
            // After a failed registration every network call sees Installed as false, and the mod
            // runs alone.
            installed = false;
            MelonLoader.MelonLogger.Warning("Shark: Fusion is installed but would not take this mod's messages; " +
                "sharks will not be shared: " + e.Message);
        }
    }

    // Only reached past an Installed check, kept apart so that a world without Fusion never loads the file that names one
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void Register() => SharkFusion.Register();

    public static bool InServer
    {
        get
        {
            // Any exception from Fusion counts as not in a server, which makes this player the
            // decider.
            try { return Installed && started && AskInServer(); }
            catch { return false; }
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool AskInServer() => SharkFusion.InServer();

    // who swims the sharks: the host, or the local player alone when there is no server
    public static bool Decides => !InServer || AskIsHost();

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool AskIsHost() => SharkFusion.IsHost();

    // the local player's id in the server, 0 outside it
    public static byte LocalId => InServer ? AskLocalId() : (byte)0;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static byte AskLocalId() => SharkFusion.LocalId();

    // the local player first, then the others in the server
    public static void Players(List<SharkPlayer> into)
    {
        into.Clear();
        Il2CppSLZ.Marrow.RigManager own = BoneLib.Player.RigManager;
        // The local rig is always listed first whenever it exists, with id 0 outside a server.
        if (own != null) into.Add(new SharkPlayer { rig = own, id = LocalId, local = true });
        if (!InServer) return;
        try { AddOthers(into); }
        catch (System.Exception e)
        { MelonLoader.MelonLogger.Warning("Shark: the other players could not be listed: " + e.Message); }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void AddOthers(List<SharkPlayer> into) => SharkFusion.AddOthers(into);

    public static void SendState(SharkState state)
    {
        if (!InServer) return;
        try { RelayState(state); }
        catch (System.Exception e)
        { MelonLoader.MelonLogger.Warning("Shark: could not send to the other players: " + e.Message); }
    }

    public static void SendEvent(byte kind, ushort shark, byte who = 0, float amount = 0, Vector3 point = default,
                                 bool flag = false)
    {
        // Outside a server nothing is sent, so solo play never touches Fusion.
        if (!InServer) return;
        try { RelayEvent(kind, shark, who, amount, point, flag); }
        catch (System.Exception e)
        { MelonLoader.MelonLogger.Warning("Shark: could not send to the other players: " + e.Message); }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void RelayState(SharkState state) => SharkFusion.RelayState(state);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void RelayEvent(byte kind, ushort shark, byte who, float amount, Vector3 point, bool flag)
        => SharkFusion.RelayEvent(kind, shark, who, amount, point, flag);
}
