/*
 * Sets up the plugin: it binds the general config options, reads the JSON manifest embedded in the
 * assembly, and loads the "lootbundle" asset bundle and the "sounds" folder from the plugin's own
 * directory. It then registers the items, initializes the helper systems and applies the Harmony
 * patches. The Manifest classes are plain serializable holders that Newtonsoft fills by matching
 * JSON field names to field names; ManifestItem carries each item's values, including spawn data,
 * clip names, offsets, animated parts and tint. If the bundle fails to load, Awake returns before
 * any item, helper or patch is set up. A failure while patching spawn balance only logs a warning.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using GameNetcodeStuff;

namespace LootMod
{
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency("evaisa.lethallib")]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "Wee.Scrapalooza";
        public const string NAME = "Scrapalooza";
        public const string VERSION = "1.0.1";

        /// <summary>
        /// Static copies of the logger and config, assigned in Awake and null before it runs.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;
        internal static ConfigFile Cfg;
        internal static ConfigEntry<float> RarityMultiplier;
        internal static ConfigEntry<bool> AutoBalance, OverrideOtherMods;
        internal const float ScrapMult = 0.4f;
        internal static string PluginDir;
        /// <summary>
        /// Appended to the RarityMultiplier description, so the per-item explanation appears once
        /// in the config file, next to the general settings.
        /// </summary>
        internal const string ItemsNote =
            "\nPer-item settings ([Items.<name>] sections below):\n" +
            "  Enabled: false = that item never spawns (it stays in the game, so saves that already have one keep it).\n" +
            "  SpawnWeightScale: how often it spawns, on every moon: 1 = normal, 0.5 = half as often, 2 = twice as often (0 = never).\n" +
            "  HitForce (weapons and thrown items): enemy HP per hit (shovel 1); players take 20 for 1-2, 30 for 3-4. Thrown items: 0 = harmless.\n" +
            "  BlastKillRadius / BlastDamageRadius (explosives): instant-kill / damage radius in meters. Jetpack 5 / 6, landmine 5.7, lightning 2.4.";

        /// <summary>
        /// Builds the config section "Items.&lt;name&gt;" by dropping the characters = newline tab
        /// backslash double quote apostrophe and square brackets, which BepInEx does not accept in
        /// section names; for example a name "Rubber [Duck]" gives "Items.Rubber Duck".
        /// </summary>
        internal static string Section(ManifestItem m) =>
            "Items." + new string(m.name.Where(c => "=\n\t\\\"'[]".IndexOf(c) < 0).ToArray());

        void Awake()
        {
            Log = Logger;
            Cfg = Config;
            // Directory of the plugin assembly; the bundle and the sounds folder are both resolved
            // against it.
            PluginDir = Path.GetDirectoryName(Info.Location);
            RarityMultiplier = Config.Bind("General", "RarityMultiplier", 1.0f,
                "Multiplies every Scrapalooza item's spawn weights (default: about 1 in 3 scrap items on a moon is ours). " +
                "0.5 = half as common, 2 = twice as common. Vanilla scrap is unaffected.\n" + ItemsNote);
            AutoBalance = Config.Bind("General", "AutoBalance", true,
                "At every landing, balance Scrapalooza's spawn weights against that moon's own scrap (also moons from " +
                "other mods): about 1 in 3 picks, same average value. Off = fixed weights (moons from other mods get " +
                "an average vanilla moon's).");
            OverrideOtherMods = Config.Bind("General", "OverrideOtherMods", true,
                "AutoBalance runs after other mods' scrap changes, so Scrapalooza's weights are the ones used. Off = " +
                "it runs first, and other mods (e.g. a scrap-config mod you use to tune Scrapalooza items) can change " +
                "them afterwards.");

            // The manifest is read before the bundle, so an exception while loading it leaves
            // Awake before anything else happens.
            Manifest m = LoadManifest();
            string bundlePath = Path.Combine(PluginDir, "lootbundle");
            AssetBundle bundle = AssetBundle.LoadFromFile(bundlePath);
            if (bundle == null) { Log.LogError($"Could not load {bundlePath}"); return; }

            Sounds.LoadAll(Path.Combine(PluginDir, "sounds"));
            LootItems.CreateAll(bundle, m);
            WobbleBag.Init();
            ExplosiveHit.Init();
            PhoneRing.Init();
            Extinguisher.Init();
            Talker.Init();

            var harmony = new Harmony(GUID);
            // Applies every [HarmonyPatch] class in this assembly, including all those in
            // Patches.cs.
            harmony.PatchAll(Assembly.GetExecutingAssembly());
            // Spawn balancing is patched by hand inside a try, so an exception there leaves the
            // items and the other patches working with fixed weights.
            try { SpawnBalance.Apply(harmony); }
            catch (Exception e) { Log.LogWarning($"spawn balance not patched, fixed weights only: {e.Message}"); }
            // The first count is what LootItems registered and the second is the manifest length,
            // so a gap between them shows entries that were not registered.
            Log.LogInfo($"{NAME} {VERSION}: {LootItems.Entries.Count}/{m.items.Length} items registered");
        }

        /// <summary>
        /// Reads the embedded resource "manifest.json" as one string and deserializes it; if the
        /// resource is absent the stream is null and the StreamReader constructor throws.
        /// </summary>
        static Manifest LoadManifest()
        {
            using Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("manifest.json");
            using var r = new StreamReader(s);
            return JsonConvert.DeserializeObject<Manifest>(r.ReadToEnd());
        }
    }

    /// <summary>
    /// Root of manifest.json: a single "items" array.
    /// </summary>
    [Serializable]
    public class Manifest
    {
        public ManifestItem[] items;
    }

    [Serializable]
    public class ManifestFloppy
    {
        public float from, to, amp, hz, stretch, gain;
        public float[] axis;
    }

    /// <summary>
    /// Read by PartWiggle: name picks the child "Part_&lt;name&gt;"; when "held" fades the motion
    /// out while not held, and "talk" parts are skipped there; spring, bob and spin choose the
    /// motion; amp, hz, phase and base set it.
    /// </summary>
    [Serializable]
    public class ManifestPart
    {
        public string name, when;
        public float[] pivot, axis;
        public float amp, hz, phase, @base;
        public bool spin, bob, spring;
    }

    [Serializable]
    public class ManifestJaw
    {
        public float[] pivot, axis;
        public float amp;
    }

    [Serializable]
    public class ManifestTint
    {
        public string[] mats;
        public float[][] palette;
    }

    [Serializable]
    public class ManifestItem
    {
        public string id, name, behaviour;
        public string sfxFrom;
        public string grabSfx, dropSfx;     // named clip from the mod's sounds folder
        public string anim;
        public string heldSound;
        public string drink;
        public string squeak;
        public bool step, thud, qthrow, dust, crush, disc;
        public int playerDamage;
        public int enemyHitEvery;
        public string useTip;
        public string shinyDir;
        public float[] useNoise;
        public ManifestFloppy floppy;
        public ManifestTint tint;
        public string[] hitSfx;
        public System.Collections.Generic.Dictionary<string, int> spawn;
        public int minValue, maxValue, rarity, force, fixedWeight;
        public float fixedMinAvg;
        public float weight, blastKill, blastDamage;   // blast radii in meters
        public float verticalOffset;
        public bool twoHanded, conductive;
        public float[] tip;                 // in the item's local space
        public float[] size;
        public float[] restingRotation, rotationOffset, positionOffset;
        public float[] emitPos, emitDir;
        public string[] spawnGroups, materials, variants;
        public ManifestPart[] parts;
        public ManifestJaw jaw;
    }
}
