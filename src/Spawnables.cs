using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;

namespace ValvaRel;

// The mod's items on the game's spawn list. Spawning one puts its placeholder prop at the point and hands the prop
// to the item, which builds the real thing there.
public static class Spawnables
{
    public class Item
    {
        public string title;
        public string description;
        public Action<GameObject, Rigidbody> build;
    }

    public static readonly List<Item> Items = new List<Item>();
    private static readonly List<Rigidbody> spawned = new List<Rigidbody>();

    public static void Add(string title, string description, Action<GameObject, Rigidbody> build)
    {
        Items.Add(new Item { title = title, description = description, build = build });
    }

    // The spawn gun's part: the item named, spawned at a point.
    public static void Spawn(string title, Vector3 at)
    {
        Item item = Items.Find(i => i.title == title);
        if (item == null) return;
        GameObject prop = new GameObject(title);
        prop.transform.position = at;
        Rigidbody body = prop.AddComponent<Rigidbody>();
        spawned.Add(body);
        item.build(prop, body);
    }

    // The prop's body is no longer kept as one of the spawns.
    public static void Forget(Rigidbody body)
    {
        spawned.Remove(body);
    }

    // A message shown to the player.
    public static void Notify(string message)
    {
        MelonLogger.Msg(message);
    }
}
