/*
 * Throwable items that blow up, working from an item's StunGrenadeItem and LootTag. A melee hit on
 * a loose item may broadcast the explode message, and the handler registered by Init runs Explode
 * wherever that message arrives. ThrowRoll gives a repeatable yes-or-no for any caller.
 */
using System;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace LootMod;

public class ExplosiveHit : MonoBehaviour, IHittable
{
    internal const float ThrowChance = 0.8f;
    internal const float HitChance = 0.15f;

    private const string Msg = "Scrapalooza.Boom";

    internal static void Init()
    {
        ItemNet.On(Msg, (no, _) =>
        {
            var g = no.GetComponent<StunGrenadeItem>();
            if (g) Explode(g);
        });
    }

    public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        var g = GetComponent<StunGrenadeItem>();
        var t = GetComponent<LootTag>();
        // An item that has already exploded, is held by a player or an enemy, or is flying counts
        // as not hit.
        if (g == null || t == null || t.exploded || g.isHeld || g.isHeldByEnemy || t.flying) return false;
        // Most hits still return true without exploding: only about 15 in 100 send the message.
        if (UnityEngine.Random.value < HitChance) ItemNet.Send(Msg, g.NetworkObject, Vector3.zero);
        return true;
    }

    // Who goes flying is a property of the mug, not of the hit.
    // Anyone can call it, so everyone gets the same answer.
    internal static bool ThrowRoll(StunGrenadeItem g)
    {
        Vector3 p = g.transform.position;
        // The seed mixes the network id with the position rounded to quarter metres, so x = 1.3
        // gives RoundToInt(5.2) = 5.
        var rng = new System.Random(Dice.Hash((int)g.NetworkObjectId * 7919 +
            UnityEngine.Mathf.RoundToInt(p.x * 4) * 104729 + UnityEngine.Mathf.RoundToInt(p.z * 4) * 1299709));
        return rng.NextDouble() < ThrowChance;
    }

    internal static void Explode(StunGrenadeItem g)
    {
        var t = g.GetComponent<LootTag>();
        // The exploded flag makes a repeat message do nothing.
        if (t == null || t.exploded) return;
        t.exploded = true;
        t.thrown = false;
        Landmine.SpawnExplosion(g.transform.position + Vector3.up * 0.2f,
            true, t.blastKill, t.blastDamage, 50,
            0f, null, false);
        // The explosion point sits 0.2 m above the item, and the radii come from its LootTag.
        g.DestroyObjectInHand(null);
    }
}
