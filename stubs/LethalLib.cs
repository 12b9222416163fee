/*
 * STAND-IN for the LethalLib modding library (LethalLib.Modules), which no registry serves. Like the
 * library, it keeps the items and network prefabs that mods register and hands them to the game
 * with Harmony: before StartOfRound.Awake every registered item joins the game's item list, and after
 * Terminal.Awake each shop item joins the store's buyableItemsList with a "buy" page (CONFIRM or
 * DENY), a purchase node and an "info" page, under a noun keyword of its lowercased name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace LethalLib.Modules
{
    public static class Items
    {
        private static readonly List<(Item item, TerminalNode info, int price)> Shop = new();
        private static readonly List<Item> Plain = new();

        static Items()
        {
            var harmony = new Harmony("evaisa.lethallib");
            harmony.Patch(AccessTools.Method(typeof(StartOfRound), "Awake"), prefix: new HarmonyMethod(typeof(Items), nameof(AddToItemList)));
            harmony.Patch(AccessTools.Method(typeof(Terminal), "Awake"), postfix: new HarmonyMethod(typeof(Items), nameof(AddToStore)));
        }

        /// <summary>
        /// The buyNode1 and buyNode2 arguments are ignored, and AddToStore always builds its own
        /// buy page and purchase node, whereas LethalLib uses the nodes it is given and builds one
        /// only where the argument is null.
        /// </summary>
        public static void RegisterShopItem(Item item, TerminalNode buyNode1 = null, TerminalNode buyNode2 = null, TerminalNode itemInfo = null, int price = -1)
        {
            if (price >= 0) item.creditsWorth = price;
            Shop.Add((item, itemInfo, item.creditsWorth));
        }

        public static void RegisterItem(Item item) => Plain.Add(item);

        private static void AddToItemList(StartOfRound __instance)
        {
            foreach (Item item in Plain.Concat(Shop.Select(s => s.item)))
                if (!__instance.allItemsList.itemsList.Contains(item)) __instance.allItemsList.itemsList.Add(item);
        }

        private static void AddToStore(Terminal __instance)
        {
            List<TerminalKeyword> keywords = __instance.terminalNodes.allKeywords.ToList();
            TerminalKeyword Word(string word, bool verb)
            {
                TerminalKeyword k = keywords.FirstOrDefault(w => w.word == word);
                if (k == null)
                {
                    k = ScriptableObject.CreateInstance<TerminalKeyword>();
                    k.word = word;
                    k.isVerb = verb;
                    keywords.Add(k);
                }
                return k;
            }
            TerminalKeyword buy = Word("buy", true), info = Word("info", true), confirm = Word("confirm", false), deny = Word("deny", false);
            foreach (var (item, infoNode, price) in Shop)
            {
                if (Array.IndexOf(__instance.buyableItemsList, item) >= 0) continue;
                int index = __instance.buyableItemsList.Length;
                __instance.buyableItemsList = __instance.buyableItemsList.Append(item).ToArray();
                TerminalKeyword noun = Word(item.itemName.ToLowerInvariant(), false);
                TerminalNode ordered = Node($"Ordered [variableAmount] {item.itemName}. Your new balance is [playerCredits].\n\nThe order is delivered to the ship.\n\n", index, price);
                TerminalNode cancelled = Node("Cancelled order.\n\n", -1, 0);
                TerminalNode page = Node($"You have requested to order {item.itemName}. Amount: [variableAmount].\nTotal cost of items: [totalCost].\n\nPlease CONFIRM or DENY.\n\n", index, price);
                page.isConfirmationNode = true;
                page.overrideOptions = true;
                page.terminalOptions = new[] { new CompatibleNoun { noun = confirm, result = ordered }, new CompatibleNoun { noun = deny, result = cancelled } };
                buy.compatibleNouns = buy.compatibleNouns.Append(new CompatibleNoun { noun = noun, result = page }).ToArray();
                if (infoNode != null)
                    info.compatibleNouns = info.compatibleNouns.Append(new CompatibleNoun { noun = noun, result = infoNode }).ToArray();
            }
            __instance.terminalNodes.allKeywords = keywords.ToArray();
        }

        private static TerminalNode Node(string text, int buyItemIndex, int cost)
        {
            TerminalNode node = ScriptableObject.CreateInstance<TerminalNode>();
            node.displayText = text;
            node.clearPreviousText = true;
            node.buyItemIndex = buyItemIndex;
            node.itemCost = cost;
            return node;
        }
    }

    public static class NetworkPrefabs
    {
        private static readonly List<GameObject> Registered = new();

        /// <summary>
        /// Nothing in this stub reads the list, so a registered prefab reaches no NetworkManager,
        /// whereas LethalLib adds each registered prefab to the network manager's prefab list when
        /// the game's network manager starts.
        /// </summary>
        public static void RegisterNetworkPrefab(GameObject prefab)
        {
            if (!Registered.Contains(prefab)) Registered.Add(prefab);
        }

        /// <summary>An empty prefab with a NetworkObject, registered, for a mod to add its behaviours to.</summary>
        public static GameObject CreateNetworkPrefab(string name)
        {
            GameObject prefab = GameObject.Prefab(name);
            prefab.hideFlags = HideFlags.HideAndDontSave;
            prefab.AddComponent<NetworkObject>();
            RegisterNetworkPrefab(prefab);
            return prefab;
        }
    }
}
