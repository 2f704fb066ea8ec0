/*
 * Lets a gramophone hold a vinyl disc item that players insert and take back. HandleInteract runs
 * on the interacting client: it only sets a lock and sends a server RPC on the disc.
 * ApplyDiscVisualAndAudio and ClearDiscVisualAndAudio apply the result by swapping the
 * AnimatedObjectTrigger's clip, clearing the lock, and then either seating the disc or handing it
 * to the requester's inventory or the ship floor. Every frame, Update rewrites the hover tip and
 * reads the +/- keys through reflection into the Input System. Those keys change a static volume
 * multiplier saved in PlayerPrefs, which LateUpdate applies on top of the captured base volume
 * while a disc is slotted.
 */
using GameNetcodeStuff;
using System;
using System.Reflection;
using Unity.Netcode;
using UnityEngine;

namespace JoJoScrap
{
    // Helper script on the gramophone object that lets players insert and take back vinyl discs
    public class RecordPlayerDiscSlot : MonoBehaviour
    {
        /// <summary>
        /// Found on a parent in Awake and passed to both RPCs as the record player reference;
        /// HandleInteract does nothing while it is null.
        /// </summary>
        private NetworkObject parentNetObj;
        private InteractTrigger interactTrigger;
        private AnimatedObjectTrigger animTrigger;
        /// <summary>
        /// The trigger's clip as of Awake, put back by ClearDiscVisualAndAudio after an eject.
        /// </summary>
        private AudioClip defaultGramophoneClip;
        private string defaultHoverTip = "Play record: [E]";
        /// <summary>
        /// Base volume read once from the audio source; the multiplier is always applied to this
        /// base, so a 1.0 base at 0.55 plays at 0.55 and repeated writes never compound.
        /// </summary>
        private float defaultAudioVolume = 1.0f;
        private bool hasCapturedDefaultVolume;
        /// <summary>
        /// Non-null means a disc is inserted; this drives the hover text, the volume keys and the
        /// LateUpdate volume write.
        /// </summary>
        private VinylDisc slottedDisc;
        /// <summary>
        /// Public statics written outside this class; starting at -999 keeps the grab guard in
        /// HandleInteract from blocking the first interact.
        /// </summary>
        public static int LastGrabFrame = -999;
        public static float LastGrabTime = -999f;

        /// <summary>
        /// Set when an RPC is sent and cleared only by ApplyDiscVisualAndAudio or
        /// ClearDiscVisualAndAudio, so repeat presses are ignored while a request is pending.
        /// </summary>
        private bool interactionLocked;
        private float lastInteractTime;

        private const string VolumePrefKey = "JoJoScrap_DiscVolumeMultiplier";
        private const float DefaultDiscVolumeMultiplier = 0.55f; // 55% of original volume
        private const float VolumeStep = 0.05f;
        private const float MinVolumeMultiplier = 0.05f;
        private const float MaxVolumeMultiplier = 1.5f;

        /// <summary>
        /// A value of -1 marks the multiplier as not yet loaded from PlayerPrefs; being static, it
        /// is shared by every record player.
        /// </summary>
        private static float customDiscVolumeMultiplier = -1f;

        /// <summary>
        /// Private method looked up by name; if it is not found this stays null and
        /// EquipDiscIntoSlot sets the player fields directly.
        /// </summary>
        private static readonly MethodInfo SwitchToItemSlotMethod =
            typeof(PlayerControllerB).GetMethod("SwitchToItemSlot", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// The Input System is reached only through reflection, so a missing assembly or property
        /// leaves these null and the volume keys simply do nothing.
        /// </summary>
        private static bool inputReflectionInitialized;
        private static PropertyInfo keyboardCurrentProp;
        private static PropertyInfo equalsKeyProp;
        private static PropertyInfo numpadPlusKeyProp;
        private static PropertyInfo minusKeyProp;
        private static PropertyInfo numpadMinusKeyProp;
        private static PropertyInfo wasPressedThisFrameProp;

        /// <summary>
        /// Cleared in every LateUpdate, so a value set during a frame lasts at most until the end
        /// of that frame.
        /// </summary>
        public static bool SuppressNativeGrabThisFrame = false;

        public bool HasDisc => slottedDisc != null;

        private static float GetVolumeMultiplier()
        {
            // Loaded lazily on first use and clamped to 0.05–1.5, so a stored out-of-range value
            // cannot escape the limits.
            if (customDiscVolumeMultiplier < 0f)
            {
                customDiscVolumeMultiplier = Mathf.Clamp(PlayerPrefs.GetFloat(VolumePrefKey, DefaultDiscVolumeMultiplier), MinVolumeMultiplier, MaxVolumeMultiplier);
            }
            return customDiscVolumeMultiplier;
        }

        private static void AdjustVolumeMultiplier(float delta)
        {
            // Rounding to hundredths stops float drift across steps: 0.55 + 0.05 gives about
            // 0.6000001, which becomes 60 after ×100 and rounding, then 0.60. At 1.5 a further
            // step stays at 1.5.
            float val = Mathf.Clamp(Mathf.Round((GetVolumeMultiplier() + delta) * 100f) / 100f, MinVolumeMultiplier, MaxVolumeMultiplier);
            customDiscVolumeMultiplier = val;
            PlayerPrefs.SetFloat(VolumePrefKey, val);
            // Writes the preference on every key press, so the value survives a restart.
            PlayerPrefs.Save();
        }

        private static void EnsureInputReflection()
        {
            if (inputReflectionInitialized)
            {
                return;
            }

            // Set before the lookup so that a failed or partial setup is not retried every frame.
            inputReflectionInitialized = true;
            try
            {
                // Returns null when the Input System assembly is not loaded; every property then
                // stays null.
                Type keyboardType = Type.GetType("UnityEngine.InputSystem.Keyboard, Unity.InputSystem");
                if (keyboardType == null)
                {
                    return;
                }

                keyboardCurrentProp = keyboardType.GetProperty("current", BindingFlags.Public | BindingFlags.Static);
                equalsKeyProp = keyboardType.GetProperty("equalsKey", BindingFlags.Public | BindingFlags.Instance);
                numpadPlusKeyProp = keyboardType.GetProperty("numpadPlusKey", BindingFlags.Public | BindingFlags.Instance);
                minusKeyProp = keyboardType.GetProperty("minusKey", BindingFlags.Public | BindingFlags.Instance);
                numpadMinusKeyProp = keyboardType.GetProperty("numpadMinusKey", BindingFlags.Public | BindingFlags.Instance);

                if (equalsKeyProp != null)
                {
                    // The pressed-this-frame property is taken from equalsKey's type and reused
                    // for all four keys, which assumes they share that control type.
                    wasPressedThisFrameProp = equalsKeyProp.PropertyType.GetProperty("wasPressedThisFrame", BindingFlags.Public | BindingFlags.Instance);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("InputSystem reflection setup skipped: " + ex.Message);
            }
        }

        private static bool WasKeyPressed(PropertyInfo keyProp)
        {
            EnsureInputReflection();
            if (keyboardCurrentProp == null || keyProp == null || wasPressedThisFrameProp == null)
            {
                return false;
            }

            object keyboard = keyboardCurrentProp.GetValue(null);
            if (keyboard == null)
            {
                return false;
            }

            object keyButton = keyProp.GetValue(keyboard);
            if (keyButton == null)
            {
                return false;
            }

            object wasPressed = wasPressedThisFrameProp.GetValue(keyButton);
            // Any non-bool result counts as not pressed.
            return wasPressed is bool b && b;
        }

        void Awake()
        {
            parentNetObj = GetComponentInParent<NetworkObject>();
            interactTrigger = GetComponentInChildren<InteractTrigger>(true);
            animTrigger = GetComponentInChildren<AnimatedObjectTrigger>(true);
            if (interactTrigger != null && !string.IsNullOrEmpty(interactTrigger.hoverTip))
            {
                defaultHoverTip = interactTrigger.hoverTip;
            }
            if (animTrigger != null)
            {
                defaultGramophoneClip = animTrigger.playWhileTrue;
                // The base volume is captured here, before any multiplier has been written to the
                // source.
                CaptureDefaultVolumeIfNeeded();
            }
        }

        private void CaptureDefaultVolumeIfNeeded()
        {
            if (!hasCapturedDefaultVolume && animTrigger != null && animTrigger.thisAudioSource != null)
            {
                defaultAudioVolume = animTrigger.thisAudioSource.volume;
                hasCapturedDefaultVolume = true;
            }
        }

        void Update()
        {
            if (interactTrigger == null || GameNetworkManager.Instance == null) return;
            var player = GameNetworkManager.Instance.localPlayerController;
            if (player == null) return;

            float dist = Vector3.Distance(player.transform.position, transform.position);
            // Volume keys are read only within 5 units and only while a disc is slotted or held.
            if (dist <= 5.0f && (slottedDisc != null || player.currentlyHeldObjectServer is VinylDisc))
            {
                bool volumeUp = WasKeyPressed(equalsKeyProp) || WasKeyPressed(numpadPlusKeyProp);
                bool volumeDown = WasKeyPressed(minusKeyProp) || WasKeyPressed(numpadMinusKeyProp);

                // If both keys are pressed in the same frame, up wins.
                if (volumeUp)
                {
                    AdjustVolumeMultiplier(VolumeStep);
                }
                else if (volumeDown)
                {
                    AdjustVolumeMultiplier(-VolumeStep);
                }
            }

            // For example, 0.55 shows as 55.
            int volumePercent = Mathf.RoundToInt(GetVolumeMultiplier() * 100f);

            if (slottedDisc != null)
            {
                string discName = slottedDisc.itemProperties != null ? slottedDisc.itemProperties.itemName : "Vinyl Disc";
                // "Take" when the local player has an empty slot to receive the disc, otherwise
                // "Eject", matching the ClearDiscVisualAndAudio choice between equipping and
                // dropping.
                string actionText = GetPreferredEmptySlot(player) >= 0 ? "Take" : "Eject";
                interactTrigger.hoverTip = actionText + " " + discName + " : [E]  (Vol: " + volumePercent + "% | +/-)";
            }
            else if (player.currentlyHeldObjectServer is VinylDisc heldDisc)
            {
                string discName = heldDisc.itemProperties != null ? heldDisc.itemProperties.itemName : "Vinyl Disc";
                interactTrigger.hoverTip = "Insert " + discName + " : [E]  (Vol: " + volumePercent + "% | +/-)";
            }
            else
            {
                interactTrigger.hoverTip = defaultHoverTip;
            }
        }

        void LateUpdate()
        {
            SuppressNativeGrabThisFrame = false;

            if (slottedDisc != null && animTrigger != null && animTrigger.thisAudioSource != null)
            {
                CaptureDefaultVolumeIfNeeded();
                // Reapplied every frame while a disc is slotted, so a key press changes the
                // playing clip at once and the volume stays at base × multiplier.
                animTrigger.thisAudioSource.volume = defaultAudioVolume * GetVolumeMultiplier();
            }
        }

        public void HandleInteract(PlayerControllerB player)
        {
            if (player == null || parentNetObj == null) return;
            if (interactionLocked) return;

            // Ignores an interact in the frame of a grab, the frame after it, or within 0.3 s of
            // it, so the same key press that picked something up cannot also insert or
            // eject.
            if (Time.frameCount <= LastGrabFrame + 1 || (Time.unscaledTime - LastGrabTime) < 0.3f) return;
            // A separate 0.25 s debounce between this record player's own interacts.
            if ((Time.unscaledTime - lastInteractTime) < 0.25f) return;

            if (slottedDisc != null)
            {
                // Eject path: the requester's client id travels with the RPC so that
                // ClearDiscVisualAndAudio can put the disc into that player's slot.
                lastInteractTime = Time.unscaledTime;
                interactionLocked = true;
                slottedDisc.RequestEjectFromRecordPlayerServerRpc(parentNetObj, player.playerClientId);
                return;
            }

            // Insert requires the disc to be held, the player to be holding something, and the
            // disc to sit in the current slot; otherwise nothing happens and no lock is set.
            if (!(player.currentlyHeldObjectServer is VinylDisc disc)) return;
            if (!player.isHoldingObject) return;
            if (player.currentItemSlot < 0 || player.currentItemSlot >= player.ItemSlots.Length) return;
            if (player.ItemSlots[player.currentItemSlot] != disc) return;

            lastInteractTime = Time.unscaledTime;
            interactionLocked = true;

            // Detach client holder item before entering shared NetworkVariable slot (pattern from DepositItemsDesk).
            player.DiscardHeldObject(true, null, transform.TransformPoint(new Vector3(0f, 0.525f, 0f)), false);
            // Clears any slot, HUD icon or held reference that still points at the disc after the
            // discard.
            ScrubDiscFromPlayerSlots(player, disc);
            disc.RequestInsertIntoRecordPlayerServerRpc(parentNetObj);
        }

        public void ApplyDiscVisualAndAudio(VinylDisc disc)
        {
            // The lock is cleared first, even when disc is null.
            interactionLocked = false;
            slottedDisc = disc;
            if (slottedDisc == null)
            {
                return;
            }

            // The local client's inventory may still reference the disc, so it is scrubbed on each
            // client that runs this.
            var localPlayer = GameNetworkManager.Instance?.localPlayerController;
            if (localPlayer != null)
            {
                ScrubDiscFromPlayerSlots(localPlayer, slottedDisc);
            }

            // The holder is cleared here so the disc no longer counts as held once it is slotted.
            slottedDisc.playerHeldBy = null;
            // The disc is detached from any holder before it follows the record player.
            slottedDisc.SetSlottedState(true, transform);

            if (animTrigger != null)
            {
                CaptureDefaultVolumeIfNeeded();
                // If the disc gives no clip, playWhileTrue and the source keep their previous
                // clip.
                AudioClip rolledClip = slottedDisc.GetRolledClip();
                if (rolledClip != null)
                {
                    animTrigger.playWhileTrue = rolledClip;
                    if (animTrigger.thisAudioSource != null)
                    {
                        // Stopping before swapping clips keeps the old clip from playing on under
                        // the new one.
                        animTrigger.thisAudioSource.Stop();
                        animTrigger.thisAudioSource.clip = rolledClip;
                        // Set exact volume before any vanilla animation or Update logic fires.
                        animTrigger.thisAudioSource.volume = defaultAudioVolume * GetVolumeMultiplier();
                    }
                }

                // Vanilla AnimatedObjectTrigger.Update plays thisAudioSource when boolValue is true,
                // so only toggle visuals here. Do not push boolValue to the assigned trigger
                // (sync-all includes the hidden hook). TriggerAnimation handles play-once mode.
                if (!animTrigger.boolValue)
                {
                    // If the trigger is off, toggling it turns it on and starts playback; if it is
                    // already on, the new clip is restarted directly.
                    animTrigger.TriggerAnimation(GameNetworkManager.Instance?.localPlayerController);
                }
                else if (animTrigger.thisAudioSource != null)
                {
                    animTrigger.thisAudioSource.Play();
                }
            }
        }

        public void ClearDiscVisualAndAudio(ulong requestingClientId)
        {
            interactionLocked = false;
            // The reference is kept so the disc can still be placed after the field is cleared.
            VinylDisc disc = slottedDisc;
            slottedDisc = null;

            if (animTrigger != null)
            {
                if (animTrigger.thisAudioSource != null)
                {
                    animTrigger.thisAudioSource.Stop();
                    if (hasCapturedDefaultVolume)
                    {
                        // The base volume is restored only if it was captured; otherwise the
                        // source keeps whatever volume it has.
                        animTrigger.thisAudioSource.volume = defaultAudioVolume;
                    }
                }
                animTrigger.playWhileTrue = defaultGramophoneClip;
                if (animTrigger.boolValue)
                {
                    // Toggles the trigger off only if it is on, so an eject never turns it on.
                    animTrigger.TriggerAnimation(GameNetworkManager.Instance?.localPlayerController);
                }
            }

            // With no disc slotted, only the audio and animation reset above take place.
            if (disc == null) return;

            disc.playerHeldBy = null;
            disc.SetSlottedState(false, null);

            // A requester is found only if the id matches a known player; otherwise the disc is
            // dropped.
            PlayerControllerB requestingPlayer = FindPlayerByClientId(requestingClientId);
            if (requestingPlayer != null)
            {
                ScrubDiscFromPlayerSlots(requestingPlayer, disc);
            }

            // With no known requester or no empty slot, the disc is dropped in front of the record
            // player instead.
            int targetSlot = requestingPlayer != null ? GetPreferredEmptySlot(requestingPlayer) : -1;
            if (requestingPlayer != null && targetSlot >= 0)
            {
                EquipDiscIntoSlot(requestingPlayer, disc, targetSlot);
                return;
            }

            Transform shipRoot = StartOfRound.Instance != null ? StartOfRound.Instance.elevatorTransform : null;
            Vector3 eject = transform.position + transform.forward * 0.45f + Vector3.up * 0.55f;
            // Parenting to the ship root with worldPositionStays keeps the disc at its world
            // position; a null root unparents it.
            disc.transform.SetParent(shipRoot, true);
            disc.transform.position = eject;
            disc.transform.rotation = Quaternion.identity;
            // Fall positions are stored in the ship's local space when the ship transform exists,
            // and in world space otherwise. The drop point is 0.45 forward and 0.55 up from the
            // record player.
            Vector3 localFloor = shipRoot != null ? shipRoot.InverseTransformPoint(eject) : eject;
            disc.startFallingPosition = localFloor;
            disc.targetFloorPosition = localFloor;
            // Marks the dropped disc as inside the ship.
            disc.isInElevator = true;
            disc.isInShipRoom = true;
            disc.EnablePhysics(true);
        }

        /// <summary>
        /// Returns the current slot if it is empty, else the first empty slot, else -1; with slots
        /// [A, null, B, null], current 0 gives 1 and current 3 gives 3. A null or empty slot array
        /// gives -1.
        /// </summary>
        private static int GetPreferredEmptySlot(PlayerControllerB player)
        {
            if (player == null || player.ItemSlots == null || player.ItemSlots.Length == 0)
            {
                return -1;
            }

            int preferred = player.currentItemSlot;
            if (preferred >= 0 && preferred < player.ItemSlots.Length && player.ItemSlots[preferred] == null)
            {
                return preferred;
            }

            for (int i = 0; i < player.ItemSlots.Length; i++)
            {
                if (player.ItemSlots[i] == null)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Removes every reference the player holds to the disc, including duplicates in several
        /// slots. HUD icons are hidden only for the owning player, and the holding flags are
        /// cleared only when nothing remains held server-side.
        /// </summary>
        private static void ScrubDiscFromPlayerSlots(PlayerControllerB player, VinylDisc disc)
        {
            if (player == null || disc == null) return;

            if (player.ItemSlots != null)
            {
                for (int i = 0; i < player.ItemSlots.Length; i++)
                {
                    if (player.ItemSlots[i] == disc)
                    {
                        player.ItemSlots[i] = null;
                        if (player.IsOwner && HUDManager.Instance != null && HUDManager.Instance.itemSlotIcons != null &&
                            i < HUDManager.Instance.itemSlotIcons.Length && HUDManager.Instance.itemSlotIcons[i] != null)
                        {
                            HUDManager.Instance.itemSlotIcons[i].enabled = false;
                        }
                    }
                }
            }

            if (player.currentlyHeldObjectServer == disc)
            {
                player.currentlyHeldObjectServer = null;
            }
            if (player.currentlyHeldObject == disc)
            {
                player.currentlyHeldObject = null;
            }
            if (player.currentlyHeldObjectServer == null)
            {
                player.isHoldingObject = false;
                player.twoHanded = false;
            }
        }

        /// <summary>
        /// Searches all player scripts first and falls back to the local player; returns null when
        /// no player has that id.
        /// </summary>
        private static PlayerControllerB FindPlayerByClientId(ulong clientId)
        {
            if (StartOfRound.Instance != null && StartOfRound.Instance.allPlayerScripts != null)
            {
                foreach (var p in StartOfRound.Instance.allPlayerScripts)
                {
                    if (p != null && p.playerClientId == clientId)
                    {
                        return p;
                    }
                }
            }
            var local = GameNetworkManager.Instance?.localPlayerController;
            if (local != null && local.playerClientId == clientId)
            {
                return local;
            }
            return null;
        }

        /// <summary>
        /// Puts the disc into the given slot as the held item. Physics is disabled and the parent
        /// is set to the local holder for the owner or the server holder for others, and only then
        /// is the private slot switch invoked.
        /// </summary>
        private static void EquipDiscIntoSlot(PlayerControllerB player, VinylDisc disc, int targetSlot)
        {
            player.isGrabbingObjectAnimation = false;
            disc.playerHeldBy = player;
            disc.grabbable = true;
            disc.isHeld = true;
            disc.isPocketed = false;
            disc.hasHitGround = false;
            disc.EnablePhysics(false);
            disc.parentObject = player.IsOwner ? player.localItemHolder : player.serverItemHolder;

            if (SwitchToItemSlotMethod != null)
            {
                try
                {
                    // A failure here is only logged, so the field writes below still run.
                    SwitchToItemSlotMethod.Invoke(player, new object[] { targetSlot, disc });
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("SwitchToItemSlot invocation warning: " + ex.Message);
                }
            }

            // These fields are written after the reflective call, so they hold even when the call
            // is missing or throws.
            player.ItemSlots[targetSlot] = disc;
            player.currentItemSlot = targetSlot;
            player.currentlyHeldObjectServer = disc;
            player.currentlyHeldObject = disc;
            player.isHoldingObject = true;
            // twoHanded follows the item properties and is false when they are absent.
            player.twoHanded = disc.itemProperties != null && disc.itemProperties.twoHanded;

            disc.GrabItem();

            // Icons are updated only for the owning player, and only when the slot icon and the
            // item icon both exist.
            if (player.IsOwner && HUDManager.Instance != null && HUDManager.Instance.itemSlotIcons != null &&
                targetSlot < HUDManager.Instance.itemSlotIcons.Length && HUDManager.Instance.itemSlotIcons[targetSlot] != null &&
                disc.itemProperties != null && disc.itemProperties.itemIcon != null)
            {
                HUDManager.Instance.itemSlotIcons[targetSlot].sprite = disc.itemProperties.itemIcon;
                HUDManager.Instance.itemSlotIcons[targetSlot].enabled = true;
            }
        }
    }
}
