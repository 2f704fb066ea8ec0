/*
 * Builds a fresh host world for one run. It wipes the engine scene, every Harmony patch and the
 * LethalLib lists, then starts a host and builds the ship with its record player, two players and
 * the HUD, and sets the game's singletons. Next it places a bundle of two disc definitions where
 * Plugin looks for it and adds the plugin components, whose Awake registers the discs at once.
 * Last, it spawns each registered disc on the ship, loads its saved track from the file that Save
 * writes, and runs one frame so every Start method runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace JoJoScrap.Example;

/// <summary>
/// The host's part, shared by the example and the tests: the ship with its record player, two
/// players and the HUD, the plugin's bundle, the plugin loaded as BepInEx loads it, and each
/// registered disc spawned on the ship with its saved data loaded.
/// </summary>
public class World
{
    /// <summary>
    /// A text file under dataDir, one disc a line: item name, then a tab and the saved number when
    /// the item saves one.
    /// </summary>
    public readonly string SavePath;
    public readonly VinylDiscDefinition[] Definitions;
    public readonly PlayerControllerB[] Players;
    public readonly GameObject RecordPlayer;
    public readonly List<VinylDisc> Discs = new();

    public World(string dataDir)
    {
        // Each world is a new start of the game: nothing of an earlier one stays.
        Engine.Clear();
        // UnpatchAll with no owner given removes all patches, including the plugin's from an
        // earlier World, so the PatchAll in the plugin's Awake below does not stack on them.
        new Harmony("host").UnpatchAll();
        Items.scrapItems.Clear();
        NetworkPrefabs.prefabs.Clear();
        // Setting FilePath drops the cached values, so prefs are read anew from this directory.
        PlayerPrefs.FilePath = Path.Combine(dataDir, "PlayerPrefs.txt");
        SavePath = Path.Combine(dataDir, "save.txt");

        // StartHost makes the local client id 0, so player 1 below, owned by client 0, is the
        // owner on this machine and player 2 is not.
        new GameObject("NetworkManager").AddComponent<NetworkManager>().StartHost();
        var ship = new GameObject("HangarShip").transform;
        RecordPlayer = MakeRecordPlayer(ship);
        Players = new[] { MakePlayer(0, ship), MakePlayer(1, ship) };
        GameNetworkManager.Instance = new GameNetworkManager { localPlayerController = Players[0] };
        StartOfRound.Instance = new StartOfRound { elevatorTransform = ship, allPlayerScripts = Players };
        var hud = new GameObject("HUD");
        // One HUD Image per item slot, four for the stub players' four-slot ItemSlots.
        HUDManager.Instance = new HUDManager { itemSlotIcons = Players[0].ItemSlots.Select(_ => hud.AddComponent<Image>()).ToArray() };

        // Two discs: Blue Album rolls value 45 to 95 with three tracks, Night Drive 30 to 70 with
        // two.
        Definitions = new[] { MakeDisc("Blue Album", 45, 95, 3), MakeDisc("Night Drive", 30, 70, 2) };
        // Must run before the plugin components are added, as their Awake loads this path. The
        // path is built the same way Plugin builds its own: the directory of Plugin's assembly
        // plus BundleName.
        AssetBundle.Place(Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), Plugin.BundleName), Definitions);

        // BepInEx puts every [BepInPlugin] class of the plugin's DLL on its manager object.
        var manager = new GameObject("BepInEx_Manager");
        foreach (var type in typeof(Plugin).Assembly.GetTypes().Where(t => t.IsDefined(typeof(BepInPlugin), false)))
        {
            // AddComponent runs Awake at once, so by the end of this loop the plugin has
            // registered its scrap.
            manager.AddComponent(type);
        }

        // Lines that do not split into exactly two tab-separated parts, such as a disc saved with
        // no data, are skipped; "Blue Album\t2" maps Blue Album to 2. A non-number after the tab,
        // or a name that appears twice, throws.
        var saved = File.Exists(SavePath)
            ? File.ReadAllLines(SavePath).Select(l => l.Split('\t')).Where(p => p.Length == 2).ToDictionary(p => p[0], p => int.Parse(p[1]))
            : new Dictionary<string, int>();
        foreach (var scrap in Items.scrapItems)
        {
            var prefab = scrap.item.spawnPrefab;
            // A scrap item whose prefab was not registered with NetworkPrefabs is reported and
            // left out of Discs.
            if (!NetworkPrefabs.prefabs.Contains(prefab))
            {
                Console.WriteLine(scrap.item.itemName + " is no network prefab and cannot spawn.");
                continue;
            }

            // Each disc spawns once, so the prefab itself is the spawned object.
            var disc = prefab.GetComponent<VinylDisc>();
            prefab.transform.SetParent(ship, false);
            // The discs line up along x: the first at -1, the second at -2, both at z 2.
            prefab.transform.position = new Vector3(-1f - Discs.Count, 0f, 2f);
            // The disc starts as if it had landed inside the ship.
            disc.isInElevator = disc.isInShipRoom = disc.hasHitGround = true;
            // Spawn runs OnNetworkSpawn before the saved data is loaded just below.
            prefab.GetComponent<NetworkObject>().Spawn();
            // The plugin sets saveItemVariable on every disc it registers, so each disc with a
            // line in the save gets its number back.
            if (scrap.item.saveItemVariable && saved.TryGetValue(scrap.item.itemName, out var data))
            {
                disc.LoadItemSaveData(data);
            }
            Discs.Add(disc);
        }
        // One frame runs every Start, including the patched AnimatedObjectTrigger.Start that adds
        // the disc slot to the record player.
        RunFrames(1);
    }

    public void RunFrames(int count)
    {
        for (var i = 0; i < count; i++)
        {
            Engine.Frame();
        }
    }

    // The ship's save: each disc's item name, and its data where the item saves it.
    public void Save() => File.WriteAllLines(SavePath, Discs.Select(d =>
        d.itemProperties.itemName + (d.itemProperties.saveItemVariable ? "\t" + d.GetItemDataToSave() : "")));

    /// <summary>
    /// The child is parented without keeping its world position, and the position is set afterwards
    /// in world space.
    /// </summary>
    private static Transform Child(Transform parent, string name, Vector3 position = default)
    {
        var child = new GameObject(name).transform;
        child.SetParent(parent, false);
        child.position = position;
        return child;
    }

    private static GameObject MakeRecordPlayer(Transform ship)
    {
        var go = Child(ship, "RecordPlayerContainer").gameObject;
        var audio = go.AddComponent<AudioSource>();
        audio.volume = 0.8f;
        var anim = go.AddComponent<AnimatedObjectTrigger>();
        anim.thisAudioSource = audio;
        // The record player's own record, which its AnimatedObjectTrigger plays while its bool is
        // true.
        anim.playWhileTrue = new AudioClip { name = "Record player's own record" };
        var trigger = go.AddComponent<InteractTrigger>();
        trigger.hoverTip = "Toggle record : [E]";
        // E on this trigger flips the trigger's bool, and its Update then starts or stops the
        // audio.
        trigger.onInteract = anim.TriggerAnimation;
        go.AddComponent<NetworkObject>().Spawn();
        return go;
    }

    private static PlayerControllerB MakePlayer(ulong clientId, Transform ship)
    {
        // Player n stands at x = n, to the right of the discs.
        var body = Child(ship, "Player " + (clientId + 1), new Vector3(1f + clientId, 0f, 0f));
        var netObj = body.gameObject.AddComponent<NetworkObject>();
        // Player 1 gets client 0 and player 2 client 1; in SwitchToItemSlot only the owner's items
        // go to the local item holder, the other player's to the server item holder.
        netObj.ChangeOwnership(clientId);
        var player = body.gameObject.AddComponent<PlayerControllerB>();
        player.playerClientId = clientId;
        player.localItemHolder = Child(body, "LocalItemHolder");
        player.serverItemHolder = Child(body, "ServerItemHolder");
        netObj.Spawn();
        return player;
    }

    private static VinylDiscDefinition MakeDisc(string name, int minValue, int maxValue, int tracks)
    {
        var prefab = new GameObject(name);
        prefab.AddComponent<NetworkObject>();
        prefab.AddComponent<Renderer>();
        prefab.AddComponent<Collider>();
        prefab.AddComponent<AudioSource>();
        var disc = prefab.AddComponent<VinylDisc>();
        // The Item is left almost empty here; Plugin.Awake fills its name, values and the rest
        // from the definition.
        disc.itemProperties = new Item { pocketSFX = new AudioClip { name = "blank pocket sound" } };
        // Track names run from 1, for example "Night Drive - Track 1" and "Night Drive - Track 2".
        disc.trackPool = Enumerable.Range(1, tracks).Select(i => new AudioClip { name = name + " - Track " + i }).ToArray();
        return new VinylDiscDefinition { itemName = name, spawnPrefab = prefab, itemIcon = new Sprite(), minValue = minValue, maxValue = maxValue };
    }
}
