// Stand-in for LethalLib, the game's item library: it keeps what is registered where the host's
// scrap spawning and network read it.
using System.Collections.Generic;
using UnityEngine;

namespace LethalLib.Modules
{
    public static class Levels
    {
        public enum LevelTypes
        {
            All
        }
    }

    public static class Items
    {
        public record ScrapItem(Item item, int rarity, Levels.LevelTypes levelTypes);

        public static readonly List<ScrapItem> scrapItems = new();

        public static void RegisterScrap(Item spawnableItem, int rarity, Levels.LevelTypes levelFlags) =>
            scrapItems.Add(new ScrapItem(spawnableItem, rarity, levelFlags));
    }

    public static class NetworkPrefabs
    {
        public static readonly List<GameObject> prefabs = new();

        public static void RegisterNetworkPrefab(GameObject prefab) => prefabs.Add(prefab);
    }
}
