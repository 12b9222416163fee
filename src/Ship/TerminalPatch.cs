/*
 * Runs before the game parses terminal input. Shorthand orders for guns and ammo are first mapped
 * to the store's own buy page. A typed ship-piece name either shows a status reply or sets pending
 * and asks for confirmation. The next input that starts with "c" sends the buy request to the
 * host, and one that starts with "d" cancels. A second hook adds the ship pieces to the store page
 * text. pending is static, so the confirmation state carries from one input to the next, and a
 * third hook drops it when the player leaves the terminal.
 */
using System;
using System.Text;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace TalmeNix.Ship;

[HarmonyPatch(typeof(Terminal))]
internal static class TerminalPatch
{
	// The ship piece waiting for CONFIRM or DENY, or -1.
	private static int pending = -1;

	private static TerminalNode Node(string text)
	{
		// A fresh node is built for each reply and clears the previous screen text.
		TerminalNode node = ScriptableObject.CreateInstance<TerminalNode>();
		node.name = "TGMNode";
		node.displayText = text;
		node.clearPreviousText = true;
		node.maxCharactersToType = 25;
		return node;
	}

	// 0/1/2 for a ship piece, 99 for the HMG overview, -1 for anything else.
	private static int Match(string s)
	{
		// Spaces are removed before a leading "buy" is stripped. "buy robo" gives "robo", which
		// "robodog" starts with at length 4, so it returns 2; "rob" returns -1. "hmg l" gives
		// "hmgl", which returns 0.
		s = s.Replace(" ", "");
		if (s.StartsWith("buy")) s = s.Substring(3);
		if (s.Length < 3) return -1;
		if ("robodog".StartsWith(s) && s.Length >= 4) return TgmManager.DogKind;
		if (s == "hmgleft" || s == "lefthmg" || s == "hmgl") return TgmManager.HmgLeftKind;
		if (s == "hmgright" || s == "righthmg" || s == "hmgr") return TgmManager.HmgRightKind;
		if (s == "hmg") return 99;
		return -1;
	}

	[HarmonyPatch("ParsePlayerSentence")]
	[HarmonyPrefix]
	private static bool Parse(Terminal __instance, ref TerminalNode __result)
	{
		try
		{
			if (__instance.screenText == null) return true;
			string text = __instance.screenText.text;
			// Takes the last textAdded characters of the screen text, with the start index
			// clamped, then lowercases and trims them.
			string typed = text.Substring(Mathf.Clamp(text.Length - __instance.textAdded, 0, text.Length)).ToLowerInvariant().Trim();

			// Shorthand is skipped while a confirmation is pending or while the current node
			// overrides options.
			if (pending < 0 && (__instance.currentNode == null || !__instance.currentNode.overrideOptions))
			{
				TerminalNode order = GunOrder(__instance, typed);
				if (order != null)
				{
					__result = order;
					return false;
				}
			}

			TgmManager mgr = TgmManager.Instance;
			if (mgr == null) return true;

			if (pending >= 0)
			{
				int waiting = pending;
				// Any reply ends the pending order. Input that is neither confirm nor deny falls
				// through to normal matching.
				pending = -1;
				if (typed.StartsWith("c"))
				{
					__result = Confirm(mgr, __instance, waiting);
					return false;
				}
				if (typed.StartsWith("d"))
				{
					__result = Node("Cancelled order.\n\n");
					return false;
				}
			}

			int kind = Match(typed);
			// Returning true lets the game's own parser handle the input.
			if (kind < 0) return true;
			if (kind == 99)
			{
				__result = Node(string.Format("SHIP HEAVY MACHINE GUNS\n\nOne on each side of the ship roof, ${0} each.\nUnlimited ammo, overheats.\n\nType HMG LEFT or HMG RIGHT.\n\n", Plugin.Cfg.ShipHMG.PricePerSide.Value));
				return false;
			}

			string name = TgmManager.Names[kind];
			int price = TgmManager.Price(kind);
			if (!TgmManager.EnabledKind(kind))
			{
				__result = Node(name + " is disabled in this lobby.\n\n");
				return false;
			}
			if (mgr.Owned(kind))
			{
				if (kind == TgmManager.DogKind)
				{
					// If the dog is already owned, typing its name again recalls it when it is not
					// docked.
					RoboDog dog = UnityEngine.Object.FindObjectOfType<RoboDog>();
					if (dog != null && !dog.Docked.Value)
					{
						mgr.RecallDogServerRpc();
						__result = Node("RoboDog recalled.\nIt is coming back to the ship and will stay there.\nLook at it and press C to send it out again.\n\n");
					}
					else
					{
						__result = Node("Your RoboDog is aboard.\nIt starts collecting scrap when the ship lands.\nType ROBODOG while it is out to call it back.\n\n");
					}
				}
				else
				{
					__result = Node(name + " is already installed.\n\n");
				}
				return false;
			}
			// This check uses the local credit value; the host checks again in BuyServerRpc.
			if (__instance.groupCredits < price)
			{
				__result = Node(string.Format("You could not afford the {0}.\nIt costs ${1}; your balance is ${2}.\n\n", name, price, __instance.groupCredits));
				return false;
			}
			pending = kind;
			__result = Node(string.Format("You have requested to order the {0}.\nTotal cost: ${1}.\n\nPlease CONFIRM or DENY.\n\n", name, price));
			return false;
		}
		catch (Exception e)
		{
			Plugin.Logger.LogError("Terminal patch: " + e);
			// Any error falls back to the game's parser.
			return true;
		}
	}

	// Shorthand orders for the mod's guns and ammo, answered with the store's own buy page.
	private static TerminalNode GunOrder(Terminal term, string s)
	{
		// Finds the item's index in the store list, then the "buy" keyword noun whose result node
		// has that index. It sets the amount and returns that node, so the game's own confirmation
		// handles the purchase.
		if (!StoreNames.Read(s, out int gun, out bool ammo, out int amount)) return null;
		TalmeNix.Configuration.GunConfig cfg = Plugin.Cfg.Guns[gun];
		Item item = ammo ? Content.AmmoItems[gun] : Content.GunItems[gun];
		if (item == null || !cfg.Enabled.Value || term.buyableItemsList == null || term.terminalNodes == null) return null;

		int index = Array.IndexOf(term.buyableItemsList, item);
		if (index < 0)
		{
			Plugin.Logger.LogWarning("Terminal: '" + s + "' means " + item.itemName + ", but it is not in the store list");
			return null;
		}
		foreach (TerminalKeyword keyword in term.terminalNodes.allKeywords)
		{
			if (keyword == null || keyword.word != "buy" || keyword.compatibleNouns == null) continue;
			foreach (CompatibleNoun noun in keyword.compatibleNouns)
			{
				if (noun == null || noun.result == null || noun.result.buyItemIndex != index) continue;
				term.playerDefinedAmount = amount;
				Plugin.Logger.LogInfo(string.Format("Terminal: '{0}' = {1} x {2} (store item {3})", s, amount, item.itemName, index));
				return noun.result;
			}
		}
		Plugin.Logger.LogWarning(string.Format("Terminal: '{0}' means {1} (store item {2}), but no buy page was found for it", s, item.itemName, index));
		return null;
	}

	private static TerminalNode Confirm(TgmManager mgr, Terminal term, int kind)
	{
		string name = TgmManager.Names[kind];
		int price = TgmManager.Price(kind);
		// Rechecks ownership and credits. The reply is written without waiting for the host, which
		// can still refuse the order.
		if (mgr.Owned(kind) || term.groupCredits < price)
			return Node("The " + name + " could not be ordered.\n\n");
		PlayerControllerB me = LookUi.Me;
		mgr.BuyServerRpc(kind, me != null ? (int)me.playerClientId : -1);
		return Node(kind == TgmManager.DogKind
			? string.Format("Ordered the RoboDog for ${0}.\nIt is in the ship and collects scrap by itself when landed.\nType ROBODOG to call it back. Look at it and press C to sit.\n\n", price)
			: string.Format("Ordered the {0} for ${1}.\nIt is mounted on the ship roof.\n\n", name, price));
	}

	// An order left unconfirmed at the terminal is cancelled, so a later input that starts with "c"
	// does not buy it.
	[HarmonyPatch("QuitTerminal")]
	[HarmonyPostfix]
	private static void Quit() => pending = -1;

	[HarmonyPatch("TextPostProcess")]
	[HarmonyPrefix]
	private static void StorePre(string modifiedDisplayText, out bool __state)
	{
		// By the time the postfix runs, the placeholder is gone from the text, so whether the page
		// had it is passed in __state.
		__state = modifiedDisplayText != null && modifiedDisplayText.Contains("[unlockablesSelectionList]");
	}

	// Lists the ship pieces under the store page.
	[HarmonyPatch("TextPostProcess")]
	[HarmonyPostfix]
	private static void StorePost(ref string __result, bool __state)
	{
		// Trailing whitespace is trimmed, and only enabled pieces are listed.
		if (!__state || __result == null) return;
		StringBuilder sb = new StringBuilder(__result.TrimEnd());
		sb.Append("\n\nDALREZA GUN MOD\n");
		if (Plugin.Cfg.RobotDog.Enabled.Value)
			sb.Append(string.Format("* RoboDog    //    ${0}\n", Plugin.Cfg.RobotDog.Price.Value));
		if (Plugin.Cfg.ShipHMG.Enabled.Value)
			sb.Append(string.Format("* HMG Left    //    ${0}\n* HMG Right    //    ${1}\n", Plugin.Cfg.ShipHMG.PricePerSide.Value, Plugin.Cfg.ShipHMG.PricePerSide.Value));
		sb.Append("\n");
		__result = sb.ToString();
	}
}
