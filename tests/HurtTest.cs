/*
 * Checks how the mod's shark is hurt and how it answers: gunshots unless cover is in the way, fast
 * hands and thrown things, blades that stick and are pulled out, and being badly hurt or killed.
 * Each test sets SharkManager's static settings, puts a shark in through the menu, drives the
 * world with Host.Run or Hooking.GunFired, and reads the shark's private health and state through
 * Field. Dispose turns the server flags off and clears LoopbackNetwork.Sent before the base class
 * puts the settings back.
 */
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using LabFusion.Network;
using UnityEngine;
using ValvaRel.Example;
using ValvaRel.Sharks;
using Xunit;

namespace ValvaRel.Tests;

public class HurtTest : GameTest
{
    public override void Dispose()
    {
        NetworkInfo.HasServer = NetworkInfo.IsHost = false;
        LoopbackNetwork.Sent.Clear();
        base.Dispose();
    }

    private Shark shark;
    private Gun gun;

    // A shark put in the water from the menu; a still one (Speed 0) for the hits, which are measured against it.
    private void PutIn(bool still = true)
    {
        if (still) SharkManager.Speed = 0f;
        Host.Menu<FunctionElement>("Put a shark in the water").Press();
        shark = Sharks[0];
    }

    private float Health => Field<float>(shark, "health");
    private string State => Field<object>(shark, "state").ToString();
    /// <summary>
    /// A point 0.35 local units behind the root's origin along its z axis, given in world space;
    /// shots and throws aim here.
    /// </summary>
    private Vector3 Middle => shark.root.transform.TransformPoint(0f, 0f, -0.35f);

    // A gun in the player's right hand, its muzzle 4 m to the side of the shark and aimed at it, fired.
    private void Fire(bool held = true)
    {
        if (gun == null)
        {
            gun = new GameObject("Gun").AddComponent<Gun>();
            gun.firePointTransform = new GameObject("Muzzle").transform;
            // With worldPositionStays false the muzzle keeps its zero local position and identity
            // rotation, so it sits exactly on the gun's origin.
            gun.firePointTransform.SetParent(gun.transform, false);
        }
        gun.transform.position = Middle + Vector3.right * 4f;
        // The muzzle stands 4 m along world x from Middle, and LookRotation(-right) turns its
        // forward back along -x, straight at Middle.
        gun.transform.rotation = Quaternion.LookRotation(-Vector3.right, Vector3.up);
        // held: false empties the local right hand, so the shot comes from a gun this player does
        // not hold.
        player.physicsRig.rightHand.attached = held ? gun.gameObject : null;
        Hooking.GunFired(gun);
    }

    // A loose thing for throwing.
    private static Rigidbody Thing(float mass, bool blade = false)
    {
        GameObject thing = new GameObject(blade ? "Knife" : "Brick");
        thing.AddComponent<SphereCollider>().radius = 0.1f;
        if (blade) thing.AddComponent<StabSlash>();
        Rigidbody rb = thing.AddComponent<Rigidbody>();
        rb.mass = mass;
        rb.useGravity = false;
        return rb;
    }

    // Moved at the shark from a metre to its side for a while, then stopped (there is no collision to stop it).
    private void Throw(Rigidbody thing, float speed, float seconds = 0.3f)
    {
        Vector3 side = shark.root.transform.right;
        thing.position = Middle + side;
        thing.velocity = -side * speed;
        Host.Run(seconds);
        // Zeroing the velocity stops the thing drifting on through later runs.
        thing.velocity = Vector3.zero;
    }

    [Fact]
    public void AShotFromTheGunInYourHandHurtsItUnlessCoverStopsIt()
    {
        SharkManager.Passive = true;
        PutIn(still: false);
        Fire();
        Assert.Equal(600f - 35f, Health);

        GameObject cover = new GameObject("Crate");
        cover.AddComponent<BoxCollider>().size = Vector3.one * 0.5f;
        // A 0.5 m crate halfway along the 4 m line of fire, so the shot meets it first and health
        // stays at 565.
        cover.transform.position = Middle + Vector3.right * 2f;
        Fire();
        Assert.Equal(565f, Health);

        // In a server a gun held by another player is that player's to tell about.
        Object.Destroy(cover);
        NetworkInfo.HasServer = NetworkInfo.IsHost = true;
        Host.Rig(new Vector3(3f, 6.7f, 0f)).physicsRig.rightHand.attached = gun.gameObject;
        // With a server up and another rig holding the gun, a shot with the local hand empty must
        // do nothing; held again, the next shot takes 35.
        Fire(held: false);
        Assert.Equal(565f, Health);
        Fire();
        Assert.Equal(530f, Health);
    }

    [Fact]
    public void FastHandsAndThrownThingsHurtItOnceACooldown()
    {
        SharkManager.Passive = true;
        SharkManager.MeleeDamage = 2f;
        PutIn();
        Rigidbody hand = player.physicsRig.rightHand.rb;

        Throw(hand, 2f, 0.5f);            // under 2.2: a touch
        Assert.Equal(600f, Health);
        Throw(hand, 3f);                  // (3 - 1.1) x 9 x 2, once though it stays in
        Assert.Equal(600f - 34.2f, Health, 3);

        Rigidbody brick = Thing(4f);
        Throw(brick, 2.9f);               // under 3 for a thing
        Assert.Equal(565.8f, Health, 3);
        Throw(brick, 5f);                 // (5 - 1.5) x 6 x sqrt(4 kg) x 2
        Assert.Equal(565.8f - 84f, Health, 3);

        Rigidbody held = Thing(4f);
        // The stub's physics never moves a kinematic body by its velocity, so this one stays a
        // metre off and health holds at 481.8.
        held.isKinematic = true;
        Throw(held, 5f);
        Assert.Equal(481.8f, Health, 3);
    }

    [Fact]
    public void ABladeSticksBleedsItMakesItThrashAndIsPulledOut()
    {
        SharkManager.Passive = true;
        PutIn();
        Rigidbody knife = Thing(2f, blade: true);
        // (5 - 1.5) x 6 x sqrt(2 kg) is about 29.7.
        float hit = (5f - 1.5f) * 6f * Mathf.Sqrt(2f);

        SharkManager.Sticks = false;
        Throw(knife, 5f, 0.4f);
        Assert.Null(knife.GetComponent<ConfigurableJoint>());
        SharkManager.Sticks = true;
        // A 30 kg blade must leave no joint anywhere; health is read after it so its damage is
        // left out of the checks below.
        Throw(Thing(30f, blade: true), 5f);
        Assert.Empty(Object.FindObjectsOfType<Joint>());
        float before = Health;

        Throw(knife, 5f, 0.1f);
        ConfigurableJoint joint = knife.GetComponent<ConfigurableJoint>();
        Assert.Same(shark.root.GetComponent<Rigidbody>(), joint.connectedBody);
        Assert.InRange(Health, before - hit - 60.5f, before - hit - 60f);   // and a few frames' bleeding
        before = Health;
        Host.Run(1f);
        // About 5 lost over one second of bleeding, checked to one decimal place.
        Assert.Equal(before - 5f, Health, 1);

        Hand hand = player.physicsRig.rightHand;
        hand.attached = knife.gameObject;
        hand.rb.position = knife.position;
        Host.Run(0.1f);
        Assert.Equal("Thrash", State);

        // The controller a metre out from the body, past the hand, for 0.3 s.
        Transform controller = player.controllerRig.rightController.transform;
        controller.position = knife.position + (knife.position - shark.Position).normalized;
        Host.Run(0.25f);
        // These use the stub's null rule: a destroyed joint compares equal to null though the
        // variable still holds it, which Assert.Null would not see.
        Assert.True(joint != null);
        Host.Run(0.1f);
        Assert.True(joint == null);
        Assert.Empty(Field<System.Collections.IList>(shark, "stuck"));

        before = Health;
        Throw(knife, 5f, 0.2f);
        Assert.True(Health < before);
        Assert.Null(knife.GetComponent<ConfigurableJoint>());
    }

    [Fact]
    public void HitHardItLetsGoAndBadlyHurtItFleesThenLeavesYouAloneAWhile()
    {
        SharkManager.Health = 100f;
        SharkManager.BulletDamage = 40f;
        PutIn(still: false);
        Assert.True(Host.Run(30f, () => State == "Drag"));
        Assert.True(player.physicsRig.ragdolled);

        Fire();                           // 12% or more frees her
        Host.Run(0.1f);
        Assert.False(player.physicsRig.ragdolled);
        Assert.Null(shark.root.GetComponent<ConfigurableJoint>());
        Fire();                           // 20 left of 100
        Assert.Equal("Flee", State);

        Vector3 you = player.physicsRig.torso.rbPelvis.position;
        float from = Vector3.Distance(shark.Position, you);
        Host.Run(1.5f);
        // Over 1.5 s it must gain more than 4 m on the player's pelvis.
        Assert.True(Vector3.Distance(shark.Position, you) > from + 4f);

        Assert.True(Host.Run(6f, () => State == "Patrol"));
        // Back to Patrol within 6 s, then no Stalk for the next 11.5 s, but Stalk within one more
        // second.
        Assert.False(Host.Run(11.5f, () => State == "Stalk"));
        Assert.True(Host.Run(1f, () => State == "Stalk"));
    }

    [Fact]
    public void KilledItLetsGoSinksBellyUpAndIsRemovedLater()
    {
        // 600 bullet damage matches the 600 starting health, so one shot kills.
        SharkManager.BulletDamage = 600f;
        SharkManager.CorpseSeconds = 5f;
        PutIn(still: false);
        Assert.True(Host.Run(30f, () => State == "Drag"));

        Fire();
        Assert.True(shark.Dead);
        Assert.False(player.physicsRig.ragdolled);
        Assert.Null(shark.root.GetComponent<ConfigurableJoint>());

        float depth = shark.Position.y;
        Host.Run(4.5f);
        Assert.True(shark.Position.y < depth - 1f);
        // After 4.5 s it is over a metre lower and nearly upside down, and still listed.
        Assert.True(shark.root.transform.up.y < -0.9f);
        Assert.Single(Sharks);
        // At 5.1 s, past CorpseSeconds, it is gone and out of the list.
        Host.Run(0.6f);
        Assert.True(shark.Gone);
        Assert.Empty(Sharks);
    }
}
