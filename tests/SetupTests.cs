/*
 * Checks that config settings, vanilla donor sounds and effects, spawn-weight balancing on
 * landing, and value-based looks all take effect. E finds an entry by its manifest id, and Weight
 * reads a moon's current rarity for that entry's item. Tests that change shared state, such as the
 * item list, entry scales, static flags or the AutoBalance setting, restore it in finally blocks
 * so later tests see the usual world.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using LootMod;
using LootModExample;
using UnityEngine;
using Xunit;

public class SetupTests
{
    /// <summary>
    /// Single throws when the id is absent or appears twice, so a wrong id fails the test instead
    /// of matching nothing.
    /// </summary>
    static LootItems.Entry E(string id) => LootItems.Entries.Single(e => e.m.id == id);
    /// <summary>
    /// The moon is found by name and the scrap entry by item reference, and the rarity returned is
    /// the value at the time of the call.
    /// </summary>
    static int Weight(string moon, string id) =>
        GameWorld.Moons.Single(m => m.name == moon).spawnableScrap.Single(s => s.spawnableItem == E(id).item).rarity;

    [Fact]
    public void SettingsFromTheConfigFileTakeEffect()
    {
        World.Reset();
        // RarityMultiplier 2 doubles the manifest's weights; a disabled item and a scaled one follow their own settings.
        Assert.Equal(60, World.Registered[("ExperimentationLevel", "Giant Die")]);
        Assert.Equal(50, World.Registered[("Bramblewood", "Giant Die")]);
        Assert.Equal(0, World.Registered[("ExperimentationLevel", "Cap Gun")]);
        Assert.Equal(40, World.Registered[("Bramblewood", "Rubber Duck")]);
        Assert.Equal(3, ((Shovel)E("Frying_Pan").grab).shovelHitForce);
        var mug = E("Suspicious_Mug").prefab.GetComponent<LootTag>();
        Assert.Equal((3f, 6.5f), (mug.blastKill, mug.blastDamage));
        Assert.Equal("AlarmBell", PhoneRing.RingClip.name);
        // The balance prefix is picked out of all prefixes on SpawnScrapInLevel by its Harmony
        // owner id. Priority.Last puts it after prefixes of higher priority.
        var balance = Harmony.GetPatchInfo(AccessTools.Method(typeof(RoundManager), "SpawnScrapInLevel"))
            .Prefixes.Single(p => p.owner == Plugin.GUID);
        Assert.Equal(Priority.Last, balance.priority);
    }

    [Fact]
    public void AValueOutsideTheAcceptableListFallsBackToTheDefault()
    {
        World.Reset();
        var path = "BepInEx/config/Wee.Scrapalooza.cfg";
        // An invalid RememberFacing value is inserted directly under [General]. Clearing ShipYaw's
        // static mode field then makes the next Wanted call read the setting again.
        File.WriteAllText(path, File.ReadAllText(path).Replace("[General]", "[General]\nRememberFacing = Sideways\n"));
        typeof(ShipYaw).GetField("mode", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        // A vanilla item is used, so Wanted returning true depends on the mode covering items from
        // outside the mod.
        var toyCube = GameWorld.SpawnItem(StartOfRound.Instance.allItemsList.itemsList.First(i => i.itemName == "Toy cube"), Vector3.forward, 10);
        Assert.True(ShipYaw.Wanted(toyCube));
        Assert.Contains("RememberFacing = All", File.ReadAllText(path));
    }

    [Fact]
    public void RoundStartBorrowsDonorSoundsAndEffects()
    {
        var all = StartOfRound.Instance.allItemsList.itemsList;
        Item Vanilla(string n) => all.First(i => i.itemName == n);
        Assert.Equal(("MetalPickup", "MetalDrop"), (E("Fire_Extinguisher").item.grabSFX.name, E("Fire_Extinguisher").item.dropSFX.name));
        Assert.Equal("pickup1", E("Singing_Fish").item.grabSFX.name);
        // Either of the two drop clips is accepted.
        Assert.Contains(E("Giant_Die").item.dropSFX.name, new[] { "drop1", "drop2" });
        // Assert.Same checks reference identity: the loot item must hold the very clip object of
        // the vanilla donor.
        Assert.Same(Vanilla("Toy cube").grabSFX, E("Beach_Ball").item.grabSFX);
        Assert.Same(Vanilla("Flashlight").grabSFX, E("Old_Lantern").item.grabSFX);
        Assert.Same(Vanilla("Flashlight").itemIcon, E("Old_Lantern").item.itemIcon);
        Assert.Same(Vanilla("Shotgun").spawnPrefab.GetComponent<ShotgunItem>().noAmmoSFX, Extras.GunClick);
        Assert.Equal(new[] { "HitMetal1", "HitMetal2" }, ((Shovel)E("Frying_Pan").grab).hitSFX.Select(c => c.name));
        Assert.NotNull(Extinguisher.ParticleSrc);
        Assert.Equal(3, Drink.Gulp.Length);
        Assert.Contains(World.LoadLog, l => l.Contains("Borrowed vanilla sounds/effects for loot items"));
    }

    [Fact]
    public void AMissingDonorOnlyWarns()
    {
        World.Reset();
        var all = StartOfRound.Instance.allItemsList.itemsList;
        // Four donor items are taken out of the shared list and put back in finally, even if
        // LateSetup throws.
        var gone = all.Where(i => new[] { "Toy robot", "Flashlight", "Laser pointer", "Fancy lamp" }.Contains(i.itemName)).ToList();
        var done = typeof(LootItems).GetField("lateDone", BindingFlags.NonPublic | BindingFlags.Static);
        all.RemoveAll(gone.Contains);
        try
        {
            // Resetting the lateDone flag lets LateSetup run its borrowing step again within the
            // round that is already started.
            done.SetValue(null, false);
            LootItems.LateSetup(StartOfRound.Instance);
        }
        finally { all.AddRange(gone); }
        Assert.True(World.Said("Clockwork_Soldier: held sound of 'Toy robot' not found"));
        Assert.True(World.Said("Old_Lantern: vanilla FlashlightItem source missing"));
        Assert.True(World.Said("Lava_Lamp: Fancy lamp light not found"));
        Assert.True(World.Said("Borrowed vanilla sounds/effects for loot items"));
        // Even without its lamp donor, the lava lamp's held sound still gets a range of 5.
        Assert.Equal(5f, HeldSound.ById["Lava_Lamp"].range);
    }

    /// <summary>
    /// Group 1 is the other scrap's weight, group 2 the mod's weight and group 3 its share in
    /// percent. Last takes the most recent landing's line and throws if there is none.
    /// </summary>
    static Match BalanceLog() => Engine.Printed.Select(l => Regex.Match(l, @"spawn balance .*: others (\d+) .*-> ours (\d+) .*, (\d+)% of picks\)")).Last(m => m.Success);

    [Fact]
    public void LandingRebalancesTheModsWeightsForThatMoon()
    {
        World.Reset();
        Assert.True(Host.Do("land Experimentation"));
        var log = BalanceLog();
        int others = int.Parse(log.Groups[1].Value), ours = int.Parse(log.Groups[2].Value);
        Assert.Equal(ours, LootItems.Entries.Sum(e => Weight("ExperimentationLevel", e.m.id)));
        // For example, ours 50 and others 100 give 100 × 50 / 150 = 33.3, which rounds to 33%.
        Assert.Equal((int)System.Math.Round(100.0 * ours / (ours + others)), int.Parse(log.Groups[3].Value));
        // The weight after landing must differ from the one registered from config, which shows
        // that the rebalance overwrote it.
        Assert.NotEqual(World.Registered[("ExperimentationLevel", "Sandbag")], Weight("ExperimentationLevel", "Sandbag"));
        Assert.NotEmpty(RoundManager.Instance.lastSpawnedScrap);
    }

    [Fact]
    public void BalanceTakesAThirdWithCapsFixedWeightsOnRichMoonsAndCanBeOff()
    {
        World.Reset();
        var scales = LootItems.Entries.ToDictionary(e => e, e => e.spawnScale);
        // Setting scales to 1 or 0 makes each tilted weight depend only on the manifest rarity.
        // The original scales come back in finally.
        foreach (var e in LootItems.Entries) e.spawnScale = e.spawnScale > 0 ? 1 : 0;
        try
        {
            Assert.True(Host.Do("land Experimentation"));
            // Tilted items are those without a fixed weight that still spawn.
            var tilted = LootItems.Entries.Where(e => e.m.fixedWeight <= 0 && e.spawnScale > 0).ToList();
            // a third of the picks: the tilted items together weigh half the moon's own scrap
            var half = int.Parse(BalanceLog().Groups[1].Value) / 2.0;
            // A tolerance of one per item allows for each weight being rounded separately.
            Assert.InRange(tilted.Sum(e => Weight("ExperimentationLevel", e.m.id)), half - tilted.Count, half + tilted.Count);
            // neutral is the weight per rarity unit if the half were spread evenly, and each item
            // may reach at most four times its even share plus one. For example, half 60 and
            // rarities summing to 30 give neutral 2, so an item of rarity 5 must stay at or below
            // 41.
            var neutral = half / tilted.Sum(e => e.m.rarity);
            foreach (var e in tilted) Assert.True(Weight("ExperimentationLevel", e.m.id) <= e.m.rarity * neutral * 4 + 1, e.m.id);
            Assert.Equal(0, Weight("ExperimentationLevel", "Cap_Gun"));
            // the lava lamp (fixedMinAvg 40) spawns only on the rich moon; the sandbag (10) on both
            Assert.Equal((0, 6), (Weight("ExperimentationLevel", "Lava_Lamp"), Weight("ExperimentationLevel", "Sandbag")));
            Assert.True(Host.Do("land Bramblewood"));
            Assert.Equal((4, 6), (Weight("Bramblewood", "Lava_Lamp"), Weight("Bramblewood", "Sandbag")));
        }
        finally { foreach (var kv in scales) kv.Key.spawnScale = kv.Value; }

        // This snapshot of the second moon's weights must be unchanged after a landing with
        // AutoBalance off.
        var before = GameWorld.Moons[1].spawnableScrap.ToDictionary(s => s.spawnableItem, s => s.rarity);
        Plugin.AutoBalance.Value = false;
        try
        {
            // Cleared so that Said("spawn balance") sees only this landing.
            Engine.Printed.Clear();
            Assert.True(Host.Do("land Bramblewood"));
        }
        finally { Plugin.AutoBalance.Value = true; }
        Assert.False(World.Said("spawn balance"));
        Assert.All(GameWorld.Moons[1].spawnableScrap, s => Assert.Equal(before[s.spawnableItem], s.rarity));
    }

    [Fact]
    public void ValueChoosesCoverTintAndLavaColour()
    {
        // A value of 37 picks the var1 material, and setting the value to -3 switches it to var0.
        var soda = World.Spawn("Fizzy_Soda", 37);
        Assert.Equal("fizzy_soda__var1", soda.GetComponent<MeshRenderer>().sharedMaterials[0].name);
        soda.SetScrapValue(-3);
        Assert.Equal("fizzy_soda__var0", soda.GetComponent<MeshRenderer>().sharedMaterials[0].name);
        var duck = World.Spawn("Rubber_Duck", 7);
        // At value 7 the duck's first material takes this blue tint while its second stays white.
        Assert.Equal(new Color(90 / 255f, 200 / 255f, 1f), duck.GetComponent<MeshRenderer>().materials[0].GetColor("_BaseColor"));
        Assert.Equal(Color.white, duck.GetComponent<MeshRenderer>().materials[1].GetColor("_BaseColor"));
        var lamp = World.Spawn("Lava_Lamp", 8);
        // At value 8 the lava lamp's second material turns green.
        Assert.Equal(new Color(0.2f, 1, 0.25f), lamp.GetComponent<MeshRenderer>().materials[1].GetColor("_BaseColor"));
    }
}
