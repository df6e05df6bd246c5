/*
 * Checks that the mod loads: the load log and written config file are read, and the items in the
 * game's list that carry a LootTag are counted. It also loads a second copy of the assembly from a
 * temporary folder that holds no bundle and checks that the copy prints a load error and registers
 * no entries. Finally it feeds CreateAll a bundle with the die's mesh line removed and expects
 * only that item to be missing.
 */
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using UnityEngine;
using Xunit;

public class LoadTests
{
    [Fact]
    public void LoadsWritesConfigAndRegistersEveryItem()
    {
        Assert.Contains(World.LoadLog, l => l.Contains("27/27 items registered"));
        var cfg = File.ReadAllText("BepInEx/config/Wee.Scrapalooza.cfg");
        Assert.Contains("[Items.Giant Die]", cfg);
        Assert.Contains("RarityMultiplier = 2", cfg);
        Assert.Equal(27, StartOfRound.Instance.allItemsList.itemsList.Count(i => i.spawnPrefab && i.spawnPrefab.GetComponent<LootMod.LootTag>()));
    }

    /// Loads a copy of the mod's DLL, as BepInEx would, from a folder without its bundle; returns the copy's entries.
    static IList LoadCopy(out string dir)
    {
        // The value is discarded, so this line matters only for what evaluating World.LoadLog does
        // before the copy is made.
        _ = World.LoadLog;
        dir = Directory.CreateTempSubdirectory().FullName;
        File.Copy(typeof(LootMod.Plugin).Assembly.Location, Path.Combine(dir, "LootMod.dll"));
        // A new AssemblyLoadContext lets the same assembly load a second time with its own static
        // fields, so the copy's Entries list is separate from the one the other tests use.
        var asm = new AssemblyLoadContext(dir).LoadFromAssemblyPath(Path.Combine(dir, "LootMod.dll"));
        // Cleared here so the assertion on the load error sees only what the copy's Plugin prints
        // when the component is added.
        Engine.Printed.Clear();
        new GameObject("BepInEx_Manager").AddComponent(asm.GetType("LootMod.Plugin"));
        // Entries is non-public and static, so it is read by reflection from the copy's own type
        // rather than from LootMod.LootItems as compiled into the tests.
        return (IList)asm.GetType("LootMod.LootItems").GetField("Entries", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
    }

    [Fact]
    public void WithoutTheBundleNothingIsRegistered()
    {
        var entries = LoadCopy(out var dir);
        Assert.Contains(Engine.Printed, l => l.Contains("Could not load " + Path.Combine(dir, "lootbundle")));
        Assert.Empty(entries);
    }

    [Fact]
    public void AnItemWhoseMeshIsMissingIsLeftOut()
    {
        World.Reset();
        var path = Path.Combine(Path.GetTempPath(), "lootbundle-without-die");
        // The bundle is read as text lines, and every line naming the die's mesh asset is dropped.
        File.WriteAllLines(path, File.ReadAllLines(Path.Combine(LootMod.Plugin.PluginDir, "lootbundle"))
            .Where(l => !l.Contains("meshes/giant_die.asset")));
        var manifest = (LootMod.Manifest)typeof(LootMod.Plugin).GetMethod("LoadManifest", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        // The count taken before CreateAll marks where the new entries start, so they can be
        // inspected and then removed to leave the shared list as it was.
        int before = LootMod.LootItems.Entries.Count;
        LootMod.LootItems.CreateAll(AssetBundle.LoadFromFile(path), manifest);
        var added = LootMod.LootItems.Entries.Skip(before).ToList();
        LootMod.LootItems.Entries.RemoveRange(before, added.Count);
        Assert.True(World.Said("Giant_Die: System.Exception: mesh/material missing from bundle"));
        // 27 items less the die gives 26.
        Assert.Equal(26, added.Count);
        Assert.DoesNotContain(added, e => e.m.id == "Giant_Die");
    }
}
