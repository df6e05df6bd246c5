// The start: what BepInEx and the player would do. It starts the game stand-in's world as host, loads
// the mod the way BepInEx does (a new GameObject with the plugin added, its DLL, lootbundle and sounds
// beside this program), lets the game start its round scene, then turns each command line into the
// player's or the game's action and runs the engine's frames.
using System;
using System.Globalization;
using System.Linq;
using GameNetcodeStuff;
using LootMod;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LootModExample;

/// <summary>
/// Static driver that every command goes through; Start must have run before Do, and each command
/// acts on the local player that GameWorld.Local returns.
/// </summary>
public static class Host
{
    /// <summary>
    /// Fixed engine step used for every Tick. Walking at 4 m/s moves 4 × 0.02 = 0.08 m per frame.
    /// </summary>
    const float Frame = 0.02f;
    /// <summary>
    /// Keeps Start to a single run: a second call returns before touching the world again.
    /// </summary>
    static bool started;

    static PlayerControllerB Me => GameWorld.Local;

    public static void Start()
    {
        if (started) return;
        started = true;
        // The world is made first, the plugin object is added into it, and only then does the
        // round start, so the plugin is present when StartRound runs; one frame follows.
        GameWorld.Create();
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        GameWorld.StartRound();
        Engine.Tick(Frame);
    }

    public static void Wait(float seconds)
    {
        // Rounds up to whole frames, and the 1e-4 slack keeps float drift from adding an extra
        // step. Wait(0.05) runs at t = 0, 0.02 and 0.04, so three ticks (0.06 s). Wait(0) or a
        // negative time runs none.
        for (float t = 0; t < seconds - 1e-4f; t += Frame) Engine.Tick(Frame);
    }

    /// Every item in the world, numbered from 1 in spawn order.
    public static GrabbableObject[] Items() =>
        Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None).OrderBy(g => g.NetworkObjectId).ToArray();

    /// <summary>
    /// Items carrying a LootTag show its id; any other item shows its item name.
    /// </summary>
    public static string Id(GrabbableObject g) => g.GetComponent<LootTag>()?.id ?? g.itemProperties.itemName;

    /// <summary>
    /// Invariant culture, so "1.5" parses the same under any locale; bad text throws
    /// FormatException, which Do turns into a message.
    /// </summary>
    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    /// Runs one command line and the frame after it; false when it could not be done.
    public static bool Do(string line)
    {
        // Runs of spaces give no empty words. A blank line fails with no message and no frame run.
        var a = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (a.Length == 0) return false;
        string error;
        // Run returns null on success, or else the text to print. A failed command prints that
        // text and runs no frame.
        try { error = Run(a); }
        catch (FormatException) { error = "not a number in: " + line.Trim(); }
        if (error != null) { Console.WriteLine(error); return false; }
        Engine.Tick(Frame);
        return true;
    }

    /// <summary>
    /// Reads a[1] as a 1-based position in the current Items() list. A missing, non-numeric or
    /// out-of-range number gives null: "grab 3" with two items is null.
    /// </summary>
    static GrabbableObject Item(string[] a)
    {
        var items = Items();
        return a.Length > 1 && int.TryParse(a[1], out int n) && n >= 1 && n <= items.Length ? items[n - 1] : null;
    }

    static string Run(string[] a)
    {
        // Taken once before the switch; drop, pocket, use, release and q all refuse when it is
        // null.
        var held = Me.currentlyHeldObjectServer;
        switch (a[0])
        {
            case "land":
                // A name matching exactly (ignoring case), or any part of PlanetName, picks the
                // first such moon in Moons order; with no argument the first moon is used.
                var moon = a.Length > 1
                    ? GameWorld.Moons.FirstOrDefault(m => m.name.Equals(a[1], StringComparison.OrdinalIgnoreCase) ||
                        m.PlanetName.IndexOf(a[1], StringComparison.OrdinalIgnoreCase) >= 0)
                    : GameWorld.Moons[0];
                if (moon == null) return "no such moon: " + a[1];
                // Ids from before the spawn, so only the items SpawnScrapInLevel adds are printed.
                var before = Items().Select(g => g.NetworkObjectId).ToHashSet();
                RoundManager.Instance.currentLevel = moon;
                RoundManager.Instance.SpawnScrapInLevel();
                Console.WriteLine($"landed on {moon.PlanetName}");
                foreach (var g in Items().Where(g => !before.Contains(g.NetworkObjectId))) Console.WriteLine("  spawned " + Describe(g));
                return null;
            case "spawn":
                if (a.Length < 2) return "spawn <id> [value]";
                var item = StartOfRound.Instance.allItemsList.itemsList
                    .FirstOrDefault(i => i.spawnPrefab && i.spawnPrefab.GetComponent<LootTag>()?.id == a[1]);
                if (item == null) return "no such item: " + a[1];
                // Without a value, this is 40 % of a random int in [minValue, maxValue),
                // truncated: min 50 and max 100 draw 50–99, which gives 20–39.
                int value = a.Length > 2 ? int.Parse(a[2]) : (int)(UnityEngine.Random.Range(item.minValue, item.maxValue) * 0.4f);
                var cam = Me.gameplayCamera.transform;
                // The camera's forward with its height removed, so looking up or down still puts
                // the item 1.5 m ahead along the ground. Looking straight up or down leaves a zero
                // vector, and the item lands under the player.
                var fwd = new Vector3(cam.forward.x, 0, cam.forward.z).normalized;
                var spawned = GameWorld.SpawnItem(item, GameWorld.FloorBelow(Me.transform.position + fwd * 1.5f) + Vector3.up * item.verticalOffset, value);
                Console.WriteLine("spawned " + Describe(spawned));
                return null;
            case "list":
                foreach (var g in Items()) Console.WriteLine(Describe(g));
                // Only these two players are listed, each with its client id and health.
                foreach (var p in new[] { GameWorld.Local, GameWorld.Other })
                    Console.WriteLine($"player {p.playerClientId}: health {p.health}{(p.isPlayerDead ? " (dead)" : "")}");
                return null;
            case "grab":
                var target = Item(a);
                if (target == null) return "no such item";
                if (target.isHeld) return "that item is held";
                Me.GrabObject(target);
                return null;
            case "drop":
                if (held == null) return "nothing held";
                Me.DiscardHeldObject();
                return null;
            case "pocket":
                if (held == null) return "nothing held";
                Me.PocketHeld();
                return null;
            case "equip":
                if (!Me.ItemSlots.Any(i => i && i.isPocketed)) return "nothing in a pocket";
                Me.EquipPocketed();
                return null;
            case "use":
            case "release":
                if (held == null) return "nothing held";
                // The use and release commands share this path: use passes buttonDown true and
                // release passes false.
                Me.ActivateItem(a[0] == "use");
                return null;
            case "q":
                if (held == null) return "nothing held";
                Me.InteractLeftRight(false);
                return null;
            case "kick":
                // Acts as if the player's collider touched the item's trigger child. Items with no
                // GrabbableObjectPhysicsTrigger child, or a bad number, fail here.
                var touched = Item(a)?.GetComponentInChildren<GrabbableObjectPhysicsTrigger>();
                if (touched == null) return "nothing to touch on that item";
                touched.OnTriggerEnter(Me.GetComponent<Collider>());
                return null;
            case "look":
                if (a.Length < 3) return "look <yaw> <pitch>";
                // Yaw turns the body, while pitch goes on the camera's local rotation, so the
                // camera's forward combines both.
                Me.transform.rotation = Quaternion.Euler(0, F(a[1]), 0);
                Me.gameplayCamera.transform.localRotation = Quaternion.Euler(F(a[2]), 0, 0);
                return null;
            case "walk":
                if (a.Length < 3) return "walk <x> <z>";
                var to = new Vector3(F(a[1]), 0, F(a[2]));
                // Moves on x and z only, up to 0.08 m per frame, and ticks each step until within
                // 0.01 m of the target. A 1 m walk takes 13 frames.
                for (var p = Me.transform.position; Vector3.Distance(new Vector3(p.x, 0, p.z), to) > 0.01f; p = Me.transform.position)
                {
                    // the feet follow the level's surface, stepping up at most half a metre
                    var step = Vector3.MoveTowards(new Vector3(p.x, 0, p.z), to, 4f * Frame);
                    // The floor is looked up from 0.2 m above the current feet height, at the new
                    // x and z.
                    step.y = GameWorld.FloorBelow(step + Vector3.up * (p.y + 0.2f)).y;
                    // Velocity is the step over one frame: a full 0.08 m step gives 4 m/s.
                    Me.thisController.velocity = (step - p) / Frame;
                    Me.transform.position = step;
                    Engine.Tick(Frame);
                }
                // Cleared so the frames after the walk see the player standing still.
                Me.thisController.velocity = Vector3.zero;
                return null;
            case "enemy":
                var f = Me.transform.forward;
                // Placed 2.5 m along the body's forward, on the floor below that point; with no
                // name, "plain" is asked for.
                var enemy = GameWorld.SpawnEnemy(a.Length > 1 ? a[1] : "plain", GameWorld.FloorBelow(Me.transform.position + f * 2.5f));
                if (enemy == null) return "no such enemy: " + a[1];
                Console.WriteLine($"{enemy.name} at {enemy.transform.position}");
                return null;
            case "wait":
                if (a.Length < 2) return "wait <seconds>";
                // Wait runs its own frames, and Do then runs one more after the command.
                Wait(F(a[1]));
                return null;
            case "client":
                NetworkManager.Singleton.StartClient();
                return null;
            case "host":
                NetworkManager.Singleton.StartHost();
                return null;
            case "save":
                GameNetworkManager.Instance.SaveItemsInShip();
                return null;
            case "load":
                // Items lying in the ship are destroyed first so the loaded ones do not double up.
                // Unity destroys objects at the end of the frame, so a frame runs before loading.
                foreach (var g in Items().Where(g => !g.isHeld && GameWorld.InShip(g.transform.position))) Object.Destroy(g.gameObject);
                Engine.Tick(Frame);
                StartOfRound.Instance.LoadShipGrabbableItems();
                return null;
            default:
                return "unknown command: " + a[0];
        }
    }

    static string Describe(GrabbableObject g)
    {
        // Numbered from the same Items() order that grab and kick read, so a printed number can be
        // typed back.
        int n = Array.IndexOf(Items(), g) + 1;
        var p = g.transform.position;
        var r = g.transform.eulerAngles + Vector3.zero;
        // Pocketed is tested first, since a pocketed item also still counts as held.
        string state = g.isPocketed ? " pocketed" : g.isHeld ? " held" : "";
        return $"{n}. {Id(g)} ${g.scrapValue} at ({p.x:0.00}, {p.y:0.00}, {p.z:0.00}) rot ({r.x:0}, {r.y:0}, {r.z:0}){state}";
    }
}
