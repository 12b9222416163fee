/*
 * The gun that each of the eight gun items carries; gunIndex picks its settings in Plugin.Cfg.Guns
 * and its feel in GunFeel.All. The holder fires from their camera: a ray that strikes enemies
 * through their hit colliders, passes on through them when the gun pierces, and stops at a solid
 * surface, with a tracer, sound, flash, recoil and spread. [R] reloads from the holder's clips of the
 * same gun, a whole magazine at once or one round at a time. The rounds in the magazine live in a
 * server-written network variable, saved with the item, and the holder's arms are posed on the gun.
 */
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using TalmeNix.Configuration;
using TalmeNix.Ship;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TalmeNix.Items
{
    // ================================================================
    // A gun. Damage is applied on the host, like the ship HMG's.
    // ================================================================
    public class GunItem : GrabbableObject
    {
        private const float Range = 120f;

        public int gunIndex;

        /// <summary>
        /// Rounds in the magazine; -1 until spawn fills it. Only the server writes it.
        /// </summary>
        public readonly NetworkVariable<int> Rounds = new(-1, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

        /// <summary>
        /// Fractional damage carried over between rounds, per enemy, shared by every gun.
        /// </summary>
        private static readonly Dictionary<NetworkObject, float> Bank = new();

        private int pendingLoad = -1;
        private bool triggerDown, dryClicked, reloading;
        private float nextShot, spread, kick, roll;
        private Transform model, muzzle;
        private Vector3 modelRestPos;
        private Quaternion modelRestRot = Quaternion.identity;
        private AudioSource gunAudio;
        private Collider scanCollider;
        private bool scanLooked;
        private PlayerControllerB posedFor;
        private HandPoser.Arm rightArm, leftArm;

        private GunConfig Cfg => Plugin.Cfg.Guns[gunIndex];
        private GunFeel Feel => GunFeel.All[gunIndex];
        public int Loaded => Mathf.Max(0, Rounds.Value);
        private Transform Muzzle => muzzle != null ? muzzle : transform;

        /// <summary>
        /// In the hands of the local player, not in a pocket.
        /// </summary>
        private bool HeldByMe => isHeld && !isPocketed && playerHeldBy != null && playerHeldBy == LookUi.Me;

        // ------------------------------------------------------------
        // Lifecycle
        // ------------------------------------------------------------
        private void Awake()
        {
            model = transform.Find("Model");
            muzzle = LookUi.Find(transform, "Muzzle");
            gunAudio = GetComponent<AudioSource>();
            if (model != null)
            {
                modelRestPos = model.localPosition;
                modelRestRot = model.localRotation;
            }
        }

        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            Content.SetUpAudio(gunAudio, 60f);
            // A bought gun comes loaded; a loaded save wins over that.
            if (IsServer)
                Rounds.Value = pendingLoad >= 0 ? pendingLoad : Rounds.Value < 0 ? Cfg.MagSize.Value : Rounds.Value;
        }

        public override void Update()
        {
            base.Update();
            Content.ScanOnlyWhenLoose(this, ref scanCollider, ref scanLooked);
            float dt = Time.deltaTime;
            spread = Mathf.MoveTowards(spread, 0f, Feel.recover * dt);
            kick = Mathf.MoveTowards(kick, 0f, dt * 8f);
            roll = Mathf.MoveTowards(roll, reloading ? 1f : 0f, dt * 5f);
            if (!HeldByMe)
            {
                triggerDown = false;
                return;
            }
            if (triggerDown && Cfg.FullAuto.Value) Fire();
            if (Keyboard.current != null && Keyboard.current.rKey.wasPressedThisFrame) Reload();
        }

        public override void LateUpdate()
        {
            base.LateUpdate();
            // Kicks up and back after a shot, and rolls over while reloading.
            if (model != null)
            {
                model.localRotation = modelRestRot * Quaternion.Euler(-Feel.visKick * kick, 0f, Feel.reloadRoll * roll);
                model.localPosition = modelRestPos + Vector3.back * (Feel.visBack * kick);
            }
            PoseArms();
        }

        // ------------------------------------------------------------
        // Firing
        // ------------------------------------------------------------
        public override void ItemActivate(bool used, bool buttonDown = true)
        {
            base.ItemActivate(used, buttonDown);
            triggerDown = buttonDown;
            if (!buttonDown || !HeldByMe) return;
            dryClicked = false;
            Fire();
        }

        private void Fire()
        {
            if (reloading || Time.time < nextShot || playerHeldBy.gameplayCamera == null) return;
            nextShot = Time.time + 1f / Mathf.Max(0.1f, Cfg.FireRate.Value);
            if (Loaded <= 0)
            {
                // One click a press, however long the trigger is held.
                if (!dryClicked) Play(Content.DryFire ?? Content.NoAmmo);
                dryClicked = true;
                return;
            }
            ChangeRoundsServerRpc(-1);

            // The round leaves the camera up to 'spread' degrees off the aim.
            Transform cam = playerHeldBy.gameplayCamera.transform;
            Vector3 aim = cam.rotation * (Quaternion.Euler(Random.Range(-spread, spread), Random.Range(-spread, spread), 0f) * Vector3.forward);
            Vector3 end = cam.position + aim * Range;
            var hits = Physics.RaycastAll(cam.position, aim, Range, StartOfRound.Instance.collidersAndRoomMaskAndDefault | (1 << 19), QueryTriggerInteraction.Collide);
            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            var struck = new HashSet<EnemyAI>();
            foreach (RaycastHit h in hits)
            {
                if (h.collider.transform.IsChildOf(transform) || h.collider.GetComponentInParent<PlayerControllerB>() != null) continue;
                // An enemy is struck once through any of its hit colliders; dead ones are passed through.
                var area = h.collider.GetComponent<EnemyAICollisionDetect>();
                if (area != null && area.mainScript != null)
                {
                    if (area.mainScript.isEnemyDead || !struck.Add(area.mainScript)) continue;
                    HitServerRpc(area.mainScript.NetworkObject, (int)playerHeldBy.playerClientId);
                    Fx.SoundAt(Content.Flesh, h.point, 0.7f, 25f, Random.Range(0.85f, 1f));
                    if (Cfg.Pierces.Value) continue;
                    end = h.point;
                    break;
                }
                if (!h.collider.isTrigger)
                {
                    end = h.point;
                    Fx.SoundAt(Content.Impact, end, 0.6f, 30f, Random.Range(0.8f, 1f));
                    break;
                }
            }

            Fx.TracerLine(Muzzle.position, end);
            AudioClip[] vanilla = Content.ShotClips;
            Play(Content.GunShot[gunIndex] ?? (vanilla != null && vanilla.Length > 0 ? vanilla[Random.Range(0, vanilla.Length)] : null), Feel.volume);
            if (Feel.lever) Play(Content.Lever);
            Flash();
            if (!Feel.revolver && Content.BrassMat != null) StartCoroutine(Brass());
            Recoil();
            if (RoundManager.Instance != null) RoundManager.Instance.PlayAudibleNoise(transform.position, 30f, 0.8f);
            SetControlTipsForItem();
        }

        /// <summary>
        /// The camera climbs and strays sideways, the model kicks, the spread blooms and the screen
        /// shakes, all by the gun's feel.
        /// </summary>
        private void Recoil()
        {
            PlayerControllerB p = playerHeldBy;
            if (ShipHmg.CameraUp != null)
                ShipHmg.CameraUp.SetValue(p, Mathf.Clamp((float)ShipHmg.CameraUp.GetValue(p) - Feel.camKick, -85f, 85f));
            p.transform.rotation = Quaternion.Euler(0f, Random.Range(-Feel.camSide, Feel.camSide), 0f) * p.transform.rotation;
            kick = 1f;
            spread = Mathf.Min(Feel.bloomMax, spread + Feel.bloom);
            if (Feel.shake > 0 && HUDManager.Instance != null)
                HUDManager.Instance.ShakeCamera(Feel.shake > 1 ? ScreenShakeType.Big : ScreenShakeType.Small);
        }

        /// <summary>
        /// The vanilla shotgun's flash at this muzzle, turned as it sits on the shotgun's barrel and
        /// dressed in the bundle's flash materials.
        /// </summary>
        private void Flash()
        {
            if (!Feel.flash || Content.FlashPrefab == null) return;
            GameObject f = Instantiate(Content.FlashPrefab, Muzzle.position, Muzzle.rotation * Content.FlashLocalRotation);
            f.transform.localScale = Vector3.one * Feel.flashSize;
            foreach (Renderer r in f.transform.GetComponentsInChildren<Renderer>(true))
            {
                Material m = r.name.Contains("Front") ? Content.FlashFrontMat : Content.FlashSideMat;
                if (m != null) r.sharedMaterial = m;
            }
            Destroy(f, 0.06f);
        }

        /// <summary>
        /// A spent case thrown out to the right, falling for 0.6 s.
        /// </summary>
        private IEnumerator Brass()
        {
            LineRenderer lr = new GameObject("Brass").AddComponent<LineRenderer>();
            lr.sharedMaterial = Content.BrassMat;
            lr.startWidth = lr.endWidth = 0.012f;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            Vector3 p = Muzzle.position - transform.forward * 0.15f, v = transform.right * 2f + Vector3.up * 1.5f;
            for (float t = 0f; t < 0.6f && lr != null; t += Time.deltaTime)
            {
                v += Vector3.down * (9.8f * Time.deltaTime);
                p += v * Time.deltaTime;
                lr.SetPosition(0, p);
                lr.SetPosition(1, p + v.normalized * 0.02f);
                yield return null;
            }
            if (lr != null) Destroy(lr.gameObject);
        }

        private void Play(AudioClip clip, float volume = 0.9f)
        {
            if (gunAudio != null && clip != null) gunAudio.PlayOneShot(clip, volume);
        }

        // ------------------------------------------------------------
        // Reloading
        // ------------------------------------------------------------
        private void Reload()
        {
            if (reloading || Loaded >= Cfg.MagSize.Value) return;
            if (Clip() == null)
            {
                Play(Content.NoAmmo ?? Content.DryFire);
                return;
            }
            StartCoroutine(Cfg.OneAtATime ? LoadRounds() : SwapMagazine());
        }

        /// <summary>
        /// The first clip for this gun with rounds left among the holder's items.
        /// </summary>
        private AmmoItem Clip()
        {
            foreach (GrabbableObject g in playerHeldBy.ItemSlots)
                if (g is AmmoItem a && a.gunIndex == gunIndex && a.RoundsLeft > 0) return a;
            return null;
        }

        /// <summary>
        /// Magazine out, the new one in topped up from a clip, then the bolt.
        /// </summary>
        private IEnumerator SwapMagazine()
        {
            reloading = true;
            Play(Content.MagOut ?? Content.ReloadStart);
            yield return new WaitForSeconds(0.8f);
            AmmoItem clip = HeldByMe ? Clip() : null;
            if (clip != null)
            {
                int n = Mathf.Min(Cfg.MagSize.Value - Loaded, clip.RoundsLeft);
                clip.TakeRounds(n);
                ChangeRoundsServerRpc(n);
                Play(Content.MagIn ?? Content.ReloadEnd);
                yield return new WaitForSeconds(0.5f);
                Play(Content.Bolt ?? Content.ReloadEnd);
            }
            reloading = false;
            SetControlTipsForItem();
        }

        /// <summary>
        /// Round after round until the gun is full, the clips are empty or the gun leaves the hands;
        /// the lever action closes with its lever.
        /// </summary>
        private IEnumerator LoadRounds()
        {
            reloading = true;
            Play(Content.ReloadStart);
            yield return new WaitForSeconds(0.4f);
            AmmoItem clip;
            while (HeldByMe && Loaded < Cfg.MagSize.Value && (clip = Clip()) != null)
            {
                clip.TakeRounds(1);
                ChangeRoundsServerRpc(1);
                Play(Content.RoundIn ?? Content.ReloadEnd);
                SetControlTipsForItem();
                yield return new WaitForSeconds(0.45f);
            }
            Play(Feel.lever ? Content.Lever : Content.ReloadEnd);
            reloading = false;
            SetControlTipsForItem();
        }

        [ServerRpc(RequireOwnership = false)]
        private void ChangeRoundsServerRpc(int by) => Rounds.Value = Mathf.Clamp(Loaded + by, 0, Cfg.MagSize.Value);

        /// <summary>
        /// All damage is applied on the host; fractions add up per enemy and land as whole hits.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void HitServerRpc(NetworkObjectReference enemyRef, int playerId)
        {
            if (!enemyRef.TryGet(out NetworkObject no)) return;
            EnemyAI enemy = no.GetComponent<EnemyAI>();
            if (enemy == null || enemy.isEnemyDead) return;
            Bank.TryGetValue(no, out float banked);
            banked += Mathf.Max(0f, Cfg.EnemyDamage.Value);
            int whole = Mathf.FloorToInt(banked + 0.0001f);
            Bank[no] = banked - whole;
            if (whole > 0) enemy.HitEnemyServerRpc(whole, playerId, true, -1);
        }

        // ------------------------------------------------------------
        // Hands
        // ------------------------------------------------------------
        /// <summary>
        /// Puts the local holder's hands on the gun's grips, pulling the gun back when its grip lies
        /// past the right arm's reach; while a magazine is changed the left hand goes to it.
        /// </summary>
        private void PoseArms()
        {
            PlayerControllerB p = HeldByMe ? playerHeldBy : null;
            if (p == null || p.thisPlayerModelArms == null || !HoldPoses.ByGun.TryGetValue(Cfg.Name, out GunHold hold)) return;
            if (posedFor != p)
            {
                posedFor = p;
                Transform rig = p.thisPlayerModelArms.transform;
                rightArm = HandPoser.Find(LookUi.Find(rig, "shoulder.R"), "R");
                leftArm = HandPoser.Find(LookUi.Find(rig, "shoulder.L"), "L");
            }
            if (rightArm == null || !rightArm.Valid || leftArm == null || !leftArm.Valid) return;
            transform.position += HandPoser.ReachCorrection(rightArm, transform, hold.right);
            HandPoser.Apply(rightArm, transform, hold.right);
            HandPoser.Apply(leftArm, transform, reloading && Feel.handToMag ? new HandPose(Feel.magPoint, hold.left.rot, hold.left.fingers) : hold.left);
        }

        public override void PocketItem()
        {
            base.PocketItem();
            triggerDown = false;
            posedFor = null;
        }

        public override void DiscardItem()
        {
            base.DiscardItem();
            triggerDown = false;
            posedFor = null;
        }

        // ------------------------------------------------------------
        // Save and UI
        // ------------------------------------------------------------
        public override int GetItemDataToSave() => Loaded;

        public override void LoadItemSaveData(int saveData)
        {
            base.LoadItemSaveData(saveData);
            pendingLoad = saveData;
            if (IsSpawned && IsServer) Rounds.Value = saveData;
        }

        public override void SetControlTipsForItem()
        {
            if (!HeldByMe || HUDManager.Instance == null) return;
            HUDManager.Instance.ChangeControlTipMultiple(
                new[] { $"Rounds : {Loaded}/{Cfg.MagSize.Value}", "Fire : [LMB]", "Reload : [R]" },
                true, itemProperties);
        }
    }
}
