using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LootMod;

// Lava lamp: the glass submeshes glow in a colour picked by the scrap value, and a light in the
// jar drifts between two shades of it.
public class LavaLamp : MonoBehaviour
{
    /// <summary>
    /// Loot id to the submesh indices that glow.
    /// </summary>
    internal static readonly Dictionary<string, int[]> Glass = new();   // glowing submeshes
    internal static readonly Dictionary<string, Vector3> Centre = new();
    private static readonly Color LavaColor = new(0.75f, 0.3f, 1f);

    private static readonly (Color a, Color b)[] Palette = {
        (new Color(0.75f, 0.3f, 1f), new Color(1f, 0.35f, 0.6f)),     // violet -> pink
        (new Color(1, 0.15f, 0.1f), new Color(1, 0.45f, 0.1f)),       // red -> orange
        (new Color(0.2f, 1, 0.25f), new Color(0.7f, 1, 0.1f)),        // green -> lime
        (new Color(0.15f, 0.45f, 1), new Color(0.2f, 0.9f, 1)),       // blue -> cyan
        (new Color(1, 0.5f, 0.05f), new Color(1, 0.8f, 0.2f)),        // orange -> gold
        (new Color(1, 0.3f, 0.7f), new Color(1, 0.6f, 0.85f)) };      // pink -> rose

    private int pal;
    private GrabbableObject grab;
    private Light light;
    private float seed;
    private Material[] lava = Array.Empty<Material>();

    // The scrap value picks the colour.
    internal void SetValue(int value) { pal = Math.Abs(value) % Palette.Length; ApplyColour(); }

    private void ApplyColour()
    {
        // Glass uses only the first shade, with emission at four times the base colour; the second
        // shade is only for the light.
        foreach (var m in lava) { m.SetColor("_EmissiveColor", Palette[pal].a * 4); m.SetColor("_BaseColor", Palette[pal].a); }
    }

    // A clone of the fancy lamp's light, placed in the jar's centre.
    // If the light is missing, there's nothing to copy and the lava lamp stays dark.
    internal static void SetupLight(Item fancy, LootItems.Entry e)
    {
        Light src = fancy && fancy.spawnPrefab ? fancy.spawnPrefab.GetComponentInChildren<Light>(true) : null;
        if (!src) { Plugin.Log.LogWarning($"{e.m.id}: Fancy lamp light not found, lava lamp stays dark"); return; }
        // Parented to the prefab, so every spawned lamp carries its own copy.
        var go = Object.Instantiate(src.gameObject, e.prefab.transform, false);
        go.name = "LavaLight";
        // A lamp with no centre entry gets its light at the prefab origin.
        go.transform.localPosition = Centre.GetValueOrDefault(e.m.id, Vector3.zero);
        go.transform.localRotation = Quaternion.identity;
        go.transform.localScale = Vector3.one;
        Light lavaLight = go.GetComponent<Light>();
        lavaLight.color = LavaColor;
        lavaLight.enabled = true;
        lavaLight.type = LightType.Point;   // round pool, no lens
        lavaLight.cookie = null;
        lavaLight.shadows = LightShadows.None;
    }

    private void Start()
    {
        grab = GetComponent<GrabbableObject>();
        light = GetComponentInChildren<Light>(true);
        if (light) light.shadows = LightShadows.None;
        // Offsets each lamp's phase by up to 10 s so several lamps don't pulse in step.
        seed = UnityEngine.Random.value * 10f;
        LootTag t = GetComponent<LootTag>();
        if (!t || !Glass.TryGetValue(t.id, out int[] idx)) return;
        var mats = new List<Material>();
        foreach (var r in GetComponentsInChildren<MeshRenderer>(true))
        {
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            var mm = r.materials;   // instances, so each lamp keeps its own colour
            // Indices past a renderer's material count are skipped, not an error.
            foreach (int i in idx) if (i < mm.Length) mats.Add(mm[i]);
        }
        lava = mats.ToArray();
        // A value set before Start changed only pal; the colour reaches the glass here.
        ApplyColour();
    }

    private void Update()
    {
        float t = Time.time + seed;
        if (light)   // off in a pocket, drifting between the palette's two shades otherwise
        {
            light.enabled = !grab || !grab.isPocketed;
            // The weight swings between 0 and 1 with a period of 2π / 0.7, about 9 s.
            light.color = Color.Lerp(Palette[pal].a, Palette[pal].b, 0.5f + 0.5f * Mathf.Sin(t * 0.7f));
        }
    }

}

// The colour follows the scrap value.
[HarmonyPatch(typeof(GrabbableObject), "SetScrapValue")]
internal static class LavaColourPatch
{
    private static void Postfix(GrabbableObject __instance, int setValueTo)
    {
        // Postfix, so the colour follows the value the game has just set.
        __instance.GetComponent<LavaLamp>()?.SetValue(setValueTo);
    }
}
