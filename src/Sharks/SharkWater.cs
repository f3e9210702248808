using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using MelonLoader;
using UnityEngine;

namespace ValvaRel.Sharks;

/// <summary>
/// One place of water, as the shark understands it: where it is, how large, and the thing that proves it is really there.
/// </summary>
public class Pool
{
    public GameObject thing;
    public Vector3 centre;
    public Vector3 size;

    public float Top
    {
        get { return centre.y + size.y * 0.5f; }
    }

    public float Bottom
    {
        get { return centre.y - size.y * 0.5f; }
    }

    /// <summary>Whether a point is inside this volume, kept the margin in from its sides and its floor.</summary>
    public bool Holds(Vector3 point, float margin = 0f)
    {
        // The top is not brought in by the margin, so a point just under the surface still counts
        // as inside.
        return Mathf.Abs(point.x - centre.x) <= size.x * 0.5f - margin
            && Mathf.Abs(point.z - centre.z) <= size.z * 0.5f - margin
            && point.y <= Top
            && point.y >= Bottom + margin;
    }

    /// <summary>
    /// Somewhere inside it, for swimming after something: clamped into the volume, so a target a metre off the edge still gets bitten.
    /// The highest point is taken down from the surface by the given depth.
    /// </summary>
    public Vector3 Inside(Vector3 point, float margin, float under)
    {
        var halfX = Mathf.Max(size.x * 0.5f - margin, 0f);
        var halfZ = Mathf.Max(size.z * 0.5f - margin, 0f);
        var bottom = Bottom + margin;
        // When the depth asked for is more than the room left above the floor, the top is held at
        // the floor, so the clamp always has a valid range.
        var top = Mathf.Max(Top - under, bottom);
        return new Vector3(
            Mathf.Clamp(point.x, centre.x - halfX, centre.x + halfX),
            Mathf.Clamp(point.y, bottom, top),
            Mathf.Clamp(point.z, centre.z - halfZ, centre.z + halfZ));
    }

    /// <summary>Distance across the water, not the depth: zero anywhere over or under it.</summary>
    public float FlatDistance(Vector3 point)
    {
        var dx = Mathf.Max(Mathf.Abs(point.x - centre.x) - size.x * 0.5f, 0f);
        var dz = Mathf.Max(Mathf.Abs(point.z - centre.z) - size.z * 0.5f, 0f);
        return Mathf.Sqrt(dx * dx + dz * dz);
    }
}

/// <summary>
/// Finds the water in the level. FluidLab is the only liquid this game has, so the water is found by its LiquidVolume components:
/// every active one that is not denser than water and has a real size is a pool.
/// </summary>
public static class SharkWater
{
    // Anything denser than this is not water.
    private const float HeaviestWater = 1100f;

    private const float LookEvery = 2f;

    private static readonly List<Pool> pools = new List<Pool>();
    private static float lookedAt = -100f;
    private static bool? installed;

    public static bool Installed
    {
        get
        {
            if (installed == null)
            {
                installed = false;
                // The result is cached after the first check, so the assemblies are walked only
                // once.
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (assembly.GetName().Name == "FluidLab")
                    {
                        installed = true;
                    }
                }
            }

            return installed.Value;
        }
    }

    public static void Forget()
    {
        pools.Clear();
        lookedAt = -100f;
    }

    public static List<Pool> Pools()
    {
        // The list is reused for two seconds; callers get the same List instance, which is cleared
        // and refilled in place.
        if (Time.time - lookedAt < LookEvery)
        {
            return pools;
        }

        lookedAt = Time.time;
        pools.Clear();

        if (!Installed)
        {
            return pools;
        }

        try
        {
            Look();
        }
        catch (Exception e)
        {
            MelonLogger.Warning("Shark: FluidLab's water could not be read: " + e.Message);
        }

        return pools;
    }

    public static Pool At(Vector3 point)
    {
        var all = Pools();
        for (var i = 0; i < all.Count; i++)
        {
            if (all[i].thing != null && all[i].Holds(point))
            {
                return all[i];
            }
        }

        return null;
    }

    /// <summary>
    /// The water closest to a point: the distance across the water, plus a quarter of how far the point is above the water's top.
    /// Height counts for less so that a point over a pool goes to the one it is over rather than to one that is nearer on the flat.
    /// </summary>
    public static Pool Nearest(Vector3 point)
    {
        Pool best = null;
        var bestScore = float.MaxValue;
        var all = Pools();
        for (var i = 0; i < all.Count; i++)
        {
            var pool = all[i];
            if (pool.thing == null)
            {
                continue;
            }

            // Example: a point 2 m to the side of one pool and 8 m above its top scores 2 + 2 = 4.
            var score = pool.FlatDistance(point) + Mathf.Max(point.y - pool.Top, 0f) * 0.25f;
            if (score < bestScore)
            {
                best = pool;
                bestScore = score;
            }
        }

        return best;
    }

    /// <summary>Disturbs the surface where something broke it, the way a falling object does, so a take-over is seen on the water.</summary>
    public static void Splash(Pool pool, Vector3 position, float speed, float size)
    {
        if (!Installed || pool == null || pool.thing == null)
        {
            return;
        }

        try
        {
            MakeSplash(pool.thing, position, speed, size);
        }
        catch (Exception e)
        {
            MelonLogger.Warning("Shark: no splash: " + e.Message);
        }
    }

    /// <summary>
    /// FluidLab types are only named inside NoInlining methods, so callers that check Installed
    /// first never need the FluidLab assembly loaded.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void MakeSplash(GameObject thing, Vector3 position, float speed, float size)
    {
        var liquid = thing.GetComponent<FluidLab.LiquidVolume>();
        if (liquid != null)
        {
            liquid.Splash(position, speed, size);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Look()
    {
        foreach (FluidLab.LiquidVolume volume in UnityEngine.Object.FindObjectsOfType<FluidLab.LiquidVolume>())
        {
            if (volume == null || !volume.isActiveAndEnabled)
            {
                continue;
            }

            // a liquid denser than water is not water
            if (volume.Density > HeaviestWater)
            {
                continue;
            }

            var scale = volume.WorldSize;
            if (scale.x <= 0.01f || scale.y <= 0.01f || scale.z <= 0.01f)
            {
                continue;
            }

            pools.Add(new Pool
            {
                thing = volume.gameObject,
                centre = volume.WorldCenter,
                size = new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z)),
            });
        }
    }
}
