/*
 * Sweeps a sphere of radius 0.2 along the segment from a to b and deals the tag's hit force to
 * each hittable it crosses. Each target is hit at most once per throw, tracked through the tag's
 * hitThisThrow set. The thrower is skipped. An exception thrown by one Hit is logged and the
 * remaining hits still run.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace LootMod;

// Sphere sweep between frames, hits whatever it passes once per throw
internal static class DartHit
{
    // layers 3 and 19
    const int Mask = 524296;

    internal static void Check(GrabbableObject g, LootTag tag, Vector3 a, Vector3 b)
    {
        var delta = b - a;
        float dist = delta.magnitude;
        // The sweep direction divides by dist, so a near-zero move is dropped before it can
        // produce an invalid direction.
        if (dist < 0.0001f) return;
        foreach (var h in Physics.SphereCastAll(a, 0.2f, delta / dist, dist, Mask, QueryTriggerInteraction.Collide))
        {
            IHittable hittable;
            if (!h.transform.TryGetComponent(out hittable)) continue;
            var pc = h.transform.GetComponent<PlayerControllerB>();
            if (pc && pc == tag.thrower) continue; // spare the thrower
            var det = h.transform.GetComponent<EnemyAICollisionDetect>();
            // Identity is the enemy's main script for enemy colliders, else the player, else the
            // hittable itself. Several colliders of one enemy therefore count as one target.
            object target = det ? det.mainScript : (object)pc ?? hittable;
            // Add runs before the force check, so a target swept with zero force is still recorded
            // as hit for this throw.
            if (target == null || !tag.hitThisThrow.Add(target) || tag.hitForce <= 0) continue;
            try { hittable.Hit(tag.hitForce, delta / dist, tag.thrower, true, 1); }
            catch (System.Exception e) { Plugin.Log.LogWarning("dart hit: " + e.Message); }
        }
    }
}
