using System;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LootMod;

// Telephone: while a round is on, the host makes it ring two or three times every one to three
// minutes; whoever holds it can hang up.
public class PhoneRing : MonoBehaviour
{
    /// <summary>
    /// Negative means no ring has been scheduled yet.
    /// </summary>
    private float next = -1;
    private AudioSource ring;                 // emitter on top of the item's own
    private Coroutine ringing;
    private GrabbableObject g;
    internal static AudioClip RingClip;
    internal static AudioClip HangUpClip;
    private const string Msg = "Scrapalooza.Ring";
    private const string HangMsg = "Scrapalooza.HangUp";
    private Light screen;                      // the screen light, hidden whenever it's in a pocket

    private void LateUpdate()
    {
        GrabbableObject g = GetComponent<GrabbableObject>();
        // The muffling is only for the pocket: take the filter off whenever the phone is out of it
        var f = GetComponent<AudioLowPassFilter>();
        if (f && f.enabled && g && !g.isPocketed) f.enabled = false;
        if (!screen) screen = GetComponentInChildren<Light>(true);
        if (screen) screen.enabled = !g || !g.isPocketed;
    }

    // The screen light: a clone of the fancy lamp's light turned into a small, dim, shadowless
    // point light in front of the glowing submesh.
    internal static void SetupScreenLight(Item fancy, LootItems.Entry e)
    {
        Light src = fancy && fancy.spawnPrefab ? fancy.spawnPrefab.GetComponentInChildren<Light>(true) : null;
        // The screen is found by a material name ending in "__glow", whose index is used as the
        // submesh.
        int glowSubmesh = Array.FindIndex(e.m.materials, n => n.EndsWith("__glow"));
        Mesh m = e.prefab.GetComponent<MeshFilter>().sharedMesh;
        if (!src || glowSubmesh < 0) { Plugin.Log.LogWarning($"{e.m.id}: no screen light (light {(bool)src}, glow submesh {glowSubmesh})"); return; }
        // Centre of the glowing faces, moved out along their average normal
        int[] tris = m.GetTriangles(glowSubmesh);
        Vector3[] verts = m.vertices, norms = m.normals;
        Vector3 c = Vector3.zero, n = Vector3.zero;
        foreach (int i in tris) { c += verts[i]; n += norms[i]; }
        c /= tris.Length;
        // Normals that cancel out fall back to straight up.
        n = n.sqrMagnitude > 0 ? n.normalized : Vector3.up;
        var go = Object.Instantiate(src.gameObject, e.prefab.transform, false);
        go.name = "ScreenLight";
        go.transform.localPosition = c + n * 0.15f;
        go.transform.localRotation = Quaternion.identity;
        go.transform.localScale = Vector3.one;
        Light screenLight = go.GetComponent<Light>();
        screenLight.type = LightType.Point;
        screenLight.cookie = null;
        screenLight.shadows = LightShadows.None;
        screenLight.color = new Color(0.85f, 0.92f, 1f);
        // Keeps 3.5% of the fancy lamp's intensity.
        screenLight.intensity *= 0.035f;
        screenLight.range = 1.4f;
        screenLight.enabled = true;
    }

    internal static AudioClip MakeRingtone()
    {
        // 22050 Hz mono square wave, switching between 1320 and 1660 Hz every 50 ms,
        // 0.75 s on and 0.35 s off.
        float len = 3.2f; int rate = 22050;
        // 3.2 s at 22050 Hz is 70560 samples.
        var s = new float[(int)(rate * len)];
        for (int i = 0; i < s.Length; i++)
        {
            // Cycles of 1.10 s start at 0, 1.1 and 2.2 s; the last burst ends at 2.95 s, so the
            // clip holds three rings.
            float t = i / (float)rate, g = t % 1.10f;
            if (g > 0.75f) continue;
            float f = ((int)(t / 0.05f) % 2 == 0) ? 1320f : 1660f;
            float v = Mathf.Sign(Mathf.Sin(2 * Mathf.PI * f * t));
            // Ramps in over 10 ms and out over 20 ms so each burst doesn't start or stop at full
            // amplitude.
            float gate = Mathf.Min(1f, g / 0.01f, (0.75f - g) / 0.02f);
            s[i] = 0.25f * v * gate;
        }
        var c = AudioClip.Create("ScrapaloozaRingtone", s.Length, 1, rate, false);
        c.SetData(s, 0); return c;
    }

    internal bool Ringing { get => ringing != null; }

    internal static void Init()
    {
        // The count is clamped to 1 to 3 whatever value arrives.
        ItemNet.On(Msg, (no, v) => { var p = no.GetComponent<PhoneRing>(); if (p) p.StartRing(Mathf.Clamp(Mathf.RoundToInt(v.x), 1, 3)); });
        ItemNet.On(HangMsg, (no, _) => { var p = no.GetComponent<PhoneRing>(); if (p) p.HangUp(); });
    }

    // Up to three rings, then silence.
    private void StartRing(int times)
    {
        if (!RingClip) return;
        if (!ring)
        {
            var a = GetComponent<AudioSource>();
            // A separate source so the ring can be stopped without cutting the item's other
            // sounds.
            ring = gameObject.AddComponent<AudioSource>();
            ring.playOnAwake = false;
            ring.spatialBlend = 1;
            ring.dopplerLevel = 0;
            ring.rolloffMode = AudioRolloffMode.Linear;
            ring.maxDistance = a ? a.maxDistance : 17f;
            ring.outputAudioMixerGroup = a ? a.outputAudioMixerGroup : null;
        }
        // A new ring replaces a running one instead of overlapping it.
        if (ringing != null) StopCoroutine(ringing);
        ringing = StartCoroutine(Ring(times));
        Tips();
    }

    private System.Collections.IEnumerator Ring(int times)
    {
        for (int i = 0; i < times; i++)
        {
            // Checked for every ring, so pocketing the phone mid-call changes the next ring.
            bool inPocket = g && g.isPocketed;
            // Muffled and quieter in a pocket, full volume otherwise
            var lp = GetComponent<AudioLowPassFilter>() ?? gameObject.AddComponent<AudioLowPassFilter>();
            lp.cutoffFrequency = 900f; lp.enabled = inPocket;
            ring.volume = inPocket ? 0.55f : 1f;
            ring.clip = RingClip;
            ring.Play();
            WalkieTalkie.TransmitOneShotAudio(ring, RingClip, ring.volume);
            // Enemies hear it too, less far from a pocket
            if (RoundManager.Instance) RoundManager.Instance.PlayAudibleNoise(transform.position, inPocket ? 12f : 20f, inPocket ? 0.5f : 0.8f);
            // 0.4 s of silence after each clip before the next one.
            yield return new WaitForSeconds(RingClip.length + 0.4f);
        }
        // Cleared so Ringing reads false and the tip goes away once the rings end.
        ringing = null;
        Tips();
    }

    // Hang up
    internal void HangUp()
    {
        if (ringing == null) return;   // already silent: nothing to hang up
        StopCoroutine(ringing);
        ringing = null;
        if (ring) ring.Stop();
        var a = GetComponent<AudioSource>();
        if (a && HangUpClip) { a.PlayOneShot(HangUpClip); WalkieTalkie.TransmitOneShotAudio(a, HangUpClip, 1f); }
        Tips();
    }

    // "Hang up" as the held item's control tip while it's ringing, no tip otherwise.
    private void Tips()
    {
        if (!g) g = GetComponent<GrabbableObject>();
        PlayerControllerB me = GameNetworkManager.Instance ? GameNetworkManager.Instance.localPlayerController : null;
        // Only the local player holding the phone in hand gets the tip.
        if (!g || !me || g.playerHeldBy != me || g.isPocketed || !HUDManager.Instance) return;
        HUDManager.Instance.ChangeControlTipMultiple(ringing != null ? new[] { "Hang up : [LMB]" } : Array.Empty<string>(), holdingItem: true, itemProperties: g.itemProperties);
    }

    /// <summary>
    /// Refreshes the tip when the phone is taken in hand while ringing.
    /// </summary>
    internal void Equipped() { Tips(); }

    // The host decides when it rings, only during a round.
    private void Update()
    {
        if (!g) g = GetComponent<GrabbableObject>();
        NetworkManager nm = NetworkManager.Singleton;
        // Only the server schedules rings, and never while the ship is in orbit.
        if (nm == null || !nm.IsServer || StartOfRound.Instance == null) return;
        // Orbit starts the schedule over, so the next round's first ring waits a fresh 60-180 s.
        if (StartOfRound.Instance.inShipPhase) { next = -1; return; }
        if (!g || !g.IsSpawned || g.deactivated) return;
        // The first ring comes 60 to 180 s after the first update in a round.
        if (next < 0) next = Time.time + UnityEngine.Random.Range(60f, 180f);
        if (Time.time < next) return;
        next = Time.time + UnityEngine.Random.Range(60f, 180f);
        // With int arguments the upper bound is exclusive, so this sends 2 or 3 rings.
        ItemNet.Send(Msg, g.NetworkObject, new Vector3(UnityEngine.Random.Range(2, 4), 0f, 0f));
    }
}
