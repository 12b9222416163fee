/*
 * Helpers for look-at prompts. One checks whether the local player is aiming at a point; others
 * let one caller at a time own the HUD control tips. There are also small transform helpers for
 * turning a part and finding a child by name suffix.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace TalmeNix.Ship;

public static class LookUi
{
	/// <summary>
	/// The current tip owner and its joined lines. Show uses them to skip redrawing unchanged tips;
	/// Hide acts only for the current owner.
	/// </summary>
	private static object owner;
	private static string shown = "";

	public static PlayerControllerB Me
	{
		get
		{
			if (GameNetworkManager.Instance == null) return null;
			return GameNetworkManager.Instance.localPlayerController;
		}
	}

	public static bool Busy(PlayerControllerB player)
	{
		return player.isPlayerDead || !player.isPlayerControlled || player.inTerminalMenu || player.isTypingChat ||
			player.inSpecialInteractAnimation ||
			(player.quickMenuManager != null && player.quickMenuManager.isMenuOpen);
	}

	public static bool LookingAt(Vector3 center, float maxDist, float radius)
	{
		PlayerControllerB me = Me;
		if (me == null || me.gameplayCamera == null || Busy(me)) return false;
		Transform cam = me.gameplayCamera.transform;
		Vector3 toCenter = center - cam.position;
		float dist = toCenter.magnitude;
		if (dist > maxDist) return false;
		if (dist < radius) return true;
		// The allowed angle is the angular radius, clamped between 7 and 40 degrees. For radius 1
		// at distance 5 it is atan(0.2), about 11.3 degrees; at distance 20 it would be 2.9
		// degrees, so it is raised to 7.
		return Vector3.Angle(cam.forward, toCenter) < Mathf.Clamp(Mathf.Atan2(radius, dist) * Mathf.Rad2Deg, 7f, 40f);
	}

	public static void Show(object who, params string[] lines)
	{
		if (HUDManager.Instance == null) return;
		string joined = string.Join("|", lines);
		if (owner == who && shown == joined) return;
		owner = who;
		shown = joined;
		HUDManager.Instance.ClearControlTips();
		HUDManager.Instance.ChangeControlTipMultiple(lines, false, null);
	}

	public static void Hide(object who)
	{
		if (owner != who) return;
		owner = null;
		shown = "";
		PlayerControllerB me = Me;
		if (HUDManager.Instance == null || me == null) return;
		HUDManager.Instance.ClearControlTips();
		// After clearing, restores the tips of the held item that the cleared tips had replaced.
		if (me.currentlyHeldObjectServer != null && !me.isPlayerDead)
			me.currentlyHeldObjectServer.SetControlTipsForItem();
	}

	public static void Turn(Transform t, Quaternion rest, Vector3 parentAxis, float degrees)
	{
		if (t != null)
			t.localRotation = Quaternion.AngleAxis(degrees, parentAxis) * rest;
	}

	public static Transform Find(Transform root, string suffix)
	{
		// The result includes root itself and inactive children, and the first name ending in the
		// suffix wins.
		foreach (Transform child in root.GetComponentsInChildren<Transform>(true))
		{
			if (child.name.EndsWith(suffix)) return child;
		}
		return null;
	}
}
