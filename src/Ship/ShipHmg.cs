using System;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using TalmeNix.Configuration;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TalmeNix.Ship
{
    // A heavy machine gun mounted on the ship's wall. Step up to it and press E to
    // man it: the camera sits behind the sight, the barrel follows where you look,
    // and firing builds heat until the barrel goes red and the gun locks to cool.
    //
    // Aim and trigger state go through the host to the other clients, and the
    // host decides who is on the gun and applies all damage.
    public class ShipHmg : NetworkBehaviour
    {
        private const float YawLimit = 100f;
        private const float PitchDown = -30f;
        private const float PitchUp = 50f;
        private const float UseRange = 2.6f;

        private static HmgConfig Cfg => Plugin.Cfg.ShipHMG;

        // Per side rather than class wide. Both guns run this script and LogInfo
        // carries no source, so without a tag left and right lines are identical
        // and cannot be attributed.
        private string Side => Right.Value ? "HMG Right" : "HMG Left";

        private void Log(string m)
        {
            if (Plugin.Cfg.DebugLogging.Value) Plugin.Logger.LogInfo($"[{Side}] {m}");
        }

        public readonly NetworkVariable<bool> Right = new(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

        // Where the gun sits, stored relative to the ship's elevator and re-applied every frame.
        public readonly NetworkVariable<Vector3> LocalPos = new(default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        public readonly NetworkVariable<Quaternion> LocalRot = new(Quaternion.identity, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

        // -1 when the gun is empty, otherwise the clientId of whoever is on it.
        public readonly NetworkVariable<int> Gunner = new(-1, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

        private Transform traverse, elevation, muzzle;
        private Quaternion restT = Quaternion.identity, restE = Quaternion.identity;
        private Vector3 axisT = Vector3.up, axisE = Vector3.right;
        private AudioSource shotAudio;

        private readonly List<Material> barrelMats = new();
        private readonly List<Color> barrelBase = new();
        private float shownHeat = -1f;

        private LineRenderer flash;
        private float flashOff;

        private float yaw, pitch;          // where the barrel points now
        private float targetYaw, targetPitch;
        private float heat;
        private bool locked;
        private bool firing;
        private float nextShot, nextAimSend, nextTip;
        private bool wasGunner;
        private bool armsWere = true;

        private PlayerControllerB held;     // the gunner, while I am on it
        private Vector3 camLocalPos;
        private bool camSaved;

        // Shield parts, hidden while someone is on the gun.
        private readonly List<Renderer> shield = new();
        internal static readonly FieldInfo CameraUp = typeof(PlayerControllerB)
            .GetField("cameraUp", BindingFlags.NonPublic | BindingFlags.Instance)
            ?? typeof(PlayerControllerB).GetField("cameraUp", BindingFlags.Public | BindingFlags.Instance);

        // Fractional damage carried over between rounds, per enemy, shared by both guns.
        private static readonly Dictionary<NetworkObject, float> Bank = new();

        // Enemies that cannot be killed normally soak hits in armour instead of HP.
        // Tracked on the host only, where every shot lands, and keyed by the enemy's
        // network object so the two guns share one pool per enemy. Its network id is
        // not the key, as the id of a despawned enemy is handed on to a new one.
        private static readonly Dictionary<NetworkObject, float> Armor = new();
        private static readonly HashSet<NetworkObject> Breaking = new();

        // Placed at the centre of one of the room's long walls, facing out along
        // the width axis and hung from the roof. One gun per wall.
        public static void Mount(bool right, out Vector3 local, out Quaternion rot)
        {
            var ship = StartOfRound.Instance;
            var elev = ship.elevatorTransform;
            var b = ship.shipInnerRoomBounds.bounds;

            // The narrower axis of the room is where the two side walls face each other.
            bool xWide = b.size.x < b.size.z;
            Vector3 dir = xWide ? Vector3.right : Vector3.forward;

            // Give the axis a fixed sign in the elevator's frame, then flip it for the left side.
            var a = elev.InverseTransformDirection(dir);
            if (a.x + a.y + a.z < 0f) dir = -dir;
            if (!right) dir = -dir;

            float span = xWide ? b.extents.x : b.extents.z;
            Vector3 at = b.center + dir * (span - Cfg.MountInset.Value);

            // Find the roof above the mount point; anything near the floor means nothing was found.
            float roof = b.max.y + 0.25f;
            string found = "no roof found: bounds top used";
            var hits = Physics.RaycastAll(new Vector3(at.x, b.max.y + 10f, at.z), Vector3.down, 12f,
                ship.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
            Array.Sort(hits, (x, y) => x.distance.CompareTo(y.distance));
            foreach (var h in hits)
            {
                // Ignore other guns, players and loot.
                if (h.collider.GetComponentInParent<ShipHmg>() != null
                    || h.collider.GetComponentInParent<PlayerControllerB>() != null
                    || h.collider.GetComponentInParent<GrabbableObject>() != null) continue;
                if (h.point.y < b.min.y + 2f) { found = "only the floor found (" + h.collider.name + "): bounds top used"; break; }
                roof = h.point.y;
                found = h.collider.name;
                break;
            }
            at.y = roof;

            // Configured offsets: x toward the wall, y up, z along the wall.
            var nudge = Parse(right ? Cfg.MountOffsetRight.Value : Cfg.MountOffsetLeft.Value);
            at += dir * nudge.x + Vector3.up * nudge.y + Vector3.Cross(Vector3.up, dir) * nudge.z;

            // Stored relative to the elevator.
            local = elev.InverseTransformPoint(at);
            rot = Quaternion.Inverse(elev.rotation) * Quaternion.LookRotation(dir, Vector3.up);

            if (Plugin.Cfg.DebugLogging.Value)
                Plugin.Logger.LogInfo($"[HMG mount {(right ? "right" : "left")}] interior bounds centre {b.center} size {b.size}, width axis {(xWide ? "X" : "Z")}, roof {roof:F2} ({found}), offset {nudge}, world {at}");
        }

        private static Vector3 Parse(string s)
        {
            var p = s.Split(',');
            float F(int i) => p.Length > i && float.TryParse(p[i].Trim(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0f;
            return new Vector3(F(0), F(1), F(2));
        }

        private void Awake()
        {
            var model = transform.Find("Model");
            if (model != null) model.localScale *= Mathf.Max(0.05f, Plugin.Cfg.GunScale.Value);
            traverse = LookUi.Find(transform, "Traverse");
            elevation = LookUi.Find(transform, "Elevation");
            var bore = LookUi.Find(transform, "_Bore");

            // Rest poses and turning axes are read in the coordinate space the turns
            // are applied in: each part's parent. The axes come from the gun's own
            // up and right, so a turn spins about them wherever the gun ends up.
            if (traverse != null && traverse.parent != null)
            {
                restT = traverse.localRotation;
                axisT = traverse.parent.InverseTransformDirection(transform.up);
            }
            if (elevation != null && elevation.parent != null)
            {
                restE = elevation.localRotation;
                axisE = elevation.parent.InverseTransformDirection(transform.right);
            }

            // The muzzle point hangs under the elevation part, so it turns with the barrel.
            var mz = new GameObject("Muzzle").transform;
            mz.SetParent(elevation != null ? elevation : transform, false);
            if (bore != null)
            {
                // Centre of the bore's rendered bounds.
                var r = bore.GetComponent<Renderer>();
                mz.position = r != null ? r.bounds.center : bore.position;
            }
            else mz.position = transform.position + transform.up * 1.6f + transform.forward * 1.2f;
            mz.rotation = transform.rotation;
            muzzle = mz;

            var aud = transform.Find("ShotAudio");
            shotAudio = aud != null ? aud.GetComponent<AudioSource>() : GetComponent<AudioSource>();
            if (shotAudio != null) shotAudio.transform.position = mz.position;

            foreach (var r in GetComponentsInChildren<MeshRenderer>(true))
            {
                if (r.name.Contains("Shield")) shield.Add(r);
                if (r.sharedMaterial != null && r.sharedMaterial.name.ToLowerInvariant().Contains("barrel"))
                {
                    var m = r.material;
                    barrelMats.Add(m);
                    barrelBase.Add(m.HasProperty("_BaseColor") ? m.GetColor("_BaseColor") : Color.gray);
                }
            }
        }

        private void Start()
        {
            Content.SetUpAudio(shotAudio, 90f);
            var gunAud = GetComponent<AudioSource>();
            Content.SetUpAudio(gunAud, 25f);

            // The muzzle flash is a short line at the muzzle that casts no shadow.
            if (muzzle != null)
            {
                var fl = new GameObject("Flash");
                fl.transform.SetParent(muzzle, false);
                flash = fl.AddComponent<LineRenderer>();
                flash.useWorldSpace = false;
                flash.positionCount = 2;
                flash.SetPosition(0, Vector3.zero);
                flash.SetPosition(1, Vector3.forward * 0.28f);
                flash.widthCurve = new AnimationCurve(
                    new Keyframe(0f, 0.25f), new Keyframe(0.3f, 1f), new Keyframe(1f, 0f));
                flash.widthMultiplier = 0.09f;
                flash.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                flash.receiveShadows = false;
                flash.sharedMaterial = Fx.TracerMat();
                flash.enabled = false;
            }

            Log($"ready: traverse {traverse != null}, elevation {elevation != null}, " +
                $"muzzle at {(muzzle != null ? transform.InverseTransformPoint(muzzle.position).ToString("F2") : "-")}, " +
                $"{barrelMats.Count} barrel part(s)");
        }

        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            Gunner.OnValueChanged += (was, now) => Log($"gunner {was} -> {now}");
        }

        public override void OnNetworkDespawn()
        {
            Release();
            LookUi.Hide(this);
            base.OnNetworkDespawn();
        }

        // Follow the elevator every frame, and keep the gunner in place behind the sight.
        private void LateUpdate()
        {
            var ship = StartOfRound.Instance;
            if (ship == null || ship.elevatorTransform == null) return;
            var e = ship.elevatorTransform;
            transform.SetPositionAndRotation(e.TransformPoint(LocalPos.Value), e.rotation * LocalRot.Value);

            if (held != null) HoldGunner();
        }

        // Where the barrel points in the world: the gun's mount, then the two
        // axes the gunner drives.
        private Quaternion BarrelRot
            => transform.rotation * Quaternion.Euler(-pitch, yaw, 0f);

        private void HoldGunner()
        {
            var p = held;
            if (p.isPlayerDead || p.gameplayCamera == null) { Release(); return; }

            // Keep them behind the gun, turning with the barrel.
            p.transform.position = transform.position + transform.rotation * (Quaternion.Euler(0, yaw, 0) * new Vector3(0, 0f, -1.1f));
            p.ResetFallGravity();
            p.fallValue = 0f;
            p.fallValueUncapped = 0f;

            // Eye behind the sight, aim along the tube.
            var origin = elevation != null ? elevation.position : transform.position + transform.up * 1.6f;
            var cam = p.gameplayCamera.transform;
            cam.position = origin + BarrelRot * Parse(Cfg.SightOffset.Value);
            cam.rotation = BarrelRot;
        }

        private void Grab(PlayerControllerB me)
        {
            held = me;
            if (me.gameplayCamera != null && !camSaved)
            {
                camLocalPos = me.gameplayCamera.transform.localPosition;
                camSaved = true;
            }
            me.disableMoveInput = true;
            if (me.thisPlayerModelArms != null)
            {
                armsWere = me.thisPlayerModelArms.enabled;
                me.thisPlayerModelArms.enabled = false;   // the arms reach past the sight otherwise
            }
            foreach (var r in shield) if (r != null) r.enabled = false;
            Log("gunner locked in");
        }

        private void Release()
        {
            if (held == null) return;
            var p = held;
            held = null;

            p.disableMoveInput = false;
            if (p.thisPlayerModelArms != null) p.thisPlayerModelArms.enabled = armsWere;

            // Put the camera back and pitch it to the player's own look angle.
            if (camSaved && p.gameplayCamera != null)
            {
                var ct = p.gameplayCamera.transform;
                ct.localPosition = camLocalPos;
                float up = CameraUp != null ? (float)CameraUp.GetValue(p) : 0f;
                ct.localEulerAngles = new Vector3(up, 0f, 0f);
            }
            camSaved = false;

            foreach (var r in shield) if (r != null) r.enabled = true;
            Log("gunner released");
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            var me = LookUi.Me;
            bool gunner = IAmGunner;

            if (gunner) GunnerUpdate(me);
            else
            {
                if (wasGunner) { LookUi.Hide(this); firing = false; }
                Release();
                OfferUse(me);

                // Smooth toward the last aim received, so the barrel does not
                // snap to each sample as it arrives.
                yaw = Mathf.LerpAngle(yaw, targetYaw, dt * 12f);
                pitch = Mathf.LerpAngle(pitch, targetPitch, dt * 12f);

                // Replay the gunner's shots here for the tracer, flash and sound.
                if (firing && Time.time >= nextShot)
                {
                    nextShot = Mathf.Max(nextShot + 1f / Mathf.Max(1f, Cfg.FireRate.Value), Time.time - 0.1f);
                    Shot(mine: false);
                }
            }
            wasGunner = gunner;

            if (!firing)
            {
                heat = Mathf.Max(0f, heat - Cfg.CoolPerSecond.Value * dt);
                if (locked && heat <= 0f) { locked = false; Log("cooled: unlocked"); }
            }

            LookUi.Turn(traverse, restT, axisT, yaw);
            LookUi.Turn(elevation, restE, axisE, -pitch);

            if (flash != null && flash.enabled && Time.time >= flashOff) flash.enabled = false;
            // Only on change, not every frame.
            if (Mathf.Abs(heat - shownHeat) > 0.02f) ShowHeat();

            // If the gunner dies, drops out or leaves, nothing else clears the
            // seat, so the host watches for it and frees the gun.
            if (IsServer && Gunner.Value >= 0)
            {
                var players = StartOfRound.Instance.allPlayerScripts;
                int id = Gunner.Value;
                bool gone = id >= players.Length || players[id] == null
                            || players[id].isPlayerDead || !players[id].isPlayerControlled;
                if (gone)
                {
                    Log($"HOST gunner {id} gone: gun freed");
                    Gunner.Value = -1;
                    // Tell every client the gun stopped firing.
                    FireClientRpc(false, false, heat);
                }
            }
        }

        // Tint the barrel toward red and make it glow as heat rises.
        private void ShowHeat()
        {
            shownHeat = heat;
            var red = new Color(1f, 0.22f, 0.04f);
            float e = Mathf.Clamp01(heat) * Mathf.Clamp01(heat);
            for (int i = 0; i < barrelMats.Count; i++)
            {
                var m = barrelMats[i];
                if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.Lerp(barrelBase[i], red, e));
                if (m.HasProperty("_EmissiveColor"))
                {
                    m.EnableKeyword("_EMISSION");
                    m.SetColor("_EmissiveColor", red * (e * 6f));
                }
            }
        }

        // ---- stepping in: shown to a free player who could be the gunner ----
        private void OfferUse(PlayerControllerB me)
        {
            if (me == null || Gunner.Value >= 0 || StartOfRound.Instance.inShipPhase)
            {
                LookUi.Hide(this);
                return;
            }
            var seat = transform.position + transform.up * 1.4f;
            if (Vector3.Distance(me.transform.position, transform.position) < UseRange
                && LookUi.LookingAt(seat, 4.1f, 0.7f))
            {
                LookUi.Show(this, "Man the HMG : [E]", locked ? "OVERHEATED" : $"Heat : {heat * 100f:0}%");
                if (Keyboard.current != null && Keyboard.current.eKey.wasPressedThisFrame)
                {
                    Log("SEND Man");
                    ManServerRpc((int)me.playerClientId);
                }
            }
            else LookUi.Hide(this);
        }

        // ---- the gunner's own loop: aim from the mouse, fire from the button ----
        private void GunnerUpdate(PlayerControllerB me)
        {
            if (held == null) Grab(me);

            bool leaving = LookUi.Busy(me) ||
                           StartOfRound.Instance.inShipPhase ||
                           (wasGunner && Keyboard.current != null && Keyboard.current.eKey.wasPressedThisFrame);
            if (leaving)
            {
                Log("SEND Leave");
                if (firing) { firing = false; FireServerRpc(false, false, heat); }
                LookUi.Hide(this);
                Release();
                LeaveServerRpc((int)me.playerClientId);
                return;
            }

            // Keep the player's look pitch within -50..30 while on the gun.
            if (CameraUp != null)
            {
                float now = (float)CameraUp.GetValue(me);
                float kept = Mathf.Clamp(now, -50f, 30f);
                if (kept != now) CameraUp.SetValue(me, kept);
            }

            // Turn the gunner's look into yaw and pitch relative to the mount,
            // so the barrel follows wherever the gunner is looking.
            float up = CameraUp != null ? (float)CameraUp.GetValue(me) : 0f;
            var look = Quaternion.Euler(up, me.transform.eulerAngles.y, 0f) * Vector3.forward;

            var wantLocal = Quaternion.Inverse(transform.rotation) * look;
            yaw = Mathf.Clamp(Mathf.Atan2(wantLocal.x, wantLocal.z) * Mathf.Rad2Deg, -YawLimit, YawLimit);
            pitch = Mathf.Clamp(Mathf.Atan2(wantLocal.y, new Vector2(wantLocal.x, wantLocal.z).magnitude) * Mathf.Rad2Deg, PitchDown, PitchUp);

            if (Time.time >= nextAimSend)
            {
                nextAimSend = Time.time + 0.08f;
                AimServerRpc(yaw, pitch);
            }

            bool trigger = Mouse.current != null && Mouse.current.leftButton.isPressed && !locked;
            if (trigger && !firing)
            {
                firing = true;
                nextShot = Mathf.Max(nextShot, Time.time);
                Log($"FIRE start, heat {heat:F2}");
                FireServerRpc(true, false, heat);
            }
            else if (!trigger && firing)
            {
                firing = false;
                Log($"FIRE stop, heat {heat:F2}");
                FireServerRpc(false, false, heat);
            }

            if (firing && Time.time >= nextShot)
            {
                nextShot = Mathf.Max(nextShot + 1f / Mathf.Max(1f, Cfg.FireRate.Value), Time.time - 0.1f);
                Shot(mine: true);
                if (heat >= 1f)
                {
                    heat = 1f;
                    locked = true;
                    firing = false;
                    Log("OVERHEATED");
                    PlayOverheat();
                    FireServerRpc(false, true, heat);
                }
            }

            if (Time.time >= nextTip)
            {
                nextTip = Time.time + 0.15f;
                LookUi.Show(this, "Fire : [LMB]", "Leave : [E]",
                    locked ? "OVERHEATED: cooling" : $"Heat : {heat * 100f:0}%");
            }
        }

        private Vector3 BarrelDir
            => transform.rotation * (Quaternion.Euler(-pitch, yaw, 0f) * Vector3.forward);

        // One round: a ray down the barrel that stops at the first living enemy
        // or solid surface, with a tracer, flash, sound and noise. Only the
        // gunner's own rounds report hits to the host.
        private void Shot(bool mine)
        {
            heat = Mathf.Min(1f, heat + Cfg.HeatPerShot.Value);

            var muzzlePos = muzzle != null ? muzzle.position : transform.position + transform.up * 1.6f;
            var aim = BarrelDir;

            float range = Cfg.Range.Value;
            var end = muzzlePos + aim * range;
            int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            var hits = Physics.RaycastAll(muzzlePos, aim, range, mask | (1 << 19), QueryTriggerInteraction.Collide);
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (var h in hits)
            {
                if (h.collider.transform.IsChildOf(transform)) continue;
                if (h.collider.GetComponentInParent<PlayerControllerB>() != null) continue;

                // Enemies are struck through their hit colliders; dead ones are passed through.
                var area = h.collider.GetComponent<EnemyAICollisionDetect>();
                if (area != null && area.mainScript != null)
                {
                    if (area.mainScript.isEnemyDead) continue;
                    end = h.point;
                    if (mine)
                    {
                        Log($"HIT {area.mainScript.enemyType.enemyName} at {h.distance:F1} m");
                        HitServerRpc(area.mainScript.NetworkObject);
                    }
                    Fx.SoundAt(Content.Flesh, end, 0.7f, 25f, UnityEngine.Random.Range(0.85f, 1f));
                    break;
                }

                // Solid colliders stop the round; other triggers do not.
                if (!h.collider.isTrigger)
                {
                    end = h.point;
                    Fx.SoundAt(Content.Impact, end, 0.6f, 30f, UnityEngine.Random.Range(0.8f, 1f));
                    break;
                }
            }

            Fx.TracerLine(muzzlePos, end, 0.02f);

            if (flash != null)
            {
                flash.enabled = true;
                flashOff = Time.time + 0.035f;
            }
            var clip = Content.HmgShot ?? Content.GunShot[6];
            if (shotAudio != null && clip != null)
            {
                // A slight pitch change on every round.
                shotAudio.pitch = UnityEngine.Random.Range(0.96f, 1.03f);
                shotAudio.PlayOneShot(clip, 1f);
            }
            if (RoundManager.Instance != null)
                RoundManager.Instance.PlayAudibleNoise(transform.position, 70f);
            if (mine) HUDManager.Instance.ShakeCamera(ScreenShakeType.Big);
        }

        private void PlayOverheat()
        {
            var src = GetComponent<AudioSource>();
            if (src != null && Content.HmgOverheat != null) src.PlayOneShot(Content.HmgOverheat);
        }

        [ServerRpc(RequireOwnership = false)]
        private void ManServerRpc(int playerId)
        {
            if (Gunner.Value >= 0) { Log($"HOST man by {playerId} refused: gunner is {Gunner.Value}"); return; }
            Gunner.Value = playerId;
        }

        [ServerRpc(RequireOwnership = false)]
        private void LeaveServerRpc(int playerId)
        {
            if (Gunner.Value == playerId) Gunner.Value = -1;
        }

        // Aim goes out about twelve times a second and is relayed to everyone
        // but the gunner, who already has it.
        [ServerRpc(RequireOwnership = false)]
        private void AimServerRpc(float y, float p, ServerRpcParams rpc = default)
            => AimClientRpc(y, p, rpc.Receive.SenderClientId);

        [ClientRpc]
        private void AimClientRpc(float y, float p, ulong sender)
        {
            if (NetworkManager.Singleton.LocalClientId == sender) return;   // ours is already here
            targetYaw = y;
            targetPitch = p;
        }

        // Whether the local player is the one on this gun.
        private bool IAmGunner
        {
            get
            {
                var me = LookUi.Me;
                return me != null && Gunner.Value == (int)me.playerClientId;
            }
        }

        // Relayed to everyone else, so the other players see the trigger, the
        // shots and the overheat rather than a gun that seems to fire by itself.
        [ServerRpc(RequireOwnership = false)]
        private void FireServerRpc(bool on, bool overheated, float heatNow, ServerRpcParams rpc = default)
        {
            Log($"HOST relay Fire {(on ? "start" : "stop")}{(overheated ? " (overheated)" : "")} heat {heatNow:F2} from client {rpc.Receive.SenderClientId}");
            FireClientRpc(on, overheated, heatNow, rpc.Receive.SenderClientId);
        }

        [ClientRpc]
        private void FireClientRpc(bool on, bool overheated, float heatNow, ulong sender = ulong.MaxValue)
        {
            // Everyone but the gunner's own client: they have been drawing this
            // since the frame they pulled it, and taking it here a second time
            // would start the shot, the audio and the shake twice.
            if (NetworkManager.Singleton.LocalClientId == sender) return;
            Log($"RECV Fire {(on ? "start" : "stop")}{(overheated ? " (overheated)" : "")} heat {heatNow:F2}");
            firing = on;
            heat = heatNow;
            if (on) nextShot = Time.time;
            if (overheated) { locked = true; PlayOverheat(); }
        }

        // All damage is applied on the host.
        [ServerRpc(RequireOwnership = false)]
        private void HitServerRpc(NetworkObjectReference enemyRef)
        {
            if (!enemyRef.TryGet(out var no)) return;
            var enemy = no.GetComponent<EnemyAI>();
            if (enemy == null || enemy.isEnemyDead || Breaking.Contains(no)) return;

            ulong id = no.NetworkObjectId;
            float dmg = Mathf.Max(0f, Cfg.EnemyDamage.Value);
            // Old Birds and enemies that cannot die take hits on an armour pool
            // instead; once it is used up they are destroyed.
            bool oldBird = enemy is RadMechAI;
            if (oldBird || !enemy.enemyType.canDie)
            {
                if (!Armor.TryGetValue(no, out float left))
                    left = oldBird ? Cfg.OldBirdArmor.Value : Cfg.UnkillableArmor.Value;
                left -= dmg;
                Armor[no] = left;
                Log($"HOST AP hit {enemy.enemyType.enemyName}#{id}: armor left {left:0.#}");
                if (left > 0f) return;

                // Once, ever. Without this every round past zero would run the
                // whole kill again.
                Breaking.Add(no);
                if (oldBird) BreakOldBirdClientRpc(enemyRef);
                else
                {
                    Log($"HOST {enemy.enemyType.enemyName}#{id} destroyed by AP rounds");
                    DestroyedClientRpc(no.transform.position);
                    enemy.KillEnemyServerRpc(destroy: true);
                }
                return;
            }

            // Fractions add up and land as whole hits: ten rounds at 0.34 is
            // 3.4, not 0 from truncating each one.
            Bank.TryGetValue(no, out float acc);
            acc += dmg;
            int whole = Mathf.FloorToInt(acc + 0.0001f);
            acc -= whole;
            Bank[no] = acc;
            Log($"HOST damage {enemy.enemyType.enemyName}#{id}: +{dmg:0.##} -> {whole} HP now, HP was {enemy.enemyHP}");
            if (whole > 0) enemy.HitEnemyServerRpc(whole, -1, true, -1);
        }

        // A blast for show only, a metre above the enemy's root.
        [ClientRpc]
        private void DestroyedClientRpc(Vector3 at)
        {
            Landmine.SpawnExplosion(at + Vector3.up, true, 0f, 0f, 0, 0f);
        }

        [ClientRpc]
        private void BreakOldBirdClientRpc(NetworkObjectReference enemyRef)
        {
            if (!enemyRef.TryGet(out var no)) return;
            Log("Old Bird breaking down");
            StartCoroutine(BreakOldBird(no));
        }

        // A chain of harmless blasts around the Old Bird, then one real blast,
        // after which the host kills and despawns it.
        private System.Collections.IEnumerator BreakOldBird(NetworkObject no)
        {
            // Freeze it in place while it goes up.
            var enemy = no.GetComponent<EnemyAI>();
            if (enemy != null)
            {
                if (enemy.agent != null && enemy.agent.enabled && enemy.agent.isOnNavMesh)
                {
                    enemy.agent.speed = 0f;
                    enemy.agent.isStopped = true;
                }
                if (enemy.creatureAnimator != null) enemy.creatureAnimator.speed = 0.15f;
                enemy.enabled = false;
            }

            for (int i = 0; i < 7; i++)
            {
                if (no == null) yield break;
                var p = no.transform.position + Vector3.up * UnityEngine.Random.Range(2f, 6f)
                                              + UnityEngine.Random.insideUnitSphere * 1.2f;
                Landmine.SpawnExplosion(p, true, 0f, 0f, 0, 0f);
                yield return new WaitForSeconds(UnityEngine.Random.Range(0.3f, 0.55f));
            }
            if (no == null) yield break;
            var at = no.transform.position + Vector3.up * 3f;
            // The damaging blast first, then one above it for show.
            Landmine.SpawnExplosion(at, true, 5f, 9f, 50, 20f);
            Landmine.SpawnExplosion(at + Vector3.up * 3f, true, 0f, 0f, 0, 0f);
            if (IsServer && no.IsSpawned)
            {
                Log($"HOST Old Bird #{no.NetworkObjectId} destroyed");
                var e = no.GetComponent<EnemyAI>();
                if (e != null) { e.enabled = true; e.KillEnemyServerRpc(destroy: true); }
                yield return new WaitForSeconds(0.5f);
                if (no != null && no.IsSpawned) no.Despawn(true);
            }
        }
    }
}
