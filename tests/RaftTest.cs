/*
 * Builds a floating raft of three jointed boards under the player and checks three things: when
 * the shark attacks it, what a bite does to the boards, joints and velocities, and the splashes a
 * breach makes. Dispose turns Attack rafts back on, so a test that leaves it off does not change
 * the next one.
 */
using System.Linq;
using BoneLib.BoneMenu;
using FluidLab;
using Il2CppSLZ.Marrow;
using UnityEngine;
using ValvaRel.Example;
using ValvaRel.Sharks;
using Xunit;

namespace ValvaRel.Tests;

public class RaftTest : GameTest
{
    private LiquidVolume Water => Object.FindObjectsOfType<LiquidVolume>()[0];

    public override void Dispose()
    {
        BoolElement rafts = Host.Menu<BoolElement>("Attack rafts");
        if (!rafts.Value) rafts.Toggle();
        base.Dispose();
    }

    // Three boards joined in a row at the surface; the player stands on the middle one, her pelvis out of the water.
    private Rigidbody[] Raft(float above = 0f)
    {
        player.transform.position += Vector3.up * (0.5f + above);
        Rigidbody[] boards = new Rigidbody[3];
        for (int i = 0; i < 3; i++)
        {
            GameObject board = new GameObject("Board" + i);
            // The boards sit at x -1.1, 0 and 1.1, 5 cm below the surface plus any extra height.
            // Each board after the first is jointed to the one before, which gives two joints.
            board.transform.position = new Vector3((i - 1) * 1.1f, Host.Surface + above - 0.05f, 0f);
            board.AddComponent<BoxCollider>().size = new Vector3(1f, 0.1f, 2f);
            board.AddComponent<ObjectDestructible>();
            boards[i] = board.AddComponent<Rigidbody>();
            boards[i].useGravity = false;
            if (i > 0) board.AddComponent<ConfigurableJoint>().connectedBody = boards[i - 1];
        }
        return boards;
    }

    private static float Health(Rigidbody board) => board.GetComponent<ObjectDestructible>().health;

    [Fact]
    public void TheSharkTearsABoardOffTheRaftUnderThePlayerOnlyWithAttackRaftsOn()
    {
        Rigidbody[] boards = Raft();
        // Breaches are off, so the only splash possible comes from the raft bite, and a RaftForce
        // of 2 doubles the throw.
        SharkManager.BreachChance = 0f;
        SharkManager.RaftForce = 2f;
        Host.Menu<FunctionElement>("Put a shark in the water").Press();
        Host.Menu<BoolElement>("Attack rafts").Toggle();
        // With the setting off, 20 s pass with no raft bite: the boards are untouched, both joints
        // are intact and there is no splash.
        Assert.False(Host.Run(20f, () => Log.Contains("bit a raft")));
        Assert.All(boards, board => Assert.Equal(100f, Health(board)));
        Assert.Equal(2, Object.FindObjectsOfType<ConfigurableJoint>().Length);
        Assert.Empty(Water.Splashes);

        Host.Menu<BoolElement>("Attack rafts").Toggle();
        Assert.True(Host.Run(30f, () => Log.Contains("bit a raft")));
        Rigidbody bitten = Assert.Single(boards, board => Health(board) < 100f);
        Assert.NotEqual(boards[1], bitten);   // a board further out than the one under her
        Assert.Equal(100f - SharkManager.RaftDamage, Health(bitten));
        ConfigurableJoint kept = Assert.Single(Object.FindObjectsOfType<ConfigurableJoint>());
        // The bitten board's joint is gone: the joint that remains has neither end on that board.
        Assert.DoesNotContain(bitten, new[] { kept.GetComponent<Rigidbody>(), kept.connectedBody });
        // thrown 3.5 m/s along the shark and 3 up, times RaftForce; the board it was torn from is pushed too
        Assert.Equal(7f, (bitten.velocity - Vector3.up * 6f).magnitude, 3);
        Assert.NotEqual(Vector3.zero, boards[1].velocity);
        var splash = Assert.Single(Water.Splashes);
        Assert.Equal((Host.Surface, 9f), (splash.position.y, splash.speed));
    }

    // Under takes only a moving piece near the water's top: not a fixed deck, nor a pier 3 m above the water.
    [Theory]
    [InlineData(true, 0f)]
    [InlineData(false, 3f)]
    public void ADeckThatIsFixedOrHighIsLeftAlone(bool fixedDeck, float above)
    {
        Rigidbody[] boards = Raft(above);
        foreach (Rigidbody board in boards) board.isKinematic = fixedDeck;
        Host.Menu<FunctionElement>("Put a shark in the water").Press();

        // The shark's private state is read by reflection and must stay Patrol for all 20 s.
        Assert.False(Host.Run(20f, () => Field<object>(Sharks[0], "state").ToString() != "Patrol"));
    }

    [Fact]
    public void ABreachSplashesLeavingTheWaterAndComingBack()
    {
        SharkManager.BreachChance = 1f;
        Host.Menu<FunctionElement>("Put a shark in the water").Press();

        Assert.True(Host.Run(40f, () => Water.Splashes.Count == 2));
        // Two splashes are expected, one leaving the water at speed 10 and one coming back at 12,
        // both on the surface line.
        Assert.Equal(new[] { 10f, 12f }, Water.Splashes.Select(s => s.speed));
        Assert.All(Water.Splashes, s => Assert.Equal(Host.Surface, s.position.y));
    }
}
