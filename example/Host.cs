/*
 * The example host: the part of the mod loader and the game around the plug-in, on the stand-ins in
 * stubs/. It starts the network host, loads Plugin as BepInEx would, builds a small world (ship,
 * terminal with its store, a local player with camera and arm rig, the vanilla shotgun and ammo, the
 * main entrance), runs StartOfRound's Awake and Start, and then plays one action a line: terminal
 * text, grabbing, the mouse and keys, looking, moving, waiting, spawning enemies, scrap, mud, bee
 * hives and fire exits, landing and leaving, saving, resetting the ship, restarting on the same save
 * file and changing a setting. Each action returns what changed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GameNetcodeStuff;
using TalmeNix.Items;
using TalmeNix.Ship;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

namespace TalmeNix.Example;

/// <summary>
/// Each Host keeps one world at a time. Do turns a text line into an action, steps the engine a
/// frame or more, and appends what Report found changed, so the fields below hold what was last
/// reported.
/// </summary>
public class Host
{
    /// <summary>Seconds a frame lasts.</summary>
    public const float Frame = 0.02f;

    /// <summary>The game's item list, an asset that outlives the worlds built on it.</summary>
    private static AllItemsList items;

    public StartOfRound Round { get; private set; }
    public Terminal Terminal { get; private set; }
    public PlayerControllerB Player { get; private set; }
    /// <summary>
    /// Grabbed items get this as their parentObject. It is a child of the camera, 0.2 m right, 0.25
    /// m down and 0.45 m ahead of the eyes.
    /// </summary>
    private Transform holder;
    private readonly string saveFile;
    /// <summary>
    /// The tip texts at the last Report. Both start empty, so a tip list that is empty at the first
    /// Report adds no line.
    /// </summary>
    private string shownTips = "", shownTip = "";
    /// <summary>
    /// Each enemy's HP at the last Report. An enemy is entered the first time Report sees it, so
    /// its starting HP is never reported as a change.
    /// </summary>
    private readonly Dictionary<EnemyAI, int> shownHp = new();

    /// <summary>Loads the plug-in once per process, then builds a new world on the save file.</summary>
    public Host(string saveFile)
    {
        // Set before Build, which hands the name to GameNetworkManager.
        this.saveFile = saveFile;
        // items is static and only Load sets it, so the network host, the plug-in and the prefabs
        // are made once per process; a later Host unloads the previous scene instead.
        if (items == null) Load();
        else Engine.UnloadScene();
        Build();
    }

    private static void Load()
    {
        var net = new GameObject("NetworkManager");
        // DontDestroyOnLoad keeps these objects across scene unloads in Unity, so they outlive
        // each world.
        Object.DontDestroyOnLoad(net);
        // The host is started before Plugin is added, so the plug-in comes up with a running
        // network manager.
        net.AddComponent<NetworkManager>().StartHost();
        var loader = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(loader);
        loader.AddComponent<Plugin>();

        // The vanilla shotgun and its ammo, kept inactive as the game's prefabs are.
        var prefabs = new GameObject("Prefabs");
        // Deactivated before any child is added, so no prefab component awakes here; the rootless
        // copies that Type instantiates come out active.
        prefabs.SetActive(false);
        Object.DontDestroyOnLoad(prefabs);
        GameObject gun = Child(prefabs.transform, "ShotgunItem", Vector3.zero);
        gun.AddComponent<NetworkObject>();
        ShotgunItem shotgun = gun.AddComponent<ShotgunItem>();
        shotgun.gunShootSFX = new[] { new AudioClip { name = "ShotgunBlast1" }, new AudioClip { name = "ShotgunBlast2" } };
        shotgun.noAmmoSFX = new AudioClip { name = "ShotgunNoAmmo" };
        shotgun.gunReloadSFX = new AudioClip { name = "ShotgunReloadStart" };
        shotgun.gunReloadFinishSFX = new AudioClip { name = "ShotgunReloadFinish" };
        shotgun.gunShootAudio = gun.AddComponent<AudioSource>();
        // The ray point sits 0.1 m up and 0.6 m ahead of the gun's origin, with the flash under
        // it.
        shotgun.shotgunRayPoint = Child(gun.transform, "ShotgunRayPoint", new Vector3(0f, 0.1f, 0.6f)).transform;
        GameObject flash = Child(shotgun.shotgunRayPoint, "GunShootParticle", Vector3.zero);
        shotgun.gunShootParticle = flash.AddComponent<ParticleSystem>();
        // The FlashFront and FlashSide names match GunItem.Flash's test, which gives renderers
        // containing "Front" the front material and the rest the side material.
        Child(flash.transform, "FlashFront", Vector3.zero).AddComponent<MeshRenderer>();
        Child(flash.transform, "FlashSide", Vector3.zero).AddComponent<MeshRenderer>();
        shotgun.itemProperties = ItemOf("Shotgun", gun, "HoldShotgun", 30);
        GameObject ammo = Child(prefabs.transform, "GunAmmo", Vector3.zero);
        ammo.AddComponent<NetworkObject>();
        ammo.AddComponent<GunAmmo>().itemProperties = ItemOf("Ammo", ammo, "HoldSmallItem", 0);

        // The list holds the shotgun at index 0 and the ammo at index 1.
        items = ScriptableObject.CreateInstance<AllItemsList>();
        items.itemsList.Add(shotgun.itemProperties);
        items.itemsList.Add(ammo.GetComponent<GunAmmo>().itemProperties);
    }

    /// <summary>
    /// Sets both the asset name and itemName, which Grab, Hive and Describe read. Scrap passes a
    /// null prefab and an empty animation.
    /// </summary>
    private static Item ItemOf(string name, GameObject prefab, string anim, int worth)
    {
        Item item = ScriptableObject.CreateInstance<Item>();
        item.name = item.itemName = name;
        item.spawnPrefab = prefab;
        item.grabAnim = anim;
        item.creditsWorth = worth;
        item.grabSFX = new AudioClip { name = name + "Grab" };
        return item;
    }

    /// <summary>
    /// With worldPositionStays false, the position is local to the parent. For example, MainCamera
    /// at (0, 1.6, 0) under the player at (0, 0, 1) ends up at (0, 1.6, 1) in the world. A null
    /// parent leaves the object at the scene root.
    /// </summary>
    private static GameObject Child(Transform parent, string name, Vector3 at)
    {
        var g = new GameObject(name);
        if (parent != null) g.transform.SetParent(parent, false);
        g.transform.localPosition = at;
        return g;
    }

    /// <summary>
    /// The layer defaults to 0. Enemy passes 19, the bit that GunItem adds to its raycast mask.
    /// </summary>
    private static BoxCollider Box(Transform parent, string name, Vector3 center, Vector3 size, int layer = 0)
    {
        GameObject g = Child(parent, name, Vector3.zero);
        g.layer = layer;
        BoxCollider box = g.AddComponent<BoxCollider>();
        box.center = center;
        box.size = size;
        return box;
    }

    /// <summary>A new world, built while inactive so that each part is set before it awakes.</summary>
    private void Build()
    {
        var world = new GameObject("Environment");
        world.SetActive(false);
        // A 1 m thick slab centred at y = -0.5, so its top face is at y = 0, with 200 m of ground
        // each way.
        Box(world.transform, "Ground", new Vector3(0f, -0.5f, 0f), new Vector3(400f, 1f, 400f));

        var game = Child(world.transform, "Systems", Vector3.zero);
        game.AddComponent<GameNetworkManager>().currentSaveFileName = saveFile;
        game.AddComponent<RoundManager>();
        game.AddComponent<HUDManager>();

        GameObject ship = Child(world.transform, "HangarShip", Vector3.zero);
        Box(ship.transform, "ShipRoof", new Vector3(0f, 2.3f, 0f), new Vector3(10f, 0.2f, 4f));
        // Spans x -5 to 5, y 0 to 2.2 and z -2 to 2 around the ship's origin. Move tests positions
        // against it.
        BoxCollider room = Box(ship.transform, "ShipInnerRoomBounds", new Vector3(0f, 1.1f, 0f), new Vector3(10f, 2.2f, 4f));
        room.isTrigger = true;
        Round = Child(world.transform, "StartOfRound", Vector3.zero).AddComponent<StartOfRound>();
        Round.gameObject.AddComponent<NetworkObject>();
        Round.elevatorTransform = ship.transform;
        Round.shipInnerRoomBounds = room;
        Round.middleOfShipNode = Child(ship.transform, "MiddleOfShip", new Vector3(0f, 0f, 0f)).transform;
        // At x = 5.5, just past the room's x edge at 5.
        Round.shipDoorNode = Child(ship.transform, "ShipDoor", new Vector3(5.5f, 0f, 0f)).transform;
        Round.propsContainer = Child(world.transform, "PropsContainer", Vector3.zero).transform;
        // The shared static asset, so every rebuilt world gets the same item list.
        Round.allItemsList = items;

        // At (-4, 0, 1.5), inside the room bounds.
        Terminal = Child(ship.transform, "Terminal", new Vector3(-4f, 0f, 1.5f)).AddComponent<Terminal>();
        Terminal.screenText = Terminal.gameObject.AddComponent<TMP_InputField>();
        Terminal.groupCredits = 5000;
        Terminal.terminalNodes = ScriptableObject.CreateInstance<TerminalNodesList>();
        TerminalNode store = ScriptableObject.CreateInstance<TerminalNode>();
        store.displayText = "Welcome to the Company store.\n[buyableItemsList]\n[unlockablesSelectionList]\n";
        TerminalKeyword storeWord = ScriptableObject.CreateInstance<TerminalKeyword>();
        storeWord.word = "store";
        storeWord.specialKeywordResult = store;
        // store is the only keyword registered in this list.
        Terminal.terminalNodes.allKeywords = new[] { storeWord };

        // Feet at (0, 0, 1), inside the ship room.
        GameObject body = Child(world.transform, "Player", new Vector3(0f, 0f, 1f));
        Player = body.AddComponent<PlayerControllerB>();
        GameObject eyes = Child(body.transform, "MainCamera", new Vector3(0f, 1.6f, 0f));
        Player.gameplayCamera = eyes.AddComponent<Camera>();
        holder = Child(eyes.transform, "LocalItemHolder", new Vector3(0.2f, -0.25f, 0.45f)).transform;
        GameObject arms = Child(eyes.transform, "ScavengerModelArms", Vector3.zero);
        Player.thisPlayerModelArms = arms.AddComponent<SkinnedMeshRenderer>();
        // Bone names follow shoulder.X > arm.X_upper > arm.X_lower > hand.X > fingerN.X >
        // fingerN.X.001. GunItem.PoseArms looks up shoulder.R and shoulder.L under this arm
        // renderer.
        foreach (string side in new[] { "L", "R" })
        {
            Transform bone = Child(arms.transform, "shoulder." + side, new Vector3(side == "L" ? -0.2f : 0.2f, -0.2f, 0f)).transform;
            bone = Child(bone, $"arm.{side}_upper", Vector3.zero).transform;
            // The lower arm starts 0.28 m ahead of the upper, and the hand starts 0.26 m further
            // on.
            bone = Child(bone, $"arm.{side}_lower", new Vector3(0f, 0f, 0.28f)).transform;
            Transform hand = Child(bone, "hand." + side, new Vector3(0f, 0f, 0.26f)).transform;
            // Fingers spread by 0.02 × (i − 3) across the hand: finger1 at -0.04, finger3 at 0 and
            // finger5 at 0.04, each with a tip 0.03 m beyond.
            for (int i = 1; i <= 5; i++)
                Child(Child(hand, $"finger{i}.{side}", new Vector3(0.02f * (i - 3), 0f, 0.06f)).transform, $"finger{i}.{side}.001", new Vector3(0f, 0f, 0.03f));
        }
        game.GetComponent<GameNetworkManager>().localPlayerController = Player;
        Round.allPlayerScripts = new[] { Player };

        // The main entrance has id 0. FireExit counts entrances after adding its own, so the exits
        // it adds get 1, 2 and so on.
        EntranceTeleport main = Child(world.transform, "EntranceTeleportA", new Vector3(0f, 0f, 40f)).AddComponent<EntranceTeleport>();
        main.entranceId = 0;

        // Activating the whole hierarchy at once wakes every part after all its references are
        // set.
        world.SetActive(true);
        Round.GetComponent<NetworkObject>().Spawn();
        Engine.Step(Frame);
        // Its result is dropped. The call only records the baseline, so the first Do reports
        // changes since the build and not the build itself.
        Report();
    }

    // ------------------------------------------------------------
    // Actions
    // ------------------------------------------------------------

    /// <summary>One action; a line that is no action is typed into the terminal.</summary>
    public string Do(string line)
    {
        // Splitting drops repeated spaces, so "move  1 0 2" reads as four words.
        string[] w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0) return "";
        // Invariant culture makes "0.5" parse whatever the machine's locale. A missing or
        // non-numeric word throws out of Do.
        float F(int i) => float.Parse(w[i], CultureInfo.InvariantCulture);
        Vector3 At(int i) => new(F(i), F(i + 1), F(i + 2));
        string said = "";
        // Only the action word is lowercased; names and values keep their case.
        switch (w[0].ToLowerInvariant())
        {
            case "grab": said = Grab(string.Join(" ", w.Skip(1))); break;
            case "mouse":
                // Any word but "down" releases the button.
                bool down = w[1] == "down";
                Mouse.current.leftButton.isPressed = down;
                GrabbableObject held = Player.currentlyHeldObjectServer;
                // A press always reaches the held item. A release reaches it only when the item's
                // holdButtonUse is set.
                if (held != null && (down || held.itemProperties.holdButtonUse)) held.ItemActivate(down, down);
                Engine.Step(Frame);
                break;
            case "key":
                var keys = Keyboard.current;
                // E and R map to their keys; any other letter presses C.
                var key = w[1].ToUpperInvariant() switch { "E" => keys.eKey, "R" => keys.rKey, _ => keys.cKey };
                // Held for exactly one step, so the frame sees it as pressed this frame and the
                // key is up again afterwards.
                key.isPressed = true;
                Engine.Step(Frame);
                key.isPressed = false;
                break;
            case "look": Look(At(1)); Engine.Step(Frame); break;
            case "move":
                Player.transform.position = At(1);
                // Tests the point half a metre above the feet. For "move 0 0 1", (0, 0.5, 1) lies
                // inside the room; for "move 0 0 10", z = 10 lies outside it.
                bool inShip = Round.shipInnerRoomBounds.bounds.Contains(At(1) + Vector3.up * 0.5f);
                // Every carried item, held or pocketed, is flagged in or out of the ship with the
                // player.
                foreach (GrabbableObject g in Player.ItemSlots.Where(g => g != null)) Player.SetItemInElevator(inShip, inShip, g);
                Engine.Step(Frame);
                break;
            case "wait": Wait(F(1)); break;
            case "spawn":
                // "spawn enemy NAME x y z [hp]" takes its HP from the seventh word and defaults to
                // 5. "spawn mud x y z sx sz" reads its size from words 6 and 7. Any unknown kind
                // spawns scrap named by the third word.
                said = w[1] switch
                {
                    "enemy" => Enemy<EnemyAI>(w[2], At(3), w.Length > 6 ? int.Parse(w[6]) : 5),
                    "unkillable" => Enemy<EnemyAI>(w[2], At(3), 5, e => e.enemyType.canDie = false),
                    "oldbird" => Enemy<RadMechAI>("Old Bird", At(2), 5),
                    "mud" => Mud(At(2), F(5), F(6)),
                    "hive" => Hive(At(2)),
                    "fireexit" => FireExit(At(2)),
                    _ => Scrap(w[2], At(3)),
                };
                break;
            case "land":
                Round.inShipPhase = false;
                Round.shipHasLanded = true;
                Engine.Step(Frame);
                said = "The ship has landed.";
                break;
            case "leave":
                // The leaving flag stays set for about five seconds of frames before the ship is
                // put back in orbit.
                Round.shipIsLeaving = true;
                Wait(5f);
                Round.shipIsLeaving = Round.shipHasLanded = false;
                Round.inShipPhase = true;
                Engine.Step(Frame);
                said = "The ship has left and is in orbit.";
                break;
            case "save": GameNetworkManager.Instance.SaveGame(); said = "Saved to " + saveFile + "."; break;
            case "reset": Round.ResetShip(); Engine.Step(Frame); said = "The ship was reset."; break;
            case "restart":
                // The new world replaces Round, Terminal and Player on the same save file. shownHp
                // keeps the old enemies until Report finds them destroyed and drops them.
                Engine.UnloadScene();
                Build();
                said = "A new world on " + saveFile + ".";
                break;
            case "status": said = Status(); break;
            case "quit": Terminal.QuitTerminal(); said = "You walk away from the terminal."; break;
            case "set":
                // The config is indexed by section and key, and the value is given as its text
                // form. A ShipHMG mount setting reaches PluginConfig's remount handler through
                // SettingChanged.
                Object.FindObjectOfType<Plugin>().Config[w[1], w[2]].SetSerializedValue(w[3]);
                Engine.Step(Frame);
                said = $"[{w[1]}] {w[2]} = {w[3]}";
                break;
            // Any unrecognised first word sends the whole trimmed line, with its original case, to
            // the terminal.
            default: said = Type(line.Trim()); break;
        }
        // Runs after every action, so each answer ends with that action's sounds, tip changes and
        // HP changes.
        string changed = Report();
        return string.Join("\n", new[] { said, changed }.Where(s => s.Length > 0));
    }

    /// <summary>Enter on the terminal; the store's orders are flown in and set down in the ship.</summary>
    private string Type(string text)
    {
        Terminal.screenText.text += "\n> " + text;
        // Counts only the typed text, not the "\n> " put before it.
        Terminal.textAdded = text.Length;
        Terminal.OnSubmit();
        // Captured right after the submit; the delivery lines are added to it below.
        string shown = Terminal.screenText.text.TrimEnd();
        for (int i = 0; i < Terminal.orderedItemsFromTerminal.Count; i++)
        {
            // Orders are indexes into the terminal's buyable list.
            Item item = Terminal.buyableItemsList[Terminal.orderedItemsFromTerminal[i]];
            // Orders line up 0.6 m apart at local z = -1: the first at x = -2, the fourth at x =
            // -0.2. Each is raised by its item's vertical offset.
            Vector3 at = Round.elevatorTransform.TransformPoint(new Vector3(-2f + 0.6f * i, item.verticalOffset, -1f));
            GameObject obj = Object.Instantiate(item.spawnPrefab, at, Quaternion.identity);
            // worldPositionStays true keeps the computed spot while the item joins the ship.
            obj.transform.SetParent(Round.elevatorTransform, true);
            GrabbableObject g = obj.GetComponent<GrabbableObject>();
            g.isInShipRoom = g.isInElevator = true;
            // Spawned after the ship flags are set, so the spawned object carries them.
            obj.GetComponent<NetworkObject>().Spawn();
            shown += $"\n[delivered {item.itemName} to the ship]";
        }
        // Cleared so the next line does not deliver the same orders again.
        Terminal.orderedItemsFromTerminal.Clear();
        Terminal.numberOfItemsInDropship = 0;
        Engine.Step(Frame);
        return shown;
    }

    /// <summary>Takes the named item from the inventory, or picks up the nearest loose one; the one
    /// in hand goes to the inventory.</summary>
    private string Grab(string name)
    {
        // Prefix match ignoring case: "sho" matches Shotgun. A bare "grab" has an empty name, and
        // that matches every item.
        bool Named(GrabbableObject o) => o.itemProperties.itemName.StartsWith(name, StringComparison.OrdinalIgnoreCase);
        // A pocketed item in the inventory wins. Otherwise loose items with an exact name match
        // come before prefix matches, then nearer before farther.
        GrabbableObject g = Player.ItemSlots.FirstOrDefault(o => o != null && o.isPocketed && Named(o)) ?? Object.FindObjectsOfType<GrabbableObject>()
            .Where(o => !o.isHeld && !o.isPocketed && Named(o))
            .OrderBy(o => !o.itemProperties.itemName.Equals(name, StringComparison.OrdinalIgnoreCase))
            .ThenBy(o => Vector3.Distance(o.transform.position, Player.transform.position)).FirstOrDefault();
        // The item keeps its own slot if it has one, else it takes the first empty slot. The index
        // is -1 when the inventory is full.
        int slot = Array.IndexOf(Player.ItemSlots, g) >= 0 ? Array.IndexOf(Player.ItemSlots, g) : Array.IndexOf(Player.ItemSlots, null);
        if (g == null) return "No item called " + name + " to take.";
        if (slot < 0) return "The inventory is full.";
        GrabbableObject before = Player.currentlyHeldObjectServer;
        if (before != null)
        {
            before.isPocketed = true;
            before.PocketItem();
        }
        Player.currentlyHeldObjectServer = g;
        g.isPocketed = false;
        // Only a loose item is given a slot, the holder as parent and the player as owner. A
        // pocketed one already has these.
        if (Player.ItemSlots[slot] == null)
        {
            Player.ItemSlots[slot] = g;
            // Detached from any parent with its world position kept.
            g.transform.SetParent(null, true);
            g.parentObject = holder;
            g.playerHeldBy = Player;
            g.isHeld = g.hasBeenHeld = true;
            g.GrabItem();
        }
        g.EquipItem();
        Engine.Step(Frame);
        return "Holding " + g.itemProperties.itemName + ".";
    }

    /// <summary>Turns the player and pitches the camera so that it looks at the point.</summary>
    private void Look(Vector3 point)
    {
        Vector3 d = point - Player.gameplayCamera.transform.position;
        // Yaw comes from the horizontal direction: a target offset by (1, 0, 1) from the camera
        // gives atan2(1, 1) = 45°.
        Player.transform.rotation = Quaternion.Euler(0f, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, 0f);
        // Negated because a positive x rotation tips a Unity camera down. An offset of (0, -1, 1)
        // gives cameraUp = 45, looking 45° down.
        Player.cameraUp = -Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg;
        Player.gameplayCamera.transform.localEulerAngles = new Vector3(Player.cameraUp, 0f, 0f);
    }

    public void Wait(float seconds)
    {
        // One engine step per 0.02 s until the time is covered: 5 s is about 250 steps. Zero or a
        // negative value steps nothing.
        for (float t = 0f; t < seconds; t += Frame) Engine.Step(Frame);
    }

    private string Enemy<T>(string name, Vector3 at, int hp, Action<T> set = null) where T : EnemyAI
    {
        GameObject obj = Child(null, name, at);
        // Kept inactive until its type, HP and hit area are set, as Build does for the world.
        obj.SetActive(false);
        obj.AddComponent<NetworkObject>();
        T enemy = obj.AddComponent<T>();
        enemy.enemyType = ScriptableObject.CreateInstance<EnemyType>();
        enemy.enemyType.enemyName = name;
        enemy.enemyHP = hp;
        set?.Invoke(enemy);
        // A 0.8 × 2 × 0.8 m trigger on layer 19 from the ground up. GunItem's ray includes that
        // layer, collides with triggers and reads mainScript from the detector.
        BoxCollider hit = Box(obj.transform, "HitArea", new Vector3(0f, 1f, 0f), new Vector3(0.8f, 2f, 0.8f), 19);
        hit.isTrigger = true;
        hit.gameObject.AddComponent<EnemyAICollisionDetect>().mainScript = enemy;
        obj.SetActive(true);
        obj.GetComponent<NetworkObject>().Spawn();
        // Listing the enemy here is what lets Status and Report see it.
        RoundManager.Instance.SpawnedEnemies.Add(enemy);
        Engine.Step(Frame);
        return $"{name} spawned at {at} with {hp} HP.";
    }

    /// <summary>Scrap that a player carried out and dropped.</summary>
    private string Scrap(string name, Vector3 at)
    {
        GameObject obj = Child(null, name, at);
        obj.SetActive(false);
        obj.AddComponent<NetworkObject>();
        GrabbableObject g = obj.AddComponent<GrabbableObject>();
        // Every piece of scrap is worth 40 and has no spawn prefab.
        g.itemProperties = ItemOf(name, null, "", 40);
        g.itemProperties.isScrap = true;
        // Marked as already carried, as scrap a player brought out.
        g.hasBeenHeld = true;
        obj.SetActive(true);
        obj.GetComponent<NetworkObject>().Spawn();
        Engine.Step(Frame);
        return $"{name} dropped at {at}.";
    }

    /// <summary>A mud patch, the game's quicksand trigger, sx by sz metres.</summary>
    private string Mud(Vector3 at, float sx, float sz)
    {
        // The object stays at the world origin; the collider's centre carries the offset, so the
        // mud spans at.y to at.y + 1.
        BoxCollider box = Box(null, "Mud", at + Vector3.up * 0.5f, new Vector3(sx, 1f, sz));
        box.isTrigger = true;
        box.gameObject.AddComponent<QuicksandTrigger>();
        return $"Mud {sx} by {sz} m at {at}.";
    }

    /// <summary>A bee hive lying on the ground, never held, with its bees round it.</summary>
    private string Hive(Vector3 at)
    {
        Scrap("Hive", at);
        GrabbableObject hive = Object.FindObjectsOfType<GrabbableObject>().Last(g => g.itemProperties.itemName == "Hive");
        // Cleared after Scrap set it, so the hive counts as never held.
        hive.hasBeenHeld = false;
        // The bees spawn on the hive and are given both the hive and its position as their last
        // known one.
        Enemy<RedLocustBees>("Bees", at, 5, b => (b.hive, b.lastKnownHivePosition) = (hive, at));
        return $"A bee hive with its bees at {at}.";
    }

    /// <summary>An outside entrance that is not the main one.</summary>
    private string FireExit(Vector3 at)
    {
        EntranceTeleport exit = Child(null, "EntranceTeleportB", at).AddComponent<EntranceTeleport>();
        // The count already includes this new entrance, so with only the main one before, it gets
        // id 1.
        exit.entranceId = Object.FindObjectsOfType<EntranceTeleport>().Length - 1;
        return $"A fire exit at {at}.";
    }

    // ------------------------------------------------------------
    // What the player sees and hears
    // ------------------------------------------------------------
    public static string Describe(GrabbableObject g) => g switch
    {
        GunItem gun => $"{g.itemProperties.itemName} ({gun.Loaded} rounds)",
        AmmoItem clip => $"{g.itemProperties.itemName} ({clip.RoundsLeft} rounds)",
        _ => g.itemProperties.itemName,
    };

    private string Status()
    {
        // The ship line lists only loose items flagged in the ship room, neither held nor
        // pocketed.
        var lines = new List<string>
        {
            $"Credits ${Terminal.groupCredits}; player at {Player.transform.position}; holding " +
                (Player.currentlyHeldObjectServer != null ? Describe(Player.currentlyHeldObjectServer) : "nothing"),
            "Inventory: " + string.Join(", ", Player.ItemSlots.Where(g => g != null).Select(Describe)),
            "In the ship: " + string.Join(", ", Object.FindObjectsOfType<GrabbableObject>()
                .Where(g => g.isInShipRoom && !g.isHeld && !g.isPocketed).Select(Describe)),
        };
        foreach (ShipHmg hmg in Object.FindObjectsOfType<ShipHmg>())
            lines.Add($"{(hmg.Right.Value ? "HMG Right" : "HMG Left")} at {hmg.transform.position}, gunner {hmg.Gunner.Value}");
        foreach (RoboDog dog in Object.FindObjectsOfType<RoboDog>())
            lines.Add($"RoboDog at {dog.transform.position}, state {dog.State.Value}, docked {dog.Docked.Value}");
        foreach (EnemyAI e in RoundManager.Instance.SpawnedEnemies.Where(e => e != null))
            lines.Add($"{e.enemyType.enemyName} at {e.transform.position}: {e.enemyHP} HP{(e.isEnemyDead ? ", dead" : "")}");
        return string.Join("\n", lines);
    }

    /// <summary>The sounds played, the tips shown and the enemies' HP, as far as they changed.</summary>
    private string Report()
    {
        var lines = new List<string>();
        if (Engine.Heard.Count > 0)
            lines.Add("Heard: " + string.Join(", ", Engine.Heard.GroupBy(h => h).Select(h => h.Count() > 1 ? $"{h.Key} x{h.Count()}" : h.Key)));
        // Cleared so each sound is reported once.
        Engine.Heard.Clear();
        string tips = string.Join(" | ", HUDManager.Instance.shownTips);
        if (tips != shownTips) lines.Add("Tips: " + (tips.Length > 0 ? tips : "none"));
        shownTips = tips;
        if (HUDManager.Instance.lastTip != shownTip) lines.Add("Tip: " + HUDManager.Instance.lastTip);
        shownTip = HUDManager.Instance.lastTip;
        foreach (EnemyAI e in RoundManager.Instance.SpawnedEnemies.Where(e => e != null))
        {
            // Reported only for an enemy seen at an earlier Report whose HP has since changed.
            if (shownHp.TryGetValue(e, out int was) && was != e.enemyHP)
                lines.Add($"{e.enemyType.enemyName}: HP {was} -> {e.enemyHP}{(e.isEnemyDead ? ", dead" : "")}");
            shownHp[e] = e.enemyHP;
        }
        // Destroyed Unity objects compare equal to null but stay as keys. The list is copied first
        // because removing keys while enumerating the dictionary would throw.
        foreach (EnemyAI e in shownHp.Keys.Where(e => e == null).ToList())
            if (shownHp.Remove(e)) lines.Add($"{e.enemyType.enemyName} is gone");
        return string.Join("\n", lines);
    }
}
