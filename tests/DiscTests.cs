/*
 * Tests the scrap discs against a World built over a fresh temporary data directory: registration
 * as scrap items, network prefabs and Harmony patches, the single track each disc rolls from its
 * pool, keeping that roll through save data and ship reloads, and pocketing a held disc. Each test
 * gets its own class instance and so its own directory, which Dispose deletes along with anything
 * saved there. A second World over the same directory stands for a reload.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using JoJoScrap.Example;
using LethalLib.Modules;
using UnityEngine;
using Xunit;

// The game, its engine and the plugin keep static state, as one game process does.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JoJoScrap.Tests;

public partial class DiscTests : IDisposable
{
    private readonly string dataDir = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(dataDir, true);

    [Fact]
    public void LoadingRegistersEachDefinitionAsScrapAndNetworkPrefab()
    {
        var world = new World(dataDir);

        Assert.Equal(world.Definitions.Length, Items.scrapItems.Count);
        foreach (var definition in world.Definitions)
        {
            // Single fails the test unless exactly one registered scrap item uses this prefab, and
            // Same then requires that item to be the very object the prefab's disc component
            // refers to.
            var item = Items.scrapItems.Single(s => s.item.spawnPrefab == definition.spawnPrefab).item;
            Assert.Same(definition.spawnPrefab.GetComponent<VinylDisc>().itemProperties, item);
            Assert.Equal((definition.itemName, definition.minValue, definition.maxValue, definition.weight, definition.positionOffset),
                (item.itemName, item.minValue, item.maxValue, item.weight, item.positionOffset));
            Assert.True(item.saveItemVariable);
            Assert.Contains(definition.spawnPrefab, NetworkPrefabs.prefabs);
        }
        Assert.True(Harmony.HasAnyPatches(Plugin.Guid));
        Assert.NotNull(world.RecordPlayer.GetComponent<RecordPlayerDiscSlot>());
    }

    [Fact]
    public void SpawnedDiscRollsOneTrackOfItsPoolAndNeverAgain()
    {
        foreach (var disc in new World(dataDir).Discs)
        {
            var rolled = disc.GetItemDataToSave();
            Assert.InRange(rolled, 0, disc.trackPool.Length - 1);
            // Spawning the same disc twenty more times must not reroll it; the disc keeps whatever
            // its first spawn picked.
            for (var i = 0; i < 20; i++)
            {
                disc.OnNetworkSpawn();
            }
            Assert.Equal(rolled, disc.GetItemDataToSave());
        }
    }

    [Fact]
    public void SavingTheShipKeepsEachDiscsTrackAcrossReloads()
    {
        var world = new World(dataDir);
        var tracks = world.Discs.Select(d => d.GetRolledClip().name).ToArray();
        world.Save();

        // A fresh roll may match by chance; four reloads in a row do not.
        for (var i = 0; i < 4; i++)
        {
            Assert.Equal(tracks, new World(dataDir).Discs.Select(d => d.GetRolledClip().name));
        }
    }

    [Fact]
    public void SaveDataOutsideThePoolKeepsTheRolledTrack()
    {
        var disc = new World(dataDir).Discs[0];
        var rolled = disc.GetItemDataToSave();

        // Both indices fall just outside the pool: with three tracks, 3 and -1 miss the valid
        // range 0 to 2, so neither may replace the rolled index.
        disc.LoadItemSaveData(disc.trackPool.Length);
        disc.LoadItemSaveData(-1);

        Assert.Equal(rolled, disc.GetItemDataToSave());
    }

    [Fact]
    public void SwitchingSlotPocketsTheHeldDiscWithItsSound()
    {
        var world = new World(dataDir);
        var player = world.Players[0];
        var disc = Grab(world, player);
        Assert.Same(disc, player.ItemSlots[0]);

        // The pocket sound is checked through console output, so standard output is swapped for a
        // writer and restored before any assertion can fail.
        var stdout = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        player.PressSlotKey(1);
        Console.SetOut(stdout);

        Assert.True(disc.isPocketed);
        Assert.False(disc.GetComponent<Renderer>().enabled);
        Assert.Contains("plays blank pocket sound", output.ToString());
    }
}
