using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace JoJoScrap;

/// <summary>
/// Joins RecordPlayerDiscSlot to the game: puts the slot on the record player, hands E presses
/// with a disc to it, and keeps the grab of the same press apart from it.
/// </summary>
[HarmonyPatch]
internal static class RecordPlayerPatches
{
    private const string RecordPlayerName = "RecordPlayerContainer";

    [HarmonyPatch(typeof(AnimatedObjectTrigger), "Start")]
    [HarmonyPostfix]
    private static void AddDiscSlot(AnimatedObjectTrigger __instance)
    {
        var netObj = __instance.GetComponentInParent<NetworkObject>();
        // StartsWith, as a spawned copy carries "(Clone)" after the name.
        if (netObj != null && netObj.gameObject.name.StartsWith(RecordPlayerName) &&
            netObj.GetComponentInChildren<RecordPlayerDiscSlot>(true) == null)
        {
            netObj.gameObject.AddComponent<RecordPlayerDiscSlot>();
        }
    }

    [HarmonyPatch(typeof(InteractTrigger), nameof(InteractTrigger.Interact))]
    [HarmonyPrefix]
    private static bool HandDiscPressToSlot(InteractTrigger __instance, Transform playerTransform)
    {
        var netObj = __instance.GetComponentInParent<NetworkObject>();
        var slot = netObj != null ? netObj.GetComponentInChildren<RecordPlayerDiscSlot>(true) : null;
        var player = playerTransform != null ? playerTransform.GetComponent<PlayerControllerB>() : null;
        if (slot == null || player == null || !(slot.HasDisc || player.currentlyHeldObjectServer is VinylDisc))
        {
            return true;
        }

        RecordPlayerDiscSlot.SuppressNativeGrabThisFrame = true;
        slot.HandleInteract(player);
        return false;
    }

    [HarmonyPatch(typeof(PlayerControllerB), "BeginGrabObject")]
    [HarmonyPrefix]
    private static bool SkipGrabOnDiscPress() => !RecordPlayerDiscSlot.SuppressNativeGrabThisFrame;

    [HarmonyPatch(typeof(PlayerControllerB), "BeginGrabObject")]
    [HarmonyPostfix]
    private static void RecordGrabStart(PlayerControllerB __instance)
    {
        if (__instance.isGrabbingObjectAnimation)
        {
            RecordPlayerDiscSlot.LastGrabFrame = Time.frameCount;
            RecordPlayerDiscSlot.LastGrabTime = Time.unscaledTime;
        }
    }
}
