/*
 * Drives the Shark menu page through Host.Menu and checks the effects on SharkManager's static
 * fields, on the sharks in the water and on what a level unload clears. The values list is filled
 * in the constructor, before any test touches the page, and replayed in Dispose before the base
 * cleanup runs. Setting reads a SharkManager field by name, so the table test can pair each menu
 * label with the field it must move.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BoneLib.BoneMenu;
using UnityEngine;
using ValvaRel.Example;
using ValvaRel.Sharks;
using ValvaRel.Zombies;
using Xunit;

namespace ValvaRel.Tests;

// The Shark page's other items, the spawn-list item, the level's residents and what a level unload clears. The page's
// elements keep their own values: each is put back after the test.
public class MenuTest : GameTest
{
    private readonly List<(Element, PropertyInfo, object)> values = new List<(Element, PropertyInfo, object)>();

    public MenuTest()
    {
        // Only elements with a Value property are recorded. The property is looked up again on its
        // declaring type, and that PropertyInfo is the one later used to write the value back.
        foreach (Element e in Host.Menu<Page>("Shark").Elements)
            if (e.GetType().GetProperty("Value") is PropertyInfo p)
                values.Add((e, p.DeclaringType.GetProperty("Value"), p.GetValue(e)));
    }

    public override void Dispose()
    {
        foreach ((Element e, PropertyInfo p, object v) in values) p.SetValue(e, v);
        base.Dispose();
    }

    private static void Press(string name) => Host.Menu<FunctionElement>(name).Press();
    private static FloatElement Float(string name) => Host.Menu<FloatElement>(name);
    /// <summary>
    /// Reads a public static SharkManager field by name; the caller casts the result to float or
    /// bool.
    /// </summary>
    private static object Setting(string field) => typeof(SharkManager).GetField(field).GetValue(null);

    [Fact]
    public void RemoveThemAllTakesEverySharkOutOfTheWater()
    {
        Press("Put a shark in the water");
        Press("Put a shark in the water");
        // The list is copied so the sharks can still be checked after the live list has been
        // emptied.
        List<Shark> put = new List<Shark>(Sharks);
        Assert.Equal(2, put.Count);

        Press("Remove them all");
        Assert.Empty(Sharks);
        Assert.All(put, s => Assert.True(s.Gone));
        // The scene is checked as well as the list: no CapsuleCollider may survive the removal.
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<CapsuleCollider>());
    }

    [Fact]
    public void ResidentsArriveAboutFourSecondsAfterTheNextLevelLoads()
    {
        IntElement residents = Host.Menu<IntElement>("Sharks living in every level's water");
        residents.Increment();
        residents.Increment();
        Assert.Equal(2, SharkManager.Resident);

        // Not in the level already loaded.
        Host.Run(5f);
        // The resident count only takes effect from the next load, so five seconds in this level
        // bring no sharks.
        Assert.Empty(Sharks);

        Host.Load();
        // No sharks have come 3.9 s after the load, and both have come by 4.1 s, so their arrival
        // falls between the two.
        Host.Run(3.9f);
        Assert.Empty(Sharks);
        Host.Run(0.2f);
        Assert.Equal(2, Sharks.Count);
    }

    [Fact]
    public void EverySettingStepsItsFieldWithinItsRange()
    {
        foreach ((string name, string field, float step, float min, float max) in new[]
        {
            ("Breach attacks (0 never, 1 always)", "BreachChance", 0.1f, 0f, 1f),
            ("Raft hit strength", "RaftForce", 0.25f, 0.25f, 4f),
            ("Hold on for (seconds)", "HoldSeconds", 1f, 1f, 30f),
            ("Pull strength", "Pull", 0.25f, 0.25f, 4f),
            ("Bite speed (1 = as animated)", "BiteSpeed", 0.25f, 0.5f, 5f),
            ("Bite damage (part of your health)", "Damage", 0.05f, 0f, 1f),
            ("Swim speed", "Speed", 0.25f, 0.5f, 3f),
            ("Size (1 = 4.5 m)", "Size", 0.1f, 0.2f, 2f),
            ("Health", "Health", 100f, 100f, 5000f),
            ("Bullet damage", "BulletDamage", 5f, 5f, 200f),
            ("Punch and weapon damage", "MeleeDamage", 0.25f, 0.25f, 5f),
        })
        {
            FloatElement element = Float(name);
            float start = (float)Setting(field);
            element.Increment();
            // One step moves the field by the table's step unless that would pass max, and
            // precision 4 absorbs float rounding of start + step. A thousand steps each way must
            // then end clamped exactly at max and then at min.
            Assert.Equal(Math.Min(start + step, max), (float)Setting(field), 4);
            for (int i = 0; i < 1000; i++) element.Increment();
            Assert.Equal(max, (float)Setting(field));
            for (int i = 0; i < 1000; i++) element.Decrement();
            Assert.Equal(min, (float)Setting(field));
        }
        foreach ((string name, string field) in new[]
        {
            ("Grab and drag under", "Grabs"), ("Go limp while it holds you", "Ragdoll"),
            ("See through the limp body's eyes", "RagdollEyes"), ("Blood", "Blood"),
            ("Blades stay stuck in it", "Sticks"), ("Attack rafts", "Rafts"), ("Ignore me", "Passive"),
        })
        {
            bool start = (bool)Setting(field);
            Host.Menu<BoolElement>(name).Toggle();
            Assert.Equal(!start, (bool)Setting(field));
        }
    }

    [Fact]
    public void TheNextSharkAndItsBiteFollowTheSettings()
    {
        // One step each, so the expected values below put the starting Size at 1 (0.9 after -0.1),
        // Health at 600 (700 after +100), bite damage at 0.25 (0.3 after +0.05) and hold at 6 s (7
        // after +1).
        Float("Size (1 = 4.5 m)").Decrement();
        Float("Health").Increment();
        Float("Bite damage (part of your health)").Increment();
        Float("Hold on for (seconds)").Increment();

        Press("Put a shark in the water");
        Shark shark = Assert.Single(Sharks);
        Assert.Equal(0.9f, shark.root.transform.localScale.x, 4);
        Assert.Equal(700f, Field<float>(shark, "health"));

        // Runs up to 60 s, until the first bite. 0.3 of 100 health leaves 70, and holdLeft is read
        // at that same moment, so the hold has only just begun.
        Assert.True(Host.Run(60f, () => player.health.curr_Health < 100f));
        Assert.Equal(70f, player.health.curr_Health, 3);
        Assert.Equal(7f, Field<float>(shark, "holdLeft"), 3);
    }

    [Fact]
    public void TheSpawnListSharkGoesInTheWaterItIsSpawnedAtElseNearestThePlayer()
    {
        // Adds a second pool centred at x 100 and 40 m across, which matches the 80 to 120 range
        // checked below.
        Host.Water(new Vector3(100f, Host.Surface * 0.5f, 0f), new Vector3(40f, Host.Surface, 40f));

        Spawnables.Spawn("Shark", new Vector3(100f, 4f, 5f));
        Shark there = Assert.Single(Sharks);
        Assert.InRange(there.Position.x, 80f, 120f);
        // The spawnable prop gives way to the shark: no Rigidbody named Shark remains, and
        // Spawnables' list of spawned bodies is empty.
        Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<Rigidbody>(), b => b.gameObject.name == "Shark");
        Assert.Empty(Field<List<Rigidbody>>(typeof(Spawnables), "spawned"));

        // Away from water: the other pool is nearer the point, this one nearer the player.
        Spawnables.Spawn("Shark", new Vector3(70f, 1f, 70f));
        Assert.Equal(2, Sharks.Count);
        // Sharks[1] is the new shark, and the -20 to 20 range lies around the player's pool.
        Assert.InRange(Sharks[1].Position.x, -20f, 20f);
    }

    [Fact]
    public void LevelUnloadClearsEverythingAndTheNextSharkIsDressedAgain()
    {
        Press("Put a shark in the water");
        // Waiting for a bite makes the ragdoll owner, the blood clouds and the pools exist, so the
        // unload below has something to clear.
        Assert.True(Host.Run(60f, () => player.health.curr_Health < 100f));
        GameObject plank = new GameObject("Plank");
        plank.AddComponent<ConfigurableJoint>().connectedBody = new GameObject("Plank").AddComponent<Rigidbody>();
        // This is a plank joined to another plank, and Pieces is expected to find both of them
        // through the joint.
        Assert.Equal(2, SharkRaft.Pieces(plank.AddComponent<Rigidbody>()).Count);
        NpcModel model = Field<NpcModel>(typeof(SharkManager), "model");
        Assert.NotNull(Field<Shark>(typeof(SharkRagdoll), "owner"));
        Assert.NotNull(Field<ParticleSystem>(typeof(SharkBlood), "clouds"));
        Assert.NotEmpty(Field<List<Pool>>(typeof(SharkWater), "pools"));

        // Calls the unload hook directly, with no new level loaded, so the clearing is checked on
        // its own.
        BoneLib.Hooking.LevelUnloaded();
        Assert.Empty(Sharks);
        Assert.Empty(Field<List<Pool>>(typeof(SharkWater), "pools"));
        Assert.Null(Field<Shark>(typeof(SharkRagdoll), "owner"));
        Assert.Null(Field<ParticleSystem>(typeof(SharkBlood), "clouds"));
        Assert.Empty(Field<System.Collections.IList>(typeof(SharkRaft), "links"));
        Assert.Null(Field<Material[]>(model, "materials"));

        Host.Load();
        // The first MeshRenderer's material serves as the template. Changing its renderQueue after
        // the load shows that the next shark's material is built from the new template and is not
        // carried over from before the unload.
        UnityEngine.Object.FindObjectsOfType<MeshRenderer>()[0].sharedMaterial.renderQueue = 2450;
        Press("Put a shark in the water");
        Material again = Field<SharkAnimator>(Sharks[0], "animator").renderer.sharedMaterials[0];
        Assert.Equal(2450, again.renderQueue);
    }

    // One material a slot, from the level's template, in the tint and on the texture, with the maps the files have;
    // an attachment's matte material is made once and kept.
    [Fact]
    public void TheCharactersMaterialsAreMadeFromTheLevelsTemplate()
    {
        // Writes a test character, then copies its texture under the three map suffixes the
        // materials are expected to pick up.
        string folder = AssetFiles.Folder("dressed");
        NpcModelTest.WriteCharacter(folder);
        foreach (string map in new[] { "_mas", "_n", "_e" })
            File.Copy(Path.Combine(folder, "body.png"), Path.Combine(folder, "body" + map + ".png"), true);
        NpcModel model = new NpcModel("dressed", "beast", Color.red);
        Assert.True(model.Load());

        Material[] materials = model.Materials();
        Material m = Assert.Single(materials);
        Assert.Same(UnityEngine.Object.FindObjectsOfType<MeshRenderer>()[0].sharedMaterial.shader, m.shader);
        Assert.Equal((Color.red, "body", 0f, 0f), (m.color, m.mainTexture.name, m.GetFloat("_Metallic"), m.GetFloat("_Smoothness")));
        Assert.Equal("body_mas", m.GetTexture("_MetallicGlossMap").name);
        Assert.Equal("body_n", m.GetTexture("_BumpMap").name);
        Assert.Equal("body_e", m.GetTexture("_EmissionMap").name);
        Assert.Equal(Color.white, m.GetColor("_EmissionColor"));
        Assert.True(m.IsKeywordEnabled("_EMISSION") && m.IsKeywordEnabled("_NORMALMAP") && m.IsKeywordEnabled("_METALLICSPECGLOSSMAP"));
        // A second call returns the same array, so the materials are not built again.
        Assert.Same(materials, model.Materials());

        NpcAttachment blade = Assert.Single(model.attachments);
        Material worn = model.MaterialFor(blade);
        // The attachment's material is white and uses the attachment's own texture instead of the
        // model's tint.
        Assert.Equal((Color.white, blade.texture), (worn.color, worn.mainTexture));
        Assert.Same(worn, model.MaterialFor(blade));

        // Without the map files: no maps, no glow.
        NpcModelTest.WriteCharacter(AssetFiles.Folder("plain"));
        NpcModel plain = new NpcModel("plain", "beast", Color.red);
        Assert.True(plain.Load());
        Material p = plain.Materials()[0];
        Assert.Equal((null, null, null), (p.GetTexture("_MetallicGlossMap"), p.GetTexture("_BumpMap"), p.GetTexture("_EmissionMap")));
        Assert.False(p.IsKeywordEnabled("_EMISSION") || p.IsKeywordEnabled("_NORMALMAP") || p.IsKeywordEnabled("_METALLICSPECGLOSSMAP"));
    }
}
