using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Il2CppSLZ.Marrow;
using UnityEngine;
using ValvaRel.Example;
using ValvaRel.Sharks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValvaRel.Tests;

// Each test starts the mod as the example does (once: its state is static), with LabFusion loaded but no server,
// unloads the last level and loads a new one, and reads what the mod logs. The shark's settings are put back after.
public abstract class GameTest : IDisposable
{
    private static readonly Dictionary<FieldInfo, object> settings = new Dictionary<FieldInfo, object>();
    private readonly StringWriter log = new StringWriter();
    private readonly TextWriter console = Console.Out;

    protected GameTest()
    {
        _ = LabFusion.Network.NetworkInfo.HasServer;
        if (Host.Mod == null)
        {
            Host.Start();
            foreach (FieldInfo field in typeof(SharkManager).GetFields(BindingFlags.Public | BindingFlags.Static))
                settings[field] = field.GetValue(null);
        }
        Console.SetOut(log);
        Host.Load();
    }

    public virtual void Dispose()
    {
        Console.SetOut(console);
        foreach (KeyValuePair<FieldInfo, object> setting in settings) setting.Key.SetValue(null, setting.Value);
    }

    protected string Log => log.ToString();

    protected static RigManager player => BoneLib.Player.RigManager;

    // The mod's own state, read where it keeps it.
    protected static T Field<T>(object owner, string name) =>
        (T)(owner as Type ?? owner.GetType()).GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance)
            .GetValue(owner is Type ? null : owner);

    protected static List<Shark> Sharks => Field<List<Shark>>(typeof(SharkManager), "sharks");
}
