/*
 * Loads the plugin when its component wakes. It applies all its Harmony patches, then opens the
 * bundle that sits beside its DLL and reads each VinylDiscDefinition in it. For each definition
 * whose prefab carries a VinylDisc with an Item, it copies the definition's fields onto that Item.
 * It then registers the prefab with the network and the Item as scrap on all levels.
 */
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using LethalLib.Modules;
using UnityEngine;

namespace JoJoScrap;

[BepInPlugin(Guid, "JoJoScrap", "1.0.0")]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "jojo.jojoscrap";
    public const string BundleName = "vinyldiscs";
    /// <summary>
    /// The rarity given to every disc in RegisterScrap.
    /// </summary>
    private const int ScrapRarity = 30;

    internal static ManualLogSource Log;

    private void Awake()
    {
        Log = Logger;
        // Patches go in before the bundle check, so they apply even when no disc gets registered.
        new Harmony(Guid).PatchAll();

        // The bundle ships beside the plugin's DLL.
        var bundlePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), BundleName);
        // A missing bundle logs an error and ends Awake with no disc registered.
        var bundle = AssetBundle.LoadFromFile(bundlePath);
        if (bundle == null)
        {
            Log.LogError("No asset bundle at " + bundlePath);
            return;
        }

        foreach (var definition in bundle.LoadAllAssets<VinylDiscDefinition>())
        {
            // A definition without a prefab, or whose prefab lacks a VinylDisc or its Item, is
            // skipped with a warning.
            var disc = definition.spawnPrefab != null ? definition.spawnPrefab.GetComponent<VinylDisc>() : null;
            if (disc == null || disc.itemProperties == null)
            {
                Log.LogWarning("Skipped " + definition.itemName + ": its prefab carries no VinylDisc with an Item.");
                continue;
            }

            var item = disc.itemProperties;
            // The definition's values overwrite whatever the prefab's Item held.
            item.itemName = definition.itemName;
            item.spawnPrefab = definition.spawnPrefab;
            item.itemIcon = definition.itemIcon;
            item.minValue = definition.minValue;
            item.maxValue = definition.maxValue;
            item.weight = definition.weight;
            item.positionOffset = definition.positionOffset;
            item.rotationOffset = definition.rotationOffset;
            item.isScrap = true;
            // Saves the rolled track with the ship.
            item.saveItemVariable = true;
            // The prefab is registered with the network ahead of the scrap entry; World only
            // spawns scrap whose prefab is in NetworkPrefabs.
            NetworkPrefabs.RegisterNetworkPrefab(definition.spawnPrefab);
            Items.RegisterScrap(item, ScrapRarity, Levels.LevelTypes.All);
            Log.LogInfo("Registered " + item.itemName);
        }
    }
}
