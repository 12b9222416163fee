/*
 * A robot dog that runs its decisions on the host and mirrors them to every peer through network
 * variables and client RPCs. Each frame, Update runs HostUpdate on the server, then Place to pose
 * the transform from Docked, Pos and Yaw, then Commands to read the local player's look-and-press
 * input, which goes to CommandServerRpc. HostUpdate drives the three-value State: FetchUpdate
 * picks scrap with Choose, steers round the hazards gathered by FindHazards and sends
 * PickUpClientRpc, and Return walks to homeLocal and unloads through DropCargoClientRpc.
 * LateUpdate animates legs and body from measured speed on every peer, and PinCargo holds carried
 * items on the rack. Enemy hits or being left outside end in Die.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using TalmeNix.Configuration;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;

namespace TalmeNix.Ship
{
    /// <summary>
    /// <para>The ship's dog. It walks out to loose scrap near the entrances and brings it back into
    /// the ship. Cargo stacks on its back, up to four items.</para>
    /// <para>A navmesh agent with its own leg animation. It steers round mud and bee hives, and
    /// players can tell it to sit or get up.</para>
    /// </summary>
    public class RoboDog : NetworkBehaviour
    {
        /// <summary>
        /// These bytes are stored in State and also used as indexes into StateNames, so the two
        /// must stay in the same order; any other byte would throw in the StateNames lookups.
        /// </summary>
        public const byte Sit = 0, Fetch = 1, Return = 2;
        static readonly string[] StateNames = { "sitting", "collecting", "returning to the ship" };

        /// <summary>
        /// Distances in metres. The Stop values are agent stopping distances at home, while idling
        /// near home and when closing on an item. HomeTol is the flat distance that counts as
        /// arrived home. CircleTol is how far it may drift from home while idle before it walks
        /// back.
        /// </summary>
        const float HomeStop = 0.3f, HomeTol = 1.1f, CircleStop = 0.4f, CircleTol = 1.2f, GrabStop = 0.6f;
        /// <summary>
        /// Times in seconds, plus sampling radii for getting back onto the navmesh and for dodge
        /// points. FireExitPenalty is added to the distance score, so any item near the main
        /// entrance beats any item near only a fire exit, provided real distances stay well under
        /// 10000 m.
        /// </summary>
        const float OffMeshSnap = 4f, DodgeSnap = 4f, TraceEvery = 5f, StuckTimeout = 6f, GiveUp = 60f, FireExitPenalty = 10000f;
        /// <summary>
        /// Hazard sizes: a mud circle is its larger horizontal extent plus 0.8 m. A hive circle is
        /// at least 5 m, plus 2 m. Bees count as away from their hive when they are more than 3 m
        /// from it on the flat.
        /// </summary>
        const float MudPad = 0.8f, DodgeBees = 5f, BeePad = 2f, BeesAway = 3f;

        /// <summary>Put in the ship: frozen until the next flight, and just maintenance after it.</summary>
        public readonly NetworkVariable<bool> Docked = new NetworkVariable<bool>(true);
        /// <summary>Where it sits in the ship while docked, so it comes up where it was when it recalls.</summary>
        public readonly NetworkVariable<Vector3> DockLocal = new NetworkVariable<Vector3>();
        /// <summary>
        /// Yaw relative to the elevator, from Mathf.DeltaAngle in Dock, so the docked pose turns
        /// with the ship.
        /// </summary>
        public readonly NetworkVariable<float> DockYaw = new NetworkVariable<float>();

        /// <summary>
        /// The host writes Pos and Yaw at most every 0.08 s. Only clients ease towards them in
        /// Place, because on the host the agent moves the transform itself.
        /// </summary>
        public readonly NetworkVariable<Vector3> Pos = new NetworkVariable<Vector3>();
        public readonly NetworkVariable<float> Yaw = new NetworkVariable<float>();
        /// <summary>
        /// Starts at Sit. Only the host writes it; every peer's OnValueChanged handler logs and
        /// chirps.
        /// </summary>
        public readonly NetworkVariable<byte> State = new NetworkVariable<byte>(Sit);

        // The leg rig: diagonal pairs swing in opposite phase while it walks, and fold down when it sits.
        readonly Transform[] hips = new Transform[4], knees = new Transform[4];
        /// <summary>
        /// Rest rotations captured in Awake. Each frame LateUpdate passes them, with an axis and an
        /// angle, to LookUi.Turn.
        /// </summary>
        readonly Quaternion[] hipRest = new Quaternion[4], kneeRest = new Quaternion[4];
        /// <summary>
        /// The dog's right vector expressed in each joint's parent space, computed once, so the
        /// legs bend about the body's side-to-side axis.
        /// </summary>
        readonly Vector3[] hipAxis = new Vector3[4], kneeAxis = new Vector3[4];
        /// <summary>
        /// Order matters: indexes 0 and 1 (LF, RB) share a phase and 2 and 3 (RF, LB) are offset by
        /// pi in LateUpdate, so diagonal pairs alternate.
        /// </summary>
        static readonly string[] Legs = { "LF", "RB", "RF", "LB" };
        /// <summary>
        /// sitBlend starts at 1, so a freshly spawned dog is drawn already sitting rather than
        /// folding down.
        /// </summary>
        float phase, moveSpeed, sitBlend = 1f;
        /// <summary>
        /// groundY eases towards groundTarget, which is resampled at nextGround. nextStep spaces
        /// the footstep sounds.
        /// </summary>
        float groundY, groundTarget, nextGround, nextStep;
        /// <summary>
        /// lastPos feeds the per-frame speed measurement. bodyOffset is the body's current lift or
        /// drop, which PinCargo also applies to the cargo so items ride with the body.
        /// </summary>
        Vector3 lastPos, bodyOffset;

        // --- appearance ---

        Transform body;
        /// <summary>
        /// The body's rest position in the dog's local space; bodyOffset is added to it every
        /// frame.
        /// </summary>
        Vector3 bodyRest;

        // Visible cargo, one rack slot per item. Each item keeps a slot for as long as it is aboard, so
        // picking one up does not make the others swap places.
        readonly Vector3[] slots = new Vector3[4];
        /// <summary>
        /// slotOf maps each carried item to a slot index from 0 to 3. cargo is rebuilt every 0.2 s
        /// from the dog's direct children.
        /// </summary>
        readonly Dictionary<GrabbableObject, int> slotOf = new Dictionary<GrabbableObject, int>();
        readonly List<GrabbableObject> cargo = new List<GrabbableObject>();
        float nextCargoScan;

        // --- the host's state ---

        NavMeshAgent agent;
        /// <summary>
        /// Only meaningful on the host, which is the only peer that sets it and decrements it.
        /// </summary>
        int hp;
        /// <summary>
        /// All of these are absolute Time.time deadlines except hurtCooldown, which counts down by
        /// deltaTime.
        /// </summary>
        float hurtCooldown, nextHurtCheck, nextSend, nextNoise, nextRepath, stuckSince;
        /// <summary>
        /// Set from DockLocal only at spawn on the server. Dock does not change it, so Return
        /// always heads for this spawn dock point in elevator space.
        /// </summary>
        Vector3 homeLocal;
        /// <summary>
        /// toldToSit stops HostUpdate from starting work automatically when the ship lands.
        /// </summary>
        bool dead, toldToSit;
        GrabbableObject target;
        float targetSince, nextThink, nextEntrances, nextTrace, nextHazards;
        Vector3 mainEntrance, goal;
        bool haveMain;
        readonly List<Vector3> fireExits = new List<Vector3>();
        /// <summary>
        /// Item to the time it becomes wanted again; Wanted compares Time.time against it.
        /// </summary>
        readonly Dictionary<GrabbableObject, float> skipUntil = new Dictionary<GrabbableObject, float>();
        readonly List<Hazard> hazards = new List<Hazard>();
        /// <summary>
        /// The first 28 characters of the last detour message, so Steer logs only when the detour
        /// changes.
        /// </summary>
        string lastDetour = "";

        /// <summary>
        /// Kept within the four rack slots: a configured 0 gives 1, a configured 9 gives 4.
        /// </summary>
        int Capacity => Mathf.Clamp(Cfg.Capacity.Value, 1, 4);

        static DogConfig Cfg => Plugin.Cfg.RobotDog;

        /// <summary>
        /// Writes to the plugin log only while DebugLogging is on.
        /// </summary>
        void Log(string m) { if (Plugin.Cfg.DebugLogging.Value) Plugin.Logger.LogInfo("[RoboDog] " + m); }

        void Awake()
        {
            // The model is scaled by GunScale, floored at 0.05 so that a zero or negative setting
            // cannot collapse it.
            Transform model = transform.Find("Model");
            if (model != null) model.localScale *= Mathf.Max(0.05f, Plugin.Cfg.GunScale.Value);
            body = LookUi.Find(transform, "_Body");
            // Stored in the dog's local space so LateUpdate can add bodyOffset and convert the
            // result back to world space.
            if (body != null) bodyRest = transform.InverseTransformPoint(body.position);

            for (int i = 0; i < 4; i++)
            {
                hips[i] = LookUi.Find(transform, "Hip" + Legs[i]);
                knees[i] = LookUi.Find(transform, "Knee" + Legs[i]);
                // A missing joint leaves its rest and axis at default values; LateUpdate still
                // passes the null transform to LookUi.Turn.
                if (hips[i] != null) { hipRest[i] = hips[i].localRotation; hipAxis[i] = hips[i].parent.InverseTransformDirection(transform.right); }
                if (knees[i] != null) { kneeRest[i] = knees[i].localRotation; kneeAxis[i] = knees[i].parent.InverseTransformDirection(transform.right); }
                Transform pin = LookUi.Find(transform, "Slot" + (i + 1));
                // Slot pins Slot1 to Slot4 give the rack positions. Without a pin, the fallback
                // layout puts even slots at x -0.08 and odd slots at +0.08, all 0.8 m up, with
                // slots 0 and 1 at z 0.15 and slots 2 and 3 at z -0.2.
                slots[i] = pin != null ? transform.InverseTransformPoint(pin.position)
                                       : new Vector3(i % 2 == 0 ? -0.08f : 0.08f, 0.8f, i < 2 ? 0.15f : -0.2f);
            }
            // Seeds the speed measurement, so the first LateUpdate does not read a jump from the
            // origin as movement.
            lastPos = transform.position;
        }

        void Start()
        {
            Content.SetUpAudio(GetComponent<AudioSource>(), 22f);
            Log($"ready: body {body != null}, legs {Array.FindAll(hips, h => h != null).Length}/4, slots {slots[0]:F2} {slots[3]:F2}");
        }

        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            // Subscribed on every peer, so each one chirps on every state change the host makes.
            State.OnValueChanged += (was, now) => { Log($"state {StateNames[was]} -> {StateNames[now]}"); Chirp(); };
            if (IsServer)
            {
                // HP is at least 1 even if it is configured as 0 or negative.
                hp = Mathf.Max(1, Cfg.HP.Value);
                homeLocal = DockLocal.Value;
            }
            // snap makes the first pose exact instead of lerped.
            Place(snap: true);
        }

        public override void OnNetworkDespawn()
        {
            LookUi.Hide(this);
            base.OnNetworkDespawn();
        }

        void Chirp()
        {
            AudioSource a = GetComponent<AudioSource>();
            if (a != null && Content.DogServo != null) a.PlayOneShot(Content.DogServo, 0.8f);
        }

        /// <summary>
        /// Docked: the dog is pinned to the elevator pose every frame on every peer, host included.
        /// Undocked: only clients follow Pos and Yaw with k = deltaTime × 10, about 0.17 per frame
        /// at 60 fps, or k = 1 when snapping.
        /// </summary>
        void Place(bool snap)
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null) return;
            if (Docked.Value)
            {
                Transform e = sor.elevatorTransform;
                transform.SetPositionAndRotation(e.TransformPoint(DockLocal.Value),
                    e.rotation * Quaternion.Euler(0f, DockYaw.Value, 0f));
            }
            else if (!IsServer)
            {
                float k = snap ? 1f : Time.deltaTime * 10f;
                transform.position = Vector3.Lerp(transform.position, Pos.Value, k);
                transform.rotation = Quaternion.Slerp(transform.rotation,
                    Quaternion.Euler(0f, Yaw.Value, 0f), k);
            }
        }

        void Update()
        {
            // The host brain runs first, so Place in the same frame already sees any docking it
            // just did.
            if (IsServer && !dead) HostUpdate();
            Place(false);
            Commands();
        }

        void LateUpdate()
        {
            float dt = Time.deltaTime;
            // Speed is measured from how far the transform moved, so clients get it from
            // interpolated motion too. A near-zero deltaTime reads as standing still instead of
            // dividing by zero.
            float speed = dt > 1e-5f ? (transform.position - lastPos).magnitude / dt : 0f;
            lastPos = transform.position;
            // When docked it rides with the ship, and that movement would otherwise animate as
            // walking.
            if (Docked.Value) speed = 0f;
            moveSpeed = Mathf.Lerp(moveSpeed, speed, dt * 8f);

            // It folds down only when in Sit and nearly still. The blend moves at 2.2 per second,
            // so a full sit takes about 0.45 s.
            bool wantSit = State.Value == Sit && moveSpeed < 0.3f;
            sitBlend = Mathf.MoveTowards(sitBlend, wantSit ? 1f : 0f, dt * 2.2f);
            // 0 at rest and 1 at 1.5 m/s or faster; this scales both the stride amplitude and the
            // phase rate.
            float moving = Mathf.Clamp01(moveSpeed / 1.5f);
            // At 1.5 m/s the phase advances (3 + 3.3) × 1 = 6.3 radians per second, about one
            // stride cycle per second.
            phase += dt * (3.0f + moveSpeed * 2.2f) * moving;
            float down = Mathf.SmoothStep(0f, 1f, sitBlend);
            for (int i = 0; i < 4; i++)
            {
                // Legs 0 and 1 are half a cycle ahead of legs 2 and 3, which pairs the diagonals.
                float lift = phase + (i < 2 ? 0f : Mathf.PI);
                float swing = Mathf.Sin(lift) * 20f * moving;
                // pop is positive only in the half of the cycle where cos is positive. It lifts
                // the knee up to 26 degrees and draws the hip back by half of that.
                float pop = Mathf.Max(0f, Mathf.Cos(lift)) * 26f * moving;
                // Fully sitting and still, the hip turns 25 degrees and the knee -50 degrees.
                LookUi.Turn(hips[i], hipRest[i], hipAxis[i], swing + 25f * down - pop * 0.5f);
                LookUi.Turn(knees[i], kneeRest[i], kneeAxis[i], (-50f * down) + pop);
            }

            // Ground height under it, ten times a second, so the body rides over uneven ground.
            if (Time.time >= nextGround && StartOfRound.Instance != null)
            {
                nextGround = Time.time + 0.1f;
                float drop = 0f;
                // The ray starts 0.9 m above the feet and runs 1.8 m down, so it finds ground
                // within 0.9 m either way.
                var hits = Physics.RaycastAll(transform.position + Vector3.up * 0.9f, Vector3.down, 1.8f,
                    StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
                float near = float.MaxValue;
                foreach (RaycastHit h in hits)
                {
                    // The dog's own colliders, players and items are skipped, so the body does not
                    // ride up onto a player or onto its own cargo.
                    if (h.collider.transform.IsChildOf(transform)) continue;
                    if (h.collider.GetComponentInParent<PlayerControllerB>() != null) continue;
                    if (h.collider.GetComponentInParent<GrabbableObject>() != null) continue;
                    if (h.distance < near) { near = h.distance; drop = h.point.y - transform.position.y; }
                }
                // With no hit, drop stays 0. The range is clamped: the body sinks at most 0.5 m
                // and rises at most 0.3 m.
                groundTarget = Mathf.Clamp(drop, -0.5f, 0.3f);
            }
            groundY = Mathf.Lerp(groundY, groundTarget, dt * 8f);
            // Sitting lowers the body 0.25 m; walking adds a bob of up to 0.015 m.
            bodyOffset = new Vector3(0f,
                groundY - 0.25f * down + Mathf.Abs(Mathf.Sin(phase)) * 0.015f * moving, 0f);

            if (body != null) body.position = transform.TransformPoint(bodyRest + bodyOffset);

            if (moving > 0.3f && Time.time >= nextStep)
            {
                // Step interval is 0.9 / speed, clamped between 0.16 s and 0.5 s: 3 m/s gives 0.3
                // s, and 1 m/s gives 0.9 s, clamped to 0.5 s.
                nextStep = Time.time + Mathf.Clamp(0.9f / Mathf.Max(1f, moveSpeed), 0.16f, 0.5f);
                AudioSource a = GetComponent<AudioSource>();
                if (a != null && Content.DogStep != null)
                {
                    a.pitch = UnityEngine.Random.Range(0.9f, 1.1f);
                    a.PlayOneShot(Content.DogStep, 0.6f);
                }
            }

            PinCargo();
        }

        /// <summary>
        /// Keeps the cargo list and the slots in step with the items parented directly to the dog,
        /// and holds each item on its slot.
        /// </summary>
        void PinCargo()
        {
            // The rescan runs every 0.2 s. Pinning runs every frame from the last scan.
            if (Time.time >= nextCargoScan)
            {
                nextCargoScan = Time.time + 0.2f;
                // Only unheld items parented directly to the dog count; an item nested deeper is
                // not cargo.
                cargo.Clear();
                foreach (GrabbableObject g in GetComponentsInChildren<GrabbableObject>())
                    if (!g.isHeld && g.transform.parent == transform) cargo.Add(g);

                // Forget items that are gone, then give each new item the free slot nearest to it.
                var gone = new List<GrabbableObject>();
                // The null test also catches destroyed objects, because Unity objects compare
                // equal to null once destroyed.
                foreach (GrabbableObject k in slotOf.Keys) if (k == null || !cargo.Contains(k)) gone.Add(k);
                foreach (GrabbableObject k in gone) slotOf.Remove(k);

                // Items that PickUpClientRpc already gave a slot keep it. This loop only places
                // children that arrived without one.
                foreach (GrabbableObject g in cargo)
                {
                    if (slotOf.ContainsKey(g)) continue;
                    int free = -1; float best = 1e9f;
                    for (int s = 0; s < 4; s++)
                    {
                        if (slotOf.ContainsValue(s)) continue;
                        // targetFloorPosition is compared with slot positions in the dog's local
                        // space to find the nearest free slot.
                        float d = (g.targetFloorPosition - slots[s]).sqrMagnitude;
                        if (d < best) { best = d; free = s; }
                    }
                    // With all four slots taken, the item shares slot 0.
                    slotOf[g] = free < 0 ? 0 : free;
                    Log($"cargo: {g.itemProperties.itemName} on slot {slotOf[g] + 1} ({cargo.Count} carried)");
                }
            }

            foreach (GrabbableObject g in cargo)
            {
                if (g == null || g.isHeld || g.transform.parent != transform) continue;
                if (!slotOf.TryGetValue(g, out int s)) continue;
                // Slot position plus the body's bob and drop, plus the item's own vertical offset,
                // so cargo moves with the body.
                Vector3 pos = slots[s] + bodyOffset + Vector3.up * g.itemProperties.verticalOffset;
                // Both fall positions are rewritten every frame to stay at the slot. The local
                // position is set directly only once fallTime is at least 1, which PickUpClientRpc
                // sets.
                g.targetFloorPosition = pos;
                g.startFallingPosition = pos;
                if (g.fallTime >= 1f) g.transform.localPosition = pos;
            }
        }

        /// <summary>
        /// Returns the lowest slot index that slotOf does not use, or -1 when all four are used. It
        /// reads slotOf, which can lag the cargo list by up to one scan.
        /// </summary>
        int FreeSlot()
        {
            for (int i = 0; i < 4; i++) if (!slotOf.ContainsValue(i)) return i;
            return -1;
        }

        // --- the players' commands: look at it, press C ---

        void Commands()
        {
            // The look test aims 0.75 m above its feet. If that test fails, or there is no local
            // player, or the dog is dead, the prompt is hidden.
            PlayerControllerB me = LookUi.Me;
            if (me == null || dead || !LookUi.LookingAt(transform.position + Vector3.up * 0.75f, 4.5f, 0.55f))
            { LookUi.Hide(this); return; }

            Keyboard kb = Keyboard.current;
            if (kb == null) return;

            // A press sends sit = !sitting: a sitting dog is told to get up, and any other state is
            // told to sit.
            bool sitting = State.Value == Sit;
            string doing = sitting ? "sitting" : State.Value == Return ? "returning to the ship" : "collecting scrap";
            LookUi.Show(this, $"RoboDog: {doing}, cargo {cargo.Count}/{Capacity}", sitting ? "Get up : [C]" : "Sit : [C]");
            // wasPressedThisFrame sends one RPC per press, from whichever peer is looking.
            if (kb.cKey.wasPressedThisFrame) { Log(sitting ? "SEND get up" : "SEND sit"); CommandServerRpc(!sitting, (int)me.playerClientId); }
        }

        /// <summary>
        /// RequireOwnership is false so any player, not just the owner, can send commands.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        void CommandServerRpc(bool sit, int playerId)
        {
            if (dead) return;

            // Getting up is refused unless the ship is landed.
            if (sit)
            {
                Log($"HOST player {playerId}: sit");
                toldToSit = true;
                SitDown();
            }
            else if (!Landed)
            {
                Log($"HOST player {playerId}: get up refused, ship not landed");
                // The refusal goes to every client, but RefusedClientRpc shows it only to the
                // player whose id matches.
                RefusedClientRpc(playerId, "It only walks while the ship is landed.");
            }
            else
            {
                Log($"HOST player {playerId}: get up");
                toldToSit = false;
                // StartWork fails when there is no navmesh within 4 m, for example when it stands
                // somewhere without walkable ground.
                if (!StartWork()) RefusedClientRpc(playerId, "It cannot find ground to walk on here.");
            }
        }

        /// <summary>Called from the terminal: brings it back to the ship to stay there.</summary>
        public void Recall()
        {
            // Runs only on the host.
            if (dead || !IsServer) return;
            Log($"HOST recalled from the terminal (docked {Docked.Value}, state {StateNames[State.Value]})");
            // Set before the early returns, so even a docked dog stays put at the next landing
            // instead of starting work.
            toldToSit = true;
            if (Docked.Value) return;
            if (InShip(transform.position) && State.Value == Sit) return;
            // With no enabled agent it has never left the dock this round, so there is nowhere to
            // walk from.
            if (agent == null || !agent.enabled) return;
            // When Return arrives, HostUpdate sees toldToSit and sits it down in the ship.
            GoHome();
        }

        static bool Landed
        {
            // True only when the ship is down, not leaving and not in the ship phase.
            get { StartOfRound s = StartOfRound.Instance; return s != null && s.shipHasLanded && !s.shipIsLeaving && !s.inShipPhase; }
        }

        /// <summary>Sets it off, whatever state it was in. False if there is no walkable ground near it.</summary>
        bool StartWork()
        {
            // Timers are reset so FetchUpdate picks a target on its very next call, and the stuck
            // timer starts fresh.
            if (!Undock()) return false;
            target = null; nextThink = 0f; nextRepath = 0f;
            stuckSince = Time.time;
            State.Value = Fetch;
            return true;
        }

        [ClientRpc]
        void RefusedClientRpc(int playerId, string why)
        {
            PlayerControllerB me = LookUi.Me;
            // Only the commanding player's client shows the tip.
            if (me != null && (int)me.playerClientId == playerId)
                HUDManager.Instance.DisplayTip("RoboDog", why, false, false, "LC_Tip1");
        }

        /// <summary>Aboard, outside the ship still, or unsure: either way it sits down where it is.</summary>
        void SitDown()
        {
            // Guarded because path calls need an enabled agent that is on the navmesh.
            if (agent != null && agent.enabled && agent.isOnNavMesh) agent.ResetPath();
            State.Value = Sit;
            target = null;
        }

        /// <summary>
        /// Takes it out of the dock and puts it on the navmesh, adding the agent the first time.
        /// </summary>
        /// <returns>False when there is nothing to walk on here.</returns>
        bool Undock()
        {
            // Already walking: nothing to do.
            if (agent != null && agent.enabled && agent.isOnNavMesh) return true;

            // It has to be on walkable ground within 4 m before it moves.
            if (!NavMesh.SamplePosition(transform.position, out NavMeshHit hit, OffMeshSnap, NavMesh.AllAreas))
            { Log($"HOST no navmesh within 4 m of {transform.position}"); return false; }

            // It is moved onto the sampled point before the agent is added or enabled, so the
            // agent starts on the navmesh.
            transform.position = hit.position;
            if (agent == null)
            {
                // The agent is created once and reused; Dock only disables it.
                agent = gameObject.AddComponent<NavMeshAgent>();
                agent.radius = 0.35f; agent.height = 1.0f;
                agent.acceleration = 14f; agent.angularSpeed = 260f;
                agent.autoBraking = true;
            }
            // Clearing Docked stops Place pinning it to the elevator. Pos and Yaw are set right
            // away, so clients ease from where it actually is.
            Docked.Value = false;
            Pos.Value = hit.position;
            Yaw.Value = transform.eulerAngles.y;
            agent.enabled = true;
            agent.Warp(hit.position);
            Log($"HOST undocked onto the navmesh at {hit.position}");
            // Can still be false if the warp did not land it on the navmesh.
            return agent.isOnNavMesh;
        }

        /// <summary>
        /// Disabling the agent first stops it from moving the transform while Place pins it.
        /// DockLocal records this spot, and homeLocal is left unchanged.
        /// </summary>
        void Dock(Vector3 world)
        {
            Transform e = StartOfRound.Instance.elevatorTransform;
            if (agent != null) agent.enabled = false;
            DockLocal.Value = e.InverseTransformPoint(world);
            DockYaw.Value = Mathf.DeltaAngle(e.eulerAngles.y, transform.eulerAngles.y);
            Docked.Value = true;
            State.Value = Sit;
            target = null;
            toldToSit = false;
            Log($"HOST docked in the ship at local {DockLocal.Value}");
        }

        /// <summary>
        /// Raised 0.4 m, so a point at floor height still falls inside the room bounds.
        /// </summary>
        bool InShip(Vector3 p) =>
            StartOfRound.Instance.shipInnerRoomBounds.bounds.Contains(p + Vector3.up * 0.4f);

        // --- the host's brain ---

        void HostUpdate()
        {
            // Checked every host frame.
            StartOfRound sor = StartOfRound.Instance;
            // Once the ship has landed it starts on its own, unless someone told it to sit.
            if (State.Value == Sit && Landed && !toldToSit)
            {
                // Auto-start. A failed start sets toldToSit, so it does not retry every frame.
                Log("HOST ship landed: starting work");
                if (!StartWork()) toldToSit = true;
            }
            // Docked means it waits for the next landing; only the auto-start above can wake it.
            if (Docked.Value) return;                 // in the ship until next launch
            if (agent == null || !agent.enabled) return;

            // Still aboard while the ship leaves: it docks where it stands until next time.
            if (sor.shipIsLeaving && InShip(transform.position))
            {
                // Aboard as the ship leaves: it unloads into the ship and docks on the spot.
                Log("HOST ship leaving with the dog aboard: docking");
                DropCargoClientRpc(intoShip: true);
                Dock(transform.position);
                return;
            }

            // The ship is leaving with it outside: head back.
            if (sor.shipIsLeaving && State.Value != Return)
            {
                // Outside as the ship leaves: any earlier sit order is dropped and it heads home.
                Log("HOST ship leaving: returning");
                toldToSit = false;                    // whatever it was told, the ship is leaving
                State.Value = Return;
                target = null;
                nextRepath = 0f;
                stuckSince = Time.time;
            }

            // In orbit, or not landed and not leaving. Inside the ship it unloads and docks;
            // outside it is left behind and dies.
            if (sor.inShipPhase || (!sor.shipHasLanded && !sor.shipIsLeaving))
            {
                if (InShip(transform.position)) { DropCargoClientRpc(true); Dock(transform.position); }
                else { Log("HOST left behind"); Die("left behind"); }
                return;
            }

            // Reapplied every frame, so a changed WalkSpeed setting takes effect immediately.
            agent.speed = Cfg.WalkSpeed.Value;
            switch (State.Value)
            {
                case Fetch: FetchUpdate(); break;

                // Return: repaths to home every 0.5 s through Go, which steers round hazards.
                case Return:
                    agent.stoppingDistance = HomeStop;
                    Vector3 home = sor.elevatorTransform.TransformPoint(homeLocal);
                    if (Time.time >= nextRepath) { nextRepath = Time.time + 0.5f; Go(home); }
                    // Done when it reaches the elevator or is inside the ship.
                    bool arrived = Flat(transform.position, home) < HomeTol
                                   && Mathf.Abs(transform.position.y - home.y) < 1.5f;
                    // stuckSince is refreshed while it moves, so here it marks when it stopped.
                    if (agent.velocity.sqrMagnitude > 0.05f) stuckSince = Time.time;
                    // Inside the ship counts as arrived even off the spot, once it has stopped moving.
                    if (arrived || (InShip(transform.position) && Time.time - stuckSince > 1.5f))
                    {
                        // It counts as home within 1.1 m on the flat and 1.5 m in height, or when
                        // it has been inside the ship and still for 1.5 s.
                        Log($"HOST home ({cargo.Count} item(s) to unload)");
                        DropCargoClientRpc(true);
                        // The ship leaving docks it. A recall makes it sit in the ship. Otherwise
                        // it goes back to fetching after a 0.6 s pause.
                        if (sor.shipIsLeaving) Dock(transform.position);
                        else if (toldToSit) { Log("HOST recalled: staying in the ship"); SitDown(); }
                        else { State.Value = Fetch; target = null; nextThink = Time.time + 0.6f; }
                    }
                    break;
            }

            if (Docked.Value) return;                 // it may have docked above

            // About 12.5 updates a second to the clients.
            if (Time.time >= nextSend)
            {
                nextSend = Time.time + 0.08f;
                Pos.Value = transform.position;
                Yaw.Value = transform.eulerAngles.y;
            }

            // Mechanical noise while moving: it can draw enemies to it.
            if (agent.velocity.sqrMagnitude > 0.5f && Time.time >= nextNoise)
            {
                // A noise every 0.8 s while moving faster than about 0.71 m/s (a squared speed of
                // 0.5).
                nextNoise = Time.time + 0.8f;
                RoundManager.Instance.PlayAudibleNoise(transform.position, noiseRange: Cfg.NoiseRange.Value, noiseLoudness: 0.6f);
            }

            // Any live outside enemy close to it hurts it, apart from bees and the harmless birds.
            // When its HP runs out it is destroyed and its cargo drops where it stands.
            hurtCooldown -= Time.deltaTime;
            // Checked every 0.3 s, and only once the 1.5 s cooldown has run out. For example, with
            // HP 3 and one enemy staying within 2.6 m, hits land at about 0 s, 1.5 s and 3 s, and
            // it is destroyed at the third.
            if (Time.time >= nextHurtCheck && hurtCooldown <= 0f)
            {
                nextHurtCheck = Time.time + 0.3f;
                foreach (EnemyAI e in RoundManager.Instance.SpawnedEnemies)
                {
                    if (e == null || e.isEnemyDead || !e.isOutside || !e.enabled) continue;
                    if (e.enemyType != null)
                    {
                        string en = e.enemyType.enemyName;
                        // Skipped by enemyName substring: any name containing Bees, Manticoil or
                        // Docile.
                        if (en.Contains("Bees") || en.Contains("Manticoil") || en.Contains("Docile")) continue;
                    }
                    if ((e.transform.position - transform.position).sqrMagnitude > 2.6f * 2.6f) continue;
                    hp--; hurtCooldown = 1.5f;   // so one enemy standing on it does not strip it at once
                    Log($"HOST hit by {e.enemyType?.enemyName}: HP {hp}");
                    HurtClientRpc();
                    if (hp <= 0) { Die("destroyed by " + e.enemyType?.enemyName); return; }
                    // At most one hit per check, from the first enemy in range.
                    break;
                }
            }
        }

        /// <summary>Entrances found by what leads in from outside, and which is the front door.</summary>
        void FindEntrances()
        {
            // Cleared each time, so entrances that have gone do not linger. The id 0 entrance
            // becomes the main entrance, and every other outside entrance is a fire exit.
            haveMain = false;
            fireExits.Clear();
            var all = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>();
            for (int i = 0; i < all.Length; i++)
            {
                EntranceTeleport e = all[i];
                if (e == null || !e.isEntranceToBuilding) continue;
                Vector3 p = e.entrancePoint != null ? e.entrancePoint.position : e.transform.position;
                if (e.entranceId == 0) { mainEntrance = p; haveMain = true; }
                else fireExits.Add(p);
            }
        }

        /// <summary>
        /// Loose scrap outside the ship that nobody holds, that has landed, is not in a hazard and
        /// is not being skipped for now.
        /// </summary>
        bool Wanted(GrabbableObject g)
        {
            // Only scrap that a player has held at some point and that has landed counts.
            // Ragdolls, items on the dog, items in or over the ship, items in a hazard and items
            // still skipped are refused.
            if (g == null || g.itemProperties == null || !g.itemProperties.isScrap || g is RagdollGrabbableObject) return false;
            if (!g.hasBeenHeld || !g.grabbable || g.deactivated || g.isHeld || g.isPocketed || g.playerHeldBy != null) return false;
            if (g.isInShipRoom || g.isInElevator || !g.hasHitGround || g.transform.parent == transform) return false;
            if (InShip(g.transform.position)) return false;
            if (InHazard(g.transform.position) >= 0) return false;
            return !skipUntil.TryGetValue(g, out float until) || Time.time >= until;
        }

        /// <summary>
        /// The nearest wanted scrap within reach of the main entrance; scrap near only a fire exit
        /// comes after all of that.
        /// </summary>
        GrabbableObject Choose()
        {
            // Score: an item within PickupRadius of the main entrance scores its distance from the
            // dog. An item near only a fire exit scores 10000 plus that distance. Example: an item
            // 10 m away near the front door scores 10 and beats one 3 m away near a fire exit,
            // which scores 10003.
            float limit = Cfg.PickupRadius.Value;
            GrabbableObject best = null; float bestScore = float.MaxValue;
            var all = UnityEngine.Object.FindObjectsOfType<GrabbableObject>();
            for (int i = 0; i < all.Length; i++)
            {
                GrabbableObject g = all[i];
                if (!Wanted(g)) continue;

                Vector3 p = g.transform.position;
                // Scored by distance from the dog; items near only a fire exit carry a large penalty,
                // and items near neither entrance are not taken at all.
                float d;
                // An item near neither entrance keeps float.MaxValue and is never picked, because
                // the comparison below is strict.
                if (haveMain && Vector3.Distance(p, mainEntrance) <= limit) d = Vector3.Distance(p, transform.position);
                else { d = float.MaxValue; foreach (Vector3 f in fireExits) if (Vector3.Distance(p, f) <= limit) d = Mathf.Min(d, FireExitPenalty + Vector3.Distance(p, transform.position)); }
                if (d < bestScore) { best = g; bestScore = d; }
            }
            return best;
        }

        void FetchUpdate()
        {
            // Entrances are refreshed every 5 s. FindHazards runs on its own 2 s timer.
            if (Time.time >= nextEntrances) { nextEntrances = Time.time + 5f; FindEntrances(); }
            FindHazards();

            if (target != null)
            {
                // The target is rechecked every frame, so an item a player grabs or one that
                // drifts into a hazard is dropped at once.
                if (!Wanted(target)) { Log("HOST target taken or gone"); target = null; nextThink = 0f; }
            }

            // Choosing runs at most once a second.
            if (target == null && Time.time >= nextThink)
            {
                nextThink = Time.time + 1f;
                // With the rack full it goes home before looking for anything more.
                if (cargo.Count >= Capacity) { Log("HOST rack full: returning"); GoHome(); return; }

                target = Choose();
                if (target != null)
                {
                    // A new target resets the repath, stuck and trace timers.
                    targetSince = Time.time; nextRepath = 0f; stuckSince = Time.time; nextTrace = Time.time + TraceEvery;
                    Log($"HOST going for {target.itemProperties.itemName} at {target.transform.position} ({cargo.Count} carried)");
                }
                else if (cargo.Count > 0) { Log("HOST nothing more to collect: returning"); GoHome(); return; }
            }

            if (target != null)
            {
                Vector3 p = target.transform.position;
                agent.stoppingDistance = GrabStop;
                // While crossing a link it neither warps nor repaths, so the crossing is not cut
                // short.
                bool jumping = agent.isOnOffMeshLink;
                // Off the navmesh: put it back on the nearest walkable point within 4 m.
                if (!agent.isOnNavMesh && !jumping)
                {
                    // Off the navmesh: it is warped back onto the nearest walkable point within 4
                    // m.
                    if (NavMesh.SamplePosition(transform.position, out NavMeshHit off, OffMeshSnap, NavMesh.AllAreas))
                        agent.Warp(off.position);
                    Log($"HOST off the walkable ground at {transform.position}: {(agent.isOnNavMesh ? "stepped back on" : "nothing walkable within 4 m")}");
                }
                // Repaths every 0.7 s towards the walkable point nearest the item, within 4 m. If
                // there is none, the item is skipped.
                if (Time.time >= nextRepath && !jumping && agent.isOnNavMesh)
                {
                    nextRepath = Time.time + 0.7f;
                    // The nearest walkable point within 4 m of the item.
                    if (NavMesh.SamplePosition(p, out NavMeshHit hit, OffMeshSnap, NavMesh.AllAreas))
                    {
                        goal = hit.position;
                        Steer(goal);
                    }
                    else { Skip("no walkable ground within 4 m of it"); return; }
                }

                // Progress is walking, crossing a link, or still calculating a path.
                if (agent.velocity.sqrMagnitude > 0.04f || jumping || agent.pathPending) stuckSince = Time.time;
                // The 3D distance from a point 0.4 m above its feet to the item.
                float dist = Vector3.Distance(transform.position + Vector3.up * 0.4f, p);
                // At the end of its path, as close as the agent will get.
                bool adjacent = !agent.pathPending && agent.hasPath && agent.remainingDistance <= agent.stoppingDistance + 0.3f;
                // Close by, or within reach and either at the end of its path or not moving any more.
                if (dist < 1.8f || ((adjacent || Time.time - stuckSince > 1.5f) && dist < Cfg.Reach.Value))
                {
                    // Picks up when within 1.8 m, or when within Reach and either at the end of
                    // its path or stalled for 1.5 s. For example, with Reach 3, an item 2.5 m off
                    // with the path finished is taken, and one 3.5 m off is not.
                    int slot = FreeSlot();
                    if (slot < 0) { GoHome(); return; }       // rack filled between the check and here
                    Log($"HOST picking up {target.itemProperties.itemName} onto slot {slot + 1} from {dist:F1} m");
                    // Sent to every client, host included, so all peers parent the item to the
                    // same slot.
                    PickUpClientRpc(target.NetworkObject, slot);
                    target = null; nextThink = Time.time + 0.5f; stuckSince = Time.time;
                    return;
                }
                // It gives up only when it has stopped making progress, not at a time limit.
                if (Time.time - stuckSince > StuckTimeout) { Skip($"stopped {dist:F1} m short of it"); return; }

                // A progress line in the log every 5 s while closing on a target.
                if (Time.time >= nextTrace)
                {
                    nextTrace = Time.time + TraceEvery;
                    Log($"HOST on the way to {target.itemProperties.itemName}: at {transform.position}, {dist:F0} m to go, speed {agent.velocity.magnitude:F1}, path {agent.pathStatus}, link {jumping}");
                }
            }
            else
            {
                // No target: it stays near home. Every 1.5 s it walks back if it is more than 1.2
                // m away on the flat.
                agent.stoppingDistance = CircleStop;
                Vector3 home = StartOfRound.Instance.elevatorTransform.TransformPoint(homeLocal);
                if (Time.time >= nextRepath) { nextRepath = Time.time + 1.5f; if (Flat(transform.position, home) > CircleTol) Go(home); }
            }
        }

        /// <summary>Gives up on a target and pushes it out of reach for a while.</summary>
        void Skip(string why)
        {
            // The item stays out of Wanted for 60 s, and a new choice follows immediately.
            if (target == null) return;
            Log($"HOST leaving {target.itemProperties.itemName} at {target.transform.position} for {GiveUp:0} s: {why}. Dog at {transform.position}, on ground {agent.isOnNavMesh}, link {agent.isOnOffMeshLink}, path {agent.pathStatus}, goal {goal}");
            skipUntil[target] = Time.time + GiveUp;
            target = null; nextThink = 0f; stuckSince = Time.time;
        }

        void GoHome()
        {
            // Clears the target and resets timers, so the Return branch repaths on its next frame.
            State.Value = Return;
            target = null; nextRepath = 0f; stuckSince = Time.time;
        }

        /// <summary>Every client parents the item to the dog on the given slot.</summary>
        [ClientRpc]
        void PickUpClientRpc(NetworkObjectReference item, int slot)
        {
            // Fails quietly if the object is not spawned on this client, or if it is now held.
            if (!item.TryGet(out NetworkObject ob)) return;
            if (ob == null) return;
            GrabbableObject g = ob.GetComponent<GrabbableObject>();
            if (g == null || g.isHeld) return;

            // Whatever held that slot before gives it up.
            foreach (GrabbableObject other in new List<GrabbableObject>(slotOf.Keys))
                if (slotOf[other] == slot && other != g) slotOf.Remove(other);

            // Reparented keeping its world position. Any other item recorded on this slot loses it
            // first, so two items never map to the same slot.
            g.transform.SetParent(transform, true);
            slotOf[g] = slot;
            // fallTime 1 marks the item as landed, so PinCargo moves it straight onto its slot.
            g.startFallingPosition = transform.InverseTransformPoint(g.transform.position);
            g.targetFloorPosition = slots[slot] + bodyOffset;
            g.fallTime = 1f;
            g.hasHitGround = true;
            g.isInFactory = false;
            nextCargoScan = 0f; Chirp();
            Log($"picked up {g.itemProperties.itemName} onto slot {slot + 1}");
        }

        // --- hazards to walk around ---

        void FindHazards()
        {
            // The hazard list is rebuilt at most every 2 s.
            if (Time.time < nextHazards) return;
            nextHazards = Time.time + 2f;
            int before = hazards.Count;
            hazards.Clear();
            // Water triggers and inactive ones are skipped. A 3 m by 5 m patch has extents 1.5 and
            // 2.5, which gives a radius of 3.3 m.
            foreach (QuicksandTrigger q in UnityEngine.Object.FindObjectsOfType<QuicksandTrigger>())
            {
                if (q == null || q.isWater || !q.isActiveAndEnabled) continue;
                Collider c = q.GetComponent<Collider>();
                if (c == null) continue;
                Bounds b = c.bounds;
                hazards.Add(new Hazard { c = b.center, r = Mathf.Max(b.extents.x, b.extents.z) + MudPad, what = "mud" });
            }
            // The hive is a circle of at least its defence distance; bees that have left it are a small
            // circle round where they are.
            var enemies = RoundManager.Instance.SpawnedEnemies;
            // Example: a defence distance of 4 gives a hive radius of max(5, 4) + 2 = 7 m. Bees
            // more than 3 m from their hive add a second 4 m circle round themselves.
            for (int i = 0; i < enemies.Count; i++)
            {
                RedLocustBees bee = enemies[i] as RedLocustBees;
                if (bee == null || enemies[i].isEnemyDead) continue;
                Vector3 h = bee.hive != null ? bee.hive.transform.position : bee.lastKnownHivePosition;
                hazards.Add(new Hazard { c = h, r = Mathf.Max(DodgeBees, bee.defenseDistance) + BeePad, what = "bee hive" });
                if (Flat(bee.transform.position, h) > BeesAway)
                    hazards.Add(new Hazard { c = bee.transform.position, r = 4f, what = "bees" });
            }
            if (hazards.Count != before) Log($"HOST hazards to walk around: {hazards.Count} ({hazards.FindAll(x => x.what == "mud").Count} mud, {hazards.FindAll(x => x.what != "mud").Count} bees)");
        }

        /// <summary>
        /// c is the centre, r the radius on the flat plane, what a log label.
        /// </summary>
        struct Hazard { public Vector3 c; public float r; public string what; }

        /// <summary>
        /// Returns the index of the first hazard whose flat circle contains the point, or -1.
        /// </summary>
        int InHazard(Vector3 p)
        {
            for (int i = 0; i < hazards.Count; i++) if (Flat(p, hazards[i].c) < hazards[i].r) return i;
            return -1;
        }

        /// <summary>Where along a to b it comes closest to the hazard, if that point is inside it; otherwise -1.</summary>
        static float Crosses(Vector3 a, Vector3 b, Hazard h)
        {
            // Works in XZ only. Example: a segment from (0,0) to (10,0) against a hazard at (5,1)
            // with r = 2 gives t = 0.5 and a closest point 1 m away, inside the hazard, so it
            // returns 0.5. A zero-length segment is tested at its start.
            Vector2 p1 = new Vector2(a.x, a.z), p2 = new Vector2(b.x, b.z), c = new Vector2(h.c.x, h.c.z);
            Vector2 d = p2 - p1; float len = d.sqrMagnitude;
            float t = len < 1e-6f ? 0f : Mathf.Clamp01(Vector2.Dot(c - p1, d) / len);
            return (p1 + d * t - c).sqrMagnitude < h.r * h.r ? t : -1f;
        }

        /// <summary>First hazard the path crosses that it isn't going for or out of.</summary>
        bool PathClear(NavMeshPath path, int ignoreA, int ignoreB, out int hitHazard, out Vector3 dir)
        {
            // Each path segment is tested against each hazard except the two ignored ones. It
            // returns false with the first hazard hit and that segment's direction.
            hitHazard = -1; dir = Vector3.forward;
            Vector3[] c = path.corners;
            for (int i = 0; i + 1 < c.Length; i++)
                for (int h = 0; h < hazards.Count; h++)
                {
                    if (h == ignoreA || h == ignoreB) continue;
                    if (Crosses(c[i], c[i + 1], hazards[h]) < 0f) continue;
                    hitHazard = h; dir = c[i + 1] - c[i];
                    return false;
                }
            return true;
        }

        /// <summary>
        /// Walks to <paramref name="dest"/>, going round a mud patch or a bee hive rather than through
        /// it: if the direct path crosses one, it heads for a clear point beside it instead.
        /// </summary>
        void Steer(Vector3 dest)
        {
            // Does nothing without an enabled agent on the navmesh.
            if (agent == null || !agent.enabled || !agent.isOnNavMesh) return;
            FindHazards();
            // With no hazards it simply sets the destination.
            if (hazards.Count == 0) { agent.SetDestination(dest); return; }

            int from = InHazard(transform.position);
            int to = InHazard(dest);
            NavMeshPath direct = new NavMeshPath();
            // The hazard the dog is already in and the one the destination is in are ignored, so
            // it can walk out of one and reach an item inside one. If the direct path cannot be
            // computed, it walks straight there.
            if (!agent.CalculatePath(dest, direct) || direct.corners.Length < 2) { agent.SetDestination(dest); return; }
            if (PathClear(direct, from, to, out int hit, out Vector3 dir)) { agent.SetDestination(dest); return; }

            Hazard h = hazards[hit];
            // The crossing direction is flattened. A vertical or zero-length segment falls back to
            // the line towards the destination.
            dir.y = 0f; if (dir.sqrMagnitude < 1e-4f) dir = dest - transform.position; dir.y = 0f; dir.Normalize();
            // The horizontal perpendicular of that direction, used to look for a way round on
            // either side.
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            Vector3 best = dest; float bestLen = float.MaxValue;
            NavMeshPath p = new NavMeshPath();
            // Points beside the hazard, 2 m and then 5 m past its edge, on either side; the shortest
            // clear way round wins.
            for (int i = 0; i < 4; i++)
            {
                // Candidates sit 2 m and then 5 m past the hazard's edge, on either side. Example:
                // r = 7 puts them 9 m and 12 m from the centre.
                float lead = (i < 2 ? 2f : 5f);
                Vector3 wp = h.c + side * (((i % 2 == 0) ? 1f : -1f) * (h.r + lead));
                if (!NavMesh.SamplePosition(wp, out NavMeshHit hit2, DodgeSnap, NavMesh.AllAreas)) continue;
                if (InHazard(hit2.position) >= 0) continue;
                if (!agent.CalculatePath(hit2.position, p) || p.status != NavMeshPathStatus.PathComplete) continue;
                // A way round only counts if the path to it is clear.
                if (!PathClear(p, from, -1, out _, out _)) continue;
                // A candidate's length is its path length plus the straight line on to the
                // destination; the shortest clear candidate wins.
                float len = 0f;
                for (int k = 0; k + 1 < p.corners.Length; k++) len += Vector3.Distance(p.corners[k], p.corners[k + 1]);
                len += Vector3.Distance(hit2.position, dest);
                if (len < bestLen) { bestLen = len; best = hit2.position; }
            }
            // If no candidate survives, best stays the destination and it walks through.
            string how = bestLen < float.MaxValue ? $"going round {h.what} at {h.c} via {best}" : $"no way round {h.what} at {h.c}: walking through";
            if (how.Substring(0, Mathf.Min(how.Length, 28)) != lastDetour) { lastDetour = how.Substring(0, Mathf.Min(how.Length, 28)); Log("HOST " + how); }
            agent.SetDestination(best);
        }

        /// <summary>
        /// Horizontal distance, ignoring height.
        /// </summary>
        static float Flat(Vector3 a, Vector3 b) { a.y = 0f; b.y = 0f; return Vector3.Distance(a, b); }

        /// <summary>
        /// The point is snapped to the navmesh within 5 m, then steered to.
        /// </summary>
        void Go(Vector3 world)
        {
            if (agent == null || !agent.enabled || !agent.isOnNavMesh) return;
            if (NavMesh.SamplePosition(world, out NavMeshHit hit, 5f, NavMesh.AllAreas)) Steer(hit.position);
        }

        // --- damage, unloading and death ---

        [ClientRpc]
        void HurtClientRpc() { Chirp(); }

        /// <summary>Unloads what it was carrying around it, into the ship or onto the ground.</summary>
        [ClientRpc]
        void DropCargoClientRpc(bool intoShip)
        {
            // Runs on every client. Unloaded items go under the elevator when unloading into the
            // ship, otherwise under the props container.
            StartOfRound sor = StartOfRound.Instance;
            PlayerControllerB me = LookUi.Me;
            Transform parent = intoShip ? sor.elevatorTransform : sor.propsContainer;
            int n = 0;
            foreach (GrabbableObject g in GetComponentsInChildren<GrabbableObject>())
            {
                if (g.isHeld || g.transform.parent != transform) continue;
                // Angles 0.6, 2.17, 3.74 and 5.31 rad put four items about a quarter turn apart on
                // a 0.55 m circle, 0.7 m up.
                float a = n * 1.57f + 0.6f;
                Vector3 p = transform.position + Vector3.up * 0.7f + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 0.55f;
                g.transform.SetParent(parent, true);
                g.transform.position = p;
                // fallTime 0 and hasHitGround false let each item drop to the floor below its drop
                // point.
                g.startFallingPosition = parent.InverseTransformPoint(p);
                g.targetFloorPosition = parent.InverseTransformPoint(g.GetItemFloorPosition(p));
                g.fallTime = 0f; g.hasHitGround = false;
                // Only the local player's controller is called, once on each client.
                if (intoShip && me != null) me.SetItemInElevator(true, true, g);
                Log("unloaded " + g.itemProperties.itemName + " " + (intoShip ? "into the ship" : "onto the ground"));
                n++;
            }
            // Slots and cargo are emptied here; PinCargo's next scan confirms nothing is left.
            slotOf.Clear(); cargo.Clear();
        }

        /// <summary>
        /// The guard stops a second death. Cargo drops into the ship if it dies inside the ship,
        /// otherwise onto the ground, and then the object is despawned if it is still spawned.
        /// </summary>
        void Die(string why)
        {
            if (dead) return;
            dead = true;
            Log($"HOST dead: {why}");
            DropCargoClientRpc(InShip(transform.position));
            DeathClientRpc(transform.position);
            if (TgmManager.Instance != null) TgmManager.Instance.DogGone();
            if (NetworkObject.IsSpawned) NetworkObject.Despawn();
        }

        [ClientRpc]
        void DeathClientRpc(Vector3 at)
        {
            // Marking clients dead too stops Commands from showing the prompt.
            dead = true;
            LookUi.Hide(this);
            Fx.SoundAt(Content.DogDeath, at + Vector3.up * 0.5f, 1f, 30f, 1f);
            Landmine.SpawnExplosion(at + Vector3.up * 0.5f, true, 0f, 0f, 0);
            if (HUDManager.Instance != null)
                HUDManager.Instance.DisplayTip("RoboDog destroyed", "Its cargo dropped where it fell. A new one can be ordered at the terminal.", true, false, "LC_Tip1");
        }
    }
}
