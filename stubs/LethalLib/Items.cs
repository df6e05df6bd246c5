// Stand-in for LethalLib's scrap registration (LethalLib.Modules.Items, Levels): registered scrap is added to
// the game's item list and to the moons' scrap tables when the round scene starts (StartOfRound.Awake).
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace LethalLib.Modules
{
    public static class Levels
    {
        [Flags]
        public enum LevelTypes { None = 1, ExperimentationLevel = 4, All = -1 }
    }

    public static class Items
    {
        class ScrapItem
        {
            public Item item;
            public Dictionary<Levels.LevelTypes, int> levelRarities;
            public Dictionary<string, int> customLevelRarities;
        }

        static readonly List<ScrapItem> scrapItems = new();

        static Items() => new Harmony("lethallib.standin").Patch(AccessTools.Method(typeof(StartOfRound), "Awake"),
            postfix: new HarmonyMethod(typeof(Items), nameof(StartOfRoundAwake)));

        public static void RegisterScrap(Item spawnableItem, Dictionary<Levels.LevelTypes, int> levelRarities = null,
            Dictionary<string, int> customLevelRarities = null)
        {
            scrapItems.Add(new ScrapItem
            {
                item = spawnableItem,
                levelRarities = levelRarities ?? new(),
                customLevelRarities = customLevelRarities ?? new()
            });
        }

        // A moon gets one entry per item: its custom-table weight, else its LevelTypes weight, else the All weight.
        // Moons already holding the item (an earlier round) are left as they are.
        static void StartOfRoundAwake()
        {
            var round = StartOfRound.Instance;
            foreach (var s in scrapItems)
            {
                if (!round.allItemsList.itemsList.Contains(s.item)) round.allItemsList.itemsList.Add(s.item);
                foreach (var level in round.levels)
                {
                    if (level.spawnableScrap.Exists(x => x.spawnableItem == s.item)) continue;
                    if (s.customLevelRarities.TryGetValue(level.name, out int w)
                        || (Enum.TryParse(level.name, out Levels.LevelTypes type) && type.ToString() == level.name
                            && s.levelRarities.TryGetValue(type, out w))
                        || s.levelRarities.TryGetValue(Levels.LevelTypes.All, out w))
                        level.spawnableScrap.Add(new SpawnableItemWithRarity(s.item, w));
                }
            }
        }
    }
}
