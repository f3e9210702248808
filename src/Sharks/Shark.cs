/*
 * Drives one shark in one pool as a physics body steered by a state machine. Each frame, Update
 * picks a target, which is the nearest player in the pool or else a raft piece, and runs the
 * current state (Patrol, Stalk, Charge, Bite, Drag, Leave, Flee, Spyhop, Breach, Thrash, Dead).
 * The states only set a wanted direction, speed, turn rate and steepest pitch, and Animate then
 * blends the bite and move clips over the swim cycle. FixedTick turns those wants into rotation
 * and velocity, bending them away from the pool edge, the floor and fixed obstacles, and checks
 * hands and loose objects against the body for damage and stuck blades. A bite either hurts the
 * local player and clamps a ConfigurableJoint at the mouth, or sends an event so the bitten
 * player's machine does both. A puppet copy on other machines only follows the pose from NetApply,
 * forwards hits to the owner and builds the grip in NetBite.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using ValvaRel.Zombies;
using Random = UnityEngine.Random;

namespace ValvaRel.Sharks
{
    // A shark that patrols a pool, stalks players and rafts in it, charges, breaches and bites.
    // It can hold and drag what it bites, is hurt by hits and stuck blades, and flees when badly hurt.
    public class Shark
    {
        /// <summary>
        /// Body and head sizes in unscaled local units along the root's forward axis. The colliders
        /// get size through the root's localScale, while world-space casts and overlaps multiply
        /// these values by size themselves.
        /// </summary>
        private const float BodyRadius = 0.45f;
        private const float BodyFront = 1.3f;
        private const float BodyBack = -2f;
        private const float MouthAhead = 0.45f;
        private const float HeadAt = 1.22f;
        private const float HeadRadius = 0.4f;
        private const float BellyDepth = 1.05f;
        private const float BackHeight = 0.6f;
        /// <summary>
        /// Swim speeds per unit of size: the states multiply them by SharkManager.Speed, and
        /// FixedTick multiplies the result by size.
        /// </summary>
        private const float CruiseSpeed = 1.5f;
        private const float StalkSpeed = 2.3f;
        private const float ChargeSpeed = 7.5f;
        private const float DragSpeed = 3.6f;
        private const float LeaveSpeed = 4.2f;
        private const float FleeSpeed = 6.5f;
        /// <summary>
        /// Size-normalised body speeds at which the cruise and chase tail clips play at rate 1 in
        /// Animate.
        /// </summary>
        private const float CruiseAnimSpeed = 1.6f;
        private const float ChaseAnimSpeed = 6f;
        /// <summary>
        /// Frames per second at which the bite clip advances, before SharkManager.BiteSpeed is
        /// applied in Snap.
        /// </summary>
        private const float BiteFps = 30f;
        /// <summary>
        /// Minimum impact speeds in CheckImpacts for a hand and for any other loose body; half of
        /// the threshold is taken off the speed before damage is worked out.
        /// </summary>
        private const float HandHitSpeed = 2.2f;
        private const float ObjectHitSpeed = 3f;
        /// <summary>
        /// Seconds before the same rigidbody can hurt the shark again, tracked in lastHitBy.
        /// </summary>
        private const float HitCooldown = 0.35f;
        private const float BreachSpeed = 11.5f;
        /// <summary>
        /// Frame positions in the breach clip, used by Breach and MovePose to time the open, shut
        /// and end of the leap.
        /// </summary>
        private const float BreachRunUp = 60f;
        private const float BreachWide = 78f;
        private const float BreachShut = 96f;
        private const float BreachDown = 120f;
        /// <summary>
        /// The spyhop clip is held on this one frame while its weight fades in and out.
        /// </summary>
        private const float SpyhopHeld = 110f;
        /// <summary>
        /// At most this many blades can be stuck in the body at once.
        /// </summary>
        private const int MostStuck = 4;
        /// <summary>
        /// A stuck blade comes out once the player's controller stays more than PullFar from the
        /// physical hand, pulling outward, for PullFor seconds in total.
        /// </summary>
        private const float PullFar = 0.45f;
        private const float PullFor = 0.3f;
        /// <summary>
        /// A thrash lasts at most ThrashLongest seconds, and after that no new thrash starts for
        /// ThrashRest seconds.
        /// </summary>
        private const float ThrashLongest = 14f;
        private const float ThrashRest = 6f;

        public readonly GameObject root;
        private readonly Pool pool;
        private readonly float size;
        private readonly SharkAnimator animator;
        private readonly NpcModel model;
        private readonly Rigidbody body;
        private readonly CapsuleCollider capsule;
        private readonly AudioSource voice;
        private readonly Transform jawLower;
        private readonly Transform jawUpper;
        /// <summary>
        /// Bite clip frame positions worked out once in the constructor from the clip's named
        /// frames; Charge, Snap and Animate move biteFrame between them.
        /// </summary>
        private readonly float biteOpenFrom;
        private readonly float biteWide;
        private readonly float biteSnap;
        private readonly float biteHoldFrom;
        private readonly float biteHoldTo;
        private readonly float biteEnd;
        /// <summary>
        /// A puppet mirrors a shark run on another machine: its body is kinematic and it runs
        /// PuppetUpdate and PuppetFixed instead of the AI.
        /// </summary>
        private readonly bool puppet;

        private State state;
        private float stateSince;
        private float health;
        private float fullHealth;
        private float diedAt;
        /// <summary>
        /// The wanted heading, speed, turn rate (degrees per second) and pitch limit (degrees) that
        /// every state writes and FixedTick reads.
        /// </summary>
        private Vector3 wantDirection;
        private float wantSpeed;
        private float turnRate = 50f;
        private float steepest = 50f;
        /// <summary>
        /// Smoothed roll in degrees and smoothed horizontal turn rate in degrees per second; both
        /// feed the pose and the bend of the model.
        /// </summary>
        private float bank;
        private float turning;
        /// <summary>
        /// Patrol waypoints are picked around home, which Stalk moves to the target's position.
        /// </summary>
        private Vector3 home;
        private Vector3 waypoint;
        private float waypointUntil;
        private float stalkFor;
        /// <summary>
        /// Time before which Patrol will not start a new stalk; Flee sets it 12 seconds ahead.
        /// </summary>
        private float wary;
        /// <summary>
        /// Counts the times it has left the target and come back; Circle uses its parity to choose
        /// between a shallow and a deep circle.
        /// </summary>
        private int passes;
        private float circleSign = 1f;
        private float biteFrame;
        private float biteWeight;
        /// <summary>
        /// Makes sure a bite resolves only once while the jaws sit at the snap frame.
        /// </summary>
        private bool biteLanded;
        private float nextRush;
        /// <summary>
        /// Set by Prey and RaftPrey each frame; spyhops and breaches need the target at the
        /// surface.
        /// </summary>
        private bool preyAtSurface;
        private Rigidbody raftPiece;
        private bool afterRaft;
        /// <summary>
        /// Whether SharkRagdoll.Begin succeeded for the current hold, so LetGo knows to call End.
        /// </summary>
        private bool ragdolled;
        private float nextBleed;
        private ConfigurableJoint hold;
        private Rigidbody held;
        /// <summary>
        /// Seconds left on the current grip; Drag counts it down and Hurt cuts it short.
        /// </summary>
        private float holdLeft;
        private float nextGnaw;
        private float nextThrash;
        private float thrashLeft;
        /// <summary>
        /// The player currently chosen as prey, their network id, and whether they are on this
        /// machine; Prey sets all three together.
        /// </summary>
        private RigManager preyRig;
        private byte preyId;
        private bool preyLocal = true;
        /// <summary>
        /// True while a grip is held on another player's machine, where the joint lives; LetGo then
        /// sends a release.
        /// </summary>
        private bool remoteHold;
        public ushort netId;
        /// <summary>
        /// Keyed by rigidbody instance ID, holding the last time that body hurt the shark.
        /// </summary>
        private readonly Dictionary<int, float> lastHitBy = new Dictionary<int, float>();

        /// <summary>
        /// An override pose (breach or spyhop) laid over the swim cycle; MovePose plays it and
        /// fades it out after the move ends.
        /// </summary>
        private string moveClip;
        private float moveFrame;
        private float moveWeight;
        private bool spyhopPlanned;
        private float spyhopFor;
        private float spyhopPitch;
        private Vector3 spyhopAt;
        private Vector3 lookAt;
        /// <summary>
        /// 0 while swimming to the start point below the target, 1 while rising at it, 2 while in
        /// the air.
        /// </summary>
        private int breachPhase;
        private float phaseSince;
        private Vector3 breachStart;
        private Vector3 breachTarget;
        private bool breachHit;
        private bool breachSnapping;

        /// <summary>
        /// The pose last received over the network and when it arrived; a puppet eases toward it,
        /// and netBite and netHolding track a grip made on this machine for a remote shark.
        /// </summary>
        private Vector3 netAt;
        private Quaternion netTurn = Quaternion.identity;
        private float netHeard;
        private float netSpeed;
        private float netBite;
        private bool netHolding;

        /// <summary>
        /// Blades jointed into the body; notAgainUntil holds, by instance ID, the time before which
        /// a blade that came out may not stick again.
        /// </summary>
        private readonly List<Stuck> stuck = new List<Stuck>();
        private readonly Dictionary<int, float> notAgainUntil = new Dictionary<int, float>();
        private bool ridden;
        private float thrashRestUntil;
        private float thrashTurnAt;
        private Vector3 thrashDirection;
        private float rollSign = 1f;
        private float nextWoundBleed;

        public bool Dead => state == State.Dead;
        public float DiedAt => diedAt;
        public bool Gone => root == null;
        public Vector3 Position => root.transform.position;
        /// <summary>
        /// Seconds since the last state arrived over the network, counted from construction if none
        /// has come yet.
        /// </summary>
        public float NetSilence => Time.time - netHeard;
        public bool Puppet => puppet;

        public Shark(NpcModel model, Pool pool, Vector3 position, Quaternion rotation, float size, bool puppet = false)
        {
            this.puppet = puppet;
            this.model = model;
            this.pool = pool;
            this.size = size;
            int layer = 10;
            root = new GameObject("ValneLioShark");
            root.layer = layer;
            root.transform.SetPositionAndRotation(position, rotation);
            // Scaling the root scales the colliders and the model with it, so the local dimensions
            // above hold at every size.
            root.transform.localScale = Vector3.one * size;
            animator = new SharkAnimator(model, root.transform, layer);
            // No back-face culling and no glow on the model's materials.
            foreach (Material material in animator.renderer.sharedMaterials)
            {
                if (material == null) continue;
                if (material.HasProperty("_Cull")) material.SetFloat("_Cull", 0f);
                if (material.HasProperty("_EmissionMap")) material.SetTexture("_EmissionMap", null);
                if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Color.black);
                if (material.HasProperty("_Emission")) material.SetFloat("_Emission", 0f);
                material.DisableKeyword("_EMISSION");
            }
            jawLower = animator.Bone("jaw_lower");
            jawUpper = animator.Bone("jaw_upper");

            capsule = root.AddComponent<CapsuleCollider>();
            // Direction 2 is the local Z axis. The capsule runs from BodyBack to BodyFront: a
            // height of 1.3 − (−2) = 3.3 with its centre at z = −0.35, before scaling.
            capsule.direction = 2;
            capsule.radius = BodyRadius;
            capsule.height = BodyFront - BodyBack;
            capsule.center = new Vector3(0f, 0f, (BodyFront + BodyBack) * 0.5f);
            // With zero friction and Minimum combine, every contact has zero friction, so the body
            // slides along walls and players instead of catching on them.
            var slick = new PhysicMaterial("ValneLioShark");
            slick.dynamicFriction = 0f;
            slick.staticFriction = 0f;
            slick.frictionCombine = PhysicMaterialCombine.Minimum;
            slick.bounciness = 0f;
            capsule.sharedMaterial = slick;
            SphereCollider head = root.AddComponent<SphereCollider>();
            head.center = new Vector3(0f, 0.08f, HeadAt);
            head.radius = HeadRadius;
            head.sharedMaterial = slick;

            body = root.AddComponent<Rigidbody>();
            // Mass grows with volume: size 1.2 gives 900 × 1.728 = 1555.2.
            body.mass = 900f * size * size * size;
            body.useGravity = false;
            body.drag = 0f;
            // Frozen rotation leaves turning to MoveRotation in FixedTick, so collisions cannot
            // spin it.
            body.freezeRotation = true;
            body.interpolation = RigidbodyInterpolation.Interpolate;
            if (puppet) body.isKinematic = true;
            // The network pose starts at the spawn point, so a puppet does not ease toward the
            // origin before its first update.
            netAt = position;
            netTurn = rotation;
            netHeard = Time.time;

            voice = root.AddComponent<AudioSource>();
            voice.playOnAwake = false;
            voice.spatialBlend = 1f;
            voice.minDistance = 2.5f;
            voice.maxDistance = 40f;

            // The bite window comes from the clip's named frames. For example, wide 39, snap 45
            // and a last frame of 120 give an open start of 30 and a hold loop from 48 to 98; the
            // Min calls keep the hold frames inside short clips.
            biteWide = animator.FrameOf("bite", "wide", 39f);
            biteSnap = animator.FrameOf("bite", "snap", 45f);
            biteEnd = animator.LastFrame("bite");
            biteOpenFrom = Mathf.Max(biteWide - 9f, 0f);
            biteHoldFrom = Mathf.Min(biteSnap + 3f, biteEnd);
            biteHoldTo = Mathf.Min(biteSnap + 53f, biteEnd);

            health = SharkManager.Health;
            fullHealth = health;
            home = position;
            waypoint = position;
            wantDirection = rotation * Vector3.forward;
            wantSpeed = CruiseSpeed;
            // Picks at random whether it circles clockwise or anticlockwise.
            circleSign = Random.value < 0.5f ? -1f : 1f;
            stateSince = Time.time;
            animator.Swim("cruise", 0f);
            // One animator pass with zero time so the model is posed before the first frame is
            // drawn.
            animator.Update(0f, 1f);
        }

        /// <summary>
        /// Fills the shared player list at most once per frame, however many sharks or checks ask
        /// for it.
        /// </summary>
        private static List<SharkPlayer> Everyone()
        {
            if (everyoneAt != Time.frameCount)
            {
                everyoneAt = Time.frameCount;
                SharkNet.Players(everyone);
            }
            return everyone;
        }
        private static readonly List<SharkPlayer> everyone = new List<SharkPlayer>();
        private static int everyoneAt = -1;
        // The chest and pelvis bodies of a player's physics rig.
        private static bool PlayerParts(PhysicsRig rig, out Rigidbody chest, out Rigidbody pelvis)
        {
            chest = null; pelvis = null;
            if (rig == null || rig.torso == null) return false;
            chest = rig.torso.rbChest;
            pelvis = rig.torso.rbPelvis;
            return chest != null && pelvis != null;
        }
        // The lower legs of a player's physics rig.
        private static void PlayerLegs(PhysicsRig rig, out Rigidbody left, out Rigidbody right)
        {
            left = null; right = null;
            if (rig == null) return;
            if (rig.legLf != null) left = rig.legLf._lowerRb;
            if (rig.legRt != null) right = rig.legRt._lowerRb;
        }

        /// <summary>The nearest player whose pelvis is in the pool; the aim point is the nearer lower leg.</summary>
        private bool Prey(out Vector3 point, out Vector3 velocity)
        {
            point = Vector3.zero; velocity = Vector3.zero;
            if (SharkManager.Passive || pool == null || pool.thing == null) return false;
            Vector3 here = root.transform.position;
            // True once the shark is committed to an attack: biting, dragging, or in the rising or
            // airborne breach phases.
            bool after = state == State.Bite || state == State.Drag
                || (state == State.Breach && breachPhase > 0);
            // While biting or dragging it keeps to the one it has; otherwise the nearest, favouring the last one.
            Rigidbody chest = null, pelvis = null;
            SharkPlayer who = default;
            float best = float.MaxValue;
            foreach (var candidate in Everyone())
            {
                if (candidate.rig == null) continue;
                if (after && preyRig != null && candidate.rig != preyRig) continue;
                if (!PlayerParts(candidate.rig.physicsRig, out Rigidbody candidateChest, out Rigidbody candidatePelvis)) continue;
                // Only players whose pelvis is inside the pool count as prey.
                if (!pool.Holds(candidatePelvis.position, 0f)) continue;
                // The current prey's squared distance is scaled by 0.4, so a new
                // player has to be more than about 1.58 times closer to take over.
                float d = (candidatePelvis.position - here).sqrMagnitude
                    * (candidate.rig == preyRig ? 0.4f : 1f);
                // Ties keep the earlier candidate, because only a strictly smaller weighted
                // distance replaces it.
                if (d >= best) continue;
                best = d; who = candidate; chest = candidateChest; pelvis = candidatePelvis;
            }
            if (pelvis == null) return false;
            // The winner becomes the remembered prey, which is the one favoured next frame and the
            // one held to during an attack.
            preyRig = who.rig; preyId = who.id; preyLocal = who.local;
            PlayerLegs(preyRig.physicsRig, out Rigidbody left, out Rigidbody right);
            // The aim point is the lower leg nearer the shark; with one leg it uses that one, and
            // with none it aims 0.45 below the pelvis.
            Rigidbody nearer = left != null && right != null
                ? ((left.position - here).sqrMagnitude < (right.position - here).sqrMagnitude ? left : right)
                : (left != null ? left : right);
            point = nearer != null ? nearer.position : pelvis.position + Vector3.down * 0.45f;
            velocity = pelvis.velocity;
            // At the surface means the chest is within 0.45 of the water's top.
            preyAtSurface = chest.position.y > pool.Top - 0.45f;
            return true;
        }

        /// <summary>The raft in the pool, if there is one and the shark is not already going at a person.</summary>
        private bool RaftPrey(out Vector3 point, out Vector3 velocity)
        {
            point = Vector3.zero; velocity = Vector3.zero;
            // Only when rafts are enabled; a missing deck also clears any remembered piece.
            if (!SharkManager.Rafts || SharkManager.Passive || pool.thing == null) return false;
            Rigidbody deck = SharkRaft.Under(pool);
            if (deck == null)
            {
                raftPiece = null;
                return false;
            }
            // During an attack it commits to one piece near the shark, picking again only when the
            // remembered piece is gone or has turned kinematic; outside an attack it aims at the
            // deck.
            if (state == State.Charge || state == State.Bite || state == State.Breach)
            {
                if (raftPiece == null || raftPiece.isKinematic)
                    raftPiece = SharkRaft.Pick(deck, root.transform.position);
            }
            else raftPiece = null;
            Rigidbody piece = raftPiece != null ? raftPiece : deck;
            // The aim point is the spot on the piece's bounds closest to the mouth, not the
            // piece's centre.
            point = piece.ClosestPointOnBounds(Mouth());
            velocity = piece.velocity;
            preyAtSurface = true;
            return true;
        }

        // Just in front of the nose, between the jaws, where a catch is made.
        private Vector3 Mouth()
        {
            // The jaws' up vectors are summed to get the direction the mouth opens toward; if they
            // nearly cancel it falls back to the body's forward.
            Vector3 between = (jawLower.position + jawUpper.position) * 0.5f;
            Vector3 dir = jawLower.up + jawUpper.up;
            dir = dir.sqrMagnitude > 0.01f ? dir.normalized : root.transform.forward;
            // The offset scales with size.
            return between + dir * (MouthAhead * size);
        }

        private void Enter(State next)
        {
            // Each fresh stalk has a 60% chance of planning a spyhop; returning from a spyhop
            // rolls nothing.
            if (next == State.Stalk && state != State.Spyhop) spyhopPlanned = Random.value < 0.6f;
            state = next;
            stateSince = Time.time;
            if (next == State.Charge)
            {
                // Each charge starts with the jaws closed at the open-start frame, so Charge can
                // open them as the target nears.
                biteFrame = biteOpenFrom;
                biteWeight = 0f;
            }
        }

        public void Update(float dt)
        {
            if (root == null) return;
            if (puppet) { PuppetUpdate(dt); return; }
            // A dead shark still updates its stuck blades, which may be pulled out, and lets the
            // bite pose go with a slow tail.
            if (state == State.Dead) { StuckUpdate(dt); animator.Over("bite", 0f, 0f, false); animator.Update(dt, 0.12f); return; }
            // If the pool object is gone or inactive, the shark removes itself.
            if (pool.thing == null || !pool.thing.activeInHierarchy) { Remove(); return; }

            Vector3 here = root.transform.position;
            bool prey = Prey(out Vector3 target, out Vector3 targetVelocity);
            afterRaft = false;
            // Rafts are considered only when no player is prey and it is not already dragging
            // someone.
            if (!prey && state != State.Drag)
            {
                prey = RaftPrey(out target, out targetVelocity);
                afterRaft = prey;
            }

            // Runs before the state logic because it can kill the shark or switch it to Thrash
            // this frame.
            StuckUpdate(dt);
            if (state == State.Dead) return;
            // While a player rides a stuck blade it ignores all prey.
            if (ridden) { prey = false; afterRaft = false; }
            float inState = Time.time - stateSince;

            switch (state)
            {
                case State.Patrol:
                    Patrol(here);
                    // Patrol turns to stalking only when the wary time has passed and the target
                    // is within SightRange.
                    if (prey && Time.time > wary && (target - here).magnitude < SharkManager.SightRange)
                    {
                        passes = 0;
                        stalkFor = Random.Range(5f, 10f);
                        Enter(State.Stalk);
                    }
                    break;
                case State.Stalk:
                    if (!prey) { Enter(State.Patrol); break; }
                    home = target;
                    Circle(here, target);
                    // A spyhop that starts takes over this frame's decision.
                    if (TrySpyhop(here, target, inState)) break;
                    // A target within 2.2 times size is charged at once.
                    if ((target - here).magnitude < 2.2f * size) { nextRush = 0f; Enter(State.Charge); }
                    else if (inState > stalkFor)
                    {
                        nextRush = 0f;
                        // When the stalk time runs out it tries a breach first and charges only if
                        // no breach is chosen.
                        if (!TryBreach(here, target)) Enter(State.Charge);
                    }
                    break;
                case State.Spyhop:
                    Spyhop(prey, target, inState);
                    break;
                case State.Breach:
                    Breach(here, prey, target, inState, dt);
                    break;
                case State.Thrash:
                    Thrash(inState);
                    break;
                case State.Charge:
                    if (!prey) { Enter(State.Leave); break; }
                    Charge(here, target, targetVelocity, inState);
                    break;
                case State.Bite:
                    Snap(dt, prey, target);
                    break;
                case State.Drag:
                    Drag(here, dt);
                    break;
                case State.Leave:
                    wantSpeed = LeaveSpeed * SharkManager.Speed;
                    turnRate = 70f;
                    steepest = 35f;
                    // With prey still present it waits 2.6 seconds, then stalks again for a
                    // shorter time, on the other circle direction and one pass further on; without
                    // prey it patrols after 1.5 seconds.
                    if (inState > (prey ? 2.6f : 1.5f))
                    {
                        if (prey)
                        {
                            passes++;
                            stalkFor = Random.Range(2.5f, 6f);
                            circleSign = -circleSign;
                            Enter(State.Stalk);
                        }
                        else Enter(State.Patrol);
                    }
                    break;
                case State.Flee:
                    wantSpeed = FleeSpeed * SharkManager.Speed;
                    turnRate = 90f;
                    steepest = 40f;
                    // Head away from the prey.
                    if (prey)
                    {
                        Vector3 away = here - target;
                        if (away.sqrMagnitude > 0.01f) wantDirection = away.normalized;
                    }
                    // After 7 seconds of fleeing it patrols, will not stalk for 12 seconds, and
                    // picks a new waypoint at once.
                    if (inState > 7f)
                    {
                        wary = Time.time + 12f;
                        waypointUntil = 0f;
                        Enter(State.Patrol);
                    }
                    break;
            }
            // Animation runs after the state logic so it shows this frame's bite and move values.
            Animate(dt);
        }

        // Drift around the pool at cruising speed, along waypoints inside it.
        private void Patrol(Vector3 here)
        {
            wantSpeed = CruiseSpeed * SharkManager.Speed;
            turnRate = 45f;
            steepest = 30f;
            // A new waypoint is picked when the current one times out after 22 seconds or is
            // within 2.5 times size.
            if (Time.time > waypointUntil || (waypoint - here).magnitude < 2.5f * size)
            {
                // A random offset of up to 26 around home, flattened to 30% vertically.
                Vector3 around = Random.insideUnitSphere * 26f;
                around.y *= 0.3f;
                // 70% of waypoints are shallow (0.6 times size down); the rest are 1.2 to 5 times
                // size deep.
                float depth = Random.value < 0.7f ? 0.6f * size : Random.Range(1.2f, 5f) * size;
                waypoint = pool.Inside(home + around, 2.5f * size, depth);
                // The waypoint's depth is clamped so it never goes below the pool's bottom.
                waypoint.y = Mathf.Max(pool.Top - depth, pool.Bottom);
                waypointUntil = Time.time + 22f;
            }
            Vector3 to = waypoint - here;
            if (to.sqrMagnitude > 0.01f) wantDirection = to.normalized;
        }

        /// <summary>Circles the target, tightening the circle over the stalk.</summary>
        private void Circle(Vector3 here, Vector3 target)
        {
            wantSpeed = StalkSpeed * SharkManager.Speed;
            turnRate = 75f;
            steepest = 35f;
            float inState = Time.time - stateSince;
            // The circle radius shrinks from 7.5 to 4.5, times size, over the stalk.
            // Sizes under 0.6 count as 0.6.
            float widest = Mathf.Lerp(7.5f, 4.5f, Mathf.Clamp01(inState / Mathf.Max(stalkFor, 0.1f))) * Mathf.Max(size, 0.6f);
            Vector3 away = here - target;
            // Just under the surface when the target is at it or on even passes; otherwise a little below the target.
            float under = preyAtSurface || passes % 2 == 0
                ? pool.Top - 0.6f * size
                : Mathf.Min(target.y - 0.3f * size, pool.Top - 0.6f * size);
            away.y = 0f;
            float distance = away.magnitude;
            Vector3 side = distance > 0.05f ? away / distance : root.transform.right;
            // The tangent, times circleSign, sets the direction of travel around the target; the
            // radial part corrects the distance. With widest 6, at a distance of 9 it is (6−9)/6 =
            // −0.5, steering inward, and at 3 it is +0.5, steering outward.
            Vector3 want = Vector3.Cross(Vector3.up, side) * circleSign + side * Mathf.Clamp((widest - distance) / widest, -1f, 1f) * 1.4f;
            // The vertical part is proportional to the depth error, clamped to ±0.5 so it climbs
            // and dives gently.
            want.y = Mathf.Clamp((under - here.y) * 0.4f, -0.5f, 0.5f);
            wantDirection = want.normalized;
        }

        private void Charge(Vector3 here, Vector3 target, Vector3 targetVelocity, float inState)
        {
            wantSpeed = ChargeSpeed * SharkManager.Speed;
            turnRate = 150f;
            steepest = 70f;
            Vector3 mouth = Mouth();
            float now = (target - mouth).magnitude;
            // Its speed, floored at cruise, gives reach, the seconds to the target. At a gap of 6
            // and a speed of 7.5, reach is 0.8, so it leads the target by its velocity for 0.6
            // seconds, the cap.
            float covered = Mathf.Max(body.velocity.magnitude, CruiseSpeed);
            float reach = now / covered;
            Vector3 lead = target + targetVelocity * Mathf.Min(reach, 0.6f) - mouth;
            if (lead.sqrMagnitude > 0.001f) wantDirection = lead.normalized;
            // The rush sound plays within 9 of the target, at most once every 6 seconds.
            if (Time.time > nextRush && now < 9f)
            {
                nextRush = Time.time + 6f;
                Say("rush", 0.8f);
            }
            // Open the mouth ahead of the hit, so the jaws are already coming down as the snout closes.
            float longest = 0.5f / Mathf.Max(SharkManager.BiteSpeed, 0.25f) + 0.15f;
            if (reach < longest)
            {
                biteWeight = Mathf.MoveTowards(biteWeight, 1f, Time.deltaTime * 6f);
                // Max keeps the jaw frame from going back when reach grows again for a moment.
                biteFrame = Mathf.Max(biteFrame, Mathf.Lerp(biteWide, biteOpenFrom, Mathf.Clamp01(reach / longest)));
            }
            else if (biteWeight > 0f && biteFrame <= biteWide)
            {
                biteWeight = Mathf.MoveTowards(biteWeight, 0f, Time.deltaTime * 2f);
                if (biteWeight <= 0f) biteFrame = biteOpenFrom;
            }
            // Contact is 0.55 times size from the mouth, or 0.85 for a raft, plus one frame of
            // travel, so a fast approach cannot pass through the range between two frames.
            bool contact = now < (afterRaft ? 0.85f : 0.55f) * size + covered * Time.deltaTime;
            if (contact)
            {
                biteWeight = 1f;
                biteFrame = Mathf.Max(biteFrame, biteWide - 2f);
                biteLanded = false;
                Enter(State.Bite);
            }
            // Ran past it: come back around rather than charge into what is behind.
            else if (Vector3.Dot(target - here, root.transform.forward) < 0f && (target - here).magnitude < 4f * size && inState > 1f
                     || inState > 7f)
            {
                wantDirection = root.transform.forward;
                Enter(State.Leave);
            }
        }

        // The snap itself: the jaws close, and whatever is in reach is hurt and, if grabbing is on, held.
        private void Snap(float dt, bool prey, Vector3 target)
        {
            // Slows to a fixed 4.5 (before Speed) while the jaws close, still turning to keep the
            // mouth on the target.
            wantSpeed = 4.5f * SharkManager.Speed;
            turnRate = 120f;
            if (prey)
            {
                Vector3 at = target - Mouth();
                if (at.sqrMagnitude > 0.001f) wantDirection = at.normalized;
            }
            biteWeight = 1f;
            biteFrame += BiteFps * SharkManager.BiteSpeed * dt;
            // Until the jaws reach the snap frame nothing is resolved; after that they are pinned
            // at snap.
            if (biteFrame < biteSnap) return;
            biteFrame = biteSnap;
            if (biteLanded) return;
            biteLanded = true;
            if (afterRaft)
            {
                BiteRaft(target);
                wantDirection = root.transform.forward;
                Enter(State.Leave);
                return;
            }
            // Caught returns null when no leg or pelvis is within reach of the mouth at the moment
            // of the snap, which counts as a miss.
            Rigidbody body = prey ? Caught() : null;
            Say("bite", 1f);
            if (body == null)
            {
                wantDirection = root.transform.forward;
                Enter(State.Leave);
                return;
            }
            SharkBlood.Spill(body.worldCenterOfMass, 45, 0.25f * size);
            if (!preyLocal)
            {
                // The prey is on another machine; it takes the damage and the grip there.
                SharkNet.SendEvent(SharkNet.Bite, netId, preyId, SharkManager.Damage, body.worldCenterOfMass, SharkManager.Grabs);
                if (SharkManager.Grabs)
                {
                    HoldFromAfar();
                    Enter(State.Drag);
                }
                else
                {
                    wantDirection = root.transform.forward;
                    Enter(State.Leave);
                }
                return;
            }
            // The local player takes the damage here, and only the blood is broadcast.
            HurtPlayer(SharkManager.Damage);
            SharkNet.SendEvent(SharkNet.Blood, netId, 0, 0f, body.worldCenterOfMass, false);
            // With grabbing off, or if the joint cannot be made, it leaves instead of dragging.
            if (SharkManager.Grabs && TakeHold(body)) Enter(State.Drag);
            else
            {
                wantDirection = root.transform.forward;
                Enter(State.Leave);
            }
        }

        // Holds a player on another machine; the joint is made on theirs.
        private void HoldFromAfar()
        {
            // Starts the same timers as TakeHold, but no joint is made on this machine; Drag then
            // runs on timers alone.
            remoteHold = true;
            holdLeft = SharkManager.HoldSeconds;
            nextGnaw = Time.time + 1f;
            nextThrash = Time.time + 0.6f;
            nextBleed = 0f;
        }

        // Bites the raft piece in reach: tears it off if it can and throws it.
        private void BiteRaft(Vector3 point, float strength = 1f)
        {
            Rigidbody piece = raftPiece;
            raftPiece = null;
            Say("bite", 1f);
            // The piece must be within 0.9 × max(size, 0.7) + 0.3 of the mouth, which is 1.2 at
            // size 1; otherwise the bite only makes its sound.
            if (piece == null || (piece.ClosestPointOnBounds(Mouth()) - Mouth()).magnitude > 0.9f * Mathf.Max(size, 0.7f) + 0.3f) return;
            try
            {
                Vector3 from = root.transform.forward;
                var gone = new List<Rigidbody>();
                // TearOff returns how many joints broke and fills gone with the bodies that came
                // off.
                int broke = SharkRaft.TearOff(piece, gone);
                float push = SharkManager.RaftForce * Mathf.Max(size, 0.5f) * strength;
                // The piece is thrown forward and up, higher (4.5 rather than 3) when nothing tore
                // off, scaled by RaftForce, size and strength; breaches bite with strength 1.7.
                Vector3 up = (from * 3.5f + Vector3.up * (broke > 0 ? 3f : 4.5f)) * push;
                piece.AddForce(up, ForceMode.VelocityChange);
                piece.AddTorque(Random.onUnitSphere * 4f * push, ForceMode.VelocityChange);
                // What came off is pushed along the way the shark is going.
                foreach (Rigidbody part in gone)
                {
                    if (part == null || part.isKinematic) continue;
                    part.AddForceAtPosition((from * CruiseSpeed + Vector3.up * 1.2f) * push, point, ForceMode.VelocityChange);
                }
                SharkRaft.Damage(piece, from, SharkManager.RaftDamage);
                thrashLeft = 0.6f;
                Say("thrash", 0.9f);
                SharkWater.Splash(pool, new Vector3(point.x, pool.Top, point.z), 9f, 0.8f * size);
                MelonLogger.Msg("Shark: bit a raft" + (broke > 0 ? ", tore a piece off (" + broke + " joints)" : " (one piece: heaved it)"));
            }
            catch (Exception failure)
            {
                MelonLogger.Warning("Shark could not bite the raft: " + failure.Message);
            }
        }

        // The part of the prey's body nearest the mouth, if it is in reach: a lower leg or the pelvis.
        private Rigidbody Caught()
        {
            var physics = preyRig != null ? preyRig.physicsRig : Player.PhysicsRig;
            if (!PlayerParts(physics, out Rigidbody chest, out Rigidbody pelvis)) return null;
            PlayerLegs(physics, out Rigidbody left, out Rigidbody right);
            Vector3 mouth = Mouth();
            // Reach is 0.75 × max(size, 0.7) + 0.25, which is 1.0 at size 1.
            float enough = 0.75f * Mathf.Max(size, 0.7f) + 0.25f;
            Rigidbody best = null;
            float nearest = enough;
            foreach (var part in new[] { left, right, pelvis })
            {
                if (part == null) continue;
                // The pelvis counts as a little further, so a leg is preferred.
                float distance = (part.worldCenterOfMass - mouth).magnitude;
                // For example, a leg 0.8 from the mouth beats a pelvis at 0.6, because the pelvis
                // counts as 0.9.
                if (part == pelvis) distance += 0.3f;
                if (distance >= nearest) continue;
                best = part;
                nearest = distance;
            }
            return best;
        }

        // Clamps the jaws on the chosen part with a spring joint; it lets go when the hold time runs out.
        private bool TakeHold(Rigidbody body)
        {
            try
            {
                // Ragdoll the player first, if that is on.
                if (SharkManager.Ragdoll) ragdolled = SharkRagdoll.Begin(this);
                // A kinematic part would not follow the joint, so the pelvis is held instead.
                if (body.isKinematic && PlayerParts(Player.PhysicsRig, out Rigidbody chest, out Rigidbody pelvis)) body = pelvis;
                hold = root.AddComponent<ConfigurableJoint>();
                hold.autoConfigureConnectedAnchor = false;
                hold.connectedBody = body;
                // The joint's anchor is the mouth in the shark's local space, and the connected
                // anchor is the part's centre of mass, so the drive pulls that point to the mouth.
                hold.anchor = root.transform.InverseTransformPoint(Mouth());
                hold.connectedAnchor = body.transform.InverseTransformPoint(body.worldCenterOfMass);
                // All motion is free, and the position drive acts as a spring between the two
                // anchors; this lets the body swing instead of being welded to the mouth.
                hold.xMotion = hold.yMotion = hold.zMotion = ConfigurableJointMotion.Free;
                hold.angularXMotion = hold.angularYMotion = hold.angularZMotion = ConfigurableJointMotion.Free;
                // Spring, damping and maximum force all scale with SharkManager.Pull.
                JointDrive drive = new JointDrive { positionSpring = 4500f * SharkManager.Pull, positionDamper = 450f * SharkManager.Pull, maximumForce = 3500f * SharkManager.Pull };
                hold.xDrive = drive; hold.yDrive = drive; hold.zDrive = drive;
                hold.enableCollision = false;
                held = body;
                holdLeft = SharkManager.HoldSeconds;
                nextGnaw = Time.time + 1f;
                nextThrash = Time.time + 0.6f;
                nextBleed = 0f;
                return true;
            }
            catch (Exception failure)
            {
                // A failure part way through is undone by LetGo, which also ends any ragdoll
                // already started.
                MelonLogger.Warning("Shark could not take hold: " + failure.Message);
                LetGo();
                return false;
            }
        }

        private void LetGo()
        {
            // Undoes a grip of either kind: it destroys the joint, ends the ragdoll and, for a
            // remote grip, sends the release.
            if (hold != null) UnityEngine.Object.Destroy(hold);
            hold = null; held = null;
            if (ragdolled) SharkRagdoll.End(this);
            ragdolled = false;
            if (remoteHold)
            {
                remoteHold = false;
                SharkNet.SendEvent(SharkNet.Release, netId, 0, 0f, default, false);
            }
        }

        private void Drag(Vector3 here, float dt)
        {
            // A grip held on another machine has no joint on this one.
            if (!remoteHold && (hold == null || held == null))
            {
                LetGo();
                wantDirection = root.transform.forward;
                Enter(State.Leave);
                return;
            }
            wantSpeed = DragSpeed * SharkManager.Speed;
            turnRate = 80f;
            steepest = 60f;
            // Swim in a slow turn and head down, staying above the floor.
            float floor = pool.Bottom + 1.2f * size;
            if (Physics.Raycast(here, Vector3.down, out RaycastHit below, 60f, ~0, QueryTriggerInteraction.Ignore) && !Mine(below.collider))
                floor = Mathf.Max(floor, below.point.y + 1.2f * size);
            Vector3 flat = root.transform.forward;
            flat.y = 0f;
            flat = flat.sqrMagnitude > 0.01f ? flat.normalized : Vector3.forward;
            // Turning its own heading 25° each frame keeps it swimming in a steady circle.
            flat = Quaternion.AngleAxis(circleSign * 25f, Vector3.up) * flat;
            float fall = here.y - floor;
            // Above the floor it dives at a slope of 0.6 times the height left, clamped to
            // 0.3–1.6, and levels off within 0.5 of the floor.
            flat.y = fall > 0.5f ? -Mathf.Clamp(fall * 0.6f, 0.3f, 1.6f) : 0f;
            wantDirection = flat.normalized;
            // The anchor follows the mouth as the jaws animate, so the held part stays between
            // them.
            if (hold != null) hold.anchor = root.transform.InverseTransformPoint(Mouth());
            if (Time.time > nextThrash)
            {
                nextThrash = Time.time + Random.Range(1.4f, 2.6f);
                thrashLeft = 0.7f;
                Say("thrash", 0.9f);
            }
            // Every second it gnaws for a quarter of the bite damage; on a remote grip only the
            // blood is shown here, since the damage happens on the player's machine.
            if (Time.time > nextGnaw)
            {
                nextGnaw = Time.time + 1f;
                if (!remoteHold) HurtPlayer(SharkManager.Damage * 0.25f);
                SharkBlood.Spill(Mouth(), 10, 0.2f * size);
            }
            if (Time.time > nextBleed)
            {
                nextBleed = Time.time + 0.2f;
                SharkBlood.Spill(held != null ? held.worldCenterOfMass : Mouth(), 2, 0.1f);
            }
            // Hurt also shortens holdLeft, so a hard hit can end the grip here on the next frame.
            holdLeft -= dt;
            if (holdLeft <= 0f)
            {
                LetGo();
                wantDirection = root.transform.forward;
                Enter(State.Leave);
            }
        }

        private void Animate(float dt)
        {
            if (state == State.Drag)
            {
                // While dragging, the bite clip loops over its hold section: with a hold end of
                // 98, frame 99 wraps to 48 + 1 = 49.
                biteWeight = 1f;
                biteFrame += BiteFps * dt;
                if (biteFrame > biteHoldTo) biteFrame = biteHoldFrom + (biteFrame - biteHoldTo);
            }
            else if (state != State.Charge && state != State.Bite && biteWeight > 0f)
            {
                // After a bite it skips the rest of the hold section and plays on to the clip's
                // end at 45 frames per second.
                if (biteFrame >= biteSnap && biteFrame < biteHoldTo) biteFrame = biteHoldTo;
                biteFrame = Mathf.Min(biteFrame + 45f * dt, biteEnd);
                // The weight fades in the last 12 frames, or at once if the jaws never reached
                // snap; once faded, the frame resets for the next bite.
                if (biteFrame >= biteEnd - 12f || biteFrame < biteSnap) biteWeight = Mathf.MoveTowards(biteWeight, 0f, dt * 2.5f);
                if (biteWeight <= 0f) biteFrame = biteOpenFrom;
            }
            // An active breach or spyhop pose replaces the bite layer.
            if (!MovePose(dt)) animator.Over("bite", biteFrame, biteWeight, false);
            thrashLeft = Mathf.Max(thrashLeft - dt, 0f);
            // Shake is a 38 radians-per-second wobble of 16 degrees that fades out over the last
            // 0.25 seconds of thrashLeft.
            animator.shake = thrashLeft > 0f ? Mathf.Sin(Time.time * 38f) * 16f * Mathf.Clamp01(thrashLeft / 0.25f) : 0f;
            // Bend follows the turn rate, reaching full at 70 degrees per second.
            animator.bend = Mathf.MoveTowards(animator.bend, Mathf.Clamp(turning / 70f, -1f, 1f), dt * 2.5f);
            // Speed is divided by size so large and small sharks switch clips at the same relative
            // speed.
            float speed = body != null ? body.velocity.magnitude / Mathf.Max(size, 0.2f) : 0f;
            // Two thresholds give a dead band: it switches to chase above 3.6 and back
            // to cruise below 2.8, so the clip does not flicker.
            bool hurry = animator.Swimming == "chase" ? speed > 2.8f : speed > 3.6f;
            animator.Swim(hurry ? "chase" : "cruise", 0.6f);
            float tailRate = hurry ? speed / ChaseAnimSpeed : speed / CruiseAnimSpeed;
            animator.Update(dt, Mathf.Clamp(tailRate, 0.55f, 2.2f));
        }

        private void Say(string kind, float volume)
        {
            AudioClip clip = model.Sound(kind);
            if (clip != null && voice != null)
            {
                // A small random pitch shift keeps repeated sounds from sounding the same.
                voice.pitch = Random.Range(0.92f, 1.08f);
                voice.PlayOneShot(clip, volume);
            }
        }

        /// <summary>
        /// Hurts only the local player; share is a fraction of maximum health, so 0.25 takes a
        /// quarter of it.
        /// </summary>
        private static void HurtPlayer(float share)
        {
            var rig = Player.RigManager;
            if (rig == null || share <= 0f) return;
            try
            {
                var health = rig.health;
                var player = health != null ? health.TryCast<Player_Health>() : null;
                if (player != null) player.TAKEDAMAGE(health.max_Health * share);
            }
            catch (Exception failure)
            {
                MelonLogger.Warning("Shark could not hurt the player: " + failure.Message);
            }
        }

        // ---- Motion ------------------------------------------------------------------------

        public void FixedTick(float dt)
        {
            if (root == null || body == null) return;
            if (puppet) { PuppetFixed(dt); return; }
            // Dead sharks only sink.
            if (state == State.Dead) { Sink(dt); return; }
            Vector3 here = body.position;
            // Spyhop and the airborne breach move the body directly; impacts are still checked.
            if (SpecialMotion(here, dt)) { CheckImpacts(); return; }
            Vector3 facing = body.rotation * Vector3.forward;
            Vector3 want = wantDirection.sqrMagnitude > 0.001f ? wantDirection.normalized : facing;
            // During the breach rise the edge pull is skipped so it can leave the water.
            if (state != State.Breach || breachPhase != 1) want = KeepIn(here, want);
            want = Avoid(here, facing, want);
            // Pitch is limited to steepest: at 30 degrees the vertical part is capped at sin 30° =
            // 0.5, and the horizontal part is rescaled to keep a unit vector.
            float wanted = Mathf.Sin(steepest * Mathf.Deg2Rad);
            if (Mathf.Abs(want.y) > wanted)
            {
                Vector3 flat = new Vector3(want.x, 0f, want.z);
                flat = flat.sqrMagnitude > 0.0001f ? flat.normalized : new Vector3(facing.x, 0f, facing.z).normalized;
                want = flat * Mathf.Sqrt(1f - wanted * wanted) + Vector3.up * (Mathf.Sign(want.y) * wanted);
            }
            // Turning is limited to turnRate degrees per second; a fourth argument of 0 keeps the
            // length unchanged.
            Vector3 turned = Vector3.RotateTowards(facing, want, turnRate * Mathf.Deg2Rad * dt, 0f);
            if (turned.sqrMagnitude < 0.0001f) turned = facing;
            turned.Normalize();
            float swing = Vector3.SignedAngle(new Vector3(facing.x, 0f, facing.z), new Vector3(turned.x, 0f, turned.z), Vector3.up);
            // Smoothed horizontal turn rate in degrees per second, used for bank and bend.
            turning = Mathf.Lerp(turning, dt > 0f ? swing / dt : 0f, 0.15f);
            float roll = state == State.Thrash ? rollSign * 55f : 0f;
            // It banks into the turn at 0.3 degrees per degree-per-second, up to 32, plus a
            // 55-degree roll while thrashing.
            bank = Mathf.Lerp(bank, Mathf.Clamp(-turning * 0.3f, -32f, 32f) + roll, 0.08f);
            Quaternion pose = Quaternion.LookRotation(turned, Vector3.up) * Quaternion.AngleAxis(bank, Vector3.forward);
            body.MoveRotation(pose);
            // It slows by up to 40% while its heading is 90 degrees or more off the wanted one.
            float speed = wantSpeed * size * Mathf.Lerp(1f, 0.6f, Mathf.Clamp01(Vector3.Angle(turned, want) / 90f));
            // Inertia is the acceleration in units per second per second, times size: loose for
            // breach, charge, flee and thrash, and sluggish otherwise.
            float inertia = state == State.Breach ? 16f : state == State.Charge || state == State.Flee || state == State.Thrash ? 9f : 4f;
            body.velocity = Vector3.MoveTowards(body.velocity, turned * speed, inertia * size * dt);
            CheckImpacts();
        }

        // Near the edge of the pool the heading is pulled back toward the inside; then it is kept off the ground.
        private Vector3 KeepIn(Vector3 here, Vector3 wanted)
        {
            float reach = CruiseSpeed * size;                           // what one second of cruising moves it
            Vector3 inward = pool.Inside(here, reach, 0.6f * size) - here;
            if (inward.sqrMagnitude > 0.0001f)
            {
                float landward = Mathf.Clamp01(inward.magnitude / reach);
                // How far the heading turns inward grows with how far away that inside point is.
                // With landward 0.5 the result is half the wanted heading plus the inward
                // direction weighted 0.85, so some pull remains even at small distances.
                wanted = (wanted * (1f - landward) + inward.normalized * (landward + 0.35f)).normalized;
            }
            return OffTheGround(here, wanted);
        }

        // Keeps the belly clear of the floor and of anything fixed under it.
        private Vector3 OffTheGround(Vector3 here, Vector3 wanted)
        {
            // Charging and biting allow a lower belly so it can reach prey near the floor.
            float clearance = (state == State.Charge || state == State.Bite ? 0.75f : BellyDepth) * size;
            float look = clearance + 1.2f * size;
            float ground = float.MaxValue;
            foreach (RaycastHit hit in Physics.RaycastAll(here, Vector3.down, look, ~0, QueryTriggerInteraction.Ignore))
            {
                Collider hitting = hit.collider;
                // The shark's own colliders, players and moving bodies are not ground.
                if (hitting == null || Mine(hitting) || OfPlayer(hitting)) continue;
                Rigidbody owner = hitting.attachedRigidbody;
                if (owner != null && !owner.isKinematic) continue;
                ground = Mathf.Min(ground, hit.distance);
            }
            if (ground > look) return wanted;
            // Near runs from 0 at the edge of the look distance to 1 at the clearance, cutting any
            // downward heading in proportion.
            float near = Mathf.Clamp01((look - ground) / (look - clearance));
            if (wanted.y < 0f) wanted.y *= 1f - near;
            // Below the clearance it is pushed up by heading and by velocity. At size 1 (clearance
            // 1.05), ground 0.85 below gives a heading y of at least 0.44 and an upward speed of
            // at least 0.6.
            if (ground < clearance)
            {
                wanted.y = Mathf.Max(wanted.y, 0.25f + (clearance - ground) / clearance);
                Vector3 velocity = body.velocity;
                velocity.y = Mathf.Max(velocity.y, (clearance - ground) * 3f);
                body.velocity = velocity;
            }
            return wanted.sqrMagnitude > 0.0001f ? wanted.normalized : root.transform.forward;
        }

        // Steers along whatever fixed thing lies ahead.
        private Vector3 Avoid(Vector3 here, Vector3 facing, Vector3 wanted)
        {
            // The look distance grows with speed, so a charging shark sees obstacles sooner.
            float ahead = (CruiseSpeed + body.velocity.magnitude * 0.9f) * Mathf.Max(size, 0.5f);
            if (!Physics.SphereCast(here + facing * (HeadRadius * size), BodyRadius * size, facing, out RaycastHit hit, ahead + BodyFront * size, ~0, QueryTriggerInteraction.Ignore))
                return wanted;
            Collider hitting = hit.collider;
            if (hitting == null || Mine(hitting) || OfPlayer(hitting)) return wanted;
            Rigidbody owner = hitting.attachedRigidbody;
            if (owner != null && !owner.isKinematic) return wanted;
            // Urgency is 1 when the hit is at the snout and falls to 0 at the end of the look
            // distance.
            float urgency = 1f - Mathf.Clamp01((hit.distance - BodyFront * size) / ahead);
            Vector3 along = Vector3.ProjectOnPlane(wanted, hit.normal);
            // When heading straight into a surface it slides sideways toward its circle direction.
            if (along.sqrMagnitude < 0.01f) along = Vector3.ProjectOnPlane(root.transform.right * circleSign, hit.normal);
            // The result slides along the surface and pushes off it by 0.6 of the normal, blended
            // in by urgency plus 0.4.
            return (wanted * (1f - urgency) + (along.normalized + hit.normal * 0.6f) * (urgency + 0.4f)).normalized;
        }

        private bool Mine(Collider collider)
        {
            return collider != null && collider.transform.IsChildOf(root.transform);
        }

        private static bool OfPlayer(Collider collider)
        {
            return collider != null && OfPlayer(collider.transform, true);
        }

        // Whether the transform belongs to a player's rig; the local player counts only when asked to.
        private static bool OfPlayer(Transform t, bool andHere)
        {
            foreach (SharkPlayer player in Everyone())
            {
                if (player.rig == null) continue;
                if (!andHere && player.local) continue;
                if (t.IsChildOf(player.rig.transform)) return true;
            }
            return false;
        }

        // The local player's hands and loose objects hitting the body fast enough hurt it; a blade may stick in it.
        private void CheckImpacts()
        {
            Transform frame = root.transform;
            // The overlap uses the capsule's axis with a radius of 0.57 against the body's 0.45,
            // so things just touching the skin count.
            Vector3 front = frame.TransformPoint(0f, 0f, BodyFront - BodyRadius);
            Vector3 back = frame.TransformPoint(0f, 0f, BodyBack + BodyRadius);
            var rig = Player.RigManager;
            Transform playerRoot = rig != null ? rig.transform : null;
            Rigidbody leftHand = Player.LeftHand != null ? Player.LeftHand.rb : null;
            Rigidbody rightHand = Player.RightHand != null ? Player.RightHand.rb : null;
            Vector3 playerVelocity = Vector3.zero;
            if (PlayerParts(Player.PhysicsRig, out Rigidbody chest, out Rigidbody pelvis)) playerVelocity = chest.velocity;
            foreach (Collider touching in Physics.OverlapCapsule(front, back, 0.57f * size))
            {
                if (touching == null || touching.isTrigger) continue;
                Rigidbody other = touching.attachedRigidbody;
                if (other == null || other == body || other.isKinematic || SharkManager.IsShark(other)) continue;
                bool hand = false;
                // Of the local player's own rig, only the hands count as hits.
                if (playerRoot != null && other.transform.IsChildOf(playerRoot))
                {
                    if (other != leftHand && other != rightHand) continue;
                    hand = true;
                }
                else if (OfPlayer(other.transform, false)) continue;
                // A puppet checks only the local player's hands, so that blow reaches the owning
                // machine through Hurt.
                if (puppet && !hand) continue;
                Vector3 point = touching.bounds.center;
                Vector3 velocity = other.GetPointVelocity(point);
                Vector3 relative = velocity - body.velocity;
                float threshold = hand ? HandHitSpeed : ObjectHitSpeed;
                // The speed is the smaller of the speed relative to the shark and the speed
                // relative to the player's chest, so an object moving along with the player does
                // not count just because the player moves.
                float speed = Mathf.Min(relative.magnitude, (velocity - playerVelocity).magnitude);
                if (speed < threshold) continue;
                int id = other.GetInstanceID();
                if (lastHitBy.TryGetValue(id, out float last) && Time.time - last < HitCooldown) continue;
                lastHitBy[id] = Time.time;
                // Heavier objects hit harder, by the square root of mass clamped to 0.5–8: a 4 kg
                // object weighs 2.
                float weight = hand ? 1f : Mathf.Sqrt(Mathf.Clamp(other.mass, 0.5f, 8f));
                // A hand at 4.2 m/s does (4.2 − 1.1) × 9 = 27.9 times MeleeDamage.
                float damage = (speed - threshold * 0.5f) * (hand ? 9f : 6f) * weight * SharkManager.MeleeDamage;
                // One hit takes at most a quarter of full health.
                Hurt(Mathf.Min(damage, fullHealth * 0.25f), point);
                // The hit may have killed it; then the scan stops.
                if (state == State.Dead) return;
                if (!hand) TryStick(other, point);
                if (state == State.Dead) return;
            }
        }

        public bool Owns(Rigidbody rb)
        {
            return rb != null && rb == body;
        }

        public void Hurt(float damage, Vector3 point)
        {
            if (state == State.Dead || damage <= 0f) return;
            if (puppet)
            {
                // The machine running the shark applies the damage.
                SharkNet.SendEvent(SharkNet.Hurt, netId, 0, damage, point, false);
                return;
            }
            health -= damage;
            if (health <= 0f)
            {
                Die();
                return;
            }
            // A hit while dragging takes 1.5 seconds off the grip and makes it shake; a hit of at
            // least 12% of full health makes it let go on the next Drag.
            if (state == State.Drag)
            {
                holdLeft -= 1.5f;
                thrashLeft = 0.4f;
                if (damage >= fullHealth * 0.12f) holdLeft = 0f;
                return;
            }
            // Below 30% health it drops whatever it holds and flees.
            if (health < fullHealth * 0.3f && state != State.Flee)
            {
                LetGo();
                Enter(State.Flee);
                wantDirection = root.transform.forward;
                return;
            }
            // Hurt while patrolling with prey about, it skips the wary time and stalks for only
            // 1.5 seconds.
            if (state == State.Patrol && Prey(out _, out _))
            {
                wary = 0f;
                stalkFor = 1.5f;
                Enter(State.Stalk);
            }
        }

        private void Die()
        {
            // The grip and ragdoll are released first so the player is not left held by a dead
            // shark.
            LetGo();
            state = State.Dead;
            diedAt = Time.time;
            biteWeight = 0f;
            animator.shake = 0f;
            animator.bend = 0f;
        }

        // Dead: sinks slowly and rolls belly up.
        private void Sink(float dt)
        {
            // Velocity settles toward 0.5 downward, and it pitches slightly nose down and rolls
            // 178 degrees at 40 degrees per second.
            body.velocity = Vector3.MoveTowards(body.velocity, Vector3.down * 0.5f, 2f * dt);
            Vector3 facing = body.rotation * Vector3.forward;
            facing.y = Mathf.MoveTowards(facing.y, -0.15f, 0.2f * dt);
            Quaternion bellyUp = Quaternion.LookRotation(facing.normalized, Vector3.up) * Quaternion.AngleAxis(178f, Vector3.forward);
            body.MoveRotation(Quaternion.RotateTowards(body.rotation, bellyUp, 40f * dt));
        }

        public void Remove()
        {
            LetGo();
            ReleaseStuck();
            if (root != null) UnityEngine.Object.Destroy(root);
        }

        // How deep the water is under a point: from the surface to the first fixed thing, at most 40 m.
        private float DepthAt(Vector3 point)
        {
            // It starts at the pool's height, capped at 40, and shortens to the nearest fixed hit
            // below the surface.
            float deep = Mathf.Min(pool.size.y, 40f);
            foreach (RaycastHit hit in Physics.RaycastAll(new Vector3(point.x, pool.Top, point.z), Vector3.down, deep, ~0, QueryTriggerInteraction.Ignore))
            {
                Collider hitting = hit.collider;
                if (hitting == null || Mine(hitting) || OfPlayer(hitting)) continue;
                Rigidbody owner = hitting.attachedRigidbody;
                if (owner != null && !owner.isKinematic) continue;
                deep = Mathf.Min(deep, hit.distance);
            }
            return deep;
        }

        // ---- Spyhop and breach --------------------------------------------------------------

        // Sometimes, with the target at the surface and some way off, it rises head up to look at it.
        private bool TrySpyhop(Vector3 here, Vector3 target, float inState)
        {
            // Needs a planned spyhop, a target at the surface, and at least 35% of the stalk time
            // gone.
            if (!spyhopPlanned || !(afterRaft || preyAtSurface) || inState < stalkFor * 0.35f) return false;
            Vector3 across = target - here;
            across.y = 0f;
            float scale = Mathf.Max(size, 0.6f);
            // The target must be 3.5 to 9 times scale away horizontally.
            if (across.magnitude < 3.5f * scale || across.magnitude > 9f * scale) return false;
            spyhopPlanned = false;
            // Sine of the pitch is the usable depth over 2.6 times size, clamped to 0.35–0.985,
            // which is about 20° to 80°. At size 1 with 2.5 of water: (2.5 − 0.45 − 0.2)/2.6 ≈
            // 0.71, so about 45°.
            float wants = (DepthAt(here) - 0.45f * size - 0.2f) / (2.6f * size);
            spyhopPitch = Mathf.Asin(Mathf.Clamp(wants, 0.35f, 0.985f)) * Mathf.Rad2Deg;
            spyhopFor = Random.Range(3f, 4.5f);
            spyhopAt = here;
            lookAt = target;
            moveClip = "spyhop";
            moveFrame = SpyhopHeld;
            moveWeight = 0f;
            Enter(State.Spyhop);
            return true;
        }

        private void Spyhop(bool prey, Vector3 target, float inState)
        {
            if (prey) lookAt = target;
            // The spyhop pose fades in at 1.5 per second while the body itself stands still.
            moveWeight = Mathf.MoveTowards(moveWeight, 1f, Time.deltaTime * 1.5f);
            wantSpeed = 0f;
            // When its time is up or the prey goes, it resumes stalking for 1.5 to 3 seconds.
            if (inState > spyhopFor || !prey)
            {
                stalkFor = Random.Range(1.5f, 3f);
                Enter(State.Stalk);
                spyhopPlanned = false;
            }
        }

        private bool TryBreach(Vector3 here, Vector3 target)
        {
            // Breaches need a surface target and win a roll against BreachChance.
            if (!(afterRaft || preyAtSurface) || Random.value >= SharkManager.BreachChance) return false;
            // The start depth leaves 1.15 times size under it and is capped at 7 times size; less
            // than 0.9 times size of water means no breach.
            float depth = Mathf.Min(DepthAt(target) - 1.15f * size, 7f * size);
            if (depth < 0.9f * size) return false;
            Vector3 away = here - target;
            away.y = 0f;
            away = away.sqrMagnitude > 0.01f ? away.normalized : -root.transform.forward;
            // It starts deep and back from the target, so it rises at it from below.
            float run = Mathf.Max(FleeSpeed * size, depth * 1.1f);
            breachStart = pool.Inside(target + away * run, CruiseSpeed * size, 0.6f * size);
            breachStart.y = pool.Top - depth;
            breachTarget = target;
            breachPhase = 0;
            breachHit = false;
            breachSnapping = false;
            moveClip = "breach";
            moveFrame = BreachRunUp;
            moveWeight = 0f;
            Enter(State.Breach);
            return true;
        }

        private void Breach(Vector3 here, bool prey, Vector3 target, float inState, float dt)
        {
            if (prey) breachTarget = target;
            if (breachPhase == 0)
            {
                wantSpeed = ChargeSpeed * SharkManager.Speed;
                turnRate = 140f;
                steepest = 60f;
                Vector3 to = breachStart - here;
                if (to.sqrMagnitude > 0.01f) wantDirection = to.normalized;
                // It goes up once it is within 1.8 times size of the start point, or after 4
                // seconds of trying.
                if (to.magnitude < 1.8f * size || inState > 4f)
                {
                    breachPhase = 1;
                    phaseSince = Time.time;
                    Say("rush", 1f);
                }
                return;
            }
            Vector3 mouth = Mouth();
            float now = (breachTarget - mouth).magnitude;
            float covered = Mathf.Max(body.velocity.magnitude, CruiseSpeed);
            if (breachPhase == 1)
            {
                // Up through the surface at the thing, aiming a touch over it; gravity does the rest of the arc.
                wantSpeed = BreachSpeed * SharkManager.Speed;
                turnRate = 240f;
                steepest = 85f;
                Vector3 lead = breachTarget + Vector3.up * 0.3f - mouth;
                if (lead.sqrMagnitude > 0.001f) wantDirection = lead.normalized;
                moveWeight = Mathf.MoveTowards(moveWeight, 1f, dt * 3f);
                // The jaws open from run-up toward wide as the time to the target, gap over speed,
                // drops below 0.6 seconds.
                moveFrame = Mathf.Max(moveFrame, Mathf.Lerp(BreachWide, BreachRunUp, Mathf.Clamp01(now / covered / 0.6f)));
                BreachContact(now, covered);
                // It counts as airborne once the body's centre is within 0.3 times size of the
                // surface.
                bool airborne = here.y > pool.Top - 0.3f * size;
                if (airborne)
                {
                    breachPhase = 2;
                    phaseSince = Time.time;
                    Vector3 up = body.velocity;
                    // Takeoff speed is at least 6.5 × sqrt(size) upward: 6.5 at size 1 and 9.2 at
                    // size 2.
                    up.y = Mathf.Max(up.y, FleeSpeed * Mathf.Sqrt(Mathf.Max(size, 0.3f)));
                    body.velocity = up;
                    SharkWater.Splash(pool, new Vector3(here.x, pool.Top, here.z), 10f, 1.2f * size);
                    Say("thrash", 1f);
                }
                else if (Time.time - phaseSince > 4f)
                {
                    wantDirection = root.transform.forward;
                    Enter(State.Leave);
                }
                return;
            }
            moveWeight = 1f;
            BreachContact(now, covered);
            // The jaws snap near the top of the arc, once upward speed drops below 1.
            if (!breachSnapping && body.velocity.y < 1f)
            {
                breachSnapping = true;
                Say("bite", 1f);
            }
            // Before the snap the pose creeps forward and is capped; after it, the jaws shut at
            // BiteSpeed and then play to the end of the leap at normal speed.
            if (!breachSnapping) moveFrame = Mathf.Min(moveFrame + 15f * dt, 88f);
            else moveFrame = Mathf.Min(moveFrame + 30f * dt * (moveFrame < BreachShut ? SharkManager.BiteSpeed : 1f), BreachDown);
            // Back under, or out too long: on to dragging what it holds, or away.
            bool under = here.y < pool.Top - 0.55f * size && body.velocity.y < 0f && Time.time - phaseSince > 0.25f;
            if (under || Time.time - phaseSince > 5f)
            {
                if (under)
                {
                    SharkWater.Splash(pool, new Vector3(here.x, pool.Top, here.z), 12f, 1.6f * size);
                    body.velocity *= 0.45f;
                }
                Vector3 from = root.transform.forward;
                // The new heading keeps only 30% of any downward pitch, so it levels out after the
                // plunge.
                from.y = Mathf.Min(from.y, 0f) * 0.3f;
                wantDirection = from.sqrMagnitude > 0.01f ? from.normalized : Vector3.forward;
                Enter(hold != null || remoteHold ? State.Drag : State.Leave);
            }
        }

        // The bite during a breach, once the mouth reaches the target.
        private void BreachContact(float gap, float closing)
        {
            // Resolves once per breach, within 0.65 times size of the mouth (0.95 for a raft) plus
            // one frame of closing.
            if (breachHit || gap > (afterRaft ? 0.95f : 0.65f) * size + closing * Time.deltaTime) return;
            breachHit = true;
            breachSnapping = true;
            if (afterRaft)
            {
                BiteRaft(breachTarget, 1.7f);
                return;
            }
            Rigidbody body = Caught();
            Say("bite", 1f);
            if (body == null) return;
            SharkBlood.Spill(body.worldCenterOfMass, 55, 0.3f * size);
            if (!preyLocal)
            {
                // A breach bite does 1.5 times the normal damage.
                SharkNet.SendEvent(SharkNet.Bite, netId, preyId, SharkManager.Damage * 1.5f, body.worldCenterOfMass, SharkManager.Grabs);
                if (SharkManager.Grabs) HoldFromAfar();
                return;
            }
            HurtPlayer(SharkManager.Damage * 1.5f);
            SharkNet.SendEvent(SharkNet.Blood, netId, 0, 0f, body.worldCenterOfMass, false);
            if (SharkManager.Grabs) TakeHold(body);
        }

        private bool SpecialMotion(Vector3 here, float dt)
        {
            if (state == State.Spyhop)
            {
                float inState = Time.time - stateSince;
                // Comes up head first over the fade in and settles with the nose just under the surface, rising and
                // falling with the water.
                float fade = Mathf.Clamp01(inState / 1.3f) * Mathf.Clamp01((spyhopFor - inState) / 0.9f);
                fade = fade * fade * (3f - 2f * fade);
                Vector3 toward = lookAt - here;
                toward.y = 0f;
                if (toward.sqrMagnitude < 0.01f) toward = root.transform.forward;
                toward.y = 0f;
                toward = toward.sqrMagnitude > 0.0001f ? toward.normalized : Vector3.forward;
                float pitch = spyhopPitch * fade * Mathf.Deg2Rad;
                Vector3 aim = toward * Mathf.Cos(pitch) + Vector3.up * Mathf.Sin(pitch);
                body.MoveRotation(Quaternion.RotateTowards(body.rotation, Quaternion.LookRotation(aim, Vector3.up), 75f * dt));
                Vector3 level = spyhopAt;
                // The target height moves the nose from 0.6 to 0.45 times size under the surface
                // and bobs 0.07 times size at 1.6 radians per second.
                level.y = pool.Top - Mathf.Lerp(0.6f, 0.45f, fade) * size + Mathf.Sin(Time.time * 1.6f) * 0.07f * size;
                // Velocity heads for that point at 2.5 per unit of error, capped at 1.6 times
                // size.
                Vector3 settle = Vector3.ClampMagnitude((level - here) * 2.5f, 1.6f * size);
                body.velocity = Vector3.MoveTowards(body.velocity, settle, 5f * size * dt);
                turning = Mathf.Lerp(turning, 0f, 0.15f);
                bank = Mathf.Lerp(bank, 0f, 0.1f);
                return true;
            }
            if (state == State.Breach && breachPhase == 2)
            {
                // Gravity is applied here by hand because the body does not use gravity.
                Vector3 velocity = body.velocity + Physics.gravity * dt;
                body.velocity = velocity;
                // It faces along its arc, except when the velocity is nearly vertical, where a
                // look rotation with world up would be unstable.
                if (velocity.sqrMagnitude > 0.5f && Mathf.Abs(velocity.normalized.y) < 0.995f)
                    body.MoveRotation(Quaternion.RotateTowards(body.rotation, Quaternion.LookRotation(velocity.normalized, Vector3.up), 170f * dt));
                turning = Mathf.Lerp(turning, 0f, 0.15f);
                return true;
            }
            return false;
        }

        private bool MovePose(float dt)
        {
            // Reports whether an override pose is showing; during spyhop and breach it shows even
            // at zero weight.
            if (moveClip == null || (moveWeight <= 0f && state != State.Spyhop && state != State.Breach)) return false;
            // Once the move is over, a breach pose plays on to its last frame while the weight
            // fades at 2.2 per second, and then the clip is cleared.
            if (state != State.Spyhop && state != State.Breach)
            {
                if (moveClip == "breach") moveFrame = Mathf.Min(moveFrame + 45f * dt, animator.LastFrame("breach"));
                moveWeight = Mathf.MoveTowards(moveWeight, 0f, dt * 2.2f);
                if (moveWeight <= 0f) { moveClip = null; return false; }
            }
            animator.Over(moveClip, moveFrame, moveWeight, true);
            return true;
        }

        // ---- Network ------------------------------------------------------------------------

        // What the other machines need to show this shark.
        public SharkState NetState()
        {
            // The move clip travels as a byte: 0 for none, 1 for breach and 2 for any other clip,
            // which is spyhop.
            bool moving = moveClip != null && moveWeight > 0f;
            return new SharkState
            {
                id = netId,
                position = root.transform.position,
                rotation = root.transform.rotation,
                size = size,
                dead = state == State.Dead,
                biteFrame = biteFrame,
                biteWeight = biteWeight,
                moveClip = (byte)(!moving ? 0 : moveClip == "breach" ? 1 : 2),
                moveFrame = moveFrame,
                moveWeight = moving ? moveWeight : 0f,
                bend = animator.bend,
                shake = animator.shake
            };
        }

        public void NetApply(SharkState told)
        {
            netAt = told.position;
            netTurn = told.rotation;
            netHeard = Time.time;
            biteFrame = told.biteFrame;
            biteWeight = told.biteWeight;
            // Decodes the byte written by NetState.
            moveClip = told.moveClip == 1 ? "breach" : told.moveClip == 2 ? "spyhop" : null;
            moveFrame = told.moveFrame;
            moveWeight = told.moveWeight;
            animator.bend = told.bend;
            animator.shake = told.shake;
            // Death is taken over once, dropping any grip made here.
            if (told.dead && state != State.Dead)
            {
                LetGo();
                state = State.Dead;
                diedAt = Time.time;
            }
        }

        // A bite told over the network; if it was on this player, the damage and the grip happen here.
        public void NetBite(bool me, float share, bool grab, Vector3 point)
        {
            SharkBlood.Spill(point, 45, 0.25f * size);
            Say("bite", 1f);
            // The bite shows everywhere, but only the bitten player, when not passive, takes
            // damage and the grip.
            if (!me || SharkManager.Passive) return;
            HurtPlayer(share);
            // Kept so the puppet's gnaws hurt by a quarter of this share.
            netBite = share;
            // With no grab asked for, or a grip already held, only the damage applies.
            if (!grab || hold != null) return;
            preyRig = Player.RigManager;
            preyLocal = true;
            Rigidbody part = Caught();
            // If no part is within reach here, the pelvis is held instead, so a grab told by the
            // owner still lands.
            if (part == null && PlayerParts(Player.PhysicsRig, out Rigidbody chest, out Rigidbody pelvis)) part = pelvis;
            // netHolding marks a grip made for a remote shark; NetRelease or the loss of the joint
            // ends it.
            if (part != null && TakeHold(part)) netHolding = true;
        }

        public void NetRelease()
        {
            netHolding = false;
            LetGo();
        }

        private void PuppetUpdate(float dt)
        {
            // While this machine holds the joint for a remote shark, the anchor follows the mouth
            // and it gnaws and bleeds as Drag does.
            if (hold != null)
            {
                hold.anchor = root.transform.InverseTransformPoint(Mouth());
                if (Time.time > nextGnaw)
                {
                    nextGnaw = Time.time + 1f;
                    HurtPlayer(netBite * 0.25f);
                    SharkBlood.Spill(Mouth(), 10, 0.2f * size);
                }
                if (held != null && Time.time > nextBleed)
                {
                    nextBleed = Time.time + 0.2f;
                    SharkBlood.Spill(held.worldCenterOfMass, 2, 0.1f);
                }
            }
            else if (netHolding)
            {
                netHolding = false;
                LetGo();
            }
            if (moveClip != null && moveWeight > 0f) animator.Over(moveClip, moveFrame, moveWeight, true);
            else animator.Over("bite", biteFrame, biteWeight, false);
            if (state == State.Dead)
            {
                animator.Update(dt, 0.12f);
                return;
            }
            // Uses the smoothed speed from PuppetFixed, since a kinematic body's own velocity is
            // not used here.
            float speed = netSpeed / Mathf.Max(size, 0.2f);
            bool hurry = animator.Swimming == "chase" ? speed > 2.8f : speed > 3.6f;
            animator.Swim(hurry ? "chase" : "cruise", 0.6f);
            float tailRate = hurry ? speed / ChaseAnimSpeed : speed / CruiseAnimSpeed;
            animator.Update(dt, Mathf.Clamp(tailRate, 0.55f, 2.2f));
        }

        // Follows the pose told over the network; jumps there if it is far off.
        private void PuppetFixed(float dt)
        {
            // Framerate-independent easing: at dt 0.02 it moves about 21% of the way each step.
            float blend = 1f - Mathf.Exp(-12f * dt);
            Vector3 next = Vector3.Lerp(body.position, netAt, blend);
            // More than 20 away (400 squared), it jumps straight there.
            if ((netAt - body.position).sqrMagnitude > 400f) next = netAt;
            float speed = dt > 0f ? (next - body.position).magnitude / dt : 0f;
            netSpeed = Mathf.Lerp(netSpeed, speed, 0.2f);
            body.MovePosition(next);
            body.MoveRotation(Quaternion.Slerp(body.rotation, netTurn, blend));
            // Lets the local player's hands hit a puppet; Hurt forwards the damage.
            if (state != State.Dead) CheckImpacts();
        }

        // ---- Stuck blades -------------------------------------------------------------------

        // A blade that hits hard enough stays in, jointed to the body.
        private void TryStick(Rigidbody thing, Vector3 point)
        {
            // Blades stick only on the owning machine, below the cap, when not already stuck, and
            // only for bodies of at most 25 mass.
            if (!SharkManager.Sticks || puppet || stuck.Count >= MostStuck || thing == null || thing.mass > 25f) return;
            // In a networked session only a blade held in the local player's hand can stick.
            if (SharkNet.InServer && !HeldBy(thing, out _, out _)) return;
            int id = thing.GetInstanceID();
            // A blade just pulled out cannot stick again for 1.2 seconds.
            if (notAgainUntil.TryGetValue(id, out float until) && Time.time < until) return;
            foreach (Stuck blade in stuck)
            {
                if (blade.weapon == thing) return;
            }
            try
            {
                // Only things with a StabSlash count as blades.
                if (thing.GetComponentInChildren<StabSlash>() == null) return;
                ConfigurableJoint joint = thing.gameObject.AddComponent<ConfigurableJoint>();
                joint.connectedBody = body;
                // A fully locked joint holds the blade where it went in until 12000 of force or
                // torque breaks it.
                joint.xMotion = joint.yMotion = joint.zMotion = ConfigurableJointMotion.Locked;
                joint.angularXMotion = joint.angularYMotion = joint.angularZMotion = ConfigurableJointMotion.Locked;
                joint.enableCollision = false;
                joint.breakForce = 12000f;
                joint.breakTorque = 12000f;
                stuck.Add(new Stuck { weapon = thing, joint = joint });
                SharkBlood.Spill(point, 28, 0.15f);
                thrashLeft = 0.6f;
                Say("thrash", 0.9f);
                MelonLogger.Msg("Shark: a blade is stuck in it (" + thing.name + ")");
                // Sticking does extra damage on top of the hit that drove it in.
                Hurt(SharkManager.StabDamage * SharkManager.MeleeDamage, point);
            }
            catch (Exception failure)
            {
                MelonLogger.Warning("Shark: the blade would not stay in: " + failure.Message);
            }
        }

        // Which of the local player's hands holds the thing, if either.
        private static bool HeldBy(Rigidbody thing, out Hand hand, out BaseController controller)
        {
            hand = null;
            controller = null;
            for (int side = 0; side < 2; side++)
            {
                Hand holding = side == 0 ? Player.LeftHand : Player.RightHand;
                if (holding == null) continue;
                GameObject inHand = Player.GetObjectInHand(holding);
                if (inHand == null) continue;
                // Matches either way round, since the hand may hold a child or a parent of the
                // blade's body.
                if (inHand.transform.IsChildOf(thing.transform) || thing.transform.IsChildOf(inHand.transform))
                {
                    hand = holding;
                    controller = side == 0 ? Player.LeftController : Player.RightController;
                    return true;
                }
            }
            return false;
        }

        // Stuck blades bleed it; one held by the player makes it thrash, and pulling away draws it out.
        private void StuckUpdate(float dt)
        {
            // Ridden is rebuilt every call, so it drops as soon as nobody holds a stuck blade.
            ridden = false;
            if (stuck.Count == 0) return;
            for (int i = stuck.Count - 1; i >= 0; i--)
            {
                Stuck blade = stuck[i];
                // A joint that broke under force or a blade that was destroyed is dropped, with
                // the same 1.2-second cooldown.
                if (blade.weapon == null || blade.joint == null)
                {
                    if (blade.weapon != null) notAgainUntil[blade.weapon.GetInstanceID()] = Time.time + 1.2f;
                    stuck.RemoveAt(i);
                    continue;
                }
                if (!HeldBy(blade.weapon, out Hand hand, out BaseController controller) || hand.rb == null)
                {
                    blade.pulling = 0f;
                    continue;
                }
                ridden = true;
                if (controller == null) continue;
                Vector3 pull = controller.transform.position - hand.rb.position;
                Vector3 outward = blade.weapon.worldCenterOfMass - body.worldCenterOfMass;
                // A pull is the controller more than 0.45 from the physical hand, in a direction
                // within about 78 degrees of straight out from the body.
                bool pulling = pull.magnitude > PullFar && outward.sqrMagnitude > 0.0001f && Vector3.Dot(pull.normalized, outward.normalized) > 0.2f;
                // Pulling time builds with dt and drains twice as fast when the pull stops.
                blade.pulling = pulling ? blade.pulling + dt : Mathf.Max(blade.pulling - dt * 2f, 0f);
                if (blade.pulling > PullFor)
                {
                    SharkBlood.Spill(blade.weapon.worldCenterOfMass, 14, 0.12f);
                    UnityEngine.Object.Destroy(blade.joint);
                    notAgainUntil[blade.weapon.GetInstanceID()] = Time.time + 1.2f;
                    stuck.RemoveAt(i);
                }
            }
            if (state == State.Dead || stuck.Count == 0) return;
            // Each stuck blade drains 5 health per second.
            health -= 5f * stuck.Count * dt;
            if (Time.time > nextWoundBleed)
            {
                nextWoundBleed = Time.time + 0.45f;
                foreach (Stuck blade in stuck)
                {
                    if (blade.weapon != null) SharkBlood.Spill(blade.weapon.worldCenterOfMass, 2, 0.08f);
                }
            }
            if (health <= 0f)
            {
                Die();
                return;
            }
            // No thrash starts while dragging, thrashing, fleeing, in the air, or during the rest
            // after a thrash.
            bool busy = state == State.Drag || state == State.Thrash || state == State.Flee || (state == State.Breach && breachPhase == 2);
            if (ridden && !busy && Time.time > thrashRestUntil)
            {
                thrashTurnAt = 0f;
                Enter(State.Thrash);
            }
        }

        // Twists and rolls to throw off whoever holds a blade stuck in it, then rests for a while.
        private void Thrash(float inState)
        {
            wantSpeed = FleeSpeed * 0.95f * SharkManager.Speed;
            turnRate = 170f;
            steepest = 45f;
            // When nobody holds a blade any more, it swims away.
            if (!ridden)
            {
                wantDirection = root.transform.forward;
                stalkFor = Random.Range(1.5f, 3f);
                Enter(State.Leave);
                return;
            }
            // After 14 seconds it gives up, patrols with a fresh waypoint, and will not thrash
            // again for 6 seconds.
            if (inState > ThrashLongest)
            {
                thrashRestUntil = Time.time + ThrashRest;
                waypointUntil = 0f;
                Enter(State.Patrol);
                return;
            }
            if (Time.time > thrashTurnAt)
            {
                // Every 0.45 to 0.9 seconds it swings 70 to 150 degrees either way, tilts mostly
                // downward, and flips its roll.
                thrashTurnAt = Time.time + Random.Range(0.45f, 0.9f);
                Vector3 heading = root.transform.forward;
                heading.y = 0f;
                heading = heading.sqrMagnitude > 0.01f ? heading.normalized : Vector3.forward;
                heading = Quaternion.AngleAxis(Random.Range(70f, 150f) * (Random.value < 0.5f ? -1f : 1f), Vector3.up) * heading;
                heading.y = Random.Range(-0.55f, 0.2f);
                thrashDirection = heading.normalized;
                rollSign = -rollSign;
                thrashLeft = 0.5f;
                if (Random.value < 0.4f) Say("thrash", 0.8f);
            }
            wantDirection = thrashDirection;
        }

        /// <summary>
        /// Destroys every blade joint so the blades fall free of the removed body.
        /// </summary>
        private void ReleaseStuck()
        {
            foreach (Stuck blade in stuck)
            {
                if (blade.joint != null) UnityEngine.Object.Destroy(blade.joint);
            }
            stuck.Clear();
        }

        /// <summary>
        /// One stuck blade: its body, the joint to the shark and how long it has been pulled
        /// outward.
        /// </summary>
        private class Stuck
        {
            public Rigidbody weapon;
            public ConfigurableJoint joint;
            public float pulling;
        }

        private enum State
        {
            Patrol,
            Stalk,
            Charge,
            Bite,
            Drag,
            Leave,
            Flee,
            Spyhop,
            Breach,
            Thrash,
            Dead
        }
    }
}
