// The one world the tests share: the game stand-in's world started as host, the mod loaded by the
// loader's path (with a config file a player edited beforehand) and the round scene started, all through
// the example's start. Tests run one at a time and each begins from an empty floor.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using LootModExample;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class World
{
    public static readonly List<string> LoadLog;
    /// The weights each moon's table held once the round scene started, before any landing.
    public static readonly Dictionary<(string moon, string item), int> Registered = new();

    static World()
    {
        if (Directory.Exists("BepInEx")) Directory.Delete("BepInEx", true);
        foreach (var f in Directory.GetFiles(".", "*.es3*")) File.Delete(f);
        Directory.CreateDirectory("BepInEx/config");
        File.WriteAllText("BepInEx/config/Wee.Scrapalooza.cfg", string.Join("\n",
            "[General]", "RarityMultiplier = 2", "",
            "[Items.Cap Gun]", "Enabled = false", "",
            "[Items.Rubber Duck]", "SpawnWeightScale = 0.5", "",
            "[Items.Frying Pan]", "HitForce = 3", "",
            "[Items.Suspicious Mug]", "BlastKillRadius = 3", "BlastDamageRadius = 6.5", "",
            "[Items.Novelty Cell Phone]", "RingSound = AlarmBell", ""));
        UnityEngine.Random.InitState(7);
        Engine.Printed.Clear();
        Host.Start();
        LoadLog = Engine.Printed.ToList();
        foreach (var moon in GameWorld.Moons)
            foreach (var s in moon.spawnableScrap)
                Registered[(moon.name, s.spawnableItem.itemName)] = s.rarity;
    }

    public static PlayerControllerB Me => GameWorld.Local;

    /// Clears the floor, puts both players back on their feet and the local one at the origin.
    public static void Reset()
    {
        foreach (var g in Host.Items()) Object.Destroy(g.gameObject);
        foreach (var e in Object.FindObjectsByType<EnemyAI>(FindObjectsSortMode.None)) Object.Destroy(e.gameObject);
        foreach (var p in new[] { GameWorld.Local, GameWorld.Other })
        {
            p.health = 100; p.isPlayerDead = false; p.isPlayerControlled = true; p.criticallyInjured = false;
            p.currentlyHeldObjectServer = null; p.isHoldingObject = false; p.sprintMeter = 1f;
            System.Array.Clear(p.ItemSlots);
        }
        Host.Do("look 0 0");
        Me.transform.position = Vector3.zero;
        Engine.Tick(0.02f);
        Engine.Printed.Clear();
    }

    /// One of the mod's items on the floor in front of the player; with hold, in the player's hand.
    public static GrabbableObject Spawn(string id, int value = 40, bool hold = false)
    {
        Reset();
        Assert.True(Host.Do($"spawn {id} {value}"));
        Host.Wait(1f);
        var g = Host.Items().Last();
        if (hold) Assert.True(Host.Do($"grab {Host.Items().Length}"));
        return g;
    }

    public static bool Said(string part) => Engine.Printed.Any(l => l.Contains(part));
    public static int Count(string part) => Engine.Printed.Count(l => l.Contains(part));
    public static void Do(params string[] lines) { foreach (var l in lines) Assert.True(Host.Do(l), l); }
}
