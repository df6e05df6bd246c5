using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace LootMod;

// Recolours the materials an item lists for tinting with a palette colour picked by its scrap value,
// each time that value is set. Other materials keep their own look.
public class Tint : MonoBehaviour
{
    private Material[] mats;
    private Color[] pal;

    private void Init()
    {
        if (mats != null) return;
        var id = GetComponent<LootTag>()?.id;
        var m = LootItems.Entries.FirstOrDefault(e => e.m.id == id)?.m;
        var r = GetComponent<MeshRenderer>();
        if (m?.tint == null || !r) { mats = new Material[0]; return; }
        var all = r.materials;
        // A material is tinted only if its index has a listed name containing one of the tint
        // substrings. Materials beyond the listed names are never tinted.
        mats = all.Where((x, i) => i < m.materials.Length && m.tint.mats.Any(t => m.materials[i].Contains(t))).ToArray();
        // Palette entries are RGB values from 0 to 255.
        pal = m.tint.palette.Select(c => new Color(c[0] / 255f, c[1] / 255f, c[2] / 255f)).ToArray();
    }

    internal void Apply(int value)
    {
        Init();
        if (pal == null || pal.Length == 0) return;
        // For example, a value of 7 with 5 colours picks index 2.
        var c = pal[System.Math.Abs(value) % pal.Length];
        foreach (var x in mats)
        {
            // A white texture lets the colour show without being modulated by the original
            // texture.
            x.SetTexture("_BaseColorMap", Texture2D.whiteTexture);
            x.SetColor("_BaseColor", c);
        }
    }
}

[HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.SetScrapValue))]
internal static class TintValuePatch
{
    private static void Postfix(GrabbableObject __instance, int setValueTo)
    {
        var t = __instance.GetComponent<Tint>();
        if (t) t.Apply(setValueTo);
    }
}
