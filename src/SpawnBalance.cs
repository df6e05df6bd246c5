using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace LootMod
{
    // Before the level's scrap spawns, this mod's spawn weights are set so that they take Share of
    // the picks, tilted so their average value matches the average of the moon's other scrap.
    internal static class SpawnBalance
    {
        private const double Share = 1.0 / 3.0;
        private const double Cap = 4.0;          // no item gets more than this times its neutral weight
        private const double TiltMin = -2.0, TiltMax = 3.5;

        internal static void Apply(Harmony h)
        {
            var m = AccessTools.Method(typeof(RoundManager), nameof(RoundManager.SpawnScrapInLevel));
            // when overriding other mods, run last so their changes to the weights are already in place
            var hm = new HarmonyMethod(AccessTools.Method(typeof(SpawnBalance), nameof(Prefix)))
                { priority = Plugin.OverrideOtherMods.Value ? Priority.Last : 800 };
            h.Patch(m, prefix: hm);
        }

        private static double Val(Item it) => (it.minValue + it.maxValue) / 2.0;

        private static void Prefix(RoundManager __instance)
        {
            if (!__instance.IsServer || !Plugin.AutoBalance.Value) return;
            var level = __instance.currentLevel;
            if (level == null || level.spawnableScrap == null) return;
            try { Balance(level); }
            catch (Exception e) { Plugin.Log.LogWarning($"spawn balance on {level.PlanetName} failed, fixed weights kept: {e}"); }
        }

        // Measures the count and average value of the moon's other scrap, then writes this mod's
        // weights: tilted entries by Weights, fixed entries only when the moon's average is high enough.
        private static void Balance(SelectableLevel level)
        {
            var by = LootItems.Entries.Where(e => e.item).ToDictionary(e => e.item);
            double N = 0, W = 0;
            foreach (var p in level.spawnableScrap)
            {
                // This mod's items and entries with no rarity are left out of the count and
                // average.
                if (p?.spawnableItem == null || by.ContainsKey(p.spawnableItem) || p.rarity <= 0) continue;
                N += p.rarity; W += p.rarity * Val(p.spawnableItem);
            }
            if (N <= 0) return;
            var A = W / N;
            if (A <= 0 || double.IsInfinity(A)) return;
            var fixedOurs = by.Values.Where(e => e.m.fixedWeight > 0).ToList();
            var tilted = by.Values.Where(e => e.m.fixedWeight <= 0 && e.m.rarity > 0 && e.spawnScale > 0).ToList();
            if (tilted.Count == 0) return;
            // With a Share of 1/3 the target is N/2, so ours/(ours + N) = 1/3. For example, N =
            // 300 gives a total weight of 150.
            var w = Weights(tilted, N * Share / (1 - Share), A, out var lam, out var avg);
            // Non-fixed entries with spawnScale 0 or less get weight 0, so they don't spawn.
            foreach (var e in by.Values.Where(e => e.spawnScale <= 0 && !(e.m.fixedWeight > 0))) w[e] = 0;
            // The moon's average is compared in the same ScrapMult-scaled units as fixedMinAvg and
            // the log.
            foreach (var e in fixedOurs) w[e] = A * Plugin.ScrapMult >= e.m.fixedMinAvg ? e.m.fixedWeight : 0;
            var total = 0;
            foreach (var kv in w)
            {
                // spawnScale is applied after balancing, so scaled items move the real share away
                // from Share. Negative results become 0.
                var n = Math.Max(0, (int)Math.Round(kv.Value * kv.Key.spawnScale));
                var old = level.spawnableScrap.FirstOrDefault(x => x != null && x.spawnableItem == kv.Key.item);
                // An existing entry is overwritten even when n is 0. A new entry is added only for
                // a weight above 0.
                if (old != null) old.rarity = n;
                else if (n > 0) level.spawnableScrap.Add(new SpawnableItemWithRarity(kv.Key.item, n));
                total += n;
            }
            Plugin.Log.LogInfo($"spawn balance {level.PlanetName}: others {N:0} (avg ${A * Plugin.ScrapMult:0.0}) -> ours {total} " +
                $"(avg ${avg * Plugin.ScrapMult:0.0}, tilt {lam:+0.00;-0.00}, {total / (total + N):0%} of picks)");
        }

        // Waterfilling: w(v) = A0·e^(lam·(v-A)/A), free items proportional to their counts, every
        // item capped at Cap times its neutral weight. Capped items are held at their cap,
        // so sweep overflowed items into the caps until nothing new overflows.
        private static Dictionary<LootItems.Entry, double> Weights(List<LootItems.Entry> tilted, double total, double A, out double lam, out double avg)
        {
            var c = tilted.ToDictionary(e => e, e => e.m.rarity);
            var v = tilted.ToDictionary(e => e, e => Val(e.item));
            // Neutral is the weight per rarity unit at tilt 0.
            var neutral = total / c.Values.Sum();
            var cap = tilted.ToDictionary(e => e, e => c[e] * neutral * Cap);
            var capped = new HashSet<LootItems.Entry>();
            Dictionary<LootItems.Entry, double> W = null;
            lam = 0; avg = 0;
            // Each pass caps at least one more item or ends the loop, so the pass limit only
            // matters for very long lists.
            for (var pass = 0; pass < 50; pass++)
            {
                var free = tilted.Where(e => !capped.Contains(e)).ToList();
                var rest = total - capped.Sum(e => cap[e]);
                (double avg, Dictionary<LootItems.Entry, double> w) At(double l)
                {
                    // A positive l favours items worth more than A, and a negative l favours
                    // cheaper ones.
                    var w = free.ToDictionary(e => e, e => c[e] * Math.Exp(l * (v[e] - A) / A));
                    var s = w.Values.Sum();
                    foreach (var e in free) w[e] = w[e] / s * rest;
                    foreach (var e in capped) w[e] = cap[e];
                    // The average divides by the whole total, so capped items count toward it.
                    return (w.Sum(kv => kv.Value * v[kv.Key]) / total, w);
                }
                double lo = -6.0, hi = 6.0;
                // The bisection assumes the average rises with l. If A lies outside what [-6, 6]
                // can reach, the result ends at a bound. The clamp to TiltMin..TiltMax can also
                // leave the average short of A.
                for (var i = 0; i < 60; i++) { var m = (lo + hi) / 2; if (At(m).avg < A) lo = m; else hi = m; }
                lam = Math.Max(TiltMin, Math.Min(TiltMax, (lo + hi) / 2));
                (avg, W) = At(lam);
                // The 0.01% slack keeps rounding from capping an item that sits exactly at its
                // cap.
                var over = free.Where(e => W[e] > cap[e] * 1.0001).ToList();
                if (over.Count == 0) break;
                capped.UnionWith(over);
            }
            return W;
        }
    }
}
