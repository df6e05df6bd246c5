/*
 * Builds one scrap item per manifest entry from an asset bundle and registers it with LethalLib.
 * For each item it loads the mesh and materials, then builds a network prefab with a renderer, any
 * articulating parts, a collider, an audio source and a scan node. It also adds a grab script
 * chosen by the behaviour string, a LootTag, the Item asset's settings, config overrides and
 * per-level spawn weights. Every item that builds is kept in Entries. LateSetup must run after
 * CreateAll, once StartOfRound's item list exists. It walks Entries and borrows sounds, icons and
 * script settings from vanilla items found by display name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Unity.Netcode;
using UnityEngine;

namespace LootMod;

static class LootItems
{
    /// <summary>
    /// What Create made for one item, kept so LateSetup can finish it. spawnScale is the combined
    /// weight multiplier from the item's config and the global rarity setting.
    /// </summary>
    internal class Entry
    {
        public ManifestItem m; public Item item; public GameObject prefab;
        public GrabbableObject grab; public AudioSource audio; public MeshRenderer renderer;
        public float spawnScale = 1f;
    }

    /// <summary>
    /// Only items whose Create finished are added here. A failed item is logged and left out.
    /// </summary>
    internal static readonly List<Entry> Entries = new();
    /// <summary>
    /// Keyed by the manifest id as written, not lowercased. Holds one cover material per manifest
    /// variant, in variant order.
    /// </summary>
    internal static readonly Dictionary<string, Material[]> Covers = new();

    /// <summary>
    /// Set only at the very end of LateSetup. An early return or an exception before then leaves it
    /// false, so a later call tries again.
    /// </summary>
    static bool lateDone;

    /// <summary>
    /// A null array or one shorter than three gives Vector3.zero, and any fourth or later value is
    /// ignored. So [0, 90, 0] gives (0, 90, 0) and [1, 2] gives zero.
    /// </summary>
    internal static Vector3 V(float[] a) => a == null || a.Length < 3 ? Vector3.zero : new Vector3(a[0], a[1], a[2]);

    /// <summary>
    /// Each item is built inside its own try. An item that throws (for instance one with a missing
    /// mesh) is logged, and the rest still load.
    /// </summary>
    internal static void CreateAll(AssetBundle bundle, Manifest manifest)
    {
        foreach (var m in manifest.items)
        {
            try { Entries.Add(Create(bundle, m)); }
            catch (Exception e) { Plugin.Log.LogError($"{m.id}: {e}"); }
        }
    }

    static Entry Create(AssetBundle bundle, ManifestItem m)
    {
        // Asset paths use the lowercased id, while every dictionary below is keyed by m.id
        // unchanged. An id of "Toy_Robot" therefore loads "assets/loot/meshes/toy_robot.asset" but
        // is stored under "Toy_Robot".
        var id = m.id.ToLowerInvariant();
        var mesh = bundle.LoadAsset<Mesh>($"assets/loot/meshes/{id}.asset");
        // One material per manifest material entry, found by its index alone: entry 0 is
        // "<id>__0.mat", entry 1 is "<id>__1.mat". The names in m.materials matter only to the
        // lava lamp and phone lookups.
        var mats = m.materials.Select((_, i) => bundle.LoadAsset<Material>($"assets/loot/materials/{id}__{i}.mat")).ToArray();

        // Optional shiny materials, used only when all of them are in the bundle.
        if (Shiny.Enabled && !string.IsNullOrEmpty(m.shinyDir))
        {
            var shinyMats = m.materials.Select((_, i) => bundle.LoadAsset<Material>($"assets/loot/materials/{id}__shiny{i}.mat")).ToArray();
            // All uses Unity's object-to-bool test, so a single null material rejects the whole
            // shiny set.
            if (shinyMats.All(x => x)) Shiny.Mats[m.id] = shinyMats;
            else Plugin.Log.LogWarning($"{id}: shiny materials missing from the bundle");
        }

        // Texture-cover variants.
        var covers = (m.variants ?? new string[0])
            .Select((_, k) => bundle.LoadAsset<Material>($"assets/loot/materials/{id}__var{k}.mat")).ToArray();
        // A missing mesh or any missing base material aborts this item, and CreateAll's catch logs
        // it. The shiny and cover loads above have already run by then.
        if (mesh == null || mats.Any(x => x == null)) throw new Exception("mesh/material missing from bundle");

        var item = ScriptableObject.CreateInstance<Item>();
        item.name = "Scrapalooza_" + m.id;

        var prefab = LethalLib.Modules.NetworkPrefabs.CreateNetworkPrefab("Scrapalooza_" + m.id);
        prefab.GetComponent<NetworkObject>().AutoObjectParentSync = false;
        prefab.layer = 6;
        prefab.tag = "PhysicsProp";
        // This matches item.restingRotation set further down, so the prefab starts in the pose it
        // lies in.
        prefab.transform.rotation = Quaternion.Euler(V(m.restingRotation));

        var filter = prefab.AddComponent<MeshFilter>();
        filter.sharedMesh = mesh;
        var renderer = prefab.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = mats;

        // Articulating parts, each placed at its pivot; every part needs its own mesh.
        var parts = m.parts ?? new ManifestPart[0];
        // Part meshes are loaded by index as "<id>__p0", "<id>__p1" and so on. The first missing
        // one aborts the whole item.
        var partTransforms = new Transform[parts.Length];
        for (var pi = 0; pi < parts.Length; pi++)
        {
            var pm = bundle.LoadAsset<Mesh>($"assets/loot/meshes/{id}__p{pi}.asset");
            if (pm == null) throw new Exception($"part mesh {pi} missing from bundle");
            var part = new GameObject("Part_" + parts[pi].name) { layer = 6 };
            // Each part is a child placed at its pivot and shares the main material array. Its
            // mesh is therefore drawn relative to that pivot, not the item's origin.
            part.transform.SetParent(prefab.transform, worldPositionStays: false);
            part.transform.localPosition = V(parts[pi].pivot);
            part.AddComponent<MeshFilter>().sharedMesh = pm;
            part.AddComponent<MeshRenderer>().sharedMaterials = mats;
            partTransforms[pi] = part.transform;
        }

        // The collider and every size below come from the main mesh's bounds only. Part meshes are
        // not included.
        var bounds = mesh.bounds;
        var collider = prefab.AddComponent<BoxCollider>();
        collider.center = bounds.center;
        // Each axis is at least 0.08 so flat meshes still have depth: a size of (0.5, 0.02, 0.3)
        // becomes (0.5, 0.08, 0.3).
        collider.size = Vector3.Max(bounds.size, Vector3.one * 0.08f);

        // The item's main sound source: fully 3D, linear falloff to 17 m, no doppler. Several grab
        // scripts below take it as their audio, and LateSetup later copies a donor's mixer group
        // onto it.
        var audio = prefab.AddComponent<AudioSource>();
        audio.playOnAwake = false;
        audio.spatialBlend = 1f;
        audio.rolloffMode = AudioRolloffMode.Linear;
        audio.maxDistance = 17f;
        audio.dopplerLevel = 0f;

        GrabbableObject grab;
        // Picks the grab script by behaviour. Any behaviour not listed, including "gun", gets a
        // plain PhysicsProp. Every branch sets grab, so it is non-null below.
        switch (m.behaviour)
        {
            case "dice":
            case "toss":
            case "throw":
                // StunGrenadeItem does the throwing; neither pin nor impact sets it off.
                var thrown = prefab.AddComponent<StunGrenadeItem>();
                thrown.explodeOnCollision = false;
                thrown.dontRequirePullingPin = true;
                thrown.chanceToExplode = 0f;
                thrown.spawnDamagingShockwave = false;
                thrown.DestroyGrenade = false;
                thrown.throwString = "Throw : [LMB]";
                thrown.itemAudio = audio;
                // LandPose is added only to these three throwing kinds, not to the explosive.
                prefab.AddComponent<LandPose>();
                grab = thrown;
                break;
            case "phone":
                grab = prefab.AddComponent<PhysicsProp>();
                prefab.AddComponent<PhoneRing>();
                break;
            case "extinguisher":
                grab = prefab.AddComponent<PhysicsProp>(); // LMB sprays
                prefab.AddComponent<Extinguisher>();
                break;
            case "oldlight":
                var old = prefab.AddComponent<FlashlightItem>();
                old.flashlightAudio = audio;
                old.changeMaterial = false;
                old.flashlightMesh = renderer;
                prefab.AddComponent<OldLightFlicker>();
                grab = old;
                break;
            case "explosive":
                // The explosive is the same StunGrenadeItem without impact or pin detonation. Its
                // blowing up goes through ExplosiveHit.
                var explosive = prefab.AddComponent<StunGrenadeItem>();
                explosive.explodeOnCollision = false;
                explosive.dontRequirePullingPin = true;
                explosive.chanceToExplode = 100f;
                explosive.spawnDamagingShockwave = false;
                explosive.DestroyGrenade = false;
                prefab.AddComponent<ExplosiveHit>();
                explosive.throwString = "Throw : [LMB]";
                explosive.itemAudio = audio;
                grab = explosive;
                break;
            case "whoopie":
                var wc = prefab.AddComponent<WhoopieCushionItem>();
                wc.whoopieCushionAudio = audio;
                grab = wc;
                AddPhysicsTrigger(prefab, wc, "Trigger",
                    layer: 13, bounds, sphere: false);
                break;
            case "ball":
                var ball = prefab.AddComponent<SoccerBallProp>();
                ball.soccerBallAudio = audio;
                var rigidbody = prefab.AddComponent<Rigidbody>();
                rigidbody.isKinematic = true;
                rigidbody.useGravity = true;
                // The trigger sphere's transform becomes the ball's collider reference.
                ball.ballCollider = AddPhysicsTrigger(prefab, ball, "Sphere",
                    layer: 11, bounds, sphere: true).transform;
                grab = ball;
                break;
            case "laser":
                var laser = prefab.AddComponent<FlashlightItem>();
                laser.flashlightAudio = audio;
                laser.changeMaterial = false;
                laser.flashlightMesh = renderer;
                grab = laser;
                break;
            case "weapon":
            case "squeak":
                var sword = prefab.AddComponent<Shovel>();
                sword.shovelAudio = audio;
                // A negative manifest force becomes 0. A squeak item with force 0 then swings with
                // force 0, which is the case SqueakPlayerPatch and SqueakEnemyPatch catch.
                sword.shovelHitForce = Math.Max(m.force, 0);
                grab = sword;
                break;
            case "lava":
                grab = prefab.AddComponent<PhysicsProp>();
                prefab.AddComponent<LavaLamp>();
                // Indices of the materials whose names contain "bubble", ignoring case. ["Glass",
                // "Bubble_Wax", "Metal"] gives [1]. LavaLamp.Start colours only these submeshes.
                LavaLamp.Glass[m.id] = m.materials
                    .Select((n, i) => n.ToLowerInvariant().Contains("bubble") ? i : -1)
                    .Where(i => i >= 0).ToArray();
                // LavaLamp.SetupLight places the lamp's light at this mesh centre.
                LavaLamp.Centre[m.id] = bounds.center;
                break;
            case "bag":
                grab = prefab.AddComponent<PhysicsProp>();
                prefab.AddComponent<WobbleBag>();
                break;
            case "talk":
                grab = prefab.AddComponent<PhysicsProp>();
                prefab.AddComponent<Talker>();
                break;
            case "play":
            case "squeeze":
                grab = prefab.AddComponent<PhysicsProp>(); // LMB makes the sound
                prefab.AddComponent<UseSound>();
                break;
            case "drink":
                grab = prefab.AddComponent<PhysicsProp>(); // LMB plays a gulp or an empty-can shake
                prefab.AddComponent<Drink>();
                break;
            case "boombox":
                // A real BoomboxItem with its own looping music source; LMB toggles music.
                var bb = prefab.AddComponent<BoomboxItem>();
                // A second AudioSource just for looping music, reaching 30 m, separate from the
                // item's main source. LateSetup later copies the vanilla boombox's routing and
                // falloff onto it.
                var bbAudio = prefab.AddComponent<AudioSource>();
                bbAudio.playOnAwake = false;
                bbAudio.loop = true;
                bbAudio.spatialBlend = 1f;
                bbAudio.dopplerLevel = 0f;
                bbAudio.rolloffMode = AudioRolloffMode.Linear;
                bbAudio.maxDistance = 30f;
                bb.boomboxAudio = bbAudio;
                bb.insertedBattery = new Battery(false, 1f);
                grab = bb;
                break;
            default:
                grab = prefab.AddComponent<PhysicsProp>();
                break;
        }
        grab.itemProperties = item;
        grab.grabbable = true;
        grab.grabbableToEnemies = true;
        grab.mainObjectRenderer = renderer;

        // Scan node at the centre of the mesh.
        var node = new GameObject("ScanNode") { layer = 22 };
        node.transform.SetParent(prefab.transform, worldPositionStays: false);
        node.transform.localPosition = bounds.center;
        // Box side = half the bounds diagonal, clamped to 0.25..1. A size of (0.4, 0.3, 0) has
        // diagonal 0.5 and gives 0.25; a 1 m cube gives 0.866.
        node.AddComponent<BoxCollider>().size = Vector3.one * Mathf.Clamp(bounds.size.magnitude * 0.5f, 0.25f, 1f);
        var scan = node.AddComponent<ScanNodeProperties>();
        scan.headerText = m.name;
        scan.subText = "Value: ";
        scan.nodeType = 2;
        scan.maxRange = 13;
        scan.minRange = 1;
        scan.requiresLineOfSight = true;

        if (parts.Length > 0)
            prefab.AddComponent<PartWiggle>();

        // Only the component is added here. Its clip data goes into HeldSound.ById during
        // LateSetup.
        if (!string.IsNullOrEmpty(m.heldSound) || (Sounds.ById.TryGetValue(m.id, out var snd) && snd.held))
            prefab.AddComponent<HeldSound>();
        if (m.floppy != null) prefab.AddComponent<Floppy>();
        if (m.tint != null) prefab.AddComponent<Tint>();
        // These id sets and tables are what the Harmony patches and helper classes look items up
        // in at run time. A crush item is also added to ThudPatch's set.
        if (m.qthrow) ThrowQ.Ids.Add(m.id);
        if (m.playerDamage > 0) PlayerDamagePatch.ById[m.id] = m.playerDamage;
        if (m.enemyHitEvery > 1) SqueakEnemyPatch.Every[m.id] = m.enemyHitEvery;
        if (m.thud) ThudPatch.Ids.Add(m.id);
        if (m.dust) DustPatch.Ids.Add(m.id);
        if (m.crush) { Crush.Ids.Add(m.id); ThudPatch.Ids.Add(m.id); }

        var tag = prefab.AddComponent<LootTag>();
        tag.id = m.id;
        tag.behaviour = m.behaviour;
        tag.disc = m.disc;
        // Items without a tip direction point backwards.
        tag.tip = V(m.tip) == Vector3.zero ? Vector3.back : V(m.tip).normalized;
        // Half the item's length along its tip: the extents are projected onto the tip's absolute
        // components. Extents (0.1, 0.05, 0.4) with tip back (0, 0, -1) give 0.4.
        tag.halfLen = Mathf.Abs(Vector3.Dot(bounds.extents, new Vector3(
            Mathf.Abs(tag.tip.x), Mathf.Abs(tag.tip.y), Mathf.Abs(tag.tip.z))));
        tag.blastKill = m.blastKill;   // the manifest's radii; explosives
        tag.blastDamage = m.blastDamage; // bind config overrides below

        item.itemName = m.name;
        item.spawnPrefab = prefab;
        item.isScrap = true;
        item.minValue = m.minValue;
        item.maxValue = m.maxValue;
        item.weight = m.weight;
        item.twoHanded = m.twoHanded;
        item.twoHandedAnimation = m.twoHanded;
        // A manifest anim overrides the default pose. "-" clears it to no animation.
        item.grabAnim = m.twoHanded ? "HoldLung" : ""; // the lung's raised two-handed pose
        if (!string.IsNullOrEmpty(m.anim)) item.grabAnim = m.anim == "-" ? "" : m.anim;
        item.isConductiveMetal = m.conductive;
        item.requiresBattery = false;
        item.itemSpawnsOnGround = true;
        item.highestSalePercentage = 80;
        item.restingRotation = V(m.restingRotation);
        item.rotationOffset = V(m.rotationOffset);
        item.positionOffset = V(m.positionOffset);
        item.verticalOffset = m.verticalOffset;
        // Vanilla variant arrays stay empty. Cover materials are kept in Covers instead.
        item.meshVariants = new Mesh[0];
        item.materialVariants = new Material[0];
        Covers[m.id] = covers;

        item.clinkAudios = new AudioClip[0];

        // Held-use verb shown in the hover prompt.
        item.toolTips =
            m.behaviour == "explosive" || m.behaviour == "dice" || m.behaviour == "throw" || m.behaviour == "toss" ? new[] { "Throw : [LMB]" } :
            m.behaviour == "extinguisher" ? new[] { "Spray : [LMB]" } :
            m.behaviour == "gun" ? new[] { "Shoot : [LMB]" } : new string[0];

        if (m.behaviour == "gun")
            item.syncUseFunction = true;
        if (m.behaviour == "squeeze")
        {
            item.syncUseFunction = true;
            // A squeeze item that can also be thrown with Q lists both prompts.
            item.toolTips = m.qthrow ? new[] { "Squeeze : [LMB]", "Throw : [Q]" } : new[] { "Squeeze : [LMB]" };
        }
        if (m.qthrow) item.syncInteractLRFunction = true;
        if (m.behaviour == "play")
        {
            item.syncUseFunction = true;
            // Without a useTip the prompt reads "Play : [LMB]".
            item.toolTips = new[] { (string.IsNullOrEmpty(m.useTip) ? "Play" : m.useTip) + " : [LMB]" };
        }
        if (m.behaviour == "phone")
            item.syncUseFunction = true;
        if (m.behaviour == "drink")
        {
            item.syncUseFunction = true;
            item.saveItemVariable = true;
            item.toolTips = new[] { "Drink : [LMB]" };
        }
        if (m.behaviour == "boombox")
        {
            item.syncUseFunction = true;
            item.toolTips = new[] { "Toggle music : [LMB]" };
        }
        if (m.behaviour == "throw")
            tag.hitForce = Plugin.Cfg.Bind(Plugin.Section(m), "HitForce", m.force > 0 ? m.force : 1, "").Value;
        if (m.behaviour == "extinguisher")
        {
            item.syncUseFunction = true;
            item.holdButtonUse = true;
            item.saveItemVariable = true;
        }
        // Weapons and squeak toys are one-handed items that still use the two-handed animation,
        // and they hold the button to swing.
        if (m.behaviour == "weapon" || m.behaviour == "squeak")
        {
            item.twoHanded = false;
            item.twoHandedAnimation = true;
            item.holdButtonUse = true;
            item.toolTips = new[] { "Swing : [LMB]" };
            // Only "weapon" takes its force from config, replacing the clamped manifest force set
            // on the Shovel. A squeak toy keeps the clamped value.
            if (m.behaviour == "weapon")
                ((Shovel)grab).shovelHitForce = Plugin.Cfg.Bind(
                    Plugin.Section(m), "HitForce", m.force,
                    "Force a swing lands on whatever it hits (enemies included).").Value;
        }
        // Every spawn group name gets a fresh ItemGroup whose asset name and itemSpawnTypeName are
        // both that name.
        item.spawnPositionTypes = (m.spawnGroups ?? new string[0])
            .Select(n => { var g = ScriptableObject.CreateInstance<ItemGroup>(); g.name = n; g.itemSpawnTypeName = n; return g; })
            .ToList();

        // Config binds per item: enable flag + spawn-weight multiplier
        bool enabled = Plugin.Cfg.Bind(Plugin.Section(m), "Enabled", true,
            "Whether this item spawns on the moon.").Value;
        // A disabled item gets 0, so every weight below rounds to 0. Otherwise the scale
        // multiplies the item's own factor by the global one: 1.5 × 2 = 3.
        float scale = (enabled ? 1f : 0f)
            * Plugin.Cfg.Bind(Plugin.Section(m), "SpawnWeightScale", 1f,
                "Multiplier on this item's LethalLib spawn weights (0 = never spawns).").Value
            * Plugin.RarityMultiplier.Value;
        // The explosive's radii on the tag are replaced by config values, with the manifest radii
        // as defaults.
        if (m.behaviour == "explosive")
        {
            tag.blastKill = Plugin.Cfg.Bind(Plugin.Section(m), "BlastKillRadius", m.blastKill,
                "Direct hits inside this many metres are lethal.").Value;
            tag.blastDamage = Plugin.Cfg.Bind(Plugin.Section(m), "BlastDamageRadius", m.blastDamage,
                "Other hits inside this many metres are chance damage.").Value;
        }

        // Spawn weights per level: the manifest's spawn table, else its rarity everywhere
        var lvlWeights = new Dictionary<LethalLib.Modules.Levels.LevelTypes, int>();
        var customWeights = new Dictionary<string, int>();
        // Each weight is the manifest weight times scale, rounded and floored at 0: rarity 20 with
        // scale 1.5 gives 30. Enum.TryParse here is case-sensitive, so a key that is not an exact
        // LevelTypes name goes to the custom table.
        foreach (var kv in m.spawn ?? new() { { "All", m.rarity } })
        {
            var w = Math.Max(0, Mathf.RoundToInt(kv.Value * scale));
            if (Enum.TryParse<LethalLib.Modules.Levels.LevelTypes>(kv.Key, out var lvl))
                lvlWeights[lvl] = w;
            else
                customWeights[kv.Key] = w; // e.g. modded levels
        }
        LethalLib.Modules.Items.RegisterScrap(item, lvlWeights, customWeights);

        // Every reference LateSetup needs is kept together in one entry.
        return new Entry { m = m, item = item, prefab = prefab, grab = grab, audio = audio, renderer = renderer, spawnScale = scale };
    }

    /// <summary>
    /// Adds a kinematic trigger child that carries a GrabbableObjectPhysicsTrigger
    /// for the item's script — a sphere or a box sized from the mesh bounds.
    /// </summary>
    static Collider AddPhysicsTrigger(GameObject root, GrabbableObject script, string name, int layer, Bounds bounds, bool sphere)
    {
        // The trigger sits at the mesh centre, on the layer the caller asks for.
        var go = new GameObject(name) { layer = layer, tag = "DoNotSet" };
        go.transform.SetParent(root.transform, worldPositionStays: false);
        go.transform.localPosition = bounds.center;
        Collider col;
        if (sphere)
        {
            var sc = go.AddComponent<SphereCollider>();
            // The sphere's radius is the largest half-size: extents (0.1, 0.2, 0.15) give 0.2.
            sc.radius = Mathf.Max(bounds.extents.x, bounds.extents.y, bounds.extents.z);
            col = sc;
        }
        else
        {
            var bc = go.AddComponent<BoxCollider>();
            // Each box axis is at least 0.15, a larger floor than the main collider's 0.08.
            bc.size = Vector3.Max(bounds.size, Vector3.one * 0.15f);
            col = bc;
        }
        col.isTrigger = true;
        var rb = go.AddComponent<Rigidbody>();
        // The trigger's own rigidbody is kinematic and without gravity, so physics does not move
        // it.
        rb.isKinematic = true;
        rb.useGravity = false;
        // The trigger's component is pointed back at the item's grab script.
        go.AddComponent<GrabbableObjectPhysicsTrigger>().itemScript = script;
        return col;
    }

    /// <summary>Copies a vanilla item's script settings of type T onto ours — sounds,
    /// audio cues and other serialized values.</summary>
    static void CopyFrom<T>(Item vanilla, Entry e) where T : GrabbableObject
    {
        // A missing donor only logs. The item keeps what Create gave it.
        if (vanilla == null || vanilla.spawnPrefab == null)
        {
            Plugin.Log.LogWarning($"{e.m.id}: vanilla {typeof(T).Name} source missing");
            return;
        }
        var src = vanilla.spawnPrefab.GetComponent<T>();
        // Nothing is copied when the item's script is not a T or the donor prefab has no T.
        if (e.grab is not T dst || src == null) return;

        // Copy every public or [SerializeField] instance field declared between T and
        // GrabbableObject. The ownership fields and those already set up in Create
        // are skipped.
        var skip = new HashSet<string>
        {
            "itemProperties", "grabbable", "mainObjectRenderer",
            // StunGrenadeItem settings set in Create.
            "explodeOnCollision", "dontRequirePullingPin", "chanceToExplode",
            "spawnDamagingShockwave", "DestroyGrenade", "throwString",
            // FlashlightItem settings set in Create.
            "changeMaterial", "flashlightMesh",
            // Shovel force bound from config.
            "shovelHitForce",
        };
        // Walks from T up to, but not including, GrabbableObject. DeclaredOnly takes each class's
        // own fields once per level, so GrabbableObject's fields are never copied.
        for (var t = typeof(T); t != null && t != typeof(GrabbableObject); t = t.BaseType)
        {
            foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public
                | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                // Readonly fields are skipped.
                if (skip.Contains(field.Name) || field.IsInitOnly) continue;
                // Private fields are copied only when marked [SerializeField].
                if (!field.IsPublic && field.GetCustomAttribute<SerializeField>() == null) continue;
                var v = field.GetValue(src);
                // references rooted in the vanilla prefab (audio sources, light lists)
                // would point the clone at its donor's own components
                if (v is Component c && c && c.transform.IsChildOf(vanilla.spawnPrefab.transform)) continue;
                if (v is GameObject g && g && g.transform.IsChildOf(vanilla.spawnPrefab.transform)) continue;
                field.SetValue(dst, v);
            }
        }
        // Item asset-level throw sound too
        e.item.throwSFX = vanilla.throwSFX ?? e.item.throwSFX;
    }

    /// <summary>
    /// Clones a vanilla light's bulb and glow onto the item, placed at the manifest's
    /// emit position and aimed along its emit direction, and takes the donor's
    /// battery and use settings.
    /// </summary>
    static void SetupLaser(Item vanilla, Entry e)
    {
        // The donor's serialized fields come first. The bulbs cloned below then replace the
        // flashlightBulb and flashlightBulbGlow references.
        CopyFrom<FlashlightItem>(vanilla, e);
        var laser = (FlashlightItem)e.grab;
        var beam = vanilla?.spawnPrefab?.GetComponent<FlashlightItem>();
        // Without a donor FlashlightItem no light is cloned, and the battery and use settings
        // below stay as Create set them.
        if (beam == null) return;

        var pos = V(e.m.emitPos);
        var dir = V(e.m.emitDir);
        // The local function reads dir when it is called. The zero-direction fallback set just
        // below therefore applies to both clones.
        Light Clone(Light l, string name)
        {
            if (l == null) return null;
            var go = UnityEngine.Object.Instantiate(l.gameObject, e.prefab.transform, worldPositionStays: false);
            go.name = name;
            go.transform.localPosition = pos;
            // Light beams along the GameObject's forward, whatever the parent does.
            go.transform.localRotation = Quaternion.LookRotation(dir, Vector3.forward);
            go.transform.localScale = Vector3.one;
            return go.GetComponent<Light>();
        }
        if (dir == Vector3.zero) dir = Vector3.forward;
        laser.flashlightBulb = Clone(beam.flashlightBulb, "laserLight");
        laser.flashlightBulbGlow = Clone(beam.flashlightBulbGlow, "laserGlow");
        // Both clones start switched off.
        if (laser.flashlightBulb) laser.flashlightBulb.enabled = false;
        if (laser.flashlightBulbGlow) laser.flashlightBulbGlow.enabled = false;

        // Battery and use settings follow the donor.
        e.item.requiresBattery = vanilla.requiresBattery;
        e.item.batteryUsage = vanilla.batteryUsage;
        e.item.automaticallySetUsingPower = vanilla.automaticallySetUsingPower;
        e.item.holdButtonUse = vanilla.holdButtonUse;
        e.item.itemIsTrigger = vanilla.itemIsTrigger;
        e.item.toolTips = vanilla.toolTips;
        // The item gets its own new Battery instead of a copied reference.
        laser.insertedBattery = new Battery(false, 1f);
    }

    /// <summary>
    /// Borrows vanilla items' grab / drop / pocket sounds, icons and effects for the
    /// loot items, once. "Toy cube" is the default donor; manifest "sfxFrom" picks another.
    /// </summary>
    internal static void LateSetup(StartOfRound sor)
    {
        // Runs once. The item list can still be null early on, and then this returns without
        // marking itself done, so a later call retries.
        if (lateDone) return;
        var all = sor.allItemsList?.itemsList; // inactive items live here, not in the scene
        if (all == null) return;
        // Exact match on the display name, first match wins. An unknown or null name gives null.
        Item Get(string n) => all.FirstOrDefault(i => i != null && i.itemName == n);
        var donor = Get("Toy cube");
        Sprite icon = donor?.itemIcon;

        // Every loaded AudioClip by name; a missing one logs a warning and
        // leaves the default in place.
        var clips = new Dictionary<string, AudioClip>();
        // FindObjectsOfTypeAll also finds loaded clips that are not in the scene. When names
        // repeat, the first clip found keeps the name.
        foreach (var c in Resources.FindObjectsOfTypeAll<AudioClip>())
            if (c && !clips.ContainsKey(c.name)) clips[c.name] = c;
        AudioClip FindClip(string n, string id)
        {
            // An empty or null name means nothing was asked for: it returns null with no warning.
            if (string.IsNullOrEmpty(n)) return null;
            if (clips.TryGetValue(n, out var c)) return c;
            Plugin.Log.LogWarning($"{id}: sound '{n}' not found, using the default");
            return null;
        }

        foreach (var e in Entries)
        {
            try
            {
                // A missing or unmatched sfxFrom falls back to the toy cube. With neither item
                // present, the sound and icon copies are skipped, but the behaviour setup below
                // still runs.
                var donorItem = Get(e.m.sfxFrom) ?? Get("Toy cube");
                if (donorItem != null)
                {
                    e.item.grabSFX = donorItem.grabSFX;
                    e.item.dropSFX = donorItem.dropSFX;
                    e.item.pocketSFX = donorItem.pocketSFX;
                    e.item.throwSFX = donorItem.throwSFX;
                    // Later assignments win: donor clips, then clips named in the manifest, then
                    // the item's own Sounds. An item with a pickup sound in Sounds uses it even if
                    // the manifest also names grabSfx.
                    e.item.grabSFX = FindClip(e.m.grabSfx, e.m.id) ?? e.item.grabSFX;
                    e.item.dropSFX = FindClip(e.m.dropSfx, e.m.id) ?? e.item.dropSFX;
                    if (Sounds.ById.TryGetValue(e.m.id, out var snd))
                    {
                        if (snd.pickup) e.item.grabSFX = snd.pickup;
                        if (snd.drop.Length > 0) e.item.dropSFX = snd.drop[0];
                    }
                    // The donor's icon, else the toy cube's.
                    e.item.itemIcon = donorItem.itemIcon ?? icon;
                    var da = donorItem.spawnPrefab ? donorItem.spawnPrefab.GetComponentInChildren<AudioSource>(true) : null;
                    // Only the mixer routing is taken from the donor's first AudioSource. Range
                    // and falloff stay as Create set them.
                    if (da) e.audio.outputAudioMixerGroup = da.outputAudioMixerGroup;
                }

        // Behaviour clones from vanilla donors.
        switch (e.m.behaviour)
        {
            case "explosive": case "dice": case "toss": case "throw":
                // All throwing kinds take their grenade settings from the Easter egg.
                CopyFrom<StunGrenadeItem>(Get("Easter egg"), e); break;
            case "oldlight":
                SetupLaser(Get("Flashlight"), e); break;
            case "extinguisher":
                // The weed killer is preferred, and spray paint is the fallback donor.
                Extinguisher.Setup(Get("Weed killer") ?? Get("Spray paint"), e); break;
            case "whoopie":
                CopyFrom<WhoopieCushionItem>(Get("Whoopie cushion"), e); break;
            case "ball":
                CopyFrom<SoccerBallProp>(Get("Soccer ball"), e); break;
            case "laser":
                SetupLaser(Get("Laser pointer"), e); break;
            case "weapon": case "squeak":
                var shovel = Get("Shovel");
                CopyFrom<Shovel>(shovel, e);
                if (shovel != null)
                {
                    // A manifest anim wins, "-" means none, and otherwise the shovel's grab
                    // animation is used.
                    e.item.grabAnim = string.IsNullOrEmpty(e.m.anim) ? shovel.grabAnim : (e.m.anim == "-" ? "" : e.m.anim);
                    e.item.useAnim = shovel.useAnim;
                    e.item.pocketAnim = shovel.pocketAnim;
                }
                // Clips named in the manifest replace the shovel's hit sounds only when at least
                // one is found.
                var whacks = (e.m.hitSfx ?? new string[0])
                    .Select(n => FindClip(n, e.m.id)).Where(c => c).ToArray();
                if (whacks.Length > 0) ((Shovel)e.grab).hitSFX = whacks;
                if (e.m.behaviour == "squeak")
                {
                    // A squeak toy hits with the plushie squeeze instead.
                    var squeeze = new[] { "PlushieSqueeze" }
                        .Select(n => FindClip(n, e.m.id)).Where(c => c).ToArray();
                    // For a squeak toy this runs after the manifest list, so a found squeeze clip
                    // replaces any manifest hit sounds.
                    if (squeeze.Length > 0) ((Shovel)e.grab).hitSFX = squeeze;
                }
                break;
            case "lava":
                LavaLamp.SetupLight(Get("Fancy lamp"), e); break;
            case "phone":
                PhoneRing.SetupScreenLight(Get("Fancy lamp"), e); break;
            case "boombox":
                var boombox = Get("Boombox");
                CopyFrom<BoomboxItem>(boombox, e);
                var donorBox = boombox?.spawnPrefab?.GetComponent<BoomboxItem>();
                var box = (BoomboxItem)e.grab;
                // The donor boombox's settings are copied onto the separate music source made in
                // Create, not onto the item's main source.
                if (donorBox && donorBox.boomboxAudio)
                {
                    // Output route, rolloff and volume follow the vanilla boombox.
                    box.boomboxAudio.outputAudioMixerGroup = donorBox.boomboxAudio.outputAudioMixerGroup;
                    box.boomboxAudio.rolloffMode = donorBox.boomboxAudio.rolloffMode;
                    box.boomboxAudio.maxDistance = donorBox.boomboxAudio.maxDistance;
                    box.boomboxAudio.SetCustomCurve(AudioSourceCurveType.CustomRolloff,
                        donorBox.boomboxAudio.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
                    box.boomboxAudio.volume = donorBox.boomboxAudio.volume;
                }
                // The item's own music, when Sounds has any, replaces the list copied from the
                // vanilla boombox.
                if (Sounds.ById.TryGetValue(e.m.id, out var bsnd) && bsnd.music.Length > 0)
                    box.musicAudios = bsnd.music;
                break;
        }

        if (!string.IsNullOrEmpty(e.m.heldSound))
        {
            // heldSound names a vanilla item whose AnimatedItem grab audio, loop flag and noise
            // settings become this item's held sound.
            var donorPrefab = Get(e.m.heldSound)?.spawnPrefab;
            var src = donorPrefab ? donorPrefab.GetComponent<AnimatedItem>() : null;
            if (src && src.grabAudio)
                HeldSound.ById[e.m.id] = new HeldSound.Src
                {
                    clip = src.grabAudio, loop = src.loopGrabAudio,
                    range = src.noiseRange, loud = src.noiseLoudness,
                };
            else Plugin.Log.LogWarning($"{e.m.id}: held sound of '{e.m.heldSound}' not found");
        }
            }
            catch (Exception ex) { Plugin.Log.LogError($"{e.m.id} late setup: {ex}"); }
        }

        // The shotgun's empty click.
        var gun = Get("Shotgun")?.spawnPrefab?.GetComponent<ShotgunItem>();
        // Left unset when there is no shotgun. GunClickPatch then plays nothing.
        if (gun) Extras.GunClick = gun.noAmmoSFX;

        // Phone ring tone: a configured game clip, else the built-in ringtone.
        var phoneCfg = Entries.FirstOrDefault(x => x.m.id == "Novelty_Cell_Phone")?.m;
        // Without the phone entry no config key is bound and ringName stays empty.
        var ringName = phoneCfg == null ? "" : Plugin.Cfg.Bind(Plugin.Section(phoneCfg), "RingSound", "",
            "Game AudioClip name the phone rings with (empty = built-in retro ringtone).").Value;
        var ring = ringName != "" ? FindClip(ringName, "phone") : null;
        // An empty name, or a name that matches no clip, falls back to the generated ringtone.
        PhoneRing.RingClip = ring ?? PhoneRing.MakeRingtone();
        // In each of these pairs the first clip found wins.
        Extinguisher.SprayClip = FindClip("WeedKillerSpray", "extinguisher") ?? FindClip("SpraySpraycan", "extinguisher");
        Extinguisher.EmptyClip = FindClip("WeedKillerEmpty", "extinguisher") ?? FindClip("SprayEmpty", "extinguisher");
        UseSound.Squeak = FindClip("PlushieSqueeze", "squeeze");
        PhoneRing.HangUpClip = FindClip("RemoteClick", "phone") ?? FindClip("SmallClick", "phone");
        // Borrowed from the whoopie cushion.
        UseSound.Farts = Get("Whoopie cushion")?.spawnPrefab
            ?.GetComponent<WhoopieCushionItem>()?.fartAudios ?? new AudioClip[0];
        // Drink's gulp clips.
        Drink.Gulp = new[] { "JugSlosh1", "JugSlosh2", "JugSlosh3" }
            .Select(n => FindClip(n, "drink")).Where(c => c).ToArray();
        // The shake clip is preferred, and "CanEmpty" is the fallback.
        Drink.Empty = FindClip("ShakeEmptyCan", "drink") ?? FindClip("CanEmpty", "drink");
        // This runs after the per-entry loop, so an item whose Sounds entry has a held clip
        // replaces any held sound set from the manifest's heldSound.
        foreach (var e in Entries)
            if (Sounds.ById.TryGetValue(e.m.id, out var snd) && snd.held)
            {
                // Range and loudness are half the toy robot's, or half of 10 m and 0.5 when it is
                // missing: 5 m and 0.25.
                var src = Get("Toy robot")?.spawnPrefab?.GetComponent<AnimatedItem>();
                // Looping held sound at half the toy robot's range and loudness.
                HeldSound.ById[e.m.id] = new HeldSound.Src
                {
                    clip = snd.held, loop = true, inPocket = false, windDown = true,
                    range = (src ? src.noiseRange : 10f) * 0.5f,
                    loud = (src ? src.noiseLoudness : 0.5f) * 0.5f,
                };
            }
        WobbleBag.HitClips = new[] { "PlushieSqueeze" }
            .Select(n => FindClip(n, "bag")).Where(c => c).ToArray();

        // Only reached when nothing outside the per-entry try has thrown. An exception in the
        // global setup above leaves the flag unset, so the whole method runs again on the next
        // call.
        lateDone = true;
        Plugin.Log.LogInfo("Borrowed vanilla sounds/effects for loot items");
    }
}
