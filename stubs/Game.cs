// Stand-in for the game's own classes that the plugin uses: items, players, the record player's
// trigger and the managers, doing what the game does with them, without animation or physics.
using System;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

public class Item : ScriptableObject
{
    public string itemName;
    public GameObject spawnPrefab;
    public Sprite itemIcon;
    public int minValue;
    public int maxValue;
    public float weight = 1f;
    public Vector3 positionOffset;
    public Vector3 rotationOffset;
    public bool twoHanded;
    public AudioClip pocketSFX;
    public bool isScrap;
    // The game saves an item's GetItemDataToSave() only where this is true.
    public bool saveItemVariable;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public Collider[] propColliders;
    public PlayerControllerB playerHeldBy;
    public bool isHeld;
    public bool isPocketed;
    public bool grabbable = true;
    public bool grabbableToEnemies = true;
    public Transform parentObject;
    public bool hasHitGround;
    public Vector3 startFallingPosition;
    public Vector3 targetFloorPosition;
    public bool isInElevator;
    public bool isInShipRoom;

    public virtual void Start()
    {
        propColliders = GetComponentsInChildren<Collider>(true);
    }

    public virtual void LateUpdate()
    {
        if (parentObject != null)
        {
            transform.position = parentObject.position;
        }
    }

    public virtual void PocketItem()
    {
        isPocketed = true;
        EnableItemMeshes(false);
    }

    public virtual void GrabItem()
    {
    }

    public virtual int GetItemDataToSave() => 0;

    public virtual void LoadItemSaveData(int saveData)
    {
    }

    public void EnableItemMeshes(bool enable)
    {
        foreach (var renderer in GetComponentsInChildren<Renderer>(true))
        {
            renderer.enabled = enable;
        }
    }

    public void EnablePhysics(bool enable)
    {
        foreach (var collider in propColliders ?? Array.Empty<Collider>())
        {
            collider.enabled = enable;
        }
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong playerClientId;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public int currentItemSlot;
        public GrabbableObject currentlyHeldObjectServer;
        public GrabbableObject currentlyHeldObject;
        public bool isHoldingObject;
        public bool twoHanded;
        public bool isGrabbingObjectAnimation;
        public bool IsInspectingItem;
        public Transform localItemHolder;
        public Transform serverItemHolder;
        public InteractTrigger hoveringOverTrigger;
        // What the player's view ray hits; the game finds it by raycast, the host sets it here.
        public GameObject lookingAt;

        public void LookAt(GameObject target)
        {
            lookingAt = target;
            hoveringOverTrigger = target != null ? target.transform.GetComponentInChildren<InteractTrigger>(true) : null;
        }

        // The E key: grab what the player looks at, then use the trigger it looks at.
        public void PressInteract()
        {
            BeginGrabObject();
            if (hoveringOverTrigger != null)
            {
                hoveringOverTrigger.Interact(transform);
            }
        }

        // The item slot keys 1 to 4, as slot indexes 0 to 3.
        public void PressSlotKey(int slot) => SwitchToItemSlot(slot);

        public void DiscardHeldObject(bool placeObject = false, NetworkObject parentObjectTo = null, Vector3 placePosition = default, bool matchRotationOfParent = true)
        {
            var item = currentlyHeldObjectServer;
            if (item == null)
            {
                return;
            }

            ItemSlots[currentItemSlot] = null;
            currentlyHeldObjectServer = currentlyHeldObject = null;
            isHoldingObject = twoHanded = false;
            item.playerHeldBy = null;
            item.parentObject = null;
            item.isHeld = item.isPocketed = false;
            item.EnablePhysics(true);
            item.transform.position = placeObject ? placePosition : transform.position;
        }

        private void Update()
        {
            // The grab animation ends the frame after it began.
            isGrabbingObjectAnimation = false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void BeginGrabObject()
        {
            var item = lookingAt != null ? lookingAt.GetComponent<GrabbableObject>() : null;
            var slot = Array.IndexOf(ItemSlots, null);
            if (item == null || !item.grabbable || item.isHeld || slot < 0)
            {
                return;
            }

            isGrabbingObjectAnimation = true;
            item.NetworkObject.ChangeOwnership(playerClientId);
            SwitchToItemSlot(slot, item);
            item.GrabItem();
        }

        private void SwitchToItemSlot(int slot, GrabbableObject fillSlotWithItem = null)
        {
            if (fillSlotWithItem != null)
            {
                ItemSlots[slot] = fillSlotWithItem;
            }
            if (currentlyHeldObjectServer != null && currentlyHeldObjectServer != ItemSlots[slot])
            {
                currentlyHeldObjectServer.PocketItem();
            }

            currentItemSlot = slot;
            var item = currentlyHeldObjectServer = currentlyHeldObject = ItemSlots[slot];
            isHoldingObject = item != null;
            twoHanded = item != null && item.itemProperties.twoHanded;
            if (item == null)
            {
                return;
            }

            item.playerHeldBy = this;
            item.isHeld = true;
            item.isPocketed = item.hasHitGround = false;
            item.parentObject = IsOwner ? localItemHolder : serverItemHolder;
            item.EnablePhysics(false);
            item.EnableItemMeshes(true);
        }
    }
}

public class InteractTrigger : NetworkBehaviour
{
    public string hoverTip;
    // What the game wired to this trigger in its scene.
    public Action<PlayerControllerB> onInteract;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact(Transform playerTransform)
    {
        onInteract?.Invoke(playerTransform.GetComponent<PlayerControllerB>());
    }
}

public class AnimatedObjectTrigger : NetworkBehaviour
{
    public bool boolValue;
    public AudioClip playWhileTrue;
    public AudioSource thisAudioSource;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }

    private void Update()
    {
        if (thisAudioSource == null)
        {
            return;
        }
        if (boolValue && !thisAudioSource.isPlaying)
        {
            thisAudioSource.clip = playWhileTrue;
            thisAudioSource.Play();
        }
        else if (!boolValue && thisAudioSource.isPlaying)
        {
            thisAudioSource.Stop();
        }
    }

    public void TriggerAnimation(PlayerControllerB playerWhoTriggered) => boolValue = !boolValue;
}

public class GameNetworkManager
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;
}

public class StartOfRound
{
    public static StartOfRound Instance;
    public Transform elevatorTransform;
    public PlayerControllerB[] allPlayerScripts;
}

public class HUDManager
{
    public static HUDManager Instance;
    public Image[] itemSlotIcons;
}
