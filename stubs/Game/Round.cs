// Stand-in for the host game's rounds (Assembly-CSharp): round and ship managers, moons, the item list and the
// ES3 save files.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Unity.Netcode;
using UnityEngine;

public class SelectableLevel : ScriptableObject
{
    public string PlanetName;
    public List<SpawnableItemWithRarity> spawnableScrap = new();
    public int minScrap, maxScrap;
}

public class SpawnableItemWithRarity
{
    public Item spawnableItem;
    public int rarity;
    public SpawnableItemWithRarity(Item spawnableItem, int rarity) { this.spawnableItem = spawnableItem; this.rarity = rarity; }
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new();
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;
    public SelectableLevel currentLevel;
    public List<GrabbableObject> lastSpawnedScrap = new();
    public List<(Vector3 position, float range, float loudness)> noises = new();

    // Picks minScrap..maxScrap-1 items by rarity weight and spawns them on the moon's floor, outside the ship.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnScrapInLevel()
    {
        lastSpawnedScrap.Clear();
        var pool = currentLevel.spawnableScrap.Where(s => s != null && s.spawnableItem && s.rarity > 0).ToList();
        int total = pool.Sum(s => s.rarity);
        var refs = new List<NetworkObjectReference>();
        var values = new List<int>();
        for (int n = total > 0 ? Random.Range(currentLevel.minScrap, currentLevel.maxScrap) : 0; n > 0; n--)
        {
            int r = Random.Range(0, total);
            var item = pool.First(s => (r -= s.rarity) < 0).spawnableItem;
            var at = GameWorld.FloorBelow(new Vector3(Random.Range(12f, 30f), 5f, Random.Range(-10f, 30f))) + Vector3.up * item.verticalOffset;
            var g = GameWorld.Place(item, at);
            refs.Add(g.NetworkObject);
            values.Add((int)(Random.Range(item.minValue, item.maxValue) * 0.4f));
            lastSpawnedScrap.Add(g);
        }
        waitForScrapToSpawnToSync(refs.ToArray(), values.ToArray());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void waitForScrapToSpawnToSync(NetworkObjectReference[] spawnedScrap, int[] scrapValues)
    {
        for (int i = 0; i < spawnedScrap.Length; i++)
            if (spawnedScrap[i].TryGet(out var no)) no.GetComponent<GrabbableObject>().SetScrapValue(scrapValues[i]);
    }

    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f, int timesPlayedInSameSpot = 0,
        bool noiseIsInsideClosedShip = false, int noiseID = 0)
    {
        // This stub ignores timesPlayedInSameSpot, noiseIsInsideClosedShip and noiseID, and only
        // records and prints the noise, unlike the game's version, which also lets listening
        // enemies within range hear it.
        noises.Add((noisePosition, noiseRange, noiseLoudness));
        Engine.Print($"noise at {noisePosition}, range {noiseRange:0.#}, loudness {noiseLoudness:0.##}");
    }
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public AllItemsList allItemsList;
    public SelectableLevel[] levels;
    public PlayerControllerB[] allPlayerScripts;
    public bool inShipPhase = true, hangarDoorsClosed;
    public int collidersAndRoomMaskAndDefault = (1 << 0) | (1 << 8);

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        Instance = this;
        allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
        allItemsList.itemsList.AddRange(GameWorld.VanillaItems);
        levels = GameWorld.Moons;
        allPlayerScripts = new[] { GameWorld.Local, GameWorld.Other };
        inShipPhase = false;
    }

    // Spawns back, where they were saved, the items SaveItemsInShip kept.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadShipGrabbableItems()
    {
        string file = GameNetworkManager.Instance.currentSaveFileName;
        if (!ES3.KeyExists("shipGrabbableItemIDs", file)) return;
        var ids = ES3.Load<int[]>("shipGrabbableItemIDs", file);
        var pos = ES3.Load<Vector3[]>("shipGrabbableItemPos", file);
        var values = ES3.Load<int[]>("shipScrapValues", file);
        var data = ES3.Load<int[]>("shipItemSaveData", file);
        for (int i = 0; i < ids.Length; i++)
        {
            if (ids[i] < 0 || ids[i] >= allItemsList.itemsList.Count) continue;
            var item = allItemsList.itemsList[ids[i]];
            var g = GameWorld.Place(item, pos[i]);
            g.scrapPersistedThroughRounds = true;
            g.SetScrapValue(values[i]);
            if (item.saveItemVariable) g.LoadItemSaveData(data[i]);
        }
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public string currentSaveFileName = "LCSaveFile1";
    public PlayerControllerB localPlayerController;

    // Saves every item lying in the ship: its allItemsList index, position, value and, where the item keeps one, its save data.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveItemsInShip()
    {
        var all = StartOfRound.Instance.allItemsList.itemsList;
        var items = FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None)
            .Where(g => !g.isHeld && !g.deactivated && all.Contains(g.itemProperties) && GameWorld.InShip(g.transform.position)).ToArray();
        string file = currentSaveFileName;
        ES3.Save("shipGrabbableItemIDs", items.Select(g => all.IndexOf(g.itemProperties)).ToArray(), file);
        ES3.Save("shipGrabbableItemPos", items.Select(g => g.transform.position).ToArray(), file);
        ES3.Save("shipScrapValues", items.Select(g => g.scrapValue).ToArray(), file);
        ES3.Save("shipItemSaveData", items.Select(g => g.itemProperties.saveItemVariable ? g.GetItemDataToSave() : 0).ToArray(), file);
    }
}

// Easy Save 3: keys kept in one JSON file per save, "<filePath>.es3.json" in the working directory.
public static class ES3
{
    static readonly JsonSerializer Json = JsonSerializer.Create(new JsonSerializerSettings { Converters = { new Vector3Json() } });

    /// <summary>
    /// Easy Save 3 itself resolves a relative file path under Application.persistentDataPath and
    /// uses its own format, not a JSON file beside the working directory.
    /// </summary>
    static string PathOf(string filePath) => Path.Combine(Directory.GetCurrentDirectory(), filePath + ".es3.json");

    static JObject Read(string filePath) => File.Exists(PathOf(filePath)) ? JObject.Parse(File.ReadAllText(PathOf(filePath))) : new JObject();

    public static void Save<T>(string key, T value, string filePath)
    {
        var o = Read(filePath);
        o[key] = JToken.FromObject(value, Json);
        File.WriteAllText(PathOf(filePath), o.ToString());
    }

    public static T Load<T>(string key, string filePath) => Read(filePath).TryGetValue(key, out var t)
        ? t.ToObject<T>(Json) : throw new KeyNotFoundException($"Key \"{key}\" was not found in {filePath}");

    public static bool KeyExists(string key, string filePath) => Read(filePath).ContainsKey(key);

    public static void DeleteKey(string key, string filePath)
    {
        var o = Read(filePath);
        if (o.Remove(key)) File.WriteAllText(PathOf(filePath), o.ToString());
    }

    class Vector3Json : JsonConverter<Vector3>
    {
        public override void WriteJson(JsonWriter w, Vector3 v, JsonSerializer s) => new JArray(v.x, v.y, v.z).WriteTo(w);
        public override Vector3 ReadJson(JsonReader r, System.Type t, Vector3 old, bool has, JsonSerializer s)
        {
            var a = JArray.Load(r);
            return new Vector3((float)a[0], (float)a[1], (float)a[2]);
        }
    }
}
