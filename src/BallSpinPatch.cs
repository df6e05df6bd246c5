/*
 * Adds a tumbling spin to loot-tagged soccer balls while they fall along their curve. The prefix
 * records the ball's rotation before the original method runs, and the postfix applies an extra
 * rotation on top of that saved rotation. Spin settings are kept for each ball and rebuilt only
 * when the start or target floor position changes. The axis comes from the horizontal travel
 * direction crossed with up, plus seeded jitter. The rate grows with travel distance and fades as
 * fall time runs out.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace LootMod;

// Balls spin when kicked between distinct floor positions
[HarmonyPatch(typeof(SoccerBallProp), "FallWithCurve")]
internal static class BallSpinPatch
{
    class Spin
    {
        public Vector3 from, to, axis;
        public float degPerSec;
    }

    /// <summary>
    /// ConditionalWeakTable does not keep a ball alive, so the state of a destroyed ball can be
    /// collected without explicit cleanup.
    /// </summary>
    static readonly ConditionalWeakTable<SoccerBallProp, Spin> state = new();

    static void Prefix(SoccerBallProp __instance, out Quaternion __state)
    {
        __state = __instance.transform.rotation;
    }

    static void Postfix(SoccerBallProp __instance, Quaternion __state)
    {
        if (!__instance.GetComponent<LootTag>()) return;
        var s = state.GetOrCreateValue(__instance);
        // A fresh Spin holds zero vectors, so the first call for a ball builds its settings unless
        // both positions are exactly zero.
        if (s.from != __instance.startFallingPosition || s.to != __instance.targetFloorPosition)
        {
            s.from = __instance.startFallingPosition;
            s.to = __instance.targetFloorPosition;
            var d = s.to - s.from;
            d.y = 0;
            float dist = d.magnitude;
            // Axis = travel x up, then jitter; deterministic per throw so late joiners agree
            var t = __instance.transform.parent;
            // The flat displacement is turned into world space through the parent when there is
            // one, because the spin is applied to the world rotation.
            Vector3 dir = t ? t.TransformDirection(d) : d;
            // The seed comes only from the throw's endpoints, so every client gets the same
            // jitter. For example, from.x=1, to.z=2, to.x=3 gives 97+262+51 = 410.
            var rng = new System.Random(Mathf.RoundToInt(
                s.from.x * 97 + s.to.z * 131 + s.to.x * 17));
            Vector3 cross = dist > 0.01f ? Vector3.Cross(Vector3.up, dir.normalized) : Vector3.right;
            Vector3 jitter = new((float)rng.NextDouble() - 0.5f, (float)rng.NextDouble() - 0.5f, (float)rng.NextDouble() - 0.5f);
            s.axis = (cross + jitter * 0.8f).normalized;
            // Base rate is distance×260, clamped to 200–1400, then scaled by a random 0.8–1.2. A
            // 2-unit kick gives 520°/s before scaling, and a 0.5-unit kick is raised to 200.
            s.degPerSec = Mathf.Clamp(dist * 260f, 200f, 1400f) * (0.8f + 0.4f * (float)rng.NextDouble());
        }
        // Spin rate eases off over the tumble
        float t01 = 1f - Mathf.Clamp01(__instance.fallTime);
        __instance.transform.rotation = Quaternion.AngleAxis(
            s.degPerSec * t01 * Time.deltaTime, s.axis) * __state;
    }
}
