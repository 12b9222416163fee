/*
 * Loads the mod's guns, ammo, ship props, sounds and materials from an asset bundle. It gives each
 * spawn prefab a network id derived from its name, then registers the gun and ammo items with
 * LethalLib either as store items or as plain items. Per-gun data sits in parallel arrays indexed
 * by each entry's position in Plugin.Cfg.Guns: GunItems, AmmoItems, GunShot and GunFeel.All. After
 * Register has filled those arrays, a Harmony postfix on StartOfRound.Awake copies the first
 * vanilla shotgun's sounds, flash and animations onto them and applies hold offsets and scale;
 * slots left null are skipped. Fx is a hidden, lazily created object that pools tracer lines and
 * up to 12 audio sources for one-shot sounds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Unity.Netcode;
using LethalLib.Modules;
using TalmeNix.Ship;
using TalmeNix.Configuration;
using UnityEngine;
using UnityEngine.Audio;

namespace TalmeNix
{
    public static class Content
    {
        /// <summary>
        /// Register fills this at the index of the matching Plugin.Cfg.Guns entry. A slot stays
        /// null when the bundle lacks that gun or its ammo, and BorrowVanilla skips null slots.
        /// </summary>
        public static readonly Item[] GunItems = new Item[8];

        public static readonly Item[] AmmoItems = new Item[8];

        /// <summary>
        /// Shot clip per gun slot, indexed like GunItems; an entry is null when that gun's folder
        /// has no shot.wav.
        /// </summary>
        public static readonly AudioClip[] GunShot = new AudioClip[8];

        /// <summary>
        /// ShotClips, NoAmmo, ReloadStart and ReloadEnd come from the vanilla shotgun in
        /// BorrowVanilla. They stay null until a StartOfRound awakes with a shotgun in its item
        /// list.
        /// </summary>
        public static AudioClip[] ShotClips;

        public static AudioClip NoAmmo;

        public static AudioClip ReloadStart;

        public static AudioClip ReloadEnd;

        public static AudioClip DryFire;

        public static AudioClip MagOut;

        public static AudioClip MagIn;

        public static AudioClip Bolt;

        public static AudioClip Impact;

        public static AudioClip Flesh;

        public static AudioClip Lever;

        public static AudioClip RoundIn;

        public static Material TracerMat;

        public static Material FlashSideMat;

        public static Material FlashFrontMat;

        public static Material BrassMat;

        public static AudioClip HmgShot;

        public static AudioClip HmgOverheat;

        public static AudioClip DogStep;

        public static AudioClip DogServo;

        public static AudioClip DogDeath;

        public static GameObject HmgPrefab;

        public static GameObject DogPrefab;

        public static GameObject ManagerPrefab;

        public static GameObject FlashPrefab;

        public static AudioMixerGroup SfxGroup;

        /// <summary>
        /// Rotation of the vanilla flash particle relative to the shotgun barrel, measured in
        /// BorrowVanilla; stays identity when no flash particle is found.
        /// </summary>
        public static Quaternion FlashLocalRotation = Quaternion.identity;

        /// <summary>
        /// Reflection handle to NetworkObject's hash field; if AccessTools finds no such field it
        /// is null, and GiveNetworkId then only logs an error.
        /// </summary>
        private static readonly FieldInfo HashField = AccessTools.Field(typeof(NetworkObject), "GlobalObjectIdHash");

        /// <summary>
        /// Ids handed out so far in this process, so two prefabs whose names hash alike still get
        /// distinct ids.
        /// </summary>
        private static readonly HashSet<uint> UsedHashes = new HashSet<uint>();

        /// <summary>
        /// Cache for ParseVector; entries are never removed, so each distinct config string is
        /// parsed once per run.
        /// </summary>
        private static readonly Dictionary<string, Vector3> Parsed = new Dictionary<string, Vector3>();

        private static AudioClip Clip(AssetBundle bundle, string folder, string file)
        {
            AudioClip clip = bundle.LoadAsset<AudioClip>("Assets/TGM/" + folder + "/Sounds/" + file + ".wav");
            if (clip == null)
            {
                Plugin.Logger.LogWarning("Sound " + folder + "/" + file + " is not in the bundle: the vanilla shotgun sound is used instead.");
            }
            return clip;
        }

        /// <summary>
        /// Replaces the bundle's GlobalObjectIdHash with a value computed from the prefab name, so
        /// the id depends only on the name and on which ids were taken earlier in the same run.
        /// Collisions are settled by call order, so peers must register the same prefabs in the
        /// same order to agree on ids.
        /// </summary>
        private static void GiveNetworkId(GameObject prefab)
        {
            NetworkObject networkObject = prefab.GetComponent<NetworkObject>();
            if (networkObject == null || HashField == null)
            {
                Plugin.Logger.LogError($"{prefab.name}: cannot set its network id (NetworkObject {networkObject != null}, field {HashField != null})");
                return;
            }
            // Starts from a fixed seed, then for each character xors it in and multiplies by a
            // fixed constant, with the uint arithmetic wrapping on overflow.
            uint candidate = 2166136261u;
            string name = "TalmeNix/" + prefab.name;
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                candidate ^= c;
                candidate *= 16777619u;
            }
            // Skips values below 16 and values already taken by stepping up one at a time. For
            // example, if a later prefab hashes to an id already in UsedHashes, it gets that id
            // plus 1 or the next free value.
            while (candidate < 16 || !UsedHashes.Add(candidate))
            {
                candidate++;
            }
            // The old value is read only for the log line.
            uint original = (uint)HashField.GetValue(networkObject);
            HashField.SetValue(networkObject, candidate);
            Plugin.Logger.LogInfo($"{prefab.name}: network id {candidate} (the bundle had {original})");
        }

        /// <summary>
        /// Loads the shared sounds and materials, then the ship props, then each configured gun and
        /// its ammo. The loop index ties GunItems, AmmoItems and GunShot to Plugin.Cfg.Guns at the
        /// same position.
        /// </summary>
        public static void Register(AssetBundle bundle)
        {
            GunConfig[] slots = Plugin.Cfg.Guns;
            DryFire = Clip(bundle, "Common", "dryfire");
            MagOut = Clip(bundle, "Common", "mag_out");
            MagIn = Clip(bundle, "Common", "mag_in");
            Bolt = Clip(bundle, "Common", "bolt");
            Impact = Clip(bundle, "Common", "impact");
            Flesh = Clip(bundle, "Common", "flesh");
            Lever = Clip(bundle, "Winchester", "lever");
            RoundIn = Clip(bundle, "Winchester", "round_in");
            TracerMat = bundle.LoadAsset<Material>("Assets/TGM/Materials/TGM_Tracer.mat");
            BrassMat = bundle.LoadAsset<Material>("Assets/TGM/Materials/TGM_brass.mat");
            FlashSideMat = bundle.LoadAsset<Material>("Assets/TGM/Materials/TGM_FlashSide.mat");
            FlashFrontMat = bundle.LoadAsset<Material>("Assets/TGM/Materials/TGM_FlashFront.mat");
            Plugin.Logger.LogInfo($"Muzzle flash materials: side {FlashSideMat != null}, front {FlashFrontMat != null}");
            for (int m = 0; m < slots.Length; m++)
            {
                // The folder is the slot's Name; a slot named M249 loads
                // Assets/TGM/M249/Sounds/shot.wav.
                GunShot[m] = Clip(bundle, slots[m].Name, "shot");
            }
            // Ship props get their network ids before any gun does, so they take precedence
            // whenever a hashed id collides.
            RegisterShipThings(bundle);
            for (int i = 0; i < slots.Length; i++)
            {
                GunConfig config = slots[i];
                // Items are looked up by bare asset name, e.g. M249Item and M249AmmoItem.
                Item gun = bundle.LoadAsset<Item>(config.Name + "Item");
                Item ammo = bundle.LoadAsset<Item>(config.Name + "AmmoItem");
                // If either item is missing, both array slots stay null and nothing of that gun is
                // registered, not even as a plain item.
                if (gun == null || ammo == null)
                {
                    Plugin.Logger.LogError($"[{config.Name}] missing in the bundle (gun {gun != null}, ammo {ammo != null})");
                    continue;
                }
                GunItems[i] = gun;
                AmmoItems[i] = ammo;
                gun.itemName = config.DisplayName;
                // Weight starts at 1 and adds the configured value divided by 105, with negatives
                // clamped to 0. A setting of 21 gives 1.2, and -5 gives 1.
                gun.weight = 1f + Mathf.Max(0f, config.Weight.Value) / 105f;
                // Only the slot named M249 is marked two-handed here; BorrowVanilla later uses
                // config.TwoHanded instead to decide the hold animation.
                gun.twoHanded = config.Name == "M249";
                gun.creditsWorth = config.Price.Value;
                gun.holdButtonUse = true;
                gun.syncUseFunction = false;
                gun.syncInteractLRFunction = false;
                gun.requiresBattery = false;
                gun.isScrap = false;
                gun.saveItemVariable = true;
                gun.isDefensiveWeapon = true;
                gun.disallowUtilitySlot = true;
                ammo.itemName = config.AmmoDisplayName;
                ammo.weight = 1f + Mathf.Max(0f, config.AmmoWeight.Value) / 105f;
                ammo.creditsWorth = config.AmmoPrice.Value;
                ammo.requiresBattery = false;
                ammo.isScrap = false;
                ammo.saveItemVariable = true;
                ammo.disallowUtilitySlot = true;
                // Ids are rewritten before RegisterNetworkPrefab, so the registered prefabs carry
                // the new ids. Gun and ammo are network-registered whether or not the slot is
                // enabled.
                GiveNetworkId(gun.spawnPrefab);
                GiveNetworkId(ammo.spawnPrefab);
                NetworkPrefabs.RegisterNetworkPrefab(gun.spawnPrefab);
                NetworkPrefabs.RegisterNetworkPrefab(ammo.spawnPrefab);
                // Enabled slots are sold through the terminal with generated info text; disabled
                // ones are registered as plain items with no store entry.
                if (config.Enabled.Value)
                {
                    LethalLib.Modules.Items.RegisterShopItem(gun, null, null, Info(gun, GunInfo(config)), config.Price.Value);
                    // For AmmoPerPickup 30 and display name AK the text reads '30 rounds for the
                    // AK.', with ' Loaded one round at a time.' added when OneAtATime is set.
                    LethalLib.Modules.Items.RegisterShopItem(ammo, null, null, Info(ammo, $"{config.AmmoPerPickup.Value} rounds for the {config.DisplayName}.{(config.OneAtATime ? " Loaded one round at a time." : "")}\n\n"), config.AmmoPrice.Value);
                    Plugin.Logger.LogInfo($"[{config.Name}] in the store: '{config.DisplayName}' ${config.Price.Value}, '{config.AmmoDisplayName}' ${config.AmmoPrice.Value}");
                }
                else
                {
                    LethalLib.Modules.Items.RegisterItem(gun);
                    LethalLib.Modules.Items.RegisterItem(ammo);
                    Plugin.Logger.LogInfo("[" + config.Name + "] disabled: registered for saves only, not sold");
                }
            }
        }

        /// <summary>
        /// Loads the HMG and robot dog sounds and prefabs; a missing prefab is logged and skipped,
        /// leaving its field null. It creates the network prefab carrying TgmManager whether or not
        /// either prop loaded.
        /// </summary>
        private static void RegisterShipThings(AssetBundle bundle)
        {
            HmgShot = Clip(bundle, "HMG", "shot");
            HmgOverheat = Clip(bundle, "HMG", "overheat");
            DogStep = Clip(bundle, "RoboDog", "step");
            DogServo = Clip(bundle, "RoboDog", "servo");
            DogDeath = Clip(bundle, "RoboDog", "death");
            HmgPrefab = bundle.LoadAsset<GameObject>("Assets/TGM/HMG/HMGProp.prefab");
            DogPrefab = bundle.LoadAsset<GameObject>("Assets/TGM/RoboDog/RoboDogProp.prefab");
            GameObject[] placed = { HmgPrefab, DogPrefab };
            foreach (GameObject prefab in placed)
            {
                if (prefab == null)
                {
                    Plugin.Logger.LogError("Ship HMG or RoboDog prefab missing in the bundle: that feature is off.");
                    continue;
                }
                GiveNetworkId(prefab);
                NetworkPrefabs.RegisterNetworkPrefab(prefab);
            }
            ManagerPrefab = NetworkPrefabs.CreateNetworkPrefab("TalmeNixManager");
            ManagerPrefab.AddComponent<TgmManager>();
            Plugin.Logger.LogInfo($"Ship things registered: HMG {HmgPrefab != null}, RoboDog {DogPrefab != null}");
        }

        /// <summary>
        /// Enables the item's scan node collider only while no player holds or pockets it and no
        /// enemy holds it. The caller keeps scan and looked between calls: the first call searches
        /// children, inactive ones included, and sets looked. A missing node is therefore searched
        /// for once, and later calls do nothing.
        /// </summary>
        public static void ScanOnlyWhenLoose(GrabbableObject g, ref Collider scan, ref bool looked)
        {
            if (!looked)
            {
                looked = true;
                ScanNodeProperties node = g.GetComponentInChildren<ScanNodeProperties>(true);
                scan = node != null ? node.GetComponent<Collider>() : null;
            }
            if (scan != null)
            {
                bool loose = !g.isHeld && !g.isPocketed && !g.isHeldByEnemy;
                // Writes and logs only when the state changes, so calling this every frame costs
                // just the flag checks.
                if (scan.enabled != loose)
                {
                    scan.enabled = loose;
                    if (Plugin.Cfg.DebugLogging.Value)
                    {
                        Plugin.Logger.LogInfo("[" + g.itemProperties.itemName + "] scan node " + (loose ? "on (loose)" : "off (carried)"));
                    }
                }
            }
        }

        /// <summary>
        /// Builds a gun's terminal text. Fire mode is full auto if FullAuto is set, else semi-auto
        /// unless OneAtATime, else lever action or revolver by the lever flag of GunFeel.All at the
        /// gun's position in Plugin.Cfg.Guns. Damage uses format 0.##, so 12.5 prints as 12.5 and
        /// 40 as 40.
        /// </summary>
        private static string GunInfo(GunConfig g)
        {
            string fire = g.FullAuto.Value ? "full auto" : !g.OneAtATime ? "semi-auto" : GunFeel.All[Array.IndexOf(Plugin.Cfg.Guns, g)].lever ? "lever action" : "revolver";
            return $"{g.DisplayName}: {g.MagSize.Value} rounds, {fire}, " + $"{g.EnemyDamage.Value:0.##} damage per hit{(g.Pierces.Value ? ", passes through enemies" : "")}.\n" + "Uses " + g.AmmoDisplayName + " (buy separately). Reload with [R].\n\n";
        }

        /// <summary>
        /// Creates a terminal node named from the item name with spaces turned into hyphens, e.g.
        /// Heavy Rifle gives Heavy-RifleInfoNode.
        /// </summary>
        private static TerminalNode Info(Item item, string text)
        {
            TerminalNode node = ScriptableObject.CreateInstance<TerminalNode>();
            node.name = item.itemName.Replace(" ", "-") + "InfoNode";
            node.displayText = text;
            node.clearPreviousText = true;
            node.maxCharactersToType = 25;
            return node;
        }

        /// <summary>
        /// Takes the first item whose prefab has a ShotgunItem and the first whose prefab has
        /// GunAmmo. It copies their sounds, mixer group, flash and animations onto the mod's items.
        /// With no shotgun it returns before any animation, hold offset or scale change, so every
        /// gun and ammo item keeps its bundle values.
        /// </summary>
        private static void BorrowVanilla(StartOfRound sor)
        {
            List<Item> all = sor.allItemsList.itemsList;
            Item shotgunItem = all.FirstOrDefault((Item i) => i != null && i.spawnPrefab != null && i.spawnPrefab.GetComponent<ShotgunItem>() != null);
            Item ammoItem = all.FirstOrDefault((Item i) => i != null && i.spawnPrefab != null && i.spawnPrefab.GetComponent<GunAmmo>() != null);
            if (shotgunItem == null)
            {
                Plugin.Logger.LogWarning("No vanilla shotgun found: guns will be silent and unaligned.");
                return;
            }
            ShotgunItem shotgun = shotgunItem.spawnPrefab.GetComponent<ShotgunItem>();
            ShotClips = shotgun.gunShootSFX;
            NoAmmo = shotgun.noAmmoSFX;
            ReloadStart = shotgun.gunReloadSFX;
            ReloadEnd = shotgun.gunReloadFinishSFX;
            SfxGroup = shotgun.gunShootAudio != null ? shotgun.gunShootAudio.outputAudioMixerGroup : null;
            // The barrel falls back to the shotgun's own transform when it has no ray point.
            Transform vanillaBarrel = shotgun.shotgunRayPoint != null ? shotgun.shotgunRayPoint : shotgun.transform;
            if (shotgun.gunShootParticle != null)
            {
                FlashPrefab = shotgun.gunShootParticle.gameObject;
                // Inverse barrel rotation times flash rotation gives the flash's rotation in
                // barrel space. Applying it after a mod gun's barrel rotation reproduces the
                // vanilla offset.
                FlashLocalRotation = Quaternion.Inverse(vanillaBarrel.rotation) * shotgun.gunShootParticle.transform.rotation;
            }
            // Scales are floored at 0.05, so zero or negative settings cannot collapse a model. A
            // gun gets GunScale times its ModelScale (1.2 and 0.5 give 0.6); ammo gets GunScale
            // alone.
            float scale = Mathf.Max(0.05f, Plugin.Cfg.GunScale.Value);
            Plugin.Logger.LogInfo($"Vanilla shotgun parts borrowed (sounds, flash, hold animation '{shotgunItem.grabAnim}'); gun scale {scale:0.###} units per metre");
            GunConfig[] configs = Plugin.Cfg.Guns;
            for (int i = 0; i < configs.Length; i++)
            {
                Item gun = GunItems[i];
                Item ammo = AmmoItems[i];
                if (gun != null)
                {
                    CopyAnim(shotgunItem, gun);
                    // One-handed guns keep the copied use, pocket and throw animations and sounds,
                    // but lose the grab animation and the two-handed flag.
                    if (!configs[i].TwoHanded)
                    {
                        gun.grabAnim = "";
                        gun.twoHandedAnimation = false;
                    }
                    ApplyHold(gun, configs[i]);
                    gun.spawnPrefab.transform.localScale = Vector3.one * scale * Mathf.Max(0.05f, configs[i].ModelScale.Value);
                }
                if (ammo != null)
                {
                    // Ammo copies animations only if a vanilla ammo item was found; its scale is
                    // set either way.
                    if (ammoItem != null)
                    {
                        CopyAnim(ammoItem, ammo);
                    }
                    ammo.spawnPrefab.transform.localScale = Vector3.one * scale;
                }
            }
        }

        /// <summary>
        /// Copies the animation names, grab timing, and grab, drop, pocket and throw sounds; other
        /// item fields are left as they were.
        /// </summary>
        private static void CopyAnim(Item from, Item to)
        {
            to.grabAnim = from.grabAnim;
            to.useAnim = from.useAnim;
            to.pocketAnim = from.pocketAnim;
            to.throwAnim = from.throwAnim;
            to.twoHandedAnimation = from.twoHandedAnimation;
            to.grabAnimationTime = from.grabAnimationTime;
            to.grabSFX = from.grabSFX;
            to.dropSFX = from.dropSFX;
            to.pocketSFX = from.pocketSFX;
            to.throwSFX = from.throwSFX;
        }

        /// <summary>
        /// Makes the source fully 3D with no Doppler and linear falloff from 2 units to
        /// maxDistance. It routes the source to the vanilla shotgun's mixer group when that was
        /// found and ignores a null source. SoundAt calls it on every play, so a reused source
        /// takes the new range.
        /// </summary>
        public static void SetUpAudio(AudioSource src, float maxDistance)
        {
            if (src != null)
            {
                src.playOnAwake = false;
                src.spatialBlend = 1f;
                src.dopplerLevel = 0f;
                src.rolloffMode = AudioRolloffMode.Linear;
                src.minDistance = 2f;
                src.maxDistance = maxDistance;
                if (SfxGroup != null)
                {
                    src.outputAudioMixerGroup = SfxGroup;
                }
            }
        }

        /// <summary>
        /// Parses 'x,y,z' with invariant culture, so the decimal mark is a dot. Missing or
        /// unparsable parts become 0: '10, -5' gives (10, -5, 0) and 'a,1,2' gives (0, 1, 2).
        /// Results are cached by the exact string.
        /// </summary>
        private static Vector3 ParseVector(string s)
        {
            if (Parsed.TryGetValue(s, out var v))
            {
                return v;
            }
            string[] p = s.Split(',');
            float F(int i)
            {
                return (p.Length > i && float.TryParse(p[i].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float r)) ? r : 0f;
            }
            return Parsed[s] = new Vector3(F(0), F(1), F(2));
        }

        /// <summary>
        /// Sets the held rotation and position offsets from the config strings; BorrowVanilla calls
        /// it after copying animations.
        /// </summary>
        public static void ApplyHold(Item item, GunConfig c)
        {
            item.rotationOffset = ParseVector(c.HoldRotation.Value);
            item.positionOffset = ParseVector(c.HoldPosition.Value);
        }

        /// <summary>
        /// Harmony runs Postfix after StartOfRound.Awake. The try/catch logs any exception so it
        /// does not propagate out of the game's Awake.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), "Awake")]
        private static class StartOfRoundAwake
        {
            private static void Postfix(StartOfRound __instance)
            {
                try
                {
                    Content.BorrowVanilla(__instance);
                }
                catch (Exception error)
                {
                    Plugin.Logger.LogError("Borrowing vanilla shotgun parts failed: " + error);
                }
            }
        }
    }

    /// <summary>
    /// Fixed per-gun tuning, one entry per Plugin.Cfg.Guns slot in the same order; fields an entry
    /// leaves out keep their declared defaults.
    /// </summary>
    public class GunFeel
    {
        public float camKick;

        public float camSide;

        public float visKick;

        public float visBack;

        public float bloom;

        public float bloomMax;

        public float recover;

        public int shake;

        /// <summary>
        /// GunInfo uses lever to choose 'lever action' over 'revolver' for one-at-a-time guns.
        /// </summary>
        public bool lever;

        public bool flash = true;

        public float flashSize = 1f;

        public Vector3 magPoint;

        public float reloadRoll = -22f;

        public bool revolver;

        /// <summary>
        /// Eight entries. Only the sixth sets lever and only the eighth sets revolver; those two
        /// also turn handToMag off and leave magPoint at zero. The fifth turns flash off and sets
        /// volume to 0.55.
        /// </summary>
        public static readonly GunFeel[] All = new GunFeel[8]
        {
            new GunFeel
            {
                camKick = 1.5f,
                camSide = 0.5f,
                visKick = 8f,
                visBack = 0.03f,
                bloom = 0.9f,
                bloomMax = 3f,
                recover = 9f,
                shake = 1,
                magPoint = new Vector3(0f, -0.1f, -0.04f)
            },
            new GunFeel
            {
                camKick = 3.6f,
                camSide = 1f,
                visKick = 16f,
                visBack = 0.055f,
                bloom = 2f,
                bloomMax = 5f,
                recover = 5.5f,
                shake = 2,
                flashSize = 2f,
                magPoint = new Vector3(0f, -0.11f, -0.05f)
            },
            new GunFeel
            {
                camKick = 0.3f,
                camSide = 0.22f,
                visKick = 1.6f,
                visBack = 0.007f,
                bloom = 0.16f,
                bloomMax = 3f,
                recover = 12f,
                shake = 0,
                flashSize = 0.7f,
                magPoint = new Vector3(0f, -0.13f, 0.09f)
            },
            new GunFeel
            {
                camKick = 1.15f,
                camSide = 0.55f,
                visKick = 4.5f,
                visBack = 0.022f,
                bloom = 0.55f,
                bloomMax = 5f,
                recover = 7.5f,
                shake = 0,
                flashSize = 1.45f,
                magPoint = new Vector3(0f, -0.08f, 0.125f)
            },
            new GunFeel
            {
                camKick = 0.55f,
                camSide = 0.28f,
                visKick = 2.4f,
                visBack = 0.013f,
                bloom = 0.28f,
                bloomMax = 3f,
                recover = 10f,
                shake = 0,
                flash = false,
                volume = 0.55f,
                magPoint = new Vector3(0f, -0.05f, 0.087f)
            },
            new GunFeel
            {
                camKick = 4.2f,
                camSide = 0.8f,
                visKick = 13f,
                visBack = 0.06f,
                bloom = 0f,
                bloomMax = 0f,
                recover = 5f,
                shake = 2,
                flashSize = 2f,
                lever = true,
                handToMag = false
            },
            new GunFeel
            {
                camKick = 0.75f,
                camSide = 0.45f,
                visKick = 2.8f,
                visBack = 0.018f,
                bloom = 0.42f,
                bloomMax = 6f,
                recover = 7f,
                shake = 0,
                flashSize = 1.6f,
                reloadRoll = 22f,
                magPoint = new Vector3(-0.02f, -0.06f, 0.085f)
            },
            new GunFeel
            {
                camKick = 5.5f,
                camSide = 1.3f,
                visKick = 24f,
                visBack = 0.07f,
                bloom = 0f,
                bloomMax = 0f,
                recover = 4.2f,
                shake = 2,
                flashSize = 2.7f,
                handToMag = false,
                revolver = true
            }
        };

        /// <summary>
        /// Declared after All but still applied: instance field initializers run in each
        /// constructor before the object initializer, so entries that omit volume or handToMag get
        /// 1 and true.
        /// </summary>
        public float volume = 1f;

        public bool handToMag = true;
    }

    /// <summary>
    /// Hidden effects object that survives scene loads; tracers and sound sources are parented to
    /// it and reused rather than destroyed.
    /// </summary>
    public class Fx : MonoBehaviour
    {
        private static Fx inst;

        private static Material tracerMat;

        private readonly List<Tracer> live = new List<Tracer>();

        private readonly Stack<Tracer> pool = new Stack<Tracer>();

        private readonly List<AudioSource> sources = new List<AudioSource>();

        /// <summary>
        /// Creates the object on first use, and again after it has been destroyed, since Unity's ==
        /// null is true for a destroyed component.
        /// </summary>
        private static Fx Inst
        {
            get
            {
                if (inst == null)
                {
                    GameObject go = new GameObject("TalmeNix.Fx");
                    DontDestroyOnLoad(go);
                    go.hideFlags = HideFlags.HideAndDontSave;
                    inst = go.AddComponent<Fx>();
                }
                return inst;
            }
        }

        /// <summary>
        /// Prefers the bundle's tracer material; if that is null, it builds a warm-colored unlit
        /// material once and caches it. The cached fallback is kept even if Content.TracerMat is
        /// set later.
        /// </summary>
        public static Material TracerMat()
        {
            if (tracerMat != null)
            {
                return tracerMat;
            }
            tracerMat = Content.TracerMat;
            if (tracerMat != null)
            {
                return tracerMat;
            }
            // Uses the HDRP unlit shader when present and the sprite shader otherwise. The color
            // is set through both _UnlitColor and the main color so either shader shows it.
            Shader shader = Shader.Find("HDRP/Unlit") ?? Shader.Find("Sprites/Default");
            tracerMat = new Material(shader);
            Color c = new Color(1f, 0.82f, 0.45f, 1f);
            if (tracerMat.HasProperty("_UnlitColor"))
            {
                tracerMat.SetColor("_UnlitColor", c);
            }
            tracerMat.color = c;
            return tracerMat;
        }

        /// <summary>
        /// Shows a short streak travelling from 'from' to 'to'; lines under 1.5 units are skipped.
        /// Lifetime is distance / 260 clamped to 0.045..0.16 s: 26 units give 0.1 s, 10 units 0.045
        /// s and 100 units 0.16 s. The start width is 40% of width.
        /// </summary>
        public static void TracerLine(Vector3 from, Vector3 to, float width = 0.012f)
        {
            float dist = Vector3.Distance(from, to);
            if (!(dist < 1.5f))
            {
                Fx fx = Inst;
                Tracer tr;
                if (fx.pool.Count > 0)
                {
                    tr = fx.pool.Pop();
                }
                else
                {
                    GameObject go = new GameObject("Tracer");
                    go.transform.SetParent(fx.transform, worldPositionStays: false);
                    LineRenderer lr = go.AddComponent<LineRenderer>();
                    lr.positionCount = 2;
                    lr.useWorldSpace = true;
                    lr.numCapVertices = 2;
                    lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    lr.receiveShadows = false;
                    lr.sharedMaterial = TracerMat();
                    tr = new Tracer
                    {
                        lr = lr
                    };
                }
                tr.a = from;
                tr.b = to;
                tr.t = 0f;
                tr.life = Mathf.Clamp(dist / 260f, 0.045f, 0.16f);
                tr.lr.startWidth = width * 0.4f;
                tr.lr.endWidth = width;
                tr.lr.gameObject.SetActive(true);
                fx.live.Add(tr);
                fx.Place(tr);
            }
        }

        /// <summary>
        /// With u the elapsed fraction of life, draws the path from u - 0.22 to u, clamped to 0..1;
        /// at u = 0.5 it covers 0.28 to 0.5 of the way.
        /// </summary>
        private void Place(Tracer tr)
        {
            float u = tr.t / tr.life;
            float tail = 0.22f;
            tr.lr.SetPosition(0, Vector3.Lerp(tr.a, tr.b, Mathf.Clamp01(u - tail)));
            tr.lr.SetPosition(1, Vector3.Lerp(tr.a, tr.b, Mathf.Clamp01(u)));
        }

        private void Update()
        {
            for (int i = live.Count - 1; i >= 0; i--)
            {
                Tracer tr = live[i];
                tr.t += Time.deltaTime;
                // A tracer is kept until 1.22 times its life, when its tail reaches b (u - 0.22 =
                // 1). Tracers whose renderer was destroyed are dropped without pooling. The loop
                // runs backwards so RemoveAt does not skip an entry.
                if (tr.t >= tr.life * 1.22f || tr.lr == null)
                {
                    if (tr.lr != null)
                    {
                        tr.lr.gameObject.SetActive(false);
                        pool.Push(tr);
                    }
                    live.RemoveAt(i);
                }
                else
                {
                    Place(tr);
                }
            }
        }

        /// <summary>
        /// Plays a clip once at a world position on the first idle pooled source, creating sources
        /// up to 12. When all 12 are busy the sound is skipped; a null clip does nothing.
        /// </summary>
        public static void SoundAt(AudioClip clip, Vector3 pos, float volume, float maxDistance, float pitch = 1f)
        {
            if (clip != null)
            {
                Fx fx = Inst;
                AudioSource free = null;
                foreach (AudioSource s in fx.sources)
                {
                    // Destroyed sources are passed over but stay in the list and count toward the
                    // 12.
                    if (s != null && !s.isPlaying)
                    {
                        free = s;
                        break;
                    }
                }
                if (free == null)
                {
                    if (fx.sources.Count >= 12)
                    {
                        return;
                    }
                    GameObject go = new GameObject("FxAudio");
                    go.transform.SetParent(fx.transform, worldPositionStays: false);
                    free = go.AddComponent<AudioSource>();
                    fx.sources.Add(free);
                }
                Content.SetUpAudio(free, maxDistance);
                free.transform.position = pos;
                free.pitch = pitch;
                free.volume = volume;
                free.clip = clip;
                free.Play();
            }
        }

        /// <summary>
        /// t is time since spawn and life the travel time; a and b are the endpoints, and lr is the
        /// pooled renderer.
        /// </summary>
        private class Tracer
        {
            public LineRenderer lr;

            public float t;

            public float life;

            public Vector3 a;

            public Vector3 b;
        }
    }

    /// <summary>
    /// Position, rotation and finger rotations for one hand. The constructor replaces the default
    /// 10-element array with the caller's, so its length is whatever is passed in.
    /// </summary>
    public class HandPose
    {
        public Vector3 pos;

        public Quaternion rot;

        public Quaternion[] fingers = new Quaternion[10];

        public HandPose(Vector3 pos, Quaternion rot, Quaternion[] fingers)
        {
            this.pos = pos;
            this.rot = rot;
            this.fingers = fingers;
        }
    }

    /// <summary>
    /// Pairs a right-hand pose with a left-hand pose.
    /// </summary>
    public class GunHold
    {
        public HandPose right;

        public HandPose left;

        public GunHold(HandPose right, HandPose left)
        {
            this.right = right;
            this.left = left;
        }
    }
}
