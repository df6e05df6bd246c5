using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using HarmonyLib;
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

    /// Loads a copy of the mod's DLL, as BepInEx would, from a folder holding only the given bundle text;
    /// returns the copy's registered entries. Patches the copy made are taken off again.
    static IList LoadCopy(string bundle, out string dir)
    {
        _ = World.LoadLog;
        dir = Directory.CreateTempSubdirectory().FullName;
        File.Copy(typeof(LootMod.Plugin).Assembly.Location, Path.Combine(dir, "LootMod.dll"));
        if (bundle != null) File.WriteAllText(Path.Combine(dir, "lootbundle"), bundle);
        var asm = new AssemblyLoadContext(dir).LoadFromAssemblyPath(Path.Combine(dir, "LootMod.dll"));
        Engine.Printed.Clear();
        new GameObject("BepInEx_Manager").AddComponent(asm.GetType("LootMod.Plugin"));
        foreach (var m in Harmony.GetAllPatchedMethods().ToList())
        {
            var info = Harmony.GetPatchInfo(m);
            foreach (var p in info.Prefixes.Concat(info.Postfixes).Where(p => p.PatchMethod.DeclaringType.Assembly == asm))
                new Harmony(p.owner).Unpatch(m, p.PatchMethod);
        }
        return (IList)asm.GetType("LootMod.LootItems").GetField("Entries", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
    }

    [Fact]
    public void WithoutTheBundleNothingIsRegistered()
    {
        var entries = LoadCopy(null, out var dir);
        Assert.Contains(Engine.Printed, l => l.Contains("Could not load " + Path.Combine(dir, "lootbundle")));
        Assert.Empty(entries);
    }

    [Fact]
    public void AnItemWhoseMeshIsMissingIsLeftOut()
    {
        var bundle = File.ReadAllLines(Path.Combine(Path.GetDirectoryName(typeof(LootMod.Plugin).Assembly.Location), "lootbundle"))
            .Where(l => !l.Contains("meshes/giant_die.asset"));
        var entries = LoadCopy(string.Join("\n", bundle), out _);
        Assert.Contains(Engine.Printed, l => l.Contains("Giant_Die") && l.Contains("missing from bundle"));
        Assert.Equal(26, entries.Count);
        Assert.Contains(Engine.Printed, l => l.Contains("26/27 items registered"));
    }
}
