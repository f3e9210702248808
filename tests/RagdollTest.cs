/*
 * Drives the shark mod through its menu and checks what a held player's physics rig, headset and
 * room root do while bitten, after release, and with the limp, view and blood options switched
 * off. Most tests press the spawn function and wait with Host.Run until the first shark's private
 * "held" field is set. They then move the limp head, step the game and compare poses. The three
 * options are shared menu state, so Dispose turns each back on. Blood is checked through the
 * particle systems found in the scene.
 */
using System.Collections.Generic;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using UnityEngine;
using ValvaRel.Example;
using ValvaRel.Sharks;
using Xunit;

namespace ValvaRel.Tests;

// Going limp in the shark's jaws, seeing through the limp body's eyes, and the blood of a bite.
public class RagdollTest : GameTest
{
    private const string Limp = "Go limp while it holds you", Eyes = "See through the limp body's eyes", Blood = "Blood";

    private PhysicsRig Body => player.physicsRig;
    private Transform Head => Body.torso.rbHead.transform;
    private Transform Headset => player.controllerRig.headset;
    private Transform Room => player.controllerRig.vrRoot;

    public override void Dispose()
    {
        // Any option a test switched off is toggled back on, so the next test starts with all
        // three on. Toggle flips the value, which is why the value is checked first.
        foreach (string option in new[] { Limp, Eyes, Blood })
            if (!Host.Menu<BoolElement>(option).Value) Host.Menu<BoolElement>(option).Toggle();
        base.Dispose();
    }

    private void Bitten()
    {
        Host.Menu<FunctionElement>("Put a shark in the water").Press();
        // The bite counts as landed once the first shark's private "held" field names a rigidbody.
        // Host.Run's result for that condition, with a 30 s limit, is what gets asserted.
        Assert.True(Host.Run(30f, () => Sharks.Count > 0 && Field<Rigidbody>(Sharks[0], "held") != null));
    }

    // The limp head turned and moved, as the shark would throw it about.
    private void Throw() => Head.SetPositionAndRotation(Head.position + new Vector3(0.5f, -1f, 0.3f), Quaternion.AngleAxis(70f, Vector3.up) * Quaternion.AngleAxis(40f, Vector3.right));

    [Fact]
    public void HeldSheGoesLimpAndSeesThroughItsEyesUntilLetGo()
    {
        Bitten();
        // Being held must shut the rig down and ragdoll it, with the legs not kinematic.
        Assert.True(Body.shutdown && Body.ragdolled && !Body._legsKinematic);
        Throw();
        Host.Run(1f);
        // The headset is expected 0.08 m ahead of the head along the head's own forward axis, and
        // turned the same way within 0.1 degrees.
        Assert.True(Vector3.Distance(Head.position + Head.rotation * new Vector3(0f, 0f, 0.08f), Headset.position) < 0.001f);
        Assert.True(Quaternion.Angle(Head.rotation, Headset.rotation) < 0.1f);

        // Position and level facing are taken while she is still limp, so that standing up after
        // release can be shown not to jump the view.
        Vector3 at = Headset.position, facing = Vector3.ProjectOnPlane(Headset.forward, Vector3.up);
        Assert.True(Host.Run(SharkManager.HoldSeconds, () => !Body.ragdolled));
        Assert.False(Body.shutdown);
        // After release the room root must be upright again, and the headset's position and
        // flattened facing must be unchanged.
        Assert.True(Vector3.Angle(Room.up, Vector3.up) < 0.1f);
        Assert.True(Vector3.Distance(at, Headset.position) < 0.001f);
        Assert.True(Vector3.Angle(facing, Headset.forward) < 0.1f);
    }

    [Theory]
    [InlineData(Limp)]
    [InlineData(Eyes)]
    public void WithAnOptionOffSheStaysUpOrTheViewStays(string option)
    {
        Host.Menu<BoolElement>(option).Toggle();
        Bitten();
        // With the eyes option off she still goes limp; with the limp option off she is not
        // ragdolled at all.
        Assert.Equal(option == Eyes, Body.ragdolled);
        Throw();
        Host.Run(1f);
        // In both cases the room root keeps its zero local pose after the head is thrown.
        Assert.Equal((Vector3.zero, Quaternion.identity), (Room.localPosition, Room.localRotation));
    }

    [Fact]
    public void SheIsStoodUpWhenTheSharkIsGoneOrAfterTheLongestHold()
    {
        Bitten();
        // Destroying the shark's root must stand her up within one step.
        Object.Destroy(Sharks[0].root);
        Host.Run(Host.Step);
        Assert.False(Body.shutdown || Body.ragdolled);

        // A 60 s hold is longer than the cap. She is expected up after about 45 s, compared in
        // whole seconds, while the shark still holds the body.
        SharkManager.HoldSeconds = 60f;
        Bitten();
        float began = Time.time;
        Assert.True(Host.Run(50f, () => !Body.ragdolled));
        Assert.Equal(45f, Time.time - began, 0);
        Assert.NotNull(Field<Rigidbody>(Sharks[0], "held"));
    }

    [Fact]
    public void ABiteAGnawAndTheWoundSpillBloodFromTheOneCloud()
    {
        Host.Menu<FunctionElement>("Put a shark in the water").Press();
        List<int> spills = new List<int>();
        int had = 0;
        Assert.True(Host.Run(30f, () =>
        {
            ParticleSystem[] clouds = Object.FindObjectsOfType<ParticleSystem>();
            // Only a change in the first system's particle count is recorded, as the difference
            // from the last count seen.
            if (clouds.Length == 0 || clouds[0].particleCount == had) return false;
            spills.Add(clouds[0].particleCount - had);
            had = clouds[0].particleCount;
            return spills[^1] >= 10 && spills.Count > 1;   // a gnaw, with or without the wound's
        }));
        Assert.Equal(new[] { 45, 2 }, spills.GetRange(0, 2));   // the bite, then the wound
        // Every spill must come from the one particle system of that name.
        Assert.Equal("ValneLioSharkBlood", Assert.Single(Object.FindObjectsOfType<ParticleSystem>()).name);
    }

    [Fact]
    public void WithBloodOffNothingBleeds()
    {
        Host.Menu<BoolElement>(Blood).Toggle();
        Bitten();
        Host.Run(2f);
        // With blood off, no particle system exists at all after two seconds of being held.
        Assert.Empty(Object.FindObjectsOfType<ParticleSystem>());
    }
}
