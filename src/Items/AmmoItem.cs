/*
 * Implements a pickup ammunition clip whose remaining round count lives in a server-written
 * network variable, where -1 means not yet set. A client that spends rounds adds them to a local
 * unconfirmed tally and asks the server to subtract them. When the synced value falls, the tally
 * shrinks by the same amount, so the shown count stays right during the round trip. Save data that
 * arrives before spawn is held and applied by the server at spawn.
 */
using Unity.Netcode;
using UnityEngine;

namespace TalmeNix.Items
{
    // ================================================================
    // The actual pickup clip.
    //
    // Count is a NetworkVariable so every client sees the same number;
    // it is also written to the item's save data.
    // ================================================================
    public class AmmoItem : GrabbableObject
    {
        /// <summary>
        /// Starts at -1 so spawn and RoundsLeft can tell an unset clip from an empty one; only the
        /// server may write it.
        /// </summary>
        public readonly NetworkVariable<int> Rounds = new(-1, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        /// <summary>
        /// Holds loaded save data until the server can write Rounds; -1 means nothing was loaded.
        /// </summary>
        private int pendingLoad = -1;

        /// <summary>
        /// Local-only deduction ahead of ServerRpc arrival.
        /// </summary>
        private int unconfirmed;

        public int gunIndex;
        private Collider scanCollider;
        private bool scanLooked;

        /// <summary>
        /// Example: Rounds 10 with 3 unconfirmed gives 7; an unset clip uses the configured
        /// per-pickup amount instead; the result never drops below 0.
        /// </summary>
        public int RoundsLeft =>
            Mathf.Max(0, (Rounds.Value < 0
                ? Plugin.Cfg.Guns[gunIndex].AmmoPerPickup.Value
                : Rounds.Value) - unconfirmed);

        // ------------------------------------------------------------
        // Lifecycle
        // ------------------------------------------------------------
        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            Content.SetUpAudio(GetComponent<AudioSource>(), 15f);
            if (IsServer)
            {
                // A loaded save value wins over the default, and the default is only written while
                // Rounds is still unset.
                if (pendingLoad >= 0) Rounds.Value = pendingLoad;
                else if (Rounds.Value < 0)
                    Rounds.Value = Plugin.Cfg.Guns[gunIndex].AmmoPerPickup.Value;
            }
            // Example: unconfirmed 3 and Rounds going from 10 to 7 clears the tally to 0, so the
            // deduction is not counted twice.
            Rounds.OnValueChanged += (was, now) => { if (now < was) unconfirmed = Mathf.Max(0, unconfirmed - (was - now)); };
        }

        // ------------------------------------------------------------
        // Reading the clip
        // ------------------------------------------------------------
        public override void Update()
        {
            base.Update();
            // scanCollider and scanLooked are passed by reference so their state persists between
            // frames.
            Content.ScanOnlyWhenLoose(this, ref scanCollider, ref scanLooked);
        }

        // ------------------------------------------------------------
        // Drawing
        // ------------------------------------------------------------
        /// <summary>
        /// Local-only immediate deduction. Network value catches up via ServerRpc.
        /// </summary>
        public void TakeRounds(int n)
        {
            // Raising the tally first lowers RoundsLeft at once, before the server answers.
            unconfirmed += n;
            TakeRoundsServerRpc(n);

            // Refreshes the on-screen count from the lowered RoundsLeft.
            SetControlTipsForItem();
        }

        /// <summary>
        /// Ownership is not required, so any client, not only the item's owner, can spend rounds.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void TakeRoundsServerRpc(int n)
        {
            // Clamped, so taking 5 from 2 leaves 0 rather than a negative count.
            Rounds.Value = Mathf.Max(0, Rounds.Value - n);
            if (Plugin.Cfg.DebugLogging.Value)
                Plugin.Logger.LogInfo($"[{Plugin.Cfg.Guns[gunIndex].Name}Ammo#{NetworkObjectId}] HOST took {n}, {Rounds.Value} left");
        }

        // ------------------------------------------------------------
        // Save the state of the ammo when pulling in and out
        // ------------------------------------------------------------
        public override int GetItemDataToSave() => Mathf.Max(0, Rounds.Value);

        /// <summary>
        /// Takes the saved count as the new value.
        /// </summary>
        public override void LoadItemSaveData(int saveData)
        {
            base.LoadItemSaveData(saveData);
            pendingLoad = saveData;
            // If the item is already spawned, the spawn hook has already run, so the server must
            // write the value here.
            if (IsSpawned && IsServer) Rounds.Value = saveData;
        }
        // ------------------------------------------------------------
        // UI Stuff
        // ------------------------------------------------------------
        public override void SetControlTipsForItem()
        {
            // Only the local player holding the clip gets these tips.
            if (playerHeldBy == null || playerHeldBy != GameNetworkManager.Instance?.localPlayerController || HUDManager.Instance == null) return;
            HUDManager.Instance.ChangeControlTipMultiple(
                new[] { $"Rounds : {RoundsLeft}", $"For the {Plugin.Cfg.Guns[gunIndex].DisplayName}" },
                true, itemProperties);
        }
    }
}
