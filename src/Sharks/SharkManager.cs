using System.Collections.Generic;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;
using ValvaRel.Zombies;

namespace ValvaRel.Sharks;

// The shark: added to the spawn list, it is put in the FluidLab water near you, where it circles, bites and drags you under.
public static class SharkManager
{
    public static float Health = 600;
    public static float Speed = 1f;         // up to 3 in the menu
    public static float Size = 1f;          // of the animated shark
    public static float Damage = 0.25f;
    public static float BiteSpeed = 2f;     // times the shark's own bite motion
    public static bool Grabs = true;        // takes your hand in its mouth
    public static bool Ragdoll = true;      // you go limp in the mouth
    public static bool RagdollEyes = true;  // while you are in its mouth: see through the limp body's eyes
    public static bool Blood = true;
    public static bool Rafts = true;        // this mod's rafts
    public static float RaftForce = 1f;     // the pushes the shark puts on a raft, 0.25 to 4
    public static float RaftDamage = 60f;   // what one hit takes off the raft's health
    public static float BreachChance = 0.4f; // 0 never jumps at a raft, 1 jumps every time
    public static bool Sticks = true;       // a blade you drove into it stays in it
    public static float StabDamage = 60f;
    public static float HoldSeconds = 6f;
    public static float Pull = 1f;           // how hard it hauls you down
    public static float BulletDamage = 35f;
    public static float MeleeDamage = 1f;   // a punch and a held weapon
    public static float SightRange = 30f;
    public static float CorpseSeconds = 40f;
    public static bool Passive;             // "Ignore me" in the menu

    private static readonly NpcModel model = new NpcModel("shark", "shark",
        Color.white, new[]
        {
            ("bite", "bite", 3), ("rush", "rush", 2), ("thrash", "thrash", 2),
        });

    // How many sharks the level is born with, appearing a few seconds in
    public static int Resident;
    private static bool residentsDue;
    private static float residentsAt;
    private const float ShotRange = 150f;
    private const float ModelLength = 4.5f;   // the shark's length at Size 1
    private const float ModelHeight = 1.9f;

    private const int Most = 6;               // keeps a runaway button round
    private const float TellEvery = 0.066f;   // how often the host sends where each shark is
    private const float GoneAfter = 4f;       // seconds without word from the host before a shown shark goes
    private static float toldAt;
    private static readonly List<Shark> sharks = new List<Shark>();

    public static void Initialize(Page menu)
    {
        Hooking.OnLevelUnloaded += Clear;
        Hooking.OnLevelLoaded += OnLevelLoaded;
        Hooking.OnPostFireGun += OnGunFired;

        SharkNet.Start();   // does nothing unless Fusion is installed

        Spawnables.Add("Shark",
            "A great white shark. Spawn it at water made by the FluidLab mod: it circles you, bites, and drags you under.",
            Build);

        Page page = menu.CreatePage("Shark", Color.cyan);
        page.CreateFunction("Put a shark in the water", Color.green,
            () => SpawnNearPlayer(say: true));
        page.CreateFunction("Remove them all", Color.red, RemoveAll);
        page.CreateInt("Sharks living in every level's water", Color.white, Resident, 1, 0, 4,
            v => Resident = v);
        page.CreateBool("Grab and drag under", Color.white, Grabs, v => Grabs = v);
        page.CreateBool("Go limp while it holds you", Color.white, Ragdoll, v => Ragdoll = v);
        page.CreateBool("See through the limp body's eyes", Color.white, RagdollEyes,
            v => RagdollEyes = v);
        page.CreateBool("Blood", Color.white, Blood, v => Blood = v);
        page.CreateFloat("Breach attacks (0 never, 1 always)", Color.white, BreachChance, 0.1f, 0f, 1f,
            v => BreachChance = v);
        page.CreateBool("Blades stay stuck in it", Color.white, Sticks, v => Sticks = v);
        page.CreateBool("Attack rafts", Color.white, Rafts, v => Rafts = v);
        page.CreateFloat("Raft hit strength", Color.white, RaftForce, 0.25f, 0.25f, 4f, v => RaftForce = v);
        page.CreateFloat("Hold on for (seconds)", Color.white, HoldSeconds, 1f, 1f, 30f, v => HoldSeconds = v);
        page.CreateFloat("Pull strength", Color.white, Pull, 0.25f, 0.25f, 4f, v => Pull = v);
        page.CreateFloat("Bite speed (1 = as animated)", Color.white, BiteSpeed, 0.25f, 0.5f, 5f, v => BiteSpeed = v);
        page.CreateFloat("Bite damage (part of your health)", Color.white, Damage, 0.05f, 0f, 1f, v => Damage = v);
        page.CreateFloat("Swim speed", Color.white, Speed, 0.25f, 0.5f, 3f, v => Speed = v);
        page.CreateFloat("Size (1 = 4.5 m)", Color.white, Size, 0.1f, 0.2f, 2f, v => Size = v);
        page.CreateFloat("Health", Color.white, Health, 100f, 100f, 5000f, v => Health = v);
        page.CreateFloat("Bullet damage", Color.white, BulletDamage, 5f, 5f, 200f, v => BulletDamage = v);
        page.CreateFloat("Punch and weapon damage", Color.white, MeleeDamage, 0.25f, 0.25f, 5f, v => MeleeDamage = v);
        page.CreateBool("Ignore me", Color.white, Passive, v => Passive = v);
    }

    private static void OnLevelLoaded(LevelInfo level)
    {
        SharkWater.Forget();
        residentsDue = Resident > 0;
        // Residents wait 4 s after the load, giving the level's water time to appear first.
        residentsAt = Time.time + 4f;
    }

    private static void Clear()
    {
        sharks.Clear();
        SharkWater.Forget();   // between levels what was loaded is gone with them
        SharkRagdoll.Forget();
        SharkBlood.Forget();
        SharkRaft.Forget();
        model.ForgetMaterials();   // the clones die with the level; a new one must be dressed again
        residentsDue = false;
    }

    private static void RemoveAll()
    {
        // Only the decider removes, then tells the others to drop theirs too.
        if (!SharkNet.Decides)
        {
            Spawnables.Notify("The sharks are the host's: only the host can remove them.");
            return;
        }
        foreach (Shark shark in sharks) shark.Remove();
        sharks.Clear();
        SharkNet.SendEvent(SharkNet.RemoveAll, 0);
    }

    private static void Drop()
    {
        foreach (Shark shark in sharks) shark.Remove();
        sharks.Clear();
    }

    private static Shark ByNetId(ushort id)
    {
        foreach (Shark shark in sharks)
            if (shark.netId == id && !shark.Gone) return shark;
        return null;
    }

    // Where the host says one of its sharks is; the first word of one puts it in the water here
    public static void NetState(SharkState told)
    {
        // Only a player who does not decide shows told sharks; the host's own sharks are never
        // recreated from messages.
        if (SharkNet.Decides) return;
        try
        {
            Shark shark = ByNetId(told.id);
            if (shark == null)
            {
                // A shown shark is capped at 8, above the host's own limit of 6, so a lost Remove
                // cannot let the list grow without end. The cap is also reached when the model
                // cannot load.
                if (sharks.Count >= 8 || !model.Load()) return;
                // The told point may sit just outside this player's idea of the water, so the
                // nearest pool is taken instead.
                Pool pool = SharkWater.At(told.position) ?? SharkWater.Nearest(told.position);
                // A host's size is clamped on arrival so a bad message cannot make a huge or
                // vanishing shark.
                shark = new Shark(model, pool, told.position, told.rotation, Mathf.Clamp(told.size, 0.1f, 3f), true);
                shark.netId = told.id;
                sharks.Add(shark);
            }
            shark.NetApply(told);
        }
        catch (System.Exception e)
        {
            MelonLogger.Warning("Shark: the host's shark could not be shown: " + e.Message);
        }
    }

    // The host acts on hurts and spawn requests; the others act out what the host did
    public static void NetEvent(byte kind, ushort id, byte who, float amount, Vector3 point, bool flag, byte from)
    {
        try
        {
            if (SharkNet.Decides)
            {
                if (kind == SharkNet.Hurt)
                {
                    Shark hurt = ByNetId(id);
                    // Damage from another player is clamped to 0..Health so one message can take
                    // at most one full health.
                    if (hurt != null && !hurt.Dead) hurt.Hurt(Mathf.Clamp(amount, 0f, Health), point);
                }
                else if (kind == SharkNet.PleaseSpawn)
                {
                    // The pool list is dropped before searching so water made since the last
                    // search is found.
                    SharkWater.Forget();
                    Pool pool = SharkWater.Nearest(point);
                    if (pool != null) Spawn(pool, point, false);
                }
                return;
            }

            Shark shark = ByNetId(id);
            switch (kind)
            {
                case SharkNet.Bite:
                    if (shark != null) shark.NetBite(who == SharkNet.LocalId, amount, flag, point);
                    break;
                case SharkNet.Blood:
                    SharkBlood.Spill(point, 45, 0.25f);
                    break;
                case SharkNet.Release:
                    if (shark != null) shark.NetRelease();
                    break;
                case SharkNet.Remove:
                    if (shark != null)
                    {
                        shark.Remove();
                        sharks.Remove(shark);
                    }
                    break;
                case SharkNet.RemoveAll:
                    Drop();
                    break;
            }
        }
        catch (System.Exception e)
        {
            MelonLogger.Warning("Shark: a message from the server could not be acted on: " + e.Message);
        }
    }

    public static void Build(GameObject prop, Rigidbody propBody)
    {
        Vector3 at = propBody.position;
        // The spawned prop is only a placeholder for where to spawn, so it is discarded before the
        // shark is made.
        Spawnables.Forget(propBody);
        PropShell.Discard(prop);

        Pool pool = SharkWater.At(at);
        if (pool != null && SharkNet.Decides) Spawn(pool, at, say: true);
        else SpawnNearPlayer(say: true);
    }

    private static void SpawnNearPlayer(bool say)
    {
        Transform head = Player.Head;
        if (head == null) return;

        if (!SharkWater.Installed)
        {
            if (say) Spawnables.Notify("The shark needs the FluidLab mod: it lives in that mod's water.");
            return;
        }
        if (!SharkNet.Decides)
        {
            SharkNet.SendEvent(SharkNet.PleaseSpawn, 0, point: head.position);
            if (say) Spawnables.Notify("Asked the host for a shark.");
            return;
        }
        SharkWater.Forget();
        Pool pool = SharkWater.Nearest(head.position);
        if (pool == null)
        {
            if (say) Spawnables.Notify("There is no FluidLab water in this level for a shark.");
            return;
        }
        Spawn(pool, head.position, say);
    }

    private static ushort lastNetId;

    private static void Spawn(Pool pool, Vector3 near, bool say)
    {
        if (sharks.Count >= Most)
        {
            if (say) Spawnables.Notify("That is enough sharks (" + Most + ").");
            return;
        }
        if (!model.Load())
        {
            Spawnables.Notify("The shark's files are missing (packed in the mod: shark)");
            return;
        }
        try
        {
            // the water must hold two of its lengths across and a little more than its height
            float scale = Mathf.Min(Size, Mathf.Min(pool.size.x, pool.size.z) / (ModelLength * 2f),
                pool.size.y / (ModelHeight * 1.2f));
            // Shallow or narrow water can push the cap very low; 0.15 is the least the shark is
            // ever scaled to, even where that no longer fits.
            scale = Mathf.Max(scale, 0.15f);
            if (!FindPlace(pool, near, scale, out Vector3 at))
            {
                if (say) Spawnables.Notify("No room was found in the water for a shark.");
                return;
            }
            // Facing across the line to the player makes the shark start side-on to them, as if
            // circling. When the player is straight above, the flat vector is too short and the
            // identity turn is used instead.
            Vector3 flat = Vector3.Cross(Vector3.up, near - at);
            flat.y = 0f;
            Quaternion turn = flat.sqrMagnitude > 0.01f
                ? Quaternion.LookRotation(flat.normalized, Vector3.up)
                : Quaternion.identity;

            Shark shark = new Shark(model, pool, at, turn, scale, false);
            // Ids start at 1 and wrap after 65535. Each shark is matched across the network by
            // this id, not by list position.
            shark.netId = lastNetId = (ushort)(lastNetId + 1);
            sharks.Add(shark);
            MelonLogger.Msg("Shark: one put in the water at " + at.ToString("F1") + ", size " +
                scale.ToString("F2") + " (water " + pool.size.ToString("F0") + " m, surface at " +
                pool.Top.ToString("F1") + ")");
        }
        catch (System.Exception e)
        {
            MelonLogger.Error("Shark could not be spawned: " + e);
        }
    }

    // Somewhere under FluidLab's surface with room for the shark around it
    private static bool FindPlace(Pool pool, Vector3 near, float size, out Vector3 place)
    {
        float margin = 1.3f * size;     // the animation's own swing keeps a jaw or a tail out of the rock
        for (int i = 0; i < 40; i++)
        {
            // Early tries reach out far (16 m at size 1) and later ones close in toward 4 m, so a
            // small pool still gets near candidates.
            float reach = Mathf.Lerp(16f, 4f, i / 40f) * Mathf.Max(size, 0.4f);
            // The normalized circle direction puts every candidate on the rim at distance reach,
            // never at the player's own spot.
            Vector2 round = Random.insideUnitCircle.normalized * reach;
            Vector3 candidate = new Vector3(near.x + round.x,
                pool.Top - Random.Range(1.2f, 3.5f) * size,
                near.z + round.y);
            candidate = pool.Inside(candidate, 1.6f * size, 1.1f * size);

            // Cast down from just above the surface to a margin below the candidate. Anything met
            // means the floor rises past the point.
            if (Physics.Raycast(new Vector3(candidate.x, pool.Top + 0.3f, candidate.z), Vector3.down,
                    pool.Top + 0.3f - candidate.y + margin, ~0, QueryTriggerInteraction.Ignore))
                continue; // the bottom is above it
            if (Physics.CheckSphere(candidate, margin, ~0, QueryTriggerInteraction.Ignore))
                continue; // the rock or a barrel is in the way
            place = candidate;
            return true;
        }
        place = Vector3.zero;
        return false;
    }

    public static bool IsShark(Rigidbody rb)
    {
        foreach (Shark shark in sharks) if (shark.Owns(rb)) return true;
        return false;
    }

    // The host swims the sharks and tells the others where they are; the others only show them.
    private static bool decided = true;

    public static void Update()
    {
        bool host = SharkNet.Decides;
        if (host != decided)
        {
            decided = host;
            // Switching between host and guest empties the list, because a swum shark and a shown
            // shark cannot carry over.
            Drop();             // being a host is what runs a shark - a shark left from one or the other must go
            // Residents are not spawned after a role change mid-level; only a level load sets them
            // due.
            residentsDue = false;
        }

        if (!host)
        {
            UpdateShown();
            return;
        }

        if (residentsDue && Time.time > residentsAt)
        {
            residentsDue = false;
            try { for (int i = 0; i < Resident; i++) SpawnNearPlayer(say: false); }
            catch (System.Exception e)
            { MelonLogger.Warning("Shark: the level's sharks could not be put in: " + e.Message); }
        }

        if (sharks.Count == 0) return;
        float dt = Time.deltaTime;
        // The walk runs backward so RemoveAt does not skip the next shark.
        for (int i = sharks.Count - 1; i >= 0; i--)
        {
            Shark shark = sharks[i];
            try
            {
                // A shark that removed itself still has to tell the others before it leaves the
                // list.
                if (shark.Gone)
                {
                    SharkNet.SendEvent(SharkNet.Remove, shark.netId);
                    sharks.RemoveAt(i);
                    continue;
                }
                // a dead one waits where it went down, so there is something to look at; after a while it is removed
                if (shark.Dead && Time.time - shark.DiedAt > CorpseSeconds)
                {
                    SharkNet.SendEvent(SharkNet.Remove, shark.netId);
                    shark.Remove();
                    sharks.RemoveAt(i);
                    continue;
                }
                shark.Update(dt);
            }
            catch (System.Exception e)
            {
                MelonLogger.Error("Shark error: " + e);
                shark.Remove();
                sharks.RemoveAt(i);
            }
        }

        // State goes out at most about 15 times a second, one message per live shark.
        if (SharkNet.InServer && Time.time - toldAt > TellEvery)
        {
            toldAt = Time.time;
            foreach (Shark shark in sharks)
                if (!shark.Gone) SharkNet.SendState(shark.NetState());
        }
    }

    // The sharks the host swims, as shown here
    private static void UpdateShown()
    {
        float dt = Time.deltaTime;
        for (int i = sharks.Count - 1; i >= 0; i--)
        {
            Shark shark = sharks[i];
            try
            {
                if (shark.Gone) { sharks.RemoveAt(i); continue; }
                // NetSilence past 4 s drops a shown shark even when no Remove arrived.
                if (shark.NetSilence > GoneAfter)
                {
                    // the host going quiet is how a shark is removed when the event that said so is what was lost
                    shark.Remove();
                    sharks.RemoveAt(i);
                    continue;
                }
                shark.Update(dt);
            }
            catch (System.Exception e)
            {
                MelonLogger.Error("Shark error: " + e);
                shark.Remove();
                sharks.RemoveAt(i);
            }
        }
    }

    // Whether the gun is held in one of the local player's hands
    private static bool OwnGun(Gun gun)
    {
        for (int h = 0; h < 2; h++)
        {
            Hand hand = h == 0 ? Player.LeftHand : Player.RightHand;
            if (hand == null) continue;
            GameObject held = Player.GetObjectInHand(hand);
            if (held == null) continue;
            if (held.transform.IsChildOf(gun.transform) || gun.transform.IsChildOf(held.transform)) return true;
        }
        return false;
    }

    public static void LateUpdate()
    {
        SharkRagdoll.LateUpdate();
    }

    public static void FixedUpdate()
    {
        if (sharks.Count == 0) return;
        float dt = Time.fixedDeltaTime;
        for (int i = sharks.Count - 1; i >= 0; i--)
        {
            try { sharks[i].FixedTick(dt); }
            catch (System.Exception e)
            {
                MelonLogger.Error("Shark physics error: " + e);
                sharks[i].Remove();
                sharks.RemoveAt(i);
            }
        }
    }

    private static void OnGunFired(Gun gun)
    {
        if (sharks.Count == 0 || gun == null) return;
        try
        {
            // a gun in someone else's hand is theirs to say about: each shot goes out once, from whoever's it is
            if (SharkNet.InServer && !OwnGun(gun)) return;

            Transform muzzle = gun.firePointTransform;
            if (muzzle == null) return;

            Vector3 origin = muzzle.position;
            Vector3 ahead = muzzle.forward;
            Transform you = Player.RigManager != null ? Player.RigManager.transform : null;

            Shark hit = null;
            Vector3 spot = Vector3.zero;
            float nearest = float.MaxValue;

            // the shot is a ray down the barrel; the nearest thing it meets is what is hit
            foreach (RaycastHit reached in Physics.RaycastAll(origin, ahead, ShotRange, ~0, QueryTriggerInteraction.Ignore))
            {
                Collider mark = reached.collider;
                // RaycastAll returns hits in no set order, so the nearest is kept by distance.
                if (mark == null || reached.distance >= nearest) continue;

                Transform t = mark.transform;
                if (t.IsChildOf(gun.transform)) continue; // its own muzzle
                if (you != null && t.IsChildOf(you)) continue; // never the player

                nearest = reached.distance;
                spot = reached.point;
                // A nearer non-shark hit clears any shark found further on, so cover stops the
                // bullet.
                hit = null;
                foreach (Shark shark in sharks)
                {
                    if (shark.Gone) continue;
                    if (t.IsChildOf(shark.root.transform)) { hit = shark; break; }
                }
            }
            if (hit != null && !hit.Dead) hit.Hurt(BulletDamage, spot);
        }
        catch (System.Exception e)
        {
            MelonLogger.Warning("Shark shot check failed: " + e.Message);
        }
    }
}
