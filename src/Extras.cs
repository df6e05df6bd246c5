using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LootMod;

// Little fixes that don't deserve a file each.
internal static class Extras
{
    // Whether the player is holding loot with this behaviour.
    internal static bool HeldBehaviour(PlayerControllerB p, string behaviour)
    {
        // Unity's bool conversion treats a destroyed player or item as absent, not only null.
        var held = p ? p.currentlyHeldObjectServer : null;
        var t = held ? held.GetComponent<LootTag>() : null;
        return t != null && t.behaviour == behaviour;
    }

    internal static AudioClip GunClick;
}

// The gun makes its own click on each shot, heard over the walkies too.
[HarmonyPatch(typeof(GrabbableObject), "ItemActivate")]
internal static class GunClickPatch
{
    private static void Postfix(GrabbableObject __instance, bool buttonDown)
    {
        // Fires on press only, so releasing the button doesn't click a second time.
        if (!buttonDown) return;
        var t = __instance.GetComponent<LootTag>();
        if (t == null || t.behaviour != "gun" || Extras.GunClick == null) return;
        var src = __instance.GetComponent<AudioSource>();
        if (src != null) { src.PlayOneShot(Extras.GunClick); WalkieTalkie.TransmitOneShotAudio(src, Extras.GunClick, 1f); }
    }
}

// A squeaky toy's zero-force hit on a player counts as a hit but does nothing else.
[HarmonyPatch(typeof(PlayerControllerB), "IHittable.Hit")]
internal static class SqueakPlayerPatch
{
    private static bool Prefix(int force, PlayerControllerB playerWhoHit, ref bool __result)
    {
        // Any other force, or any other held loot, falls through to the game's own hit.
        if (force != 0 || !Extras.HeldBehaviour(playerWhoHit, "squeak")) return true;
        __result = true;
        return false;
    }
}

// Held loot listed here hurts the player it hits, unless the player may not die, a centipede
// clings to them or they are in an enemy's animation.
[HarmonyPatch(typeof(PlayerControllerB), "IHittable.Hit")]
internal static class PlayerDamagePatch
{
    /// <summary>
    /// Loot id to the damage its hit deals.
    /// </summary>
    internal static readonly Dictionary<string, int> ById = new();
    private static readonly MethodInfo Allow = AccessTools.Method(typeof(PlayerControllerB), "AllowPlayerDeath");
    private static bool Prefix(PlayerControllerB __instance, int force, Vector3 hitDirection, PlayerControllerB playerWhoHit, ref bool __result)
    {
        var held = playerWhoHit ? playerWhoHit.currentlyHeldObjectServer : null;
        var t = held ? held.GetComponent<LootTag>() : null;
        // Unlisted loot and zero-force hits keep the game's behaviour.
        if (t == null || force <= 0 || !ById.TryGetValue(t.id, out var damage)) return true;
        // Every blocked case below reports no hit and skips the game's own hit.
        __result = false;
        // If AllowPlayerDeath can't be found, this check is skipped and the other two still apply.
        if (Allow != null && !(bool)Allow.Invoke(__instance, null)) return false;
        foreach (var c in Object.FindObjectsByType<CentipedeAI>(FindObjectsSortMode.None))
            if (c.clingingToPlayer == __instance) return false;
        if (__instance.inAnimationWithEnemy) return false;
        // Damage goes through the server RPC with the hitter's client id.
        __instance.DamagePlayerFromOtherClientServerRpc(damage, hitDirection, (int)playerWhoHit.playerClientId);
        __result = true;
        return false;
    }
}

// Against enemies the squeak works the same, and loot listed here only lands every n-th hit;
// the others count as hits but do nothing.
[HarmonyPatch(typeof(EnemyAICollisionDetect), "IHittable.Hit")]
internal static class SqueakEnemyPatch
{
    internal static readonly Dictionary<string, int> Every = new();
    /// <summary>
    /// One counter per held item; the table drops it once the item is collected, and the one-slot
    /// array lets it grow in place.
    /// </summary>
    private static readonly ConditionalWeakTable<GrabbableObject, int[]> count = new();
    private static bool Prefix(int force, PlayerControllerB playerWhoHit, ref bool __result)
    {
        if (force == 0 && Extras.HeldBehaviour(playerWhoHit, "squeak"))
        {
            __result = true;
            return false;
        }
        var held = playerWhoHit ? playerWhoHit.currentlyHeldObjectServer : null;
        var t = held ? held.GetComponent<LootTag>() : null;
        // A value of 1 or less means every hit lands, so no counting is done.
        if (t == null || !Every.TryGetValue(t.id, out var every) || every <= 1) return true;
        int[] hits = count.GetValue(held, _ => new int[1]);
        hits[0]++;
        // With every = 3, hits 1 and 2 are swallowed and hit 3 reaches the game; the count keeps
        // running, so 6, 9 and so on land too.
        if (hits[0] % every == 0) return true;
        __result = true;
        return false;
    }
}

internal static class Dice
{
    internal static int Hash(int x)
    {
        // Multiplications wrap rather than throw, and the mask keeps the seed non-negative.
        unchecked
        {
            uint u = (uint)x;
            u = (u ^ (u >> 16)) * 0x7feb352d;
            u = (u ^ (u >> 15)) * 0x846ca68b;
            u = u ^ (u >> 16);
            return (int)(u & 0x7fffffff);
        }
    }

    private static readonly Vector3[] Faces = {
        new(0, 0, 0), new(90, 0, 0), new(180, 0, 0), new(-90, 0, 0),
        new(0, 0, 90), new(0, 0, -90) };


    // Picks a resting face and turn for the die, the same on every client because it's seeded
    // from the object and the spot where it stopped.
    internal static void Land(GrabbableObject g)
    {
        Vector3 spot = g.transform.position;
        // Same seed as ExplosiveHit.ThrowRoll, so an object at the same rounded spot gets the same
        // random sequence from both.
        var rng = new System.Random(Dice.Hash((int)g.NetworkObjectId * 7919 +
            UnityEngine.Mathf.RoundToInt(spot.x * 4) * 104729 + UnityEngine.Mathf.RoundToInt(spot.z * 4) * 1299709));
        Vector3 face = Faces[rng.Next(Faces.Length)];
        float turn = (float)rng.NextDouble() * 360;
        LootTag t = g.GetComponent<LootTag>();
        // Read right to left: the face tilt is applied within the item's resting rotation, then
        // the whole is spun about the vertical axis.
        if (t) t.pendingRot = Quaternion.Euler(0, turn, 0) * Quaternion.Euler(g.itemProperties.restingRotation) * Quaternion.Euler(face);
        // IndexOf finds the face because it was taken from Faces itself.
        Plugin.Log.LogInfo($"Giant Die landed: face {Array.IndexOf(Faces, face)}");
    }
}
