/*
 * STAND-IN for the host game's own types that the mod uses (the round, the ship's terminal and
 * store, players, items, enemies, the HUD and saving), which no registry serves. Each holds the
 * fields the mod reads and does the least of the game's work that the mod's jobs rest on: the
 * terminal parses "buy" orders and charges for them, items fall to the floor and follow the hand
 * that holds them, enemies lose HP when hit, and the ship's items are saved and loaded with ES3.
 * The methods that the mod patches with Harmony are real, never inlined, methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// Holds the game's data records and a thin working copy of its round, terminal, items and enemies.
/// Singletons take their Instance in Awake, so Instance stays null until that object has woken. A
/// terminal submit runs ParsePlayerSentence, which sets playerDefinedAmount from a trailing number.
/// LoadNewNode then charges itemCost times that amount, and TextPostProcess fills the page's
/// placeholders with the same amount. SaveGame writes three arrays that share one index per ship
/// item: item ID, position relative to the elevator and saved value. LoadShipGrabbableItems, run
/// from Start on the server, reads the three arrays back in step to respawn the items.
/// </summary>
public enum ScreenShakeType { Small, Big, Long, VeryStrong }

public class Item : ScriptableObject
{
    public string itemName = "";
    public GameObject spawnPrefab;
    public float weight = 1f, grabAnimationTime, verticalOffset;
    public int creditsWorth;
    public bool twoHanded, twoHandedAnimation, holdButtonUse, syncUseFunction, syncInteractLRFunction, requiresBattery,
        isScrap, saveItemVariable, isDefensiveWeapon, disallowUtilitySlot;
    public string grabAnim = "", useAnim = "", pocketAnim = "", throwAnim = "";
    public AudioClip grabSFX, dropSFX, pocketSFX, throwSFX;
    public Vector3 rotationOffset, positionOffset;
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new();
}

public class EnemyType : ScriptableObject
{
    public string enemyName = "";
    public bool canDie = true;
}

public class TerminalNode : ScriptableObject
{
    public string displayText = "";
    public bool clearPreviousText, isConfirmationNode, overrideOptions;
    public int maxCharactersToType = 25, buyItemIndex = -1, itemCost;
    public CompatibleNoun[] terminalOptions = new CompatibleNoun[0];
}

public class TerminalKeyword : ScriptableObject
{
    public string word = "";
    public bool isVerb;
    public CompatibleNoun[] compatibleNouns = new CompatibleNoun[0];
    public TerminalNode specialKeywordResult;
}

[Serializable]
public class CompatibleNoun
{
    public TerminalKeyword noun;
    public TerminalNode result;
}

public class TerminalNodesList : ScriptableObject
{
    public TerminalKeyword[] allKeywords = new TerminalKeyword[0];
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}

public class ScanNodeProperties : MonoBehaviour { }

public class QuicksandTrigger : MonoBehaviour
{
    public bool isWater;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public PlayerControllerB playerHeldBy;
    public Transform parentObject;
    public bool grabbable = true, isHeld, isPocketed, isHeldByEnemy, hasBeenHeld, deactivated, isInShipRoom, isInElevator, isInFactory,
        hasHitGround = true;
    public float fallTime = 1f;
    public Vector3 startFallingPosition, targetFloorPosition;

    /// <summary>Falls from startFallingPosition to targetFloorPosition, both in the parent's space.</summary>
    public virtual void Update()
    {
        if (isHeld || fallTime >= 1f) return;
        fallTime = Mathf.Min(1f, fallTime + Time.deltaTime * 4f);
        transform.localPosition = Vector3.Lerp(startFallingPosition, targetFloorPosition, fallTime);
        if (fallTime >= 1f) hasHitGround = true;
    }

    /// <summary>Held or pocketed, it rides at the holder's hand with the item's offsets.</summary>
    public virtual void LateUpdate()
    {
        if (parentObject == null) return;
        transform.rotation = parentObject.rotation * Quaternion.Euler(itemProperties.rotationOffset);
        transform.position = parentObject.position + parentObject.rotation * itemProperties.positionOffset;
    }

    public virtual void ItemActivate(bool used, bool buttonDown = true) { }
    public virtual void GrabItem() { }
    public virtual void EquipItem() => SetControlTipsForItem();
    public virtual void PocketItem() { }
    public virtual void DiscardItem() { }
    public virtual void SetControlTipsForItem() { }
    public virtual int GetItemDataToSave() => 0;
    public virtual void LoadItemSaveData(int saveData) { }

    public Vector3 GetItemFloorPosition(Vector3 startPosition = default)
    {
        if (startPosition == Vector3.zero) startPosition = transform.position;
        int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;
        return Physics.Raycast(startPosition, Vector3.down, out RaycastHit hit, 80f, mask, QueryTriggerInteraction.Ignore)
            ? hit.point + Vector3.up * itemProperties.verticalOffset
            : startPosition;
    }
}

public class ShotgunItem : GrabbableObject
{
    public AudioClip[] gunShootSFX;
    public AudioClip noAmmoSFX, gunReloadSFX, gunReloadFinishSFX;
    public AudioSource gunShootAudio;
    public Transform shotgunRayPoint;
    public ParticleSystem gunShootParticle;
}

public class GunAmmo : GrabbableObject { }

public class RagdollGrabbableObject : GrabbableObject { }

public class EntranceTeleport : NetworkBehaviour
{
    public bool isEntranceToBuilding = true;
    public Transform entrancePoint;
    public int entranceId;
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public int enemyHP = 3;
    public bool isEnemyDead, isOutside = true;
    public NavMeshAgent agent;
    public Animator creatureAnimator;

    [ServerRpc(RequireOwnership = false)]
    public void HitEnemyServerRpc(int force, int playerWhoHit, bool playHitSFX, int hitID) => HitEnemy(force, playHitSFX, hitID);

    public virtual void HitEnemy(int force = 1, bool playHitSFX = false, int hitID = -1)
    {
        if (isEnemyDead) return;
        enemyHP -= force;
        if (enemyHP <= 0 && enemyType.canDie) KillEnemy();
    }

    [ServerRpc(RequireOwnership = false)]
    public void KillEnemyServerRpc(bool destroy) => KillEnemy(destroy);

    public virtual void KillEnemy(bool destroy = false)
    {
        isEnemyDead = true;
        if (destroy && NetworkObject != null && NetworkObject.IsSpawned) NetworkObject.Despawn(true);
    }
}

public class EnemyAICollisionDetect : MonoBehaviour
{
    public EnemyAI mainScript;
}

public class RadMechAI : EnemyAI { }

public class RedLocustBees : EnemyAI
{
    public GrabbableObject hive;
    public Vector3 lastKnownHivePosition;
    public int defenseDistance = 4;
}

public static class Landmine
{
    /// <summary>The blast's look and its damage belong to the game; the stand-in only says where it went off.</summary>
    public static void SpawnExplosion(Vector3 explosionPosition, bool spawnExplosionEffect = false, float killRange = 1f,
        float damageRange = 1f, int nonLethalDamage = 50, float physicsForce = 0f) =>
        Console.WriteLine($"[Game] explosion at {explosionPosition}, kill range {killRange}");
}

public class RoundManager : MonoBehaviour
{
    public static RoundManager Instance { get; private set; }
    public List<EnemyAI> SpawnedEnemies = new();

    private void Awake() => Instance = this;

    /// <summary>The game's enemies listen for noises; the stand-in's have no ears.</summary>
    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f,
        int timesPlayedInSameSpot = 0, bool noiseIsInsideClosedShip = false, int noiseID = 0) { }
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance { get; private set; }

    /// <summary>The control tips on screen, and the last tip shown, for a host to print.</summary>
    public string[] shownTips = new string[0];
    public string lastTip = "";

    private void Awake() => Instance = this;
    public void ChangeControlTipMultiple(string[] allLines, bool holdingItem = false, Item itemProperties = null) => shownTips = allLines;
    public void ClearControlTips() => shownTips = new string[0];
    /// <summary>
    /// The body is empty here, while the game's HUDManager shakes the player's camera for the given
    /// shake type.
    /// </summary>
    public void ShakeCamera(ScreenShakeType shakeType) { }
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1") =>
        lastTip = headerText + ": " + bodyText;
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public PlayerControllerB localPlayerController;
    public string currentSaveFileName = "LCSaveFile1";

    private void Awake() => Instance = this;

    /// <summary>Saves the items in the ship: which item, where in the ship, and its saved value.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveGame()
    {
        StartOfRound round = StartOfRound.Instance;
        GrabbableObject[] items = FindObjectsOfType<GrabbableObject>()
            .Where(g => g.isInShipRoom && !g.deactivated && round.allItemsList.itemsList.Contains(g.itemProperties)).ToArray();
        ES3.Save("shipGrabbableItemIDs", items.Select(g => round.allItemsList.itemsList.IndexOf(g.itemProperties)).ToArray(), currentSaveFileName);
        ES3.Save("shipGrabbableItemPos", items.Select(g => round.elevatorTransform.InverseTransformPoint(g.transform.position)).ToArray(), currentSaveFileName);
        ES3.Save("shipItemSaveData", items.Select(g => g.itemProperties.saveItemVariable ? g.GetItemDataToSave() : 0).ToArray(), currentSaveFileName);
    }
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public Transform elevatorTransform, middleOfShipNode, shipDoorNode, propsContainer;
    public Collider shipInnerRoomBounds;
    public int collidersAndRoomMaskAndDefault = 1;
    public AllItemsList allItemsList;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public bool inShipPhase = true, shipHasLanded, shipIsLeaving;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (IsServer) LoadShipGrabbableItems();
    }

    /// <summary>Brings back the items that the last save had in the ship, with their saved values.</summary>
    private void LoadShipGrabbableItems()
    {
        string file = GameNetworkManager.Instance.currentSaveFileName;
        int[] ids = ES3.Load("shipGrabbableItemIDs", file, new int[0]);
        Vector3[] places = ES3.Load("shipGrabbableItemPos", file, new Vector3[0]);
        int[] data = ES3.Load("shipItemSaveData", file, new int[0]);
        for (int i = 0; i < ids.Length && i < places.Length; i++)
        {
            if (ids[i] < 0 || ids[i] >= allItemsList.itemsList.Count) continue;
            Item item = allItemsList.itemsList[ids[i]];
            GameObject obj = Instantiate(item.spawnPrefab, elevatorTransform.TransformPoint(places[i]), Quaternion.identity);
            obj.transform.SetParent(elevatorTransform, true);
            GrabbableObject g = obj.GetComponent<GrabbableObject>();
            g.isInShipRoom = g.isInElevator = g.hasBeenHeld = true;
            obj.GetComponent<NetworkObject>().Spawn();
            if (item.saveItemVariable && i < data.Length) g.LoadItemSaveData(data[i]);
        }
    }

    /// <summary>The crew was fired: what the ship held is thrown out.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetShip()
    {
        // Here this only despawns the loose items in the ship room; the game's ResetShip also
        // resets the crew's credits, quota progress and the ship's unlockables.
        foreach (GrabbableObject g in FindObjectsOfType<GrabbableObject>().Where(g => g.isInShipRoom && !g.isHeld && !g.isPocketed))
            g.NetworkObject.Despawn(true);
    }
}

public class Terminal : NetworkBehaviour
{
    public TMP_InputField screenText;
    public int textAdded, groupCredits, numberOfItemsInDropship, playerDefinedAmount = 1;
    public TerminalNode currentNode;
    public Item[] buyableItemsList = new Item[0];
    public TerminalNodesList terminalNodes;
    public List<int> orderedItemsFromTerminal = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }

    /// <summary>The player pressed enter on the text typed since the last node.</summary>
    public void OnSubmit()
    {
        if (textAdded == 0) return;
        TerminalNode node = ParsePlayerSentence();
        textAdded = 0;
        LoadNewNode(node);
    }

    /// <summary>An option of the page on screen, a verb with its noun and an amount ("buy shovel 3"),
    /// or a word that opens its own page.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private TerminalNode ParsePlayerSentence()
    {
        string typed = screenText.text.Substring(Math.Max(0, screenText.text.Length - textAdded)).ToLowerInvariant().Trim();
        if (currentNode != null && currentNode.overrideOptions)
            return currentNode.terminalOptions.FirstOrDefault(o => typed.Length > 0 && o.noun.word.StartsWith(typed))?.result ?? Unknown();
        List<string> words = typed.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
        playerDefinedAmount = 1;
        if (words.Count > 1 && int.TryParse(words[^1], out int amount))
        {
            playerDefinedAmount = Mathf.Clamp(amount, 1, 10);
            words.RemoveAt(words.Count - 1);
        }
        TerminalKeyword Find(string w) => w.Length == 0 ? null
            : terminalNodes.allKeywords.FirstOrDefault(k => k.word == w) ?? terminalNodes.allKeywords.FirstOrDefault(k => w.Length >= 3 && k.word.StartsWith(w));
        TerminalKeyword first = words.Count > 0 ? Find(words[0]) : null;
        if (first != null && first.isVerb && words.Count > 1)
        {
            TerminalKeyword noun = Find(string.Join(" ", words.Skip(1)));
            CompatibleNoun match = first.compatibleNouns.FirstOrDefault(c => c.noun == noun);
            if (match != null) return match.result;
        }
        return first?.specialKeywordResult ?? Unknown();
    }

    private static TerminalNode Unknown()
    {
        TerminalNode node = ScriptableObject.CreateInstance<TerminalNode>();
        node.displayText = "Unknown command.\n\n";
        return node;
    }

    /// <summary>Shows a node; a purchase node charges the amount asked for and orders the items.</summary>
    public void LoadNewNode(TerminalNode node)
    {
        if (node.buyItemIndex >= 0 && !node.isConfirmationNode)
        {
            int cost = node.itemCost * playerDefinedAmount;
            if (groupCredits < cost)
            {
                node = ScriptableObject.CreateInstance<TerminalNode>();
                node.displayText = $"Not enough credits: the order costs ${cost} and the balance is [playerCredits].\n\n";
            }
            else
            {
                groupCredits -= cost;
                for (int i = 0; i < playerDefinedAmount; i++) orderedItemsFromTerminal.Add(node.buyItemIndex);
                numberOfItemsInDropship += playerDefinedAmount;
            }
        }
        currentNode = node;
        screenText.text = TextPostProcess(node.displayText, node);
    }

    /// <summary>The player walks away from the terminal.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void QuitTerminal(bool syncTerminalInUse = true) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private string TextPostProcess(string modifiedDisplayText, TerminalNode node) => modifiedDisplayText
        .Replace("[variableAmount]", playerDefinedAmount.ToString())
        .Replace("[totalCost]", "$" + node.itemCost * playerDefinedAmount)
        .Replace("[playerCredits]", "$" + groupCredits)
        .Replace("[buyableItemsList]", string.Concat(buyableItemsList.Select(i => $"* {i.itemName}  //  Price: ${i.creditsWorth}\n")))
        .Replace("[unlockablesSelectionList]", "");

    [ServerRpc(RequireOwnership = false)]
    public void SyncGroupCreditsServerRpc(int newGroupCredits, int numItemsInShip)
    {
        groupCredits = newGroupCredits;
        numberOfItemsInDropship = numItemsInShip;
    }
}

namespace TMPro
{
    public class TMP_InputField : MonoBehaviour
    {
        public string text = "";
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong playerClientId;
        public bool isPlayerDead, isPlayerControlled = true, inTerminalMenu, isTypingChat, inSpecialInteractAnimation, disableMoveInput;
        public QuickMenuManager quickMenuManager;
        public Camera gameplayCamera;
        public SkinnedMeshRenderer thisPlayerModelArms;
        public GrabbableObject currentlyHeldObjectServer;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public float fallValue, fallValueUncapped;

        /// <summary>The look's pitch in degrees, down positive; the camera follows it each frame.</summary>
        public float cameraUp;

        private void Update()
        {
            if (gameplayCamera != null) gameplayCamera.transform.localEulerAngles = new Vector3(cameraUp, 0f, 0f);
        }

        public void ResetFallGravity() => fallValue = fallValueUncapped = 0f;

        public void SetItemInElevator(bool droppedInShipRoom, bool droppedInElevator, GrabbableObject gObject)
        {
            gObject.isInShipRoom = droppedInShipRoom;
            gObject.isInElevator = droppedInElevator;
        }
    }
}
