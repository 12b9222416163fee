/*
 * The plug-in's jobs, each run through the example host as a player would: the store and its
 * shorthand, the configuration, the guns (firing, piercing, dry fire, reloading, holding, saving),
 * the roof HMG (firing, armour, re-mounting), the RoboDog (fetching, recall, sit) and the ship's save
 * and reset; then the rules that those jobs rest on, the RoboDog's hazards and entrances among them.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using TalmeNix.Example;
using TalmeNix.Items;
using TalmeNix.Ship;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalmeNix.Tests;

/// <summary>
/// The tests share one static config folder and each builds its own world; the assembly attribute
/// above turns off parallel runs, so no two tests touch that folder or the global Paths.ConfigPath
/// at once.
/// </summary>
public class PluginTests
{
    /// <summary>
    /// Set on the first call to Start and reused by every later one; it holds the single .cfg file
    /// and all the per-test save files.
    /// </summary>
    private static string folder;

    /// <summary>A new world on a new save file; the first loads the plug-in with a changed .cfg file
    /// (Vector disabled, M1911 at $250, the HMG's armour pools at 1).</summary>
    private static Host Start()
    {
        // The config is written and Paths.ConfigPath pointed at it before the first Host is built,
        // so every later Start skips this block and finds the same settings in place.
        if (folder == null)
        {
            folder = Directory.CreateTempSubdirectory("talmenix").FullName;
            File.WriteAllText(Path.Combine(folder, "TalmeNix.cfg"), "[Vector]\nEnabled = false\n\n[M1911]\nPrice = 250\n\n[ShipHMG]\nOldBirdArmor = 1\nUnkillableArmor = 1\n");
            Paths.ConfigPath = folder;
        }
        // A fresh Guid-named save file per Host keeps one test's saves from being loaded by
        // another.
        return new Host(Path.Combine(folder, Guid.NewGuid() + ".es3"));
    }

    /// <summary>
    /// Checking the reply to confirm makes a failed purchase fail here, at the order, instead of
    /// later in a confusing assertion.
    /// </summary>
    private static void Order(Host h, string line)
    {
        h.Do(line);
        Assert.Contains("Ordered", h.Do("confirm"));
    }

    /// <summary>Buys an M1911 with a magazine and takes both, the gun in hand.</summary>
    private static (GunItem gun, AmmoItem clip) HoldM1911(Host h)
    {
        // The gun is grabbed last, so it is the held object that the cast reads; the magazine is
        // the only AmmoItem this helper orders.
        Order(h, "m1911");
        Order(h, "m1911 mag");
        h.Do("grab M1911 Magazine");
        h.Do("grab M1911");
        return ((GunItem)h.Player.currentlyHeldObjectServer, Object.FindObjectOfType<AmmoItem>());
    }

    /// <summary>
    /// Each press is released and followed by a 0.6 s wait, so a semi-auto gun, which fires once
    /// per press, fires again on the next one. The text from every mouse-down is joined so callers
    /// can look for sounds such as the dry-fire click.
    /// </summary>
    private static string Shoot(Host h, int times)
    {
        string heard = "";
        for (int i = 0; i < times; i++)
        {
            heard += h.Do("mouse down");
            h.Do("mouse up");
            h.Wait(0.6f);
        }
        return heard;
    }

    /// <summary>
    /// Single throws on zero or several matches, so each test gives every spawned enemy a distinct
    /// name.
    /// </summary>
    private static EnemyAI Enemy(string name) => RoundManager.Instance.SpawnedEnemies.Single(e => e.enemyType.enemyName == name);

    // ------------------------------------------------------------
    // Jobs
    // ------------------------------------------------------------
    [Fact]
    public void AShorthandOrderBuysTwoGunsIntoTheShip()
    {
        Host h = Start();
        int credits = h.Terminal.groupCredits;
        Assert.Contains("Amount: 2", h.Do("ak 2"));
        Assert.Contains("[delivered AK-47 to the ship]", h.Do("confirm"));
        // Two AK-47s cost 1200 credits in all, so $600 each.
        Assert.Equal(credits - 1200, h.Terminal.groupCredits);
        Assert.Equal(2, Object.FindObjectsOfType<GunItem>().Count(g => g.itemProperties.itemName == "AK-47" && g.isInShipRoom));
    }

    [Fact]
    public void TheConfigReachesTheStoreAndADisabledGunIsRegisteredButNotSold()
    {
        Host h = Start();
        string store = h.Do("store");
        // The $250 comes from the .cfg written in Start, not from the plug-in's default.
        Assert.Contains("* M1911  //  Price: $250", store);
        Assert.Contains("HMG Left", store);
        Assert.Contains("RoboDog", store);
        Assert.DoesNotContain("Vector", store);
        // The Vector is still in the game's item list but has no store entry and no terminal
        // command.
        Assert.Contains(h.Round.allItemsList.itemsList, i => i.itemName == "Vector");
        Assert.Contains("Unknown command", h.Do("vector"));
        // PricePerSide was not in the written file, so finding it there shows the plug-in added
        // its default while keeping the edited Price.
        string cfg = File.ReadAllText(Path.Combine(folder, "TalmeNix.cfg"));
        Assert.Contains("Price = 250", cfg);
        Assert.Contains("PricePerSide = 1000", cfg);
    }

    [Fact]
    public void APiercingRoundHitsTwoEnemiesInARowAndAPlainOneOnlyTheFirst()
    {
        Host h = Start();
        Order(h, "deagle");
        h.Do("grab Desert Eagle");
        h.Do("spawn enemy Near 0 0 10 5");
        h.Do("spawn enemy Far 0 0 14 5");
        h.Do("look 0 1.6 10");
        // The Desert Eagle's 2 damage takes Near from 5 to 3, and the same round goes on to take
        // Far from 5 to 3.
        Assert.Contains("Near: HP 5 -> 3", h.Do("mouse down"));
        Assert.Equal(3, Enemy("Far").enemyHP);

        h = Start();
        HoldM1911(h);
        h.Do("spawn enemy Near 0 0 10 5");
        h.Do("spawn enemy Far 0 0 14 5");
        h.Do("look 0 1.6 10");
        h.Do("mouse down");
        // The M1911 does 1 damage here (5 to 4) and its round stops at Near, so Far keeps all 5
        // HP.
        Assert.Equal(4, Enemy("Near").enemyHP);
        Assert.Equal(5, Enemy("Far").enemyHP);
    }

    [Fact]
    public void AnEmptyMagazineDryFiresAndRRefillsItFromTheHeldClip()
    {
        Host h = Start();
        var (gun, clip) = HoldM1911(h);
        Assert.Contains("Rounds : 7/7", string.Join("|", HUDManager.Instance.shownTips));
        // Seven shots empty the 7-round magazine; the eighth press only dry fires.
        Shoot(h, 7);
        Assert.Equal(0, gun.Loaded);
        Assert.Contains("dryfire", Shoot(h, 1));
        // The 2 s wait covers the reload, which moves all 7 rounds from the clip into the gun.
        h.Do("key R");
        h.Wait(2f);
        Assert.Equal(7, gun.Loaded);
        Assert.Equal(0, clip.RoundsLeft);

        // With the clips spent, [R] only clicks.
        Shoot(h, 1);
        // One shot leaves 6 in the gun and none in the clip, so R only plays the no-ammo sound and
        // the gun stays at 6.
        Assert.Contains("ShotgunNoAmmo", h.Do("key R"));
        h.Wait(2f);
        Assert.Equal(6, gun.Loaded);
    }

    [Fact]
    public void SaveAndRestartKeepTheRoundsAndTheShipPiecesAndResetThrowsThemOut()
    {
        Host h = Start();
        var (gun, clip) = HoldM1911(h);
        Shoot(h, 2);
        h.Do("key R");
        h.Wait(2f);
        Shoot(h, 1);
        // Traced: 7 - 2 shots = 5; the reload moves 2 rounds, so gun 7 and clip 5; one more shot
        // leaves the gun at 6.
        Assert.Equal((6, 5), (gun.Loaded, clip.RoundsLeft));
        Order(h, "hmg left");
        h.Do("save");
        h.Do("restart");
        // The restart recreates the objects, so they are found anew rather than through the old
        // gun and clip references.
        Assert.Equal(6, Object.FindObjectsOfType<GunItem>().Single().Loaded);
        Assert.Equal(5, Object.FindObjectsOfType<AmmoItem>().Single().RoundsLeft);
        Assert.Single(Object.FindObjectsOfType<ShipHmg>());

        h.Do("reset");
        Assert.Empty(Object.FindObjectsOfType<GunItem>());
        Assert.Empty(Object.FindObjectsOfType<ShipHmg>());
    }

    [Fact]
    public void AMannedRoofHmgFiresAtAnEnemyOnlyOnceLanded()
    {
        Host h = Start();
        Order(h, "hmg left");
        h.Do("spawn enemy Giant 0 0 -20 10");
        h.Do("move 0 0 -1.2");
        Assert.DoesNotContain("Man the HMG", h.Do("look 0 3.8 -1.5"));
        // Before landing no prompt shows; after land the same look offers to man the gun.
        Assert.Contains("Man the HMG", h.Do("land") + h.Do("look 0 3.8 -1.5"));
        h.Do("key E");
        h.Do("wait 0.1");
        h.Do("look 0 1 -20");
        h.Do("mouse down");
        h.Do("wait 1");
        h.Do("mouse up");
        // The Giant spawned with 10 HP, so any value up to 9 means at least one hit.
        Assert.InRange(Enemy("Giant").enemyHP, 0, 9);
        h.Do("key E");
        // The second E gets off the gun, and -1 means nobody is manning it.
        Assert.Equal(-1, Object.FindObjectOfType<ShipHmg>().Gunner.Value);
    }

    [Fact]
    public void TheRoofHmgWearsDownTheArmourOfAnOldBirdAndOfAnEnemyThatCannotDie()
    {
        Host h = Start();
        Order(h, "hmg left");
        h.Do("land");
        h.Do("move 0 0 -1.2");
        h.Do("look 0 3.8 -1.5");
        h.Do("key E");
        h.Do("wait 0.1");
        h.Do("look 0 1 -20");
        foreach (var (spawn, name, breaksDown) in new[] { ("oldbird", "Old Bird", true), ("unkillable Jester", "Jester", false) })
        {
            h.Do($"spawn {spawn} 0 0 -20");
            EnemyAI enemy = Enemy(name);
            // The first shot strips the armour pool, set to 1 in the .cfg, without killing the
            // enemy.
            h.Do("mouse down");
            h.Do("mouse up");
            Assert.False(enemy.isEnemyDead);
            h.Do("mouse down");
            string fired = h.Do("wait 0.5") + h.Do("mouse up");
            // Out of armour, an Old Bird breaks down over a few blasts before the host kills it; the
            // other is destroyed at once.
            Assert.Equal((5, !breaksDown), (enemy.enemyHP, fired.Contains(name + " is gone")));
            h.Do("wait 5");
            // Unity's overloaded == reports a destroyed object as null.
            Assert.True(enemy == null);
        }
    }

    [Fact]
    public void ChangingAMountSettingMovesTheMountedGunWithoutRespawningIt()
    {
        Host h = Start();
        Order(h, "hmg left");
        ShipHmg hmg = Object.FindObjectOfType<ShipHmg>();
        Vector3 was = hmg.transform.position;
        try
        {
            // The mount lies 0.5 higher and is the same instance, so a changed setting moves the
            // gun rather than replacing it.
            h.Do("set ShipHMG MountOffsetLeft 0,0.5,0");
            Assert.Same(hmg, Object.FindObjectOfType<ShipHmg>());
            Assert.InRange(Vector3.Distance(hmg.transform.position, was + Vector3.up * 0.5f), 0f, 0.01f);
        }
        finally { h.Do("set ShipHMG MountOffsetLeft 0,0,0"); }
    }

    [Fact]
    public void TheRoboDogFetchesScrapNearTheEntranceIntoTheShip()
    {
        Host h = Start();
        Order(h, "robodog");
        h.Do("land");
        // Bottles lies near the entrance; Far lies out at (100, 0, 100) and is still outside the
        // ship after 40 s.
        h.Do("spawn scrap Bottles 3 0 38");
        h.Do("spawn scrap Far 100 0 100");
        h.Wait(40f);
        GrabbableObject[] scrap = Object.FindObjectsOfType<GrabbableObject>();
        Assert.True(scrap.Single(g => g.itemProperties.itemName == "Bottles").isInShipRoom);
        Assert.False(scrap.Single(g => g.itemProperties.itemName == "Far").isInShipRoom);
    }

    [Fact]
    public void TheRoboDogComesBackWhenCalledAndGetsUpOrSitsOnC()
    {
        Host h = Start();
        Order(h, "robodog");
        h.Do("land");
        h.Wait(3f);
        RoboDog dog = Object.FindObjectOfType<RoboDog>();
        // Typing robodog again, after it is bought, recalls the dog.
        Assert.Contains("recalled", h.Do("robodog"));
        h.Wait(20f);
        Assert.Equal(RoboDog.Sit, dog.State.Value);
        Vector3 at = dog.transform.position;
        Assert.InRange(at.z, -2f, 2f);
        // Invariant formatting keeps a dot as the decimal mark whatever the culture, so the look
        // command parses.
        string look = FormattableString.Invariant($"look {at.x} 0.3 {at.z}");
        // C toggles the dog: from Sit it goes to Fetch, and a second press sits it down again.
        Assert.Contains("Get up : [C]", h.Do(look));
        h.Do("key C");
        h.Wait(0.1f);
        Assert.Equal(RoboDog.Fetch, dog.State.Value);
        h.Do("key C");
        h.Wait(0.1f);
        Assert.Equal(RoboDog.Sit, dog.State.Value);
    }

    // ------------------------------------------------------------
    // Rules
    // ------------------------------------------------------------
    [Fact]
    public void TheRoboDogWalksRoundMudAndAHiveAndLeavesTheScrapInThem()
    {
        Host h = Start();
        Order(h, "robodog");
        // The 4 by 4 mud patch centred at (0.8, 19) gives the 2-unit half-width checked below;
        // InMud lies in its middle.
        h.Do("spawn mud 0.8 0 19 4 4");
        h.Do("spawn scrap InMud 0.8 0 19");
        h.Do("spawn hive -14 0 38");
        h.Do("spawn scrap ByHive -13 0 39");
        h.Do("spawn scrap Bottles 0 0 38");
        h.Do("spawn scrap Cans -28 0 38");
        h.Do("land");
        RoboDog dog = Object.FindObjectOfType<RoboDog>();
        // 600 steps of 0.1 s check the dog's position over 60 s, failing at the first step that
        // finds it in the mud or within 4 units of the hive.
        for (int i = 0; i < 600; i++)
        {
            h.Wait(0.1f);
            Vector3 at = dog.transform.position;
            Assert.False(Mathf.Abs(at.x - 0.8f) < 2f && Mathf.Abs(at.z - 19f) < 2f, $"in the mud at {at}");
            Assert.False(Vector3.Distance(at, new Vector3(-14f, 0f, 38f)) < 4f, $"by the hive at {at}");
        }
        GrabbableObject[] scrap = Object.FindObjectsOfType<GrabbableObject>();
        bool InShip(string name) => scrap.Single(g => g.itemProperties.itemName == name).isInShipRoom;
        // The dog brings in Bottles and Cans but leaves InMud and ByHive where they lie.
        Assert.Equal((true, true, false, false), (InShip("Bottles"), InShip("Cans"), InShip("InMud"), InShip("ByHive")));
    }

    [Fact]
    public void TheRoboDogTakesMainEntranceScrapFirstAndFireExitScrapAfter()
    {
        Host h = Start();
        Order(h, "robodog");
        h.Do("spawn fireexit 25 0 0");
        h.Do("spawn scrap ByExit 23 0 0");
        h.Do("spawn scrap Bottles 0 0 38");
        h.Do("land");
        RoboDog dog = Object.FindObjectOfType<RoboDog>();
        GrabbableObject[] scrap = Object.FindObjectsOfType<GrabbableObject>();
        GrabbableObject exit = scrap.Single(g => g.itemProperties.itemName == "ByExit"), main = scrap.Single(g => g.itemProperties.itemName == "Bottles");
        // Steps until the dog carries the main entrance scrap, failing after 300 steps (30 s), and
        // at every step checks that it has not yet picked up the scrap by the fire exit.
        for (int i = 0; main.transform.parent != dog.transform; i++)
        {
            Assert.True(i < 300, "the main entrance scrap was never taken");
            h.Wait(0.1f);
            Assert.NotEqual(dog.transform, exit.transform.parent);
        }
        h.Wait(40f);
        // Given 40 more seconds the dog has brought in the fire exit scrap as well.
        Assert.True(exit.isInShipRoom && main.isInShipRoom);
    }

    [Fact]
    public void ShipPieceOrdersAreRefusedWhenPoorCancelledOnDenyOrLeavingAndNotSoldTwice()
    {
        Host h = Start();
        h.Terminal.groupCredits = 500;
        // 500 credits is under the $1000 side price, so the order is refused.
        Assert.Contains("could not afford", h.Do("hmg left"));
        h.Terminal.groupCredits = 5000;
        h.Do("hmg right");
        Assert.Contains("Cancelled", h.Do("deny"));
        h.Do("hmg right");
        // Leaving the terminal drops the pending order: crew shows no order and the credits stay
        // at 5000.
        h.Do("quit");
        Assert.DoesNotContain("Ordered", h.Do("crew"));
        Assert.Equal(5000, h.Terminal.groupCredits);
        Order(h, "hmg right");
        // A side that is already fitted cannot be bought again, and only the one order, 1000
        // credits, was charged.
        Assert.Contains("already installed", h.Do("hmg right"));
        Assert.Equal(4000, h.Terminal.groupCredits);
    }

    [Fact]
    public void AFullAutoGunFiresWhileHeldAndASemiAutoOncePerPress()
    {
        Host h = Start();
        var (gun, _) = HoldM1911(h);
        h.Do("mouse down");
        h.Wait(1f);
        h.Do("mouse up");
        // Holding the trigger for 1 s fires the semi-auto M1911 once, 7 to 6.
        Assert.Equal(6, gun.Loaded);

        Order(h, "ak");
        h.Do("grab AK-47");
        var ak = (GunItem)h.Player.currentlyHeldObjectServer;
        h.Do("mouse down");
        h.Wait(1f);
        h.Do("mouse up");
        // The AK-47 keeps firing while held; the range leaves room for timing slack.
        Assert.InRange(ak.Loaded, 18, 22);
    }

    [Fact]
    public void TheWinchesterLoadsOneRoundAtATime()
    {
        Host h = Start();
        Order(h, "winchester");
        Order(h, "winchester rounds");
        h.Do("grab Winchester Rounds");
        h.Do("grab Winchester");
        var gun = (GunItem)h.Player.currentlyHeldObjectServer;
        for (int i = 0; i < 3; i++)
        {
            h.Do("mouse down");
            h.Do("mouse up");
            h.Wait(1f);
        }
        // Three shots take the Winchester from 8 to 5.
        Assert.Equal(5, gun.Loaded);
        h.Do("key R");
        // After 0.6 s only one round is in, 5 to 6; by 3 s more it is full at 8, and the 3 rounds
        // came out of the box, leaving 5.
        h.Wait(0.6f);
        Assert.Equal(6, gun.Loaded);
        h.Wait(3f);
        Assert.Equal(8, gun.Loaded);
        Assert.Equal(5, Object.FindObjectOfType<AmmoItem>().RoundsLeft);
    }

    [Fact]
    public void TheHoldersHandsArePosedOnTheHeldGunsGrips()
    {
        Host h = Start();
        var (gun, _) = HoldM1911(h);
        h.Wait(0.1f);
        // Poses are keyed by item name and hold positions in the gun's local space, which
        // TransformPoint turns into world space.
        GunHold hold = HoldPoses.ByGun["M1911"];
        Transform[] bones = h.Player.thisPlayerModelArms.GetComponentsInChildren<Transform>();
        foreach (var (side, pose) in new[] { ("R", hold.right), ("L", hold.left) })
        {
            // The arm rig names its hand bones hand.R and hand.L.
            Transform hand = bones.Single(b => b.name == "hand." + side);
            Assert.InRange(Vector3.Distance(hand.position, gun.transform.TransformPoint(pose.pos)), 0f, 0.01f);
        }
    }

    [Fact]
    public void AGunsScanNodeIsOnOnlyWhileItLiesLoose()
    {
        Host h = Start();
        Order(h, "m1911");
        // Passing true finds the scan node even while it is inactive.
        Collider scan = Object.FindObjectOfType<GunItem>().GetComponentInChildren<ScanNodeProperties>(true).GetComponent<Collider>();
        h.Wait(0.1f);
        Assert.True(scan.enabled);
        h.Do("grab M1911");
        // The scan collider is on while the delivered gun lies in the ship and off once the gun is
        // held.
        Assert.False(scan.enabled);
    }

    [Theory]
    [InlineData("buy ak 2", 3, false, 2)]
    [InlineData("ak 47", 3, false, 1)]
    [InlineData("deagle mag 3", 1, true, 3)]
    [InlineData("winchest", 5, false, 1)]
    [InlineData("rifle rounds", 5, true, 1)]
    [InlineData("magnum 500", 7, false, 10)]
    [InlineData("hello there", -1, false, 1)]
    public void StoreNamesReadGunAmmoAndAmount(string line, int gun, bool ammo, int amount)
    {
        // Read returns true only when it finds a gun, and -1 stands for none. "ak 47" reads as
        // amount 1, "winchest" matches by prefix, "rifle rounds" gives index 5 with the ammo flag,
        // and an amount of 500 comes back as 10.
        Assert.Equal(gun >= 0, StoreNames.Read(line, out int g, out bool a, out int n));
        Assert.Equal((gun, ammo, amount), (g, a, n));
    }
}
