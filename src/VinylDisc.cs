/*
 * A grabbable item holding a pool of audio clips, one of which the server picks at spawn and
 * shares through a network variable so every client reads the same index. The index is also
 * written to and restored from the item's save data. Insert and eject requests go through server
 * RPCs that any client may call. The server updates the disc's slotted state, and on eject hands
 * ownership to the requester, then a client RPC finds the record player's slot component and
 * passes the disc to it. While slotted, grabbing is blocked and renderers and colliders are off.
 */
using Unity.Netcode;
using UnityEngine;

namespace JoJoScrap;

public class VinylDisc : GrabbableObject
{
    [Tooltip("All tracks belonging to this album/category folder.")]
    public AudioClip[] trackPool;

    [HideInInspector] public bool isSlottedInRecordPlayer;
    [HideInInspector] public Transform slottedParent;

    /// <summary>
    /// Starts at -1, meaning no track rolled yet; only the server writes it, from the spawn roll or
    /// from loaded save data.
    /// </summary>
    private readonly NetworkVariable<int> rolledTrackIndex = new(-1);

    public override void Start()
    {
        base.Start();
        // Trigger colliders do not produce physical contacts; SetSlottedState keeps every collider
        // a trigger as well.
        if (propColliders != null)
        {
            for (var i = 0; i < propColliders.Length; i++)
            {
                if (propColliders[i] != null)
                {
                    propColliders[i].isTrigger = true;
                }
            }
        }
    }

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        // Skips the roll when an index is already set. Random.Range with ints excludes the
        // maximum, so 4 tracks give 0 to 3.
        if (IsServer && rolledTrackIndex.Value < 0 && trackPool != null && trackPool.Length > 0)
        {
            rolledTrackIndex.Value = Random.Range(0, trackPool.Length);
        }
    }

    public override void PocketItem()
    {
        if (IsOwner && playerHeldBy != null)
        {
            playerHeldBy.IsInspectingItem = false;
        }

        isPocketed = true;
        EnableItemMeshes(false);
        var source = GetComponent<AudioSource>();
        if (source != null && itemProperties != null && itemProperties.pocketSFX != null)
        {
            source.PlayOneShot(itemProperties.pocketSFX);
        }
    }

    public AudioClip GetRolledClip()
    {
        if (trackPool == null || trackPool.Length == 0)
        {
            return null;
        }

        // With 3 tracks, index 2 returns the third clip; -1 or any index past the pool's end
        // returns the first clip.
        var idx = rolledTrackIndex.Value;
        if (idx >= 0 && idx < trackPool.Length)
        {
            return trackPool[idx];
        }

        return trackPool[0];
    }

    /// <summary>
    /// Colliders and renderers are fetched including inactive children. Slotting turns them all
    /// off, and unslotting turns them back on.
    /// </summary>
    public void SetSlottedState(bool slotted, Transform recordPlayerTransform = null)
    {
        isSlottedInRecordPlayer = slotted;
        slottedParent = recordPlayerTransform;
        grabbable = !slotted;
        grabbableToEnemies = !slotted;

        if (slotted)
        {
            // Clears carry state so the disc counts as resting, neither held nor pocketed, while
            // in the player.
            parentObject = null;
            hasHitGround = true;
            isHeld = false;
            isPocketed = false;
        }

        var renderers = GetComponentsInChildren<Renderer>(true);
        foreach (var rend in renderers)
        {
            if (rend != null)
            {
                rend.enabled = !slotted;
            }
        }

        var colliders = GetComponentsInChildren<Collider>(true);
        foreach (var col in colliders)
        {
            if (col != null)
            {
                col.isTrigger = true;
                col.enabled = !slotted;
            }
        }
    }

    public override void LateUpdate()
    {
        // The position is pinned 0.45 units above the parent, and base LateUpdate is skipped;
        // rotation is left alone. The RPCs here pass a null parent, so this path needs another
        // caller to supply a transform.
        if (isSlottedInRecordPlayer && slottedParent != null)
        {
            transform.position = slottedParent.position + (Vector3.up * 0.45f);
            return;
        }

        base.LateUpdate();
    }

    [ServerRpc(RequireOwnership = false)]
    public void RequestInsertIntoRecordPlayerServerRpc(NetworkObjectReference recordPlayerRef)
    {
        var manager = NetworkManager;
        if (manager == null || !manager.IsListening)
        {
            return;
        }

        // The server slots the disc before telling clients, so its own state is set first.
        SetSlottedState(true, null);
        BroadcastInsertIntoRecordPlayerClientRpc(recordPlayerRef);
    }

    [ClientRpc]
    private void BroadcastInsertIntoRecordPlayerClientRpc(NetworkObjectReference recordPlayerRef)
    {
        var manager = NetworkManager;
        if (manager == null || !manager.IsListening)
        {
            return;
        }

        // If the record player cannot be resolved on this client, nothing changes here.
        if (!recordPlayerRef.TryGet(out NetworkObject recordObj))
        {
            return;
        }

        var slot = recordObj.GetComponentInChildren<RecordPlayerDiscSlot>(true);
        if (slot != null)
        {
            slot.ApplyDiscVisualAndAudio(this);
        }
    }

    [ServerRpc(RequireOwnership = false)]
    public void RequestEjectFromRecordPlayerServerRpc(NetworkObjectReference recordPlayerRef, ulong requestingClientId)
    {
        var manager = NetworkManager;
        if (manager == null || !manager.IsListening)
        {
            return;
        }

        SetSlottedState(false, null);
        // Ownership changes only when the requesting client is not already the owner.
        if (NetworkObject != null && NetworkObject.OwnerClientId != requestingClientId)
        {
            NetworkObject.ChangeOwnership(requestingClientId);
        }
        BroadcastEjectFromRecordPlayerClientRpc(recordPlayerRef, requestingClientId);
    }

    [ClientRpc]
    private void BroadcastEjectFromRecordPlayerClientRpc(NetworkObjectReference recordPlayerRef, ulong requestingClientId)
    {
        var manager = NetworkManager;
        if (manager == null || !manager.IsListening)
        {
            return;
        }

        // When the slot is found, the clearing is left to the slot. The disc unslots itself
        // directly only if the record player or its slot cannot be found.
        if (recordPlayerRef.TryGet(out NetworkObject recordObj))
        {
            var slot = recordObj.GetComponentInChildren<RecordPlayerDiscSlot>(true);
            if (slot != null)
            {
                slot.ClearDiscVisualAndAudio(requestingClientId);
                return;
            }
        }

        SetSlottedState(false, null);
    }

    public override int GetItemDataToSave()
    {
        // Returns -1 when no track was ever rolled.
        return rolledTrackIndex.Value;
    }

    public override void LoadItemSaveData(int saveData)
    {
        base.LoadItemSaveData(saveData);
        // Only the server applies the value, and only an index inside the pool; -1 or out-of-range
        // data leaves the current index.
        if (IsServer && trackPool != null && saveData >= 0 && saveData < trackPool.Length)
        {
            rolledTrackIndex.Value = saveData;
        }
    }
}
