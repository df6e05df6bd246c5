using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace LootMod;

// Listed items are thrown with the left interact key: the aim is captured on the press, the owner
// releases the item onto the simulated landing spot a frame later, and the holder's usable-item flag is
// cleared when the item is pocketed or discarded and set again when it is equipped.
internal static class ThrowQ
{
    internal static readonly HashSet<string> Ids = new();

    // The holder of a listed item, or null
    private static PlayerControllerB ListedHolder(GrabbableObject g)
    {
        // Returns null for untagged, unlisted or unheld items.
        var tag = g.GetComponent<LootTag>();
        if (!tag || !Ids.Contains(tag.id)) return null;
        return g.playerHeldBy;
    }

    // Records the throw direction and start point from the camera at the moment of the press, so the
    // landing does not follow later changes of aim.
    [HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.ItemInteractLeftRight))]
    private static class StartPatch
    {
        private static void Postfix(GrabbableObject __instance, bool right)
        {
            var tag = __instance.GetComponent<LootTag>();
            var pl = __instance.playerHeldBy;
            // The right interact key and stun grenades are ignored.
            if (right || !tag || !Ids.Contains(tag.id) || !pl || __instance is StunGrenadeItem) return;
            var cam = pl.gameplayCamera.transform;
            tag.throwDir = cam.forward;
            // The throw starts 0.6 m ahead of the camera and 0.2 m below it.
            tag.throwStart = cam.position + cam.forward * 0.6f + Vector3.down * 0.2f;
            tag.path = null;
            tag.flying = true;
            tag.flightTime = 0f;
            tag.thrown = true;
            // Only the owner releases the item; other clients only record the aim.
            if (__instance.IsOwner) pl.StartCoroutine(Release(pl, __instance, tag));
        }

        // One frame later, the owner drops the item onto the floor point the simulated arc reaches; if the
        // item is no longer held, the throw is cancelled.
        private static IEnumerator Release(PlayerControllerB pl, GrabbableObject g, LootTag tag)
        {
            yield return null;
            // If the player is gone or holds something else, both flags are cleared and nothing is
            // dropped.
            if (!pl || pl.currentlyHeldObjectServer != g) { tag.flying = false; tag.thrown = false; yield break; }
            ThrowArc.Simulate(tag.throwStart, tag.throwDir, out var hit);
            // The vertical offset is passed so the item rests at its own height above the floor
            // point.
            pl.DiscardHeldObject(true, null, ThrowArc.Floor(hit, g.itemProperties.verticalOffset), true);
        }
    }

    // Thrown items fly along their own arc instead of the stock fall curve; stun grenades keep the stock flight
    [HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.FallWithCurve))]
    private static class FlightPatch
    {
        private static bool Prefix(GrabbableObject __instance)
        {
            // Returning false skips the stock fall for items that Fly moves.
            return __instance is StunGrenadeItem || !ThrowFlightPatch.Fly(__instance);
        }
    }

    // A thrown item plays its use sound once when it hits the ground
    [HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.OnHitGround))]
    private static class LandPatch
    {
        private static void Postfix(GrabbableObject __instance)
        {
            var tag = __instance.GetComponent<LootTag>();
            if (!tag || !tag.thrown || !Ids.Contains(tag.id) || __instance is StunGrenadeItem) return;
            // The flag is cleared first, so the sound plays only once per throw.
            tag.thrown = false;
            var u = __instance.GetComponent<UseSound>();
            if (u) u.Use(0.5f);
        }
    }

    // Equipping the item ends any flight and sets the holder's usable-item flag again
    [HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.EquipItem))]
    private static class CatchPatch
    {
        private static void Postfix(GrabbableObject __instance)
        {
            var tag = __instance.GetComponent<LootTag>();
            if (!tag || !Ids.Contains(tag.id)) return;
            tag.flying = false;
            tag.thrown = false;
            tag.path = null;
            // Catching also clears the arc, so a later throw starts fresh.
            if (__instance.playerHeldBy) __instance.playerHeldBy.equippedUsableItemQE = true;
        }
    }

    [HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.PocketItem))]
    private static class PocketPatch
    {
        /// <summary>
        /// As a prefix, this reads the holder before the game's pocketing runs.
        /// </summary>
        private static void Prefix(GrabbableObject __instance)
        {
            var pl = ListedHolder(__instance);
            if (pl) pl.equippedUsableItemQE = false;
        }
    }

    [HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.DiscardItem))]
    private static class DiscardPatch
    {
        /// <summary>
        /// As a prefix, this reads the holder before the game's discard runs.
        /// </summary>
        private static void Prefix(GrabbableObject __instance)
        {
            var pl = ListedHolder(__instance);
            if (pl) pl.equippedUsableItemQE = false;
        }
    }
}

// Lets a phone react to being equipped
[HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.EquipItem))]
internal static class PhoneEquipPatch
{
    private static void Postfix(GrabbableObject __instance)
    {
        var p = __instance.GetComponent<PhoneRing>();
        if (p) p.Equipped();
    }
}
