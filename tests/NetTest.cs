/*
 * Tests the mod's multiplayer messages over LoopbackNetwork, whose Sent list collects everything
 * the mod sends. Be sets the server, host and local id flags and runs one step so the mod takes up
 * the role. State and Event decode the kept messages, which the tests later Deliver by hand after
 * switching role. Step order within each test matters, since every role change drops the sharks of
 * the previous role.
 */
using System.Collections.Generic;
using System.Linq;
using BoneLib.BoneMenu;
using FluidLab;
using Il2CppSLZ.Marrow;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using UnityEngine;
using ValvaRel.Example;
using ValvaRel.Sharks;
using Xunit;

namespace ValvaRel.Tests;

// One process plays one player at a time: what the mod sends as host is read off the stand-in network and delivered
// when the process plays a guest, and the other way round. A role change drops every shark (its own job, tested last).
public class NetTest : GameTest
{
    public override void Dispose()
    {
        // Clears every flag Be sets and every player a test added, so the next test starts alone
        // with an empty send log.
        NetworkInfo.HasServer = NetworkInfo.IsHost = false;
        PlayerIDManager.LocalSmallID = 0;
        NetworkPlayer.Players.Clear();
        LoopbackNetwork.Sent.Clear();
        Host.Run(Host.Step);   // the mod sees it is alone again, as the next test begins
        base.Dispose();
    }

    private static void Be(bool host, byte id)
    {
        NetworkInfo.HasServer = true;
        NetworkInfo.IsHost = host;
        PlayerIDManager.LocalSmallID = id;
        // The mod takes these flags into account on a step, so a role only applies after this run.
        Host.Run(Host.Step);
    }

    private static void Press(string name) => Host.Menu<FunctionElement>(name).Press();

    /// <summary>
    /// Rebuilds a received message from the relayed bytes and sender, then reads the payload, so
    /// the tests see exactly what went over the wire.
    /// </summary>
    private static SharkState State(RelayedMessage m) => new ReceivedMessage(m.Bytes, m.Sender).ReadData<SharkStateData>().state;
    private static SharkEventData Event(RelayedMessage m) => new ReceivedMessage(m.Bytes, m.Sender).ReadData<SharkEventData>();

    private static List<RelayedMessage> States =>
        LoopbackNetwork.Sent.Where(m => m.Handler == typeof(SharkStateMessage)).ToList();

    private static List<RelayedMessage> Events(byte kind) =>
        LoopbackNetwork.Sent.Where(m => m.Handler == typeof(SharkEventMessage) && Event(m).kind == kind).ToList();

    /// <summary>
    /// Sums the live particles across all systems, which is used to tell whether blood was drawn.
    /// </summary>
    private static int Blood => Object.FindObjectsOfType<ParticleSystem>().Sum(p => p.particleCount);

    [Fact]
    public void WithFusionLoadedTheModRegistersItsModuleAndHandlers()
    {
        Assert.Contains(ModuleManager.Modules, m => m is SharkModule && m.Name == "Shark");
        Assert.IsType<SharkStateMessage>(ModuleMessageManager.Handlers[typeof(SharkStateMessage)]);
        Assert.IsType<SharkEventMessage>(ModuleMessageManager.Handlers[typeof(SharkEventMessage)]);
    }

    [Fact]
    public void TheHostTellsItsSharksAndAGuestShowsThemTillRemovedOrQuiet()
    {
        Press("Put a shark in the water");
        Host.Run(0.5f);
        Assert.Empty(LoopbackNetwork.Sent);   // alone, nothing goes out

        Be(host: true, id: 0);
        Press("Put a shark in the water");
        Host.Run(1f);
        ushort a = Sharks[0].netId, b = Sharks[1].netId;
        List<RelayedMessage> told = States;
        Assert.All(told, m => Assert.Same(CommonMessageRoutes.UnreliableToOtherClients, m.Route));
        // About 15 states per shark go out in the one second as host; the range of 14 to 16 allows
        // for frame timing.
        Assert.InRange(told.Count(m => State(m).id == a), 14, 16);
        Assert.InRange(told.Count(m => State(m).id == b), 14, 16);
        GameObject water = Object.FindObjectsOfType<LiquidVolume>()[0].gameObject;
        water.SetActive(false);   // the water goes: its sharks leave, and the host says so
        Host.Run(0.1f);
        Press("Remove them all");
        // Exactly one Remove for a, sent when its water was deactivated, and exactly one RemoveAll
        // for the press.
        RelayedMessage removeA = Events(SharkNet.Remove).Single(m => Event(m).shark == a);
        RelayedMessage removeAll = Events(SharkNet.RemoveAll).Single();

        Be(host: false, id: 2);
        // These are kept from the host's log before the switch; as a guest they are delivered by
        // hand, so their order and timing are set by the test.
        RelayedMessage firstA = told.First(m => State(m).id == a), lastA = told.Last(m => State(m).id == a);
        RelayedMessage lastB = told.Last(m => State(m).id == b);
        LoopbackNetwork.Deliver(firstA);
        LoopbackNetwork.Deliver(lastB);
        Shark shown = Sharks[0];
        Assert.True(shown.Puppet);
        // The first state places the puppet exactly. The later state is approached over 0.5 s to
        // within 2 cm, and the gap of more than 0.5 m between the two states proves the puppet
        // really moved.
        Assert.Equal(State(firstA).position, shown.Position);
        LoopbackNetwork.Deliver(lastA);
        Host.Run(0.5f);
        Assert.True((shown.Position - State(lastA).position).magnitude < 0.02f);
        Assert.True((State(firstA).position - State(lastA).position).magnitude > 0.5f);

        LoopbackNetwork.Deliver(removeA);
        Assert.True(shown.Gone);
        Shark other = Assert.Single(Sharks);
        LoopbackNetwork.Deliver(removeAll);
        Assert.True(other.Gone);
        Assert.Empty(Sharks);

        // Resending b's last state brings the shark back. With no further messages it stays for
        // 3.9 s and is gone by 4.1 s.
        LoopbackNetwork.Deliver(lastB);
        Host.Run(3.9f);
        Assert.Single(Sharks);
        Host.Run(0.2f);   // four seconds without a word from the host
        Assert.Empty(Sharks);
    }

    [Fact]
    public void AnotherPlayerInTheWaterIsBittenAndHeldOnHerOwnMachine()
    {
        RigManager her = Host.Rig(new Vector3(4f, Host.Surface - 1.3f, 4f));
        // Registers a remote player with small id 5, not owned locally, whose rig stands in the
        // water so the host's shark can go for her.
        NetworkPlayer.Players.Add(new NetworkPlayer
        {
            PlayerID = new PlayerID { SmallID = 5 }, NetworkEntity = new NetworkEntity { IsOwner = false },
            RigRefs = new RigRefs { RigManager = her },
        });
        // A one-second hold makes the Release event follow soon after the bite.
        SharkManager.HoldSeconds = 1f;
        player.transform.position += Vector3.up * 10f;   // the host is out of the water
        Be(host: true, id: 0);
        Press("Put a shark in the water");
        Assert.True(Host.Run(60f, () => Events(SharkNet.Bite).Count > 0));
        RelayedMessage bite = Events(SharkNet.Bite).Single();
        SharkEventData bit = Event(bite);
        // The bite names her id 5 and a quarter of her health, and its flag is sent as true.
        Assert.Equal(((byte)5, 0.25f, true), (bit.who, bit.amount, bit.flag));
        Assert.Same(CommonMessageRoutes.ReliableToOtherClients, bite.Route);
        Assert.Equal(100f, her.health.curr_Health);   // her damage is taken on her machine
        // This is the last state sent before the release; it later creates the shark on the guest
        // side.
        RelayedMessage seen = States.Last();
        Assert.True(Host.Run(5f, () => Events(SharkNet.Release).Count > 0));
        RelayedMessage release = Events(SharkNet.Release).Single();
        her.transform.position += Vector3.up * 10f;
        player.transform.position -= Vector3.up * 10f;   // now the host is the one in the water
        Assert.True(Host.Run(60f, () => Events(SharkNet.Blood).Count > 0));
        RelayedMessage blood = Events(SharkNet.Blood).Single();

        Be(host: false, id: 3);   // a guest who is not her sees the bite only
        LoopbackNetwork.Deliver(seen);
        float mine = player.health.curr_Health;
        int clouds = Blood;
        LoopbackNetwork.Deliver(bite);
        // A bystander guest loses no health and gets no hold joint, but does see the blood.
        Assert.Equal(mine, player.health.curr_Health);
        Assert.Null(Sharks[0].root.GetComponent<ConfigurableJoint>());
        Assert.True(Blood > clouds);

        // With the local id and the player rig both switched to hers, the same bite applies to
        // her: 100 minus 0.25 of 100 leaves 75. It also adds a joint to a body inside her rig and
        // ragdolls her until the release.
        PlayerIDManager.LocalSmallID = 5;   // the guest who is her takes the damage and the hold
        BoneLib.Player.RigManager = her;
        LoopbackNetwork.Deliver(bite);
        Assert.Equal(75f, her.health.curr_Health);
        ConfigurableJoint hold = Sharks[0].root.GetComponent<ConfigurableJoint>();
        Assert.True(hold.connectedBody.transform.IsChildOf(her.transform));
        Assert.True(her.physicsRig.ragdolled);
        LoopbackNetwork.Deliver(release);
        Assert.Null(Sharks[0].root.GetComponent<ConfigurableJoint>());
        Assert.False(her.physicsRig.ragdolled);

        clouds = Blood;
        LoopbackNetwork.Deliver(blood);
        // The blood message adds exactly 45 particles, spread over a 0.25 radius.
        Assert.Equal(clouds + 45, Blood);
        Assert.Equal(0.25f, Object.FindObjectsOfType<ParticleSystem>()[0].shape.radius);
    }

    [Fact]
    public void AGuestsHitsAndRequestsGoToTheHost()
    {
        Be(host: true, id: 0);
        Press("Put a shark in the water");
        Host.Run(0.2f);
        RelayedMessage seen = States.Last();

        Be(host: false, id: 2);
        LoopbackNetwork.Deliver(seen);
        Shark shown = Sharks[0];
        GameObject gun = new GameObject("Gun");
        Transform muzzle = new GameObject("Muzzle").transform;
        muzzle.SetParent(gun.transform, false);
        // The muzzle sits 3 m to the shark's side and is aimed back at it, so a shot from it lands
        // on the shark.
        muzzle.position = shown.Position + Vector3.right * 3f;
        muzzle.rotation = Quaternion.LookRotation(-Vector3.right, Vector3.up);
        Gun fired = gun.AddComponent<Gun>();
        fired.firePointTransform = muzzle;
        SharkManager.BulletDamage = 1000f;
        BoneLib.Hooking.GunFired(fired);
        Assert.Empty(Events(SharkNet.Hurt));   // not in her hand: someone else's shot
        player.physicsRig.rightHand.attached = gun;
        BoneLib.Hooking.GunFired(fired);
        RelayedMessage shot = Events(SharkNet.Hurt).Single();
        Assert.Equal((shown.netId, 1000f), (Event(shot).shark, Event(shot).amount));
        // A guest's hit goes to the server reliably, carrying the shark's netId and the full 1000
        // setting.
        Assert.Same(CommonMessageRoutes.ReliableToServer, shot.Route);

        Rigidbody fist = player.physicsRig.leftHand.rb;
        fist.position = shown.Position;
        // One step with the left hand's body moving at 5 m/s through the shark counts as a punch,
        // which is reported as 35.1.
        fist.velocity = Vector3.right * 5f;
        Host.Run(Host.Step);
        fist.velocity = Vector3.zero;
        Assert.Equal(35.1f, Event(Events(SharkNet.Hurt).Last()).amount, 2);

        Vector3 home = player.transform.position;
        Host.Water(new Vector3(100f, 4f, 0f), new Vector3(20f, 8f, 20f));
        player.transform.position = new Vector3(100f, 6.7f, 0f);
        Press("Put a shark in the water");
        // A guest pressing spawn only sends a request, and the request carries her head position.
        RelayedMessage ask = Events(SharkNet.PleaseSpawn).Single();
        Assert.Equal(BoneLib.Player.Head.position, Event(ask).point);
        Assert.Same(CommonMessageRoutes.ReliableToServer, ask.Route);
        Spawnables.Spawn("Shark", shown.Position);   // the prop in the water asks the host too
        // The spawnable prop also sends a request, making two. The guest still has only the shark
        // shown from the host.
        Assert.Equal((2, shown), (Events(SharkNet.PleaseSpawn).Count, Assert.Single(Sharks)));
        Press("Remove them all");
        Assert.Contains("The sharks are the host's: only the host can remove them.", Log);
        // Removal is refused on a guest: the refusal is logged, nothing is sent, and the shown
        // shark stays.
        Assert.Empty(Events(SharkNet.RemoveAll));
        Assert.False(shown.Gone);

        player.transform.position = home;
        Be(host: true, id: 0);
        // The request is served as host with the player moved back home, so the shark's placement
        // must come from the point in the message.
        LoopbackNetwork.Deliver(ask);
        Shark asked = Assert.Single(Sharks);
        Assert.InRange(asked.Position.x, 90f, 110f);   // in the water nearest the guest, not the host

        // The shark the guest hit was dropped with the role change here; the shot is addressed to this one.
        SharkEventData hurt = Event(shot);
        // Writes the new shark's id into the kept payload and serializes it back into the message
        // bytes.
        hurt.shark = asked.netId;
        NetWriter bytes = new NetWriter();
        hurt.Serialize(bytes);
        shot.Bytes = bytes.ToArray();
        SharkManager.Health = 100f;   // the host's setting: the most one message takes
        LoopbackNetwork.Deliver(shot);
        // The 1000 in the message is held to the Health setting of 100, so the hit takes 100 and
        // 500 remains.
        Assert.Equal(500f, Field<float>(asked, "health"));
    }

    [Fact]
    public void BecomingHostOrGuestDropsTheOtherRolesSharks()
    {
        Be(host: true, id: 0);
        Press("Put a shark in the water");
        Host.Run(0.2f);
        Shark own = Sharks[0];
        Be(host: false, id: 2);
        Assert.True(own.Gone);
        Assert.Empty(Sharks);

        LoopbackNetwork.Deliver(States.Last());
        Shark shown = Assert.Single(Sharks);
        NetworkInfo.HasServer = false;   // the server is gone: she decides alone
        Host.Run(Host.Step);
        Assert.True(shown.Gone);
        Assert.Empty(Sharks);
    }
}
