/*
 * Harmony patches that turn the game's StunGrenadeItem into the base for tagged items: dice,
 * tossed, thrown and explosive items. A throw goes through several hooks: the ItemActivate prefix
 * records the camera start and direction and sets flying; the GetGrenadeThrowDestination postfix
 * replaces the landing spot with the end of ThrowArc's simulated arc; the FallWithCurve prefix
 * moves the item along that arc each frame; the OnHitGround postfix then acts on the behaviour
 * string. The LootTag fields thrown, flying, path and lastDir carry the state between these calls.
 * The vanilla grenade explosion is suppressed for tagged items, and the scrap value picks a cover
 * material.
 */
using HarmonyLib;
using UnityEngine;
using Unity.Netcode;
using GameNetcodeStuff;

namespace LootMod
{
    [HarmonyPatch(typeof(StartOfRound), "Awake")]
    internal static class StartOfRoundAwakePatch
    {
        /// <summary>
        /// Runs after every StartOfRound.Awake: item setup first, then network registration.
        /// </summary>
        static void Postfix(StartOfRound __instance)
        {
            LootItems.LateSetup(__instance);
            ItemNet.RegisterAll();
        }
    }

    [HarmonyPatch(typeof(StunGrenadeItem), "ItemActivate")]
    internal static class GrenadeActivatePatch
    {
        // marks the item as thrown, not yet landed
        static void Postfix(StunGrenadeItem __instance)
        {
            var tag = __instance.GetComponent<LootTag>();
            // Only tagged items are marked; vanilla grenades are left alone.
            if (tag) tag.thrown = true;
        }
    }

    [HarmonyPatch(typeof(StunGrenadeItem), "EquipItem")]
    internal static class GrenadeEquipPatch
    {
        /// <summary>
        /// Equipping clears the flag, so an item that is picked up and later dropped is not handled
        /// as a throw when it lands.
        /// </summary>
        static void Postfix(StunGrenadeItem __instance)
        {
            var tag = __instance.GetComponent<LootTag>();
            if (tag) tag.thrown = false;
        }
    }

    // the vanilla stun-grenade explosion is skipped for our items; they manage their own
    [HarmonyPatch(typeof(StunGrenadeItem), "ExplodeStunGrenade")]
    internal static class GrenadeExplodePatch
    {
        /// <summary>
        /// Returning false skips the original method, so only untagged grenades run the vanilla
        /// explosion.
        /// </summary>
        static bool Prefix(StunGrenadeItem __instance) =>
            __instance.GetComponent<LootTag>() == null;
    }

    [HarmonyPatch(typeof(StunGrenadeItem), "OnHitGround")]
    internal static class GrenadeLandPatch
    {
        static void Postfix(StunGrenadeItem __instance)
        {
            var tag = __instance.GetComponent<LootTag>();
            // Dice are handled on every landing, whether thrown or dropped.
            if (tag != null && tag.behaviour == "dice") { tag.thrown = false; Dice.Land(__instance); return; }
            if (tag != null && tag.behaviour == "toss")
            {
                // Only a real throw, and only on the server, plays an audible noise at the landing
                // point; a plain drop is silent.
                if (tag.thrown && NetworkManager.Singleton.IsServer && RoundManager.Instance)
                    RoundManager.Instance.PlayAudibleNoise(__instance.transform.position, 15f, 0.6f, 0,
                        __instance.isInElevator && StartOfRound.Instance.hangarDoorsClosed);
                tag.thrown = false;
                return;
            }
            if (tag != null && tag.behaviour == "throw" && tag.thrown)
            {
                tag.thrown = false;
                // Re-simulates the same arc from the stored start and direction, only to get the
                // surface normal and the impact direction.
                ThrowArc.Simulate(tag.throwStart, tag.throwDir, out _, out Vector3 wallN, out Vector3 wallDir);
                // A zero normal means the arc ended without a hit; a normal y below 0.7 is a
                // surface steeper than about 45.6 degrees, where the item sticks into the wall.
                if (wallN != Vector3.zero && wallN.y < 0.7f)
                {
                    tag.pendingRot = tag.StuckAlong(wallDir);         // in the wall
                    return;
                }
                // Discs use the impact direction; other thrown items use the last flight direction
                // recorded by Fly, or straight down if there is none.
                Vector3 flat = tag.disc && wallDir.sqrMagnitude > 0f ? wallDir : tag.lastDir;
                if (flat.sqrMagnitude == 0f) flat = Vector3.down;
                Vector3 h = new Vector3(flat.x, 0f, flat.z);
                // Shallow angles are raised to 55 degrees: for flat (1, -0.5, 0), atan2 gives
                // about 26.6, so the pitch becomes 55 and dart is about (0.574, -0.819, 0).
                float pitch = Mathf.Max(55f, Mathf.Atan2(-flat.y, h.magnitude) * Mathf.Rad2Deg);
                Vector3 fwd = h.sqrMagnitude > 1e-6f ? h.normalized : Vector3.forward;
                Vector3 dart = fwd * Mathf.Cos(pitch * Mathf.Deg2Rad) + Vector3.down * Mathf.Sin(pitch * Mathf.Deg2Rad);
                tag.pendingRot = tag.StuckAlong(dart);        // in the floor
                return;
            }
            // Explosives act only after a throw, and only once.
            if (tag == null || tag.behaviour != "explosive" || !tag.thrown || tag.exploded) return;
            tag.thrown = false;
            // The item explodes only when ExplosiveHit.ThrowRoll returns true.
            if (ExplosiveHit.ThrowRoll(__instance)) ExplosiveHit.Explode(__instance);
        }
    }

    [HarmonyPatch(typeof(GrabbableObject), "SetScrapValue")]
    internal static class CoverPatch
    {
        // the cover material follows the scrap value
        static void Postfix(GrabbableObject __instance, int setValueTo)
        {
            var tag = __instance.GetComponent<LootTag>();
            if (!tag || !LootItems.Covers.TryGetValue(tag.id, out Material[] cv) || cv.Length == 0) return;
            var mr = __instance.GetComponent<MeshRenderer>();
            if (!mr) return;
            var mats = mr.sharedMaterials;
            // Picks a cover by |value| modulo the count: value 57 with 4 covers gives cover 1.
            // Only slot 0 changes, and the array is assigned back because Unity's sharedMaterials
            // getter returns a copy.
            mats[0] = cv[Mathf.Abs(setValueTo) % cv.Length];
            mr.sharedMaterials = mats;
        }
    }

    // Throw flight: a ballistic arc from the thrower's camera, cut short at the first surface it meets.
    internal static class ThrowArc
    {
        /// <summary>
        /// ThrowFlightPatch.Fly replays one path point per Dt. MaxTime 4 s caps the path at 201 points.
        /// </summary>
        const float Speed = 13f, Gravity = 18f;
        internal const float Dt = 0.02f;
        const float MaxTime = 4f;
        const int Mask = 268437761;

        /// <summary>The flight polyline, ending at the first surface hit.</summary>
        internal static System.Collections.Generic.List<Vector3> Simulate(Vector3 start, Vector3 dir, out Vector3 hitPoint) =>
            Simulate(start, dir, out hitPoint, out _, out _);

        /// <summary>The flight polyline with the normal of the surface hit and the direction of travel at the hit.</summary>
        internal static System.Collections.Generic.List<Vector3> Simulate(Vector3 start, Vector3 dir,
            out Vector3 hitPoint, out Vector3 normal, out Vector3 impactDir)
        {
            normal = Vector3.zero;
            impactDir = Vector3.down;
            var path = new System.Collections.Generic.List<Vector3> { start };
            // Launch speed is 13 m/s along the aim, with the arc's own gravity of 18 rather than
            // Physics.gravity.
            Vector3 p = start, v = dir.normalized * Speed;
            hitPoint = start;
            for (float t = 0f; t < MaxTime; t += Dt)
            {
                // Exact constant-acceleration step: position from the velocity at the start of the
                // step, then the velocity update.
                Vector3 next = p + v * Dt + 0.5f * Vector3.down * Gravity * Dt * Dt;
                v += Vector3.down * Gravity * Dt;
                // Each step is linecast on its own, ignoring triggers, so the first collider
                // crossed ends the flight.
                if (Physics.Linecast(p, next, out RaycastHit wall, Mask, QueryTriggerInteraction.Ignore))
                {
                    // The hit point is lifted 5 cm off the surface along its normal.
                    hitPoint = wall.point + wall.normal * 0.05f;
                    path.Add(hitPoint);
                    normal = wall.normal;
                    impactDir = (next - p).normalized;
                    return path;
                }
                path.Add(next);
                p = next;
            }
            // No hit within MaxTime: the arc ends at the last point, with a zero normal and a
            // downward impact direction.
            hitPoint = p;
            return path;
        }

        /// <summary>Ground below p, raised by the vertical offset; p itself if none is found.</summary>
        internal static Vector3 Floor(Vector3 p, float verticalOffset)
        {
            // Casting from 0.3 m above p still finds ground when p sits slightly below the
            // surface; the search reaches 30 m down.
            if (Physics.Raycast(p + Vector3.up * 0.3f, Vector3.down, out RaycastHit h, 30f, Mask,
                QueryTriggerInteraction.Ignore))
                return h.point + Vector3.up * verticalOffset;
            return p;
        }
    }

    [HarmonyPatch(typeof(StunGrenadeItem), "ItemActivate")]
    internal static class ThrowStartPatch
    {
        /// <summary>
        /// Runs before ItemActivate and only for the four throwable behaviours with a holder,
        /// recording the throw for the later hooks.
        /// </summary>
        static void Prefix(StunGrenadeItem __instance)
        {
            var tag = __instance.GetComponent<LootTag>();
            var holder = __instance.playerHeldBy;
            if (tag == null ||
                (tag.behaviour != "explosive" && tag.behaviour != "dice" && tag.behaviour != "throw" && tag.behaviour != "toss") ||
                holder == null)
                return;
            Transform cam = holder.gameplayCamera.transform;
            tag.throwDir = cam.forward;
            // The arc starts 0.6 m in front of and 0.2 m below the camera.
            tag.throwStart = cam.position + cam.forward * 0.6f + Vector3.down * 0.2f;
            // Clearing path makes Fly rebuild it on its first tick, and clearing hitThisThrow lets
            // every target be hit again on this throw.
            tag.path = null;
            tag.flying = true;
            tag.flightTime = 0f;
            tag.thrower = holder;
            tag.hitThisThrow.Clear();
        }
    }

    [HarmonyPatch(typeof(StunGrenadeItem), "GetGrenadeThrowDestination")]
    internal static class GrenadeLandingPatch
    {
        // the landing spot is the end of the simulated arc
        static void Postfix(StunGrenadeItem __instance, ref Vector3 __result)
        {
            var tag = __instance.GetComponent<LootTag>();
            // Only flights started by ThrowStartPatch are redirected; other grenades keep the
            // vanilla destination.
            if (tag == null || !tag.flying) return;
            ThrowArc.Simulate(tag.throwStart, tag.throwDir, out Vector3 arcEnd, out Vector3 wallN, out Vector3 impactDir);
            if (tag.behaviour == "throw" && wallN != Vector3.zero && wallN.y < 0.7f)
            {
                // wall or ramp: stuck along the impact direction
                __result = arcEnd - wallN * 0.05f - impactDir * Mathf.Max(0f, tag.halfLen - 0.08f);
                return;
            }
            if (tag.disc)
            {
                Vector3 h = new Vector3(impactDir.x, 0f, impactDir.z);
                // resting pitch = the impact direction's pitch, at least 55 degrees
                float pitch = Mathf.Max(55f, Mathf.Atan2(-impactDir.y, h.magnitude) * Mathf.Rad2Deg);
                // Raises the disc so it rests tilted on its rim: halfLen 0.2 at pitch 55 gives 0.2
                // * 0.819 - 0.08, about 0.084 m.
                __result = ThrowArc.Floor(arcEnd, 0f) +
                           Vector3.up * Mathf.Max(0f, tag.halfLen * Mathf.Sin(pitch * Mathf.Deg2Rad) - 0.08f);
                return;
            }
            // Other items drop to the floor under the arc's end, raised by the item's vertical
            // offset.
            __result = ThrowArc.Floor(arcEnd, __instance.itemProperties.verticalOffset);
        }
    }

    // While the item flies, it is moved along the simulated arc instead of the engine's fall curve.
    [HarmonyPatch(typeof(StunGrenadeItem), "FallWithCurve")]
    internal static class ThrowFlightPatch
    {
        /// <summary>
        /// While Fly moves the item, the original fall curve is skipped.
        /// </summary>
        static bool Prefix(StunGrenadeItem __instance) => !Fly(__instance);

        /// <summary>Carries one tick of the flight; false when the item is not flying.</summary>
        internal static bool Fly(GrabbableObject __instance)
        {
            var tag = __instance.GetComponent<LootTag>();
            if (tag == null || !tag.flying) return false;
            Transform t = __instance.transform;
            // targetFloorPosition is in the parent's local space when the item has a parent, so it
            // is converted to world space.
            Vector3 dest = t.parent ? t.parent.TransformPoint(__instance.targetFloorPosition) : __instance.targetFloorPosition;
            // The path is built once per throw, and the landing spot is appended as its last
            // point.
            if (tag.path == null)
            {
                tag.path = ThrowArc.Simulate(tag.throwStart, tag.throwDir, out _);
                tag.path.Add(dest);
            }
            __instance.hasHitGround = true;
            tag.flightTime += Time.deltaTime;
            // Dividing by ThrowArc.Dt moves the item at the simulated speed in real time.
            float seg = tag.flightTime / ThrowArc.Dt;
            int i = Mathf.FloorToInt(seg);
            // Once the index reaches the last segment, the item is placed exactly on dest, and
            // flying and path are cleared for the next throw.
            if (i >= tag.path.Count - 1)
            {
                t.position = dest;
                tag.flying = false;
                tag.path = null;
                __instance.hasHitGround = false;
                __instance.fallTime = 1f;
                return true;
            }
            // flightTime 0.05 gives seg 2.5: halfway between points 2 and 3.
            t.position = Vector3.Lerp(tag.path[i], tag.path[i + 1], seg - i);
            Vector3 step = tag.path[i + 1] - tag.path[i];
            if (tag.behaviour == "throw" && step.sqrMagnitude > 1e-6f)
            {
                // The step appended onto the landing spot is not flight, so it leaves the travel direction as it was.
                if (i < tag.path.Count - 2) tag.lastDir = step.normalized;
                // Hit checks run only on the owner, over the current segment.
                if (__instance.IsOwner) DartHit.Check(__instance, tag, tag.path[i], tag.path[i + 1]);
                t.rotation = tag.disc
                    ? tag.DiscAlong(tag.lastDir, tag.flightTime * 1440f)   // 1440 deg/s spin
                    : tag.PointAlong(tag.lastDir);
            }
            else
                t.rotation = Quaternion.Lerp(t.rotation, Quaternion.Euler(
                    __instance.itemProperties.restingRotation.x, t.eulerAngles.y,
                    __instance.itemProperties.restingRotation.z), Time.deltaTime * 4f);
            return true;
        }
    }
}
