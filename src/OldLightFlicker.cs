using System.Collections.Generic;
using UnityEngine;

namespace LootMod;

// Faint incandescent bulb flicker.
// Cosmetic only, run locally and not synced.
public class OldLightFlicker : MonoBehaviour
{
    /// <summary>
    /// All lights run at 45% of their authored intensity, even between dips.
    /// </summary>
    const float Dim = 0.45f;

    readonly List<(Light light, float baseIntensity)> lights = new();
    float dipUntil, nextDip;

    void Start()
    {
        // Base intensities are captured once, so the scaling below never compounds.
        foreach (var l in GetComponentsInChildren<Light>(true))
            lights.Add((l, l.intensity));
        nextDip = Time.time + Random.Range(2f, 8f);
    }

    void Update()
    {
        if (Time.time > nextDip)
        {
            // Occasional hard dip (loose filament or bad connection)
            dipUntil = Time.time + Random.Range(0.05f, 0.35f);
            nextDip = Time.time + Random.Range(1.5f, 9f);
        }
        // During a dip the multiplier is 0.05–0.4 × Dim. Otherwise it is 0.92–1.0 × Dim, so a base
        // of 2 gives 0.83–0.9.
        float m = (Time.time < dipUntil ? Random.Range(0.05f, 0.4f)
            : 1f - 0.08f * Mathf.PerlinNoise(Time.time * 6f, 0)) * Dim;
        foreach (var (light, baseI) in lights)
            if (light) light.intensity = baseI * m;
    }
}
