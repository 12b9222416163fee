/*
 * Keeps track of three ship purchases: the left roof gun, the right roof gun and the dog. Each one
 * is spawned, kept in sync across players and stored per save file. When StartOfRound starts, the
 * host destroys any leftover unspawned manager copies and spawns a fresh manager from the prefab.
 * On network spawn, that manager reads one boolean per kind from the current save and spawns every
 * saved piece that is enabled. Buy requests reach the host as server RPCs; the host checks them
 * again, deducts credits and spawns the piece. The owned flags can only be written by the server,
 * and a check once a second keeps them matching the objects that really exist.
 */
using System;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TalmeNix.Ship;

[HarmonyPatch(typeof(StartOfRound), "Start")]
static class SpawnManager
{
	private static void Postfix()
	{
		NetworkManager net = NetworkManager.Singleton;
		// Only the host spawns the manager; clients receive it through Netcode replication.
		if (net == null || !net.IsServer || Content.ManagerPrefab == null) return;

		// FindObjectsOfTypeAll also returns prefab assets and inactive objects, so the prefab
		// itself is skipped and any unspawned copy is treated as a leftover.
		foreach (TgmManager m in Resources.FindObjectsOfTypeAll<TgmManager>())
		{
			if (m == null || m.gameObject == Content.ManagerPrefab) continue;
			if (m.IsSpawned) continue;
			Plugin.Logger.LogInfo("[Manager] removing a manager left from an earlier lobby");
			// Clearing Instance here keeps the check below from keeping a destroyed object.
			if (TgmManager.Instance == m) TgmManager.Instance = null;
			UnityEngine.Object.Destroy(m.gameObject);
		}
		// An already spawned manager is kept, so if Start runs again no second manager is created.
		if (TgmManager.Instance != null && TgmManager.Instance.IsSpawned) return;
		TgmManager.Instance = null;
		GameObject obj = UnityEngine.Object.Instantiate(Content.ManagerPrefab);
		obj.hideFlags = HideFlags.None;
		SceneManager.MoveGameObjectToScene(obj, SceneManager.GetActiveScene());
		// The object is moved into the active scene before spawning; passing false means it is not
		// destroyed with that scene.
		obj.GetComponent<NetworkObject>().Spawn(false);
	}
}

[HarmonyPatch(typeof(StartOfRound), "ResetShip")]
static class ShipReset
{
	private static void Postfix()
	{
		if (TgmManager.Instance != null)
			TgmManager.Instance.ResetAll();
	}
}

public class TgmManager : NetworkBehaviour
{
	/// <summary>
	/// Set on every peer in OnNetworkSpawn and cleared again on despawn.
	/// </summary>
	public static TgmManager Instance;

	/// <summary>
	/// Kind numbers index Names, Keys and the owned flags; only 0 and 1 index hmgs.
	/// </summary>
	public const int HmgLeftKind = 0;
	public const int HmgRightKind = 1;
	public const int DogKind = 2;

	public static readonly string[] Names = { "HMG Left", "HMG Right", "RoboDog" };
	private static readonly string[] Keys = { "TGM_HmgLeft", "TGM_HmgRight", "TGM_RoboDog" };

	/// <summary>
	/// Readable on clients, so the terminal can show ownership there without calling the host.
	/// </summary>
	public readonly NetworkVariable<bool> HasLeft = new NetworkVariable<bool>(
		false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
	public readonly NetworkVariable<bool> HasRight = new NetworkVariable<bool>(
		false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
	public readonly NetworkVariable<bool> HasDog = new NetworkVariable<bool>(
		false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

	/// <summary>
	/// These references are filled only on the host, by Spawn.
	/// </summary>
	private readonly ShipHmg[] hmgs = new ShipHmg[2];
	private RoboDog dog;
	private float nextCheck;

	private static void Log(string message)
	{
		if (Plugin.Cfg.DebugLogging.Value)
			Plugin.Logger.LogInfo("[Manager] " + message);
	}

	private static string SaveFile
	{
		get { return GameNetworkManager.Instance.currentSaveFileName; }
	}

	public static bool EnabledKind(int kind)
	{
		// Every kind other than DogKind counts as a gun side, so both sides share one toggle and
		// one price.
		if (kind != DogKind) return Plugin.Cfg.ShipHMG.Enabled.Value;
		return Plugin.Cfg.RobotDog.Enabled.Value;
	}

	public static int Price(int kind)
	{
		if (kind != DogKind) return Plugin.Cfg.ShipHMG.PricePerSide.Value;
		return Plugin.Cfg.RobotDog.Price.Value;
	}

	public bool Owned(int kind)
	{
		switch (kind)
		{
			case HmgRightKind: return HasRight.Value;
			case HmgLeftKind: return HasLeft.Value;
			// Any kind other than 0 or 1 falls through to the dog flag.
			default: return HasDog.Value;
		}
	}

	private void SetOwned(int kind, bool value)
	{
		if (kind == HmgLeftKind)
		{
			HasLeft.Value = value;
			return;
		}
		if (kind == HmgRightKind)
		{
			HasRight.Value = value;
			return;
		}
		HasDog.Value = value;
	}

	private bool Exists(int kind)
	{
		NetworkBehaviour inst = kind == DogKind ? dog : hmgs[kind];
		// A piece exists only while it is referenced and its NetworkObject is spawned.
		return inst != null && inst.NetworkObject != null && inst.NetworkObject.IsSpawned;
	}

	// Once a second the host brings the owned flags in line with what actually exists.
	private void Update()
	{
		// For example, if the dog is despawned elsewhere, Exists returns false while HasDog is
		// still true, so the flag is set false and the stale reference is dropped.
		if (!IsSpawned || !IsServer || Time.time < nextCheck) return;
		nextCheck = Time.time + 1f;
		for (int kind = 0; kind < 3; kind++)
		{
			bool exists = Exists(kind);
			if (Owned(kind) != exists)
			{
				Log(string.Format("HOST {0}: owned {1} but exists {2}: corrected", Names[kind], Owned(kind), exists));
				SetOwned(kind, exists);
			}
			if (!exists)
			{
				if (kind == DogKind) dog = null;
				else hmgs[kind] = null;
			}
		}
	}

	/// <summary>
	/// Saves Exists rather than the flags. A piece that is gone but not yet corrected is therefore
	/// saved as absent. Errors are logged so the game's own save still finishes.
	/// </summary>
	private void WriteSave()
	{
		if (!IsServer || !IsSpawned) return;
		try
		{
			for (int kind = 0; kind < 3; kind++)
				ES3.Save<bool>(Keys[kind], Exists(kind), SaveFile);
			Log(string.Format("saved to {0}: HMG left {1}, HMG right {2}, RoboDog {3}",
				SaveFile, Exists(HmgLeftKind), Exists(HmgRightKind), Exists(DogKind)));
		}
		catch (Exception e)
		{
			Plugin.Logger.LogWarning("Could not write the ship purchases to the save: " + e.Message);
		}
	}

	public override void OnNetworkSpawn()
	{
		base.OnNetworkSpawn();
		Instance = this;
		Log(string.Format("spawned (host {0}), save file {1}", IsServer, SaveFile));
		// Instance is set on every peer, but restoring happens on the host only.
		if (!IsServer) return;
		for (int kind = 0; kind < 3; kind++)
		{
			bool saved = false;
			try
			{
				// An unreadable key leaves saved false. A kind disabled in config is not restored,
				// so the next save stores it as absent.
				saved = ES3.Load<bool>(Keys[kind], SaveFile, false);
			}
			catch
			{
			}
			if (saved && EnabledKind(kind))
			{
				Log("save has " + Names[kind] + ": restoring");
				Spawn(kind);
			}
		}
	}

	public override void OnNetworkDespawn()
	{
		if (Instance == this) Instance = null;
		base.OnNetworkDespawn();
	}

	[ServerRpc(RequireOwnership = false)]
	public void BuyServerRpc(int kind, int playerId)
	{
		Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
		if (kind < 0 || kind > DogKind || terminal == null) return;
		int price = Price(kind);
		if (!EnabledKind(kind) || Owned(kind) || terminal.groupCredits < price)
		{
			Log(string.Format("HOST buy {0} by player {1} refused (enabled {2}, owned {3}, credits {4}, price {5})",
				Names[kind], playerId, EnabledKind(kind), Owned(kind), terminal.groupCredits, price));
			return;
		}
		terminal.groupCredits -= price;
		// Sends the new balance to all clients through the game's own credit RPC.
		terminal.SyncGroupCreditsServerRpc(terminal.groupCredits, terminal.numberOfItemsInDropship);
		Log(string.Format("HOST buy {0} by player {1} for ${2}; credits now {3}",
			Names[kind], playerId, price, terminal.groupCredits));
		Spawn(kind);
	}

	public void Spawn(int kind)
	{
		// Each branch returns early if the piece already exists or its prefab is missing. The
		// owned flag is set only after a real spawn.
		if (!IsServer) return;
		StartOfRound round = StartOfRound.Instance;
		if (kind == DogKind)
		{
			if (Exists(DogKind) || Content.DogPrefab == null) return;
			Transform ship = round.elevatorTransform;
			// The dog's position is 30% of the way from the middle of the ship toward the door. A
			// ray cast from 1.2 units up over 4 units snaps it to the floor; on a miss, the
			// interpolated point is kept.
			Vector3 pos = Vector3.Lerp(round.middleOfShipNode.position, round.shipDoorNode.position, 0.3f);
			if (Physics.Raycast(pos + Vector3.up * 1.2f, Vector3.down, out RaycastHit hit, 4f,
				round.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
				pos = hit.point;
			GameObject obj = UnityEngine.Object.Instantiate(Content.DogPrefab, pos, ship.rotation);
			dog = obj.GetComponent<RoboDog>();
			// The dock is stored in ship-local space. Like the gun fields below, it is set before
			// Spawn so the values go out with the spawn.
			dog.DockLocal.Value = ship.InverseTransformPoint(pos);
			dog.DockYaw.Value = 0f;
			dog.Docked.Value = true;
			obj.GetComponent<NetworkObject>().Spawn(false);
			Log(string.Format("HOST RoboDog spawned in the ship at {0} (ship local {1})", pos, dog.DockLocal.Value));
		}
		else
		{
			if (Exists(kind) || Content.HmgPrefab == null) return;
			ShipHmg.Mount(kind == HmgRightKind, out Vector3 localPos, out Quaternion localRot);
			GameObject obj = UnityEngine.Object.Instantiate(Content.HmgPrefab,
				round.elevatorTransform.TransformPoint(localPos), round.elevatorTransform.rotation * localRot);
			ShipHmg hmg = obj.GetComponent<ShipHmg>();
			hmg.Right.Value = kind == HmgRightKind;
			hmg.LocalPos.Value = localPos;
			hmg.LocalRot.Value = localRot;
			obj.GetComponent<NetworkObject>().Spawn(false);
			hmgs[kind] = hmg;
			Log(string.Format("HOST {0} mounted at ship local {1}", Names[kind], localPos));
		}
		SetOwned(kind, true);
	}

	/// <summary>
	/// Applies the current Mount pose to the guns this host holds references to, without respawning
	/// them.
	/// </summary>
	public void Remount()
	{
		for (int kind = 0; kind < 2; kind++)
		{
			ShipHmg hmg = hmgs[kind];
			if (hmg == null) continue;
			ShipHmg.Mount(kind == HmgRightKind, out Vector3 localPos, out Quaternion localRot);
			hmg.LocalPos.Value = localPos;
			hmg.LocalRot.Value = localRot;
			Log(string.Format("HOST {0} re-mounted at ship local {1}", Names[kind], localPos));
		}
	}

	[ServerRpc(RequireOwnership = false)]
	public void RecallDogServerRpc()
	{
		// Does nothing when the host holds no dog reference.
		if (dog != null) dog.Recall();
	}

	public void DogGone()
	{
		dog = null;
		// The reference is cleared on any peer, but only the host can write the flag.
		if (IsServer) SetOwned(DogKind, false);
	}

	/// <summary>
	/// Despawn(true) also destroys the objects. Every flag is cleared even if nothing was spawned.
	/// </summary>
	public void ResetAll()
	{
		if (!IsServer) return;
		Log("HOST ship reset: removing HMGs and RoboDog");
		for (int kind = 0; kind < 2; kind++)
		{
			if (hmgs[kind] != null && hmgs[kind].NetworkObject.IsSpawned)
				hmgs[kind].NetworkObject.Despawn(true);
			hmgs[kind] = null;
			SetOwned(kind, false);
		}
		if (dog != null && dog.NetworkObject.IsSpawned)
			dog.NetworkObject.Despawn(true);
		dog = null;
		SetOwned(DogKind, false);
	}

	[HarmonyPatch(typeof(GameNetworkManager), "SaveGame")]
	private static class OnSave
	{
		/// <summary>
		/// Runs after the game saves, so the purchases go into the same save file.
		/// </summary>
		private static void Postfix()
		{
			if (Instance != null)
				Instance.WriteSave();
		}
	}
}
