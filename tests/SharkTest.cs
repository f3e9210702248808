/*
 * Checks the shark mod's menu page, its spawn limits and sizing, and the hunt's states and damage,
 * by pressing the spawn function and stepping the game through Host. Tests read the shark's
 * private "state" field as text, so the expected state names depend on its ToString. SharkManager
 * settings such as BreachChance, Grabs and Passive are set at a test's start to force one path
 * through the hunt. Host.Load reloads the level, which empties Sharks; it can also leave the water
 * out so that Host.Water can add a custom volume.
 */
using System.Linq;
using BoneLib.BoneMenu;
using UnityEngine;
using ValvaRel.Example;
using ValvaRel.Sharks;
using Xunit;

namespace ValvaRel.Tests;

// The mod's start, putting a shark in the water, and the hunt.
public class SharkTest : GameTest
{
    private static void PutOneIn() => Host.Menu<FunctionElement>("Put a shark in the water").Press();

    private static string State(Shark shark) => Field<object>(shark, "state").ToString();

    private float Health => player.health.curr_Health;

    [Fact]
    public void TheModLoadsItsPageItsSpawnItemAndItsHooks()
    {
        Page page = Host.Menu<Page>("Shark");
        // The page holds 21 elements, so adding or removing a menu entry changes this count.
        Assert.Equal(21, page.Elements.Count);
        Assert.NotNull(Host.Menu<FunctionElement>("Remove them all"));
        Assert.NotNull(Host.Menu<BoolElement>("Ignore me"));
        Assert.Contains(Spawnables.Items, item => item.title == "Shark");

        PutOneIn();
        Assert.Single(Sharks);
        // Reloading removes the shark put in before it.
        Host.Load();
        Assert.Empty(Sharks);
    }

    [Fact]
    public void ASharkIsPutInTheWaterNearThePlayerSizedToIt()
    {
        PutOneIn();
        Shark shark = Assert.Single(Sharks);
        Vector3 at = shark.Position;
        // The shark starts between y 0 and the surface, within 20 m of x 0, at full scale.
        Assert.InRange(at.y, 0f, Host.Surface);
        Assert.InRange(Mathf.Abs(at.x), 0f, 20f);
        Assert.Equal(1f, shark.root.transform.localScale.x);
        // The root and the renderer's object are both on layer 10.
        Assert.Equal((10, 10), (shark.root.layer, Field<SharkAnimator>(shark, "animator").renderer.gameObject.layer));

        // Water 2 m deep takes a shark no taller than that.
        Host.Load(water: false);
        Host.Water(Vector3.up, new Vector3(30f, 2f, 30f));
        PutOneIn();
        // For 2 m of water the scale is 2 / (1.9 × 1.2) ≈ 0.877, checked to three places.
        Assert.Equal(2f / (1.9f * 1.2f), Assert.Single(Sharks).root.transform.localScale.x, 3);
    }

    [Fact]
    public void RefusalsAreTold()
    {
        for (int i = 0; i < 7; i++) PutOneIn();
        // Seven presses give six sharks; the seventh is refused and the refusal is logged.
        Assert.Equal(6, Sharks.Count);
        Assert.Contains("That is enough sharks (6).", Log);

        Host.Load(water: false);
        PutOneIn();
        Assert.Empty(Sharks);
        // With the water gone no shark is made, and the log says why.
        Assert.Contains("There is no FluidLab water in this level for a shark.", Log);
    }

    [Fact]
    public void ItStalksChargesBitesHoldsAndDragsHerDown()
    {
        // A zero breach chance keeps the shark below the surface, so the stalk, charge and bite
        // path can be followed.
        SharkManager.BreachChance = 0f;
        PutOneIn();
        Shark shark = Sharks[0];
        Assert.True(Host.Run(10f, () => State(shark) == "Stalk"));
        Assert.True(Host.Run(30f, () => Health < 100f));
        // A bite takes 25 from 100 health, leaves the shark in Drag, plays bite1 and joins the
        // jaws to a body under the player.
        Assert.Equal(75f, Health);
        Assert.Equal("Drag", State(shark));
        Assert.Equal("bite1", shark.root.GetComponent<AudioSource>().lastPlayed.name);
        ConfigurableJoint jaws = shark.root.GetComponent<ConfigurableJoint>();
        Assert.True(jaws.connectedBody.transform.IsChildOf(player.transform));

        float bitten = Time.time, depth = shark.Position.y;
        // The jaw joint being destroyed marks the release, which is expected HoldSeconds after the
        // bite, within 0.1 s.
        Assert.True(Host.Run(10f, () => jaws == null));
        Assert.InRange(Time.time - bitten, SharkManager.HoldSeconds - 0.1f, SharkManager.HoldSeconds + 0.1f);
        // The hold costs five more hits of 25 × 0.25, so 75 − 31.25 = 43.75 remains. The shark
        // must also have dragged her more than 1 m deeper and be leaving.
        Assert.Equal(75f - 5 * 25f * 0.25f, Health);
        Assert.True(shark.Position.y < depth - 1f);
        Assert.Equal("Leave", State(shark));
    }

    [Fact]
    public void WithoutGrabbingItBitesAndSwimsOffAndIgnoringItNeverBites()
    {
        SharkManager.BreachChance = 0f;
        // With Grabs off, one bite of 25 still lands, but no joint is made and the shark is
        // leaving within a second.
        SharkManager.Grabs = false;
        PutOneIn();
        Assert.True(Host.Run(30f, () => Health < 100f));
        Host.Run(1f);
        Assert.Equal(75f, Health);
        Assert.Equal("Leave", State(Sharks[0]));
        Assert.Null(Sharks[0].root.GetComponent<ConfigurableJoint>());

        Host.Load();
        // With Passive on, 40 s in the water cost no health.
        SharkManager.Passive = true;
        PutOneIn();
        Host.Run(40f);
        Assert.Equal(100f, Health);
    }

    [Fact]
    public void AtTheSurfaceItBreachesAtHer()
    {
        SharkManager.BreachChance = 1f;
        PutOneIn();
        Shark shark = Sharks[0];
        float highest = float.MinValue;
        Assert.True(Host.Run(30f, () => State(shark) == "Breach"));
        Assert.True(Host.Run(10f, () =>
        {
            // The highest point reached during the breach must rise above the surface.
            highest = Mathf.Max(highest, shark.Position.y);
            return State(shark) != "Breach";
        }));
        Assert.True(highest > Host.Surface);
        // A breach bite hits 1.5 times harder: 100 − 25 × 1.5 = 62.5, and the shark then goes on
        // to Drag.
        Assert.Equal(100f - 25f * 1.5f, Health);
        Assert.Equal("Drag", State(shark));
    }

    [Fact]
    public void ItSpyhopsAtHerFromSomeWayOff()
    {
        SharkManager.BreachChance = 0f;
        PutOneIn();
        Shark shark = Sharks[0];
        Assert.True(Host.Run(30f, () => State(shark) == "Spyhop"));
        Vector3 across = player.physicsRig.torso.rbPelvis.position - shark.Position;
        // Only level distance counts: the spyhop begins 3 to 10 m from her pelvis.
        across.y = 0f;
        Assert.InRange(across.magnitude, 3f, 10f);
        Host.Run(1.5f);
        // After 1.5 s the nose points upward and the body sits within 1 m below the surface.
        Assert.True(shark.root.transform.forward.y > 0.3f);
        Assert.InRange(shark.Position.y, Host.Surface - 1f, Host.Surface);
    }
}
