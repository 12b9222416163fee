/*
 * The mod's settings, bound to BepInEx's config file so that each one lands in the plug-in's .cfg
 * file with a description. PluginConfig holds the general settings and one group per feature: a
 * GunConfig per gun, in the slot order that StoreNames, GunFeel.All and Content's arrays share, the
 * ship's heavy machine guns and the robot dog. A gun's Name is both its bundle folder and its
 * HoldPoses key, so it is fixed here and not a setting.
 */
using System;
using BepInEx.Configuration;
using TalmeNix.Ship;

namespace TalmeNix.Configuration
{
    public class PluginConfig
    {
        /// <summary>Eight guns in slot order: M1911, DesertEagle, Vector, AK47, M4A1S, Winchester, M249,
        /// Magnum. The sixth (lever action) and the eighth (revolver) load one round at a time.</summary>
        public readonly GunConfig[] Guns;

        public readonly ConfigEntry<float> GunScale;

        public readonly ConfigEntry<bool> DebugLogging;

        public readonly HmgConfig ShipHMG;

        public readonly DogConfig RobotDog;

        public PluginConfig(ConfigFile file)
        {
            GunScale = file.Bind("General", "GunScale", 1f, "Scale of the guns', the ammo's and the ship things' models.");
            DebugLogging = file.Bind("General", "DebugLogging", false, "Writes what the guns, the HMGs and the RoboDog do to the log.");
            Guns = new[]
            {
                new GunConfig(file, "M1911", "M1911", "M1911 Magazine", false, false, 200, 20, 3f, 1f, 7, 7, 6f, false, 1f, false),
                new GunConfig(file, "DesertEagle", "Desert Eagle", "Desert Eagle Magazine", false, false, 350, 30, 4f, 1f, 7, 7, 3f, false, 2f, true),
                new GunConfig(file, "Vector", "Vector", "Vector Magazine", true, false, 500, 35, 6f, 1f, 25, 25, 15f, true, 0.5f, false),
                new GunConfig(file, "AK47", "AK-47", "AK-47 Magazine", true, false, 600, 40, 8f, 1f, 30, 30, 10f, true, 1f, false),
                new GunConfig(file, "M4A1S", "M4A1-S", "M4A1-S Magazine", true, false, 650, 40, 7f, 1f, 20, 20, 11f, true, 0.8f, false),
                new GunConfig(file, "Winchester", "Winchester", "Winchester Rounds", true, true, 450, 25, 7f, 1f, 8, 8, 1.2f, false, 3f, true),
                new GunConfig(file, "M249", "M249", "M249 Box", true, false, 900, 80, 17f, 3f, 100, 100, 13f, true, 0.75f, false),
                new GunConfig(file, "Magnum", "Magnum", "Magnum Rounds", false, true, 400, 25, 3f, 1f, 6, 6, 2f, false, 3f, true),
            };
            ShipHMG = new HmgConfig(file);
            RobotDog = new DogConfig(file);
        }
    }

    public class GunConfig
    {
        public readonly string Name, DisplayName, AmmoDisplayName;

        /// <summary>Keeps the vanilla two-handed hold animation.</summary>
        public readonly bool TwoHanded;

        /// <summary>Reloads one round at a time instead of a whole magazine.</summary>
        public readonly bool OneAtATime;

        public readonly ConfigEntry<bool> Enabled, FullAuto, Pierces;

        public readonly ConfigEntry<int> Price, AmmoPrice, AmmoPerPickup, MagSize;

        public readonly ConfigEntry<float> Weight, AmmoWeight, FireRate, EnemyDamage, ModelScale;

        /// <summary>"x,y,z" offsets of the gun in the hand, in degrees and metres.</summary>
        public readonly ConfigEntry<string> HoldRotation, HoldPosition;

        public GunConfig(ConfigFile file, string name, string displayName, string ammoDisplayName, bool twoHanded, bool oneAtATime,
            int price, int ammoPrice, float weight, float ammoWeight, int ammoPerPickup, int magSize, float fireRate, bool fullAuto,
            float enemyDamage, bool pierces)
        {
            Name = name;
            DisplayName = displayName;
            AmmoDisplayName = ammoDisplayName;
            TwoHanded = twoHanded;
            OneAtATime = oneAtATime;
            Enabled = file.Bind(name, "Enabled", true, $"Sells the {displayName} and its ammo in the store. When off, they stay registered so saves keep them.");
            Price = file.Bind(name, "Price", price, $"Credits for one {displayName}.");
            AmmoPrice = file.Bind(name, "AmmoPrice", ammoPrice, $"Credits for one {ammoDisplayName}.");
            Weight = file.Bind(name, "Weight", weight, "Weight of the gun in pounds.");
            AmmoWeight = file.Bind(name, "AmmoWeight", ammoWeight, "Weight of the ammo in pounds.");
            AmmoPerPickup = file.Bind(name, "AmmoPerPickup", ammoPerPickup, $"Rounds in one {ammoDisplayName}.");
            MagSize = file.Bind(name, "MagSize", magSize, "Rounds the gun holds.");
            FireRate = file.Bind(name, "FireRate", fireRate, "Rounds per second at most.");
            FullAuto = file.Bind(name, "FullAuto", fullAuto, "Keeps firing while the button is held; otherwise one round a press.");
            EnemyDamage = file.Bind(name, "EnemyDamage", enemyDamage, "Damage per hit; fractions add up over hits on the same enemy.");
            Pierces = file.Bind(name, "Pierces", pierces, "Rounds pass through enemies and hit the ones behind.");
            ModelScale = file.Bind(name, "ModelScale", 1f, "Scale of this gun's model, times GunScale.");
            HoldRotation = file.Bind(name, "HoldRotation", "0,0,0", "Rotation of the gun in the hand, x,y,z in degrees.");
            HoldPosition = file.Bind(name, "HoldPosition", "0,0,0", "Position of the gun in the hand, x,y,z in metres.");
        }
    }

    public class HmgConfig
    {
        public readonly ConfigEntry<bool> Enabled;

        public readonly ConfigEntry<int> PricePerSide;

        public readonly ConfigEntry<float> OldBirdArmor, UnkillableArmor, MountInset, FireRate, HeatPerShot, CoolPerSecond, Range, EnemyDamage;

        /// <summary>"x,y,z": toward the wall, up and along the wall, in metres; the sight is x,y,z behind
        /// the barrel's pivot.</summary>
        public readonly ConfigEntry<string> MountOffsetLeft, MountOffsetRight, SightOffset;

        public HmgConfig(ConfigFile file)
        {
            const string s = "ShipHMG";
            Enabled = file.Bind(s, "Enabled", true, "Sells the two heavy machine guns on the ship roof at the terminal.");
            PricePerSide = file.Bind(s, "PricePerSide", 1000, "Credits for one side's gun.");
            OldBirdArmor = file.Bind(s, "OldBirdArmor", 300f, "Damage an Old Bird takes before it breaks down.");
            UnkillableArmor = file.Bind(s, "UnkillableArmor", 150f, "Damage an enemy that cannot die takes before it is destroyed.");
            MountInset = file.Bind(s, "MountInset", 0.5f, "How far in from the side wall the gun sits, in metres.");
            MountOffsetLeft = file.Bind(s, "MountOffsetLeft", "0,0,0", "Extra offset of the left gun: x toward the wall, y up, z along the wall.");
            MountOffsetRight = file.Bind(s, "MountOffsetRight", "0,0,0", "Extra offset of the right gun: x toward the wall, y up, z along the wall.");
            SightOffset = file.Bind(s, "SightOffset", "0,0.3,-0.7", "Where the gunner's eye sits from the elevation pivot, along the barrel.");
            FireRate = file.Bind(s, "FireRate", 12f, "Rounds per second.");
            HeatPerShot = file.Bind(s, "HeatPerShot", 0.012f, "Heat each round adds; at 1 the gun locks until it has cooled.");
            CoolPerSecond = file.Bind(s, "CoolPerSecond", 0.25f, "Heat lost per second while not firing.");
            Range = file.Bind(s, "Range", 150f, "How far a round flies, in metres.");
            EnemyDamage = file.Bind(s, "EnemyDamage", 0.34f, "Damage per round; fractions add up over rounds on the same enemy.");
            // A mount setting changed while the game runs moves the host's mounted guns to it.
            EventHandler remount = (_, _) => { if (TgmManager.Instance != null && TgmManager.Instance.IsServer) TgmManager.Instance.Remount(); };
            MountInset.SettingChanged += remount;
            MountOffsetLeft.SettingChanged += remount;
            MountOffsetRight.SettingChanged += remount;
        }
    }

    public class DogConfig
    {
        public readonly ConfigEntry<bool> Enabled;

        public readonly ConfigEntry<int> Price, Capacity, HP;

        public readonly ConfigEntry<float> WalkSpeed, NoiseRange, PickupRadius, Reach;

        public DogConfig(ConfigFile file)
        {
            const string s = "RobotDog";
            Enabled = file.Bind(s, "Enabled", true, "Sells the RoboDog at the terminal.");
            Price = file.Bind(s, "Price", 600, "Credits for the RoboDog.");
            Capacity = file.Bind(s, "Capacity", 4, "Items it carries at once, 1 to 4.");
            HP = file.Bind(s, "HP", 3, "Hits from enemies it survives.");
            WalkSpeed = file.Bind(s, "WalkSpeed", 4.5f, "Walking speed in metres per second.");
            NoiseRange = file.Bind(s, "NoiseRange", 18f, "How far enemies hear it walk, in metres.");
            PickupRadius = file.Bind(s, "PickupRadius", 30f, "It collects scrap this close to the main entrance or a fire exit, in metres.");
            Reach = file.Bind(s, "Reach", 3f, "How far it reaches for an item once it can get no closer, in metres.");
        }
    }
}
