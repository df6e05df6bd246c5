/*
 * Turns a grabbable item into a spray with a limited tank measured in seconds of use. The
 * ItemActivate postfix starts spraying on button down and stops it on release. While spraying,
 * Update drains the tank and keeps a whitened particle cloud, copied from the vanilla spray paint,
 * in front of the holder's camera. Every 0.25 s the owner sends a stun through ItemNet to each
 * visible enemy in range. The tank level is synced through TankMsg and stored as hundredths by the
 * save and load patches. Init must run before ItemNet.RegisterAll so its two handlers get bound.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace LootMod;

public class Extinguisher : MonoBehaviour
{
    /// <summary>
    /// These statics are shared by every extinguisher. ParticleSrc is filled by Setup and is used
    /// as the template for each instance's cloud.
    /// </summary>
    internal static AudioClip SprayClip;
    internal static AudioClip EmptyClip;
    internal static GameObject ParticleSrc;

    const string Msg = "Scrapalooza.Stun";
    const string TankMsg = "Scrapalooza.Tank";
    const float TankSeconds = 20f;
    const float StunTime = 2.5f;
    const float Range = 4.5f;
    const float PerEnemyCooldown = 4f;

    GrabbableObject grab;
    AudioSource audio;
    ParticleSystem cloud;
    float tank = TankSeconds;
    float nextCheck;
    bool spraying, wasHeld;
    /// <summary>
    /// Holds the last time this extinguisher sent a stun for each enemy. It is only filled on the
    /// owner, which is the only side that sends stuns.
    /// </summary>
    readonly Dictionary<EnemyAI, float> lastStun = new();

    internal static void Setup(Item vanilla, LootItems.Entry e)
    {
        // Takes the spray particle from the vanilla spray paint prefab. ParticleSrc stays null if
        // the item, prefab, component or particle is missing.
        var p = vanilla && vanilla.spawnPrefab ? vanilla.spawnPrefab.GetComponent<SprayPaintItem>() : null;
        ParticleSrc = p && p.sprayParticle ? p.sprayParticle.gameObject : null;
        if (!ParticleSrc) Plugin.Log.LogWarning("extinguisher: spray particle not found");
    }

    internal static void Init()
    {
        ItemNet.On(Msg, (no, v) =>
        {
            var e = no.GetComponent<EnemyAI>();
            // The negated comparison also rejects NaN. The duration is capped at StunTime, so a
            // message can never ask for a longer stun.
            if (!(v.x > 0)) return;
            if (e && !e.isEnemyDead) e.SetEnemyStunned(true, Mathf.Min(v.x, StunTime), null);
        });
        ItemNet.On(TankMsg, (no, v) =>
        {
            var x = no.GetComponent<Extinguisher>();
            if (!x) return;
            // NaN becomes 0 and anything else is clamped to 0–20. If the synced tank is empty
            // while this client is still spraying, it stops here.
            x.tank = float.IsNaN(v.x) ? 0 : Mathf.Clamp(v.x, 0, TankSeconds);
            if (x.tank <= 0 && x.spraying)
            {
                x.Stop();
                if (EmptyClip) x.audio.PlayOneShot(EmptyClip);
            }
        });
    }

    /// <summary>
    /// Kept as hundredths of a second. For example, 12.34 s saves as 1234 and loads back as 12.34.
    /// </summary>
    internal int SaveData => Mathf.RoundToInt(Mathf.Clamp(tank, 0, TankSeconds) * 100);
    internal void LoadData(int d) => tank = Mathf.Clamp(d / 100f, 0, TankSeconds);

    void SendTank()
    {
        // Nothing is sent until the item is spawned on the network.
        if (grab && grab.IsSpawned) ItemNet.Send(TankMsg, grab.NetworkObject, new(tank, 0, 0));
    }

    void Start()
    {
        grab = GetComponent<GrabbableObject>();
        audio = GetComponent<AudioSource>();
    }

    internal void SetSpraying(bool on)
    {
        // With an empty tank, a button press only plays the empty clip and leaves the spraying
        // state as it was.
        if (on && tank <= 0)
        {
            if (EmptyClip) audio.PlayOneShot(EmptyClip);
            return;
        }
        // Each client drains its own copy of the tank by its own frame time. When spraying ends,
        // the owner sends its value so the others are corrected.
        if (!on && spraying && grab && grab.IsOwner) SendTank();
        spraying = on;
        if (on)
        {
            // Vanilla foam puff tinted white
            if (!cloud && ParticleSrc)
            {
                var go = Instantiate(ParticleSrc);
                go.name = "ExtinguisherCloud";
                cloud = go.GetComponent<ParticleSystem>();
                // Strip orange tint, baked colour curve and Additive blend so the cloud is white
                foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var m = ps.main;
                    m.startColor = new Color(0.95f, 0.95f, 0.95f, 0.8f);
                    var col = ps.colorOverLifetime;
                    col.enabled = false;
                    var pr = ps.GetComponent<ParticleSystemRenderer>();
                    if (pr)
                    {
                        var mats = pr.materials;
                        foreach (var mat in mats)
                            foreach (var prop in new[] { "_Color", "_BaseColor", "_UnlitColor", "_TintColor", "_EmissiveColor" })
                                if (mat.HasProperty(prop))
                                {
                                    float a = mat.GetColor(prop).a;
                                    // The alpha of each tint is kept while the colour is set to
                                    // white. The emissive colour is set to black.
                                    mat.SetColor(prop, prop == "_EmissiveColor" ? Color.black : new Color(1, 1, 1, a));
                                }
                        pr.materials = mats;
                    }
                    // These multipliers are applied to every child system, making the puff 2.5×
                    // larger and 1.5× faster.
                    m.startSizeMultiplier *= 2.5f;
                    m.startSpeedMultiplier *= 1.5f;
                }
            }
            if (cloud) cloud.Play();
            // Loop the spray sound while held
            if (SprayClip)
            {
                audio.clip = SprayClip;
                audio.loop = true;
                audio.Play();
            }
        }
        else
        {
            Stop();
        }
    }

    void Stop()
    {
        spraying = false;
        if (cloud) cloud.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        // The loop flag is only set by SetSpraying for the spray clip, so this stops that looped
        // sound.
        if (audio && audio.loop) { audio.loop = false; audio.Stop(); }
    }

    void OnDestroy()
    {
        // The cloud is a separate scene object rather than a child, so it has to be destroyed
        // along with this component.
        if (cloud) Destroy(cloud.gameObject);
    }

    void Update()
    {
        var nm = Unity.Netcode.NetworkManager.Singleton;
        bool held = grab && grab.isHeld;
        // When the item becomes held, the server pushes its tank value so the new holder starts
        // from the right level.
        if (held && !wasHeld && nm && nm.IsServer) SendTank(); // hand-off from another player
        wasHeld = held;
        if (!spraying) return;
        var p = grab ? grab.playerHeldBy : null;
        // Dropping or pocketing the item ends the spray even though no release event arrives.
        if (!p || !grab.isHeld || grab.isPocketed) { Stop(); return; }
        var cam = p.gameplayCamera.transform;
        if (cloud)
        {
            cloud.transform.position = cam.position + cam.forward * 0.6f + Vector3.down * 0.3f;
            cloud.transform.rotation = Quaternion.LookRotation(cam.forward);
        }
        // Every client that is spraying drains the tank locally. Only the owner's value is sent
        // when the tank runs out.
        tank -= Time.deltaTime;
        if (tank <= 0)
        {
            tank = 0;
            Stop();
            if (EmptyClip) audio.PlayOneShot(EmptyClip);
            if (grab.IsOwner) SendTank();
            return;
        }
        // Only the owner detects enemies, throttled to four checks a second.
        if (!grab.IsOwner || Time.time < nextCheck) return;
        nextCheck = Time.time + 0.25f;
        RoundManager.Instance?.PlayAudibleNoise(transform.position, 8f, 0.4f);
        // Sphere along the view so nothing inside the cloud stays unstunned
        foreach (var hit in Physics.SphereCastAll(cam.position, 0.7f, cam.forward, Range,
                     524288, QueryTriggerInteraction.Collide))
        {
            var det = hit.collider.GetComponent<EnemyAICollisionDetect>();
            var e = det ? det.mainScript : null;
            if (!e || e.isEnemyDead) continue;
            if (lastStun.TryGetValue(e, out float t) && Time.time - t < PerEnemyCooldown) continue;
            // Line of sight, ignoring the cloud and held items
            var target = hit.point == Vector3.zero ? e.transform.position : hit.point;
            // Any blocking geometry between the camera and the target cancels the stun for this
            // check.
            if (Physics.Linecast(cam.position, target,
                    StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)) continue;
            lastStun[e] = Time.time;
            ItemNet.Send(Msg, e.NetworkObject, new(StunTime, 0, 0));
        }
    }
}

// Rejoiners get the partial tank rather than resetting
[HarmonyPatch(typeof(GrabbableObject), "GetItemDataToSave")]
internal static class ExtinguisherSavePatch
{
    /// <summary>
    /// Returning false skips the game's own save. Items without an Extinguisher fall through to the
    /// original method.
    /// </summary>
    static bool Prefix(GrabbableObject __instance, ref int __result)
    {
        var x = __instance.GetComponent<Extinguisher>();
        if (!x) return true;
        __result = x.SaveData;
        return false;
    }
}

[HarmonyPatch(typeof(GrabbableObject), "LoadItemSaveData")]
internal static class ExtinguisherLoadPatch
{
    /// <summary>
    /// Returning false skips the game's own load. Items without an Extinguisher fall through to the
    /// original method.
    /// </summary>
    static bool Prefix(GrabbableObject __instance, int saveData)
    {
        var x = __instance.GetComponent<Extinguisher>();
        if (!x) return true;
        x.LoadData(saveData);
        return false;
    }
}

// Hold to spray
[HarmonyPatch(typeof(GrabbableObject), "ItemActivate")]
internal static class ExtinguisherUsePatch
{
    static void Postfix(GrabbableObject __instance, bool buttonDown)
    {
        // Button down starts spraying and button up stops it.
        __instance.GetComponent<Extinguisher>()?.SetSpraying(buttonDown);
    }
}
