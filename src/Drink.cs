using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace LootMod;

// Drinkable canisters. The first use drains the canister, cuts its scrap value and applies the item's
// effect to the drinking player; the "empty" state is kept through the item's save data.
public class Drink : MonoBehaviour
{
    internal static AudioClip[] Gulp;   // one of the drinking clips, picked per sip
    internal static AudioClip Empty;    // played when an empty canister is used again
    internal bool empty;
    private GrabbableObject grab;
    private AudioSource audio;
    private bool drinking;
    private string effect = "";

    private void Start()
    {
        grab = GetComponent<GrabbableObject>();
        audio = GetComponent<AudioSource>();
        var id = GetComponent<LootTag>()?.id;
        // An item without a tag or a table entry gets an empty code, which matches no case in
        // Apply, so drinking it only empties it.
        effect = LootItems.Entries.FirstOrDefault(e => e.m.id == id)?.m.drink ?? "";
    }

    /// <summary>
    /// Saved as 1 when emptied and 0 when full; on load, any value other than 1 counts as full.
    /// </summary>
    internal int SaveData => empty ? 1 : 0;
    internal void LoadData(int d) => empty = d == 1;

    internal void Use()
    {
        // A canister without an AudioSource can't be used at all. The drinking flag stops a second
        // sip from starting during the 1.5 s animation.
        if (!audio || drinking) return;
        if (empty)
        {
            if (Empty) audio.PlayOneShot(Empty);
            return;
        }
        // The canister is marked empty before the sip starts, so using it again during the
        // animation plays the empty sound. If nobody holds it, it still empties and loses value,
        // but no effect is applied.
        empty = true;
        // The canister keeps 40% of its value, rounded, and never less than 1: 55 becomes 22, and
        // 1 stays 1. Setting the value also triggers the tint patch.
        if (grab) grab.SetScrapValue(Mathf.Max(1, Mathf.RoundToInt(grab.scrapValue * 0.4f)));
        var pl = grab ? grab.playerHeldBy : null;
        if (pl) pl.StartCoroutine(Sip(pl));
    }

    // Plays the shared "useTZPItem" body animation with a random gulp in the middle; the effect is applied
    // afterwards on the drinking player's own client.
    private IEnumerator Sip(PlayerControllerB pl)
    {
        drinking = true;
        pl.playerBodyAnimator.SetBool("useTZPItem", true);
        yield return new WaitForSeconds(0.75f);
        if (Gulp != null && Gulp.Length > 0 && audio)
        {
            var clip = Gulp[UnityEngine.Random.Range(0, Gulp.Length)];
            audio.PlayOneShot(clip);
            WalkieTalkie.TransmitOneShotAudio(audio, clip);
        }
        yield return new WaitForSeconds(0.75f);
        if (pl) pl.playerBodyAnimator.SetBool("useTZPItem", false);
        drinking = false;
        // The effect is applied only on the drinking player's own client. A player who died during
        // the animation gets nothing.
        if (pl && !pl.isPlayerDead && pl == GameNetworkManager.Instance.localPlayerController) Apply(pl);
    }

    // Effect codes: "stamina" full sprint refill; "soda" half refill; "heal" +20 health; "hurt" up to 15
    // damage with a short poison or drunk spell; "crit" drops health to 8 with a longer spell;
    // "drunk[:seconds]" a drunk spell of the given length (5 s by default).
    private void Apply(PlayerControllerB pl)
    {
        // Anything after the first ':' is an argument. Codes that match no case do nothing.
        var parts = effect.Split(':');
        switch (parts[0])
        {
            case "stamina": pl.sprintMeter = 1f; break;
            case "soda": pl.sprintMeter = Mathf.Clamp01(pl.sprintMeter + 0.5f); break;
            case "heal":
                // Health is capped at 100, so 90 becomes 100. The critical state is cleared once
                // health reaches 20 or more.
                pl.health = Mathf.Min(100, pl.health + 20);
                HUDManager.Instance.UpdateHealthUI(pl.health, false);
                if (pl.criticallyInjured && pl.health >= 20) pl.MakeCriticallyInjured(false);
                break;
            case "hurt":
                // The damage never takes health below 1: at 10 health it deals 9, and at 1 health
                // it deals 0.
                pl.DamagePlayer(Mathf.Min(15, pl.health - 1), true, true);
                HUDManager.Instance.flashFilter = Mathf.Max(HUDManager.Instance.flashFilter, 0.35f);
                HUDManager.Instance.ShakeCamera(ScreenShakeType.Small);
                // A player whose poisonSpeed is above zero gets the poison spell; everyone else
                // gets the drunk spell.
                pl.StartCoroutine(pl.poisonSpeed > 0f ? Poison(pl, 6f) : Drunk(pl, 6f));
                break;
            case "crit":
                // Health above 8 is cut to exactly 8. At 8 or below, the player is only marked
                // critically injured.
                if (pl.health > 8) pl.DamagePlayer(pl.health - 8, true, true);
                else if (!pl.criticallyInjured) pl.MakeCriticallyInjured(true);
                HUDManager.Instance.flashFilter = 1f;
                HUDManager.Instance.ShakeCamera(ScreenShakeType.Big);
                pl.StartCoroutine(pl.poisonSpeed > 0f ? Poison(pl, 12f) : Drunk(pl, 12f));
                break;
            case "drunk":
                // The seconds are parsed with the invariant culture, so "drunk:2.5" means 2.5 s in
                // every locale. A missing or unreadable number gives 5 s.
                float s = parts.Length > 1 && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 5f;
                pl.StartCoroutine(Drunk(pl, s));
                break;
        }
    }

    // Both spells raise the player's own inertia value every frame for the given time, capped at 3.
    private static IEnumerator Poison(PlayerControllerB pl, float secs)
    {
        // The spell ends early if the player object is destroyed or the player dies. At a speed of
        // 1, inertia climbs from 0.1 to the cap of 3 in about 5 s.
        for (float t = 0; t < secs && pl && !pl.isPlayerDead; t += Time.deltaTime)
        {
            pl.poisonInertia = Mathf.Clamp(pl.poisonInertia + Time.deltaTime / 1.75f * pl.poisonSpeed, 0.1f, 3f);
            pl.increasingPoisonThisFrame = true;
            yield return null;
        }
    }

    private static IEnumerator Drunk(PlayerControllerB pl, float secs)
    {
        for (float t = 0; t < secs && pl && !pl.isPlayerDead; t += Time.deltaTime)
        {
            pl.drunknessInertia = Mathf.Clamp(pl.drunknessInertia + Time.deltaTime / 1.75f * pl.drunknessSpeed, 0.1f, 3f);
            pl.increasingDrunknessThisFrame = true;
            yield return null;
        }
    }
}

// Using a held item triggers its sound, drink or phone component.
[HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.ItemActivate))]
internal static class UseActivatePatch
{
    private static void Postfix(GrabbableObject __instance, bool buttonDown)
    {
        // Only the press counts; the release does nothing.
        if (!buttonDown) return;
        var u = __instance.GetComponent<UseSound>();
        if (u) u.Use();
        var d = __instance.GetComponent<Drink>();
        if (d) d.Use();
        var p = __instance.GetComponent<PhoneRing>();
        // The three components are checked independently, so an item with several of them runs
        // each one.
        if (p) p.HangUp();     // using the receiver ends the call
    }
}

[HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.GetItemDataToSave))]
internal static class DrinkSavePatch
{
    /// <summary>
    /// For drink items, the game's own save value is skipped entirely. Items without a Drink
    /// component keep the stock behaviour.
    /// </summary>
    private static bool Prefix(GrabbableObject __instance, ref int __result)
    {
        var d = __instance.GetComponent<Drink>();
        if (!d) return true;
        __result = d.SaveData;
        return false;
    }
}

[HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.LoadItemSaveData))]
internal static class DrinkLoadPatch
{
    /// <summary>
    /// This is the counterpart of the save patch: drink items load only their empty flag.
    /// </summary>
    private static bool Prefix(GrabbableObject __instance, int saveData)
    {
        var d = __instance.GetComponent<Drink>();
        if (!d) return true;
        d.LoadData(saveData);
        return false;
    }
}

// Heavy items shake the local camera when they land nearby, make a noise on the server and may crush
// whatever is under them.
[HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.PlayDropSFX))]
internal static class ThudPatch
{
    internal static readonly HashSet<string> Ids = new();

    private static void Postfix(GrabbableObject __instance)
    {
        var tag = __instance.GetComponent<LootTag>();
        // Only tagged items listed in Ids thud.
        if (!tag || !Ids.Contains(tag.id) || !__instance.hasBeenHeld) return;   // items never held land quietly
        var at = __instance.transform.position;
        // The shake depends on how close the local player is to the landing spot.
        var p = GameNetworkManager.Instance?.localPlayerController;
        if (p && !p.isPlayerDead)
        {
            var d = Vector3.Distance(p.transform.position, at);
            // A landing under 5 m away gives a big shake, 5 to 12 m a small one, and farther away
            // none.
            if (d < 5f) HUDManager.Instance.ShakeCamera(ScreenShakeType.Big);
            else if (d < 12f) HUDManager.Instance.ShakeCamera(ScreenShakeType.Small);
        }
        var nm = NetworkManager.Singleton;
        // The noise is made only on the server, with a range of 25 and a loudness of 1. The fifth
        // argument is whether the item lies in the ship with the hangar doors closed.
        if (nm != null && nm.IsServer && RoundManager.Instance)
            RoundManager.Instance.PlayAudibleNoise(at, 25f, 1f, 0, __instance.isInElevator && StartOfRound.Instance.hangarDoorsClosed, 0);
        // This runs on every client that plays the drop sound, and only for items that are also
        // listed in Crush.Ids.
        if (Crush.Ids.Contains(tag.id)) Crush.Land(__instance);
    }
}

// A short burst of dust around the item where it lands, built from a copy of the extinguisher's
// particle effect and sized by the item's mesh.
[HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.PlayDropSFX))]
internal static class DustPatch
{
    internal static readonly HashSet<string> Ids = new();

    private static void Postfix(GrabbableObject __instance)
    {
        var tag = __instance.GetComponent<LootTag>();
        // No dust is made until the extinguisher's particle source is available.
        if (!tag || !Ids.Contains(tag.id) || !Extinguisher.ParticleSrc || !__instance.hasBeenHeld) return;   // items never held land clean
        // The size comes from the mesh's local bounds, ignoring scale; without a mesh, a
        // half-metre cube is assumed.
        var size = __instance.GetComponent<MeshFilter>()?.sharedMesh?.bounds.size ?? Vector3.one * 0.5f;
        // For example, a largest side of 1.2 gives r = 0.6; r always stays between 0.25 and 0.9.
        var r = Mathf.Clamp(Mathf.Max(size.x, size.y, size.z) * 0.5f, 0.25f, 0.9f);   // the item's size sets the
                                                                                       // ring radius and particle size
        var go = UnityEngine.Object.Instantiate(Extinguisher.ParticleSrc, __instance.transform.position,
            Quaternion.Euler(-90f, 0, 0));
        go.SetActive(true);
        foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
        {
            // Any particles the copy starts emitting on activation are cleared before it is
            // reconfigured.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = false;
            main.duration = 0.2f;
            main.playOnAwake = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.8f, 1.4f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.4f, 1.1f);
            main.startSize = new ParticleSystem.MinMaxCurve(r * 0.5f, r * 1.0f);
            main.startColor = new Color(0.55f, 0.5f, 0.42f, 0.35f);
            // A slightly negative gravity lets the dust drift upward.
            main.gravityModifier = -0.02f;
            // World space keeps the dust where it formed even if the item moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // A single burst of 14 to 20 particles from a flat ring around the item.
            var em = ps.emission;
            em.enabled = true;
            em.rateOverTime = 0f;
            em.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)14, (short)20) });
            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = r;
            shape.arc = 360f;
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var g = new Gradient();
            g.SetKeys(
                new[]
                {
                    new GradientColorKey(Color.white, 0f),
                    new GradientColorKey(Color.white, 1f),
                },
                new[]
                {
                    new GradientAlphaKey(1f, 0f),
                    new GradientAlphaKey(0.6f, 0.3f),
                    new GradientAlphaKey(0f, 1f),
                });
            col.color = g;
            ps.Play();
        }
        // Three seconds covers the 0.2 s burst plus the longest particle lifetime of 1.4 s.
        UnityEngine.Object.Destroy(go, 3f);   // once the dust has faded
    }
}

// After a long enough fall, a heavy item kills the enemies it lands on (forest giants and mechs excepted)
// and crushes a local player standing right under it.
internal static class Crush
{
    internal static readonly HashSet<string> Ids = new();
    private const float MinFall = 2f;          // shorter drops crush nothing
    private const float Radius = 0.9f;         // reach of the crush around the landing spot

    // Called once per landing from the PlayDropSFX patch; the fall height is the distance between where the
    // item started falling and its floor position.
    internal static void Land(GrabbableObject g)
    {
        // For example, a fall from y 3.5 to 1.0 is 2.5 m and crushes; a 1.5 m fall does not.
        if (g.startFallingPosition.y - g.targetFloorPosition.y < MinFall) return;
        var at = g.transform.position;
        // Several colliders may belong to one enemy, so each enemy is handled only once.
        var hits = Physics.OverlapSphere(at + Vector3.up * 0.3f, Radius, 1 << 19,   // Enemies layer
            QueryTriggerInteraction.Collide);
        var killed = new HashSet<EnemyAI>();
        foreach (var h in hits)
        {
            // The main script is taken from the collision helper when there is one, otherwise from
            // an EnemyAI parent.
            var e = h.GetComponentInParent<EnemyAICollisionDetect>()?.mainScript ?? h.GetComponentInParent<EnemyAI>();
            // Add returns false for an enemy already seen, so each enemy is processed once.
            if (!e || e.isEnemyDead || !killed.Add(e)) continue;
            if (e is ForestGiantAI || e is RadMechAI) continue;
            e.KillEnemyOnOwnerClient(!e.enemyType.canDie);
        }
        var pl = GameNetworkManager.Instance ? GameNetworkManager.Instance.localPlayerController : null;
        // A player counts as under the item when within 0.9 m horizontally and between 1.2 m below
        // and 0.6 m above the item.
        if (pl && !pl.isPlayerDead && pl.isPlayerControlled && ((new Vector2(pl.transform.position.x, pl.transform.position.z) - new Vector2(at.x, at.z)).magnitude < Radius)
            && pl.transform.position.y - at.y > -1.2f && pl.transform.position.y - at.y < 0.6f)
            pl.KillPlayer(Vector3.down * 8f, true, CauseOfDeath.Crushing, 0);
        Plugin.Log.LogInfo($"{g.itemProperties.itemName} landed after a {g.startFallingPosition.y - g.targetFloorPosition.y:F1} m fall: crushed {killed.Count} enemies in range");
    }
}
