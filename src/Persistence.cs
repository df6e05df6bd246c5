/*
 * Keeps the horizontal facing of ship items across save and load, and gives this mod's tagged
 * items a host-rolled shiny variant. On save, a postfix stores the positions and yaws of the
 * qualifying items in two parallel arrays in the save file. On load, another postfix matches each
 * reloaded item to the nearest unused saved position and puts its yaw and floorYRot back. Shiny
 * values are rolled only on the host, either before round scrap syncs or in SetScrapValue for
 * unspawned items; each client then reads shininess from the value alone and lets ShinyLook swap
 * materials and the scan header.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace LootMod
{
    // Ship items keep the direction they face across save/load.
    // Positions and facings are saved next to the vanilla ship item list and matched back by position on load.
    internal static class ShipYaw
    {
        private const string PosKey = "Scrapalooza_ShipPos";
        private const string YawKey = "Scrapalooza_ShipYaw";
        private static ConfigEntry<string> mode;

        /// <summary>
        /// Binds on the first read only, because ??= keeps the entry after that; the
        /// AcceptableValueList limits the value to the three strings compared below.
        /// </summary>
        private static string Mode => (mode ??= Plugin.Cfg.Bind(
            "General", "RememberFacing", "All",
            new ConfigDescription(
                "Ship items keep the direction they face across save/load. " +
                "All = every item (vanilla and other mods too), Scrapalooza = only this mod's items, Off.",
                new AcceptableValueList<string>("All", "Scrapalooza", "Off")))).Value;

        /// <summary>
        /// With "Off" no item qualifies, because neither branch matches; with "Scrapalooza" an item
        /// must carry a LootTag component.
        /// </summary>
        internal static bool Wanted(GrabbableObject g) => Mode == "All" || (Mode == "Scrapalooza" && g.GetComponent<LootTag>());

        // The facing is read off the placed item, with its resting rotation taken out.
        internal static float Yaw(GrabbableObject g)
        {
            // Placed rotation is yaw times resting rotation, so multiplying by the inverse of the
            // resting rotation on the right leaves only the yaw; the rotation rebuilt in LoadPatch
            // reverses this.
            var rot = g.transform.rotation * Quaternion.Inverse(Quaternion.Euler(g.itemProperties.restingRotation));
            // Example: an item turned 90° about the vertical axis has forward (1,0,0), and
            // LookRotation of that gives a yaw of 90.
            var fwd = rot * Vector3.forward;
            fwd.y = 0f;
            // straight up or down has no horizontal facing
            return fwd.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(fwd).eulerAngles.y : rot.eulerAngles.y;
        }

        [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.SaveItemsInShip))]
        private static class SavePatch
        {
            private static void Postfix(GameNetworkManager __instance)
            {
                try
                {
                    var save = __instance.currentSaveFileName;
                    // Without the item list nothing is written, so any keys from an earlier save
                    // stay as they were.
                    var allItems = StartOfRound.Instance?.allItemsList?.itemsList;
                    if (allItems == null) return;
                    // positions and facings are saved as parallel arrays
                    var items = UnityEngine.Object.FindObjectsByType<GrabbableObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
                        .Where(g => g && Wanted(g) && !g.deactivated && !g.itemUsedUp && !g.isHeld && allItems.Contains(g.itemProperties))
                        .ToArray();
                    // Deleting the keys when there is nothing to save keeps an older list from
                    // being applied on the next load.
                    if (Mode == "Off" || items.Length == 0)
                    {
                        ES3.DeleteKey(PosKey, save);
                        ES3.DeleteKey(YawKey, save);
                        return;
                    }
                    // Both arrays come from the same items array in the same order, so index i in
                    // each refers to the same item.
                    ES3.Save(PosKey, items.Select(g => g.transform.position).ToArray(), save);
                    ES3.Save(YawKey, items.Select(Yaw).ToArray(), save);
                    Plugin.Log.LogInfo($"Saved facing of {items.Length} ship items");
                }
                catch (Exception e) { Plugin.Log.LogWarning("Saving item facing failed: " + e.Message); }
            }
        }

        [HarmonyPatch(typeof(StartOfRound), "LoadShipGrabbableItems")]
        private static class LoadPatch
        {
            private static void Postfix()
            {
                try
                {
                    var save = GameNetworkManager.Instance.currentSaveFileName;
                    // Both keys must exist; a save holding only one array is ignored.
                    if (Mode == "Off" || !ES3.KeyExists(PosKey, save) || !ES3.KeyExists(YawKey, save)) return;
                    var pos = ES3.Load<Vector3[]>(PosKey, save);
                    var yaw = ES3.Load<float[]>(YawKey, save);
                    // Each saved entry can restore at most one item, so two items stacked on the
                    // same spot take different entries.
                    var used = new bool[pos.Length];
                    var restored = 0;
                    foreach (var g in UnityEngine.Object.FindObjectsByType<GrabbableObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                    {
                        // Only items flagged as persisted and not yet landed are considered, which
                        // skips freshly spawned or dropped items.
                        if (!g || !Wanted(g) || !g.scrapPersistedThroughRounds || g.hasHitGround) continue;
                        // The match must be closer than 0.05 units; the nearest one wins, and on a
                        // tie the earlier index stays.
                        var best = -1; var bestDist = 0.05f;
                        // Bounded by both lengths so that arrays of unequal size cannot index past
                        // the shorter one.
                        for (var i = 0; i < pos.Length && i < yaw.Length; i++)
                        {
                            if (used[i]) continue;
                            var d = Vector3.Distance(pos[i], g.transform.position);
                            if (d < bestDist) { bestDist = d; best = i; }
                        }
                        if (best < 0) continue;
                        used[best] = true;
                        var rest = g.itemProperties.restingRotation;
                        g.transform.rotation = Quaternion.Euler(0f, yaw[best], 0f) * Quaternion.Euler(rest);
                        // floorYRot matching the restored facing
                        g.floorYRot = ((Mathf.RoundToInt(yaw[best] + rest.y - g.itemProperties.floorYOffset - 90f) % 360) + 360) % 360;
                        restored++;
                    }
                    Plugin.Log.LogInfo($"Restored facing of {restored} items");
                }
                catch (Exception e) { Plugin.Log.LogWarning("Restoring item facing failed: " + e.Message); }
            }
        }
    }

    // Shiny plushes: items with a shiny material set roll on the host; a shiny value is 25 modulo 50.
    internal static class Shiny
    {
        /// <summary>
        /// Keyed by LootTag id; only items whose id has an entry here are rolled or restyled.
        /// </summary>
        internal static readonly Dictionary<string, Material[]> Mats = new Dictionary<string, Material[]>();
        internal static bool Enabled = false;
        /// <summary>
        /// Odds are one in Chance; zero or a negative value turns rolling off.
        /// </summary>
        internal static int Chance = 15;
        /// <summary>
        /// Shiny values are positive and leave 25 after dividing by 50, for example 25, 75, 125.
        /// </summary>
        internal static bool IsShinyValue(int v) => v > 0 && v % 50 == 25;

        /// <summary>
        /// Doubles the value and snaps it to the next shiny value at or below it plus 25, with 25
        /// as a floor: 60 gives 120, then 120 - 20 + 25 = 125; 10 gives 25. Each shiny roll raises
        /// n.
        /// </summary>
        private static int Roll(int v, ref int n)
        {
            // Range with int bounds excludes the upper bound, so exactly one of Chance outcomes
            // hits.
            if (Chance > 0 && UnityEngine.Random.Range(0, Chance) == 0)
            {
                var boosted = v * 2; n++;
                return Mathf.Max(25, boosted - boosted % 50 + 25);
            }
            // For example, a plain 75 becomes 76, so only rolled items look shiny.
            return IsShinyValue(v) ? v + 1 : v;  // plain values that would look shiny are nudged off
        }

        // the round's scrap: values are rolled before they are synced to the clients
        [HarmonyPatch(typeof(RoundManager), "waitForScrapToSpawnToSync")]
        private static class RollPatch
        {
            /// <summary>
            /// Writing into scrapValues changes the array the original method then syncs, because
            /// the array is passed by reference.
            /// </summary>
            private static void Prefix(NetworkObjectReference[] spawnedScrap, int[] scrapValues)
            {
                if (spawnedScrap == null || scrapValues == null) return;
                var n = 0;
                for (var i = 0; i < spawnedScrap.Length && i < scrapValues.Length; i++)
                {
                    // Entries whose network object cannot be resolved keep their value.
                    if (!spawnedScrap[i].TryGet(out var no)) continue;
                    var tag = no.GetComponent<LootTag>();
                    if (!tag || !Mats.ContainsKey(tag.id)) continue;
                    scrapValues[i] = Roll(scrapValues[i], ref n);
                }
                if (n > 0) Plugin.Log.LogInfo($"{n} shiny plush(es) this round");
            }
        }

        [HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.SetScrapValue))]
        private static class SpawnRollPatch
        {
            /// <summary>
            /// setValueTo is taken by ref, so the rolled value is the one the original method
            /// applies.
            /// </summary>
            private static void Prefix(GrabbableObject __instance, ref int setValueTo)
            {
                // host only; clients receive the host's value
                if (!NetworkManager.Singleton || !NetworkManager.Singleton.IsServer) return;
                // Items carried over from earlier rounds keep their stored value and are not
                // rolled again.
                if (__instance.scrapPersistedThroughRounds) return;
                // only items not yet spawned on the network, i.e. spawned outside the round's scrap
                var no = __instance.NetworkObject;
                if (!no || no.IsSpawned) return;
                var tag = __instance.GetComponent<LootTag>();
                if (!tag || !Mats.ContainsKey(tag.id)) return;
                var n = 0;
                // The local counter only shows whether this single roll came out shiny.
                setValueTo = Roll(setValueTo, ref n);
                if (n > 0) Plugin.Log.LogInfo($"shiny {tag.id} (spawned outside the round's scrap)");
            }
        }

        // every client switches the look from the synced value
        [HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.SetScrapValue))]
        private static class LookPatch
        {
            /// <summary>
            /// Runs wherever SetScrapValue runs, so host and clients reach the same look from the
            /// same synced value, with no extra message.
            /// </summary>
            private static void Postfix(GrabbableObject __instance, int setValueTo)
            {
                var tag = __instance.GetComponent<LootTag>();
                if (!tag || !Mats.TryGetValue(tag.id, out var sh)) return;
                // Reuses the item's ShinyLook on later value changes, so the originals it saved
                // stay intact.
                var ls = __instance.GetComponent<ShinyLook>() ?? __instance.gameObject.AddComponent<ShinyLook>();
                ls.Set(IsShinyValue(setValueTo), sh);
            }
        }

        // a sparkle burst when a shiny item is picked up
        [HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.EquipItem))]
        private static class SparklePatch
        {
            private static void Postfix(GrabbableObject __instance)
            {
                var ls = __instance.GetComponent<ShinyLook>();
                if (ls && ls.on) ls.Sparkle();
            }
        }
    }

    /// <summary>
    /// Remembers the item's original materials and scan header on the first Set, so switching shiny
    /// off puts them back.
    /// </summary>
    public class ShinyLook : MonoBehaviour
    {
        internal bool on;
        private Material[] normal;
        private string normalName;

        internal void Set(bool shiny, Material[] shinyMats)
        {
            var r = GetComponent<MeshRenderer>();
            if (!r) return;
            // Captured only once, so a later call made while shiny cannot save the shiny materials
            // as the normal ones.
            if (normal == null) normal = r.sharedMaterials;
            var scan = GetComponentInChildren<ScanNodeProperties>(true);
            // Saved once as well, which keeps a repeated shiny Set from producing "Shiny Shiny".
            if (scan && normalName == null) normalName = scan.headerText;
            on = shiny;
            r.sharedMaterials = shiny ? shinyMats : normal;
            if (scan) scan.headerText = shiny ? "Shiny " + normalName : normalName;
        }

        internal void Sparkle()
        {
            // Without a particle source there is no sparkle, and nothing else is affected.
            if (!Extinguisher.ParticleSrc) return;
            var go = UnityEngine.Object.Instantiate(Extinguisher.ParticleSrc, transform.position, Quaternion.identity);
            go.SetActive(true);
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);  // settings can only be changed while stopped
                var m = ps.main;
                m.loop = false;
                // Together with the single burst at time 0, each system emits 10–14 particles
                // once.
                m.duration = 0.1f;
                m.playOnAwake = false;
                m.startLifetime = new ParticleSystem.MinMaxCurve(0.35f, 0.7f);
                m.startSpeed = new ParticleSystem.MinMaxCurve(0.3f, 0.9f);
                m.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.07f);
                m.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.95f, 0.6f, 1f), new Color(1f, 1f, 1f, 1f));
                m.gravityModifier = 0f;
                // World space keeps the particles where they spawned while the player walks away
                // holding the item.
                m.simulationSpace = ParticleSystemSimulationSpace.World;
                var e = ps.emission;
                e.enabled = true;
                e.rateOverTime = 0f;  // bursts only
                e.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)10, (short)14) });
                var sh = ps.shape;
                sh.enabled = true;
                sh.shapeType = ParticleSystemShapeType.Sphere;
                sh.radius = 0.25f;
                var col = ps.colorOverLifetime;
                col.enabled = true;  // fades in quickly, then fades out
                var g = new Gradient();
                g.SetKeys(
                    new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(0f, 1f) });
                col.color = g;
                ps.Play();
            }
            // Two seconds is longer than the 0.1 s duration plus the 0.7 s maximum lifetime, so
            // the whole burst plays before the clone goes.
            UnityEngine.Object.Destroy(go, 2f);
        }
    }
}
